using System.Collections.Concurrent;
using System.ComponentModel;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Quarantine;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>Live event emitted to the UI's protection feed.</summary>
/// <param name="TimeUtc">When the event occurred (store in UTC).</param>
/// <param name="Kind">Event category.</param>
/// <param name="Source">Subsystem, e.g. "Real-time".</param>
/// <param name="Path">File path the event refers to, when applicable.</param>
/// <param name="Detection">Malware family or label, when a threat was found.</param>
/// <param name="Message">Human-readable description.</param>
public sealed record ProtectionEvent(
    DateTimeOffset TimeUtc,
    ProtectionEventKind Kind,
    string Source,
    string? Path,
    string? Detection,
    string Message);

/// <summary>Configuration for real-time protection.</summary>
public sealed class RealtimeOptions
{
    /// <summary>Platform-appropriate default location set (only existing folders are watched):
    /// Downloads, Desktop, Documents, Applications and LaunchAgents under the home folder, the
    /// Telegram, WhatsApp and iCloud Drive download folders, <c>/Applications</c> on macOS, and
    /// <c>/tmp</c> plus the autostart dir on Linux.</summary>
    public static List<string> DefaultFolders()
    {
        var home = AppPaths.Home;
        var folders = new List<string>
        {
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "Desktop"),
            Path.Combine(home, "Documents"),
            Path.Combine(home, "Applications"),
            Path.Combine(home, "Library", "LaunchAgents"),
        };
        folders.Add(Path.Combine(home, "Library", "Containers", "ru.keepcoder.Telegram", "Data", "Downloads"));
        folders.Add(Path.Combine(home, "Library", "Containers", "net.whatsapp.WhatsApp", "Data",
            "Library", "Application Support", "WhatsApp", "Downloads"));
        folders.Add(Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs", "Downloads"));
        if (OperatingSystem.IsMacOS()) folders.Add("/Applications");
        if (OperatingSystem.IsLinux())
        {
            folders.Add("/tmp");
            folders.Add(Path.Combine(home, ".config", "autostart"));
        }
        return folders;
    }

    /// <summary>Folders to watch.</summary>
    public List<string> Folders { get; set; } = [];

    /// <summary>When true, detected threats are quarantined automatically.</summary>
    public bool AutoQuarantine { get; set; } = true;

    /// <summary>Path prefixes to ignore.</summary>
    public List<string> Exclusions { get; set; } = [];

    /// <summary>Quiet period after the last change before a file is scanned.</summary>
    public TimeSpan Debounce { get; set; } = TimeSpan.FromMilliseconds(400);

    /// <summary>Skip files larger than this many bytes.</summary>
    public long MaxFileBytes { get; set; } = 512L << 20;

    /// <summary>Absolute path prefixes the monitor must never queue, independent of
    /// <see cref="Exclusions"/>. Intended for the application's own data and Vault folders,
    /// whose changes would otherwise feed back into the scans producing them.</summary>
    public List<string> InternalPaths { get; set; } = [];
}

/// <summary>
/// Watches a set of high-risk folders (Downloads, Desktop, Documents and similar drop points)
/// and scans every new/changed file as it lands, quarantining detected threats automatically
/// when <see cref="RealtimeOptions.AutoQuarantine"/> is set.
/// </summary>
public sealed class RealtimeMonitor : IDisposable
{
    /// <summary>Suffixes of in-flight/partial write artifacts; never scan these directly.</summary>
    private static readonly string[] PartialSuffixes =
        [".crdownload", ".download", ".part", ".partial", ".tmp", ".opdownload", ".fdmdownload"];

    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (long Size, DateTime Mtime)> _seen = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly SemaphoreSlim _signal = new(0);

    private readonly IScanEngine _engine;
    private readonly QuarantineVault _vault;
    private readonly RealtimeOptions _opt;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private int _filesScanned;
    private int _threats;

    /// <summary>Live protection events, raised on a background thread.</summary>
    public event Action<ProtectionEvent>? EventRaised;

    /// <summary>Creates a monitor over the given engine and quarantine vault.</summary>
    public RealtimeMonitor(IScanEngine engine, QuarantineVault vault, RealtimeOptions options)
    {
        _engine = engine; _vault = vault; _opt = options;
    }

    /// <summary>True while watchers are active.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Currently watched folders.</summary>
    public IReadOnlyList<string> WatchedFolders
    {
        get { lock (_gate) return _watchers.Select(w => w.Path).ToList(); }
    }

    /// <summary>Files scanned by real-time protection this session.</summary>
    public int FilesScanned => _filesScanned;

    /// <summary>Threats found by real-time protection this session.</summary>
    public int ThreatsFound => _threats;

    /// <summary>When the monitor last started, if running.</summary>
    public DateTimeOffset? StartedUtc { get; private set; }

