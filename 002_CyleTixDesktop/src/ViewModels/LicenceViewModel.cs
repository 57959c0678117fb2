using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.ViewModels;

internal sealed class LicenceViewModel : ObservableObject
{
    /// <summary>
    /// Stored as typed; no trimming or validation happens here.
    /// </summary>
    public string? Phone { get; set => SetProperty(ref field, value); }

    public IAsyncRelayCommand ActivateCommand { get; }

    private bool _isBusy;
    /// <summary>
    /// Changes only when assigned, not with ActivateCommand's running state.
    /// </summary>
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    private string? _message;
    public string? Message { get => _message; set => SetProperty(ref _message, value); }
}
