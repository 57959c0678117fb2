using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Persistence and tampering rules applied to what the walker reads. Public static
/// so the unit tests can drive them exactly the way the walker does.
/// </summary>
public static class PersistenceRules
{
    // Directories that are ordinary for a desktop user. Anything else with a leading
    // dot is unusual enough to be worth one Medium line.
    public static readonly HashSet<string> CommonHiddenDirs = new(StringComparer.Ordinal)
    {
        "local", "config", "cargo", "rustup", "nvm", "npm", "pyenv", "rbenv", "deno",
        "bun", "dotnet", "sdkman", "volta", "linuxbrew", "asdf", "go", "gem", "poetry",
        "juliaup", "nix-profile", "fzf", "tmux", "oh-my-zsh", "vscode", "vscode-server",
        "cursor-server", "steam"
    };

    /// <summary>
    /// IgnoreCase applies to every rule built with these options, so "CURL … | SH" matches, and
    /// "-d" and "-D" match alike.
    /// </summary>
    private const RegexOptions RuleOptions = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    /// <summary>
    /// A program started from a hidden (dot) directory. The directory name is captured
    /// as <c>d</c>; common tool directories are allowed via <see cref="CommonHiddenDirs"/>.
    /// The path before it is a lookbehind, so each hidden segment of one path is a match of its own.
    /// </summary>
    private static readonly Regex HiddenDir = new(
        @"(?<=(^|[\s'""=:;(])(?:/[^\s'""]*?)?)/\.(?<d>[^/\s'""]+)(?=/)",
        RuleOptions);

    // A single command line that does something no legitimate persistence entry needs:
    // pipe a download straight into a shell, decode hidden code, or open a network shell.
    private static readonly Regex DownloadToShell =
        new(@"\b(curl|wget|fetch)\b[^|;&]*\|\s*(sudo\s+)?(ba|da|z|k)?sh\b", RuleOptions);
    private static readonly Regex DownloadToInterp =
        new(@"\b(curl|wget)\b[^|;&]*\|\s*(sudo\s+)?(python[0-9.]*|perl|ruby|php)\b", RuleOptions);
    private static readonly Regex Base64Decode =
        new(@"\bbase64\s+(-d|--decode|-D)\b|\bb64decode\b|\bfrombase64string\b", RuleOptions);
    private static readonly Regex Base64Exec =
        new(@"base64\s+(-d|--decode)[^|;&]*\|\s*(ba|da|z)?sh\b|eval\s+""?\$\(\s*echo\s+[A-Za-z0-9+/=]{20,}",
            RuleOptions);
    private static readonly Regex ReverseShell = new(
        @"\b(nc|ncat|netcat)\b[^;&|]*\s-(e|c)\s|/dev/(tcp|udp)/|\bsocat\b[^;&|]*exec:" +
        @"|bash\s+-i\s*>&|\bmkfifo\b[^;]*\b(nc|ncat)\b", RuleOptions);

    // Wrappers peeled off the start of each command before its program is read.
    // Applied after command separators, so "…; echo x; /tmp/evil" is caught too.
    private static readonly Regex Wrappers =
        new(@"^(?:(?:nohup|exec|sudo|setsid|nice|ionice|timeout\s+\S+|env(?:\s+\w+=\S*)*|" +
            @"(?:/usr)?(?:/bin/)?(?:ba|da|z)?sh(?:\s+-c)?)\s+|[""'(])+", RuleOptions);
    /// <summary>
    /// "&amp;&amp;" and "||" are listed before the single characters so that each splits as one
    /// separator.
    /// </summary>
    private static readonly Regex Separators = new(@"&&|\|\||[;&|\n]", RuleOptions);
    /// <summary>
    /// The pattern is anchored at the line start, so an assignment matches and a plain read such as
    /// "echo $LD_PRELOAD" does not.
    /// </summary>
    private static readonly Regex LdPreloadExport =
        new(@"^\s*(export\s+)?LD_PRELOAD\s*=", RuleOptions | RegexOptions.Multiline);

