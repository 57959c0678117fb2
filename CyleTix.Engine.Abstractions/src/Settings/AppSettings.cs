using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.Engine.Abstractions.Settings;

/// <summary>
/// A recurring scheduled scan. Decides when and how often it runs.
/// </summary>
public sealed class ScheduledScanSettings
{
    /// <summary>
    /// Off by default, so NextRun returns null and IsDue false until a frequency is chosen.
    /// </summary>
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.Off;
    /// Local time the scan starts.
    public int Hour { get; set; } = 12; // noon
    public int Minute { get; set; } = 0;
    /// Used only by the Weekly schedule.
    public DayOfWeek Day { get; set; } = DayOfWeek.Sunday;
    public ScanKind Kind { get; set; }
    public DateTimeOffset? LastRunUtc { get; set; }

    /// <summary>When the next run is due, or null when the schedule is off.</summary>
    public DateTime? NextRun(DateTime nowLocal)
    {
        if (Frequency == ScheduleFrequency.Off) return null;
        // Today's date at the scheduled time. Hour and Minute are not range-checked here, so Hour
        // 25 would land at 01:00 the next day.
        var today = nowLocal.Date.AddHours(Hour).AddMinutes(Minute);
        if (Frequency == ScheduleFrequency.Daily)
            return today > nowLocal ? today : today.AddDays(1);

        // Days forward to the chosen weekday, from 0 to 6. With now a Wednesday (3) and Day a
        // Sunday (0), (0 - 3 + 7) % 7 = 4.
        int delta = ((int)Day - (int)nowLocal.DayOfWeek + 7) % 7;
        var candidate = today.AddDays(delta);
        // A slot that is today but already past moves to the same day next week.
        return candidate > nowLocal ? candidate : candidate.AddDays(7);
    }

    /// <summary>True when a scheduled scan should be running now but has not run yet.</summary>
    public bool IsDue(DateTime nowLocal)
    {
        if (Frequency == ScheduleFrequency.Off) return false;
        // With no recorded run, the reference is eight days back, longer than the weekly period,
        // so a schedule that has never run is due at once.
        var last = LastRunUtc?.ToLocalTime().DateTime ?? nowLocal.AddDays(-8);
        // Due means the first slot after the last run has passed. Several missed slots therefore
        // produce a single run.
        var next = NextRun(last);
        return next is not null && next <= nowLocal;
    }
}

