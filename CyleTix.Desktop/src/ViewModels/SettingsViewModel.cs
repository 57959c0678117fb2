/*
 * Moves application settings between the stored settings object and this screen. Load copies each
 * value into bindable properties and the two path lists, and Save writes them back, persists them
 * and passes them to the host. Load runs at construction and again whenever the screen is shown,
 * so edits that were not saved are dropped. On Linux, start-at-login follows a desktop autostart
 * entry and policy locks are read; elsewhere the native agent state supplies the login text.
 * Exclusions and custom folders are edited in memory by the commands and reach the settings only
 * on Save.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using CyleTix.Desktop.Localization;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Engine.Abstractions.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the shared services, the edition, shield state and policy lock lookups.
    /// </summary>
    private readonly MainWindowViewModel _main;
    [ObservableProperty] private bool _autoUpdate, _scanArchives, _notifications, _autoQuarantine;
    [ObservableProperty] private bool _startAtLogin, _keepInMenuBar;
    [ObservableProperty] private bool _doNotDisturb, _sound, _crashReports;
    [ObservableProperty] private bool _autoUpdateLocked, _scanArchivesLocked, _autoQuarantineLocked;
    [ObservableProperty] private bool _notificationsLocked, _crashReportsLocked, _exclusionsLocked;
    [ObservableProperty] private bool _startAtLoginLocked;
    [ObservableProperty] private bool _isManaged;
    [ObservableProperty] private int _themeIndex, _languageIndex;
    [ObservableProperty] private string _loginItemText = "";
    [ObservableProperty] private string? _selectedExclusion;
    [ObservableProperty] private string? _selectedFolder;
    public string[] Themes { get; } = new[] { L.T("mac.set.theme.system", "Match macOS"), L.T("mac.set.theme.light", "Light"), L.T("mac.set.theme.dark", "Dark") };
    public string[] Languages { get; } = L.Supported.Select(l => l.Native).ToArray();
    [ObservableProperty] private string _newExclusion = "";
    [ObservableProperty] private string _newFolder = "";
    [ObservableProperty] private string _message = "";
    public ObservableCollection<string> Exclusions { get; } = new();
    public ObservableCollection<string> CustomFolders { get; } = new();

    public SettingsViewModel(MainWindowViewModel main)
    {
        _main = main;
        Load();
    }
    /// <summary>
    /// Reloading on each show picks up changes made outside this screen, such as the Linux
    /// autostart entry, and resets any unsaved edits.
    /// </summary>
    public override Task OnShownAsync() { Load(); return Task.CompletedTask; }
    private Services.AppServices S => _main.Services;

    public string LockedTip => "Managed by your organisation's policy";

    public string DataFolder => Engine.Abstractions.AppPaths.DataDir;

    /// <summary>Real-time protection settings live on the Protection screen; Settings keeps a pointer.</summary>
    public string RealtimeNote => "Real-time, ransomware, USB and Threat Cloud settings are on the Protection screen.";

    private void Load()
    {
        var s = S.Settings;
        AutoUpdate = s.AutoUpdateDefinitions; ScanArchives = s.ScanArchives; Notifications = s.ShowNotifications;
        AutoQuarantine = s.AutoQuarantine;
        StartAtLogin = s.StartAtLogin; KeepInMenuBar = s.KeepRunningInMenuBar;
        DoNotDisturb = s.DoNotDisturb; Sound = s.PlaySoundOnDetection;
        CrashReports = s.SendCrashReports;
        // "Light" maps to index 1 and "Dark" to 2; "System" or any unknown value falls back to 0.
        ThemeIndex = s.Theme == "Light" ? 1 : s.Theme == "Dark" ? 2 : 0;
        // FindIndex gives -1 for a code not in L.Supported, and Math.Max turns that into 0, the
        // first supported language.
        LanguageIndex = Math.Max(0, Array.FindIndex(L.Supported, l => l.Code == s.Language));
        if(OperatingSystem.IsLinux()) LoadLinux();
        else LoginItemText = MacNative.AgentState() switch { 1 => "Background protection agent: enabled", 2 => "Background agent needs approval in System Settings → General → Login Items", 0 => "Background protection agent: off", _ => "Background agent is available in the installed app" };
        // The lists are refilled in place because they are get-only collections the view binds to.
        Exclusions.Clear(); foreach (var x in s.Exclusions) Exclusions.Add(x);
        CustomFolders.Clear(); foreach (var x in s.CustomFolders) CustomFolders.Add(x);
    }

    [RelayCommand]
    public void Save()
    {
        var s = S.Settings;
        s.AutoUpdateDefinitions = AutoUpdate; s.ScanArchives = ScanArchives; s.ShowNotifications = Notifications; s.AutoQuarantine = AutoQuarantine;
        // ToList gives the settings their own lists, so later edits on screen do not reach them
        // before the next Save.
        s.Exclusions = Exclusions.ToList(); s.CustomFolders = CustomFolders.ToList();
        // The change is detected before the stored value is overwritten. Assigning first would
        // make agentChanged always false and skip the autostart update.
        // On Linux the toggle shows the autostart entry, so the change is measured against the entry.
        var agentChanged = (OperatingSystem.IsLinux() ? AppAutostart.IsEnabled() : s.StartAtLogin) != StartAtLogin; s.StartAtLogin = StartAtLogin;
        s.KeepRunningInMenuBar = KeepInMenuBar;
        s.DoNotDisturb = DoNotDisturb; s.PlaySoundOnDetection = Sound;
        s.SendCrashReports = CrashReports;
        // This is the inverse of the mapping in Load, and index 0 is stored as "System".
        s.Theme = ThemeIndex == 1 ? "Light" : ThemeIndex == 2 ? "Dark" : "System";
        App.ApplyTheme(s.Theme);
        // Clamp keeps an out-of-range index valid, so -1 becomes 0 and an index past the end
        // becomes the last language.
        var newLang = L.Supported[Math.Clamp(LanguageIndex, 0, L.Supported.Length - 1)].Code;
        // The comparison happens before the overwrite and only decides which confirmation text is
        // shown.
        var langChanged = s.Language != newLang; s.Language = newLang;
        var autostartOk = true;
        // autostartOk can only turn false on the Linux path; on macOS the agent is toggled only
        // when the native helper is available.
        if(agentChanged && OperatingSystem.IsLinux()) autostartOk = SetLinuxAutostart(StartAtLogin);
        else if(agentChanged && MacNative.Available) MacNative.AgentSet(StartAtLogin);
        // A failed autostart change keeps the entry's real state in the setting and its error in Message.
        if(!autostartOk) s.StartAtLogin = StartAtLogin = AppAutostart.IsEnabled();
        // Persisting still happens after an autostart failure, so the other changes are not lost.
        var saved = S.SaveSettings();
        // With no host, the settings are only written to disk.
        S.Host?.ApplySettings(s);
        S.Log.Write("Settings", saved ? "Settings saved" : "Settings could not be saved");
        // If saving worked but autostart failed, Message keeps the autostart error set by
        // SetLinuxAutostart.
        if(!saved) Message = "Settings could not be saved to disk.";
        else if(autostartOk) Message = langChanged ? L.T("mac.set.saved.restart", "Settings saved. Quit and reopen CyleTix to change the language.") : L.T("mac.set.saved", "Settings saved.");
    }

    /// <summary>Desktop autostart and the shield service are separate things: autostart only starts the GUI when the
    /// user logs in, the service keeps running either way.</summary>
    private void LoadLinux()
    {
        bool on = AppAutostart.IsEnabled();
        StartAtLogin = on;
        // The home directory prefix is replaced with ~ for display, and the shield remark is added
        // only while the shield is on.
        LoginItemText = on ? "Starts with your desktop session (" + AppAutostart.FilePath().Replace(AppPaths.Home, "~") + ")."
                           : "Off — CyleTix starts only when you open it." + (_main.ShieldOn ? " The system-wide shield service keeps running either way." : "");

        /* Which settings a fleet policy has locked. */
        IsManaged = _main.Edition.IsManaged;
        // Each lock flag is looked up under one or more policy key names for the same setting.
        AutoUpdateLocked = _main.IsLocked("autoUpdateDefinitions", "autoUpdate", "definitionUpdates");
        ScanArchivesLocked = _main.IsLocked("scanArchives");
        AutoQuarantineLocked = _main.IsLocked("autoQuarantine");
        NotificationsLocked = _main.IsLocked("showNotifications", "notifications");
        CrashReportsLocked = _main.IsLocked("sendCrashReports", "crashReports");
        ExclusionsLocked = _main.IsLocked("exclusions");
        StartAtLoginLocked = _main.IsLocked("startAtLogin");
    }
    /// <summary>
    /// Returns false only for I/O or permission errors, after putting the reason in Message and
    /// leaving LoginItemText as it was. Any other exception reaches Save.
    /// </summary>
    private bool SetLinuxAutostart(bool on)
    {
        try
        {
            AppAutostart.Set(on);
            S.Log.Write("Settings", on ? "Autostart entry created" : "Autostart entry removed");
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {
            Message = "Could not change the autostart entry: " + ex.Message;
            return false;
        }
        LoginItemText = on ? "Starts with your desktop session (~/.config/autostart/cyletix.desktop)."
                           : "Off — CyleTix starts only when you open it.";
        return true;
    }

    [RelayCommand]
    private async Task AddExclusion()
    {
        var path = (NewExclusion ?? "").Trim();
        // An empty box opens the view's folder picker if one is set. A cancelled picker gives
        // null, which becomes "" and ends the command.
        if(path.Length == 0 && PickFolder != null) path = await PickFolder() ?? "";
        if(path.Length == 0) return;
        // Contains uses exact, case-sensitive string equality, so "/Data" and "/data" are kept as
        // separate entries.
        if(!Exclusions.Contains(path)) Exclusions.Add(path);
        NewExclusion = "";
    }
    /// <summary>Returns the chosen folder (null if the dialog was cancelled).</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    [RelayCommand]
    private void RemoveExclusion()
    {
        // With nothing selected this does nothing.
        if(SelectedExclusion != null) Exclusions.Remove(SelectedExclusion);
    }
    [RelayCommand]
    private async Task AddFolder()
    {
        var p = (NewFolder ?? "").Trim();
        if(p.Length == 0 && PickFolder != null) p = await PickFolder() ?? "";
        if(p.Length == 0) return;
        // Only custom folders must exist; exclusions accept any text. The typed path stays in the
        // box so it can be corrected.
        if(!Directory.Exists(p)) { Message = "Folder not found: " + p; return; }
        if(!CustomFolders.Contains(p)) CustomFolders.Add(p);
        NewFolder = "";
    }
    [RelayCommand]
    private void RemoveFolder()
    {
        // With nothing selected this does nothing, and the settings change only on the next Save.
        if(SelectedFolder != null) CustomFolders.Remove(SelectedFolder);
    }
}
