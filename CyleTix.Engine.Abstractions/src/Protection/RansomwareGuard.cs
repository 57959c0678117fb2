/*
 * Watches a set of folders for file activity that looks like ransomware and reports each incident
 * as one ProtectionEvent. Start attaches a recursive FileSystemWatcher to each existing folder,
 * and file changes, creations and renames (not directory ones) flow into OnChange. OnChange alerts
 * at once when a file is renamed to a ransom extension or a ransom-note name appears. Otherwise it
 * adds the path to a time-windowed queue and, once the burst threshold is reached, samples the
 * entropy of the queued files. Alert applies the cooldown, empties the queue and raises
 * EventRaised, and Stop or Dispose detaches and disposes the watchers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyleTix.Engine.Abstractions.Protection;

public sealed class RansomwareOptions
{
    /// <summary>Folders to watch.</summary>
    public List<string> Folders { get; set; } = [];
    /// <summary>Changes inside <see cref="Window"/> that trigger a check.</summary>
    public int BurstThreshold { get; set; } = 25;
    /// <summary>
    /// Sliding span for the burst count: before the count is compared, entries older than this are
    /// dropped from the front of the queue.
    /// </summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>If at least this share of a sample of the changed files looks encrypted, we alert.</summary>
    public double EncryptedShare { get; set; } = 0.60;
    /// <summary>Never alert twice within this period — one incident, one notification.</summary>
    public TimeSpan Cooldown { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Builds candidate folders under the home directory; Start skips any that don't exist, so
    /// names absent on a given machine cost nothing.
    /// </summary>
    public static List<string> DefaultFolders()
    {
        var home = AppPaths.Home;
        return new[] { "Documents", "Desktop", "Pictures", "Movies", "Videos", "Music" }.Select(n => Path.Combine(home, n)).ToList();
    }
}

public sealed class RansomwareGuard : IDisposable
{
    /// <summary>
    /// Compared with ordinal EndsWith against a lowercased file name, so entries must stay
    /// lowercase and keep their leading dot.
    /// </summary>
    public static readonly string[] RansomExtensions = [".locked", ".encrypted", ".enc", ".crypt", ".crypted", ".cryptolocker",
        ".wncry", ".wnry", ".wcry", ".locky", ".zepto", ".odin", ".cerber", ".cerber3", ".crysis", ".dharma", ".onion",
        ".lockbit", ".conti", ".ryk", ".ryuk", ".makop", ".djvu", ".stop", ".phobos", ".eking", ".keypass", ".kraken",
        ".maze", ".sodinokibi", ".revil", ".rhysida", ".akira", ".blackcat", ".alphv", ".royal", ".hive", ".babuk"];

    /// <summary>
    /// Substrings looked for in the lowercased file name; any match counts as a ransom note,
    /// whatever the extension.
    /// </summary>
    public static readonly string[] RansomNoteNames = ["readme_decrypt", "how_to_decrypt", "how_to_restore",
        "decrypt_instructions", "restore_files", "_readme.txt", "recover_files", "!!!readme", "help_decrypt",
        "your_files_are_encrypted", "read_me_to_decrypt", "files_encrypted"];

    private readonly RansomwareOptions _opt;
    public event Action<ProtectionEvent>? EventRaised;
    public bool IsRunning { get; private set; }

    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ConcurrentQueue<(DateTimeOffset At, string Path)> _changes = new();
    /// <summary>
    /// MinValue lets the first alert pass the cooldown check.
    /// </summary>
    private DateTimeOffset _lastAlert = DateTimeOffset.MinValue;
    private readonly object _gate = new();

    public RansomwareGuard(RansomwareOptions options) => _opt = options;

    public void Start()
    {
        lock (_gate)
        {
            // A second Start is ignored, so watchers are not duplicated; Stop clears the flag so
            // that Start can attach them again.
            if (IsRunning) return;
            // Missing folders are filtered out and duplicate paths collapsed, since two watchers
            // on one path would report each change twice.
            foreach (var folder in _opt.Folders.Where(Directory.Exists).Distinct())
            {
                FileSystemWatcher? w = null;
                try
                {
                    w = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    };
                    // Directory events are dropped, so only file paths reach OnChange, where
                    // Entropy must open them.
                    w.Changed += (_, e) => { if (!Directory.Exists(e.FullPath)) OnChange(e.FullPath, null); };
                    w.Created += (_, e) => { if (!Directory.Exists(e.FullPath)) OnChange(e.FullPath, null); };
                    // The old path is passed along so OnChange can tell whether the ransom
                    // extension was newly added.
                    w.Renamed += (_, e) => { if (!Directory.Exists(e.FullPath)) OnChange(e.FullPath, e.OldFullPath); };
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { w?.Dispose(); /* folder vanished or is denied — skip it */ }
            }
            IsRunning = true;
        }
    }

    /// <summary>
    /// Copies the paths under the lock so the caller's list is unaffected if Stop clears the
    /// watchers afterwards.
    /// </summary>
    public IReadOnlyList<string> WatchedFolders { get { lock (_gate) return _watchers.Select(w => w.Path).ToList(); } }

    /// <summary>Core logic — public so it can be tested deterministically without a real file storm.</summary>
    public void OnChange(string path, string? oldPath)
    {
        // Ransomware renames files to add its extension: the most reliable single signal.
        var name = Path.GetFileName(path).ToLowerInvariant();
        // Fires only when the new name gains a ransom extension the old one lacked: report.docx →
        // report.docx.lockbit alerts, but a.lockbit → b.lockbit does not.
        if (oldPath is not null && RansomExtensions.Any(x => name.EndsWith(x, StringComparison.Ordinal)) &&
            !RansomExtensions.Any(x => oldPath.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
        {
            Alert(path, $"File renamed to a ransomware extension: {Path.GetFileName(oldPath)} → {Path.GetFileName(path)}");
            return;
        }
        if (RansomNoteNames.Any(n => name.Contains(n, StringComparison.Ordinal)))
        {
            Alert(path, $"A ransom note appeared: {Path.GetFileName(path)}");
            return;
        }

        var now = DateTimeOffset.UtcNow;
        _changes.Enqueue((now, path));
        while (_changes.TryPeek(out var head) && now - head.At > _opt.Window) _changes.TryDequeue(out _);
        // With the defaults, the 25th change within 10 s triggers the first entropy check, and
        // each further change repeats it while the window stays full.
        if (_changes.Count < _opt.BurstThreshold) return;

        // Sample up to 20 distinct changed files and check whether they look encrypted.
        var sample = _changes.Select(c => c.Path).Distinct().TakeLast(20).ToList();
        int checkedCount = 0, encrypted = 0;
        foreach (var p in sample)
        {
            var e = Entropy(p);
            // Unreadable files (deleted, locked or denied) are skipped and do not count toward
            // checkedCount.
            if (e is null) continue;
            checkedCount++;
            if (e > 7.5 && !IsNaturallyCompressed(p)) encrypted++;   // .zip/.jpg/.mp4 are legitimately high-entropy
        }
        // Needs at least five readable samples; with 8 checked and the 0.60 share, 8 × 0.6 = 4.8,
        // so 5 high-entropy files are required.
        if (checkedCount >= 5 && encrypted >= checkedCount * _opt.EncryptedShare)
            Alert(path, $"{_changes.Count} files changed in {_opt.Window.TotalSeconds:0} s and {encrypted} of {checkedCount} checked now look encrypted.");
    }

    /// <summary>Shannon entropy, in bits per byte, of a file's first 64 KiB; null when it cannot be read.</summary>
    public static double? Entropy(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var buf = new byte[64 * 1024];
            // Reads at most 64 KiB without throwing on short files; an empty file gives n = 0, so
            // no count is divided and the result is 0.
            int n = f.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            var counts = new int[256];
            for (int i = 0; i < n; i++) counts[buf[i]]++;
            double h = 0;
            foreach (var c in counts)
                if (c > 0) { double p = (double)c / n; h -= p * Math.Log2(p); }
            return h;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Formats that are already compressed score high entropy on their own, so they are left out of
    /// the encrypted count.
    /// </summary>
    private static bool IsNaturallyCompressed(string p) => Path.GetExtension(p).ToLowerInvariant() is
        ".zip" or ".jpg" or ".jpeg" or ".png" or ".heic" or ".webp" or ".mp4" or ".mov" or ".m4a" or ".mp3" or
        ".pdf" or ".docx" or ".xlsx" or ".pptx" or ".pages" or ".numbers" or ".key" or ".dmg" or ".gz" or ".xz" or ".7z";

    private void Alert(string path, string message)
    {
        var now = DateTimeOffset.UtcNow;
        // The cooldown is checked and updated under the lock, so two concurrent detections cannot
        // both raise an event.
        lock (_gate) { if (now - _lastAlert < _opt.Cooldown) return; _lastAlert = now; }
        // Emptying the queue means a new burst must build up from scratch before the entropy check
        // runs again.
        while (_changes.TryDequeue(out _)) { }
        EventRaised?.Invoke(new ProtectionEvent(now, ProtectionEventKind.RansomwareSuspected, "Ransomware protection", path, "Ransomware-like activity",
            $"Possible ransomware activity in a protected folder. {message}"));
    }

    public void Stop()
    {
        lock (_gate)
        {
            foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
            _watchers.Clear();
            IsRunning = false;
        }
    }

    public void Dispose() => Stop();
}