/// <summary>
/// User preferences, stored as JSON in the per-user configuration directory.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Refresh virus definitions automatically.</summary>
    public bool AutoUpdateDefinitions { get; set; } = true;

    /// <summary>How often to refresh definitions, in hours. The feed seldom changes; there is
    /// no point asking for it more often than every two hours.</summary>
    public int UpdateIntervalHours { get; set; } = 2;

    /// <summary>Move what a scan finds to quarantine automatically. Off by default.</summary>
    public bool AutoQuarantine { get; set; }

    /// <summary>Scan inside archives (zip, tar, jar, ...) as well as loose files.</summary>
    public bool ScanArchives { get; set; } = true;

    /// <summary>Show a system notification when something is found.</summary>
    public bool ShowNotifications { get; set; } = true;

    /// <summary>Never scan, and never delete, anything under these paths.</summary>
    public List<string> Exclusions { get; set; } = new();

    public List<string> CustomFolders { get; set; } = new();

    /// <summary>When and how the recurring scan runs.</summary>
    public ScheduledScanSettings Schedule { get; set; } = new();

    /// <summary>Keep scanning in the background while the app is open.</summary>
    public bool RealtimeEnabled { get; set; } = true;

    /// <summary>Take the high-confidence block action automatically while protection is on.</summary>
    public bool RealtimeAutoQuarantine { get; set; } = true;

    /// <summary>Extra folders to keep watching, beyond Downloads / Desktop / Documents.</summary>
    public List<string> RealtimeExtraFolders { get; set; } = new();

    /// <summary>Scan external volumes and network shares as they appear.</summary>
    public bool WatchExternalVolumes { get; set; } = true;

    /// <summary>Scan a newly attached volume right away, or only once the user asks to.</summary>
    public bool AutoScanExternalVolumes { get; set; } = true;

    /// <summary>Watch Desktop, Documents, Pictures, Movies and Music for suspicious changes.</summary>
    public bool RansomwareProtection { get; set; } = true;

    /// <summary>Folders whose contents must not be changed by anything except a signed Apple binary.</summary>
    public List<string> ProtectedFolders { get; set; } = new();

    /// <summary>Anonymous malicious-domain lookups against CyleTix's threat cloud. No file contents.</summary>
    public bool ThreatCloudEnabled { get; set; } = true;

    /// <summary>Web protection. Off until the user opts in: it reads outbound destinations.</summary>
    public bool WebProtectionEnabled { get; set; } = false;

    /// <summary>Domains and web addresses the user has blocked, e.g. "badsite.example".</summary>
    public List<string> BlockedDomains { get; set; } = new();
    public List<string> AllowedDomains { get; set; } = new();
    public List<string> BlockedCategories { get; set; } = new();

    /// <summary>Check for a new CyleTix build once a day while the app runs.</summary>
    public bool AutoCheckAppUpdates { get; set; } = true;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }

    /// <summary>The last time the app itself was checked for a newer build.</summary>
    public DateTimeOffset? LastAppUpdateCheckUtc { get; set; }

    /// <summary>
    /// Open the app at login so protection starts without anyone launching it. On by default:
    /// a protection layer that only runs while its window is open is not protecting anything
    /// for most people. Removable from Settings or the menu.
    /// </summary>
    public bool StartAtLogin { get; set; } = true;

    /// <summary>
    /// Closing the window leaves the app running in the menu bar and finishes a scan that is
    /// already in progress. Off quits outright.
    /// </summary>
    public bool KeepRunningInMenuBar { get; set; } = true;

    /// <summary>Mirror the macOS light / dark setting, or fix either one.</summary>
    public string Theme { get; set; } = "System"; // System | Light | Dark

    /// <summary>Interface language: "en" or "hi". Pack-driven, so more languages need no code change.</summary>
    public string Language { get; set; } = "en";

    /// <summary>Send an anonymous crash report, so real-world problems can be diagnosed.</summary>
    public bool SendCrashReports { get; set; } = false;

    /// <summary>
    /// Ring when something is caught. Off by default: a security app that surprises with
    /// sound becomes one the user mutes, which is worse.
    /// </summary>
    public bool PlaySoundOnDetection { get; set; } = false;

    /// <summary>
    /// Suppress notifications entirely while the Mac is presenting or screen-sharing.
    /// Scans, protection and updates are unchanged — only the popups stop.
    /// </summary>
    public bool DoNotDisturb { get; set; } = false;

    /// <summary>
    /// Enums are written by name, such as "Weekly", rather than as numbers, so the file stays
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static AppSettings Load(string? path = null)
    {
        path ??= AppPaths.SettingsFile;
        try
        {
            // A missing file yields defaults without touching the disk. A JSON null also falls
            // back to defaults.
            if (!File.Exists(path)) return new AppSettings();
            // Properties absent from the file keep the defaults set above, so a file missing some
            // keys still loads.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(path), Json) ?? new AppSettings();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // A corrupt settings file is not worth refusing to start over.
            return new AppSettings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= AppPaths.SettingsFile;
        // Serialized with the same options Load reads, so enum names round-trip.
        AppPaths.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }

    /// <summary>Result of the most recent completed scan, for the status display.</summary>
    public DateTimeOffset? LastScanUtc { get; set; }
    public int LastScanThreats { get; set; }

    /// <summary>Whether the threats from the last scan were already dealt with.</summary>
    public bool LastScanResolved { get; set; }
    public int LastScanFiles { get; set; }
}

/// <summary>
/// What a scan walks by default.
/// </summary>
public static class ScanScopes
{
    /// <summary>Where malware actually lands: the things run automatically and the folders
    /// plugged in or downloaded into.</summary>
    public static IReadOnlyList<string> Quick()
    {
        var home = AppPaths.Home;
        var candidates = new List<string>
        {
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "Desktop"),
            Path.Combine(home, "Documents"),
            Path.TrimEndingDirectorySeparator(Path.GetTempPath()),
        };
        // LaunchAgents holds per-user items that launchd starts at login, which makes it a common
        // persistence location.
        if (OperatingSystem.IsMacOS())
            candidates.Add(Path.Combine(home, "Library", "LaunchAgents"));
        if (OperatingSystem.IsLinux())
        {
            // Where per-user autostart entries live, and the conventional shared temp.
            candidates.Add(Path.Combine(home, ".config", "autostart"));
            candidates.Add("/tmp");
        }
        // Folders that do not exist are dropped silently, so the list can be empty. Distinct
        // compares the path strings exactly.
        return candidates.Where(Directory.Exists).Distinct().ToList();
    }

    /// <summary>The whole user folder. On macOS this needs the user's grant of Files and Folders
    /// access, which the app requests rather than silently failing.</summary>
    public static IReadOnlyList<string> Full()
    {
        // The home folder already contains the Downloads, Desktop and Documents folders that Quick
        // walks, so they are not listed again.
        var candidates = new List<string> { AppPaths.Home };
        if (OperatingSystem.IsMacOS())
            candidates.AddRange(new[]
            {
                "/Applications",
                "/Library/LaunchAgents",
                "/Library/LaunchDaemons",
                "/Users/Shared",
            });
        if (OperatingSystem.IsLinux())
            candidates.AddRange(new[]
            {
                "/opt", "/usr/local", "/tmp", "/var/tmp",
                "/media", "/mnt",
            });
        // As with Quick, missing folders are dropped and exact duplicate strings are removed.
        return candidates.Where(Directory.Exists).Distinct().ToList();
    }
}
