using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Each status element is split into separate text and brush or icon properties. Setting one never
/// updates its partner, so both must be assigned to stay consistent.
/// </summary>
internal sealed class DashboardViewModel : ObservableObject
{
    private bool _isManaged;
    public bool IsManaged { get => _isManaged; set => SetProperty(ref _isManaged, value); }

    private string? _managedText;
    public string? ManagedText { get => _managedText; set => SetProperty(ref _managedText, value); }

    /// <summary>
    /// Uses the compiler-generated backing field instead of a named one; notification works as for
    /// the other properties.
    /// </summary>
    public global::Avalonia.Media.Geometry? StatusIcon { get; set => SetProperty(ref field, value); }

    private bool _isAtRisk;
    /// <summary>
    /// A plain flag, not computed from the score or realtime state; it changes only when assigned.
    /// </summary>
    public bool IsAtRisk { get => _isAtRisk; set => SetProperty(ref _isAtRisk, value); }

    private string? _statusTitle;
    public string? StatusTitle { get => _statusTitle; set => SetProperty(ref _statusTitle, value); }

    private string? _statusSub;
    public string? StatusSub { get => _statusSub; set => SetProperty(ref _statusSub, value); }

    private IBrush? _realtimeBrush;
    public IBrush? RealtimeBrush { get => _realtimeBrush; set => SetProperty(ref _realtimeBrush, value); }
    private string? _realtimePill;
    public string? RealtimePill { get => _realtimePill; set => SetProperty(ref _realtimePill, value); }
    private IBrush? _enginePillBrush;
    public IBrush? EnginePillBrush { get => _enginePillBrush; set => SetProperty(ref _enginePillBrush, value); }
    private string? _enginePill;
    public string? EnginePill { get => _enginePill; set => SetProperty(ref _enginePill, value); }
    private string? _engineText;
    public string? EngineText { get => _engineText; set => SetProperty(ref _engineText, value); }
    private int _score;
    /// <summary>
    /// Stored as given with no clamping, and ScoreText is not derived from it, so the two change
    /// independently.
    /// </summary>
    public int Score { get => _score; set => SetProperty(ref _score, value); }
    private string? _scoreText;
    public string? ScoreText { get => _scoreText; set => SetProperty(ref _scoreText, value); }

    public IAsyncRelayCommand QuickScanCommand { get; }
    public IAsyncRelayCommand FullScanCommand { get; }
    public IAsyncRelayCommand CustomScanCommand { get; }
    public IAsyncRelayCommand UsbScanCommand { get; }

    /// <summary>
    /// Each tile's headline and sub line start null and are set independently; an unset line binds
    /// as null.
    /// </summary>
    private string? _lastScanText;
    public string? LastScanText { get => _lastScanText; set => SetProperty(ref _lastScanText, value); }

    private string? _lastScanSub;
    public string? LastScanSub { get => _lastScanSub; set => SetProperty(ref _lastScanSub, value); }

    private string? _definitionsText;
    public string? DefinitionsText { get => _definitionsText; set => SetProperty(ref _definitionsText, value); }

    private string? _definitionsSub;
    public string? DefinitionsSub { get => _definitionsSub; set => SetProperty(ref _definitionsSub, value); }

    private string? _licenceText;
    public string? LicenceText { get => _licenceText; set => SetProperty(ref _licenceText, value); }

    private string? _licenceSub;
    public string? LicenceSub { get => _licenceSub; set => SetProperty(ref _licenceSub, value); }

    private string? _quarantineText;
    public string? QuarantineText { get => _quarantineText; set => SetProperty(ref _quarantineText, value); }

    private string? _realtimeText;
    public string? RealtimeText { get => _realtimeText; set => SetProperty(ref _realtimeText, value); }

    private string? _protectionLine;
    public string? ProtectionLine { get => _protectionLine; set => SetProperty(ref _protectionLine, value); }
}
