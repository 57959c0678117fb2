using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace CyleTix.Desktop.Views
{
    public partial class PerformanceView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_4
        {
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                // Returns the root of one row; every binding below resolves against the row's data
                // context, so the same template serves each entry.
                var row = new Border();
                row.Classes.Add("row");

                // The switch and the value take only the width they need, and the title,
                // description and warning get whatever remains.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                row.Child = grid;

                var toggle = new CheckBox();
                grid.Children.Add(toggle);
                toggle.Bind(ToggleButton.IsCheckedProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.atw()));
                toggle.VerticalAlignment = VerticalAlignment.Center;
                toggle.Margin = new Thickness(0, 0, 8, 0);
                // This uses the same accessor as the title, so the switch is announced by the
                // row's title.
                toggle.Bind(AutomationProperties.NameProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.aty()));

                var details = new StackPanel();
                grid.Children.Add(details);
                Grid.SetColumn(details, 1);
                details.Spacing = 2;
                details.VerticalAlignment = VerticalAlignment.Center;

                var title = new TextBlock();
                details.Children.Add(title);
                title.Classes.Add("body");
                title.Bind(TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.aty()));

                var description = new TextBlock();
                details.Children.Add(description);
                description.Classes.Add("muted");
                description.Bind(TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.aua()));

                var warning = new TextBlock();
                details.Children.Add(warning);
                warning.Classes.Add("muted");
                // A dynamic resource follows theme changes at runtime.
                warning.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AmberText"));
                warning.Bind(TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.auc()));
                // Visibility has its own binding, separate from the text, and a hidden warning
                // takes no space in the stack.
                warning.Bind(Visual.IsVisibleProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.aue()));

                var value = new TextBlock();
                grid.Children.Add(value);
                Grid.SetColumn(value, 2);
                value.Classes.Add("body");
                value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                value.Bind(TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.auh()));
                value.VerticalAlignment = VerticalAlignment.Center;
                value.Margin = new Thickness(16, 0, 0, 0);

                return row;
            }

            /// <summary>
            /// Each binding reads one property and refreshes when that object raises
            /// PropertyChanged.
            /// </summary>
            private static CompiledBindingExtension CreateBinding(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
        }
    }
}
