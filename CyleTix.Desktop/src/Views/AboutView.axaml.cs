/*
 * Code-behind for an about panel whose four click handlers each pass a support, website, purchase
 * or management link from AppInfo, along with this control, to Pickers.OpenUrlAsync.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.Services;

namespace CyleTix.Desktop.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView() => InitializeComponent();
        /// <summary>
        /// The mailto subject is written percent-encoded, with %20 as each space around the
        /// platform name.
        /// </summary>
        private void OnEmail(object? s, RoutedEventArgs e)        => Pickers.OpenUrlAsync(this, "mailto:" + AppInfo.SupportEmail + "?subject=CyleTix%20" + AppInfo.PlatformName + "%20support");
        private void OnWebsite(object? s, RoutedEventArgs e)      => Pickers.OpenUrlAsync(this, AppInfo.Website);
        private void OnBuy(object? s, RoutedEventArgs e)          => Pickers.OpenUrlAsync(this, AppInfo.BuyUrl);
        private void OnManage(object? s, RoutedEventArgs e)       => Pickers.OpenUrlAsync(this, AppInfo.ManageUrl);
    }
}
