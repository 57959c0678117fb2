/*
 * Headless tests of the settings screen's Save, each on its own AppRun with a temporary HOME and
 * data folder. Save writes AppSettings and gives the running host a new real-time monitor when
 * exclusions change. It also writes or removes the autostart entry, switches the Avalonia theme at
 * once and stores the language for the next start. The language test resets the global language
 * table afterwards.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using CyleTix.Desktop.Localization;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Engine.Abstractions.Settings;
using CyleTix.Tests.Updates;

namespace CyleTix.Tests.Settings;

[Collection("env")]
public class SettingsJobTests
{
    [AvaloniaFact]
    public async Task Save_WritesTheSettings_AndAppliesThemToTheRunningHost()
    {
        // realtime: true gives the host a real-time monitor; the reference kept here is compared
        // after Save to prove a new monitor was built.
        using var run = new AppRun(realtime: true);
        var host = run.Main.Services.Host;
        Assert.NotNull(host?.Realtime);
        var monitor = host.Realtime;
        var settings = run.Main.Settings;
        await run.Main.Navigate("settings");

        settings.ScanArchives = false;
        // AppRun creates Home/Downloads, so the exclusion points under a real folder; the saved
        // list is compared with the view model's entry rather than this input.
        settings.NewExclusion = Path.Combine(run.Home, "Downloads", "skip");
        await settings.AddExclusionCommand.ExecuteAsync(null);
        settings.StartAtLogin = true;
        settings.SaveCommand.Execute(null);

        var saved = AppSettings.Load();
        Assert.False(saved.ScanArchives);
        Assert.Equal([settings.Exclusions[0]], saved.Exclusions);
        // The host took the new exclusions: its real-time monitor was rebuilt with them.
        Assert.NotSame(monitor, host.Realtime);
        Assert.True(AppAutostart.IsEnabled());
        Assert.Equal("Settings saved.", settings.Message);

        settings.StartAtLogin = false;
        settings.SaveCommand.Execute(null);
        // Turning StartAtLogin off removes the autostart file entirely.
        Assert.False(File.Exists(AppAutostart.FilePath()));
    }

    [AvaloniaFact]
    public void Theme_SwitchesAtOnce()
    {
        using var run = new AppRun();
        // ThemeIndex 2 selects Dark and 1 selects Light; the change is visible on
        // Application.Current straight after Save, and the saved name is "Light".
        run.Main.Settings.ThemeIndex = 2;
        run.Main.Settings.SaveCommand.Execute(null);
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        run.Main.Settings.ThemeIndex = 1;
        run.Main.Settings.SaveCommand.Execute(null);
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
        Assert.Equal("Light", AppSettings.Load().Theme);
    }

    [AvaloniaFact]
    public void Hindi_SavedAndLoadedAtTheNextStart()
    {
        using var run = new AppRun();
        run.Main.Settings.LanguageIndex = 1;
        run.Main.Settings.SaveCommand.Execute(null);
        Assert.Equal("Settings saved. Quit and reopen CyleTix to change the language.", run.Main.Settings.Message);
        try
        {
            // What Program does at start.
            L.SetLanguage(AppSettings.Load().Language);
            Assert.Equal("hi", L.Current);
            var hi = L.Table("hi");
            foreach (var key in L.Table("en").Keys)
                Assert.False(string.IsNullOrWhiteSpace(hi.GetValueOrDefault(key)), "no Hindi for " + key);
            Assert.Equal(hi["nav.settings"], L.T("nav.settings"));
            Assert.NotEqual(L.Table("en")["nav.settings"], L.T("nav.settings"));
        }
        finally { L.SetLanguage("en"); }
    }
}
