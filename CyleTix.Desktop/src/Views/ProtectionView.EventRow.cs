/*
 * Builds the visual tree for one detection event as a four-column grid: a colored dot, a
 * timestamp, the threat name stacked over its path, and a status badge. The method assigns no data
 * itself; every shown value comes from a binding, so the content appears once the row has a
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace CyleTix.Desktop.Views;

public partial class ProtectionView : UserControl
{
    /// <summary>
    /// Bindings resolve against the inherited DataContext, a DetectionRow: Brush, When, Threat,
    /// Path and Action.
    /// </summary>
    private static Control BuildEventRow()
    {
        // Columns 0 and 3 size to their content and column 1 is fixed at 170 for the time, so the
        // star column 2 gets whatever width remains.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,170,*,Auto"),
            Margin = new Thickness(14, 4, 14, 4)
        };

        // The dot never calls Grid.SetColumn, so it stays in the default column 0.
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        dot.Bind(Shape.FillProperty, new Binding("Brush"));
        row.Children.Add(dot);

        var time = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(time, 1);
        time.Classes.Add("muted");
        time.Bind(TextBlock.TextProperty, new Binding("When"));
        row.Children.Add(time);

        var texts = new StackPanel
        {
            Spacing = 1
        };
        Grid.SetColumn(texts, 2);

        var title = new TextBlock();
        title.Classes.Add("body");
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Threat"));
        texts.Children.Add(title);

        // NoWrap together with CharacterEllipsis keeps a long path on one line, cut off with an
        // ellipsis rather than making the row taller.
        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        detail.Classes.Add("muted");
        detail.Classes.Add("mono");
        detail.Bind(TextBlock.TextProperty, new Binding("Path"));
        texts.Children.Add(detail);

        row.Children.Add(texts);

        var badge = new Border
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 3);
        badge.Classes.Add("pill");
        badge.Classes.Add("soft");

        // A Border has no text of its own, so the bound Action text sits in a child TextBlock.
        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("Action"));
        badge.Child = status;

        row.Children.Add(badge);

        return row;
    }
}
