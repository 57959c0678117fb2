using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>The most recent file the shield found infected.</summary>
public sealed record ShieldDetection(DateTimeOffset? TimeUtc, string Path, string Threat, string Action);

/// <summary>
/// Everything the shield reports, with enough information for the app to decide whether a
/// recorded state is still true. The shield writes this file and never deletes it, so "running"
/// has to be re-checked here rather than trusted from the file alone.
/// </summary>
public sealed record ShieldState(
    bool Running,
    string Mode,                       // fanotify-block, fanotify-perm, fanotify-notify, inotify
    int Pid,
    DateTimeOffset? StartedUtc,
    string EngineVersion,
    string Definitions,
    IReadOnlyList<string> Watched,
    long Scanned,
    long Detections,
    ShieldDetection LastDetection)
{
    /// <summary>The recorded pid is no longer a shield process.</summary>
    public bool Stale { get; init; }

    /// <summary>
    /// The shield writes its state file and never deletes it, so Running can stay true after the
    /// shield has exited. Stale overrides it when the recorded pid is no longer a shield process,
    /// and only both together count as on.
    /// </summary>
    public bool IsOn => Running && !Stale;

    /// <summary>Plain-language description of the mode, for the app to show next to the switch.</summary>
    public string ModeText => Mode switch
    {
        "fanotify-notify" => "fanotify (whole system, scan after write and on execute)",
        "fanotify-block" or "fanotify-perm" => "fanotify (whole system, blocks before open)",
        "inotify" => "inotify (watched folders only)",
        ""        => "unknown",
        _         => Mode
    };
}
