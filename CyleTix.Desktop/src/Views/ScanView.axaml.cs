/*
 * Gives any ScanViewModel set as this view's data context a folder-picker delegate that opens a
 * dialog owned by this control.
 */
using Avalonia.Controls;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class ScanView : UserControl
{
    public ScanView()
    {
        InitializeComponent();
        // This runs on every data-context change, so a replacement view model also gets the
        // picker.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ScanViewModel vm)
            {
                vm.PickFolder = () => Pickers.PickFolderAsync(this, "Choose a folder to scan");
            }
        };
    }
}
