using System.IO;
using System.Runtime.Versioning;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Package-update awareness. Not <c>#if</c>-guarded; the type is shared. Applying
/// updates happens through the desktop's own updater (no pkexec, no
/// install, no sudo).
///
/// WHY "LIKELY" AND NOT "VULNERABLE": we compare the installed version to the
/// repository on THIS machine only. We do not query any vendor, because that would
/// send a package list (which finger-prints the machine) off-device, and because a
/// list without versions cannot be compared at all.
/// </summary>
[SupportedOSPlatform("linux")]
public static class PackageUpdates
{
    /// <summary>
    /// <c>apt list --upgradable</c>: ends with <c>/&lt;suite&gt;</c>, where the suite
    /// is a comma list such as <c>noble-security,noble-updates</c>. A package is from
    /// a Security pocket if ANY suite ends with <c>-security</c>.
    /// </summary>
    public static (int Total, int Security) ParseAptList(string text)
    {
        int total = 0, security = 0;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            // Skip banners and metadata helpers: "Listing...", "WARNING ...",
            // and the "N:" note for a package we cannot choose between.
            if (line.Length == 0 || line.StartsWith("Listing", StringComparison.Ordinal)
                || line.StartsWith("WARNING", StringComparison.Ordinal)
                || line.StartsWith("N:", StringComparison.Ordinal))
                continue;

            int slash = line.IndexOf('/');
            // A row needs a '/' after at least one character and the word "upgradable"; any other
            // leftover line is ignored rather than counted.
            if (slash <= 0 || !line.Contains("upgradable", StringComparison.Ordinal))
                continue;

            total++;
            int space = line.IndexOf(' ', slash);
            // The suite is the text between the first '/' and the next space. A line with no space
            // after the slash gets an empty suite, so it counts toward Total but never toward
            // Security. Example: "openssl/noble-updates,noble-security 3.0.13 amd64 [upgradable
            // from: 3.0.10]" gives the suites "noble-updates,noble-security", which counts as one
            // Security update.
            string suites = space > slash ? line[(slash + 1)..space] : "";
            if (suites.Split(',').Any(s => s.EndsWith("-security", StringComparison.Ordinal)
                || s == "security"))
                security++;
        }
        return (total, security);
    }

    /// <summary>
    /// <c>/usr/lib/update-notifier/apt-check</c> prints <c>total;security</c> to its
    /// STDERR. Returns null when the output is not in that form.
    /// </summary>
    public static (int Total, int Security)? ParseAptCheck(string text)
    {
        // Example: "12;3" gives (12, 3). "12;3;1", empty text or a non-number gives null.
        var parts = text.Trim().Split(';');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out int total)
            || !int.TryParse(parts[1], out int sec))
            return null;
        return (total, sec);
    }

    /// <summary>
    /// <c>dnf check-update</c>: 0 = no updates, 100 = updates available, 1 = error.
    /// The listing is everything between the blank line that ends the header and the
    /// "Obsoleting Packages" / "Security:" section that some versions append.
    /// Returns null when dnf actually failed (repo unreachable, lock held, …) — a
    /// failure must not be reported as "0 updates".
    /// </summary>
    public static int? ParseDnfCheckUpdate(string stdout, int exitCode)
    {
        if (exitCode == 0) return 0;
        // Any exit other than 0 or 100 yields null, so a failed run can never read as "no
        // updates".
        if (exitCode != 100) return null;

        int count = 0;
        bool wrappedName = false;
        foreach (string raw in stdout.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Some dnf versions append further sections once the table is over.
            // Counting past either section would count their entries as updates.
            if (line.StartsWith("Obsoleting", StringComparison.Ordinal)
                || line.StartsWith("Security:", StringComparison.Ordinal))
                break;
            if (line.StartsWith("Last metadata", StringComparison.Ordinal)) continue;

            // A row is "name.arch  version  repo": three columns, arch always has a '.'.
            // When the name is long, dnf wraps the row: "name.arch" alone on one line and
            // "version  repo" on the next; that pair counts once.
            var cols = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Example: "bash.x86_64  5.2.26-3.fc40  updates" has three columns with a dot in the
            // first, so it counts once.
            if ((cols.Length >= 3 && cols[0].Contains('.')) || (wrappedName && cols.Length == 2))
                count++;
            wrappedName = cols.Length == 1 && cols[0].Contains('.');
        }
        return count;
    }

    /// <summary>
    /// <c>dnf updateinfo list --security -q</c>, when cached updateinfo exists. Counts
    /// advisory LINES; one package can carry several advisories.
    /// </summary>
    public static int ParseDnfSecurity(string stdout) =>
        stdout.Replace("\r", "").Split('\n')
              .Count(l => l.Contains("/Sec.", StringComparison.Ordinal)
                       || l.Contains(" security ", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("Important/Sec", StringComparison.Ordinal));

    /// <summary>
    /// <c>zypper list-updates</c>, run with <c>--no-refresh</c> so it inspects the
    /// cached metadata instead of performing a network refresh.
    /// </summary>
    public static int ParseZypper(string stdout) =>
        stdout.Replace("\r", "").Split('\n')
              .Count(l => l.TrimStart().StartsWith("v ", StringComparison.Ordinal)
                       && l.Contains('|'));

    public static PackageUpdateReport Check()
    {
        // Debian-likes.
        if (LinuxCommand.Exists("apt-get") || LinuxCommand.Exists("apt"))
        {
            // The cheap path first: update-notifier maintains exactly this table and
            // prints "total;security" to stderr. It is absent on minimal installs.
            string notifier = "/usr/lib/update-notifier/apt-check";
            if (File.Exists(notifier))
            {
                CommandResult? a = LinuxCommand.Run(notifier, timeoutMs: 60000);
                // Both streams are joined, so a "total;security" answer on stdout is still read.
                // Any other answer falls through to apt list rather than being reported.
                if (a is { Ok: true } && ParseAptCheck(a.StdErr + a.StdOut) is { } counts)
                    return new PackageUpdateReport("apt", counts.Total, counts.Security,
                        "From the local package lists (refreshed by your system's updater).");
            }
            // With no package lists downloaded apt knows no versions, and "0 upgradable" would
            // read as up to date.
            string lists = "/var/lib/apt/lists";
            if (!Directory.Exists(lists) || !Directory.EnumerateFiles(lists, "*_Packages*").Any())
                return new PackageUpdateReport("apt", null, null,
                    "The package lists have not been downloaded yet; refresh them with your software updater (apt update).");
            CommandResult? r = LinuxCommand.Run("apt", new[] { "list", "--upgradable" }, timeoutMs: 60000);
            // A non-zero exit still counts when stdout has text, because the listing is parsed
            // anyway. A null result or a timeout is reported as no answer, never as zero updates.
            if (r is { TimedOut: false } && (r.ExitCode == 0 || r.StdOut.Length > 0))
            {
                var (upgradable, sec) = ParseAptList(r.StdOut);
                return new PackageUpdateReport("apt", upgradable, sec,
                    "From the local package lists (refreshed by your system's updater).");
            }
            return new PackageUpdateReport("apt", null, null, "apt did not answer.");
        }

        // Fedora / RHEL family. Exit 100 means "updates available" — an error exit
        // would be a different code.
        if (LinuxCommand.Exists("dnf"))
        {
            CommandResult? r = LinuxCommand.Run("dnf",
                new[] { "check-update", "-q", "-C" }, timeoutMs: 90000);
            if (r is null || r.TimedOut)
                return new PackageUpdateReport("dnf", null, null, "dnf did not answer in time.");
            // A null total skips the security query, and the message then points to refreshing the
            // cache.
            int? total = ParseDnfCheckUpdate(r.StdOut, r.ExitCode);
            int? sec = null;

            // Only read security advisories when updates ARE pending; running
            // updateinfo on a fully-updated machine is wasted time.
            if (total is > 0)
            {
                CommandResult? s = LinuxCommand.Run("dnf",
                    new[] { "updateinfo", "list", "--security", "-q", "-C" },
                    timeoutMs: 90000);
                if (s is { Ok: true })
                    sec = ParseDnfSecurity(s.StdOut);
            }
            return new PackageUpdateReport("dnf", total, sec,
                total is null
                    ? "The package cache is empty or out of date; open the Software Updater to refresh it."
                    : "From the cached repository metadata.");
        }

        if (LinuxCommand.Exists("zypper"))
        {
            CommandResult? r = LinuxCommand.Run("zypper",
                new[] { "--non-interactive", "--no-refresh", "list-updates" },
                timeoutMs: 90000);
            // Any non-zero exit is reported as no answer, without counting.
            if (r is null || r.TimedOut || r.ExitCode != 0)
                return new PackageUpdateReport("zypper", null, null, "zypper did not answer.");
            return new PackageUpdateReport("zypper", ParseZypper(r.StdOut), null,
                "From the cached repository metadata.");
        }

        // No supported package manager was found, so both counts stay null.
        return new PackageUpdateReport("none", null, null,
            "");
    }

    /// <summary>
    /// The first desktop updater that is installed.
    /// <paramref name="which"/> is injected so a test can ask "what would be opened
    /// on a GNOME box" from a Windows host.
    /// </summary>
    public static UpdaterApp? FindUpdater(Func<string, string?>? which = null)
    {
        // With no injected lookup, the real PATH search is used.
        which ??= LinuxCommand.Which;
        // Order is preference: the first candidate whose program is found wins, so update-manager
        // beats gnome-software when both are installed. Returns null when none is found.
        return new[]
        {
            // Ubuntu's own front end — the one people recognise as "the update app".
            new UpdaterApp("Software Updater", "update-manager", Array.Empty<string>()),
            new UpdaterApp("Update Manager", "mintupdate", Array.Empty<string>()),
            new UpdaterApp("GNOME Software", "gnome-software", new[] { "--mode=updates" }),
            new UpdaterApp("Discover", "plasma-discover", new[] { "--mode", "update" }),
            new UpdaterApp("Package Updater", "gpk-update-viewer", Array.Empty<string>()),
        }.FirstOrDefault(c => which(c.Program) is not null);
    }
}
