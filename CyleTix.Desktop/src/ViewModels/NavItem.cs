using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyleTix.Desktop.ViewModels;

/// <summary>A sidebar entry: key, title, icon (path geometry) and page view model.</summary>
public sealed partial class NavItem : ObservableObject
{
    public NavItem(string key, string title, string icon, ViewModelBase page)
    {
        Key = key;
        Title = title;
        // The path string is parsed once here, so every render reuses the same Geometry.
        Icon = Geometry.Parse(icon);
        Page = page;
    }

    public string Key { get; }
    public string Title { get; }
    public Geometry Icon { get; }
    public ViewModelBase Page { get; }

    [ObservableProperty] private bool _isActive;
}
