/*
 * Builds the web protection page as an Avalonia control tree in code and installs it as the view's
 * Content inside a scroll viewer. Local helper functions create the repeated pieces (localized and
 * bound text, headings, icon chips, status pills, cards and the two address list cards), and the
 * main body stacks them in a fixed order. Nearly every live value comes from bindings on property
 * paths such as Enabled, IsBusy or Blocked, resolved against whatever DataContext the view
 * carries, so the tree is built once and then updated only through those bindings. Os.IsLinux and
 * Os.NotLinux are read once during the build to choose between the Linux security section and the
 * plain firewall card.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

/// <summary>Code-behind for <see cref="WebView"/>.</summary>
public partial class WebView : UserControl
{
    /// <summary>
    /// Builds the whole page in code and replaces the view's Content. The services provider is
    /// passed to every localized value.
    /// </summary>
    private static void BuildContent(IServiceProvider services, WebView view)
    {
        // Resolves a localization key through the provider and applies the result to the target
        // property. A result that is an IBinding is bound, so the text keeps following later
        // updates; any other result is written once as a fixed value.
        void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            object value = new T(key).ProvideValue(services);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        // Looks the key up on the view first and falls back to the running application's
        // resources; yields null when neither has it or there is no current application.
        object? Resource(string key) =>
            view.TryFindResource(key, out var value) || (Application.Current?.TryFindResource(key, out value) ?? false)
                ? value
                : null;

        // Creates a text block with one style class whose text comes from a localization key, not
        // from the data context.
        TextBlock LocalizedText(string cssClass, string key)
        {
            var text = new TextBlock();
            text.Classes.Add(cssClass);
            Localize(text, TextBlock.TextProperty, key);
            return text;
        }

        // Creates a styled text block whose text is bound to a property path on the inherited data
        // context.
        TextBlock BoundText(string cssClass, string path)
        {
            var text = new TextBlock();
            text.Classes.Add(cssClass);
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        // A title in the h3 style over a muted subtitle, both localized and 2 px apart.
        StackPanel Heading(string titleKey, string subtitleKey) => new StackPanel
        {
            Spacing = 2,
            Children = { LocalizedText("h3", titleKey), LocalizedText("muted", subtitleKey) }
        };

        // Places itself in grid column 1, so callers need a grid whose column 0 holds a chip and
        // whose column 1 is the stretching one. The status line is a bound path, not a
        // localization key.
        StackPanel TitleAndStatus(string titleKey, string statusPath)
        {
            var panel = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { LocalizedText("h3", titleKey), BoundText("muted", statusPath) }
            };
            Grid.SetColumn(panel, 1);
            return panel;
        }

        // The icon geometry comes from Resource; a missing key or a non-Geometry resource gives
        // null Data, so the chip shows an empty icon. The 14 px right margin separates it from the
        // title in column 1.
        Border Chip(string iconKey)
        {
            var chip = new Border
            {
                Margin = new Thickness(0, 0, 14, 0),
                Child = new PathIcon { Data = Resource(iconKey) as Geometry }
            };
            chip.Classes.Add("chip");
            return chip;
        }

        // A solid pill in the given grid column whose label and background both come from bound
        // paths, so the status text and its colour change with the data context.
        Border Pill(int column, string brushPath, string badgePath, Thickness margin)
        {
            var badge = new TextBlock();
            badge.Bind(TextBlock.TextProperty, new Binding(badgePath));

            var pill = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin,
                Child = badge
            };
            Grid.SetColumn(pill, column);
            pill.Classes.Add("pill");
            pill.Classes.Add("solid");
            pill.Bind(Border.BackgroundProperty, new Binding(brushPath));
            return pill;
        }

        // Wraps any control in a Border with the card class; callers set the card's grid column
        // themselves when needed.
        Border Card(Control child)
        {
            var card = new Border { Child = child };
            card.Classes.Add("card");
            return card;
        }

        // Always lands in grid column 2 with a 16 px left gap, and runs OpenFirewallCommand from
        // the data context. It is used twice, once in the Linux section and once in the firewall
        // card.
        Button OpenFirewallButton()
        {
            var button = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            Grid.SetColumn(button, 2);
            button.Classes.Add("secondary");
            Localize(button, ContentControl.ContentProperty, "mac.open_firewall_settings");
            button.Bind(Button.CommandProperty, new Binding("OpenFirewallCommand"));
            return button;
        }

        // Builds one address list card from path names, so the same code serves both the block
        // list and the allow list. The item, selection, new-entry and command paths must all exist
        // on the data context.
        Border AddressListCard(int column, string titleKey, string subtitleKey, string itemsPath,
            string selectedPath, string newPath, string addCommandPath, string removeCommandPath)
        {
            var empty = LocalizedText("muted", "mac.no_addresses_yet");
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;
            // Binding to the collection's Count means the hint is shown only while the list has
            // zero entries and hides as soon as one is added.
            empty.Bind(Visual.IsVisibleProperty, new Binding(itemsPath + ".Count") { Converter = Converters.IsZero });

            var list = new ListBox { Margin = new Thickness(4) };
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));

            // The hint and the list share one grid cell, so the hint sits in the same area as the
            // list. Height is kept between 140 and 220 px, and clipping keeps a long list from
            // drawing past the inset.
            var inset = new Border
            {
                Padding = new Thickness(0),
                MinHeight = 140,
                MaxHeight = 220,
                ClipToBounds = true,
                Child = new Grid { Children = { empty, list } }
            };
            inset.Classes.Add("inset");

            var input = new TextBox();
            input.Bind(TextBox.TextProperty, new Binding(newPath));
            Localize(input, TextBox.WatermarkProperty, "mac.example_com");

            var add = new Button();
            Grid.SetColumn(add, 2);
            add.Classes.Add("secondary");
            Localize(add, ContentControl.ContentProperty, "mac.add_2");
            add.Bind(Button.CommandProperty, new Binding(addCommandPath));

            var remove = new Button();
            // The row grid is "*,8,Auto,8,Auto": the input stretches in column 0, Add sits in
            // column 2 and Remove in column 4, with 8 px gaps in columns 1 and 3.
            Grid.SetColumn(remove, 4);
            remove.Classes.Add("secondary");
            Localize(remove, ContentControl.ContentProperty, "web.trusted.remove");
            remove.Bind(Button.CommandProperty, new Binding(removeCommandPath));
            // Remove is enabled only while something is selected in the list; a null selection
            // disables it.
            remove.Bind(InputElement.IsEnabledProperty, new Binding(selectedPath) { Converter = ObjectConverters.IsNotNull });

            var card = Card(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    Heading(titleKey, subtitleKey),
                    inset,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,Auto"),
                        Children = { input, add, remove }
                    }
                }
            });
            Grid.SetColumn(card, column);
            return card;
        }

        // Page header
        var header = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                LocalizedText("h1", "nav.webfirewall"),
                LocalizedText("subtitle", "mac.block_dangerous_and_unwanted_websites_for")
            }
        };

        // Web protection switch, pending changes and status
        var webChip = Chip("IconGlobe");
        // The chip carries the green class only while Enabled is true.
        webChip.BindClass("green", new Binding("Enabled"), null);

        var webToggle = new ToggleSwitch { Margin = new Thickness(16, 0, 0, 0) };
        Grid.SetColumn(webToggle, 2);
        webToggle.Classes.Add("plain");
        webToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled"));
        AutomationProperties.SetName(webToggle, "Web protection");
        // The "!" path negates WebLocked, so the switch is disabled while the setting is locked.
        // ShowOnDisabled below lets the locked tooltip still appear in that state.
        webToggle.Bind(InputElement.IsEnabledProperty, new Binding("!WebLocked"));
        Localize(webToggle, ToolTip.TipProperty, "linux.locked");
        ToolTip.SetShowOnDisabled(webToggle, true);

        var linuxNote = LocalizedText("muted", "linux.web.note");
        // Set once from the platform check during the build, not bound, so it does not change
        // while the page is alive.
        linuxNote.IsVisible = Os.IsLinux;

        var pendingText = LocalizedText("body", "mac.your_changes_are_not_applied_yet");
        pendingText.VerticalAlignment = VerticalAlignment.Center;

        var applyButton = new Button { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(applyButton, 1);
        applyButton.Classes.Add("primary");
        Localize(applyButton, ContentControl.ContentProperty, "mac.apply");
        applyButton.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        // Apply is disabled while IsBusy is true, and the progress bar below is shown for the same
        // flag.
        applyButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));

        var banner = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { pendingText, applyButton }
            }
        };
        banner.Classes.Add("banner");
        banner.Classes.Add("amber");
        // The amber banner with its Apply button appears only while HasUnapplied is true.
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasUnapplied"));

        var progress = new ProgressBar { IsIndeterminate = true };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        var message = BoundText("message", "Message");
        // The message line hides whenever Message is null or empty, so an empty message leaves no
        // blank row.
        message.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = StringConverters.IsNotNullOrEmpty });

        var webCard = Card(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new Grid
                {
                    // Chip in column 0, title and enforcement status stretching in column 1,
                    // switch in column 2.
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children = { webChip, TitleAndStatus("prot.mod.web", "EnforcementText"), webToggle }
                },
                linuxNote,
                banner,
                progress,
                message
            }
        });

        // Blocked categories
        var cardHead = new Border { Child = Heading("mac.blocked_categories", "mac.malware_and_phishing_sites_are_always") };
        // The card head holds the heading; the list below it is a separate child of the card.
        cardHead.Classes.Add("cardhead");

        // The template ignores both of its arguments and builds a fresh row for each CategoryRow
        // item; each row reads its values through the DataContext it inherits.
        var categories = new ItemsControl
        {
            Margin = new Thickness(12, 8, 12, 10),
            ItemTemplate = new FuncDataTemplate<WebViewModel.CategoryRow>((_, _) => BuildCategoryRow())
        };
        categories.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));

        // Built without Card so it can carry the tight class as well as card; it goes in column 0
        // of categoriesRow.
        var categoriesCard = new Border { Child = new StackPanel { Children = { cardHead, categories } } };
        Grid.SetColumn(categoriesCard, 0);
        categoriesCard.Classes.Add("card");
        categoriesCard.Classes.Add("tight");

        // Link or message check
        var checkInput = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 88,
            MaxHeight = 160,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // The box accepts Return and wraps, so multi-line text stays inside its 88 to 160 px
        // height.
        checkInput.Bind(TextBox.TextProperty, new Binding("CheckInput"));
        Localize(checkInput, TextBox.WatermarkProperty, "mac.https_example_com_or_the_text");

        var checkButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        checkButton.Classes.Add("primary");
        Localize(checkButton, ContentControl.ContentProperty, "mac.check");
        checkButton.Bind(Button.CommandProperty, new Binding("CheckCommand"));

        var resultDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 10, 0)
        };
        // The dot's 4 px top margin lines it up with the first line of the result text next to it.
        resultDot.Bind(Shape.FillProperty, new Binding("CheckBrush"));

        var resultText = BoundText("body", "CheckResult");
        // The verdict and its reasons wrap inside the card rather than running past its edge.
        resultText.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(resultText, 1);

        var result = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { resultDot, resultText }
            }
        };
        result.Classes.Add("inset");
        // The result box stays hidden until CheckResult is non-null and non-empty. The dot's
        // colour comes from CheckBrush.
        result.Bind(Visual.IsVisibleProperty, new Binding("CheckResult") { Converter = StringConverters.IsNotNullOrEmpty });

        var checkCard = Card(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Heading("mac.check_a_link_or_message", "mac.paste_a_web_address_sms_or"),
                checkInput,
                checkButton,
                result
            }
        });
        // Column 2 is the right half; column 1 of the "*,16,*" grid below is the 16 px gap.
        Grid.SetColumn(checkCard, 2);

        // Both star columns split the width left after the gap, so at 816 px each card is 400 px
        // wide.
        var categoriesRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            Children = { categoriesCard, checkCard }
        };

        // Block and allow lists
        var listsRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            Children =
            {
                AddressListCard(0, "mac.always_block", "mac.websites_you_never_want_opened_on",
                    "Blocked", "SelectedBlocked", "NewBlocked", "AddBlockedCommand", "RemoveBlockedCommand"),
                AddressListCard(2, "mac.always_allow", "mac.websites_that_are_never_blocked_even",
                    "Allowed", "SelectedAllowed", "NewAllowed", "AddAllowedCommand", "RemoveAllowedCommand")
            }
        };

        // Linux system security
        var linuxFirewallButton = OpenFirewallButton();
        // On Linux the button shows only when CanOpenFirewall is true. The button in
        // firewallCard has no such binding.
        linuxFirewallButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenFirewall"));

        // Its visibility is fixed at build time. Its first grid has four columns so the open
        // button (column 2) and the pill (column 3) can sit side by side; the other two rows use
        // three columns with the pill in column 2.
        var linuxSection = new StackPanel
        {
            Spacing = 10,
            IsVisible = Os.IsLinux,
            Children =
            {
                LocalizedText("caption", "linux.security"),
                Card(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    Children =
                    {
                        Chip("IconShield"),
                        TitleAndStatus("linux.firewall", "FirewallText"),
                        linuxFirewallButton,
                        Pill(3, "FirewallBrush", "FirewallState", new Thickness(12, 0, 0, 0))
                    }
                }),
                Card(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        Chip("IconLock"),
                        TitleAndStatus("linux.mac_modules", "MacModulesText"),
                        Pill(2, "MacModulesBrush", "MacModulesState", new Thickness(16, 0, 0, 0))
                    }
                }),
                Card(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        Chip("IconKey"),
                        TitleAndStatus("linux.secureboot", "SecureBootText"),
                        Pill(2, "SecureBootBrush", "SecureBootState", new Thickness(16, 0, 0, 0))
                    }
                })
            }
        };

        // System firewall on other platforms
        var firewallCard = Card(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                Chip("IconShield"),
                TitleAndStatus("mac.macos_firewall", "FirewallText"),
                OpenFirewallButton()
            }
        });
        // Shown when Os.NotLinux. The Linux section above uses Os.IsLinux, and both cards read
        // FirewallText.
        firewallCard.IsVisible = Os.NotLinux;

        // Sections appear top to bottom in this order; linuxSection and firewallCard are opposite
        // platform branches, so at most one of them is visible.
        var page = new StackPanel
        {
            Children = { header, webCard, categoriesRow, listsRow, linuxSection, firewallCard }
        };
        page.Classes.Add("page");

        // The page and its scroll viewer both get the page class; the scroll viewer lets the page
        // grow taller than the window.
        var scroller = new ScrollViewer { Content = page };
        scroller.Classes.Add("page");

        // Replacing Content drops whatever tree the view held before, so calling this again
        // rebuilds the whole page.
        view.Content = scroller;
    }

    /// <summary>
    /// One row of the category list: the category's check box (BuildFilterCheckBox), bound to the
    /// CategoryRow the row inherits as DataContext.
    /// </summary>
    private static Control BuildCategoryRow()
    {
        // Pads each category row by 3 px above and below, so two neighbouring check boxes end up 6
        // px apart.
        return new Border
        {
            Padding = new Thickness(0, 3),
            Child = BuildFilterCheckBox()
        };
    }
}
