using System.Collections.Generic;
using System.IO;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Mechanisms Linux malware uses to come back after a reboot, plus root-kit footprints.
///
/// Most of this needs no special rights: a normal account can read its own home directory:
///  - cron jobs that download or decode something and run it with /bin/sh
///  - systemd units pointing at files in /tmp or a hidden folder
///  - autostart entries, SSH authorised keys with forced commands or extra keys
///  - shell start-up files that run a command every time you log in
///  - programs running from a temporary folder, set-user-ID programs in temporary folders
/// Reading /etc (preload, cron.d, systemd) and scanning /proc need a little more access
/// and are skipped if they are not readable. A rootkit cannot be fully detected from here,
/// so only a tainted kernel is reported as a hint.
/// </summary>
public sealed class PersistenceScanner
{
    private readonly string _home;
    private readonly string _root;

    public bool RunCommands { get; set; } = true;
    public bool ScanProcesses { get; set; } = true;

    /// <summary><paramref name="root"/> is a sandbox prefix, empty on a real machine.</summary>
    public PersistenceScanner(string? home = null, string root = "")
    {
        _home = home ?? AppPaths.Home;
        // A sandbox root of "/sb/" gives R("/etc/crontab") = "/sb/etc/crontab". The home-based
        // paths below are not prefixed.
        _root = root.TrimEnd('/');
    }

    private string R(string abs) => _root + abs;

