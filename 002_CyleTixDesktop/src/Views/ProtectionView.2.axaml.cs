using Avalonia.Controls;

namespace CyleTix.Desktop.Views;

public partial class ProtectionView : UserControl
{
    public ProtectionView()
    {
        // Loads ProtectionView.axaml; without this call the page renders empty.
        InitializeComponent();
    }
}
