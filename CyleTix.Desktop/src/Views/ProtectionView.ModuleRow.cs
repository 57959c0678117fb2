/*
 * Builds the visual for one protection module entry in code: a coloured state pill on the left,
 * and the title, description and detail text stacked on the right. Each call returns a new control
 * tree with no shared state, and all shown text and the pill colour come from bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class ProtectionView : UserControl
{
    /// <summary>
    /// Bindings name no source, so they resolve against the DataContext the row inherits, which is
    /// the bound item, a ModuleRow.
    /// </summary>
    private static Control BuildModuleRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        // The Auto column sizes to the pill, which is at least 70 wide. The star column gives all
        // remaining width to the text stack.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        row.Child = grid;

        // Top alignment keeps the pill level with the title when the text stack grows taller than
        // the pill.
        var pill = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 14, 0),
            MinWidth = 70
        };
        pill.Classes.Add("pill");
        pill.Classes.Add("solid");
        pill.Bind(Border.BackgroundProperty, new Binding("StateBrush"));
        grid.Children.Add(pill);

        var pillText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        pillText.Bind(TextBlock.TextProperty, new Binding("State"));
        pill.Child = pillText;

        var details = new StackPanel { Spacing = 2 };
        // Without this the stack would stay in column 0 and overlap the pill.
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock();
        title.Classes.Add("body");
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var description = new TextBlock();
        description.Classes.Add("muted");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        details.Children.Add(description);

        // Detail stays on one line and ends in an ellipsis when it is wider than the column, so a
        // long value never makes the row taller.
        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        detail.Classes.Add("muted");
        detail.Classes.Add("mono");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        details.Children.Add(detail);

        return row;
    }
}
