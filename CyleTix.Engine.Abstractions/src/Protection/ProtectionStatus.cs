using System;
using System.Collections.Generic;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// The shared runtime snapshot every consumer reads while the headless daemon is alive.
/// </summary>
public sealed record ProtectionStatus(
    int Pid, string Host, bool RealtimeOn, IReadOnlyList<string> WatchedFolders,
    bool RansomwareOn, int ProtectedFolderCount, bool VolumeWatchOn,
    int FilesScanned, int ThreatsBlocked, DateTimeOffset StartedUtc, DateTimeOffset HeartbeatUtc,
    string LastEvent, string EndpointSecurity);
