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
            // Builds the layout in code (BuildContent); the page has no XAML file.
            InitializeComponent();
        }

        /// <summary>
        /// The localized texts need no services, so an empty container is passed.
        /// </summary>
        private void InitializeComponent() => BuildContent(new System.ComponentModel.Design.ServiceContainer(), this);
    }
}
