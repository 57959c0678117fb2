using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.Services;

/// <summary>Timestamped, user-facing activity log. Timestamps render in Indian Standard Time.</summary>
public sealed class ActivityLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public ActivityLog(string? dir = null) =>
        _path = Path.Combine(dir ?? AppPaths.LogsDir, "activity.log");

    public static readonly TimeZoneInfo Ist = FindIst();

    private static TimeZoneInfo FindIst()
    {
        // If the system has no "Asia/Kolkata" zone, a fixed +5:30 zone with no daylight saving is
        // used instead. For example, 06:30 UTC renders as 12:00 PM IST.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromHours(5.5), "IST", "IST"); }
    }

    /// <summary>Invariant culture, so the activity log reads its own lines back (LogsViewModel)
    /// whatever the system's locale.</summary>
    public static string FormatIst(DateTimeOffset t) =>
        TimeZoneInfo.ConvertTime(t, Ist).ToString("dd MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + " IST";

    public void Write(string area, string message)
    {
        // The lock serialises appends from threads within this process, so lines do not
        // interleave.
        lock (_gate)
        {
            try
            {
                File.AppendAllText(_path, $"{FormatIst(DateTimeOffset.UtcNow)}\t{area}\t{message}{Environment.NewLine}");
                // Reapplied on every write because the append may have just created the file.
                AppPaths.Restrict(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* logging must never break protection */ }
        }
    }
}
