using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views
{
    public partial class WebView : UserControl
    {
        private static Control BuildFilterCheckBox()
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding(nameof(WebViewModel.CategoryRow.Title)));
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(WebViewModel.CategoryRow.IsBlocked)));
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("!" + nameof(WebViewModel.CategoryRow.Locked)));
            checkBox.Margin = new Thickness(8, 0, 8, 0);
            checkBox.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(WebViewModel.CategoriesChangedCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            return checkBox;
        }
    }
}
