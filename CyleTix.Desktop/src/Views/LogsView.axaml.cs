/*
 * Whenever its data context becomes a LogsViewModel, hands that model a save-file callback that
 * opens a picker owned by this control.
 */
using Avalonia.Controls;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
        // Runs on each context change, so a replacement view model also gets the callback.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LogsViewModel vm)
                vm.SaveFile = name => Pickers.SaveFileAsync(this, "Export activity log", name);
        };
    }
}