    /// <summary>Start watching all configured folders.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (IsRunning) return;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // Distinct removes exact duplicates only. AddWatchLocked also refuses a path that is
            // already watched.
            foreach (var folder in _opt.Folders.Distinct(StringComparer.Ordinal)) AddWatchLocked(folder);
            IsRunning = true;
            StartedUtc = DateTimeOffset.UtcNow;
            _worker = Task.Run(() => WorkerAsync(_cts.Token));
        }
        // Raised outside the lock, so subscribers run without holding _gate.
        Raise(ProtectionEventKind.Started, null, null,
            $"Real-time protection is on. Watching {WatchedFolders.Count} folder(s).");
    }

    /// <summary>Add a folder while running. Returns true if a new watcher was added.</summary>
    public bool AddFolder(string folder)
    {
        lock (_gate)
        {
            if (!_opt.Folders.Contains(folder)) _opt.Folders.Add(folder);
            // While stopped, the folder is only recorded in the options and gets watched on the
            // next Start.
            return IsRunning && AddWatchLocked(folder);
        }
    }

    /// <summary>Stop watching a folder.</summary>
    public void RemoveFolder(string folder)
    {
        lock (_gate)
        {
            _opt.Folders.Remove(folder);
            foreach (var w in _watchers.Where(w => w.Path == folder).ToList())
            {
                w.EnableRaisingEvents = false; w.Dispose(); _watchers.Remove(w);
            }
        }
    }

    private bool AddWatchLocked(string folder)
    {
        // Folders that do not exist are skipped without an event. This is how absent default
        // folders drop out.
        if (!Directory.Exists(folder) || _watchers.Any(w => w.Path == folder)) return false;
        FileSystemWatcher? w = null;
        try
        {
            w = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                             | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 1 << 16,
            };
            // A folder moved or extracted into place can arrive already holding files, so its
            // contents are swept as well as the folder path itself.
            w.Created += (_, e) => { Enqueue(e.FullPath); EnqueueNewFolder(e.FullPath); };
            w.Changed += (_, e) => Enqueue(e.FullPath);
            // Only the new name is queued. A download renamed from a partial suffix to its final
            // name is scanned under that final name.
            w.Renamed += (_, e) => Enqueue(e.FullPath);
            // Errors are only reported. Changes lost with them are not rescanned.
            w.Error += (_, e) => Raise(ProtectionEventKind.Error, folder, null,
                                       $"Watcher error: {e.GetException().Message}");
            w.EnableRaisingEvents = true;
            _watchers.Add(w);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            w?.Dispose();
            Raise(ProtectionEventKind.Error, folder, null, $"Cannot watch {folder}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Queue <paramref name="path"/> for a debounced scan. It only records a timestamp and
    /// signals the worker, so it never blocks the caller.
    /// </summary>
    public void Enqueue(string path)
    {
        // Watcher callbacks can still arrive while stopping, and the IsRunning check drops them.
        // Ignored paths never enter _pending.
        if (!IsRunning || ShouldIgnore(path)) return;
        // Overwriting the timestamp is what restarts the quiet period for a path that changes
        // again.
        _pending[path] = DateTimeOffset.UtcNow;
        _signal.Release();
    }

    /// <summary>
    /// Enumerates a newly created folder on a few delayed passes and queues every file found,
    /// so files that arrive together with the folder or during a slow extraction are scanned.
    /// </summary>
    private void EnqueueNewFolder(string path)
    {
        if (!IsRunning || ShouldIgnore(path) || !Directory.Exists(path)) return;
        var ct = _cts?.Token ?? CancellationToken.None;
        _ = Task.Run(async () =>
        {
            // The delays run one after another, so the passes start at about 0, 250 ms, 1.25 s and
            // 4.25 s. A file re-queued on a later pass is skipped by the size and time check in
            // the worker if it has not changed.
            foreach (var delay in new[] { 0, 250, 1000, 3000 })
            {
                try
                {
                    if (delay > 0) await Task.Delay(delay, ct).ConfigureAwait(false);
                    if (!IsRunning || !Directory.Exists(path)) return;
                    var queued = 0;
                    foreach (var f in Directory.EnumerateFiles(path, "*", new EnumerationOptions
                             { RecurseSubdirectories = true, IgnoreInaccessible = true,
                               AttributesToSkip = FileAttributes.ReparsePoint }))
                    {
                        Enqueue(f);
                        // This caps each pass at 10,000 files. Files beyond the cap rely on their
                        // own watcher events.
                        if (++queued >= 10000) break;
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A partially-extracted tree can transiently fail enumeration; try again next pass.
                }
            }
        }, ct);
    }

    private bool ShouldIgnore(string path)
    {
        // Plain case-sensitive string prefix match, with no path-separator check.
        if (_opt.InternalPaths.Any(p => path.StartsWith(p, StringComparison.Ordinal))) return true;
        if (_opt.Exclusions.Any(p => path.StartsWith(p, StringComparison.Ordinal))) return true;
        var name = Path.GetFileName(path);
        // macOS Finder metadata files are never scanned.
        if (name is ".DS_Store" or ".localized" || name.StartsWith("._", StringComparison.Ordinal)) return true;
        return PartialSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    private async Task WorkerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The wait times out after one debounce period even with no signal, so entries whose
            // quiet period has since run out are still picked up. Each Enqueue releases one count,
            // so a burst of changes only wakes this loop several extra times.
            try { await _signal.WaitAsync(_opt.Debounce, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var now = DateTimeOffset.UtcNow;
            // A path is ready only after a full Debounce with no new change, because each later
            // event overwrites its timestamp. With the 400 ms default, a file written at t=0 and
            // again at t=300 ms is scanned no earlier than t=700 ms.
            var ready = _pending.Where(kv => now - kv.Value >= _opt.Debounce).Select(kv => kv.Key).ToList();
            if (ready.Count == 0)
            {
                // Some entries are pending but none has settled yet. The short pause keeps
                // leftover semaphore counts from spinning the loop.
                if (!_pending.IsEmpty) await Task.Delay(100, ct).ConfigureAwait(false);
                continue;
            }

            var batch = new List<string>();
            foreach (var path in ready)
            {
                // TryRemove claims the path. If a new event adds it back after this point, it gets
                // a fresh timestamp and is handled on a later pass.
                if (!_pending.TryRemove(path, out _)) continue;
                FileInfo fi;
                try
                {
                    fi = new FileInfo(path);
                    // Empty files and files above MaxFileBytes (512 MiB by default) are dropped
                    // unscanned. So is a file that vanished during its quiet period.
                    if (!fi.Exists || fi.Length == 0 || fi.Length > _opt.MaxFileBytes) continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if ((fi.Attributes & FileAttributes.Directory) != 0) continue;
                var stamp = (fi.Length, fi.LastWriteTimeUtc);
                // A file whose size and last-write time match its last scan is skipped, since one
                // write can raise several Changed events. The stamp is stored before scanning, so
                // a batch that fails is not retried until the file changes again.
                if (_seen.TryGetValue(path, out var prev) && prev == stamp) continue;
                _seen[path] = stamp;
                batch.Add(path);
            }
            if (batch.Count == 0) continue;
            try { await ScanBatchAsync(batch, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
            {
                Raise(ProtectionEventKind.Error, null, null, $"Real-time scan failed: {ex.Message}");
            }
            // Clearing keeps the dedup map bounded. Files already seen may then be scanned once
            // more on their next event.
            if (_seen.Count > 50_000) _seen.Clear();
        }
    }

    private async Task ScanBatchAsync(List<string> batch, CancellationToken ct)
    {
        var summary = await _engine.ScanAsync(batch, null, null, ct).ConfigureAwait(false);
        Interlocked.Add(ref _filesScanned, summary.FilesScanned);
        foreach (var r in summary.Infected)
        {
            Interlocked.Increment(ref _threats);
            var detection = r.Detection ?? "Malware";
            if (!_opt.AutoQuarantine)
            {
                Raise(ProtectionEventKind.Detected, r.Path, detection,
                      $"Threat found: {Path.GetFileName(r.Path)} ({detection})");
                continue;
            }
            var act = _vault.Quarantine(r.Path, detection, r.Sha256);
            if (act.Outcome == QuarantineOutcome.Quarantined)
                Raise(ProtectionEventKind.Quarantined, r.Path, detection,
                      $"Threat blocked and moved to the Vault: {Path.GetFileName(r.Path)} ({detection})");
            else if (act.Outcome != QuarantineOutcome.Skipped)
                Raise(ProtectionEventKind.QuarantineFailed, r.Path, detection,
                      $"Threat found but could not be quarantined: {Path.GetFileName(r.Path)} — {act.Message}");
        }
    }

    private void Raise(ProtectionEventKind kind, string? path, string? detection, string message)
        => EventRaised?.Invoke(new ProtectionEvent(DateTimeOffset.UtcNow, kind, "Real-time", path, detection, message));

    /// <summary>Stop watching and stop the background worker.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (!IsRunning) return;
            IsRunning = false;
            foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
            _watchers.Clear();
            _cts?.Cancel();
        }
        // Waits at most 5 s for the worker to notice cancellation. Worker exceptions surfacing
        // here are discarded.
        try { _worker?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        // Pending paths are discarded, so a later Start does not scan them.
        _pending.Clear();
        Raise(ProtectionEventKind.Stopped, null, null, "Real-time protection is off.");
    }

    /// <summary>Dispose watchers and cancellation source.</summary>
    public void Dispose()
    {
        // Stop runs first so the worker is cancelled before the token source and semaphore are
        // disposed.
        Stop();
        _cts?.Dispose();
        _signal.Dispose();
    }
}
