using Avalonia.Controls;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Add with an empty text box opens a folder picker; every view model assigned later gets it too.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SettingsViewModel vm)
                vm.PickFolder = () => Pickers.PickFolderAsync(this, L.T("set.pick_folder", "Choose a folder"));
        };
    }
}
