using System.Runtime.Versioning;

namespace CyleTix.Engine.Abstractions.Linux;


/// <summary>
/// One observation. <c>Path</c> is the file or location it is about.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed record SecurityFinding(
    FindingSeverity Severity, string Title, string Detail, string? Path);
