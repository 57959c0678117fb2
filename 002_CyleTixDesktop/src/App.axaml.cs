using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace CyleTix.Desktop;

public partial class App : Application
{
    /// <summary>Set by Program before start; builds the main window of a desktop run.</summary>
    public static Func<Window>? CreateMainWindow { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && CreateMainWindow != null)
            desktop.MainWindow = CreateMainWindow();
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
