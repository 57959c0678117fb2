using Avalonia.Controls;

namespace CyleTix.Desktop.Views
{
    public partial class PerformanceView : UserControl
    {
        public PerformanceView()
        {
            // Loads the markup layout; named controls stay unset until this runs.
            InitializeComponent();
        }
    }
}
