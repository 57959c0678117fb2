#pragma warning disable 1591

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using CyleTix.Desktop.ViewModels;



namespace CyleTix.Desktop.Views
{
    public partial class WebView : Avalonia.Controls.UserControl
    {
        private static Control BuildFilterCheckBox()
        {
            var current = new CheckBox();
            current.Bind(Avalonia.Controls.ContentControl.ContentProperty, new Binding(nameof(WebViewModel.CategoryRow.Title)));
            current.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(WebViewModel.CategoryRow.IsBlocked)));
            current.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("!" + nameof(WebViewModel.CategoryRow.Locked)));
            current.@Margin = new Avalonia.Thickness(8, 0, 8, 0);
            current.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("DataContext." + nameof(WebViewModel.CategoriesChangedCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            return current;
        }
    }
}
