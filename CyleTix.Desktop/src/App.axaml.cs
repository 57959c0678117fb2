using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop;

public partial class App : Application
{
    /// <summary>Set by Program before start; builds the main window of a desktop run.</summary>
    public static Func<Window>? CreateMainWindow { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && CreateMainWindow != null)
        {
            var window = desktop.MainWindow = CreateMainWindow();
            // The tray icon shows the menu-bar status; Open brings the window back, Quit stops
            // protection (the window's Closed) and exits.
            var open = new NativeMenuItem(L.T("tray.open", "Open CyleTix"));
            open.Click += (_, _) => { window.Show(); window.Activate(); };
            var quit = new NativeMenuItem(L.T("tray.quit", "Quit"));
            quit.Click += (_, _) => desktop.Shutdown();
            TrayIcon.SetIcons(this, new TrayIcons
            {
                new TrayIcon
                {
                    Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CyleTix.Desktop/Assets/cyletix.ico"))),
                    Menu = new NativeMenu { Items = { open, quit } },
                    [!TrayIcon.ToolTipTextProperty] = new Binding(nameof(MainWindowViewModel.MenuBarStatus)) { Source = window.DataContext },
                }
            });
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>"Light" and "Dark" pick that theme; anything else ("System") follows the desktop.</summary>
    public static void ApplyTheme(string theme)
    {
        if (Current == null) return;
        Current.RequestedThemeVariant = theme switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
