/*
 * Round-trips application settings through the data folder named by the data-directory variable.
 * Values of every kind, including the nested schedule, must come back equal. A corrupt file must
 * give defaults again.
 */
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Tests.Library;

[Collection("env")]
public class SettingsTests
{
    [Fact]
    public void AppSettings_SavedAndLoadedBack()
    {
        using var dir = new TempDir();
        using var data = new EnvVar(AppPaths.DataDirVar, dir.Path);
        // With no settings file yet, Load gives defaults, where AutoQuarantine is off.
        Assert.False(AppSettings.Load().AutoQuarantine);

        var s = new AppSettings
        {
            AutoQuarantine = true, RealtimeEnabled = false, Theme = "Dark", Language = "hi",
            Exclusions = ["/srv/skip"], BlockedDomains = ["bad.example"],
            LastScanUtc = new DateTimeOffset(2030, 5, 6, 7, 8, 9, TimeSpan.Zero), LastScanThreats = 2,
            Schedule = { Frequency = ScheduleFrequency.Weekly, Day = DayOfWeek.Wednesday, Hour = 3, Kind = ScanKind.Full },
        };
        s.Save();
        // The settings path follows the data-folder variable set above.
        Assert.Equal(dir.File("settings.json"), AppPaths.SettingsFile);
        // Enums are written by name, not by number.
        Assert.Contains("\"Weekly\"", File.ReadAllText(AppPaths.SettingsFile));

        var l = AppSettings.Load();
        Assert.True(l.AutoQuarantine);
        Assert.False(l.RealtimeEnabled);
        Assert.Equal(("Dark", "hi"), (l.Theme, l.Language));
        Assert.Equal(["/srv/skip"], l.Exclusions);
        Assert.Equal(["bad.example"], l.BlockedDomains);
        Assert.Equal(s.LastScanUtc, l.LastScanUtc);
        Assert.Equal(2, l.LastScanThreats);
        Assert.Equal((ScheduleFrequency.Weekly, DayOfWeek.Wednesday, 3, ScanKind.Full),
            (l.Schedule.Frequency, l.Schedule.Day, l.Schedule.Hour, l.Schedule.Kind));

        // A corrupt file must fall back to defaults instead of throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        Assert.False(AppSettings.Load().AutoQuarantine);
    }
}
