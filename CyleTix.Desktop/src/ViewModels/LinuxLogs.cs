/*
 * Builds Linux log rows as (time, source, message, kind) tuples. Shield events read through
 * ShieldStatusReader come first, followed by lines from the cyletix-shield systemd journal,
 * fetched with journalctl and parsed by ParseJournal. Journal rows are kept in a static cache for
 * 30 seconds, and every call shares that cache.
 */
using System.Globalization;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Desktop.ViewModels;

/// <summary>Log rows on Linux, in the same (time, source, message, kind) shape as the activity log's own rows.</summary>
public static class LinuxLogs
{
    /// <summary>
    /// Holds the time of the last journal read and the rows it produced. It is null until Journal
    /// first runs.
    /// </summary>
    private static (DateTimeOffset Fetched, List<(DateTimeOffset, string, string, string)> Rows)? _journalCache;

    /// <summary>
    /// This is an iterator, so nothing is read until it is enumerated. The journal is consulted
    /// only after every shield event has been yielded.
    /// </summary>
    public static IEnumerable<(DateTimeOffset Time, string Source, string Message, string Kind)> Rows()
    {
        foreach (var e in ShieldStatusReader.ReadEvents(max: 500))
        {
            // Any action containing "quarantin", in any case, marks the row as Quarantined. Every
            // other action counts as Detected.
            var quarantined = e.Action.Contains("quarantin", StringComparison.OrdinalIgnoreCase);
            // An event with no time gets DateTimeOffset.MinValue. The action is appended after a
            // dash only when it is non-empty.
            yield return (
                e.TimeUtc ?? DateTimeOffset.MinValue,
                "Shield",
                $"{e.Threat} in {e.Path}" + (e.Action.Length > 0 ? $" — {e.Action}" : ""),
                quarantined ? "Quarantined" : "Detected");
        }

        foreach (var r in Journal())
        {
            yield return r;
        }
    }

    private static List<(DateTimeOffset, string, string, string)> Journal()
    {
        // Rows fetched less than 30 seconds ago are reused, and callers receive that same list
        // instance.
        if (_journalCache is { } cached && DateTimeOffset.UtcNow - cached.Fetched < TimeSpan.FromSeconds(30))
        {
            return cached.Rows;
        }

        var rows = new List<(DateTimeOffset, string, string, string)>();
        // If the service is not installed, or the command does not report Ok, an empty list is
        // still cached, so nothing is retried for 30 seconds.
        if (ShieldStatusReader.IsInstalled())
        {
            // Asks for the last 200 lines of the unit in short-iso format, the stamp form that
            // ParseJournal reads.
            var result = LinuxCommand.Run("journalctl", ["-u", "cyletix-shield",
                "-n", "200", "--no-pager", "-o", "short-iso"], 8000);
            if (result is { Ok: true })
            {
                rows.AddRange(ParseJournal(result.StdOut).Select(line => (line.Time, "Shield service", line.Message, "Info")));
            }
        }

        _journalCache = (DateTimeOffset.UtcNow, rows);
        return rows;
    }

    /// <summary>Cuts off the fixed system prefix ("2026-07-01T08:12:31+02:00 laptop cyletix-shield[812]: ") and takes the rest as the event's message.</summary>
    public static IReadOnlyList<(DateTimeOffset Time, string Message)> ParseJournal(string text)
    {
        var rows = new List<(DateTimeOffset, string)>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            // Blank lines and lines starting with "--" carry no event and are skipped.
            if (raw.Length == 0 || raw.StartsWith("--", StringComparison.Ordinal)) continue;
            var space = raw.IndexOf(' ');
            if (space <= 0) continue;
            var stampText = raw[..space];
            // A numeric offset without a colon gets one inserted before parsing, so "+0200"
            // becomes "+02:00". An offset already written as "+02:00" has a digit at [^5], and a
            // trailing "Z" is not a digit, so both are left as they are.
            if (stampText.Length > 5 && (stampText[^5] == '+' || stampText[^5] == '-') && char.IsDigit(stampText[^1]))
            {
                stampText = stampText[..^2] + ":" + stampText[^2..];
            }
            // A line whose first word is not a timestamp is dropped. A stamp without an offset is
            // read as UTC.
            if (!DateTimeOffset.TryParse(stampText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp)) continue;
            var cut = raw.IndexOf("]: ", space, StringComparison.Ordinal);
            // Without "]: ", cut is placed one character before ": " so that cut + 3 lands just
            // after it. If neither marker exists, cut is -2, and the whole text after the
            // timestamp becomes the message.
            if (cut < 0) cut = raw.IndexOf(": ", space, StringComparison.Ordinal) - 1;
            var message = cut > 0 ? raw[(cut + 3)..] : raw[(space + 1)..];
            rows.Add((stamp, message.Trim()));
        }
        return rows;
    }

}
