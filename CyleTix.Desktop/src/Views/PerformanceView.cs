using Avalonia.Controls;

namespace CyleTix.Desktop.Views
{
    public partial class PerformanceView : UserControl
    {
        public PerformanceView()
        {
            // Builds the page in code (PerformanceView.Layout.cs); the fields it sets stay unset until this runs.
            InitializeComponent();
        }
    }
}
