/*
 * Row view models that wrap a module, a junk category and a startup item for display in lists.
 * Read-only text comes from the wrapped object or the constructor arguments. The observable fields
 * hold what the UI changes after creation, such as state, selection and size text.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Care;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class ModuleRow : ObservableObject
{
    public ModuleRow(string key, string title, string description)
    {
        Key = key;
        Title = title;
        Description = description;
    }
    public string Key { get; }
    public string Title { get; }
    public string Description { get; }
    [ObservableProperty] private string _state = "";
    [ObservableProperty] private IBrush _stateBrush = Brushes.Gray;
    [ObservableProperty] private string _detail = "";
}

public sealed partial class JunkRow : ObservableObject
{
    /// <summary>
    /// Selection starts from the category's DefaultSelected. Bytes is a plain property, so setting
    /// it raises no change notification, and SizeText shows a dash until something assigns it.
    /// </summary>
    public JunkRow(JunkCategory c)
    {
        Category = c;
        _isSelected = c.DefaultSelected;
    }
    public JunkCategory Category { get; }
    public string Title => Category.Title;
    public string Description => Category.Description;
    public string Warning => Category.Warning;
    public bool HasWarning => !string.IsNullOrEmpty(Category.Warning);
    public long Bytes { get; set; }
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _sizeText = "—";
}

public sealed partial class StartupRow : ObservableObject
{
    public StartupRow(StartupItem i) { Item = i; }
    public StartupItem Item { get; }
    public string Label => Item.Label;
    /// <summary>
    /// Falls back to Kind when Program is null or empty.
    /// </summary>
    public string Program => string.IsNullOrEmpty(Item.Program) ? Item.Kind : Item.Program!;
    /// <summary>
    /// A non-null ScopeNote takes precedence over the switch, and any scope other than User or
    /// AllUsers reads as a read-only system service.
    /// </summary>
    public string ScopeText => Item.ScopeNote ?? Item.Scope switch
    {
        StartupScope.User => "This user",
        StartupScope.AllUsers => "All users (read-only)",
        _ => "System service (read-only)",
    };
    public bool CanToggle => Item.CanToggle;
    /// <summary>
    /// Example: enabled with System scope on Linux gives "Starts at boot", while disabled on
    /// another OS gives "Disabled by CyleTix".
    /// </summary>
    public string StateText => Item.Enabled ? (OperatingSystem.IsLinux() && Item.Scope == StartupScope.System ? "Starts at boot" : "Starts at login") : (OperatingSystem.IsLinux() ? "Disabled" : "Disabled by CyleTix");
    public string ActionText => Item.Enabled ? "Disable" : "Enable";
}
