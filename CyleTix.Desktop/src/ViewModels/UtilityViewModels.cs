/*
 * View models for licence activation and the About page. LicenceViewModel reads the stored licence
 * through the main view model's services and checks the key, email and phone locally. It then
 * calls the activation service, saves a licensed result, refreshes its status and notifies the
 * services of the change. AboutViewModel builds display strings from app info, the runtime, and
 * the edition and shield state held by the main view model. It shares the main view model's
 * LicenceViewModel and re-raises its computed lines each time it is shown.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions.Care;

namespace CyleTix.Desktop.ViewModels;

// ---------------- Licence (Activation) ----------------

public sealed partial class LicenceViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    /// <summary>
    /// Reads the main view model's Services on every use, so it always follows whatever instance is
    /// current.
    /// </summary>
    AppServices S => _main.Services;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _statusSub = "";
    [ObservableProperty] private IBrush _statusBrush = Brushes.Gray;
    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    /// <summary>
    /// Starts at the first entry of CountryCodes.
    /// </summary>
    [ObservableProperty] private string _countryCode = "+91";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showForm = true;

    public string[] CountryCodes { get; } = ["+91", "+1", "+44", "+61", "+971", "+65", "+977", "+880", "+94", "+49", "+33", "+81"];

    public LicenceViewModel(MainWindowViewModel main)
    {
        _main = main;
        Refresh();
    }

    public override Task OnShownAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Discards the first element of the loaded tuple and shows the form only when not licensed.
    /// Example: with an expiry and seats 2 of 3, both parts are added to StatusSub. A SeatsTotal of
    /// zero or a missing expiry drops that part, but the last-verified part is always appended.
    /// </summary>
    public void Refresh()
    {
        var (_, e) = S.Licence.Load();
        ShowForm = !e.IsLicensed;
        if (e.IsLicensed)
        {
            StatusText = "Your subscription is active";
            StatusSub = $"Key ending {e.KeyLast4}" + (e.ExpiryUtc is { } x ? $" · valid until {x:dd MMM yyyy}" : "")
                        + (e.SeatsTotal > 0 ? $" · devices {e.SeatsUsed}/{e.SeatsTotal}" : "")
                        + $" · last verified {ActivityLog.FormatIst(e.CheckedUtc)}";
            StatusBrush = Brush.Parse("#1D9E75");
        }
        else
        {
            StatusText = "Not activated";
            StatusSub = "Enter the 25-character licence key from your purchase email (format XXXXX-XXXXX-XXXXX-XXXXX-XXXXX).";
            StatusBrush = Brush.Parse("#E0A106");
        }
    }

    [RelayCommand]
    private void ChangeKey()
    {
        ShowForm = true;
        Message = "";
    }

    [RelayCommand]
    public async Task Activate()
    {
        // The key is normalised before it is checked. The checks then run in order, and each
        // failure returns before IsBusy is set, so bad input never reaches the activation service.
        var key = CyleTix.Engine.Abstractions.Licensing.LicenceKey.Normalize(KeyInput);
        if (!CyleTix.Engine.Abstractions.Licensing.LicenceKey.IsValid(key))
        {
            Message = "That licence key is not in the right format. Check for typing mistakes (the letters I, L, O, Z and digits 0, 1 are never used).";
            return;
        }
        if (!System.Text.RegularExpressions.Regex.IsMatch(Email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            Message = "Please enter a valid email address.";
            return;
        }
        // Only digits count, so "(555) 123-4567" gives ten digits and passes. An empty phone is
        // allowed and sent as null, while 5 or 16 digits are rejected.
        var phoneDigits = new string(Phone.Where(char.IsDigit).ToArray());
        if (phoneDigits.Length > 0 && (phoneDigits.Length < 6 || phoneDigits.Length > 15))
        {
            Message = "Phone number should be 6 to 15 digits (optional).";
            return;
        }
        IsBusy = true;
        Message = "Activating…";
        try
        {
            var r = await S.Activation.ActivateAsync(new CyleTix.Engine.Abstractions.Licensing.ActivationRequest(
                key, Email.Trim(), phoneDigits.Length > 0 ? phoneDigits : null, CountryCode));
            // Only the last four characters of the key are written to the log.
            S.Log.Write("Licence", $"Activation result {r.Status} (key ending {CyleTix.Engine.Abstractions.Licensing.LicenceKey.Last4(key)})");
            // Any status not named here is reported as a connection failure.
            Message = r.Status switch
            {
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.Active or CyleTix.Engine.Abstractions.Licensing.LicenceStatus.Trial => "Activated. Thank you for choosing CyleTix.",
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.Invalid => "This licence key was not recognised.",
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.Expired => "This licence key has expired. Please renew.",
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.Blocked => "This licence key is blocked. Please contact support@vendor.example.",
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.DeviceLimit => "Activation failed — device limit reached. Deactivate a device in My Account, or contact support.",
                CyleTix.Engine.Abstractions.Licensing.LicenceStatus.ProductNotAllowed => "This key is not for CyleTix Total Security.",
                _ => "Could not reach the activation server. Check your internet connection and try again.",
            };
            // Only a licensed result is saved and clears the input. Refresh and NotifyChanged
            // still run on failure, so the status line keeps matching what is stored.
            if (r.IsLicensed)
            {
                S.Licence.Save(key, r);
                KeyInput = "";
            }
            Refresh();
            S.NotifyChanged();
        }
        finally { IsBusy = false; }
    }
}

// ---------------- About / Help ----------------

public sealed partial class AboutViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public AboutViewModel(MainWindowViewModel main) { _main = main; }

    /// <summary>
    /// Returns the main view model's instance, so this page shows the same licence state that the
    /// licence page updates.
    /// </summary>
    public LicenceViewModel Licence => _main.Licence;

    public string Product => AppInfo.ProductName;
    public string Version => $"Version {AppInfo.Version} for {AppInfo.PlatformName} ({RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()})";
    public string EngineLine
    {
        get
        {
            var info = _main.Services.EngineInfo;
            if (info is null) return "Scan engine not available";
            // A null EngineInfo means no engine is available. Otherwise the prefix depends on
            // whether the test engine is loaded.
            return (_main.Services.EngineIsTest ? "Test engine (EICAR only) " : "CyleTix scan engine ") + info.EngineVersion;
        }
    }
    public string OsLine => OperatingSystem.IsLinux()
        ? (CyleTix.Engine.Abstractions.Linux.OsRelease.Read()?.Display ?? "Linux") + " · kernel " +
          CyleTix.Engine.Abstractions.Linux.OsRelease.Kernel()
        : RuntimeInformation.OSDescription;
    public string SupportEmail => AppInfo.SupportEmail;
    public string Website => AppInfo.Website;
    public string Copyright => "© 2026 CyleTix Private Limited. All rights reserved.";

    // Edition (Linux only).
    public bool ShowEdition => OperatingSystem.IsLinux();
    public string EditionLine
    {
        get
        {
            var e = _main.Edition;
            if (!e.IsEnterprise)
                return "Edition: Home";
            // Example: enterprise, managed, no ConsoleHost, DeviceId d1 and an empty PolicyName
            // give "Edition: Enterprise — managed by your organisation · device d1".
            var managed = e.IsManaged
                ? " — managed by " + (e.ConsoleHost ?? "your organisation")
                : " — not enrolled yet";
            var dev = string.IsNullOrEmpty(e.DeviceId) ? "" : " · device " + e.DeviceId;
            var pol = string.IsNullOrEmpty(e.PolicyName) ? "" : " · policy " + e.PolicyName;
            return "Edition: Enterprise" + managed + dev + pol;
        }
    }
    /// <summary>
    /// Empty on other systems. On Linux it reports one of three states: running with the shield's
    /// mode, installed but stopped, or not installed.
    /// </summary>
    public string ShieldLine => OperatingSystem.IsLinux()
        ? (_main.ShieldOn
            ? "Real-time shield service: running (" + _main.Shield.ModeText + ")"
            : (_main.ShieldInstalled
                ? "Real-time shield service: installed, not running"
                : "Real-time shield service: not installed (portable version)"))
        : "";

    public string Notices => "Built with Avalonia UI (MIT), .NET (MIT), CommunityToolkit.Mvvm (MIT), Inter font (SIL OFL 1.1) and Material Design Icons (Apache 2.0). Full notices: THIRD_PARTY_NOTICES.";

    /// <summary>
    /// These computed properties read state that this class does not observe, so their change
    /// notifications are raised by hand each time the page is shown. The shared licence view is
    /// refreshed as well.
    /// </summary>
    public override Task OnShownAsync()
    {
        OnPropertyChanged(nameof(EngineLine));
        OnPropertyChanged(nameof(EditionLine));
        OnPropertyChanged(nameof(ShieldLine));
        _main.Licence.Refresh();
        return Task.CompletedTask;
    }

    [ObservableProperty] private string _selfTestResult = "";

    [RelayCommand]
    private async Task SelfTest()
    {
        var r = await _main.Services.Engine.SelfTestAsync();
        SelfTestResult = (r.Passed ? "Passed: " : "Failed: ") + r.Message;
    }
}
