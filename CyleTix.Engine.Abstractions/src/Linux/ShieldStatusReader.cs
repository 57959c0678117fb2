using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>Reads what the <c>cyletix-shield</c> background service publishes, and controls it.</summary>
/// <remarks>
/// The service writes its status to <c>/run/cyletix/shield.json</c> and its detections to
/// <c>/var/log/cyletix/shield-events.jsonl</c>.
///
/// The record is deliberately parsed leniently: unknown or missing members are ignored. Returning
/// <c>null</c> means "no status" (no file, unreadable, or not a record), which the panel renders as such.
/// </remarks>
public static class ShieldStatusReader
{
    /// <summary>The systemd unit shipped with the distribution packages.</summary>
    public const string ServiceName = "cyletix-shield";

    /// <summary>The tmpfs status path; overridable for a wrapper launch.</summary>
    public const string DefaultStatusPath = "/run/cyletix/shield.json";

    /// <summary>The detection log.</summary>
    public const string DefaultEventsPath = "/var/log/cyletix/shield-events.jsonl";

    /// <summary>The status path in effect, honouring the <c>CYLETIX_SHIELD_STATUS</c> override.</summary>
    public static string StatusPath =>
        Environment.GetEnvironmentVariable("CYLETIX_SHIELD_STATUS") ?? DefaultStatusPath;

    /// <summary>The events path in effect, honouring the <c>CYLETIX_SHIELD_EVENTS</c> override.</summary>
    public static string EventsPath =>
        Environment.GetEnvironmentVariable("CYLETIX_SHIELD_EVENTS") ?? DefaultEventsPath;

    /// <summary>
    /// How stale a status file may be before it is treated as a stopped service.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Trailing commas and comments are tolerated so that hand-edited or loosely written records
    /// still parse. Parse and ParseEvent share these options.
    /// </summary>
    private static readonly JsonDocumentOptions Opts = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    /// <summary>Parses a published status record, or <c>null</c> if it is not one.</summary>
    public static ShieldState? Parse(string json)
    {
        // Malformed JSON raises JsonException, which is turned into null ("no status") rather than
        // an error in the panel.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json, Opts);
            JsonElement root = doc.RootElement;
            // A top-level array or scalar is not a record, so it yields null.
            if (root.ValueKind != JsonValueKind.Object) return null;

            List<string> watched = new();
            // A missing or non-array "watched" leaves the list empty. Non-string and empty entries
            // are dropped one at a time rather than rejecting the record.
            if (JsonRead.Prop(root, "watched") is { ValueKind: JsonValueKind.Array } watchedElement)
            {
                foreach (JsonElement item in watchedElement.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        string? path = item.GetString();
                        if (path is { Length: > 0 }) watched.Add(path);
                    }
                }
            }

            // Both camelCase and snake_case names are accepted. An object naming neither path nor
            // threat still ends up null through Detection.
            ShieldDetection? last = JsonRead.Prop(root, "lastDetection", "last_detection") is { ValueKind: JsonValueKind.Object } detection
                ? Detection(detection)
                : null;

            // Missing members fall back to running=false, mode "", pid 0 and zero counts. A pid of
            // 0 also makes Read skip the process check.
            return new ShieldState(
                Running: JsonRead.Bool(root, "running") ?? false,
                Mode: JsonRead.Str(root, "mode") ?? "",
                Pid: (int)(JsonRead.Long(root, "pid") ?? 0),
                StartedUtc: JsonRead.Time(root, "startedUtc", "started_utc", "started"),
                EngineVersion: JsonRead.Str(root, "engineVersion", "engine_version"),
                Definitions: JsonRead.Str(root, "definitions", "definitionsVersion"),
                Watched: watched,
                Scanned: JsonRead.Long(root, "scanned") ?? 0,
                Detections: JsonRead.Long(root, "detections") ?? 0,
                LastDetection: last);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One detection element, or <c>null</c> if it names nothing at all.</summary>
    private static ShieldDetection? Detection(JsonElement o)
    {
        string path = JsonRead.Str(o, "path") ?? "";
        string threat = JsonRead.Str(o, "threat", "detection", "name") ?? "";
        // Either a path or a threat name alone is enough to keep the detection. Only a record with
        // both empty is dropped.
        if (path.Length == 0 && threat.Length == 0) return null;
        return new ShieldDetection(
            TimeUtc: JsonRead.Time(o, "timeUtc", "time_utc", "time"),
            Path: path,
            Threat: threat,
            Action: JsonRead.Str(o, "action") ?? "");
    }

