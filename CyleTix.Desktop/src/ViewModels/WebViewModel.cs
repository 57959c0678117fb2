/*
 * Loads web-protection settings into bindable lists and flags, writes every edit back through
 * Persist, and pushes the rules to the operating system only when Apply runs. On Linux, Apply
 * writes the hosts file after a pkexec prompt. On macOS it tries the native network filter first
 * and falls back to the hosts file with an admin prompt. RefreshStatus rebuilds the status text
 * and HasUnapplied by comparing the effective rule domains with the domains active in the hosts
 * blocker. On Linux it also starts a throttled background probe of the firewall, security modules
 * and Secure Boot.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions.Protection;

namespace CyleTix.Desktop.ViewModels;

/// <summary>
/// Blocks sites for the whole device: firewall status, domain blocking and category blocking.
/// </summary>
public sealed partial class WebViewModel : ViewModelBase
{
    /// <summary>
    /// Rules() reads these live collections, so Check and Apply use what is on screen. Persist
    /// copies them into settings.
    /// </summary>
    public ObservableCollection<string> Blocked { get; } = new();
    public ObservableCollection<string> Allowed { get; } = new();
    public ObservableCollection<CategoryRow> Categories { get; } = new();

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string? _selectedBlocked;
    [ObservableProperty] private string? _selectedAllowed;
    [ObservableProperty] private string _newBlocked = "";
    [ObservableProperty] private string _newAllowed = "";
    [ObservableProperty] private string _checkInput = "";
    [ObservableProperty] private string _checkResult = "";
    [ObservableProperty] private IBrush _checkBrush = Brushes.Gray;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _enforcementText = "";
    [ObservableProperty] private string _firewallText = "";
    [ObservableProperty] private bool _hasUnapplied;

    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Resolved through _main on every access, so it always uses the services object the main view
    /// model currently holds.
    /// </summary>
    private AppServices S => _main.Services;

    public WebViewModel(MainWindowViewModel main)
    {
        _main = main;
        // One row per category title, built once here. Load and Persist only toggle IsBlocked on
        // these rows and never add or remove them.
        foreach (var kv in WebCategories.Titles)
            Categories.Add(new CategoryRow(kv.Key, kv.Value));
    }

    public override Task OnShownAsync()
    {
        Load();
        return Task.CompletedTask;
    }

    private void Load()
    {
        var s = S.Settings;
        Enabled = s.WebProtectionEnabled;
        Blocked.Clear();
        foreach (var d in s.BlockedDomains) Blocked.Add(d);
        Allowed.Clear();
        foreach (var d in s.AllowedDomains) Allowed.Add(d);
        // Locked rows show as blocked whatever the settings say, while Persist leaves them out of
        // BlockedCategories. For example, saved ["ads"] gives ads and malware both ticked.
        foreach (var c in Categories)
            c.IsBlocked = c.Locked || s.BlockedCategories.Contains(c.Key);
        RefreshStatus();
    }

    /// <summary>
    /// Built from current UI state, not saved settings, and includes locked categories because Load
    /// marks them blocked.
    /// </summary>
    private WebRules Rules() => new(
        Blocked,
        Allowed,
        Categories.Where(c => c.IsBlocked).Select(c => c.Key));

    private void RefreshStatus()
    {
        if (OperatingSystem.IsLinux())
        {
            RefreshStatusLinux();
            return;
        }
        var state = MacNative.WebFilterState(); // 0 off, 1 network filter on, 2 filter needs approval
        var activeCount = _hosts.ActiveDomains().Count;
        EnforcementText = state == 1
            ? "Enforced by the CyleTix network filter (Network Extension)."
            : activeCount > 0
                ? $"Enforced through the system hosts file: {activeCount} address(es) blocked for every browser and app."
                : Enabled
                    ? "Rules saved but not applied yet — click Apply (macOS will ask for your password once)."
                    : "Web protection is off.";
        // Only the macOS path sets this. It stays false when the filter is on (state 1) or
        // protection is off. Otherwise it compares sets, so order and duplicates do not matter.
        // For example, rules {a.com} against an empty hosts blocker gives true.
        HasUnapplied = Enabled && state != 1 && !Rules().EffectiveDomains().ToHashSet()
            .SetEquals(_hosts.ActiveDomains());

        var fw = MacNative.FirewallEnabled();
        FirewallText = fw == true ? "macOS Firewall is ON (incoming connections are filtered)."
            : fw == false ? "macOS Firewall is OFF. We recommend turning it on." : "macOS Firewall state is unknown.";
    }

    /// <summary>
    /// Saves settings and hands them to the host service if there is one. It does not change
    /// OS-level blocking; only Apply does that.
    /// </summary>
    private void Persist()
    {
        var s = S.Settings;
        s.WebProtectionEnabled = Enabled;
        s.BlockedDomains = Blocked.ToList();
        s.AllowedDomains = Allowed.ToList();
        // Locked categories are stripped so they are implied by the row rather than stored.
        s.BlockedCategories = Categories.Where(c => c.IsBlocked && !c.Locked).Select(c => c.Key).ToList();
        S.SaveSettings();
        S.Host?.ApplySettings(s);
        RefreshStatus();
    }

    [RelayCommand]
    private void AddBlocked()
    {
        // A null result means the input could not be read as a host. A duplicate is skipped, but
        // settings are still saved and the success message still shows.
        var d = WebRules.NormalizeHost(NewBlocked);
        if (d is null) { Message = "Enter a website address such as example.com."; return; }
        if (!Blocked.Contains(d)) Blocked.Add(d);
        NewBlocked = "";
        Persist();
        Message = $"{d} added to the block list.";
    }

    [RelayCommand]
    private void RemoveBlocked()
    {
        // Does nothing when no row is selected.
        if (SelectedBlocked is not null) { Blocked.Remove(SelectedBlocked); Persist(); }
    }

    [RelayCommand]
    private void AddAllowed()
    {
        var d = WebRules.NormalizeHost(NewAllowed);
        if (d is null) { Message = "Enter a website address such as example.com."; return; }
        if (!Allowed.Contains(d)) Allowed.Add(d);
        NewAllowed = "";
        Persist();
        Message = $"{d} is always allowed.";
    }

    [RelayCommand]
    private void RemoveAllowed()
    {
        if (SelectedAllowed is not null) { Allowed.Remove(SelectedAllowed); Persist(); }
    }

    [RelayCommand]
    private void CategoriesChanged() => Persist();

    [RelayCommand]
    private void Check()
    {
        if (string.IsNullOrWhiteSpace(CheckInput))
        {
            CheckResult = "Paste a web address or the text of a message, then press Check.";
            CheckBrush = Brushes.Gray;
            return;
        }
        // The Reason strings are compared literally below to choose the wording, so rewording them
        // in WebRules changes which branch is taken here.
        var v = Rules().Check(CheckInput);
        var filterPart = v.Blocked ? "Web filter: blocked. " + v.Reason
            : v.Reason == "On your allow list." ? "Web filter: allowed (on your allow list)."
            : v.Reason == "Not a valid web address." ? "Web filter: not a web address."
            : "Web filter: not blocked.";
        var scamPart = v.ScamScore > 0
            ? $"Scam check: {ScamHeuristics.Label(v.ScamScore)} — {string.Join("; ", v.ScamReasons)}."
            : "Scam check: looks safe.";
        CheckResult = $"{filterPart} {scamPart}";
        // Red when blocked or the scam score is 3 or more, amber for a positive score below 3,
        // green otherwise. For example, not blocked with score 2 gives amber.
        CheckBrush = Brush.Parse(v.Blocked || v.ScamScore >= 3 ? "#D7443E"
            : v.ScamScore > 0 ? "#E0A106" : "#1D9E75");
    }

    [RelayCommand]
    public async Task Apply()
    {
        // The finally block clears this and refreshes status on every exit, including the early
        // returns below.
        IsBusy = true;
        try
        {
            Persist();
            // When protection is off, the empty list makes the blocker remove its entries instead
            // of adding any.
            var domains = Enabled ? Rules().EffectiveDomains() : Array.Empty<string>();

            // Linux: pkexec prompt, /etc/hosts.
            if (OperatingSystem.IsLinux())
            {
                var (ok, detail) = await _hosts.ApplyWithPkexecAsync(domains);
                Message = detail;
                S.Log.Write("Web", (ok ? "Applied: " : "Not applied: ") + detail);
                return;
            }

            // macOS: prefer the per-domain network filter; fall back to the hosts file when the
            // filter isn't available or the user doesn't approve the extension.
            if (MacNative.WebFilterState() != 2 && MacNative.Available)
            {
                // Filter rules are installed only when enabling. Turning off skips straight to
                // switching the filter.
                var (fOk, fDetail) = Enabled
                    ? await HostsFileBlocker.InstallFilterRulesAsync(Rules().ExportJson())
                    : (true, "");
                // A failed rule install stops here without trying the hosts-file path.
                if (!fOk) { Message = fDetail; return; }
                // A non-zero result, or turning off while hosts-file blocks from an earlier
                // fallback remain, falls through to the hosts-file path below.
                var rc = MacNative.WebFilterSet(Enabled);
                // For example, turning off with rc 0 while the hosts blocker still holds 3 domains
                // does not return here. It falls through and passes the empty list to the hosts
                // path, which removes them.
                if (rc == 0 && (Enabled || _hosts.ActiveDomains().Count == 0))
                {
                    Message = Enabled ? "Network filter updated." : "Network filter turned off.";
                    return;
                }
            }
            // Reached when the filter needs approval, the native layer is unavailable, switching
            // the filter failed, or hosts-file blocks remain to be removed.
            var (hostsOk, hostsDetail) = await _hosts.ApplyWithAdminPromptAsync(domains);
            Message = hostsDetail;
            S.Log.Write("Web", (hostsOk ? "Applied: " : "Not applied: ") + hostsDetail);
        }
        finally
        {
            IsBusy = false;
            RefreshStatus();
            // Runs after RefreshStatus so listeners see the updated status.
            S.NotifyChanged();
        }
    }

    [RelayCommand]
    private void OpenFirewall()
    {
        if (OperatingSystem.IsLinux()) { OpenFirewallLinux(); return; }
        MacNative.OpenSettingsPane("firewall");
    }

    partial void OnEnabledChanged(bool value)
    {
        // Load assigns the saved value, so this guard stops loading from saving again or showing
        // the Apply hint.
        if (value != S.Settings.WebProtectionEnabled)
        {
            Persist();
            Message = value ? "Click Apply to start blocking." : "Click Apply to remove CyleTix's blocking rules.";
            // Set after Persist because Persist's RefreshStatus may have just computed false.
            HasUnapplied = true;
        }
    }

    #region Linux — hardening panels and the host-OS blocker

    [ObservableProperty] private string _firewallState = "";
    [ObservableProperty] private bool _canOpenFirewall;
    [ObservableProperty] private IBrush _firewallBrush = Brushes.Gray;
    [ObservableProperty] private string _macModulesText = "";
    [ObservableProperty] private string _macModulesState = "";
    [ObservableProperty] private IBrush _macModulesBrush = Brushes.Gray;
    [ObservableProperty] private string _secureBootText = "";
    [ObservableProperty] private string _secureBootState = "";
    [ObservableProperty] private IBrush _secureBootBrush = Brushes.Gray;

    private static readonly IBrush LGood = Brush.Parse("#1D9E75");
    private static readonly IBrush LWarn = Brush.Parse("#B8790A");
    private static readonly IBrush LBad = Brush.Parse("#D7443E");
    private static readonly IBrush LGrey = Brush.Parse("#5B6B82");

    [ObservableProperty] private bool _webLocked;

    private void RefreshStatusLinux()
    {
        var activeCount = _hosts.ActiveDomains().Count;
        // The four keys are passed to the main view model's IsLocked check, and the result feeds
        // WebLocked.
        WebLocked = _main.IsLocked("webProtectionEnabled", "webProtection", "blockedDomains", "blockedCategories");
        EnforcementText = activeCount > 0
            ? $"Enforced through {_hosts.HostsPath}: {activeCount} address(es) blocked for apps that use the system's name lookup."
            : Enabled
                ? "Rules saved but not applied yet — click Apply (your system will ask for an administrator password once)."
                : "Web protection is off.";
        // Unlike macOS, this also flags leftovers. With protection off and 2 domains still in the
        // hosts blocker, Enabled != true gives true.
        HasUnapplied = Enabled != (activeCount > 0)
                       || (Enabled && !Rules().EffectiveDomains().ToHashSet().SetEquals(_hosts.ActiveDomains()));

        // Fire-and-forget and throttled to once per 20 seconds. The timestamp is set as soon as a
        // probe starts, so refreshes during a probe do not start another.
        if (DateTimeOffset.UtcNow - _linuxChecked > TimeSpan.FromSeconds(20))
            _ = RefreshLinuxSecurityAsync();
    }

    /// <summary>
    /// MinValue makes the first Linux refresh always probe.
    /// </summary>
    private DateTimeOffset _linuxChecked = DateTimeOffset.MinValue;
    /// <summary>
    /// The CYLETIX_HOSTS_FILE environment variable overrides the hosts path. The same blocker is
    /// also queried on macOS.
    /// </summary>
    private readonly HostsFileBlocker _hosts =
        new(Environment.GetEnvironmentVariable("CYLETIX_HOSTS_FILE") ?? "/etc/hosts");

    public async Task RefreshLinuxSecurityAsync()
    {
        _linuxChecked = DateTimeOffset.UtcNow;
        // Both detections run on a thread-pool thread; the bound properties are assigned after the
        // await.
        var (fw, mac) = await Task.Run(() =>
            (Engine.Abstractions.Linux.FirewallStatus.Detect(),
             Engine.Abstractions.Linux.SecurityModules.Detect()));

        FirewallText = fw.Summary;
        // "On" needs an active firewall, while "Off" needs IsOn to be explicitly false. Anything
        // else, including an unknown state, reads "Not found" and is shown red.
        FirewallState = fw.Active is not null ? "On" : fw.IsOn == false ? "Off" : "Not found";
        FirewallBrush = fw.Active is not null ? LGood : LBad;
        _firewallTool = fw.SettingsTool;
        CanOpenFirewall = fw.SettingsTool is not null;

        MacModulesText = mac.AppArmorText + " " + mac.SelinuxText;
        // Enforcing SELinux takes precedence over AppArmor, and permissive SELinux is reported
        // only when neither is active.
        MacModulesState = mac.SelinuxMode == "Enforcing" ? "SELinux"
            : mac.AppArmorEnabled == true ? "AppArmor"
            : mac.SelinuxMode == "Permissive" ? "Permissive"
            : "Off";
        MacModulesBrush = mac.MacActive ? LGood : mac.SelinuxMode == "Permissive" ? LWarn : LBad;

        SecureBootText = mac.SecureBootText;
        // Any value other than the three known strings, including null, shows "Unknown" in grey.
        SecureBootState = mac.SecureBoot switch
        {
            "enabled" => "On",
            "disabled" => "Off",
            "not-uefi" => "BIOS",
            _ => "Unknown",
        };
        SecureBootBrush = mac.SecureBoot == "enabled" ? LGood
            : mac.SecureBoot == "disabled" ? LWarn : LGrey;
    }

    /// <summary>
    /// Null until the first probe completes, so the Linux firewall button does nothing before then.
    /// </summary>
    private string? _firewallTool;

    /// <summary>Opens the distribution's firewall manager — the firewall stays owned by the OS.</summary>
    private void OpenFirewallLinux()
    {
        if (_firewallTool is null) return;
        try
        {
            // Which resolves the tool to a path, falling back to the bare name. The process handle
            // is disposed at once without waiting for the tool to exit.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Engine.Abstractions.Linux.LinuxCommand.Which(_firewallTool) ?? _firewallTool)
            { UseShellExecute = false })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Only a failed process start is reported; other exceptions propagate to the command.
            Message = "Could not open " + _firewallTool + ": " + ex.Message;
        }
    }
    #endregion

    public sealed partial class CategoryRow : ObservableObject
    {
        /// <summary>Malware is always blocked and cannot be switched off.</summary>
        public bool Locked => Key == "malware";

        /// <summary>
        /// Bound to the checkbox. The CategoriesChanged command saves its new value.
        /// </summary>
        [ObservableProperty] private bool _isBlocked;

        public CategoryRow(string key, string title)
        {
            Key = key;
            Title = title;
        }
        public string Key { get; }
        public string Title { get; }
    }
}
