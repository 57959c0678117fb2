/*
 * Backs a performance page that measures and deletes junk categories through a cleaner, lists and
 * toggles startup items, and shows disk and home-folder usage; on Linux it also checks package
 * updates, opens an updater and runs system cleanups. Slow reads go through Task.Run, and the
 * results are written into observable collections and properties on the UI thread. Destructive
 * actions need two clicks, with a confirm flag armed by the first click. OnShownAsync drives
 * loading on each visit, and on Linux it chains into OnShownLinuxAsync, which gates the update
 * check and the system measurement.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions.Care;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class PerformanceViewModel : ViewModelBase
{
    /// <summary>
    /// Filled once in the constructor with one row per cleaner category; Analyze and Clean update
    /// these rows in place and never replace them.
    /// </summary>
    public ObservableCollection<JunkRow> Junk { get; } = new();
    public ObservableCollection<StartupRow> Startup { get; } = new();
    public ObservableCollection<UsageRow> Usage { get; } = new();

    [ObservableProperty] private string _junkTotal = "Click Analyze to measure.";
    [ObservableProperty] private string _junkMessage = "";
    [ObservableProperty] private string _startupMessage = "";
    [ObservableProperty] private string _diskText = "";
    [ObservableProperty] private double _diskUsedFraction;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Set to true only after Analyze completes; nothing in this class sets it back to false.
    /// </summary>
    [ObservableProperty] private bool _canClean;
    /// <summary>
    /// Arms the two-step delete. The first Clean call sets it, and the second performs the
    /// deletion. Analyze clears it, so re-measuring disarms a pending confirmation.
    /// </summary>
    [ObservableProperty] private bool _confirmClean;

    /// <summary>Any job of this page is running: junk, folders, the updates check or system cleanup.</summary>
    public bool IsRunningStatus => IsBusy || UpdatesBusy || SystemCleanupBusy;

    /// <summary>Nothing has been measured yet, so the page shows what cleaning can win.</summary>
    public bool ShowCleanHighlights => !CanClean;

    private readonly MainWindowViewModel _main;
    private readonly JunkCleaner _cleaner;
    private readonly IStartupManager _startup;

    /// <summary>
    /// Read through the main view model on each use rather than captured at construction.
    /// </summary>
    private AppServices S => _main.Services;

    public PerformanceViewModel(MainWindowViewModel main, JunkCleaner? cleaner = null, IStartupManager? startup = null)
    {
        _main = main;
        // The defaults let the page be built from the main view model alone; any platform other
        // than Linux gets StartupManager.
        _cleaner = cleaner ?? new JunkCleaner(null);
        _startup = startup ?? (OperatingSystem.IsLinux()
            ? new LinuxStartupManager()
            : new StartupManager());
        foreach (var category in _cleaner.Categories())
        {
            Junk.Add(new JunkRow(category));
        }
    }

    public override async Task OnShownAsync()
    {
        await LoadStartupAsync();
        // Only the first volume is summarised here; on Linux, OnShownLinuxAsync lists the
        // remaining ones.
        var pc = DiskUsage.Volumes().FirstOrDefault();
        if (pc != null)
        {
            // Example: Total 500 GB and Free 125 GB give 1 − 0.25 = 0.75 used.
            DiskUsedFraction = 1.0 - (double)pc.Free / pc.Total;
            DiskText = $"{pc.Name}: {Size(pc.Total - pc.Free)} used of {Size(pc.Total)} · {Size(pc.Free)} free";
        }

        if (OperatingSystem.IsLinux())
        {
            await OnShownLinuxAsync();
        }
    }

    /// <summary>
    /// Uses binary thresholds and formats with the current culture. Example: 1,610,612,736 bytes
    /// gives "1.5 GB", 3000 bytes gives "3 KB" (2.93 rounded by the "0" format), and values under
    /// 1024 print as exact bytes.
    /// </summary>
    public static string Size(long b) =>
        b >= 1024L * 1024 * 1024 ? (b / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB" :
        b >= 1024L * 1024 ? (b / (1024.0 * 1024)).ToString("0.0") + " MB" :
        b >= 1024 ? (b / 1024.0).ToString("0") + " KB" : b + " B";

    [RelayCommand]
    public async Task Analyze()
    {
        // IsBusy is shared with Clean and MeasureFolders, so whichever job finishes first clears
        // it for all of them.
        IsBusy = true;
        ConfirmClean = false;
        JunkMessage = "";
        try
        {
            // The Library fold and a single deep disk search can take a while —
            // measure off the UI thread so the app stays responsive.
            long total = 0;
            // Categories are estimated one at a time, each awaited before the next, so rows fill
            // in one by one while the UI thread applies each result.
            foreach (var row in Junk)
            {
                var estimate = await Task.Run(() => _cleaner.Estimate(row.Category));
                row.Bytes = estimate.Bytes;
                row.SizeText = Size(estimate.Bytes) + " · " + estimate.Files.ToString("N0") + " files";
                total += estimate.Bytes;
            }

            // The total covers every row, while the headline separately reports the selected
            // subset. Changing the selection afterwards does not update JunkTotal until Analyze
            // runs again.
            var selected = Junk.Where(j => j.IsSelected).Sum(j => j.Bytes);
            JunkTotal = Size(selected) + " can be freed (selected) · " + Size(total) + " found in total";
            CanClean = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task Clean()
    {
        // The first click only arms the delete and names the selected titles; nothing is removed
        // yet.
        if (!ConfirmClean)
        {
            ConfirmClean = true;
            JunkMessage = "Click Clean again to permanently delete the selected items (" +
                          string.Join(", ", Junk.Where(j => j.IsSelected).Select(j => j.Title)) + ").";
            return;
        }

        ConfirmClean = false;
        IsBusy = true;
        try
        {
            // The category list is built on the UI thread before Task.Run, so the background work
            // never enumerates the bound collection.
            var cats = Junk.Where(j => j.IsSelected).Select(j => j.Category).ToList();
            var result = await Task.Run(() => _cleaner.Clean(cats));
            JunkMessage = $"Freed {Size(result.BytesFreed)} ({result.FilesDeleted:N0} files)" +
                          (result.Failed > 0 ? $"; {result.Failed} file(s) were in use and were skipped." : ".");
            S.Log.Write("Performance", "Cleanup: " + JunkMessage);
        }
        finally
        {
            IsBusy = false;
        }

        // Re-measuring afterwards shows what is left and re-enables Clean; Analyze clears the
        // message, so the bytes freed are put back.
        var freed = JunkMessage;
        // Analyze sets IsBusy again by itself, after the finally above has cleared it.
        await Analyze();
        JunkMessage = freed;
    }

    /// <summary>
    /// Synchronous counterpart of LoadStartupAsync, used after a toggle; it calls List on the
    /// calling thread.
    /// </summary>
    private void LoadStartup() => ShowStartup(_startup.List());

    /// <summary>
    /// Reads the startup list off the UI thread so the window does not
    /// freeze every time the section is opened.
    /// </summary>
    private async Task LoadStartupAsync()
    {
        var items = await Task.Run(() => _startup.List());
        ShowStartup(items);
    }

    private void ShowStartup(IReadOnlyList<StartupItem> items)
    {
        Startup.Clear();
        foreach (var item in items)
        {
            Startup.Add(new StartupRow(item));
        }

        // The count covers enabled items only, not every row shown.
        StartupMessage = Startup.Count == 0
            ? (OperatingSystem.IsLinux()
                ? "No autostart entries or services found."
                : "No launch agents or background services found.")
            : $"{Startup.Count(s => s.Item.Enabled)} item(s) start automatically." +
              (OperatingSystem.IsLinux()
                  ? " Your own entries can be switched off without a password; system services are shown for information."
                  : "");
    }

    [RelayCommand]
    private void ToggleStartup(StartupRow? row)
    {
        if (row == null) return;
        // Requests the opposite of the state held in the row's item at the time of the click.
        var (ok, message) = _startup.SetEnabled(row.Item, !row.Item.Enabled);
        S.Log.Write("Performance", (ok ? "" : "Failed: ") + message);
        // The list is re-read even when SetEnabled fails, so each row shows the manager's actual
        // state rather than the requested one. Re-reading sets the summary, so the result of the
        // switch is shown after it.
        LoadStartup();
        StartupMessage = message;
    }

    [RelayCommand]
    private void OpenLoginItems() => MacNative.OpenSettingsPane("loginitems");

    [RelayCommand]
    public async Task MeasureFolders()
    {
        IsBusy = true;
        try
        {
            var folders = await Task.Run(() => DiskUsage.HomeFolders());
            // Bars are scaled against the largest folder, and Math.Max keeps the divisor at least
            // 1, so an empty list or all-zero sizes give fraction 0. Example: folders of 4 GB and
            // 1 GB give 1.0 and 0.25.
            var max = Math.Max(1, folders.Count == 0 ? 1 : folders.Max(f => f.Bytes));
            Usage.Clear();
            foreach (var folder in folders)
            {
                Usage.Add(new UsageRow(folder.Name, Size(folder.Bytes), (double)folder.Bytes / max));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty] private string _updatesText = "Not checked yet.";
    [ObservableProperty] private string _updatesState = "";
    [ObservableProperty] private IBrush _updatesBrush = Brushes.Gray;
    [ObservableProperty] private bool _updatesBusy;
    [ObservableProperty] private string _updaterName = "";
    [ObservableProperty] private bool _canOpenUpdater;
    [ObservableProperty] private string _systemCleanupMessage = "";
    [ObservableProperty] private bool _systemCleanupBusy;
    [ObservableProperty] private string _volumesText = "";

    /// <summary>
    /// MinValue makes the first visit count as older than ten minutes, so the first visit always
    /// checks.
    /// </summary>
    private DateTimeOffset _updatesChecked = DateTimeOffset.MinValue;
    /// <summary>
    /// Looked up on the first Linux visit and cached through ??= for later visits.
    /// </summary>
    private UpdaterApp? _updater;

    public ObservableCollection<SystemCleanupRow> SystemCleanup { get; } = new();

    private async Task OnShownLinuxAsync()
    {
        // Every drive the machine really has — system disk, a separate home
        // partition, extra mounted volumes.
        var drives = DiskUsage.Volumes();
        // Skips the first volume because DiskText already shows it; with one volume or none, the
        // text is empty.
        VolumesText = drives.Count <= 1
            ? ""
            : string.Join(" · ", drives.Skip(1).Select(v => $"{v.Name}: {Size(v.Free)} free of {Size(v.Total)}"));
        _updater ??= PackageUpdates.FindUpdater();
        UpdaterName = _updater != null ? "Open " + _updater.Name : "";
        CanOpenUpdater = _updater != null;

        // Don't run the package manager again on every visit to the tab —
        // checking takes seconds and needs a network hit on some systems.
        if (DateTimeOffset.UtcNow - _updatesChecked > TimeSpan.FromMinutes(10))
        {
            await CheckUpdates();
        }

        // Measures automatically only while the list is empty. A measurement that finds nothing
        // leaves the list empty, so the next visit measures again.
        if (SystemCleanup.Count == 0)
        {
            await MeasureSystem();
        }
    }

    [RelayCommand]
    public async Task CheckUpdates()
    {
        // Prevents overlapping checks, for example a manual click while the automatic check from
        // OnShownLinuxAsync is still running.
        if (UpdatesBusy) return;
        UpdatesBusy = true;
        UpdatesText = "Checking the package lists…";
        try
        {
            var report = await Task.Run(PackageUpdates.Check);
            // The timestamp is set only when Check returns. If it throws, the finally still clears
            // the busy flag, and the next visit tries again.
            _updatesChecked = DateTimeOffset.UtcNow;
            UpdatesText = report.Summary +
                          (report.Count is > 0
                              ? " Install them with your software updater — CyleTix never installs updates by itself."
                              : "");
            // Count is nullable: null means unknown, 0 means up to date, and any other value means
            // updates are pending, with a positive Security count taking precedence. Example:
            // Count 5 and Security 2 give "2 security" and the red brush.
            UpdatesState = report.Count is not null && report.Count != 0
                ? (report.Security is > 0 ? $"{report.Security} security" : $"{report.Count} pending")
                : (report.Count == 0 ? "Up to date" : "Unknown");
            UpdatesBrush = Brush.Parse(report.Count is not null && report.Count != 0
                ? (report.Security is > 0 ? "#D7443E" : "#B8790A")
                : (report.Count == 0 ? "#1D9E75" : "#5B6B82"));
        }
        finally
        {
            UpdatesBusy = false;
        }
    }

    [RelayCommand]
    private void OpenUpdater()
    {
        if (_updater == null)
        {
            return;
        }

        try
        {
            // Resolved through a PATH lookup, falling back to the bare program name. With
            // UseShellExecute off and ArgumentList, each argument is passed separately without
            // shell quoting.
            var command = LinuxCommand.Which(_updater.Program) ?? _updater.Program;
            var psi = new System.Diagnostics.ProcessStartInfo(command) { UseShellExecute = false };
            foreach (var argument in _updater.Args)
            {
                psi.ArgumentList.Add(argument);
            }

            // Only the Process handle is disposed here; the started updater keeps running on its
            // own.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Only Win32Exception is caught, for example when the program cannot be started; any
            // other exception propagates.
            UpdatesText = "Could not open " + _updater.Name + ": " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task MeasureSystem()
    {
        SystemCleanupBusy = true;
        try
        {
            var items = await Task.Run(LinuxSystemCleanup.Measure);
            // Rows are replaced only after measuring finishes, so the old rows stay visible while
            // it runs.
            SystemCleanup.Clear();
            foreach (var item in items)
            {
                SystemCleanup.Add(new SystemCleanupRow(item));
            }

            // A message is written only when nothing was found; otherwise the previous message,
            // such as a cleanup result, is kept.
            if (items.Count == 0)
            {
                SystemCleanupMessage = "No package cache, journal or Docker data found.";
            }
        }
        finally
        {
            SystemCleanupBusy = false;
        }
    }

    [RelayCommand]
    private async Task CleanSystem(SystemCleanupRow? row)
    {
        if (row == null || !row.CanClean) return;

        if (!row.Confirming)
        {
            // Only one row waits for confirmation at a time, so arming this row disarms every
            // other row.
            foreach (var other in SystemCleanup)
            {
                other.Confirming = false;
            }

            row.Confirming = true;
            // Keys "docker" and "journal" get specific texts, and any other key is described as a
            // package cache.
            SystemCleanupMessage = row.Item.Key switch
            {
                "docker" =>
                    "Click again to run “docker system prune -f”: removes stopped containers, unused networks, dangling images and build cache. Volumes are kept.",
                "journal" =>
                    "Click again to keep only the last 14 days of system logs (pkexec journalctl --vacuum-time=14d).",
                _ => "Click again to delete the cached package files (they are downloaded again only if needed)."
            };
            return;
        }

        row.Confirming = false;
        SystemCleanupBusy = true;
        try
        {
            var (ok, message) = await LinuxSystemCleanup.CleanAsync(row.Item.Key);
            SystemCleanupMessage = message;
            S.Log.Write("Performance", (ok ? "System cleanup: " : "System cleanup failed: ") + message);
        }
        finally
        {
            SystemCleanupBusy = false;
        }

        // Runs even when the cleanup failed. The rows are rebuilt from fresh data, so no row is
        // left armed.
        await MeasureSystem();
    }
}
