/*
 * Backs the updates page with two separate flows: signed definition updates through S.Updates
 * (check, then apply) and application updates through S.AppUpdates (check, download, stage, then
 * exit). Each flow has its own busy flag, IsBusy or AppBusy, so a second request while one runs
 * returns at once. Results go into observable properties the view binds to, and check times are
 * written to S.Settings and saved. The settings switches write back through SaveUpdateSettings,
 * which stays silent while the constructor loads the stored values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Definitions;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Engine.Abstractions.Updates;
using CyleTix.Engine.Abstractions.Protection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace CyleTix.Desktop.ViewModels;

/// <summary>Updates page: signed definition updates and the CyleTix application updater.</summary>
public sealed partial class UpdatesViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Matches Intervals entry by entry, so one IntervalIndex selects both the label and the hours;
    /// index 3 means "Every 12 hours" and 12.
    /// </summary>
    private static readonly int[] IntervalHours = { 1, 2, 4, 12, 24 };

    /// <summary>
    /// Read through _main on every access rather than stored, so it always reflects _main's current
    /// Services.
    /// </summary>
    private AppServices S => _main.Services;

    /// <summary>Current CyleTix application version.</summary>
    public string AppVersion => AppInfo.Version;
    /// <summary>Engine version reported by the active scan engine.</summary>
    public string EngineVersion => S.EngineInfo?.EngineVersion ?? "not available";

    /// <summary>
    /// The wording depends on EngineIsTest, which also decides in UpdateNow whether the scan engine
    /// runs its own update afterwards.
    /// </summary>
    public string ApplyNote => S.EngineIsTest
        ? "Update now downloads the complete signed definition set (about 180 MB) and checks every file before installing it."
        : "Update now asks the CyleTix scan engine to download and verify the signed definitions.";

    [ObservableProperty] private string _installedText = "Not installed on this computer";
    [ObservableProperty] private string _latestText = "Not checked yet";
    [ObservableProperty] private string _signatureText = "—";
    [ObservableProperty] private IBrush _signatureBrush = Brushes.Gray;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _lastChecked = "Never";
    [ObservableProperty] private bool _canApply;

    // Application updates.
    [ObservableProperty] private string _appStatus = "Not checked yet";
    [ObservableProperty] private string _appNotes = "";
    [ObservableProperty] private bool _appUpdateAvailable;
    [ObservableProperty] private bool _appBusy;
    [ObservableProperty] private double _appProgress;

    // Settings.
    [ObservableProperty] private bool _autoUpdateDefs;
    [ObservableProperty] private bool _autoCheckApp;
    [ObservableProperty] private int _intervalIndex;
    public string[] Intervals { get; } = { "Every hour", "Every 2 hours", "Every 4 hours", "Every 12 hours", "Daily" };

    /// <summary>
    /// Set by CheckApp and read by InstallApp; null until a check returns a release, so InstallApp
    /// does nothing before then.
    /// </summary>
    private CyleTix.Engine.Abstractions.Updates.AppRelease? _release;
    /// <summary>
    /// True only while the constructor assigns the settings properties, so their change hooks do
    /// not save the values straight back.
    /// </summary>
    private bool _loading;

    public UpdatesViewModel(MainWindowViewModel main)
    {
        _main = main;
        _loading = true;
        AutoUpdateDefs = S.Settings.AutoUpdateDefinitions;
        AutoCheckApp = S.Settings.AutoCheckAppUpdates;
        // IndexOf returns -1 when the stored hours are not in IntervalHours (for example 6), and
        // Math.Max turns that into index 0, "Every hour".
        IntervalIndex = Math.Max(0, Array.IndexOf(IntervalHours, S.Settings.UpdateIntervalHours));
        _loading = false;
    }

    /// <summary>
    /// The generated change hooks run on every change of these properties, including the
    /// assignments in the constructor that _loading suppresses.
    /// </summary>
    partial void OnAutoUpdateDefsChanged(bool value) => SaveUpdateSettings();
    partial void OnAutoCheckAppChanged(bool value) => SaveUpdateSettings();
    partial void OnIntervalIndexChanged(int value) => SaveUpdateSettings();

    private void SaveUpdateSettings()
    {
        if (_loading) return;
        S.Settings.AutoUpdateDefinitions = AutoUpdateDefs;
        S.Settings.AutoCheckAppUpdates = AutoCheckApp;
        // The clamp keeps a bad index inside the table; -1 becomes 1 hour and 9 becomes 24 hours.
        S.Settings.UpdateIntervalHours = IntervalHours[Math.Clamp(IntervalIndex, 0, IntervalHours.Length - 1)];
        S.SaveSettings();
        // With no Host the new values are only saved and are not pushed to a running host.
        S.Host?.ApplySettings(S.Settings);
    }

    [RelayCommand]
    public async Task CheckApp()
    {
        // Guards against re-entry. A second click while a check or install runs is ignored.
        if (AppBusy) return;
        AppBusy = true;
        AppStatus = "Checking for a new version of CyleTix…";
        try
        {
            var check = await S.AppUpdates.CheckAsync();
            _release = check.Release;
            AppUpdateAvailable = check.State == AppUpdateState.UpdateAvailable;
            AppStatus = check.Message;
            // Each release note becomes a bulleted line, followed by a size line; the notes stay
            // empty unless an update is available.
            AppNotes = AppUpdateAvailable && check.Release is { } r
                ? string.Join("\n", r.Notes.Select(n => "• " + n)) + "\nSize " + PerformanceViewModel.Size(r.Size) + " · signed by CyleTix Private Limited"
                : "";
            // The time is stored for every completed check, whatever its result, and CheckAppIfDue
            // compares against it to allow one check per day.
            S.Settings.LastAppUpdateCheckUtc = DateTimeOffset.UtcNow;
            S.SaveSettings();
            S.Log.Write("AppUpdate", check.Message);
        }
        finally { AppBusy = false; }
    }

    /// <summary>The daily check: runs CheckApp when the switch is on and the last check is a day
    /// old or missing.</summary>
    public Task CheckAppIfDue() => S.Settings.AutoCheckAppUpdates
        && !(DateTimeOffset.UtcNow - S.Settings.LastAppUpdateCheckUtc < TimeSpan.FromDays(1)) ? CheckApp() : Task.CompletedTask;

    [RelayCommand]
    public async Task InstallApp()
    {
        // Needs a release from an earlier CheckApp and no app operation in progress.
        if (_release is null || AppBusy) return;
        AppBusy = true;
        try
        {
            AppStatus = "Downloading CyleTix " + _release.Version + "…";
            // Scales the reported fraction 0..1 to a percentage, e.g. 0.42 becomes 42.
            var progress = new Progress<double>(f => AppProgress = f * 100);
            var (ok, message, path) = await S.AppUpdates.DownloadAsync(_release, AppPaths.Sub("Updates"), progress);
            // A failed download only shows its message; the finally block still clears AppBusy.
            if (!ok || path is null) { AppStatus = message; return; }

            var bundle = AppUpdater.RunningAppBundle();
            // Without a running bundle to replace, the verified file is left where it is for the
            // user to open.
            if (bundle is null)
            {
                AppStatus = "Downloaded and verified: " + path + ". Open it to install.";
                return;
            }
            // Verify, then hand off to a detached swap. The running app exits so the
            // bundle can be replaced and relaunched.
            AppStatus = "Verifying the CyleTix signature…";
            // Staging runs on the thread pool so the window stays responsive, and receives this
            // process's id together with the bundle and the download path.
            var (staged, stageMessage) = await Task.Run(() => AppUpdater.StageInstall(path, bundle, Environment.ProcessId));
            AppStatus = stageMessage;
            S.Log.Write("AppUpdate", stageMessage);
            // The app shuts down only when staging succeeded and runs under the classic desktop
            // lifetime; otherwise it stays open and shows stageMessage.
            if (staged && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown(0);
        }
        finally { AppBusy = false; }
    }

    public override Task OnShownAsync()
    {
        // Refreshes the installed details each time the page is shown, even when no check starts.
        ShowInstalled();
        // Auto-checks only while no check result exists this session, no check is running and
        // CYLETIX_OFFLINE is not "1". The task is not awaited.
        if (S.LastUpdateCheck is null && !IsBusy && Environment.GetEnvironmentVariable("CYLETIX_OFFLINE") != "1")
            _ = Check();
        return Task.CompletedTask;
    }

    private void ShowInstalled()
    {
        // Installed returns null when no definitions are present, which selects the fallback text.
        var installed = S.Updates.Installed();
        InstalledText = installed is not null
            ? (installed.CreatedUtc is { } created ? ActivityLog.FormatIst(created) : "") + "  ·  version " + installed.BaseVersion
            : "Not installed on this computer";
        // LastChecked keeps "Never" until a check time has been stored.
        if (S.Settings.LastUpdateCheckUtc is { } last) LastChecked = ActivityLog.FormatIst(last);
        // EngineVersion is computed from S.EngineInfo and has no backing field, so the view is
        // told to re-read it.
        OnPropertyChanged(nameof(EngineVersion));
    }

    [RelayCommand]
    public async Task Check()
    {
        if (IsBusy) return;
        IsBusy = true;
        Status = "Checking the CyleTix update server…";
        // The finally block clears IsBusy and refreshes the page even when CheckAsync throws, but
        // the check time is saved only after a result arrives.
        try
        {
            var result = await S.Updates.CheckAsync();
            Show(result);
            S.Settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            S.SaveSettings();
        }
        finally { IsBusy = false; ShowInstalled(); S.NotifyChanged(); }
    }

    [RelayCommand]
    public async Task UpdateNow()
    {
        if (IsBusy) return;
        IsBusy = true;
        Progress = 0;
        try
        {
            // Unwraps a CloudAssistedEngine so the engine-type test below sees the engine inside
            // it.
            var engine = (S.Engine as CloudAssistedEngine)?.Inner ?? S.Engine;
            // On Linux, when a non-test pavscan CLI engine uses a system-managed definitions
            // folder, the system service runs the update instead of this process.
            if (!S.EngineIsTest && OperatingSystem.IsLinux()
                && engine is PavScanCliEngine cli
                && LinuxDefinitions.IsSystemManaged(cli.DefinitionsDir))
            {
                Status = "Asking the CyleTix system service to update the signed definitions…";
                var (ok, message) = await LinuxDefinitions.RunSystemUpdateAsync();
                Status = ok ? "The system service checked for signed definitions." : message;
                S.Log.Write("Update", "System definition update: " + (ok ? "ok" : message));
                // Engine info is refreshed only after success; an InvalidOperationException leaves
                // the previous EngineInfo in place.
                if (ok)
                    try { S.EngineInfo = await S.Engine.GetInfoAsync(); } catch (InvalidOperationException) { }
            }
            else
            {
                Status = "Downloading signed definitions…";
                // Each report carries the item just verified and the overall fraction, which drive
                // both Status and the progress bar.
                var progress = new Progress<(string Item, double Fraction)>(p =>
                {
                    Progress = p.Fraction * 100;
                    Status = "Verified " + p.Item;
                });
                var result = await S.Updates.ApplyAsync(progress);
                Show(result);
                S.Log.Write("Update", result.State + ": " + result.Message);
                // pavscan keeps its own copy of the definitions, so it installs the same signed feed too.
                if (!S.EngineIsTest && result.State is UpdateState.Applied or UpdateState.UpToDate)
                {
                    // Runs only after the feed was applied or was already current, so a refused or
                    // failed feed never reaches the engine.
                    var engineResult = await S.Engine.UpdateDefinitionsAsync();
                    S.Log.Write("Update", "Engine update: " + engineResult.Message);
                    // An engine failure replaces the status message that Show set from the feed
                    // result.
                    if (!engineResult.Success) Status = "The scan engine's update failed: " + engineResult.Message;
                    try { S.EngineInfo = await S.Engine.GetInfoAsync(); } catch (InvalidOperationException) { }
                }
            }
        }
        finally { IsBusy = false; ShowInstalled(); S.NotifyChanged(); }
    }

    private void Show(UpdateCheckResult r)
    {
        // OnShownAsync reads LastUpdateCheck, so any stored result stops later automatic checks in
        // this session.
        S.LastUpdateCheck = r;
        Status = r.Message;
        // When the result has no remote details, LatestText keeps its earlier value.
        if (r.Remote is not null)
            LatestText = (r.Remote.CreatedUtc is { } c ? ActivityLog.FormatIst(c) : "") + "  ·  version " + r.Remote.BaseVersion;
        // A valid signature shows green, a refused one red; any other state is treated as not
        // checked and shown gray.
        if (r.SignatureValid)
        {
            SignatureText = "Valid signed / " + r.SignerName;
            SignatureBrush = Brush.Parse("#1D9E75");
        }
        else if (r.State == UpdateState.SignatureInvalid)
        {
            SignatureText = "Signature NOT valid — update refused";
            SignatureBrush = Brush.Parse("#D7443E");
        }
        else { SignatureText = "Not checked (offline)"; SignatureBrush = Brushes.Gray; }
        // Update now is enabled only for UpdateAvailable, so UpToDate, SignatureInvalid and
        // offline results disable it.
        CanApply = r.State == UpdateState.UpdateAvailable;
    }
}