    /// <summary>
    /// Returns every reason found, in a fixed order. An empty or whitespace command gives an empty
    /// list, never null.
    /// </summary>
    public static IReadOnlyList<(FindingSeverity Severity, string Why)> CheckCommand(string command)
    {
        var hits = new List<(FindingSeverity, string)>();
        if (string.IsNullOrWhiteSpace(command)) return hits;

        // The shell and interpreter forms exclude each other, so a command gets at most one
        // download reason.
        if (DownloadToShell.IsMatch(command))
            hits.Add((FindingSeverity.High, "downloads a script and pipes it straight into a shell"));
        else if (DownloadToInterp.IsMatch(command))
            hits.Add((FindingSeverity.High, "downloads code and pipes it into an interpreter"));

        // A command that decodes and runs code also matches the plain decode rule. The exec form
        // is therefore tested first, and the Medium reason is added only when nothing decoded is
        // run.
        if (Base64Exec.IsMatch(command))
            hits.Add((FindingSeverity.High, "decodes hidden (base64) code and runs it"));
        else if (Base64Decode.IsMatch(command))
            hits.Add((FindingSeverity.Medium, "decodes base64 data (often used to hide commands)"));

        if (ReverseShell.IsMatch(command))
            hits.Add((FindingSeverity.High, "opens a network shell (reverse-shell pattern)"));

        if (ExecutesFromTemp(command))
            hits.Add((FindingSeverity.High,
                "runs a program from a temporary folder (/tmp, /dev/shm or /var/tmp)"));

        // Only the first unlisted hidden folder is reported. Names starting with another dot (as
        // in a "/../" segment), listed names compared in lower case, and names starting with
        // "local" are skipped. Example: "/home/u/.cache/x/run" captures "cache", which gives one
        // Medium reason.
        foreach (Match m in HiddenDir.Matches(command))
        {
            string dir = m.Groups["d"].Value;
            if (dir.StartsWith('.') || CommonHiddenDirs.Contains(dir.ToLowerInvariant())
                || dir.StartsWith("local", StringComparison.Ordinal)) continue;
            hits.Add((FindingSeverity.Medium, $"runs a program from a hidden folder (.{dir})"));
            break;
        }
        return hits;
    }

    public static bool ExecutesFromTemp(string command)
    {
        foreach (string part in Separators.Split(command))
        {
            string s = part.Trim();
            // Peel a few wrappers; "bash -c \"/tmp/x --run\"" must still count.
            for (int guard = 0; guard < 4; guard++)
            {
                Match m = Wrappers.Match(s);
                if (!m.Success || m.Length == 0) break;
                s = s[m.Length..].TrimStart();
            }
            // Only the first token is the program. Trailing quotes and ')' are trimmed, so
            // "/tmp/x\")" still counts.
            string prog = s.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)
                           .FirstOrDefault()?.Trim('"', '\'', ')') ?? "";
            // These are exact, case-sensitive prefixes: "/tmp" alone or "/tmpfoo/x" does not
            // count.
            if (prog.StartsWith("/tmp/", StringComparison.Ordinal)
                || prog.StartsWith("/dev/shm/", StringComparison.Ordinal)
                || prog.StartsWith("/var/tmp/", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts the command part of a crontab line: skips the five schedule fields or
    /// an <c>@reboot</c>-style shortcut, plus the system format's extra user field.
    /// Returns an empty string when nothing is left.
    /// </summary>
    public static string CronCommand(string line, bool systemFormat)
    {
        var toks = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        int skip = toks.Length > 0 && toks[0].StartsWith('@') ? 1 : 5;
        if (systemFormat) skip++;
        if (toks.Length <= skip) return "";
        return string.Join(' ', toks.Skip(skip));
    }

    private static SecurityFinding? Worst(string title, string path, string what,
        IReadOnlyList<(FindingSeverity Severity, string Why)> reasons)
    {
        // No reasons means no finding, so callers add only non-null results.
        if (reasons.Count == 0) return null;
        var severity = reasons.Max(x => x.Severity);
        // Only the displayed line is cut, to 160 characters plus "…". All reasons are kept, and
        // the finding takes the highest severity among them.
        string shown = what.Length > 160 ? what[..160] + "…" : what;
        return new SecurityFinding(severity, title,
            string.Join("; ", reasons.Select(x => x.Why)) + ": " + shown, path);
    }

    /// <summary>
    /// Persistence review of one crontab body. <paramref name="systemFormat"/> is for
    /// /etc/crontab and /etc/cron.d, which carry an extra user column.
    /// </summary>
    public static IReadOnlyList<SecurityFinding> CheckCrontab(string text, string path, bool systemFormat = false)
    {
        // Each non-comment line is reviewed on its own and yields at most one finding.
        var list = new List<SecurityFinding>();
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (CronEnv.IsMatch(line)) continue;       // PATH=…, MAILTO=…, SHELL=…
            var f = Worst("Suspicious scheduled task (cron)", path,
                line, CheckCommand(CronCommand(line, systemFormat)));
            if (f != null) list.Add(f);
        }
        return list;
    }

    private static readonly Regex CronEnv = new(@"^\s*[A-Za-z_][A-Za-z0-9_]*\s*=", RuleOptions);

    /// <summary>
    /// Systemd unit that would run something from a user-writable place. Only
    /// <c>ExecStart</c> and friends are read — unit files are otherwise full of
    /// legitimate <c>/usr/bin</c> paths and must not be scanned as commands.
    /// </summary>
    public static IReadOnlyList<SecurityFinding> CheckUnit(string text, string path)
    {
        var list = new List<SecurityFinding>();
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            // The match is case-sensitive and covers every Exec key (ExecStart, ExecStartPre,
            // ExecStop and the like).
            if (!line.StartsWith("Exec", StringComparison.Ordinal)) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // Systemd's prefix characters are stripped before the check. Example:
            // "ExecStartPre=-/tmp/x" is read as "/tmp/x" and gives High.
            string cmd = line[(eq + 1)..].TrimStart('@', '-', ':', '+', '!');
            var f = Worst("Suspicious systemd service", path, line, CheckCommand(cmd));
            if (f != null) list.Add(f);
        }
        return list;
    }

    public static IReadOnlyList<SecurityFinding> CheckShellRc(string text, string path)
    {
        var list = new List<SecurityFinding>();
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // Hidden-folder hits are not reported for shell start-up files; every
            // other reason still counts.
            var reasons = CheckCommand(line)
                .Where(x => !x.Why.StartsWith("runs a program from a hidden", StringComparison.Ordinal))
                .ToList();
            // An rc file that *sets* LD_PRELOAD (rather than reading one someone else
            // set) makes every command in that shell load the library — the userspace
            // equivalent of /etc/ld.so.preload.
            if (LdPreloadExport.IsMatch(line))
                reasons.Add((FindingSeverity.High,
                    "sets LD_PRELOAD (injects a library into every program)"));
            // The LD_PRELOAD reason is added after the filter, so it always survives, while
            // hidden-folder reasons do not.
            var f = Worst("Suspicious line in shell start-up file", path, line, reasons);
            if (f != null) list.Add(f);
        }
        return list;
    }

