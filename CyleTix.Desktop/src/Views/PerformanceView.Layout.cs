/*
 * Builds the performance page entirely in code: a scroll viewer holding a vertical stack of a
 * header, a state area, and cards for disk use, junk cleanup, updates, system cleanup, startup
 * items and folder storage. Nothing is stored on the controls themselves; each control gets its
 * text, values, commands and visibility through binding paths resolved against the inherited
 * DataContext, and list cards build one row per item through templates. The only view state kept
 * is the four state controls created by BuildStates, which are held in fields. Small static
 * helpers build the repeated pieces (cards, heads, feet, chips, busy bars, localized text and
 * buttons), so the cards share one look.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Desktop.Views;

public partial class PerformanceView : UserControl
{
    /// <summary>
    /// The order of the Children.Add calls is the top-to-bottom order of the page. BuildStates also
    /// assigns the four state fields, so those fields stay null until this method has run.
    /// </summary>
    private void InitializeComponent()
    {
        var scroll = new ScrollViewer();
        scroll.Classes.Add("page");

        var page = new StackPanel();
        page.Classes.Add("page");
        scroll.Content = page;

        page.Children.Add(BuildHeader());
        page.Children.Add(BuildStates());
        page.Children.Add(BuildDiskCard());
        page.Children.Add(BuildJunkCard());
        page.Children.Add(BuildUpdatesCard());
        page.Children.Add(BuildSystemCleanupCard());
        page.Children.Add(BuildStartupCard());
        page.Children.Add(BuildStorageCard());

        Content = scroll;
    }

    /// <summary>
    /// Declared with null! and assigned only inside BuildStates, so any code reading these before
    /// InitializeComponent sees null.
    /// </summary>
    private Border StatusRow = null!;
    private Border EmptyState = null!;
    private Border BusyOverlay = null!;
    private IllustratedState IllustratedState = null!;

    /// <summary>
    /// The running-job row, then one spot where the empty-state card and the busy card share a
    /// cell under the illustration that Refresh sets.
    /// </summary>
    private Control BuildStates()
    {
        // A thin indeterminate bar in a border. No binding is attached here, so showing or hiding
        // it can only go through the StatusRow field.
        StatusRow = new Border { Child = new ProgressBar { IsIndeterminate = true } };
        StatusRow.Child.Classes.Add("thin");

        // The empty-state card wraps an empty Panel with normal card padding and has no content or
        // bindings of its own here.
        EmptyState = Card(new Panel(), tight: false);

        // Bottom alignment keeps the thin bar at the lower edge of the tight busy card.
        var busyBar = new ProgressBar { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Bottom };
        busyBar.Classes.Add("thin");
        BusyOverlay = Card(busyBar, tight: true);

        IllustratedState = new IllustratedState { Margin = new Thickness(20) };

        var states = new StackPanel { Spacing = 8 };
        states.Children.Add(StatusRow);
        // A Panel lays all its children in the same space, and later children draw over earlier
        // ones. The illustration is therefore drawn above the busy card, which is drawn above the
        // empty-state card.
        var cell = new Panel();
        cell.Children.Add(EmptyState);
        cell.Children.Add(BusyOverlay);
        cell.Children.Add(IllustratedState);
        states.Children.Add(cell);
        return states;
    }

    /// <summary>
    /// Static, like every card builder below, because it uses only bindings and localized keys and
    /// touches no instance state.
    /// </summary>
    private static Control BuildHeader()
    {
        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(LocalizedText("nav.performance", "h1"));
        header.Children.Add(LocalizedText("mac.free_up_space_trim_what_starts", "subtitle"));
        return header;
    }

    private static Control BuildDiskCard()
    {
        // Icon chip in the first Auto column, text in the stretching middle column, and the
        // percentage label in the last Auto column. The chip has no column set, so it lands in
        // column 0.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(Chip("IconHardDisk"));

        var info = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 1);
        info.Children.Add(LocalizedText("mac.startup_disk", "h3"));

        // Maximum is 1, so DiskUsedFraction is read as a 0 to 1 fraction: a value of 0.42 fills 42
        // percent of the bar.
        var usage = new ProgressBar
        {
            Maximum = 1,
            MinHeight = 8,
            CornerRadius = new CornerRadius(4)
        };
        usage.Bind(ProgressBar.ValueProperty, new Binding("DiskUsedFraction"));
        info.Children.Add(usage);

        info.Children.Add(BoundText("DiskText", "muted"));

        var note = BoundText("VolumesText", "muted");
        // The note is collapsed when VolumesText is null or empty, so an empty line adds no spacing.
        note.Bind(Visual.IsVisibleProperty, new Binding("VolumesText") { Converter = StringConverters.IsNotNullOrEmpty });
        info.Children.Add(note);
        grid.Children.Add(info);

        var percent = new TextBlock
        {
            Margin = new Thickness(20, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(percent, 2);
        percent.Classes.Add("h2");
        // The same DiskUsedFraction drives both the bar and this label, through
        // Converters.FractionToPercent, so the two always show one value.
        percent.Bind(TextBlock.TextProperty, new Binding("DiskUsedFraction") { Converter = Converters.FractionToPercent });
        grid.Children.Add(percent);

        return Card(grid, tight: false);
    }

    private static Control BuildJunkCard()
    {
        // Card body order: head with actions, busy bar, one row per junk item, then the message
        // foot.
        var body = new StackPanel();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(SmallChip("IconBroom"));

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        titles.Children.Add(LocalizedText("perf.tab.cleanup", "h2"));
        titles.Children.Add(BoundText("JunkTotal", "muted"));
        grid.Children.Add(titles);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);

        var analyze = LocalizedButton("ai.analyze", "secondary", "AnalyzeCommand");
        // Analyze is disabled while IsBusy is true. The leading ! negates the bound value.
        analyze.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actions.Children.Add(analyze);

        // Clean and confirm both run CleanCommand. Only one of them is visible at a time,
        // depending on ConfirmClean.
        var clean = LocalizedButton("scan.result.clean", "primary", "CleanCommand");
        clean.Bind(Visual.IsVisibleProperty, new Binding("!ConfirmClean"));
        // Clean is gated on CanClean alone, while confirm is gated on IsBusy.
        clean.Bind(InputElement.IsEnabledProperty, new Binding("CanClean"));
        actions.Children.Add(clean);

        var confirm = LocalizedButton("mac.confirm_clean", "danger", "CleanCommand");
        confirm.Bind(Visual.IsVisibleProperty, new Binding("ConfirmClean"));
        confirm.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        actions.Children.Add(confirm);
        grid.Children.Add(actions);

        body.Children.Add(CardHead(grid));
        // The 20-unit side margins line the busy bar up with the head content instead of running
        // edge to edge.
        body.Children.Add(BusyBar("IsBusy", new Thickness(20, 8, 20, 0)));
        // Binds to the view model's Junk collection; each item must be a JunkRow, or the template
        // does not match it.
        body.Children.Add(RowList<JunkRow>("Junk", BuildJunkRowItem));
        body.Children.Add(CardFoot("JunkMessage"));

        // Cards whose body is a list with its own head are built tight; the disk and updates cards
        // pass false.
        return Card(body, tight: true);
    }

    private static Control BuildUpdatesCard()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(Chip("IconUpdate"));

        var info = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 1);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var title = LocalizedText("linux.updates.title", "h3");
        title.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(title);

        var badge = new Border();
        badge.Classes.Add("pill");
        badge.Classes.Add("solid");
        // Only the badge colour comes from UpdatesBrush; its text and its visibility both come
        // from UpdatesState.
        badge.Bind(Border.BackgroundProperty, new Binding("UpdatesBrush"));
        // The badge is hidden while UpdatesState is null or empty, so an empty pill never shows.
        badge.Bind(Visual.IsVisibleProperty, new Binding("UpdatesState") { Converter = StringConverters.IsNotNullOrEmpty });
        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("UpdatesState"));
        badge.Child = badgeText;
        titleRow.Children.Add(badge);
        info.Children.Add(titleRow);

        info.Children.Add(BoundText("UpdatesText", "muted"));
        // Passing null leaves the bar's margin at its default, unlike the list cards, which pass
        // 20-unit side margins.
        info.Children.Add(BusyBar("UpdatesBusy", null));
        grid.Children.Add(info);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(actions, 2);

        var check = LocalizedButton("linux.updates.check", "secondary", "CheckUpdatesCommand");
        // Check stays disabled while UpdatesBusy is true, the same flag that shows the busy bar
        // above.
        check.Bind(InputElement.IsEnabledProperty, new Binding("!UpdatesBusy"));
        actions.Children.Add(check);

        // The label comes from UpdaterName instead of a localization key. The button has
        // only a visibility binding and no enabled binding.
        var install = new Button();
        install.Classes.Add("primary");
        install.Bind(ContentControl.ContentProperty, new Binding("UpdaterName"));
        install.Bind(Button.CommandProperty, new Binding("OpenUpdaterCommand"));
        install.Bind(Visual.IsVisibleProperty, new Binding("CanOpenUpdater"));
        actions.Children.Add(install);
        grid.Children.Add(actions);

        var card = Card(grid, tight: false);
        // Set once when the page is built rather than bound, so the card is shown only on Linux
        // and never changes while the view exists.
        card.IsVisible = Os.IsLinux;
        return card;
    }

    private static Control BuildSystemCleanupCard()
    {
        var body = new StackPanel();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(SmallChip("IconHardDisk"));

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        titles.Children.Add(LocalizedText("linux.syscleanup.title", "h2"));
        titles.Children.Add(LocalizedText("linux.syscleanup.sub", "muted"));
        grid.Children.Add(titles);

        var measure = LocalizedButton("linux.syscleanup.measure", "secondary", "MeasureSystemCommand");
        Grid.SetColumn(measure, 2);
        // SystemCleanupBusy both disables this button and shows the card's own busy bar, so the
        // card's measure and progress follow one flag.
        measure.Bind(InputElement.IsEnabledProperty, new Binding("!SystemCleanupBusy"));
        measure.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(measure);

        body.Children.Add(CardHead(grid));
        body.Children.Add(BusyBar("SystemCleanupBusy", new Thickness(20, 8, 20, 0)));
        // One row per SystemCleanupRow item from the SystemCleanup collection, each built by
        // BuildSystemCleanupRowItem.
        body.Children.Add(RowList<SystemCleanupRow>("SystemCleanup", BuildSystemCleanupRowItem));
        body.Children.Add(CardFoot("SystemCleanupMessage"));

        var card = Card(body, tight: true);
        // Like the updates card, this card is shown only when Os.IsLinux is true, and the value is
        // fixed at build time.
        card.IsVisible = Os.IsLinux;
        return card;
    }

    private static Control BuildStartupCard()
    {
        var body = new StackPanel();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(SmallChip("IconLaptop"));

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        titles.Children.Add(LocalizedText("mac.startup_items", "h2"));
        titles.Children.Add(BoundText("StartupMessage", "muted"));
        grid.Children.Add(titles);

        var openLoginItems = LocalizedButton("mac.open_login_items", "secondary", "OpenLoginItemsCommand");
        Grid.SetColumn(openLoginItems, 2);
        openLoginItems.VerticalAlignment = VerticalAlignment.Center;
        // The reverse of the two Linux-only cards: this button appears only when Os.NotLinux is
        // true. It has no enabled binding.
        openLoginItems.IsVisible = Os.NotLinux;
        grid.Children.Add(openLoginItems);

        body.Children.Add(CardHead(grid));
        // The path reaches into the collection's Count, and the hint is shown while
        // Converters.IsZero reports that count as zero.
        body.Children.Add(EmptyHint("Startup.Count", "mac.no_launch_agents_or_background_services"));
        body.Children.Add(RowList<StartupRow>("Startup", BuildStartupRowItem));

        return Card(body, tight: true);
    }

    private static Control BuildStorageCard()
    {
        var body = new StackPanel();

        // No icon chip in this card, so the head has only a stretching title column and an Auto
        // button column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(LocalizedText("mac.storage", "h2"));
        titles.Children.Add(LocalizedText("mac.largest_folders_in_your_home_directory", "muted"));
        grid.Children.Add(titles);

        var measure = LocalizedButton("mac.measure_folders", "secondary", "MeasureFoldersCommand");
        Grid.SetColumn(measure, 1);
        // Uses the same IsBusy flag as the junk card's analyze button, so both buttons are
        // disabled together.
        measure.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        measure.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(measure);

        body.Children.Add(CardHead(grid));
        body.Children.Add(EmptyHint("Usage.Count", "mac.click_measure_folders_to_see_what"));

        var folders = RowList<UsageRow>("Usage", BuildUsageRowItem);
        // The top and bottom margin spaces the folder rows away from the head and the card edge;
        // the sides are left to each row's own margin.
        folders.Margin = new Thickness(0, 4, 0, 8);
        body.Children.Add(folders);

        return Card(body, tight: true);
    }

    /// <summary>A junk category: its switch, title, description, warning and measured size.</summary>
    private static Control BuildJunkRowItem()
    {
        // Every binding in this row is relative to the JunkRow item it is templated for.
        var row = new Border();
        row.Classes.Add("row");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Child = grid;

        var toggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The IsChecked property of a toggle button binds two-way by default, so ticking the box
        // writes back to IsSelected on the row.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The checkbox has no visible label of its own, so its automation name is taken from the
        // row's Title.
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        grid.Children.Add(toggle);

        var details = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(details, 1);
        details.Children.Add(BoundText("Title", "body"));
        details.Children.Add(BoundText("Description", "muted"));
        var warning = BoundText("Warning", "muted");
        // GetResourceObservable follows the AmberText resource, so the colour updates if the
        // resource changes, for example on a theme switch.
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("AmberText"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        details.Children.Add(warning);
        grid.Children.Add(details);

        var size = BoundText("SizeText", "body");
        Grid.SetColumn(size, 2);
        size.Bind(TextBlock.ForegroundProperty, size.GetResourceObservable("TextSecondary"));
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(16, 0, 0, 0);
        grid.Children.Add(size);

        return row;
    }

    /// <summary>
    /// System cleanup rows reuse BuildCleanupItemRow instead of a layout of their own.
    /// </summary>
    private static Control BuildSystemCleanupRowItem() => BuildCleanupItemRow();

    /// <summary>An autostart entry or service: name, program, scope, state and its switch.</summary>
    private static Control BuildStartupRowItem()
    {
        var row = new Border();
        row.Classes.Add("row");

        // Details stretch in the first column, then the state text and the toggle button take only
        // the width they need.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Child = grid;

        var details = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(BoundText("Label", "body"));
        details.Children.Add(BoundText("Program", "muted"));
        details.Children.Add(BoundText("ScopeText", "caption"));
        grid.Children.Add(details);

        var state = BoundText("StateText", "muted");
        Grid.SetColumn(state, 1);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new Thickness(16, 0, 12, 0);
        grid.Children.Add(state);

        var toggle = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toggle, 2);
        toggle.Classes.Add("secondary");
        // The button's label is ActionText from the row, and the button is hidden for entries
        // whose CanToggle is false.
        toggle.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
        toggle.Bind(Visual.IsVisibleProperty, new Binding("CanToggle"));
        // The row's DataContext is the StartupRow, which holds no toggle command, so the binding
        // walks up to the nearest UserControl and reads ToggleStartupCommand from that control's
        // DataContext.
        toggle.Bind(Button.CommandProperty, new Binding("DataContext.ToggleStartupCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding yields the current DataContext, so the clicked StartupRow itself is
        // passed as the command parameter.
        toggle.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(toggle);

        return row;
    }

    /// <summary>A home folder: name, a bar relative to the largest folder, and its size.</summary>
    private static Control BuildUsageRowItem()
    {
        // A fixed 160-unit name column keeps every folder's bar starting at the same x position,
        // whatever the length of the name.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("160,*,Auto"), Margin = new Thickness(20, 6, 20, 6) };

        var name = BoundText("Name", "body");
        name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);

        // Maximum is 1, so a row whose Fraction is 0.5 shows a half-full bar.
        var bar = new ProgressBar { Maximum = 1, MinHeight = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(bar, 1);
        bar.Bind(ProgressBar.ValueProperty, new Binding("Fraction"));
        grid.Children.Add(bar);

        var size = BoundText("SizeText", "muted");
        Grid.SetColumn(size, 2);
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(16, 0, 0, 0);
        grid.Children.Add(size);

        return grid;
    }

    /// <summary>
    /// Every card gets the card class; tight adds a second class that styles can match on.
    /// </summary>
    private static Border Card(Control child, bool tight)
    {
        var card = new Border();
        card.Classes.Add("card");
        if (tight)
            card.Classes.Add("tight");
        card.Child = child;
        return card;
    }

    private static Border CardHead(Control child)
    {
        var head = new Border();
        head.Classes.Add("cardhead");
        head.Child = child;
        return head;
    }

    /// <summary>
    /// One message path drives both the foot's text and its visibility, so the foot disappears
    /// whenever the message is null or empty.
    /// </summary>
    private static Border CardFoot(string messagePath)
    {
        var foot = new Border();
        foot.Classes.Add("cardfoot");
        foot.Bind(Visual.IsVisibleProperty, new Binding(messagePath) { Converter = StringConverters.IsNotNullOrEmpty });
        foot.Child = BoundText(messagePath, "message");
        return foot;
    }

    /// <summary>
    /// The hint is shown from a count binding rather than from the list itself. Its text is
    /// localized and centred.
    /// </summary>
    private static Border EmptyHint(string countPath, string key)
    {
        var hint = new Border { Padding = new Thickness(20, 24, 20, 24) };
        hint.Bind(Visual.IsVisibleProperty, new Binding(countPath) { Converter = Converters.IsZero });
        var text = LocalizedText(key, "muted");
        text.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Child = text;
        return hint;
    }

    /// <summary>
    /// Size and corner radius come from the chip class styles; SmallChip below sets its own 32 by
    /// 32 size and a 16-unit icon.
    /// </summary>
    private static Border Chip(string iconKey)
    {
        var chip = new Border { Margin = new Thickness(0, 0, 14, 0) };
        chip.Classes.Add("chip");
        // If Icon finds no Geometry for the key, Data is null.
        chip.Child = new PathIcon { Data = Icon(iconKey) };
        return chip;
    }

    private static Border SmallChip(string iconKey)
    {
        var chip = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chip.Classes.Add("chip");
        chip.Child = new PathIcon { Data = Icon(iconKey), Width = 16, Height = 16 };
        return chip;
    }

    /// <summary>
    /// Visibility follows a bool path on the view model. The margin is applied only when one is
    /// given.
    /// </summary>
    private static ProgressBar BusyBar(string visiblePath, Thickness? margin)
    {
        var bar = new ProgressBar { IsIndeterminate = true };
        bar.Classes.Add("thin");
        bar.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        if (margin is { } m)
            bar.Margin = m;
        return bar;
    }

    private static ItemsControl RowList<TRow>(string itemsPath, Func<Control> buildRow)
    {
        var list = new ItemsControl();
        // The items path is resolved against the card's DataContext, so it names a collection on
        // the page's view model.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // The template matches only items of type TRow and ignores the item and name-scope
        // arguments. The built row gets each item through its inherited DataContext, so its
        // bindings use paths relative to the row type.
        list.ItemTemplate = new FuncDataTemplate<TRow>((_, _) => buildRow());
        return list;
    }

    private static Button LocalizedButton(string key, string cssClass, string commandPath)
    {
        var button = new Button();
        button.Classes.Add(cssClass);
        // The button label is localized, while the command is bound by path like the other
        // controls.
        Localize(button, ContentControl.ContentProperty, key);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static TextBlock LocalizedText(string key, string cssClass)
    {
        var text = new TextBlock();
        text.Classes.Add(cssClass);
        Localize(text, TextBlock.TextProperty, key);
        return text;
    }

    private static TextBlock BoundText(string path, string cssClass)
    {
        var text = new TextBlock();
        text.Classes.Add(cssClass);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// ProvideValue runs with a provider that returns null for every service. If the result is an
    /// IBinding, it is bound so the value can update later; any other result is set once as a fixed
    /// value.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value = new T(key).ProvideValue(NoServices.Instance);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Looks the key up in the application's resources. The result is null when there is no current
    /// application, the key is missing, or the resource is not a Geometry.
    /// </summary>
    private static Geometry? Icon(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// A service provider whose GetService returns null for every type. The single shared Instance
    /// is all that Localize needs.
    /// </summary>
    private sealed class NoServices : IServiceProvider
    {
        public static readonly NoServices Instance = new();

        public object? GetService(Type serviceType) => null;
    }
}
