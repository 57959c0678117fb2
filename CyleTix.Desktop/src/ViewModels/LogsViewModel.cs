/*
 * Builds the activity log screen by merging structured protection history, Linux-only rows and
 * legacy tab-separated lines from activity.log into one sequence. Reload then filters that
 * sequence by category and search text, sorts it newest first, keeps at most 500 rows, and
 * refreshes a stats line with detections, Vault items and last scan time. Reload runs when the
 * view is shown and whenever FilterIndex or Search changes. Export writes the rows currently shown
 * as tab-separated text, using the SaveFile callback, which the host must set or export does
 * nothing.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Desktop.Services;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.ViewModels;

public sealed record UsageRow(string Name, string SizeText, double Fraction);

public sealed record LogRow(string When, string Source, string Message, IBrush KindBrush, string Kind);

public sealed partial class LogsViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Services are read through the main view model on every access, not captured at construction.
    /// </summary>
    private AppServices S => _main.Services;

    /// <summary>Suggests a file name and resolves to the chosen path, or null if cancelled (Files/storage seam).</summary>
    public Func<string, Task<string?>>? SaveFile { get; set; }

    public ObservableCollection<LogRow> Rows { get; } = new();
    /// <summary>
    /// Reload maps FilterIndex into this array, so on Linux the extra "Shield service" entry shifts
    /// every later index by one.
    /// </summary>
    public string[] Filters { get; } = OperatingSystem.IsLinux()
        ? new[] { "All", "Detections", "Real-time", "Shield service", "Scans", "Updates", "USB", "Web" }
        : new[] { "All", "Detections", "Real-time", "Scans", "Updates", "USB", "Web" };
    [ObservableProperty] private int _filterIndex;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _stats = "";
    [ObservableProperty] private string _message = "";

    public LogsViewModel(MainWindowViewModel main) => _main = main;

    public override Task OnShownAsync() { Reload(); return Task.CompletedTask; }

    partial void OnFilterIndexChanged(int value) => Reload();
    partial void OnSearchChanged(string value) => Reload();

    // Structured events (with Kind) first, then legacy plain-text lines for back-compat.
    private IEnumerable<(DateTimeOffset Time, string Source, string Message, string Kind)> All()
    {
        // Each Kind is yielded as its enum name, so Reload can compare it with strings such as
        // "Quarantined".
        foreach (var e in S.History.Read(2000))
            yield return (e.TimeUtc, e.Source, e.Message, e.Kind.ToString());

        if (OperatingSystem.IsLinux())
            foreach (var e in LinuxLogs.Rows())
                yield return e;

        // Plain-text legacy logs (pre-structured) – kept so older activity still shows.
        var file = Path.Combine(AppPaths.LogsDir, "activity.log");
        if (!File.Exists(file)) yield break;
        string[] lines;
        try
        {
            // FileShare.ReadWrite allows reading while another writer still has the file open.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var r = new StreamReader(fs);
            lines = r.ReadToEnd().Split('\n');
        }
        catch (IOException) { yield break; }
        // Reversing first keeps the last 2000 lines of the file; a trailing empty line fails the
        // field-count check below.
        foreach (var line in lines.Reverse().Take(2000))
        {
            var parts = line.Split('\t');
            // Lines with fewer than three tab fields, or with one of these sources, are skipped.
            if (parts.Length < 3 || parts[1] is "Notify" or
                "Real-time" or "Ransomware protection" or "USB protection" or "Endpoint Security") continue;
            DateTime dt;
            // " IST" is stripped and the rest parsed in the invariant culture with a fixed +5:30
            // offset; an unparseable time becomes MinValue, which sorts last and displays as an
            // empty When.
            var t = DateTime.TryParseExact(parts[0].Replace(" IST", ""), "dd MMM yyyy, h:mm tt",
                         System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.None, out dt)
                ? new DateTimeOffset(dt, TimeSpan.FromHours(5.5)) : DateTimeOffset.MinValue;
            yield return (t, parts[1], parts[2], "Info");
        }
    }

    public void Reload()
    {
        var all = All().ToList();
        // Detections are counted over the whole history up to MaxLines regardless of filter or
        // search; on Linux, Shield rows are added.
        var detections = S.History.Read(CyleTix.Engine.Abstractions.Protection.ProtectionHistory.MaxLines)
            .Count(e => e.Kind is CyleTix.Engine.Abstractions.Protection.ProtectionEventKind.Quarantined
                                or CyleTix.Engine.Abstractions.Protection.ProtectionEventKind.Detected)
            + (OperatingSystem.IsLinux() ? all.Count(e => e.Source == "Shield") : 0);
        Stats = $"{detections} threat(s) recorded · {S.Vault.List().Count} item(s) in the Vault · last scan "
              + (S.Settings.LastScanUtc is DateTimeOffset ld ? ActivityLog.FormatIst(ld) : "never");

        // Clamping keeps a stale or negative index usable, e.g. -1 maps to "All".
        var filter = Filters[Math.Clamp(FilterIndex, 0, Filters.Length - 1)];
        var rows = all
            .Where(e => filter switch
            {
                "Detections" => e.Kind is "Quarantined" or "Detected" or "QuarantineFailed" or "RansomwareSuspected",
                "Real-time" => e.Source is "Real-time" or "Endpoint Security" or "Ransomware protection"
                                or "Protection" or "Agent" or "Shield" or "Shield service",
                "Shield service" => e.Source is "Shield" or "Shield service",
                "Scans" => e.Source is "Scan" or "Schedule" or "Scheduled scan" or "Quarantine",
                "Updates" => e.Source is "Update" or "AppUpdate",
                "USB" => e.Source is "USB" or "USB protection",
                "Web" => e.Source == "Web",
                _ => true,
            })
            .Where(e => Search.Length == 0
                || e.Message.Contains(Search, StringComparison.OrdinalIgnoreCase)
                || e.Source.Contains(Search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Time)
            .Take(500);

        // The collection is refilled in place so bindings to Rows stay attached.
        Rows.Clear();
        foreach (var e in rows)
        {
            // Quarantined rows get one brush, the other detection kinds a second, everything else
            // a third.
            var color = e.Kind == "Quarantined" ? "#1D9E75"
                      : e.Kind is "Detected" or "QuarantineFailed" or "RansomwareSuspected" ? "#D7443E"
                      : "#5B6B82";
            Rows.Add(new LogRow(
                e.Time == DateTimeOffset.MinValue ? "" : ActivityLog.FormatIst(e.Time),
                e.Source, e.Message, Brush.Parse(color), e.Kind));
        }
    }

    [RelayCommand]
    private async Task Export()
    {
        // Exports Rows, so the current filter, search and 500-row cap apply to the file.
        var text = string.Join("\n", Rows.Select(r => r.When + "\t" + r.Source + "\t" + r.Message));
        // A null SaveFile or a cancelled dialog returns without writing; the suggested name uses
        // local time to the minute.
        var path = SaveFile is null ? null : await SaveFile("CyleTix-log-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt");
        if (path is null) return;
        await File.WriteAllTextAsync(path, text);
        Message = "Saved " + Rows.Count + " entries to " + Path.GetFileName(path);
    }
}
