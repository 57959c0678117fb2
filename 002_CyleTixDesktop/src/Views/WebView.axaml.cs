using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CyleTix.Desktop.Views
{
    public partial class WebView : UserControl
    {
        public WebView()
        {
            // Builds the layout from the XAML file; named controls stay null until then.
            InitializeComponent();
        }
    }
}
