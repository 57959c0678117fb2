/*
 * Immutable records for update checks: AppRelease holds one release's metadata, URL, SHA-256 and
 * size; AppUpdateCheck pairs a state and message with an optional release.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.Engine.Abstractions.Updates;

/// <summary>An application release.</summary>
public sealed record AppRelease(string Version, string Build, DateTimeOffset? ReleasedUtc,
    string MinimumOs, bool Mandatory, IReadOnlyList<string> Notes,
    string Url, string Sha256, long Size, string Arch);

public sealed record AppUpdateCheck(AppUpdateState State, string Message, AppRelease? Release);
