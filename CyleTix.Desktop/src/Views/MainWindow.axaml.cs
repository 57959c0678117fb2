using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs on Opened so ActualTransparencyLevel holds the level the platform granted; it is
        // read only once, so later changes are not reapplied.
        Opened += (_, _) => ApplyVibrancy();
        // With "Keep running in the background" on, the user's close only hides the window: protection
        // and a running scan go on. Quitting (from the tray) closes it for real.
        Closing += (_, e) =>
        {
            if (e.CloseReason != WindowCloseReason.WindowClosing
                || (DataContext as MainWindowViewModel)?.Services.Settings.KeepRunningInMenuBar != true) return;
            e.Cancel = true;
            Hide();
        };
        // Protection held inside the app stops with the window.
        Closed += (_, _) => (DataContext as MainWindowViewModel)?.Dispose();
    }

    private void ApplyVibrancy()
    {
        // On Windows 11 / macOS with an "acrylic" or "mica" transparency level, the native
        // surface already blurs what's behind us, so a fully transparent window base gives the
        // whole app a frosted-glass feel. We push that only when the platform actually supports
        // it, otherwise we keep the solid page-background fallback (XAML default).
        WindowTransparencyLevel level = ActualTransparencyLevel;
        if (level == WindowTransparencyLevel.AcrylicBlur
            || level == WindowTransparencyLevel.Blur
            || level == WindowTransparencyLevel.Mica)
        {
            Background = Brushes.Transparent;
            // Slightly tint the sidebar so it still reads as a distinct navy region even over a
            // light desktop behind the window.
            Sidebar.Background = new SolidColorBrush(Color.Parse("#042C53"), 0.94);
            // The content canvas gets a translucent wash of the app background so the frosted
            // surface reads as cohesive with the rest of the app.
            if (this.FindResource(ActualThemeVariant, "AppBackground") is ISolidColorBrush appBg)
                ContentBackdrop.Background = new SolidColorBrush(appBg.Color, 0.90);
        }
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts the move; with the client area extended into the title bar,
        // this logo header serves as the drag handle.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
