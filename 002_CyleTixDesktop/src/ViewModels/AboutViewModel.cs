using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.ViewModels;

internal sealed class AboutViewModel : ObservableObject
{
    private string? _supportEmail;
    public string? SupportEmail { get => _supportEmail; private set => SetProperty(ref _supportEmail, value); }

    private string? _website;
    public string? Website { get => _website; private set => SetProperty(ref _website, value); }

    public IAsyncRelayCommand SelfTestCommand { get; }

    private string? _selfTestResult;
    public string? SelfTestResult { get => _selfTestResult; set => SetProperty(ref _selfTestResult, value); }

    private string? _copyright;
    public string? Copyright { get => _copyright; private set => SetProperty(ref _copyright, value); }

    private string? _notices;
    public string? Notices { get => _notices; private set => SetProperty(ref _notices, value); }
}
