using Avalonia.Headless.XUnit;
using CyleTix.Desktop.ViewModels;
using CyleTix.Desktop.Views;
using CyleTix.Tests.Screens;

namespace CyleTix.Tests.Main;

[Collection("env")]
public class MainWindowTests
{
    [AvaloniaFact]
    public async Task TenScreens_EachOpensItsPage()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        var window = new MainWindow { DataContext = main };
        window.Show();

        Assert.Equal(["dashboard", "scan", "protection", "web", "performance", "updates", "quarantine", "logs", "settings", "help"],
            main.NavItems.Select(n => n.Key));
        foreach (var item in main.NavItems)
        {
            await main.Navigate(item.Key);
            Assert.Same(item.Page, main.CurrentPage);
            Assert.Equal([item], main.NavItems.Where(n => n.IsActive));
            Assert.DoesNotContain(".", item.Title);   // a title from the table, not its raw key
        }

        await main.Navigate("no-such-screen");
        Assert.Same(main.About, main.CurrentPage);
        window.Close();
    }

    [AvaloniaFact]
    public void PollStatus_ReadsTheHostAndTheShield_IsLockedFollowsThePolicy()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        main.PollStatus();
        Assert.False(main.RealtimeActive);
        Assert.False(main.ShieldOn);
        Assert.False(main.IsLocked("RealtimeEnabled"));

        main.Services.Settings.RealtimeEnabled = true;
        main.Services.Settings.Save();
        main.StartProtection();
        Assert.NotNull(main.Services.Host);
        Assert.True(main.RealtimeActive);
        Assert.Equal("app", main.ProtectionStatus?.Host);

        File.WriteAllText(env.Dir.File("no-policy.json"), """{"settings":{"realtimeEnabled":true}}""");
        File.WriteAllText(env.Dir.File("no-shield.json"), $$"""{"running":true,"mode":"fanotify-block","pid":{{Environment.ProcessId}},"scanned":7,"detections":0}""");
        main.PollStatus();
        Assert.True(main.IsLocked("RealtimeEnabled"));
        Assert.False(main.IsLocked("ThreatCloudEnabled"));
        Assert.Equal(7, main.Shield?.Scanned);
    }
}
