/*
 * Edits the scheduled scan through bound list indexes and values. Each timing change rebuilds a
 * ScheduledScanSettings to show the next run. Load copies the stored schedule into the properties
 * on construction and again each time the page is shown, so unsaved edits are discarded when the
 * user returns. Save checks the schedule, stores it in the shared settings, writes them to disk,
 * hands them to the protection host when one exists and logs the change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.ViewModels;

/// <summary>Scheduled scan: frequency, kind, day and time of the run.</summary>
public sealed partial class ScheduleViewModel : ViewModelBase
{
    private AppServices S => _main.Services;

    private readonly MainWindowViewModel _main;

    /// <summary>
    /// Build casts the selected index straight to ScheduleFrequency and ScanKind, so these lists
    /// must stay in the enums' member order.
    /// </summary>
    public string[] Frequencies { get; } = ["Off", "Daily", "Weekly"];
    public string[] Kinds { get; } = ["Quick Scan", "Full Scan", "Custom folders"];
    /// <summary>
    /// The names come from DayOfWeek itself, so each index equals its enum value, with Sunday at 0.
    /// </summary>
    public string[] Days { get; } = Enum.GetNames<DayOfWeek>();
    public int[] Hours { get; } = Enumerable.Range(0, 24).ToArray();
    /// <summary>
    /// Only quarter hours are offered. Hour and Minute hold the actual values rather than list
    /// indexes.
    /// </summary>
    public int[] Minutes { get; } = [0, 15, 30, 45];

    [ObservableProperty] private int _frequencyIndex;
    [ObservableProperty] private int _kindIndex;
    [ObservableProperty] private int _dayIndex;
    [ObservableProperty] private int _hour;
    [ObservableProperty] private int _minute;
    [ObservableProperty] private string _nextRunText = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _lastRunText = "Never";

    public ScheduleViewModel(MainWindowViewModel main)
    {
        _main = main;
        Load();
    }

    public override Task OnShownAsync() { Load(); return Task.CompletedTask; }

    /// <summary>
    /// The kind does not appear in the next-run text, so only the timing fields refresh it.
    /// </summary>
    partial void OnFrequencyIndexChanged(int value) => UpdateNext();
    partial void OnDayIndexChanged(int value) => UpdateNext();
    partial void OnHourChanged(int value) => UpdateNext();
    partial void OnMinuteChanged(int value) => UpdateNext();

    private void Load()
    {
        var s = S.Settings.Schedule;
        // Each assignment fires its change handler and recomputes the next run. The final
        // UpdateNext covers the case where no value changed and so no handler ran.
        FrequencyIndex = (int)s.Frequency;
        KindIndex = (int)s.Kind;
        DayIndex = (int)s.Day;
        Hour = s.Hour;
        Minute = s.Minute;
        // The protection host records its runs in its own state file, not in the settings.
        var lastRun = ProtectionHost.ReadLastScheduledRun(AppPaths.DataDir) ?? s.LastRunUtc;
        LastRunText = lastRun is { } last ? ActivityLog.FormatIst(last) : "Never";
        UpdateNext();
    }

    /// <summary>
    /// LastRunUtc is copied from the stored settings, so saving never clears the recorded last run.
    /// </summary>
    private ScheduledScanSettings Build() => new() {
        Frequency = (ScheduleFrequency)FrequencyIndex,
        Kind = (ScanKind)KindIndex,
        Day = (DayOfWeek)DayIndex,
        Hour = Hour,
        Minute = Minute,
        LastRunUtc = S.Settings.Schedule.LastRunUtc
    };

    /// <summary>
    /// The next run is computed from the local clock, and a null result shows the off text.
    /// </summary>
    private void UpdateNext()
        => NextRunText = Build().NextRun(DateTime.Now) is { } next
            // In local time, the time the hour and minute above are chosen in.
            ? "Next scan: " + next.ToString("dd MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
            : "Scheduled scanning is off.";

    [RelayCommand]
    public void Save()
    {
        // The schedule is assigned after the check. A rejected Custom schedule is neither kept in
        // the settings, written to disk nor applied to the host.
        var schedule = Build();
        if (schedule.Kind == ScanKind.Custom && S.Settings.CustomFolders.Count == 0)
        {
            Message = "Add at least one folder in Settings → Custom scan folders, or choose Quick/Full.";
            return;
        }
        S.Settings.Schedule = schedule;
        S.SaveSettings();
        // With no host, the settings are still written to disk but are not applied at this point.
        S.Host?.ApplySettings(S.Settings);
        S.Log.Write("Schedule", $"Schedule saved: {S.Settings.Schedule.Frequency} {S.Settings.Schedule.Kind}");
        Message = "Schedule saved.";
        UpdateNext();
    }
}