    /// <summary>Parses one <c>shield-events.jsonl</c> line, or <c>null</c> if it is not a detection.</summary>
    public static ShieldDetection? ParseEvent(string line)
    {
        // Blank lines, such as the one after a trailing newline, are skipped before parsing rather
        // than reported as parse failures.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(line, Opts);
            // Valid JSON that is not an object, such as a bare number, is not a detection.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? Detection(doc.RootElement) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Parses event lines, keeping the <paramref name="max"/> most recent, newest first — the order the
    /// panel shows them in.
    /// </summary>
    public static IReadOnlyList<ShieldDetection> ParseEvents(IEnumerable<string> lines, int max = 50) =>
        lines.Select(ParseEvent).Where(e => e != null).Select(e => e!).Reverse().Take(max).ToList();

    // ---- reading & controlling ------------------------------------------------------------------

    /// <summary>
    /// The service's live status, or <c>null</c> when there is none. A status untouched for more than
    /// <see cref="StaleAfter"/> comes back with <see cref="ShieldState.Stale"/> set — the service was
    /// killed without stopping, so it is not protecting anything however <c>running</c> reads — and so
    /// does one whose process no longer exists.
    /// </summary>
    /// <param name="now">Injected clock for tests; the current UTC time by default.</param>
    public static ShieldState? Read(string? path = null, DateTimeOffset? now = null)
    {
        string file = path ?? StatusPath;
        string? json = LinuxCommand.ReadText(file, 262144);
        // An absent or unreadable file means "no status", the same as an unparseable one.
        if (json == null) return null;
        ShieldState? state = Parse(json);
        if (state == null) return null;

        DateTimeOffset written;
        // The file's write time acts as the heartbeat. If it cannot be read, the parsed state is
        // returned without staleness marking.
        try { written = File.GetLastWriteTimeUtc(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return state; }
        // The comparison is strict. Written 40 s before now gives 40 > 30, so Stale is set.
        // Exactly 30 s is still fresh.
        if ((now ?? DateTimeOffset.UtcNow) - written > StaleAfter) return state with { Stale = true };

        // An orderly stop removes the file, but a SIGKILL leaves it running=true forever — so also check
        // the process still exists. /proc/<pid> is only a hint (a recycled PID fools it), but a process
        // that is gone is decisive.
        if (state.Running && state.Pid > 0 && Directory.Exists("/proc/self"))
            if (!Directory.Exists("/proc/" + state.Pid))
                return state with { Stale = true };
        // Reached when the file is fresh and the state is not running, has no pid, /proc is
        // unavailable, or the process directory exists.
        return state;
    }

    /// <summary>The most recent detections, newest first; empty when the log is absent or unreadable.</summary>
    public static IReadOnlyList<ShieldDetection> ReadEvents(string? path = null, int max = 50) =>
        ParseEvents(LinuxCommand.TailLines(path ?? EventsPath, 262144), max);

    /// <summary>Whether the service unit is installed at all.</summary>
    public static bool IsInstalled()
    {
        // Any one of these unit directories holding the file counts as installed. The first match
        // ends the search.
        foreach (string dir in new[] { "/etc/systemd/system", "/usr/lib/systemd/system", "/lib/systemd/system", "/usr/local/lib/systemd/system" })
            if (File.Exists(Path.Combine(dir, ServiceName + ".service"))) return true;
        return false;
    }

    /// <summary>The service unit's current systemd state.</summary>
    public static string ServiceState() => LinuxCommand.SystemdState(ServiceName);

    /// <summary>Starts the service; <c>(ok, message)</c> as returned by <see cref="ControlAsync"/>.</summary>
    public static Task<(bool Ok, string Message)> StartAsync() => ControlAsync("start");

    /// <summary>Stops the service.</summary>
    public static Task<(bool Ok, string Message)> StopAsync() => ControlAsync("stop");

    /// <summary>
    /// Starts or stops the service through <c>pkexec systemctl</c>.
    /// </summary>
    private static async Task<(bool Ok, string Message)> ControlAsync(string verb)
    {
        (bool ok, string message) result = await LinuxCommand
            .PkexecAsync("systemctl", new[] { verb, ServiceName })
            .ConfigureAwait(false);
        // A failure passes the pkexec message through unchanged. On success a fixed sentence is
        // used, and any verb other than "start" reads as stopped.
        return result.ok
            ? (true, verb == "start" ? "The real-time shield service was started." : "The real-time shield service was stopped.")
            : (false, result.message);
    }
}
