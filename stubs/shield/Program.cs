// Stands in for the cyletix-shield system service (the real-time scanner), publishing what
// ShieldStatusReader reads:
//   status  $CYLETIX_SHIELD_STATUS (default /run/cyletix/shield.json), rewritten every 10 s as a heartbeat
//   events  $CYLETIX_SHIELD_EVENTS (default /var/log/cyletix/shield-events.jsonl), one JSON line per detection
// It watches the folders given as arguments (inotify, through FileSystemWatcher), hashes each new or
// changed file and reports those whose SHA-256 is among the "sha256:" records of a definitions payload
// list (default stubs/servers/defs/malware.txt). It only reports: it quarantines nothing.
// SIGTERM or SIGINT stops it, leaving running=false in the status file.
// Usage: cyletix-shield-standin [--list FILE] [FOLDER...]
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

string statusPath = Environment.GetEnvironmentVariable("CYLETIX_SHIELD_STATUS") ?? "/run/cyletix/shield.json";
string eventsPath = Environment.GetEnvironmentVariable("CYLETIX_SHIELD_EVENTS") ?? "/var/log/cyletix/shield-events.jsonl";
var rest = args.ToList();
string list = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../servers/defs/malware.txt"));
int at = rest.IndexOf("--list");
if (at >= 0) { list = rest[at + 1]; rest.RemoveRange(at, 2); }
var bad = File.ReadLines(list).Select(l => l.Trim()).Where(l => l.StartsWith("sha256:", StringComparison.Ordinal))
    .Select(l => l[7..].Split(' ', 2)).ToDictionary(p => p[0].ToLowerInvariant(), p => p.Length > 1 ? p[1].Trim() : "Malware");
string[] watched = rest.Select(Path.GetFullPath).ToArray();
DateTimeOffset started = DateTimeOffset.UtcNow;
long scanned = 0, detections = 0;
object? last = null;
object gate = new();
var seen = new Dictionary<string, string>(); // path -> last digest, so one write's several events count once
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statusPath))!);
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(eventsPath))!);

var watchers = watched.Select(folder =>
{
    var w = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
    w.Created += (_, e) => Check(e.FullPath);
    w.Changed += (_, e) => Check(e.FullPath);
    w.Renamed += (_, e) => Check(e.FullPath);
    w.EnableRaisingEvents = true;
    return w;
}).ToList();

using var stop = new CancellationTokenSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
Console.WriteLine($"shield stand-in: pid {Environment.ProcessId}, {bad.Count} digests from {list}, watching {string.Join(", ", watched)}");
while (!stop.IsCancellationRequested)
{
    Publish(true);
    try { await Task.Delay(TimeSpan.FromSeconds(10), stop.Token); } catch (OperationCanceledException) { }
}
watchers.ForEach(w => w.Dispose());
Publish(false);
Console.WriteLine("shield stand-in: stopped");

void Check(string path)
{
    if (!File.Exists(path)) return;
    string sha;
    try
    {
        using FileStream f = File.OpenRead(path);
        sha = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
    lock (gate)
    {
        if (seen.TryGetValue(path, out string? before) && before == sha) return;
        seen[path] = sha;
        scanned++;
        if (bad.TryGetValue(sha, out string? threat))
        {
            detections++;
            last = new { timeUtc = DateTimeOffset.UtcNow, path, threat, action = "reported" };
            File.AppendAllText(eventsPath, JsonSerializer.Serialize(last) + "\n");
            Console.WriteLine($"shield stand-in: {threat} in {path}");
        }
    }
    Publish(true);
}

// Written beside the target, then moved over it, so a reader never sees half a file.
void Publish(bool running)
{
    lock (gate)
    {
        string json = JsonSerializer.Serialize(new
        {
            running, mode = "inotify", pid = Environment.ProcessId, startedUtc = started, engineVersion = "shield stand-in 1.0",
            definitions = $"{bad.Count} SHA-256 records ({Path.GetFileName(list)})", watched, scanned, detections, lastDetection = last,
        });
        File.WriteAllText(statusPath + ".tmp", json);
        File.Move(statusPath + ".tmp", statusPath, overwrite: true);
    }
}
