using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CyleTix.Engine.Abstractions.Linux;

/// Linux system cleanup: measures and reclaims package caches, the systemd
/// journal and unused Docker data.
public static class LinuxSystemCleanup
{
    /// <summary>
    /// Every part of the unit is optional, so a bare number matches with power 0. IgnoreCase lets
    /// "kB" match the same way as "KB".
    /// </summary>
    private static readonly Regex SizeRe = new(
        @"(?<n>\d+(?:\.\d+)?)\s*(?<u>[KMGTP]?i?B?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Parses a size such as "4123456 kB", "1.7G" or "2.5GiB" into bytes.
    public static long? ParseSize(string text, bool decimalUnits = false)
    {
        var m = SizeRe.Match(text.Trim());
        if (!m.Success || !double.TryParse(m.Groups["n"].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var n))
        {
            return null;
        }

        var unit = m.Groups["u"].Value.ToUpperInvariant();
        // Units with an "i" are always binary; the rest follow decimalUnits.
        double b = (decimalUnits && !unit.Contains('I')) ? 1000d : 1024d;
        // Power is the letter's place in "KMGTP" plus one, so K is 1 and P is 5. "B" alone, or no
        // unit at all, means plain bytes.
        int power = unit.Length == 0 || unit == "B" ? 0 : "KMGTP".IndexOf(unit[0]) + 1;
        // Example: "1.7G" is 1.7 × 1024³ = 1825361100.8, rounded to 1825361101. "2.5GB" with
        // decimalUnits is 2500000000, while "2.5GiB" is 2684354560 either way.
        return (long)Math.Round(n * Math.Pow(b, power));
    }

    /// The size word after "take up ..." in `journalctl --disk-usage`, e.g.
    /// "Archived and active journals take up 1.7G in the file system."
    public static long? ParseJournalDiskUsage(string text)
    {
        var m = Regex.Match(text, @"take up (?<s>\S+) (?:in the file system|on disk)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Null when the sentence is absent, e.g. when the tool printed only an error.
        return m.Success ? ParseSize(m.Groups["s"].Value) : null;
    }

    /// Parses the human table printed by `docker system df`.
    /// Size and reclaimable use decimal units.
    public static IReadOnlyList<DockerUsage> ParseDockerSystemDf(string text)
    {
        var rows = new List<DockerUsage>();
        // Carriage returns are dropped first so CRLF output splits into the same rows.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith("TYPE", StringComparison.Ordinal))
            {
                continue;
            }
            // Columns split on two or more spaces, because a cell like "1.2GB (40%)" contains a
            // single space.
            var cols = Regex.Split(t, @"\s{2,}");
            // Lines with fewer than five columns or non-numeric counts are skipped instead of
            // failing the whole parse.
            if (cols.Length < 5 || !int.TryParse(cols[1], out var total) ||
                !int.TryParse(cols[2], out var active))
            {
                continue;
            }
            // Only the text before "(" is kept, so "1.2GB (40%)" becomes 1200000000. An unparsable
            // size counts as 0.
            rows.Add(new DockerUsage(cols[0], total, active,
                ParseSize(cols[3], decimalUnits: true) ?? 0,
                ParseSize(cols[4].Split('(')[0], decimalUnits: true) ?? 0));
        }
        return rows;
    }

    /// <summary>
    /// Bytes under a directory tree, or 0 when it is missing. Inaccessible entries are skipped, and
    /// reparse points are neither counted nor followed, so an unprivileged caller can get less than
    /// the real size.
    /// </summary>
    private static long DirSize(string path)
    {
        if (!Directory.Exists(path))
        {
            return 0;
        }
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
            }))
            {
                try
                {
                    // A file removed between enumeration and this read is skipped.
                    total += f.Length;
                }
                catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>
    /// Steps are binary and formatting is invariant: 5000000 gives "4.8 MB" and 2048 gives "2 KB".
    /// </summary>
    public static string Size(long b) => b switch
    {
        >= 1 << 30 => (b / (double)(1 << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
        >= 1 << 20 => (b / (double)(1 << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        >= 1 << 10 => (b / (double)(1 << 10)).ToString("0", CultureInfo.InvariantCulture) + " KB",
        _ => b + " B",
    };

    /// Everything reclaimable that this user can measure without a helper.
    /// Privileged items (apt/dnf need root to delete) are still reported, so
    /// the UI can say what an administrator clean would do.
    public static IReadOnlyList<SystemCleanupItem> Measure()
    {
        var items = new List<SystemCleanupItem>();

        // An item appears only when both the cache directory and its tool exist.
        if (Directory.Exists("/var/cache/apt/archives") && LinuxCommand.Exists("apt-get"))
        {
            long b = DirSize("/var/cache/apt/archives");
            items.Add(new SystemCleanupItem("apt", "APT package cache",
                "Downloaded .deb files that are already installed (/var/cache/apt/archives).",
                b, Size(b), b > 0, "Clean (apt-get clean)", true));
        }
        if (Directory.Exists("/var/cache/dnf") && LinuxCommand.Exists("dnf"))
        {
            long b = DirSize("/var/cache/dnf");
            items.Add(new SystemCleanupItem("dnf", "DNF package cache",
                "Downloaded packages kept by dnf (/var/cache/dnf).",
                b, Size(b), b > 0, "Clean (dnf clean packages)", true));
        }

        if (LinuxCommand.Exists("journalctl"))
        {
            // Unprivileged this sees only the caller's own journal — usually
            // nothing — so the number may be absent rather than zero.
            var r = LinuxCommand.Run("journalctl", ["--disk-usage"], 10000);
            // Both streams are searched, so the figure is found whichever one carries it. A failed
            // start leaves it null.
            long? used = r == null ? null : ParseJournalDiskUsage(r.StdOut + "\n" + r.StdErr);
            items.Add(new SystemCleanupItem("journal", "System journal (logs)",
                "systemd keeps old log messages. Vacuuming keeps the last 14 days.",
                used, used is long u ? Size(u) + " (the part visible to you)"
                                     : "Size not readable without administrator rights",
                CanClean: true, "Keep last 14 days", true));
        }

        if (LinuxCommand.Exists("docker"))
        {
            var r = LinuxCommand.Run("docker", ["system", "df"], 15000);
            if (r is { Ok: true })
            {
                var rows = ParseDockerSystemDf(r.StdOut);
                // Volumes are left out of the reclaimable sum because the prune in CleanAsync
                // keeps them. The total still includes them.
                long reclaim = rows.Where(d => !d.Type.Contains("Volume", StringComparison.OrdinalIgnoreCase))
                                   .Sum(d => d.ReclaimableBytes);
                long total = rows.Sum(d => d.SizeBytes);
                items.Add(new SystemCleanupItem("docker", "Docker",
                    "Stopped containers, unused networks, dangling images and build cache. " +
                    "Volumes are never removed.",
                    reclaim, Size(reclaim) + " reclaimable of " + Size(total),
                    CanClean: reclaim > 0, "Prune (keeps volumes)", false));
            }
            else
            {
                items.Add(new SystemCleanupItem("docker", "Docker",
                    "Docker is installed, but the Docker daemon cannot be reached" +
                    (r is null ? "." : ": " + LinuxCommand.FirstLine(r.StdErr)),
                    null, "Not accessible", false, "Prune", false));
            }
        }
        return items;
    }

    /// Clean one item by key. Privileged ones raise a desktop authorisation
    /// prompt through LinuxCommand.PkexecAsync.
    public static async Task<(bool Ok, string Message)> CleanAsync(string key)
    {
        // Keys must match those produced by Measure. Any other key runs nothing and reports
        // "Unknown item.".
        switch (key)
        {
            case "apt":
                return Done(await LinuxCommand.PkexecAsync("apt-get", "clean").ConfigureAwait(false),
                    "APT package cache cleaned.");
            case "dnf":
                return Done(await LinuxCommand.PkexecAsync("dnf", "clean", "packages").ConfigureAwait(false),
                    "DNF package cache cleaned.");
            case "journal":
                return Done(await LinuxCommand.PkexecAsync("journalctl", "--vacuum-time=14d").ConfigureAwait(false),
                    "Journal vacuumed: logs older than 14 days were removed.");
            case "docker":
            {
                // Not behind pkexec: daemon access is granted by the docker
                // group. Volumes are deliberately never pruned here; that is
                // where data lives.
                var r = await LinuxCommand.RunAsync("docker", ["system", "prune", "-f"], 600000)
                    .ConfigureAwait(false);
                // Null means docker could not be found or started.
                if (r == null)
                {
                    return (false, "Docker is not installed.");
                }
                if (!r.Ok)
                {
                    return (false, "docker system prune failed: " + LinuxCommand.FirstLine(r.StdErr));
                }
                // The reclaimed amount is quoted as docker printed it. Without that line the
                // message simply omits it.
                var m = Regex.Match(r.StdOut, @"Total reclaimed space:\s*(.+)");
                return (true, "Docker pruned" + (m.Success ? " — reclaimed " + m.Groups[1].Value.Trim() : "")
                                 + ". Volumes were kept.");
            }
            default:
                return (false, "Unknown item.");
        }
    }

    /// <summary>
    /// On success the generic message is replaced with item-specific text. A failure message passes
    /// through unchanged.
    /// </summary>
    private static (bool, string) Done((bool ok, string msg) r, string successMessage) => r.ok ? (true, successMessage) : r;
}
