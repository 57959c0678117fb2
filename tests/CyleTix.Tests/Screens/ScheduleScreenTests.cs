/*
 * Drives the scan screen's schedule panel end to end through the main view model. A weekly Custom
 * schedule is set and saved, then read back from AppSettings on disk. A protection host built from
 * the same services then runs it: it scans the infected folder, finds one threat and records the
 * run, so a second call returns null. The last-run text changes from "Never" only after navigating
 * to the scan screen refreshes it.
 */
using Avalonia.Headless.XUnit;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Tests.Screens;

[Collection("env")]
public class ScheduleScreenTests
{
    [AvaloniaFact]
    public async Task SavedSchedule_IsDue_RunByTheHost_AndShownAsTheLastRun()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        var folder = env.InfectedFolder();
        // Custom scans take their folders from settings, so the scheduled Custom scan sees only
        // bad.txt and clean.txt; that gives the single threat expected below.
        main.Services.Settings.CustomFolders = [folder];
        var schedule = main.Scan.Schedule;

        schedule.FrequencyIndex = (int)ScheduleFrequency.Weekly;
        schedule.KindIndex = (int)ScanKind.Custom;
        schedule.DayIndex = (int)DayOfWeek.Wednesday;
        schedule.Hour = 9;
        schedule.Minute = 30;
        schedule.SaveCommand.Execute(null);
        Assert.Equal("Schedule saved.", schedule.Message);
        Assert.StartsWith("Next scan: ", schedule.NextRunText);

        var saved = AppSettings.Load().Schedule;
        Assert.Equal(ScheduleFrequency.Weekly, saved.Frequency);
        Assert.Equal(ScanKind.Custom, saved.Kind);
        Assert.Equal(DayOfWeek.Wednesday, saved.Day);
        Assert.Equal((9, 30), (saved.Hour, saved.Minute));
        // No LastRunUtc has been recorded yet, so IsDue is true at any moment, which is what lets
        // the host run the scan at once.
        Assert.True(saved.IsDue(DateTime.Now));   // never run yet
        Assert.Equal("Never", schedule.LastRunText);

        using var host = main.Services.CreateHost("test");
        var summary = await host.RunScheduledScanIfDueAsync();
        Assert.NotNull(summary);
        Assert.Equal(1, summary.Threats);
        Assert.Null(await host.RunScheduledScanIfDueAsync());   // recorded: not due again

        var last = CyleTix.Engine.Abstractions.Protection.ProtectionHost.ReadLastScheduledRun(AppPaths.DataDir);
        Assert.NotNull(last);
        await main.Navigate("scan");
        Assert.NotEqual("Never", schedule.LastRunText);
    }
}
