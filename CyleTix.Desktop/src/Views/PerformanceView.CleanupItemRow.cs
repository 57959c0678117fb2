/*
 * Builds in code the row template for cleanup items: a bordered grid with a title and description
 * stacked on the left, a size text in the middle, and two buttons sharing the right cell. The
 * Confirming value decides which button shows. Both buttons fire the same command, found on the
 * enclosing UserControl's DataContext, and pass the row's item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Input;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class PerformanceView : UserControl
{
    /// <summary>
    /// The factory ignores both the item and the name-scope arguments, so every value in the row
    /// comes from bindings against the DataContext the row inherits.
    /// </summary>
    public static IDataTemplate CleanupItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildCleanupItemRow());

    private static Control BuildCleanupItemRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        // The star column takes the leftover width for the labels, and the size and button columns
        // shrink to their content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Child = grid;

        var labels = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(labels);

        var title = new TextBlock();
        title.Classes.Add("body");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        labels.Children.Add(title);

        var description = new TextBlock();
        description.Classes.Add("muted");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        labels.Children.Add(description);

        var size = new TextBlock();
        Grid.SetColumn(size, 1);
        size.Classes.Add("body");
        // Binding through a resource observable keeps the foreground in step if the TextSecondary
        // resource changes.
        size.Bind(TextBlock.ForegroundProperty, size.GetResourceObservable("TextSecondary"));
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(16, 0, 12, 0);
        grid.Children.Add(size);

        var actions = new Panel();
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var action = new Button();
        action.Classes.Add("secondary");
        action.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        // Only the first button is gated by CanClean; the confirm button has no IsEnabled binding.
        action.Bind(InputElement.IsEnabledProperty, new Binding("CanClean"));
        // Confirming swaps the two buttons; sharing one Panel cell, only one shows at a time.
        action.Bind(Visual.IsVisibleProperty, new Binding("!Confirming"));
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Bind(Button.CommandProperty, CreateCleanCommandBinding());
        // An empty binding passes the row's own item, so the command receives the item from either
        // button.
        action.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(action);

        var confirm = new Button();
        confirm.Classes.Add("danger");
        // ProvideValue is called with a null service provider, and the result may be a binding or
        // a plain value, so both cases are handled.
        var confirmContent = new T("mac.confirm_clean").ProvideValue(null!);
        if (confirmContent is IBinding confirmBinding)
            confirm.Bind(ContentControl.ContentProperty, confirmBinding);
        else
            confirm.Content = confirmContent;
        confirm.Bind(Visual.IsVisibleProperty, new Binding("Confirming"));
        confirm.VerticalAlignment = VerticalAlignment.Center;
        // A fresh binding is made for each button, not one shared instance.
        confirm.Bind(Button.CommandProperty, CreateCleanCommandBinding());
        confirm.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(confirm);

        return row;
    }

    /// <summary>
    /// Resolves against the nearest UserControl ancestor's DataContext, because each row's own
    /// DataContext is the item, not the view model that holds CleanSystemCommand.
    /// </summary>
    private static Binding CreateCleanCommandBinding() =>
        new Binding("DataContext.CleanSystemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
