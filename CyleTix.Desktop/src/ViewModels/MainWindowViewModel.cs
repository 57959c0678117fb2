using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Engine.Abstractions.Protection;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Setters raise PropertyChanged only when the value actually changes.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Get-only, so bindings keep one instance; items raise their own change notifications.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new();

    /// <summary>
    /// The key names a nav item; a null key becomes "", which matches no item, so Navigate returns
    /// without changing the page.
    /// </summary>
    public IAsyncRelayCommand<string> NavigateCommand { get; }

    /// <summary>
    /// Created once per window view model; each page view model receives this instance as its
    /// constructor argument and reaches these services through it.
    /// </summary>
    public AppServices Services { get; } = AppServices.CreateDefault();

    /// <summary>
    /// Each page view model is built once in the constructor and reused on every visit, so a page
    /// keeps its state between navigations.
    /// </summary>
    public DashboardViewModel Dashboard { get; }
    public ScanViewModel Scan { get; }
    public ProtectionViewModel Protection { get; }
    public WebViewModel Web { get; }
    public PerformanceViewModel Performance { get; }
    public UpdatesViewModel Updates { get; }
    public QuarantineViewModel Quarantine { get; }
    public LogsViewModel Logs { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }
    public ScheduleViewModel Schedule { get; }
    public LicenceViewModel Licence { get; }

    /// <summary>
    /// Set only by Navigate; it holds the Page of the nav item most recently chosen.
    /// </summary>
    [ObservableProperty] private ViewModelBase? _currentPage;

    /// <summary>
    /// Null when neither this app runs a host nor another process holds the protection lock.
    /// </summary>
    [ObservableProperty] private ProtectionStatus? _protectionStatus;
    /// <summary>
    /// Read only on Linux; on other systems it stays null, which leaves ShieldOn false.
    /// </summary>
    [ObservableProperty] private ShieldState? _shield;
    [ObservableProperty] private bool _shieldOn;
    [ObservableProperty] private bool _shieldInstalled;
    [ObservableProperty] private EditionInfo _edition = EditionInfo.Home;

    // the sidebar's monitoring line and status box
    [ObservableProperty] private bool _isMonitoring;
    [ObservableProperty] private string _monitoringText = "";
    [ObservableProperty] private IBrush _statusBrush = Brushes.Gray;
    [ObservableProperty] private string _statusLine = "";
    [ObservableProperty] private string _statusDetail = "";

    /// <summary>
    /// Replaced on every PollStatus; IsLocked answers from whichever policy was read last.
    /// </summary>
    private ManagedPolicy _policy = ManagedPolicy.Empty;
    private readonly DispatcherTimer _timer;

    public MainWindowViewModel()
    {
        // Concurrent, so the sidebar answers while a page still loads.
        NavigateCommand = new AsyncRelayCommand<string>(key => Navigate(key ?? ""), AsyncRelayCommandOptions.AllowConcurrentExecutions);
        // Status first: the pages read the edition, the policy locks and the shield as they are built.
        PollStatus();

        Dashboard = new DashboardViewModel(this);
        Scan = new ScanViewModel(this);
        Protection = new ProtectionViewModel(this);
        Web = new WebViewModel(this);
        Performance = new PerformanceViewModel(this);
        Updates = new UpdatesViewModel(this);
        Quarantine = new QuarantineViewModel(this);
        Logs = new LogsViewModel(this);
        Settings = new SettingsViewModel(this);
        Schedule = new ScheduleViewModel(this);
        Licence = new LicenceViewModel(this);
        About = new AboutViewModel(this);

        NavItems.Add(new NavItem("dashboard", L.T("nav.dashboard", "Dashboard"), "M13,3V9H21V3M13,21H21V11H13M3,21H11V15H3M3,13H11V3H3V13Z", Dashboard));
        NavItems.Add(new NavItem("scan", L.T("nav.scan", "Virus Scan"), "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z", Scan));
        NavItems.Add(new NavItem("protection", L.T("nav.protection", "Protection"), "M10,17L6,13L7.41,11.59L10,14.17L16.59,7.58L18,9M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1Z", Protection));
        NavItems.Add(new NavItem("web", L.T("nav.web", "Web & Firewall"), "M12,2A10,10 0 1,0 22,12A10,10 0 0,0 12,2M12,4A8,8 0 1,1 4,12A8,8 0 0,1 12,4M11,6V18H13V6H11M6,11V13H18V11H6Z", Web));
        NavItems.Add(new NavItem("performance", L.T("nav.performance", "Performance"), "M12,16A3,3 0 0,1 9,13C9,11.88 9.61,10.9 10.5,10.39L20.21,4.77L14.68,14.35C14.18,15.33 13.17,16 12,16M12,3C13.81,3 15.5,3.5 16.97,4.32L14.87,5.53C14,5.19 13,5 12,5A8,8 0 0,0 4,13C4,15.21 4.89,17.21 6.34,18.65L4.93,20.07C3.12,18.26 2,15.76 2,13A10,10 0 0,1 12,3Z", Performance));
        NavItems.Add(new NavItem("updates", L.T("nav.update", "Updates"), "M12,18A6,6 0 0,1 6,12C6,11 6.25,10.03 6.7,9.2L5.24,7.74C4.46,8.97 4,10.43 4,12A8,8 0 0,0 12,20V23L16,19L12,15M12,4V1L8,5L12,9V6A6,6 0 0,1 18,12C18,13 17.75,13.97 17.3,14.8L18.76,16.26C19.54,15.03 20,13.57 20,12A8,8 0 0,0 12,4Z", Updates));
        NavItems.Add(new NavItem("quarantine", L.T("nav.vault", "Quarantine Vault"), "M12,17A2,2 0 0,0 14,15A2,2 0 0,0 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8A2,2 0 0,1 20,10V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V10A2,2 0 0,1 6,8H7V6A5,5 0 0,1 12,1A5,5 0 0,1 17,6V8H18M12,3A3,3 0 0,0 9,6V8H15V6A3,3 0 0,0 12,3Z", Quarantine));
        NavItems.Add(new NavItem("logs", L.T("nav.logs", "Activity Log"), "M3,4H21V6H3V4M3,9H21V11H3V9M3,14H21V16H3V14M3,19H21V21H3V19Z", Logs));
        NavItems.Add(new NavItem("settings", L.T("nav.settings", "Settings"), "M3,17V19H9V17H3M3,5V7H13V5H3M13,21V19H21V17H13V15H11V21H13M7,9V11H3V13H7V15H9V9H7M21,13V11H11V13H21M15,9H17V7H21V5H17V3H15V9Z", Settings));
        NavItems.Add(new NavItem("help", L.T("nav.about", "Help & About"), "M11,18H13V16H11V18M12,2A10,10 0 1,0 22,12A10,10 0 0,0 12,2M12,20A8,8 0 1,1 20,12A8,8 0 0,1 12,20M12,6A4,4 0 0,0 8,10H10A2,2 0 0,1 14,10C14,12 11,11.75 11,15H13C13,12.75 16,12.5 16,10A4,4 0 0,0 12,6Z", About));

        // Protection starts at launch only when the saved setting asks for it; StartProtection
        // still declines if a host already exists or the lock is taken.
        if (Services.Settings.RealtimeEnabled) StartProtection();
        // Not awaited; failures are logged inside, and NotifyChanged runs after success or failure
        // alike, so listeners refresh either way.
        _ = LoadEngineInfoAsync();
        // Real-time switched on later (or a background agent that went away) is taken up on the next
        // tick, and so is the daily app update check.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) =>
        {
            // Checking Host first stops a second in-app host; if another process holds the lock,
            // StartProtection returns at once.
            if (Services.Host is null && Services.Settings.RealtimeEnabled) StartProtection();
            PollStatus();
            // Called on every tick; whether a check is due is decided inside CheckAppIfDue.
            _ = Updates.CheckAppIfDue();
        });
        // Runs last, after NavItems is filled, because Navigate finds nothing for "dashboard" in
        // an empty list.
        _ = Navigate("dashboard");
    }

    public async Task Navigate(string key)
    {
        // The first item with a matching key wins; an unknown key leaves the active item and
        // CurrentPage unchanged.
        var item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is null) return;
        // Exactly one item ends active: the chosen one is set, all others are cleared.
        foreach (var n in NavItems) n.IsActive = ReferenceEquals(n, item);
        CurrentPage = item.Page;
        // CurrentPage is assigned before awaiting, so the page shows while OnShownAsync loads its
        // data.
        await item.Page.OnShownAsync();
    }

    private async Task LoadEngineInfoAsync()
    {
        try { Services.EngineInfo = await Services.Engine.GetInfoAsync(); }
        catch (Exception ex) { Services.Log.Write("Engine", "The scan engine could not be started: " + ex.Message); }
        Services.NotifyChanged();
    }

    /// <summary>Starts protection inside the app, unless another process already holds it.</summary>
    public void StartProtection()
    {
        // Services.Host not null means this app already protects; a held lock means another
        // process does.
        if (Services.Host is not null || ProtectionHost.IsLockHeld(AppPaths.DataDir)) return;
        var host = Services.CreateHost("app");
        // The lock can still be lost between the check and this call; the host is then disposed
        // and Services.Host stays null, so a later tick can try again.
        if (!host.TryAcquire())
        {
            host.Dispose();
            return;
        }
        host.Start();
        // Assigned only after Start, so the timer's null check keeps retrying until a host is
        // actually running.
        Services.Host = host;
        // Polls at once so the sidebar shows the new state without waiting up to five seconds for
        // the next tick.
        PollStatus();
    }

    /// <summary>Reads what protects this computer now: the protection host's status, the shield
    /// service, the edition and the managed policy.</summary>
    public void PollStatus()
    {
        var dataDir = AppPaths.DataDir;
        // A status file left by a host that died without stopping counts as none.
        ProtectionStatus = Services.Host is null && !ProtectionHost.IsLockHeld(dataDir) ? null : ProtectionHost.ReadStatus(dataDir);
        Shield = OperatingSystem.IsLinux() ? ShieldStatusReader.Read() : null;
        ShieldOn = Shield?.IsOn == true;
        // Kept apart from ShieldOn, so a shield that is installed but not running can be told from
        // one that is missing.
        ShieldInstalled = OperatingSystem.IsLinux() && ShieldStatusReader.IsInstalled();
        Edition = EditionReader.Read();
        _policy = ManagedPolicy.Read();
        // Either source is enough: a host reporting real-time, or a running shield.
        RealtimeActive = ProtectionStatus?.RealtimeOn == true || ShieldOn;

        IsMonitoring = RealtimeActive;
        MonitoringText = RealtimeActive
            ? L.T("main.monitoring.on", "Real-time monitoring is on")
            : L.T("main.monitoring.off", "Real-time monitoring is off");
        // One brush for active protection, another for inactive, matching the Protected / Needs
        // attention line.
        StatusBrush = Brush.Parse(RealtimeActive ? "#1D9E75" : "#D7443E");
        StatusLine = RealtimeActive ? L.T("main.status.protected", "Protected") : L.T("main.status.attention", "Needs attention");
        // The shield detail takes precedence over the host detail; ShieldOn being true means
        // Shield is non-null. For example, Scanned = 12345 formats with N0 as "12,345" in an
        // English culture.
        StatusDetail = ShieldOn
            ? L.F("main.status.shield", "Shield service · {0:N0} files scanned", Shield!.Scanned)
            : ProtectionStatus is { RealtimeOn: true } p
                ? L.F("main.status.watching", "Watching {0} location(s)", p.WatchedFolders.Count)
                : L.T("main.status.off", "Turn on real-time protection in Protection.");
        // Recomputed on each poll from the two strings above, joined by a middle dot.
        MenuBarStatus = StatusLine + " · " + StatusDetail;
    }

    /// <summary>True when the organisation's policy sets any of these settings.</summary>
    public bool IsLocked(params string[] keys) => _policy.Controls(keys);

    /// <summary>
    /// The timer stops first; otherwise a tick after Host is set to null could call StartProtection
    /// again while RealtimeEnabled is set.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        Services.Host?.Dispose();
        Services.Host = null;
    }

    private bool _realtimeActive;
    /// <summary>
    /// Written by hand with SetProperty rather than generated, and it still raises PropertyChanged
    /// only on change; PollStatus sets it before reading it.
    /// </summary>
    public bool RealtimeActive
    {
        get => _realtimeActive;
        set => SetProperty(ref _realtimeActive, value);
    }

    private string? _menuBarStatus;
    /// <summary>
    /// Starts null and is filled by the first PollStatus in the constructor.
    /// </summary>
    public string? MenuBarStatus
    {
        get => _menuBarStatus;
        set => SetProperty(ref _menuBarStatus, value);
    }

    private IBrush? _licenceBadgeBrush;
    /// <summary>
    /// The brush and the text of the licence badge are separate properties, each notifying on its
    /// own and starting null.
    /// </summary>
    public IBrush? LicenceBadgeBrush
    {
        get => _licenceBadgeBrush;
        set => SetProperty(ref _licenceBadgeBrush, value);
    }

    private string? _licenceBadge;
    public string? LicenceBadge
    {
        get => _licenceBadge;
        set => SetProperty(ref _licenceBadge, value);
    }
}
