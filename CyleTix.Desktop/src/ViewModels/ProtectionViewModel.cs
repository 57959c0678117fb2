/*
 * Backs the protection page by building a fixed list of module rows for the running OS and then
 * filling each row's state, colour and detail text from the main view model's protection status,
 * the shield service status, saved settings and local checks. Refresh has separate Linux and macOS
 * paths. On Linux it also lists recent detections and enables starting or stopping the system
 * shield service. On macOS it reports the Endpoint Security system extension and Full Disk Access.
 * Toggles are read from settings by Load, with _loading set so that Save stays quiet; any later
 * toggle change writes all of them back, applies them to the host, polls status and refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class ProtectionViewModel : ViewModelBase
{
    /// <summary>
    /// Enable flags for the start and stop shield commands, recomputed on each Linux refresh from
    /// install state, systemd state, the busy flag and the real-time policy lock.
    /// </summary>
    [ObservableProperty]
    private bool _canStartShield;
    [ObservableProperty]
    private bool _canStopShield;
    /// <summary>
    /// True while a start or stop command runs, which makes both enable flags false on the next
    /// refresh until the finally block clears it.
    /// </summary>
    [ObservableProperty]
    private bool _shieldBusy;
    /// <summary>
    /// Shared by module rows, detections and findings: Good for active, Warn for fallback, pending
    /// or unreachable, and Bad for off, failed or not quarantined.
    /// </summary>
    private static readonly IBrush Good = Brush.Parse("#1D9E75");
    private static readonly IBrush Warn = Brush.Parse("#B8790A");
    private static readonly IBrush Bad = Brush.Parse("#D7443E");
    private const string EsBundleId = "in.cyletix.totalsecurity.esext";
    /// <summary>
    /// Codes compared with MacNative.SysExtState results; any other code falls to the default text,
    /// and codes 0 and 1 also allow an install request.
    /// </summary>
    private const int EsAwaitingApproval = 2;
    private const int EsActivated = 3;
    private const int EsReboot = 4;
    private const int EsFailed = 5;
    private readonly MainWindowViewModel _main;

    /// <summary>
    /// Page toggles whose change handlers all call Save.
    /// </summary>
    [ObservableProperty] private bool _realtimeEnabled;
    [ObservableProperty] private bool _autoQuarantine;
    [ObservableProperty] private bool _ransomwareEnabled;
    [ObservableProperty] private bool _watchVolumes;
    [ObservableProperty] private bool _autoScanVolumes;
    [ObservableProperty] private bool _threatCloud;
    [ObservableProperty]
    private bool _isChecking;
    /// <summary>
    /// Set from the main view model's policy check on each Linux refresh; the real-time lock also
    /// disables both shield commands.
    /// </summary>
    [ObservableProperty]
    private bool _realtimeLocked;
    [ObservableProperty]
    private bool _cloudLocked;
    [ObservableProperty]
    private bool _usbLocked;
    [ObservableProperty]
    private bool _ransomwareLocked;
    public string LockedTip => "Managed by your organisation's policy";

    [ObservableProperty] private bool _canInstallEs;
    [ObservableProperty] private bool _fdaGranted;
    /// <summary>
    /// True only inside Load, so assigning toggles from settings is not written straight back.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Filled once by Build; Set finds rows by key, so every key passed to Set must have been added
    /// here.
    /// </summary>
    public ObservableCollection<ModuleRow> Modules { get; } = new();
    public ObservableCollection<DetectionRow> RecentDetections { get; } = new();
    public ObservableCollection<FindingRow> Findings { get; } = new();
    [ObservableProperty]
    private string _shieldState = "";
    [ObservableProperty]
    private IBrush _shieldBrush = Brushes.Gray;
    [ObservableProperty]
    private string _shieldMode = "";
    [ObservableProperty]
    private string _shieldDetail = "";
    [ObservableProperty]
    private string _shieldWatched = "";
    [ObservableProperty]
    private string _shieldHelp = "";
    [ObservableProperty]
    private string _securityCheckText = "Not run yet.";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _hostText = "";
    [ObservableProperty] private string _esStateText = "";
    [ObservableProperty] private string _esHelp = "";
    [ObservableProperty] private string _fdaText = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _watchedText = "";
    [ObservableProperty] private string _volumesText = "";

    public ProtectionViewModel(MainWindowViewModel main)
    {
        // Build runs before any refresh so that Set can find the rows it updates.
        _main = main;
        Build();
        // While the page is shown it follows each status poll, so a file caught by real-time
        // protection appears in the history without leaving the page.
        _main.PropertyChanged += (_, e) =>
        {
            // ReferenceEquals limits refreshes to when this instance is the current page; hidden
            // pages ignore status polls.
            if (e.PropertyName == nameof(MainWindowViewModel.ProtectionStatus) && ReferenceEquals(_main.CurrentPage, this))
                Refresh();
        };
    }

    private AppServices S => _main.Services;

    /// <summary>
    /// Adds five rows and no "es" row; the keys must match the Set calls in RefreshLinux.
    /// </summary>
    private void BuildLinux()
    {
        Modules.Add(new ModuleRow("realtime", "Real-time file shield",
            "Scans new, changed and executed files and quarantines threats immediately. Uses the CyleTix shield service (fanotify, whole system) when installed, otherwise watches your own folders (inotify)."));
        Modules.Add(new ModuleRow("ransomware", "Ransomware protection",
            "Watches Documents, Desktop, Pictures, Videos and Music for mass encryption, ransom notes and ransomware file names."));
        Modules.Add(new ModuleRow("usb", "USB & external disks",
            "Watches and scans USB drives, SD cards and disks mounted under /media, /run/media and /mnt."));
        Modules.Add(new ModuleRow("cloud", "CyleTix Threat Cloud",
            "Checks the fingerprint (SHA-256) of programs, packages and scripts against CyleTix's cloud. The file itself is never uploaded."));
        Modules.Add(new ModuleRow("web", "Web protection",
            "Blocks dangerous and unwanted websites through /etc/hosts. Configure it on the Web & Firewall screen."));
    }

    /// <summary>
    /// Shows one of three shield tiers: the system service is on, the per-user inotify fallback is
    /// on, or nothing is running.
    /// </summary>
    private void RefreshLinux()
    {
        var pstatus = _main.ProtectionStatus;
        var shield = _main.Shield;
        // Comparing with true turns a null shield or null status into false.
        var svcOn = shield?.IsOn == true;
        var realtimeOn = pstatus?.RealtimeOn == true;

        // Each check is given several policy key names.
        RealtimeLocked = _main.IsLocked("realtimeEnabled", "realtime", "realtimeProtection");
        RansomwareLocked = _main.IsLocked("ransomwareProtection", "ransomware");
        UsbLocked = _main.IsLocked("watchExternalVolumes", "usbProtection", "usb");
        CloudLocked = _main.IsLocked("threatCloudEnabled", "threatCloud");

        // Order of precedence is system service, then no status at all, then the background agent,
        // then hosting inside the app window.
        HostText = svcOn
            ? $"Protected by the CyleTix shield service (system-wide, pid {shield!.Pid}) — protection continues when this window is closed and before anyone logs in."
            : pstatus is null ? "Protection service is not running."
            : pstatus.Host == "agent" ? $"Running in the background (agent, pid {pstatus.Pid}) for this user."
            : "Running inside the CyleTix app for this user. Turn on “Start CyleTix at login” in Settings so it also starts with your desktop.";

        if (svcOn)
        {
            ShieldState = "On";
            ShieldBrush = Good;
            ShieldMode = "Mode: " + shield!.ModeText;
            // Example: 12345 scanned with 2 detections gives "12,345 files scanned · 2
            // detection(s)", and the start time, engine and definitions parts are added only when
            // present.
            ShieldDetail = $"{shield.Scanned:N0} files scanned · {shield.Detections:N0} detection(s)"
                + (shield.StartedUtc is { } s ? " · running since " + ActivityLog.FormatIst(s) : "")
                + (!string.IsNullOrEmpty(shield.EngineVersion) ? " · engine " + shield.EngineVersion : "")
                + (!string.IsNullOrEmpty(shield.Definitions) ? " · definitions " + shield.Definitions : "");
            // Lists at most 12 paths; with 15 watched it shows the first 12 followed by " (+3
            // more)".
            ShieldWatched = shield.Watched.Count == 0 ? "" : "Watching: " + string.Join(", ", shield.Watched.Take(12)) + (shield.Watched.Count > 12 ? $" (+{shield.Watched.Count - 12} more)" : "");
            ShieldHelp = "The shield runs as a root systemd service (cyletix-shield.service).";
        }
        else if (realtimeOn)
        {
            ShieldState = "On (fallback)";
            ShieldBrush = Warn;
            ShieldMode = "Mode: inotify (this user's folders only)";
            ShieldDetail = $"{pstatus!.FilesScanned:N0} files checked · {pstatus.ThreatsBlocked} threat(s) blocked since {ActivityLog.FormatIst(pstatus.StartedUtc)}";
            ShieldWatched = pstatus.WatchedFolders.Count == 0 ? "" : "Watching: " + string.Join(", ", pstatus.WatchedFolders.Select(Short));
            // The help text depends on whether the service is installed and, if so, on whether its
            // last status is stale.
            ShieldHelp = _main.ShieldInstalled
                ? "The system-wide shield service is installed but not running" + (shield?.Stale == true ? " (its last status is out of date)" : "") + ". Start it to protect the whole system, including other users and system folders."
                : "The system-wide shield service is not installed (portable version). Install the CyleTix .deb/.rpm package to protect the whole system.";
        }
        else
        {
            ShieldState = "Off";
            ShieldBrush = Bad;
            ShieldMode = "Real-time scanning is not running.";
            ShieldDetail = RealtimeEnabled ? "Starting…" : "Real-time protection is turned off below.";
            ShieldWatched = "";
            ShieldHelp = _main.ShieldInstalled ? "Start the shield service to protect the whole system." : "The system-wide shield service is not installed (portable version).";
        }

        // systemd is only asked when the service is installed; null skips both the stop check and
        // the suffix below.
        var svcState = _main.ShieldInstalled ? ShieldStatusReader.ServiceState() : null;
        CanStartShield = _main.ShieldInstalled && !svcOn && !ShieldBusy && !RealtimeLocked;
        // Stop is also offered when systemd reports active or activating even though the status
        // reader does not show the shield on.
        CanStopShield = _main.ShieldInstalled && (svcOn || svcState is "active" or "activating") && !ShieldBusy && !RealtimeLocked;
        // For example a "failed" state is appended to the help text, but "inactive" and a running
        // shield add nothing.
        if (svcState is not null && svcState is not "inactive" && !svcOn)
            ShieldHelp += " systemd reports: " + svcState + ".";

        // Rebuilt on every refresh: shield events first, then detections from this session's
        // history.
        RecentDetections.Clear();
        // Up to 8 shield events; if there are none, only the shield's last detection is shown, or
        // nothing.
        var events = ShieldStatusReader.ReadEvents(null, 8);
        foreach (var d in events.Count > 0 ? events : (shield?.LastDetection is { } last ? [last] : Array.Empty<ShieldDetection>()))
        {
            // Matching "quarantin" without regard to case makes any action mentioning quarantine
            // green and the rest red.
            RecentDetections.Add(new DetectionRow(d.TimeUtc is { } t ? ActivityLog.FormatIst(t) : "", d.Path, d.Threat, d.Action,
                d.Action.Contains("quarantin", StringComparison.OrdinalIgnoreCase) ? Good : Bad));
        }
        // Then what the protection host in this session caught (real time, USB and scheduled
        // scans), newest first, from the same history the activity log reads.
        foreach (var e in S.History.Read(500).Where(e => e.Kind is ProtectionEventKind.Detected or ProtectionEventKind.Quarantined
                     or ProtectionEventKind.QuarantineFailed or ProtectionEventKind.RansomwareSuspected).Take(8))
            RecentDetections.Add(new DetectionRow(ActivityLog.FormatIst(e.TimeUtc), e.Path ?? "", e.Detection ?? e.Source,
                e.Kind switch
                {
                    ProtectionEventKind.Quarantined => "Quarantined",
                    ProtectionEventKind.QuarantineFailed => "Not quarantined",
                    ProtectionEventKind.RansomwareSuspected => "Ransomware alert",
                    _ => "Detected",
                }, e.Kind == ProtectionEventKind.Quarantined ? Good : Bad));

        // Real-time: service gives Active and Good, the user fallback gives "Active (user)" and
        // Warn, enabled but not running gives "Starting…" and Warn, otherwise Off and Bad.
        Set("realtime", svcOn ? "Active" : realtimeOn ? "Active (user)" : RealtimeEnabled ? "Starting…" : "Off", svcOn ? Good : realtimeOn ? Warn : RealtimeEnabled ? Warn : Bad,
            svcOn ? $"Shield service, {shield!.ModeText} · {shield.Scanned:N0} files scanned · {shield.Detections:N0} detection(s)"
                : realtimeOn ? $"inotify (this user's folders only) · {pstatus!.FilesScanned:N0} files checked · {pstatus.ThreatsBlocked} threat(s) blocked" : "");

        Set("ransomware", pstatus?.RansomwareOn == true ? "Active" : RansomwareEnabled ? "Starting…" : "Off",
            pstatus?.RansomwareOn == true ? Good : RansomwareEnabled ? Warn : Bad,
            pstatus?.RansomwareOn == true ? $"{pstatus.ProtectedFolderCount} protected folder(s) · alerts on mass encryption" : "");

        // Removable volumes are listed fresh on each refresh; the same text is reused in the USB
        // row detail.
        var vols = new VolumeMonitor().Current();
        VolumesText = vols.Count == 0 ? "No removable disks mounted." : "Mounted: " + string.Join(", ", vols.Select(v => v.Name));
        Set("usb", pstatus?.VolumeWatchOn == true ? "Active" : "Off", pstatus?.VolumeWatchOn == true ? Good : Bad,
            VolumesText + (AutoScanVolumes ? " New disks are scanned automatically." : ""));

        // Only LastReachable == false shows Unavailable, so a null value counts as On.
        Set("cloud", ThreatCloud ? (S.Cloud.LastReachable == false ? "Unavailable" : "On") : "Off",
            ThreatCloud ? (S.Cloud.LastReachable == false ? Warn : Good) : Bad,
            ThreatCloud ? "Only fingerprints are sent. " + (S.Cloud.LastReachable == false ? "The cloud could not be reached; local scanning continues." : "") : "");
        var web = S.Settings.WebProtectionEnabled;
        var hosts = new HostsFileBlocker();
        var webDomains = hosts.ActiveDomains().Count;
        // "On" needs both the setting and at least one active hosts entry; enabled with zero
        // entries shows "Not applied" in Warn.
        Set("web", web && webDomains > 0 ? "On" : web ? "Not applied" : "Off", web && webDomains > 0 ? Good : web ? Warn : Bad,
            web
                ? webDomains > 0
                    ? $"Blocking {webDomains} address(es) through {hosts.HostsPath}."
                    : "Rules saved; click Apply on the Web & Firewall screen."
                : "");

        // StartsWith makes "Active (user)" count, so the fallback real-time row plus the cloud row
        // gives "2 of 5 protection layers active".
        var active = Modules.Count(m => m.State.StartsWith("Active", StringComparison.Ordinal) || m.State == "On");
        Summary = $"{active} of {Modules.Count} protection layers active";
        // On Linux the watched list shown below mirrors the shield line.
        WatchedText = ShieldWatched;
    }

    /// <summary>
    /// Marks the page busy, asks the system to start the service, and on success waits for the
    /// status to show it on; the finally block clears busy, polls and refreshes even if the start
    /// fails or throws.
    /// </summary>
    [RelayCommand]
    private async Task StartShield()
    {
        ShieldBusy = true;
        Message = "Starting the shield service… (your system will ask for an administrator password)";
        try
        {
            // The returned text is shown as is and logged with "Not done: " in front when ok is
            // false.
            var (ok, text) = await ShieldStatusReader.StartAsync();
            Message = text;
            S.Log.Write("Protection", (ok ? "" : "Not done: ") + text);
            if (ok) await WaitForShieldAsync(true);
        }
        finally
        {
            ShieldBusy = false;
            _main.PollStatus();
            Refresh();
        }
    }

    /// <summary>
    /// Unlike start, there is no wait for the status to change; the page polls and refreshes right
    /// after the call returns.
    /// </summary>
    [RelayCommand]
    private async Task StopShield()
    {
        ShieldBusy = true;
        Message = "Stopping the shield service…";
        try
        {
            var (ok, text) = await ShieldStatusReader.StopAsync();
            Message = ok ? text + " CyleTix now watches your own folders only (inotify)." : text;
            S.Log.Write("Protection", (ok ? "" : "Not done: ") + text);
        }
        finally
        {
            ShieldBusy = false;
            _main.PollStatus();
            Refresh();
        }
    }

    /// <summary>
    /// Reads the shield status up to 20 times, 500 ms apart (about 10 seconds), and returns as soon
    /// as IsOn matches; a null status counts as off, and a timeout returns without error.
    /// </summary>
    private async Task WaitForShieldAsync(bool on)
    {
        for (int i = 0; i < 20; i++)
        {
            var s = ShieldStatusReader.Read();
            // With on set to true, a null or off status keeps the loop going.
            if ((s?.IsOn ?? false) == on) return;
            await Task.Delay(500);
        }
    }

    [RelayCommand]
    private void RefreshShield()
    {
        _main.PollStatus();
        Refresh();
    }

    [RelayCommand]
    public async Task RunSecurityCheck()
    {
        // IsChecking prevents a second run while one is in progress.
        if (IsChecking) return;
        IsChecking = true;
        SecurityCheckText = "Checking…";
        try
        {
            // The scan runs on the thread pool; Findings is cleared only after it completes, so
            // earlier results stay visible until then.
            var findings = await Task.Run(() => new PersistenceScanner(null, "").Scan());
            Findings.Clear();
            foreach (var f in findings)
                Findings.Add(new FindingRow(f.Severity.ToString(), f.Title, f.Detail, f.Path, f.Severity switch
                {
                    FindingSeverity.High => Bad,
                    FindingSeverity.Medium => Warn,
                    FindingSeverity.Info => Brush.Parse("#2F6FB2"),
                    _ => Brush.Parse("#5B6B82"),
                }));
            // Counts findings whose severity compares at or above Medium.
            var risky = findings.Count(f => f.Severity >= FindingSeverity.Medium);
            // Examples: no findings reports a clean check; 3 Info findings give "3 informational
            // item(s)"; 1 High out of 4 gives "1 item(s) need a look (4 in total)".
            SecurityCheckText = findings.Count == 0
                ? "No signs of persistence or tampering were found. Checked " + ActivityLog.FormatIst(DateTimeOffset.UtcNow) + "."
                : risky == 0
                    ? $"{findings.Count} informational item(s), nothing suspicious. Checked {ActivityLog.FormatIst(DateTimeOffset.UtcNow)}."
                    : $"{risky} item(s) need a look ({findings.Count} in total). These are indicators, not proof — review each entry before removing anything.";
            S.Log.Write("Security check", $"{findings.Count} finding(s), {risky} medium/high");
        }
        catch (OperationCanceledException) { SecurityCheckText = "Cancelled."; }
        finally { IsChecking = false; }
    }

    /// <summary>
    /// Linux returns early; other systems get six rows, including "es", which is set only by the
    /// macOS refresh.
    /// </summary>
    private void Build()
    {
        if (OperatingSystem.IsLinux()) { BuildLinux(); return; }

        Modules.Add(new ModuleRow("realtime", "Real-time file shield",
            "Scans every new or changed file in Downloads, Desktop, Documents, Applications and login items, and quarantines threats immediately."));
        Modules.Add(new ModuleRow("es", "Endpoint Security (system extension)",
            "Blocks a malicious file before it can be opened or run. Needs Apple's approval for CyleTix and your approval in System Settings."));
        Modules.Add(new ModuleRow("ransomware", "Ransomware protection",
            "Watches Documents, Desktop, Pictures, Movies and Music for mass encryption, ransom notes and ransomware file names."));
        Modules.Add(new ModuleRow("usb", "USB & external disks",
            "Watches and scans USB drives, SD cards and external disks as soon as they are connected."));
        Modules.Add(new ModuleRow("cloud", "CyleTix Threat Cloud",
            "Checks the fingerprint (SHA-256) of apps, installers and scripts against CyleTix's cloud. The file itself is never uploaded."));
        Modules.Add(new ModuleRow("web", "Web protection", "Blocks dangerous and unwanted websites. Configure it on the Web & Firewall screen."));
    }

    /// <summary>
    /// Load comes before Refresh because several row states ("Starting…", cloud, auto-scan text)
    /// read the toggle values.
    /// </summary>
    public override Task OnShownAsync()
    {
        Load();
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each assignment raises its change handler, and Save returns at once while _loading is true;
    /// a toggle whose value doesn't change raises nothing.
    /// </summary>
    private void Load()
    {
        _loading = true;
        var s = S.Settings;
        RealtimeEnabled = s.RealtimeEnabled;
        AutoQuarantine = s.RealtimeAutoQuarantine;
        RansomwareEnabled = s.RansomwareProtection;
        WatchVolumes = s.WatchExternalVolumes;
        AutoScanVolumes = s.AutoScanExternalVolumes;
        ThreatCloud = s.ThreatCloudEnabled;
        _loading = false;
    }

    /// <summary>
    /// Writes all six toggles, even when only one changed, persists them, and passes them to the
    /// running host when there is one.
    /// </summary>
    private void Save()
    {
        if (_loading) return;
        var s = S.Settings;
        s.RealtimeEnabled = RealtimeEnabled;
        s.RealtimeAutoQuarantine = AutoQuarantine;
        s.RansomwareProtection = RansomwareEnabled;
        s.WatchExternalVolumes = WatchVolumes;
        s.AutoScanExternalVolumes = AutoScanVolumes;
        s.ThreatCloudEnabled = ThreatCloud;
        S.SaveSettings();
        S.Host?.ApplySettings(s);
        S.Log.Write("Protection", $"Settings: real-time {(RealtimeEnabled ? "on" : "off")}, ransomware {(RansomwareEnabled ? "on" : "off")}, USB {(WatchVolumes ? "on" : "off")}, Threat Cloud {(ThreatCloud ? "on" : "off")}");
        // When real-time is off, warns that only scans protect the machine; on Linux with the
        // shield on, it adds that the service must be stopped separately.
        Message = RealtimeEnabled ? "Saved." : "Saved. Real-time protection is OFF — your " + (OperatingSystem.IsLinux() ? "computer" : "Mac") + " is only protected by manual and scheduled scans."
            + (OperatingSystem.IsLinux() && _main.ShieldOn ? " (This only affects CyleTix in your session; stop the shield service above to turn off system-wide scanning.)" : "");
        // The host has just applied the settings; its new status is read before the page shows it.
        _main.PollStatus();
        // Runs after the poll so the rows show the host's state after the change; other parts of
        // the app are notified last.
        Refresh();
        S.NotifyChanged();
    }

    public void Refresh()
    {
        // Linux uses its own path; the rest of this method assumes macOS helpers.
        if (OperatingSystem.IsLinux()) { RefreshLinux(); return; }

        var status = _main.ProtectionStatus;
        var realtimeOn = status?.RealtimeOn == true;
        // Extension state and Full Disk Access are queried again on every refresh.
        var esState = MacNative.SysExtState(EsBundleId);
        FdaGranted = MacNative.FullDiskAccess();
        FdaText = FdaGranted ? "Full Disk Access: granted" : "Full Disk Access: not granted — CyleTix cannot scan Mail, Messages and other protected folders.";

        HostText = status is null ? "Protection service is not running."
            : status.Host == "agent" ? $"Running in the background (agent, pid {status.Pid}) — protection continues when this window is closed."
            : "Running inside the CyleTix app. Turn on “Start at login” in Settings so it also runs in the background.";

        // Empty when there is no status or no watched folders; home paths are shortened to "~".
        WatchedText = status is null || status.WatchedFolders.Count == 0 ? ""
            : "Watching: " + string.Join(", ", status.WatchedFolders.Select(Short));

        var vols = new VolumeMonitor().Current();
        VolumesText = vols.Count == 0 ? "No external disks connected." : "Connected: " + string.Join(", ", vols.Select(v => v.Name));

        // Same three-way real-time state as the fallback tier on Linux, without the service tier.
        Set("realtime", realtimeOn ? "Active" : RealtimeEnabled ? "Starting…" : "Off", realtimeOn ? Good : RealtimeEnabled ? Warn : Bad,
            realtimeOn ? $"{status!.FilesScanned:N0} files checked · {status.ThreatsBlocked} threat(s) blocked since {ActivityLog.FormatIst(status.StartedUtc)}" : "");

        var esText = esState switch
        {
            EsActivated => "Files are checked before they open or run. Malicious ones are blocked.",
            EsAwaitingApproval => "Waiting for you: System Settings → General → Login Items & Extensions → Endpoint Security Extensions → turn on CyleTix.",
            EsReboot => "Restart your Mac to finish installing.",
            EsFailed => "Installation failed. See Help → Support.",
            _ => MacNative.Available ? "Not installed. Available after Apple approves CyleTix's Endpoint Security entitlement." : "Not included in this build — pending Apple's Endpoint Security entitlement for CyleTix.",
        };
        // Every state other than activated or awaiting approval, including reboot and failed,
        // shows "Pending Apple" in Warn, with esText giving the specific reason.
        Set("es", esState == EsActivated ? "Active" : esState == EsAwaitingApproval ? "Needs approval" : "Pending Apple",
            esState == EsActivated ? Good : Warn, esText);
        EsStateText = "Endpoint Security: " + MacNative.SysExtStateText(esState);
        EsHelp = esText;
        // An install is offered only when the native helper is available, the state is 0, 1 or
        // failed, and a SystemExtensions folder exists next to the app's base directory.
        CanInstallEs = MacNative.Available && esState is 0 or 1 or EsFailed
            && Directory.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Library", "SystemExtensions"));

        Set("ransomware", status?.RansomwareOn == true ? "Active" : RansomwareEnabled ? "Starting…" : "Off",
            status?.RansomwareOn == true ? Good : RansomwareEnabled ? Warn : Bad,
            status?.RansomwareOn == true ? $"{status.ProtectedFolderCount} protected folder(s) · alerts on mass encryption" + (esState == EsActivated ? " · writes from unknown apps blocked" : "") : "");

        Set("usb", status?.VolumeWatchOn == true ? "Active" : "Off", status?.VolumeWatchOn == true ? Good : Bad,
            VolumesText + (AutoScanVolumes ? " New disks are scanned automatically." : ""));

        Set("cloud", ThreatCloud ? (S.Cloud.LastReachable == false ? "Unavailable" : "On") : "Off",
            ThreatCloud ? (S.Cloud.LastReachable == false ? Warn : Good) : Bad,
            ThreatCloud ? "Only fingerprints are sent. " + (S.Cloud.LastReachable == false ? "The cloud could not be reached; local scanning continues." : "") : "");

        var web = S.Settings.WebProtectionEnabled;
        // Unlike Linux, "On" needs only the setting; the detail shows the active domain count,
        // which can be 0.
        Set("web", web ? "On" : "Off", web ? Good : Bad, web ? "Blocking " + new HostsFileBlocker().ActiveDomains().Count + " address(es)." : "");

        // Exact matches only, so "Needs approval", "Pending Apple" and "Unavailable" do not count
        // as active.
        var active = Modules.Count(m => m.State is "Active" or "On");
        Summary = $"{active} of {Modules.Count} protection layers active";
    }

    /// <summary>
    /// Replaces the home path with "~" wherever it appears in the string.
    /// </summary>
    private static string Short(string p) => p.Replace(AppPaths.Home, "~");

    /// <summary>
    /// Updates the keyed row in place; First throws InvalidOperationException when no row has the
    /// key.
    /// </summary>
    private void Set(string key, string state, IBrush b, string detail)
    {
        var m = Modules.First(x => x.Key == key);
        m.State = state;
        m.StateBrush = b;
        m.Detail = detail;
    }

    /// <summary>
    /// Every toggle change triggers a full Save; the generated handlers run only when the value
    /// actually changes.
    /// </summary>
    partial void OnRealtimeEnabledChanged(bool value) => Save();
    partial void OnAutoQuarantineChanged(bool value) => Save();
    partial void OnRansomwareEnabledChanged(bool value) => Save();
    partial void OnWatchVolumesChanged(bool value) => Save();
    partial void OnAutoScanVolumesChanged(bool value) => Save();
    partial void OnThreatCloudChanged(bool value) => Save();

    [RelayCommand]
    private void InstallEs()
    {
        // A zero result means the request was made and opens the extensions settings pane; any
        // other code is shown in the message, and the page refreshes either way.
        var code = MacNative.SysExtActivate(EsBundleId);
        Message = code == 0 ? "Requested. macOS will ask you to allow CyleTix in System Settings → General → Login Items & Extensions." : $"Could not request the extension (code {code}).";
        if (code == 0) MacNative.OpenSettingsPane("extensions");
        Refresh();
    }

    [RelayCommand]
    private void OpenFda() => MacNative.OpenSettingsPane("fda");

    [RelayCommand]
    private void OpenExtensions() => MacNative.OpenSettingsPane("extensions");
}
