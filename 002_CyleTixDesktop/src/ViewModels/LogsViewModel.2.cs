using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Search and FilterIndex only store values and raise notifications; nothing here rebuilds Rows
/// when they change.
/// </summary>
internal sealed class LogsViewModel : ObservableObject
{
    private string? _stats;
    public string? Stats { get => _stats; set => SetProperty(ref _stats, value); }

    /// <summary>
    /// Array elements stay writable, and changing one raises no notification.
    /// </summary>
    public string[] Filters { get; } = [];

    private int _filterIndex;
    public int FilterIndex { get => _filterIndex; set => SetProperty(ref _filterIndex, value); }

    private string? _search;
    public string? Search { get => _search; set => SetProperty(ref _search, value); }

    private string? _message;
    public string? Message { get => _message; set => SetProperty(ref _message, value); }

    public ObservableCollection<LogRow> Rows { get; } = new();

    public IAsyncRelayCommand ExportCommand { get; }
}

/// <summary>
/// Settable properties let a row update in place, with a notification per field.
/// </summary>
internal sealed class LogRow : ObservableObject
{
    public string? When    { get; set => SetProperty(ref field, value); }
    public string? Source  { get; set => SetProperty(ref field, value); }
    public string? Message { get; set => SetProperty(ref field, value); }
    public IBrush?  KindBrush { get; set => SetProperty(ref field, value); }
}
