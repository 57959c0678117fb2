using System.Text.Json;
using System.Text.Json.Serialization;
using CyleTix.Engine.Abstractions.Definitions;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Quarantine;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// The background protection. With the ClamAV engine it is a separate headless service
/// (CyleTix.Protection); with the CyleTix engine it runs inside the companion app's
/// menu-bar agent. Either way exactly ONE host protects the Mac — single instance via a
/// file lock in the shared data directory — and it publishes its monitors to a status file
/// so the UI (same or another process) can display the live state.
/// </summary>
public sealed class ProtectionHost : IDisposable
{
    private readonly IScanEngine _engine;
    private readonly QuarantineVault _vault;
    private readonly ProtectionHistory _history;
    private readonly INotifier _notifier;
    private readonly Action<string, string> _log;
    private readonly Func<AppSettings> _loadSettings;
    private readonly DefinitionUpdateService? _defs;
    private readonly string _dataDir;
    private readonly string _hostName;
    private AppSettings _settings;
    private RealtimeMonitor? _realtime;
    private RansomwareGuard? _ransomware;
    private VolumeMonitor? _volumes;
    private FileStream? _lock;
    private Timer? _tick;
    private FileSystemWatcher? _settingsWatcher;
    private HostState _state;
    private int _ticking;
    private DateTimeOffset _started;
    private string? _lastEvent;
    private int _scheduledScanRunning;
    private CancellationTokenSource? _reloadDebounce;
    private bool _lastAutoQ;

    public event Action<ProtectionEvent>? EventRaised;
    public event Action? StatusChanged;

    /// <summary>Optional probe for the Endpoint Security System Extension state (macOS only,
    /// supplied by the caller).</summary>
    public Func<string?>? EndpointSecurityState { get; set; }

    /// <summary>
    /// Delegation check for real-time coverage: report true when another process (the
    /// CyleTix Endpoint Security System Extension on macOS) genuinely protects the same
    /// folders.
    /// </summary>
    public Func<bool>? RealtimeDelegated { get; set; }

    /// <summary>True while real-time coverage is delegated to the ES extension.</summary>
    public bool IsRealtimeDelegated { get; private set; }

    /// <summary>
    /// Web-protection rules exported as JSON for the system extension (which cannot use
    /// files outside the standard per-user data directory).
    /// </summary>
    public string ExportedWebRulesPath => Path.Combine(_dataDir, "web-blocklist.json");

    /// <summary>
    /// Events logged by the Endpoint Security System Extension
    /// (CyleTix.SecurityExtension.appex) are imported into the unified history.
    /// </summary>
    public string EsEventsPath { get; set; }
        = "/Library/Application Support/CyleTix/es-events.jsonl";

    private List<string> _lastExclusions = [];

    public ProtectionHost(IScanEngine engine, QuarantineVault vault, ProtectionHistory history,
        INotifier notifier, Func<AppSettings> loadSettings, Action<string, string> log,
        DefinitionUpdateService? definitions = null, string? dataDir = null,
        string hostName = "app")
    {
        _engine = engine;
        _vault = vault;
        _history = history;
        _notifier = notifier;
        _loadSettings = loadSettings;
        _log = log;
        _defs = definitions;
        _dataDir = dataDir ?? AppPaths.DataDir;
        _hostName = hostName;
        _settings = loadSettings();
        _state = LoadState(StatePath);
    }

    /// <summary>
    /// IsLockHeld, ReadStatus and ReadLastScheduledRun rebuild these file names themselves, so
    /// renaming a file means changing both places.
    /// </summary>
    public string LockPath => Path.Combine(_dataDir, "protection.lock");
    public string StatusPath => Path.Combine(_dataDir, "protection-status.json");
    private string StatePath => Path.Combine(_dataDir, "host-state.json");

    public bool IsHosting => _lock != null;

    /// <summary>The live monitor (while this host owns protection).</summary>
    public RealtimeMonitor? Realtime => _realtime;
    public RansomwareGuard? Ransomware => _ransomware;

