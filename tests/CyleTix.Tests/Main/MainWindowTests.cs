/*
 * Drives the main window headless. Each sidebar entry must open its own page and be the only
 * active one, an unknown key lands on About, and a slow page's load must not block navigating
 * away. Closing the window keeps or stops background hosting according to KeepRunningInMenuBar.
 * Status polling reads the host and the policy and shield files that the test writes into the
 * ScreenEnv folder.
 */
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

        // An unknown key falls back to the About page.
        await main.Navigate("no-such-screen");
        Assert.Same(main.About, main.CurrentPage);
        window.Close();
    }

    /// <summary>
    /// A page whose OnShownAsync completes only when the test calls SetResult.
    /// </summary>
    sealed class SlowPage : ViewModelBase
    {
        public readonly TaskCompletionSource Loaded = new();
        public override Task OnShownAsync() => Loaded.Task;
    }

    [AvaloniaFact]
    public async Task Sidebar_OpensAnotherScreen_WhileAPageStillLoads()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        var slow = new SlowPage();
        main.NavItems.Add(new NavItem("slow", "Slow", "M0,0L1,1", slow));

        // Not awaited: a second navigation has to run while this one is still pending.
        var loading = main.NavigateCommand.ExecuteAsync("slow");
        Assert.Same(slow, main.CurrentPage);
        // The command must stay executable while the slow load is pending.
        Assert.True(main.NavigateCommand.CanExecute("updates"));
        await main.NavigateCommand.ExecuteAsync("updates");
        Assert.Same(main.Updates, main.CurrentPage);
        Assert.False(loading.IsCompleted);

        slow.Loaded.SetResult();
        await loading;
        // Finishing the slow load afterwards must not switch back to that page.
        Assert.Same(main.Updates, main.CurrentPage);
    }

    [AvaloniaFact]
    public void ClosingTheWindow_FollowsKeepRunningInTheBackground()
    {
        using var env = new ScreenEnv(s => s.RealtimeEnabled = true);
        using var main = new MainWindowViewModel();
        var window = new MainWindow { DataContext = main };
        window.Show();
        // With real-time enabled in the seeded settings, a host exists once the window is shown.
        var host = main.Services.Host;
        Assert.NotNull(host);

        Assert.True(main.Services.Settings.KeepRunningInMenuBar);
        // With KeepRunningInMenuBar on, closing only hides the window, and the same host keeps
        // hosting.
        window.Close();
        Assert.False(window.IsVisible);
        Assert.Same(host, main.Services.Host);
        Assert.True(host.IsHosting);

        main.Services.Settings.KeepRunningInMenuBar = false;
        window.Show();
        // With the setting off, closing stops the host and clears it.
        window.Close();
        Assert.Null(main.Services.Host);
        Assert.False(host.IsHosting);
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

        // The policy and shield files go into the environment's folder, and the shield's pid is
        // this test process's own; the next poll must pick both up.
        File.WriteAllText(env.Dir.File("no-policy.json"), """{"settings":{"realtimeEnabled":true}}""");
        File.WriteAllText(env.Dir.File("no-shield.json"), $$"""{"running":true,"mode":"fanotify-block","pid":{{Environment.ProcessId}},"scanned":7,"detections":0}""");
        main.PollStatus();
        // The policy sets realtimeEnabled, so that setting is locked while one it does not mention
        // stays free.
        Assert.True(main.IsLocked("RealtimeEnabled"));
        Assert.False(main.IsLocked("ThreatCloudEnabled"));
        Assert.Equal(7, main.Shield?.Scanned);
    }
}
