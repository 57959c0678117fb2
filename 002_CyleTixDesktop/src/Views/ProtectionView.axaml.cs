using Avalonia.Controls;

namespace CyleTix.Desktop.Views
{
    public partial class ProtectionView : UserControl
    {
        public ProtectionView()
        {
            // Loads the AXAML layout; named controls stay unset until this runs.
            InitializeComponent();
        }
    }
}