    /// <summary>Takes the single-instance lock. False if another process already protects.</summary>
    public bool TryAcquire()
    {
        // This call is idempotent: Start calls it again after a caller may already have acquired
        // the lock.
        if (_lock != null) return true;
        try
        {
            // FileShare.None makes any other open of this file fail with IOException for as long
            // as this stream stays open, which is what holds the single-instance lock.
            _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Truncate before writing the pid so a shorter pid does not leave digits from an
            // earlier holder. For example, writing "987" over "12345" would otherwise read
            // "98745".
            _lock.SetLength(0);
            var pid = System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString());
            _lock.Write(pid);
            _lock.Flush();
            return true;
        }
        catch (IOException)
        {
            _lock = null;
            return false;
        }
    }

    /// <summary>Does someone (another process) currently hold the protection lock?</summary>
    public static bool IsLockHeld(string dataDir)
    {
        var path = Path.Combine(dataDir, "protection.lock");
        if (!File.Exists(path)) return false;
        try
        {
            // The probe handle is disposed at once. Only an IOException counts as held; a missing
            // file counts as free.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false; // we could take it => nobody else holds it
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>Reads the status another process publishes (null if none).</summary>
    public static ProtectionStatus? ReadStatus(string dataDir)
    {
        try
        {
            var path = Path.Combine(dataDir, "protection-status.json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ProtectionStatus>(File.ReadAllBytes(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Takes the lock and starts every monitor that the current settings enable.</summary>
    public void Start()
    {
        if (!TryAcquire()) throw new InvalidOperationException(
            "Another CyleTix process is already protecting this Mac.");
        _started = DateTimeOffset.UtcNow;
        ApplySettings(_settings);
        // The first tick comes 2 seconds after start, then ticks repeat every 5 seconds.
        _tick = new Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
        // Apply changed settings live — even when the UI runs in another process.
        try
        {
            _settingsWatcher = new FileSystemWatcher(_dataDir, "settings.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            _settingsWatcher.Changed += (_, _) => ReloadSettingsSoon();
            _settingsWatcher.Created += (_, _) => ReloadSettingsSoon();
            // Renamed is included so that a save done by renaming a new file over settings.json is
            // also picked up.
            _settingsWatcher.Renamed += (_, _) => ReloadSettingsSoon();
            _settingsWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException)
        {
            // Watching unavailable — settings apply on next host restart.
        }
        _log("Protection", $"Protection host started ({_hostName}, pid {Environment.ProcessId})");
        WriteStatus();
    }

    /// <summary>
    /// Debounce: each file event cancels the pending reload, so a burst of events within 500 ms
    /// causes one reload 500 ms after the last event.
    /// </summary>
    private void ReloadSettingsSoon()
    {
        _reloadDebounce?.Cancel();
        var cts = _reloadDebounce = new CancellationTokenSource();
        _ = Task.Delay(500, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) ApplySettings(_loadSettings());
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// (Re)configures every monitor against the given settings — used at start and whenever
    /// the user changes settings from the main window. Also exports the web-rule list for
    /// the system extension.
    /// </summary>
    public void ApplySettings(AppSettings s)
    {
        // ApplySettings runs both from callers and from the debounce continuation on the thread
        // pool; the lock serializes them. WriteStatus and StatusChanged run after the lock is
        // released.
        lock (this)
        {
        _settings = s;

        var internalPaths = new List<string>
        {
            _dataDir,
            _vault.VaultDirectory
        };
        // Folders that do not exist are dropped silently, both here and for the ransomware
        // folders.
        var folders = RealtimeOptions.DefaultFolders()
            .Concat(s.RealtimeExtraFolders)
            .Where(Directory.Exists)
            .Distinct()
            .ToList();

        // Endpoint Security already watches exactly these folders (kernel level, process
        // and code-signature aware): a user-level FileSystemWatcher on the same folders
        // would report the very same writes a second time.
        var delegated = IsRealtimeDelegated = s.RealtimeEnabled && RealtimeDelegated?.Invoke() == true;
        var shouldRun = s.RealtimeEnabled && !delegated;
        // Entries under /Volumes/ are ignored in this comparison because mounted disks are added
        // to the monitor with AddFolder and never appear in the settings folder list; counting
        // them would restart the monitor on every apply while a disk is attached.
        var needsRestart = _realtime == null
            || _realtime.IsRunning != shouldRun
            || (_realtime?.IsRunning == true
                && !folders.ToHashSet().SetEquals(
                    _realtime.WatchedFolders.Where(f => !f.StartsWith("/Volumes/", StringComparison.Ordinal))));
        if (!shouldRun)
        {
            // Includes delegation state changes in both directions.
            StopRealtime();
        }
        else if (needsRestart || _lastAutoQ != s.RealtimeAutoQuarantine
                 || !_lastExclusions.SequenceEqual(s.Exclusions))
        {
            StopRealtime();
            _realtime = new RealtimeMonitor(_engine, _vault, new RealtimeOptions
            {
                Folders = folders,
                AutoQuarantine = s.RealtimeAutoQuarantine,
                Exclusions = [.. s.Exclusions],
                InternalPaths = internalPaths
            });
            _realtime.EventRaised += OnEvent;
            _realtime.Start();
            // A rebuilt monitor only knows the settings folders, so disks that are already mounted
            // are added again here. On the first apply _volumes is still null and the
            // external-volume block below adds them instead.
            if (s.WatchExternalVolumes && _volumes is not null)
                foreach (var v in _volumes.Current()) _realtime.AddFolder(v.MountPoint);
        }
        _lastAutoQ = s.RealtimeAutoQuarantine;
        _lastExclusions = [.. s.Exclusions];

        // Ransomware Guard.
        var ransomFolders = (s.ProtectedFolders.Count > 0 ? s.ProtectedFolders
                : RansomwareOptions.DefaultFolders())
            .Where(Directory.Exists).ToList();
        // An empty ProtectedFolders list means the default folders. The guard is rebuilt only when
        // the set of existing folders changes.
        if (s.RansomwareProtection)
        {
            if (_ransomware is null
                || !_ransomware.WatchedFolders.ToHashSet().SetEquals(ransomFolders))
            {
                _ransomware?.Dispose();
                _ransomware = new RansomwareGuard(new RansomwareOptions { Folders = ransomFolders });
                _ransomware.EventRaised += OnEvent;
                _ransomware.Start();
            }
        }
        else if (_ransomware is not null)
        {
            _ransomware.Dispose();
            _ransomware = null;
        }

        // External volumes.
        if (s.WatchExternalVolumes && _volumes is null)
        {
            _volumes = new VolumeMonitor();
            _volumes.Mounted += OnVolumeMounted;
            _volumes.Unmounted += mp =>
            {
                _realtime?.RemoveFolder(mp);
                OnEvent(new ProtectionEvent(DateTimeOffset.UtcNow,
                    ProtectionEventKind.VolumeRemoved, "USB protection", mp, null,
                    $"Disk removed: {Path.GetFileName(mp)}"));
            };
            _volumes.Start();
            foreach (var v in _volumes.Current()) _realtime?.AddFolder(v.MountPoint);
        }
        else if (!s.WatchExternalVolumes && _volumes is not null)
        {
            _volumes.Dispose();
            _volumes = null;
        }

        // Export web rules for the system extension.
        try
        {
            var rules = new WebRules(s.BlockedDomains, s.AllowedDomains, s.BlockedCategories);
            AppPaths.WriteAtomic(ExportedWebRulesPath,
                System.Text.Encoding.UTF8.GetBytes(rules.ExportJson()));
        }
        catch (IOException)
        {
        }
        }
        WriteStatus();
        StatusChanged?.Invoke();
    }

    private void StopRealtime()
    {
        if (_realtime == null) return;
        _realtime.EventRaised -= OnEvent;
        _realtime.Dispose();
        _realtime = null;
    }

    private void OnVolumeMounted(VolumeInfo v)
    {
        OnEvent(new ProtectionEvent(DateTimeOffset.UtcNow, ProtectionEventKind.VolumeMounted,
            "USB protection", v.MountPoint, null,
            $"Disk connected: {v.Name}" +
            (_settings.AutoScanExternalVolumes ? " — scanning it now." : ".")));
        _realtime?.AddFolder(v.MountPoint);
        // This is fire-and-forget; ScanVolumeAsync catches and logs its own expected failures.
        if (_settings.AutoScanExternalVolumes) _ = ScanVolumeAsync(v);
    }

    public async Task<ScanSummary?> ScanVolumeAsync(VolumeInfo v, CancellationToken ct = default)
    {
        try
        {
            var summary = await _engine.ScanAsync([v.MountPoint], ct: ct).ConfigureAwait(false);
            var quarantined = 0;
            foreach (var f in summary.Infected)
            {
                var moved = false;
                // USB scans quarantine only under RealtimeAutoQuarantine, whereas scheduled scans
                // use either auto-quarantine setting.
                if (_settings.RealtimeAutoQuarantine)
                {
                    var r = _vault.Quarantine(f.Path, f.Detection ?? "Malware", f.Sha256);
                    if (r.Outcome == QuarantineOutcome.Quarantined)
                    {
                        moved = true;
                        quarantined++;
                    }
                }
                OnEvent(new ProtectionEvent(DateTimeOffset.UtcNow,
                    moved ? ProtectionEventKind.Quarantined : ProtectionEventKind.Detected,
                    "USB protection", f.Path, f.Detection,
                    $"Threat on {v.Name}: {Path.GetFileName(f.Path)} ({f.Detection})"
                    + (moved ? " — moved to the Vault." : "")));
            }
            _log("USB", $"Scanned {v.Name}: {summary.FilesScanned} files, {summary.Threats} threat(s), {quarantined} quarantined");
            // Found threats were already announced one by one through OnEvent, so only a clean
            // result gets a summary notification.
            if (summary.Threats == 0)
                _notifier.Notify($"CyleTix — {v.Name}",
                    $"No threats found ({summary.FilesScanned:N0} files checked).", false);
            return summary;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            _log("USB", $"Scan of {v.Name} failed: {ex.Message}");
            return null;
        }
    }

    private void OnEvent(ProtectionEvent e)
    {
        _lastEvent = e.Message;
        // Blocked access-checks are kernel noise, not user-meaningful history.
        if (e.Kind is not (ProtectionEventKind.ThreatCheck or ProtectionEventKind.ThreatDenied))
            _history.Add(e);
        _log(e.Source, e.Message);

        var notify = e.Kind is ProtectionEventKind.Detected or ProtectionEventKind.Quarantined
            or ProtectionEventKind.QuarantineFailed or ProtectionEventKind.RansomwareSuspected;
        if (notify || e.Kind == ProtectionEventKind.VolumeMounted)
        {
            // Help windows: threats get a window that says what is wrong and what
            // CyleTix did about it — not a generic desktop notification.
            var title = e.Kind switch
            {
                ProtectionEventKind.Quarantined => "Threat blocked",
                ProtectionEventKind.RansomwareSuspected => "Ransomware activity detected",
                ProtectionEventKind.VolumeMounted => "CyleTix USB protection",
                _ => "Threat found"
            };
            // When there is no path, the message falls back to the event's own text.
            var message = e.Kind switch
            {
                ProtectionEventKind.Quarantined when e.Path is not null
                    => $"{Path.GetFileName(e.Path)} ({e.Detection}) was moved to the Vault.",
                ProtectionEventKind.Detected when e.Path is not null
                    => $"{Path.GetFileName(e.Path)} ({e.Detection}) — open CyleTix to remove it.",
                _ => e.Message
            };
            // Every real threat gets the help window — also in Do-Not-Disturb. Benign USB
            // arrivals keep following the notification settings.
            if (e.Kind != ProtectionEventKind.VolumeMounted
                || !_settings.DoNotDisturb && _settings.ShowNotifications)
                _notifier.Notify(title, message, critical: notify);
        }

        EventRaised?.Invoke(e);
        WriteStatus();
    }

    private async Task TickAsync()
    {
        // If the previous tick is still busy, for example during a long scheduled scan, this tick
        // is skipped. Periodic status writes and extension-event imports therefore pause until
        // that work ends.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // A shield that stopped or started since the last apply takes real-time back or over.
            if ((_settings.RealtimeEnabled && RealtimeDelegated?.Invoke() == true) != IsRealtimeDelegated)
                ApplySettings(_settings);
            // Status is written first so the UI sees a fresh heartbeat even when a later step
            // throws.
            WriteStatus();
            ImportEsEvents();
            await RunScheduledScanIfDueAsync().ConfigureAwait(false);
            await CheckDefinitionsIfDueAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException)
        {
            // Best-effort background task; a transient failure is retried on the next tick.
            _log("Protection", $"Background task error: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>When the host in this data folder last ran the scheduled scan, from its state
    /// file; null when it never has.</summary>
    public static DateTimeOffset? ReadLastScheduledRun(string dataDir) =>
        LoadState(Path.Combine(dataDir, "host-state.json")).LastScheduledRunUtc;

    /// <summary>
    /// Runs the user's daily/weekly scan once when due (a point missed while the Mac was
    /// asleep or powered off runs right after startup). Detections follow the
    /// auto-quarantine settings and land in the history.
    /// </summary>
    public async Task<ScanSummary?> RunScheduledScanIfDueAsync(DateTime? nowLocal = null)
    {
        var sched = _settings.Schedule;
        // This guard keeps a tick and an external caller from running overlapping scans. It
        // returns null both when a scan is already running and when none is due.
        if (Interlocked.CompareExchange(ref _scheduledScanRunning, 1, 0) != 0) return null;
        try
        {
        var state = new ScheduledScanSettings
        {
            Frequency = sched.Frequency, Kind = sched.Kind,
            Day = sched.Day, Hour = sched.Hour, Minute = sched.Minute,
            // The last run is remembered across restarts by the agent's own state file;
            // the caller-owned settings object stays untouched.
            LastRunUtc = _state.LastScheduledRunUtc ?? sched.LastRunUtc
        };
        if (!state.IsDue(nowLocal ?? DateTime.Now)) return null;

        // The run time is saved before the scan starts, so a scan that throws or a process that
        // dies mid-scan is not repeated until the next due point.
        _state.LastScheduledRunUtc = DateTimeOffset.UtcNow;
        SaveState();

        IReadOnlyList<string> targets = sched.Kind switch
        {
            ScanKind.Quick => ScanScopes.Quick(),
            ScanKind.Full => ScanScopes.Full(),
            _ => _settings.CustomFolders
        };
        // Only whole scan roots are dropped, using an ordinal prefix match against the exclusions.
        targets = targets.Where(t => !_settings.Exclusions.Any(
            x => t.StartsWith(x, StringComparison.Ordinal))).ToList();

        _log("Schedule", $"Scheduled {sched.Kind} scan started ({targets.Count} location(s))");
        var summary = await _engine.ScanAsync(targets).ConfigureAwait(false);
        var quarantined = 0;
        foreach (var f in summary.Infected)
        {
            // Short-circuit: the vault is touched only when one of the auto-quarantine settings is
            // on.
            var done = (_settings.AutoQuarantine || _settings.RealtimeAutoQuarantine)
                       && _vault.Quarantine(f.Path, f.Detection ?? "Malware", f.Sha256).Outcome
                           == QuarantineOutcome.Quarantined;
            if (done) quarantined++;
            OnEvent(new ProtectionEvent(DateTimeOffset.UtcNow,
                done ? ProtectionEventKind.Quarantined : ProtectionEventKind.Detected,
                "Scheduled scan", f.Path, f.Detection,
                $"Scheduled scan found {Path.GetFileName(f.Path)} ({f.Detection})"
                + (done ? " — moved to the Vault." : ".")));
        }
        var finishedMessage = $"Scheduled {sched.Kind} scan finished: {summary.FilesScanned:N0} files, "
                              + $"{summary.Threats} threat(s), {quarantined} quarantined.";
        _log("Schedule", finishedMessage);
        // The last completed run is the user's evidence that the schedule works:
        // the UI shows it on the Scans card.
        File.WriteAllText(Path.Combine(_dataDir, "last-scheduled-scan.json"),
            JsonSerializer.Serialize(new
            {
                atUtc = DateTimeOffset.UtcNow, filesScanned = summary.FilesScanned,
                threats = summary.Threats, quarantined, kind = sched.Kind.ToString()
            }));
        if (summary.Threats == 0)
            _notifier.Notify("Scheduled scan complete",
                $"No threats found ({summary.FilesScanned:N0} files checked).", false);
        return summary;
        }
        finally
        {
            Interlocked.Exchange(ref _scheduledScanRunning, 0);
        }
    }

    // -------------------------------------------------
    // Automatic definition updates
    // -------------------------------------------------

    private async Task CheckDefinitionsIfDueAsync()
    {
        if (_defs is null || !_settings.AutoUpdateDefinitions) return;
        // Only the exact value "1" disables update checks.
        if (Environment.GetEnvironmentVariable("CYLETIX_OFFLINE") == "1") return;
        // The interval is clamped to 1–24 hours. For example, a setting of 0 gives 1 hour and a
        // setting of 48 gives 24 hours.
        var interval = TimeSpan.FromHours(Math.Clamp(_settings.UpdateIntervalHours, 1, 24));
        // If no check has ever been recorded, a check runs on the first tick, about 2 seconds
        // after start.
        if (_state.LastDefinitionCheckUtc is { } last
            && DateTimeOffset.UtcNow - last < interval) return;

        // The check time is stored before the network call, so a failed check (an
        // HttpRequestException is caught in TickAsync) waits a full interval rather than retrying
        // every tick.
        _state.LastDefinitionCheckUtc = DateTimeOffset.UtcNow;
        SaveState();

        var check = await _defs.CheckAsync().ConfigureAwait(false);
        _log("Update", $"Automatic definition check: {check.Message}");
        if (check.State != UpdateState.UpdateAvailable) return;

        var info = await _engine.GetInfoAsync().ConfigureAwait(false);
        // A test engine only logs that definitions are available; nothing is installed.
        if (info.IsTestEngine)
        {
            _log("Update", "Signed definitions are available; they will be installed together with the CyleTix scan engine.");
            return;
        }
        var result = await _engine.UpdateDefinitionsAsync().ConfigureAwait(false);
        _log("Update", $"Automatic definition update: {result.Message}");
        _notifier.Notify("CyleTix definitions",
            result.Success ? "Virus definitions were updated." : $"Definition update failed: {result.Message}",
            false);
    }

    /// <summary>
    /// Reads new events logged by the Endpoint Security System Extension and puts them
    /// into the unified history (the appex runs outside the app's memory, so a simple
    /// append-only log file folds its protection into the main view).
    /// </summary>
    public void ImportEsEvents()
    {
        try
        {
            if (!File.Exists(EsEventsPath)) return;
            using var fs = new FileStream(EsEventsPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            // A file shorter than the stored offset is treated as rotated or truncated and read
            // from the start. For example, offset 4096 with a 300-byte file resets to 0.
            if (_state.EsEventsOffset > fs.Length) _state.EsEventsOffset = 0; // rotated/truncated
            if (_state.EsEventsOffset == fs.Length) return;
            // Only the whole lines present now are read from the stored offset; a line still being
            // written, and lines appended meanwhile, stay for the next import.
            fs.Position = _state.EsEventsOffset;
            var bytes = new byte[fs.Length - _state.EsEventsOffset];
            fs.ReadExactly(bytes);
            int whole = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            using var reader = new StreamReader(new MemoryStream(bytes, 0, whole));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // A missing or non-string field reads as an empty string. For example,
                    // {"action":"denied","path":"/x/a.app"} gives kind Detected and the message
                    // "Blocked a.app".
                    string S(string n) => root.TryGetProperty(n, out var p)
                        && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
                    var action = S("action");
                    var path = S("path");
                    var det = S("detection");
                    // "quarantined" takes precedence over a ransomware event; "denied" and any
                    // other action map to Detected.
                    var kind = action == "quarantined" ? ProtectionEventKind.Quarantined
                        : S("event") == "ransomware" ? ProtectionEventKind.RansomwareSuspected
                        : ProtectionEventKind.Detected;
                    // The timestamp is the import time, not the time the extension logged the
                    // event.
                    OnEvent(new ProtectionEvent(DateTimeOffset.UtcNow, kind,
                        "Endpoint Security", path, det,
                        $"{(action == "denied" ? "Blocked " : action == "quarantined" ? "Blocked and quarantined " : "Detected ")}"
                        + $"{Path.GetFileName(path)}" + (det.Length > 0 ? $" ({det})" : "")
                        + (S("process").Length > 0 ? $" — process {S("process")}" : "")));
                }
                catch (JsonException)
                {
                }
            }
            _state.EsEventsOffset += whole;
            SaveState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public ProtectionStatus Status() => new(
        Environment.ProcessId,
        _hostName,
        _realtime?.IsRunning == true,
        _realtime?.WatchedFolders ?? [],
        _ransomware?.IsRunning == true,
        _ransomware?.WatchedFolders.Count ?? 0,
        _volumes is not null,
        _realtime?.FilesScanned ?? 0,
        _realtime?.ThreatsFound ?? 0,
        _started,
        DateTimeOffset.UtcNow,
        _lastEvent,
        EndpointSecurityState?.Invoke() ?? "not installed");

    private void WriteStatus()
    {
        // Only the lock holder publishes status, so a non-hosting instance never overwrites the
        // host's file.
        if (_lock == null) return;
        try
        {
            AppPaths.WriteAtomic(StatusPath, JsonSerializer.SerializeToUtf8Bytes(Status(), Json));
        }
        catch (IOException)
        {
        }
    }

    private static HostState LoadState(string path)
    {
        try
        {
            // A missing, unreadable or literal-null state file yields fresh state. The schedule
            // then falls back to the settings' last run, and a definition check becomes due
            // immediately.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<HostState>(File.ReadAllBytes(path), Json) ?? new HostState()
                : new HostState();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new HostState(); }
    }

    private void SaveState()
    {
        try { AppPaths.WriteAtomic(StatePath, JsonSerializer.SerializeToUtf8Bytes(_state, Json)); }
        catch (IOException) { }
    }

    public void Dispose()
    {
        // Timer, watcher and pending reload go first so no new work starts against monitors being
        // disposed. The status file is deleted before the lock is released, so a newly starting host
        // does not find this host's status.
        _tick?.Dispose();
        _settingsWatcher?.Dispose();
        _reloadDebounce?.Cancel();
        StopRealtime();
        _ransomware?.Dispose();
        _volumes?.Dispose();
        try { if (_lock != null && File.Exists(StatusPath)) File.Delete(StatusPath); } catch (IOException) { }
        _lock?.Dispose();
        _lock = null;
        // Only a host that started logs its stop.
        if (_started != default) _log("Protection", $"Protection host stopped ({_hostName})");
    }

    /// <summary>
    /// These options are shared by the status and state files read by other processes; changing
    /// them changes the file format those processes parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
