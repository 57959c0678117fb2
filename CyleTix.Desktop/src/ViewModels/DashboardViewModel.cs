/*
 * Builds the dashboard's status text, brushes, icon and protection score from the engine info,
 * installed definitions, licence, settings, vault and the main view model's protection and shield
 * state. Refresh recomputes every displayed value in one pass. It runs when the screen is shown,
 * when the services raise StateChanged, and when the main view model's RealtimeActive or Edition
 * changes. The scan commands switch to the "scan" screen before they start or hand off a scan.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// The Dashboard: the shield, the engine and definitions, the last scan, the
/// protection score and the quick-scan actions.
/// </summary>
public sealed partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// All state is read through this reference: services via S, plus protection status, shield,
    /// edition and the scan view model.
    /// </summary>
    private readonly MainWindowViewModel _main;

    public DashboardViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Refresh is posted to the UI dispatcher here, so the bound properties are set on the UI
        // thread whichever thread raises StateChanged.
        main.Services.StateChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        main.PropertyChanged += (_, e) =>
        {
            // Only these two property names trigger a refresh, and the call is made directly on
            // the thread that raised PropertyChanged.
            if (e.PropertyName is nameof(main.RealtimeActive) or nameof(main.Edition)) Refresh();
        };
    }

    private AppServices S => _main.Services;

    // a status card with a verdict and what is active now
    [ObservableProperty] private string _statusTitle = "Starting up…";
    [ObservableProperty] private bool _isAtRisk;
    [ObservableProperty] private string _statusSub = "Checking the CyleTix scan engine.";
    [ObservableProperty] private string _engineText = "";
    [ObservableProperty] private string _enginePill = "Starting engine…";
    [ObservableProperty] private IBrush _enginePillBrush = Brushes.Gray;

    [ObservableProperty] private string _lastScanText = "No scan yet";
    [ObservableProperty] private string _lastScanSub = "Run a Quick Scan to check this computer.";

    [ObservableProperty] private string _definitionsText = "Not checked yet";
    [ObservableProperty] private string _definitionsSub = "";

    [ObservableProperty] private string _licenceText = "";
    [ObservableProperty] private string _licenceSub = "";

    [ObservableProperty] private string _quarantineText = "";

    /// <summary>
    /// Starts with the same shield path that Refresh uses for the not-at-risk case, so the icon
    /// does not change on the first refresh when all is well.
    /// </summary>
    [ObservableProperty]
    private Avalonia.Media.Geometry _statusIcon = Avalonia.Media.Geometry.Parse(
        "M10,17L6,13L7.41,11.59L10,14.17L16.59,7.58L18,9M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1Z");

    // the protection score, 0-100, and a line of what is on and off
    [ObservableProperty] private string _realtimeText = "";
    [ObservableProperty] private string _realtimePill = "";
    [ObservableProperty] private IBrush _realtimeBrush = Brushes.Gray;
    [ObservableProperty] private string _scoreText = "…";
    [ObservableProperty] private string _protectionLine = "";


    [ObservableProperty] private bool _isManaged;
    [ObservableProperty] private string _managedText = "";

    public override Task OnShownAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    public void Refresh()
    {
        var engine = S.EngineInfo;
        var defs = S.Updates.Installed();
        var licence = S.Licence.Load().Item2;
        // Threats count as open only while the last scan is unresolved, so a resolved scan with 3
        // threats gives 0 here.
        var openThreats = S.Settings.LastScanResolved ? 0 : S.Settings.LastScanThreats;

        var engineOk = engine is not null;
        // the background is the per-user agent, the shield service a system one
        var realtime = _main.ProtectionStatus?.RealtimeOn == true || _main.ShieldOn;

        IsManaged = _main.Edition.IsManaged;
        // When not managed this is empty. Console host, a non-empty policy name and the last
        // heartbeat are each added only when present.
        ManagedText = _main.Edition.IsManaged
            ? "Managed by your organisation" + (_main.Edition.ConsoleHost is { } h ? " (" + h + ")" : "") + "."
              + (_main.Edition.PolicyName is { Length: > 0 } p ? " Policy: " + p + "." : "")
              + (_main.Edition.LastHeartbeatUtc is { } hb ? " Last contact with the console " + ActivityLog.FormatIst(hb) + "." : "")
              + " Some settings are set by your IT team."
            : "";

        EngineText = engine is null
            ? "The scan engine could not be started."
            : S.EngineIsTest
                ? "Engine: built-in test engine " + engine.EngineVersion + " (for testing only)."
                : "CyleTix scan engine " + engine.EngineVersion;

        EnginePill = engine is null
            ? "Engine offline"
            : S.EngineIsTest ? "Test engine" : "Engine Active";
        // The offline colour here is reused below for "Real-time Off", and the active colour for
        // "Real-time On".
        EnginePillBrush = Brush.Parse(engine is null
            ? "#D7443E"
            : S.EngineIsTest ? "#B8790A" : "#1D9E75");

        // the verdict, from one place
        IsAtRisk = !engineOk || S.EngineIsTest || openThreats > 0 || !realtime;
        // The first matching case sets the message, so a missing engine hides everything else. A
        // test engine with 2 open threats shows the threat message. All at-risk cases share the
        // title "Needs attention".
        if (!engineOk)
        {
            StatusTitle = "Needs attention";
            StatusSub = "The scan engine is not available. Reinstall CyleTix or contact support.";
        }
        else if (openThreats > 0)
        {
            StatusTitle = "Needs attention";
            StatusSub = $"The last scan found {openThreats} threat(s). Review them on the Virus Scan screen.";
        }
        else if (S.EngineIsTest)
        {
            StatusTitle = "Needs attention";
            StatusSub = "The CyleTix scan engine is not installed, so only the EICAR test file can be detected.";
        }
        else if (!realtime)
        {
            StatusTitle = "Needs attention";
            StatusSub = "Real-time protection is off. Turn it on in Protection.";
        }
        else
        {
            StatusTitle = "You are protected";
            StatusSub = "Real-time protection is on and the scan engine is ready.";
        }
        StatusIcon = Avalonia.Media.Geometry.Parse(IsAtRisk
            ? "M13,13H11V7H13M13,17H11V15H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z"
            : "M10,17L6,13L7.41,11.59L10,14.17L16.59,7.58L18,9M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1Z");

        // With no recorded scan, both fields keep their previous values, which start as "No scan
        // yet". For 1234 files and 2 resolved threats, the line reads "1,234 files checked · 2
        // threat(s) found, all quarantined", with the separator depending on culture.
        if (S.Settings.LastScanUtc is { } lastScan)
        {
            LastScanText = ActivityLog.FormatIst(lastScan);
            LastScanSub = $"{S.Settings.LastScanFiles:N0} files checked · {S.Settings.LastScanThreats} threat(s) found"
                          + (S.Settings.LastScanThreats > 0 && S.Settings.LastScanResolved ? ", all quarantined" : "");
        }

        if (defs is not null)
        {
            // The creation time is shown when the installed set has one. Otherwise its base
            // version is shown.
            DefinitionsText = defs.CreatedUtc is { } d ? ActivityLog.FormatIst(d) : defs.BaseVersion;
            DefinitionsSub = "Valid signed / CyleTix Private Limited";
        }
        else if (S.LastUpdateCheck?.Remote is { } latest)
        {
            // not on this computer yet, but the server has a signed set
            DefinitionsText = "Not installed on this computer";
            DefinitionsSub = "Latest signed set: " + (latest.CreatedUtc is { } c ? ActivityLog.FormatIst(c) : latest.BaseVersion);
        }
        else
        {
            DefinitionsText = "Not installed on this computer";
            DefinitionsSub = "Open Updates to check for signed definitions.";
        }

        LicenceText = licence.IsLicensed ? "Licensed" : "Not activated";
        // An expiry date is preferred. Without one, the last four characters of the key are shown.
        LicenceSub = licence.IsLicensed
            ? (licence.ExpiryUtc is { } exp ? "Valid until " + exp.ToString("dd MMM yyyy") : "Key ending " + licence.KeyLast4)
            : "Activate your licence key in About.";

        // The vault list is read again on every refresh.
        QuarantineText = S.Vault.List().Count + " item(s) in the Vault";

        // the protection score and what is on it
        var rt = _main.ProtectionStatus;
        if (realtime)
        {
            RealtimePill = "Real-time On";
            RealtimeBrush = Brush.Parse("#1D9E75");
        }
        else
        {
            RealtimePill = "Real-time Off";
            RealtimeBrush = Brush.Parse("#D7443E");
        }
        var shield = _main.Shield;
        // The shield takes priority over the per-user watcher. When the shield is off, realtime
        // can only be true through ProtectionStatus.RealtimeOn, so rt is non-null in that branch.
        // If the setting is on but nothing is running yet, "starting" is shown.
        RealtimeText = _main.ShieldOn
            ? $"The CyleTix shield service protects the whole system ({shield.ModeText})"
              + $" · {shield.Scanned:N0} files scanned · {shield.Detections:N0} detection(s)."
            : realtime
                ? $"Real-time protection is watching {rt!.WatchedFolders.Count} location(s)"
                  + (OperatingSystem.IsLinux() ? " with inotify (this user's folders only)" : rt.Host == "agent" ? " in the background" : "")
                  + $" · {rt.ThreatsBlocked} threat(s) blocked."
            : S.Settings.RealtimeEnabled
                ? "Real-time protection is starting…"
                : "Real-time protection is OFF. Turn it on in Protection.";

        // Penalties: 55 for no engine, 15 for no definitions, 10 per open threat capped at 30,
        // and, when real time is off, 10 plus a share of 10 for each of three extras that are off.
        // Example: engine and definitions present, 1 open threat, real time off with only Threat
        // Cloud on gives extra=1, so 10+round(6.67)=17, and 100-10-17=73.
        var score = 100;
        if (!engineOk) score -= 55;
        if (defs is null) score -= 15;
        score -= System.Math.Min(30, 10 * openThreats);
        if (!realtime)
        {
            var extra = (rt?.RansomwareOn == true) ? 1 : 0;
            extra += (rt?.VolumeWatchOn == true) ? 1 : 0;
            extra += S.Settings.ThreatCloudEnabled ? 1 : 0;
            score -= 10 + (int)System.Math.Round(10.0 * (3 - extra) / 3.0);
        }
        // The worst case is 100-55-15-30-20 = -20, which is clamped to 0.
        Score = System.Math.Clamp(score, 0, 100);
        ScoreText = Score.ToString();

        // Ransomware and USB ticks come from ProtectionStatus, so a null status shows both as off.
        ProtectionLine =
            (realtime ? "Real-time ✓" : "Real-time ✗") + "   "
            + (rt?.RansomwareOn == true ? "Ransomware ✓" : "Ransomware ✗") + "   "
            + (rt?.VolumeWatchOn == true ? "USB ✓" : "USB ✗") + "   "
            + (S.Settings.ThreatCloudEnabled ? "Threat Cloud ✓" : "Threat Cloud ✗") + "   "
            + (S.Settings.WebProtectionEnabled ? "Web ✓" : "Web ✗");
    }

    /// <summary>
    /// This is the numeric score for binding. ScoreText holds its string form, and both are set
    /// only in Refresh.
    /// </summary>
    [ObservableProperty] private int _score;

    [RelayCommand] private Task QuickScan() => StartAsync(ScanKind.Quick);
    [RelayCommand] private Task FullScan() => StartAsync(ScanKind.Full);
    /// <summary>
    /// A custom scan only opens the scan screen and starts nothing.
    /// </summary>
    [RelayCommand] private Task CustomScan() => _main.Navigate("scan");
    [RelayCommand]
    private async Task UsbScan()
    {
        await _main.Navigate("scan");
        // After navigation, the scan screen's USB command runs only if it can currently execute.
        // Otherwise the command just leaves the user on that screen.
        if (_main.Scan.UsbCommand.CanExecute(null))
            await _main.Scan.UsbCommand.ExecuteAsync(null);
    }

    private async Task StartAsync(ScanKind kind)
    {
        await _main.Navigate("scan");
        // The scan task is discarded rather than awaited, so the command finishes once navigation
        // is done instead of lasting for the whole scan.
        _ = _main.Scan.StartScanAsync(kind, null, null);
    }
}
