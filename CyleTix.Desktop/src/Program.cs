using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.Services;
using CyleTix.Desktop.ViewModels;
using CyleTix.Desktop.Views;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop;

public static class Program
{
    /// <summary>No arguments: the main window. --agent: headless protection. --smoke DIR: the main
    /// window driven by SmokeRunner, exiting with its code.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--agent") return AgentRunner.Run(args);
        var smokeDir = args.Length > 1 && args[0] == "--smoke" ? args[1] : null;

        // The language applies before any page view model builds its texts.
        var settings = AppSettings.Load();
        L.SetLanguage(settings.Language);
        App.CreateMainWindow = () =>
        {
            App.ApplyTheme(settings.Theme);
            var vm = new MainWindowViewModel();
            var window = new MainWindow { DataContext = vm };
            if (smokeDir is not null)
                window.Opened += async (_, _) =>
                {
                    var code = await new SmokeRunner(window, vm, smokeDir).RunAsync();
                    (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(code);
                };
            return window;
        };
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
