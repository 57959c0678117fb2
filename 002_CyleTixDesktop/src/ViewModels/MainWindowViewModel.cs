using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Setters raise PropertyChanged only when the value actually changes.
/// </summary>
internal sealed class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Get-only, so bindings keep one instance; items raise their own change notifications.
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new();

    public IAsyncRelayCommand<string> NavigateCommand { get; }

    private bool _realtimeActive;
    public bool RealtimeActive
    {
        get => _realtimeActive;
        set => SetProperty(ref _realtimeActive, value);
    }

    private string? _menuBarStatus;
    public string? MenuBarStatus
    {
        get => _menuBarStatus;
        set => SetProperty(ref _menuBarStatus, value);
    }

    private IBrush? _licenceBadgeBrush;
    public IBrush? LicenceBadgeBrush
    {
        get => _licenceBadgeBrush;
        set => SetProperty(ref _licenceBadgeBrush, value);
    }

    private string? _licenceBadge;
    public string? LicenceBadge
    {
        get => _licenceBadge;
        set => SetProperty(ref _licenceBadge, value);
    }
}

internal sealed class NavItem : ObservableObject
{
    /// <summary>
    /// Geometry.Parse throws on malformed path data, so a bad icon string fails construction.
    /// </summary>
    public NavItem(string key, string title, string iconData)
    {
        Key = key;
        Title = title;
        Icon = Avalonia.Media.Geometry.Parse(iconData);
    }
    public string Key   { get; }
    public string Title { get; }
    private bool _isActive;
    /// <summary>
    /// The only mutable member; Key, Title and Icon are fixed once built.
    /// </summary>
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
    public Avalonia.Media.Geometry Icon { get; }
}
