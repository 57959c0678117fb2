/*
 * Headless tests of the updates screen against AppRun's local signed feeds. A definitions check
 * and install must update status, progress and signature text, and the dashboard line once queued
 * UI jobs run. Interval and auto-update choices are saved as soon as they change. App checks use
 * appcasts from PublishApp, and the daily app check only runs when the last recorded check is old
 * enough.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Tests.Updates;

[Collection("env")]
public class UpdatesJobTests
{
    [AvaloniaFact]
    public async Task DefinitionsUpdate_FromTheSignedFeed_ReachesTheDashboard()
    {
        using var run = new AppRun();
        var updates = run.Main.Updates;
        await run.Main.Navigate("updates");
        // AppRun points CYLETIX_SYSTEM_DEFS at a folder that does not exist yet, so nothing counts
        // as installed at start.
        Assert.Equal("Not installed on this computer", updates.InstalledText);

        await updates.CheckCommand.ExecuteAsync(null);
        Assert.Equal("A signed definition update is available.", updates.Status);
        Assert.True(updates.CanApply);
        Assert.StartsWith("Valid signed", updates.SignatureText);

        await updates.UpdateNowCommand.ExecuteAsync(null);
        Assert.Equal("Signed definitions installed.", updates.Status);
        Assert.Equal(100, updates.Progress);
        Assert.False(updates.CanApply);
        Assert.NotEqual("Not installed on this computer", updates.InstalledText);
        // The dashboard refresh is posted to the UI thread; RunJobs executes it before its text is
        // checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Valid signed / CyleTix Private Limited", run.Main.Dashboard.DefinitionsSub);

        await updates.CheckCommand.ExecuteAsync(null);
        Assert.Equal("Definitions are up to date.", updates.Status);

        // A manifest whose signature no longer matches.
        run.Files["manifest.sig"] = "AAAA"u8.ToArray();
        await updates.CheckCommand.ExecuteAsync(null);
        Assert.Equal("Signature NOT valid — update refused", updates.SignatureText);
    }

    [AvaloniaFact]
    public void UpdateSettings_AreSaved()
    {
        using var run = new AppRun();
        var updates = run.Main.Updates;
        updates.AutoUpdateDefs = false;
        // No Save command is involved: the setters write settings directly, and index 3 maps to 12
        // hours.
        updates.IntervalIndex = 3;
        var saved = AppSettings.Load();
        Assert.False(saved.AutoUpdateDefinitions);
        Assert.Equal(12, saved.UpdateIntervalHours);
    }

    [AvaloniaFact]
    public async Task AppUpdateCheck_SaysUpToDate_OrShowsTheNewerBuild()
    {
        using var run = new AppRun();
        var updates = run.Main.Updates;

        // 0.0.1 is older than the running build, so the check reports the current version as
        // latest.
        run.PublishApp("0.0.1");
        await updates.CheckAppCommand.ExecuteAsync(null);
        Assert.False(updates.AppUpdateAvailable);
        Assert.EndsWith("is the latest version.", updates.AppStatus);

        run.PublishApp("99.0.0", "Faster scans.");
        await updates.CheckAppCommand.ExecuteAsync(null);
        Assert.True(updates.AppUpdateAvailable);
        Assert.Equal("CyleTix 99.0.0 is available.", updates.AppStatus);
        Assert.Contains("• Faster scans.", updates.AppNotes);
    }

    [AvaloniaFact]
    public async Task DailyAppUpdateCheck_RunsWhenADayOld_NotWhenRecent()
    {
        using var run = new AppRun();
        var updates = run.Main.Updates;
        run.PublishApp("99.0.0");
        // A check two days old makes CheckAppIfDue run, and it records the time of this check on
        // disk.
        run.Main.Services.Settings.LastAppUpdateCheckUtc = DateTimeOffset.UtcNow.AddDays(-2);

        await updates.CheckAppIfDue();
        Assert.Equal("CyleTix 99.0.0 is available.", updates.AppStatus);
        var checkedAt = AppSettings.Load().LastAppUpdateCheckUtc;
        Assert.True(DateTimeOffset.UtcNow - checkedAt < TimeSpan.FromMinutes(1));

        // Straight after that check a newer feed is ignored: the status still names 99.0.0 and the
        // stored time is unchanged.
        run.PublishApp("99.1.0");
        await updates.CheckAppIfDue();
        Assert.Equal("CyleTix 99.0.0 is available.", updates.AppStatus);
        Assert.Equal(checkedAt, AppSettings.Load().LastAppUpdateCheckUtc);
    }
}
