/*
 * Hands the quarantine view model a file-picker callback, with a localized prompt, so it can ask
 * the user for a file.
 */
using Avalonia.Controls;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class QuarantineView : UserControl
{
    public QuarantineView()
    {
        InitializeComponent();
        // Runs on each DataContext change, so any newly assigned QuarantineViewModel receives the
        // callback.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is QuarantineViewModel vm)
            {
                vm.PickFile = () => Pickers.PickFileAsync(this, Desktop.Localization.L.T("mac.vault.pick", "Choose a file to move to the Vault"));
            }
        };
    }
}