    private static IEnumerable<string> FilesIn(string dir, string pattern = "*")
    {
        if (!Directory.Exists(dir)) return [];
        try
        {
            // ToList runs the symlink filter inside the try, so IO errors while enumerating are
            // caught here. Symlinked files are dropped, so a link cannot make the scan read a file
            // outside the folder.
            return Directory.GetFiles(dir, pattern)
                .Where(f => new FileInfo(f).LinkTarget is null)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public IReadOnlyList<SecurityFinding> Scan(CancellationToken ct = default)
    {
        var results = new List<SecurityFinding>();

        // ---- cron ----------------------------------------------------------------------
        foreach (string path in new[] { R("/etc/crontab") }
            .Concat(FilesIn(R("/etc/cron.d"))))
        {
            string? text = LinuxCommand.ReadText(path, 512 * 1024);
            if (text is not null)
                results.AddRange(PersistenceRules.CheckCrontab(text, path, systemFormat: true));
        }
        foreach (string path in FilesIn(R("/var/spool/cron/crontabs"))
                     .Concat(FilesIn(R("/var/spool/cron"))))
        {
            string? text = LinuxCommand.ReadText(path, 512 * 1024);
            if (text is not null)
                results.AddRange(PersistenceRules.CheckCrontab(text, path, systemFormat: false));
        }
        if (RunCommands)
        {
            // Reads the current user's crontab even when the spool directory is not readable. A
            // failed run adds nothing.
            CommandResult? crontab = LinuxCommand.Run("crontab", new[] { "-l" }, 5000);          // current user
            if (crontab is { Ok: true })
                results.AddRange(PersistenceRules.CheckCrontab(crontab.StdOut,
                    "crontab -l (your crontab)", systemFormat: false));
        }

        // Cancellation is checked only between sections, so a section already started runs to its
        // end.
        ct.ThrowIfCancellationRequested();

        // ---- systemd units --------------------------------------------------------------
        foreach (string dir in new[] { R("/etc/systemd/system"),
                                       Path.Combine(_home, ".config", "systemd", "user") })
        {
            // The suffix match is case-sensitive, so ".Service" files are not read.
            foreach (string path in FilesIn(dir).Where(x =>
                         x.EndsWith(".service", StringComparison.Ordinal) ||
                         x.EndsWith(".timer", StringComparison.Ordinal)))
            {
                string? text = LinuxCommand.ReadText(path, 256 * 1024);
                if (text is not null)
                    results.AddRange(PersistenceRules.CheckUnit(text, path));
            }
        }

        // ---- autostart -------------------------------------------------------------------
        foreach (string path in FilesIn(Path.Combine(_home, ".config", "autostart"), "*.desktop"))
        {
            string? text = LinuxCommand.ReadText(path, 256 * 1024);
            if (text is null) continue;
            if (!DesktopEntry.Parse(text).TryGetValue("Exec", out string? cmd)) continue;

            // All hits for one entry merge into a single finding that carries the highest severity
            // and every reason.
            var hits = PersistenceRules.CheckCommand(cmd);
            if (hits.Count > 0)
                results.Add(new SecurityFinding(
                    hits.Max(h => h.Severity),
                    "Suspicious autostart entry",
                    string.Join("; ", hits.Select(h => h.Why)) + ": " + cmd,
                    path));
        }

        ct.ThrowIfCancellationRequested();

        // ---- ld.so.preload ---------------------------------------------------------------
        string preloadPath = R("/etc/ld.so.preload");
        if (PersistenceRules.CheckLdSoPreload(LinuxCommand.ReadText(preloadPath, 64 * 1024), preloadPath)
            is { } preload)
            results.Add(preload);

        // ---- shell startup files -----------------------------------------------------------
        foreach (string name in new[] { ".bashrc", ".profile", ".bash_profile", ".bash_login", ".zshrc", ".zprofile" })
        {
            string path = Path.Combine(_home, name);
            string? text = LinuxCommand.ReadText(path, 1024 * 1024);
            if (text is not null)
                results.AddRange(PersistenceRules.CheckShellRc(text, path));
        }

        // ---- SSH authorised keys --------------------------------------------------------------
        string authorized = Path.Combine(_home, ".ssh", "authorized_keys");
        string? keysText = LinuxCommand.ReadText(authorized, 1024 * 1024);
        if (keysText is not null)
        {
            (int total, int forced) = PersistenceRules.CountAuthorizedKeys(keysText);
            // An empty key file gives no finding. Keys alone are Low, and any forced command
            // raises the finding to Medium.
            if (total > 0)
                results.Add(new SecurityFinding(
                    forced > 0 ? FindingSeverity.Medium : FindingSeverity.Low,
                    $"{total} SSH key(s) can log in to this account",
                    "Anyone holding the matching private key can log in as you over SSH"
                        + (forced > 0 ? $"; {forced} key(s) run a forced command" : "")
                        + ". Remove keys you do not recognise.",
                    authorized));
        }

        ct.ThrowIfCancellationRequested();

        // ---- set-user-ID programs in temporary folders ------------------------------------------
        if (!OperatingSystem.IsWindows())
        {
            foreach (string dir in new[] { R("/tmp"), R("/dev/shm"), R("/var/tmp") })
            {
                foreach (string path in SafeWalk(dir, maxDepth: 3))
                {
                    try
                    {
                        UnixFileMode mode = File.GetUnixFileMode(path);
                        // SUID or SGID program sitting in a shared temp folder.
                        if ((mode & (UnixFileMode.SetUser | UnixFileMode.SetGroup)) != 0)
                            results.Add(new SecurityFinding(
                                FindingSeverity.High,
                                "Set-user-ID program in a temporary folder",
                                "A program that runs with its owner's rights (SUID/SGID) sits in a temporary folder. " +
                                "Attackers use this to keep root access.", path));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        // ---- processes ------------------------------------------------------------------------
        if (ScanProcesses && Directory.Exists(R("/proc")))
        {
            int shown = 0;
            foreach (string pidDir in SafeDirs(R("/proc")))
            {
                string pidText = Path.GetFileName(pidDir);
                // Skips non-numeric entries such as "self", and this process itself.
                if (!int.TryParse(pidText, out int pid) || pid == Environment.ProcessId) continue;

                string? exeLink;
                // Another account's process can refuse reading its exe link. That process is
                // skipped rather than aborting the scan.
                try { exeLink = new FileInfo(Path.Combine(pidDir, "exe")).LinkTarget; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (exeLink is null) continue;

                SecurityFinding? f = PersistenceRules.CheckProcessExe(
                    pid, LinuxCommand.ReadText(Path.Combine(pidDir, "comm"), 256), exeLink);
                if (f is null) continue;
                // The counter only moves for Low findings, so the first five Low ones are kept and
                // higher severities are always added. Eight Low hits give five findings.
                if (f.Severity == FindingSeverity.Low && ++shown > 5) continue;   // keep the list of low findings short
                results.Add(f);
            }
        }
        if (PersistenceRules.CheckTaint(LinuxCommand.ReadText(R("/proc/sys/kernel/tainted"), 64)) is { } taint)
            results.Add(taint);

        // Most severe first, then titles in ordinal order. OrderBy is stable, so equal titles keep
        // the order they were found in.
        return results.OrderByDescending(x => x.Severity).ThenBy(x => x.Title, StringComparer.Ordinal).ToList();
    }

    /// <summary>Immediate subdirectories, ignoring ones the current account cannot see.</summary>
    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.GetDirectories(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Walks a directory tree without following symlinks, with a depth limit and a cap on the
    /// number of entries so a large tree cannot run away.
    /// </summary>
    private static IEnumerable<string> SafeWalk(string root, int maxDepth)
    {
        if (!Directory.Exists(root)) yield break;
        var stack = new Stack<(string Path, int Depth)>();
        stack.Push((root, 0));
        int seen = 0;
        // Every entry counts towards the cap, including directories and symlinks. The cap is
        // checked only between directories, so the last directory listed can push seen past
        // 20,000.
        while (stack.Count > 0 && seen < 20_000)
        {
            (string dir, int depth) = stack.Pop();
            FileSystemInfo[] entries;
            try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (FileSystemInfo entry in entries)
            {
                seen++;
                // Symlinked directories are never entered, so link loops or links pointing out of
                // the temp folder cannot widen the walk.
                if (entry.LinkTarget is not null) continue;        // symlink
                if (entry is DirectoryInfo)
                {
                    // Directories at maxDepth are still listed but not descended. With maxDepth 3,
                    // /tmp/a/b/c/file is returned and /tmp/a/b/c/d/file is not.
                    if (depth < maxDepth) stack.Push((entry.FullName, depth + 1));
                }
                else
                    yield return entry.FullName;
            }
        }
    }
}