    /// <summary>
    /// Authorized keys without a <c>command=</c> option are fine (the user put them
    /// there); a high count still belongs in the picture.
    /// </summary>
    public static (int Keys, int WithForcedCommand) CountAuthorizedKeys(string text)
    {
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && l[0] != '#');
        int keys = 0, forced = 0;
        // The field before the key type: options may contain quoted spaces, so a plain
        // Split(' ') would miscount. A leading "ssh-…"/"ecdsa-…/sk-…" token is the key.
        foreach (string line in lines)
        {
            if (!Regex.IsMatch(line, @"(^|\s)(ssh-(rsa|ed25519|dss)|ecdsa-sha2-\S+|sk-\S+@openssh\.com)\s", RuleOptions))
                continue;
            keys++;
            // command= is counted only at the line start or after a comma, the way options are
            // listed. Example: "command=\"/bin/x\" ssh-ed25519 AAAA… u" is one key with a forced
            // command.
            if (Regex.IsMatch(line, @"(^|,)\s*command=", RuleOptions)) forced++;
        }
        return (keys, forced);
    }

    // ------------------------------------------------------------------ taint

    public static IReadOnlyList<(int Bit, string Name, bool Significant)> DecodeTaint(long value)
    {
        // Bit meanings from include/linux/panic.h.
        var names = new (int Bit, string Name, bool Significant)[]
        {
            (0, "a proprietary (non-GPL) module is loaded, e.g. a graphics driver", false),
            (1, "a module was force-loaded", true),
            (2, "kernel running on an out-of-spec system", false),
            (3, "a module was force-unloaded", true),
            (4, "a machine-check exception occurred (hardware)", false),
            (5, "bad memory page", false),
            (6, "taint requested by user space", false),
            (7, "the kernel died recently (OOPS or BUG)", false),
            (8, "ACPI table overridden", false),
            (9, "kernel issued a warning", false),
            (10, "staging driver loaded", false),
            (11, "firmware workaround applied", false),
            (12, "an out-of-tree module is loaded (e.g. VirtualBox, DKMS drivers)", false),
            (13, "an unsigned module is loaded", true),
            (14, "soft lockup occurred", false),
            (15, "kernel was live-patched", false),
            (16, "auxiliary taint", false),
            (17, "kernel built with struct randomization plugin", false),
            (18, "an in-kernel test was run", false),
        };
        // Bits 19 and up have no entry and are dropped. Example: 4097 (bits 0 and 12) gives two
        // names, neither significant.
        return names.Where(n => (value & (1L << n.Bit)) != 0).ToList();
    }

    /// <summary>
    /// <c>ld.so.preload</c> applies to every dynamically-linked program started on
    /// the machine. There is no legitimate reason for a desktop to put anything
    /// here; every glibc-rootkit write-up lists exactly this file.
    /// </summary>
    public static SecurityFinding? CheckLdSoPreload(string? text, string path = "/etc/ld.so.preload")
    {
        if (text is null) return null;
        var entries = text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToList();
        // A file holding only comments or blank lines gives no finding. The detail names at most
        // five entries.
        if (entries.Count == 0) return null;
        return new SecurityFinding(
            FindingSeverity.High,
            "System-wide library preload is set",
            $"/etc/ld.so.preload loads {string.Join(", ", entries.Take(5))} into every program. " +
            "This is a classic user-space rootkit technique unless you installed it on purpose.",
            path);
    }

    /// <summary>
    /// Taint is a bitmask (see <see cref="DecodeTaint"/>). Medium when a forced or
    /// unsigned module is among the reasons, Info otherwise.
    /// </summary>
    public static SecurityFinding? CheckTaint(string? text)
    {
        // Null, non-numeric or zero text gives no finding.
        if (text is null || !long.TryParse(text.Trim(), out long value) || value == 0) return null;

        var names = DecodeTaint(value);
        // Only bits 1, 3 and 13 are significant. Example: 8192 (bit 13) gives Medium, and 1 (bit
        // 0) gives Info.
        bool notable = names.Any(n => n.Significant);
        return new SecurityFinding(
            notable ? FindingSeverity.Medium : FindingSeverity.Info,
            $"Kernel is tainted (value {value})",
            string.Join("; ", names.Select(n => n.Name)) +
            (notable ? ". Unsigned or force-loaded modules deserve a look (lsmod)." : ". Usually harmless."),
            "/proc/sys/kernel/tainted");
    }

    /// <summary>
    /// Reviews the target of <c>/proc/&lt;pid&gt;/exe</c>: a program running from
    /// memory only, or from a file that has since been deleted.
    /// </summary>
    public static SecurityFinding? CheckProcessExe(int pid, string? comm, string target)
    {
        string who = string.IsNullOrWhiteSpace(comm) ? $"pid {pid}" : $"{comm.Trim()} (pid {pid})";

        // memfd:<name> — a file in memory with no path on disk.
        if (target.StartsWith("/memfd:", StringComparison.Ordinal))
            return new SecurityFinding(FindingSeverity.High, "Program running from memory only",
                $"{who} runs from an anonymous memory file ({target}) — a fileless-malware technique.",
                $"/proc/{pid}/exe");

        // A target that is neither a memory file nor deleted gives no finding.
        if (!target.EndsWith(" (deleted)", StringComparison.Ordinal)) return null;

        // The kernel appends " (deleted)" to the link target. Example: "/tmp/x (deleted)" becomes
        // "/tmp/x", which gives High.
        string gone = target[..^" (deleted)".Length];
        if (!(gone.StartsWith("/tmp/", StringComparison.Ordinal)
              || gone.StartsWith("/dev/shm/", StringComparison.Ordinal)
              || gone.StartsWith("/var/tmp/", StringComparison.Ordinal)))
        {
            // Common and benign right after an upgrade: the package manager replaced
            // the binary and the running copy still points at the old inode.
            return new SecurityFinding(FindingSeverity.Low,
                "Running program's file was replaced or deleted",
                $"{who} runs from {gone}, which no longer exists. This is normal right after a " +
                "software update; restart the program (or the computer).",
                $"/proc/{pid}/exe");
        }

        return new SecurityFinding(FindingSeverity.High, "Running program was deleted from a temporary folder",
            $"{who} was started from {gone} and the file was then deleted — typical of malware hiding its tracks.",
            $"/proc/{pid}/exe");
    }
}
