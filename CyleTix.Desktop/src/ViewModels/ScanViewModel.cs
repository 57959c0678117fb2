/*
 * Runs malware scans for the desktop UI. The quick, full, custom-folder and external-drive
 * commands all go through StartScanAsync. It resolves the scan scopes and removes excluded paths.
 * It then resets the bound counters and awaits the engine, while progress updates and infected
 * results fill the properties and the Threats list on the UI thread. Afterwards it matches the
 * threat count to the listed rows, saves last-scan figures to settings and may quarantine
 * everything. QuarantineAll passes each unhandled row to the vault and records its outcome. Only
 * one scan runs at a time, guarded by IsScanning, and Cancel signals the token source created for
 * the current scan.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Quarantine;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class ScanViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Replaced at each scan start; before the first scan it is null, so Cancel only changes the
    /// title.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string _scanTitle = "Choose a scan";
    [ObservableProperty] private int _filesScanned;
    [ObservableProperty] private int _threatsFound;
    [ObservableProperty] private int _errors;
    [ObservableProperty] private string _currentFile = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _actionMessage = "";
    [ObservableProperty] private bool _hasThreats;
    [ObservableProperty] private ScanSummary? _lastSummary;
    [ObservableProperty] private string _usbText = "External disks and drives";

    public ObservableCollection<ThreatRow> Threats { get; } = new();

    private AppServices S => _main.Services;

    /// <summary>
    /// Assigned by the view; while it is null the Custom command returns without scanning.
    /// </summary>
    public Func<Task<string?>>? PickFolder { get; set; }
    public string QuickScopeText => "Downloads, Desktop, Documents, temporary files" +
        (OperatingSystem.IsMacOS() ? " and login items" : " and autostart");
    public string EngineNote => S.EngineIsTest
        ? "Test engine in use: only the EICAR test file is detected until the CyleTix scan engine is installed."
        : "";

    public ScanViewModel(MainWindowViewModel main) => _main = main;

    [RelayCommand]
    private Task Quick() => StartScanAsync(ScanKind.Quick, null);

    [RelayCommand]
    private Task Full() => StartScanAsync(ScanKind.Full, null);

    [RelayCommand]
    private async Task Custom()
    {
        if (PickFolder == null) return;
        var folder = await PickFolder();
        if (!string.IsNullOrEmpty(folder))
            await StartScanAsync(ScanKind.Custom, new[] { folder });
    }

    public ScheduleViewModel Schedule => _main.Schedule;

    [RelayCommand]
    private async Task Usb()
    {
        // Each connected volume's mount point becomes one scope, and the run is titled "USB Scan"
        // instead of "Custom Scan".
        var volumes = new VolumeMonitor().Current();
        if (volumes.Count == 0)
        {
            UsbText = "No USB drive or external disk is connected. Plug one in and try again.";
            Summary = UsbText;
            return;
        }
        UsbText = "Scanning " + string.Join(", ", volumes.Select(v => v.Name));
        await StartScanAsync(ScanKind.Custom, volumes.Select(v => v.MountPoint).ToList(), "USB Scan");
    }

    public override Task OnShownAsync()
    {
        var volumes = new VolumeMonitor().Current();
        UsbText = volumes.Count == 0 ? "No external disk connected"
            : string.Join(", ", volumes.Select(v => v.Name));
        // The engine's report arrives after start-up, and the host may have run the schedule since.
        OnPropertyChanged(nameof(EngineNote));
        // The schedule view model refreshes itself as part of this page being shown.
        return Schedule.OnShownAsync();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only signals the token; IsScanning is cleared by StartScanAsync's finally block once the
        // engine call returns.
        _cts?.Cancel();
        ScanTitle = "Cancelling… stopping after the current file";
    }

    /// <summary>Runs a scan without blocking the UI. Returns the summary.</summary>
    public async Task<ScanSummary?> StartScanAsync(
        ScanKind kind, IReadOnlyList<string>? paths, string? title = null)
    {
        // A request made while a scan is running returns null and leaves all displayed state
        // untouched.
        if (IsScanning) return null;

        // Explicit paths take precedence over the kind; Custom with null paths falls back to the
        // folders saved in settings.
        var scopes = paths ?? kind switch
        {
            ScanKind.Quick => ScanScopes.Quick(),
            ScanKind.Full => ScanScopes.Full(),
            _ => S.Settings.CustomFolders
        };
        // A scope is dropped when it starts with any exclusion, compared case-sensitively; for
        // example, exclusion /a/b removes scope /a/b/c but keeps /a.
        scopes = scopes.Where(t => !S.Settings.Exclusions.Any(x => t.StartsWith(x, StringComparison.Ordinal))).ToList();
        // If every scope was excluded, the engine is never called.
        if (scopes.Count == 0)
        {
            Summary = "Nothing to scan: choose a folder first.";
            return null;
        }

        IsScanning = true;
        Threats.Clear();
        HasThreats = false;
        FilesScanned = 0; ThreatsFound = 0; Errors = 0;
        ActionMessage = "";
        Summary = "";
        ScanTitle = (title ?? kind switch
        {
            ScanKind.Quick => "Quick Scan",
            ScanKind.Full => "Full Scan",
            _ => "Custom Scan"
        }) + " in progress";
        // Strips the suffix so the log shows the plain title, e.g. "Quick Scan started (3
        // location(s))".
        S.Log.Write("Scan", ScanTitle.Replace(" in progress", "") + " started (" + scopes.Count + " location(s))");

        _cts = new CancellationTokenSource();
        // Files found inside a kept scope can still lie under an exclusion (scope /a, exclusion
        // /a/b), so the result callback filters against this list.
        var excludes = S.Settings.Exclusions;
        try
        {
            // Progress<T> captures the current synchronization context, so these counter updates
            // are raised on the UI thread.
            var progress = new Progress<ScanProgress>(p =>
            {
                FilesScanned = p.FilesScanned;
                ThreatsFound = p.ThreatsFound;
                CurrentFile = p.CurrentPath ?? "";
            });

            var summary = await S.Engine.ScanAsync(scopes, progress,
                r =>
                {
                    // Clean and unreadable results are not recorded; only infections reach history
                    // and the list.
                    if (r.Verdict != ScanVerdict.Infected) return;
                    if (excludes.Any(x => r.Path.StartsWith(x, StringComparison.Ordinal))) return;
                    S.History.Add(new ProtectionEvent(DateTimeOffset.UtcNow,
                        ProtectionEventKind.Detected, "Scan", r.Path, r.Detection,
                        $"Scan found {Path.GetFileName(r.Path)} ({r.Detection})"));
                    // The result callback may run off the UI thread, so the bound collection is
                    // changed only through the dispatcher.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        Threats.Add(new ThreatRow(r));
                        HasThreats = true;
                    });
                }, _cts.Token);

            // Awaiting an empty background-priority dispatch lets every Threats.Add posted earlier
            // run first, so Threats.Count below is complete.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            // Threats under an excluded folder were dropped above, so only the listed rows count.
            summary = summary with { Threats = Threats.Count };

            LastSummary = summary;
            FilesScanned = summary.FilesScanned;
            ThreatsFound = summary.Threats;
            Errors = summary.Errors;
            Summary = (summary.Cancelled ? "Scan cancelled. " : "Scan complete. ") +
                      $"{summary.FilesScanned:N0} files checked, {summary.Threats} threat(s) found" +
                      (summary.Errors > 0 ? $", {summary.Errors} file(s) could not be read." : ".");
            // Found threats take precedence over cancellation in the title.
            ScanTitle = summary.Threats > 0 ? "Threats found" : summary.Cancelled ? "Scan cancelled" : "No threats found";

            S.Settings.LastScanUtc = DateTimeOffset.UtcNow;
            S.Settings.LastScanFiles = summary.FilesScanned;
            S.Settings.LastScanThreats = summary.Threats;
            // Marked resolved only when nothing was found; QuarantineAll can set it to true later.
            S.Settings.LastScanResolved = summary.Threats == 0;
            S.SaveSettings();
            S.Log.Write("Scan", Summary);

            // Runs before NotifyChanged so that listeners see the quarantine results.
            if (S.Settings.AutoQuarantine && summary.Threats > 0) QuarantineAll();

            S.NotifyChanged();
            return summary;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Only these three exception types are caught here; the finally block still resets the
            // scanning state for any others.
            Summary = "The scan could not run: " + ex.Message;
            ScanTitle = "Scan failed";
            S.Log.Write("Scan", Summary);
            return null;
        }
        finally
        {
            IsScanning = false;
            CurrentFile = "";
        }
    }

    [RelayCommand]
    public void QuarantineAll()
    {
        int done = 0, failed = 0, removed = 0;
        // ToList takes a snapshot before row states change; rows already handled are skipped, so a
        // repeated call retries only the failures.
        foreach (var row in Threats.Where(t => !t.IsHandled).ToList())
        {
            var res = S.Vault.Quarantine(row.Result.Path, row.Detection, row.Result.Sha256);
            switch (res.Outcome)
            {
                case QuarantineOutcome.Quarantined:
                    done++;
                    row.State = "Quarantined";
                    row.IsHandled = true;
                    break;
                // A Skipped outcome is counted as already removed and marks the row as handled.
                case QuarantineOutcome.Skipped:
                    removed++;
                    row.State = "Already removed";
                    row.IsHandled = true;
                    break;
                // The row stays unhandled so that the next QuarantineAll tries it again.
                default:
                    failed++;
                    row.State = "Failed: " + res.Message;
                    break;
            }
            S.Log.Write("Quarantine", $"{res.Outcome}: {row.FileName} ({row.Detection})");
        }
        ActionMessage = $"Quarantined {done}, failed {failed}, skipped {removed}.";
        // The last scan counts as resolved only when no row failed; for example, 3 quarantined and
        // 0 failed sets it, while 2 quarantined and 1 failed leaves it unchanged.
        if (failed == 0) { S.Settings.LastScanResolved = true; S.SaveSettings(); }
        S.NotifyChanged();
    }
}
