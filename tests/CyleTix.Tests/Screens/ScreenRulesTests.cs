/*
 * Unit checks of the rules behind the screens, made without any view model. They cover schedule
 * next-run and due arithmetic against a fixed local Wednesday 10:00, the uniqueness of the
 * quick-scan folder list, and reading the host's last scheduled run from host-state.json. They
 * also check journal line parsing, IST time formatting under a Hindi culture, and a test-engine
 * scan of a folder holding a FIFO. Wednesday10 is the only state the tests share.
 */
using System.Globalization;
using CyleTix.Desktop.Services;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Settings;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Screens;

/// <summary>Writes test-marker files under /tmp, which the real-time tests watch: runs with them, one at a time.</summary>
[Collection("env")]
public class ScreenRulesTests
{
    /// <summary>
    /// 16 December 2026 is a Wednesday; a fixed local instant keeps the schedule arithmetic
    /// independent of the real clock.
    /// </summary>
    static readonly DateTime Wednesday10 = new(2026, 12, 16, 10, 0, 0, DateTimeKind.Local);

    [Fact]
    public void Schedule_NextRun_DailyAndWeekly()
    {
        var daily = new ScheduledScanSettings { Frequency = ScheduleFrequency.Daily, Hour = 9, Minute = 30 };
        // Daily at 09:30 seen from 10:00: today's slot has passed, so the next run is Thursday
        // 17th 09:30; moved to 11:30 it is still later today.
        Assert.Equal(Wednesday10.Date.AddDays(1).AddHours(9.5), daily.NextRun(Wednesday10));
        daily.Hour = 11;
        Assert.Equal(Wednesday10.Date.AddHours(11.5), daily.NextRun(Wednesday10));

        var weekly = new ScheduledScanSettings { Frequency = ScheduleFrequency.Weekly, Day = DayOfWeek.Sunday, Hour = 8 };
        // Sunday 08:00 from Wednesday is four days on, the 20th; with Day set to Wednesday the
        // hour has gone, so it moves a full week to the 23rd.
        Assert.Equal(new DateTime(2026, 12, 20, 8, 0, 0), weekly.NextRun(Wednesday10));
        weekly.Day = DayOfWeek.Wednesday;   // today, but the hour has passed
        Assert.Equal(new DateTime(2026, 12, 23, 8, 0, 0), weekly.NextRun(Wednesday10));

        // A default ScheduledScanSettings yields no next run at all.
        Assert.Null(new ScheduledScanSettings().NextRun(Wednesday10));
    }

    [Fact]
    public void Schedule_IsDue_OnlyOncePerSlot()
    {
        var s = new ScheduledScanSettings { Frequency = ScheduleFrequency.Daily, Hour = 9 };
        Assert.True(s.IsDue(Wednesday10));                       // never run: due at once
        // A run at 09:30 lies after the 09:00 slot that precedes 10:00, so nothing is due; a day
        // later Thursday's 09:00 slot lies after it.
        s.LastRunUtc = new DateTimeOffset(Wednesday10.AddMinutes(-30));
        Assert.False(s.IsDue(Wednesday10));                      // today's 09:00 already done
        Assert.True(s.IsDue(Wednesday10.AddDays(1)));            // tomorrow's 09:00 has passed
        // Three days back leaves several missed slots, but IsDue is one yes/no answer, so they
        // amount to a single run.
        s.LastRunUtc = new DateTimeOffset(Wednesday10.AddDays(-3));
        Assert.True(s.IsDue(Wednesday10));                       // missed slots give one run
        Assert.False(new ScheduledScanSettings().IsDue(Wednesday10));
    }

    [Fact]
    public void QuickScan_ListsEachFolderOnce()
    {
        var quick = ScanScopes.Quick();
        // TrimEndingDirectorySeparator makes "/a" and "/a/" compare equal, so a folder listed with
        // and without a trailing slash counts as a duplicate.
        Assert.Equal(quick.Count, quick.Select(Path.TrimEndingDirectorySeparator).Distinct().Count());
    }

    [Fact]
    public void LastScheduledRun_ReadFromTheHostState()
    {
        using var dir = new TempDir();
        Assert.Null(ProtectionHost.ReadLastScheduledRun(dir.Path));
        // The stored value carries an offset and is read back as the same instant; text that is
        // not JSON gives null, just as a missing file does.
        File.WriteAllText(dir.File("host-state.json"), "{\"LastScheduledRunUtc\":\"2026-12-14T08:00:00+00:00\"}");
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero), ProtectionHost.ReadLastScheduledRun(dir.Path));
        File.WriteAllText(dir.File("host-state.json"), "not json");
        Assert.Null(ProtectionHost.ReadLastScheduledRun(dir.Path));
    }

    [Fact]
    public void ShieldJournal_LinesBecomeTimedMessages()
    {
        // The "-- Logs begin --" header yields no row; from the shield line only the +0200
        // timestamp and the text after "name[pid]: " are kept.
        var rows = LinuxLogs.ParseJournal(
            "-- Logs begin --\n2026-07-01T08:12:31+0200 laptop cyletix-shield[812]: Quarantined /tmp/x\n");
        var (time, message) = Assert.Single(rows);
        Assert.Equal(new DateTimeOffset(2026, 7, 1, 8, 12, 31, TimeSpan.FromHours(2)), time);
        Assert.Equal("Quarantined /tmp/x", message);
    }

    [Fact]
    public void ActivityLogTimes_ReadTheSameInAnyLocale()
    {
        var old = CultureInfo.CurrentCulture;
        try
        {
            // Even under hi-IN the expected text uses an English month and AM/PM; 08:00 UTC plus
            // 5:30 gives 1:30 PM IST.
            CultureInfo.CurrentCulture = new CultureInfo("hi-IN");
            Assert.Equal("14 Dec 2026, 1:30 PM IST",
                ActivityLog.FormatIst(new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero)));
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public async Task TestEngine_ScansAFolderWithAPipe_WithoutOpeningIt()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("bad.txt"), TestMarker.Bytes);
        // mkfifo makes a named pipe, and opening it for reading blocks until a writer appears; a
        // scan that opens it would hang.
        System.Diagnostics.Process.Start("mkfifo", dir.File("pipe"))!.WaitForExit();
        var scan = Task.Run(() => new TestStubEngine().ScanAsync([dir.Path]));
        var finished = await Task.WhenAny(scan, Task.Delay(10000)) == scan;
        // Opening the pipe as a writer releases a reader stuck on open, so a failing run ends
        // instead of hanging the suite.
        if (!finished) File.WriteAllText(dir.File("pipe"), "");   // lets a stuck reader go
        Assert.True(finished);
        var summary = await scan;
        // Both entries are counted as scanned (bad.txt and the pipe), and only the marker file
        // counts as a threat.
        Assert.Equal((2, 1), (summary.FilesScanned, summary.Threats));
    }
}
