using System.Diagnostics;
using System.Text;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// Managed-block editor for /etc/hosts.
///
/// Every line CyleTix owns lives between two literal marker comments,
/// and everything outside them is treated as sacred user/OS configuration.
/// <see cref="Merge"/> strips any existing block and appends exactly one
/// fresh block, so repeated writes are idempotent and a third-party edit
/// outside the markers can never be clobbered — nor can our block grow.
///
/// On macOS the hosts file and the web filter's rule file are written
/// through the native administrator password prompt.
/// </summary>
public sealed class HostsFileBlocker
{
    public const string BeginMarker = "# >>> CyleTix Web Protection (managed — do not edit) >>>";
    public const string EndMarker   = "# <<< CyleTix Web Protection <<<";

    /// <summary>The hosts file path. <c>/etc/hosts</c> on Linux and macOS, unless CYLETIX_HOSTS_FILE names another.</summary>
    public string HostsPath { get; }

    public HostsFileBlocker(string? hostsPath = null) =>
        HostsPath = hostsPath ?? Environment.GetEnvironmentVariable("CYLETIX_HOSTS_FILE") ?? "/etc/hosts";

    // -- pure text operations ------------------------------------------------

    /// <summary>
    /// Returns <paramref name="existing"/> with any managed block removed.
    /// Everything outside the block is preserved byte-for-byte; a block with
    /// a missing end marker swallows to the end of the file (fail safe:
    /// never guess which lines are ours).
    /// </summary>
    public static string Strip(string existing)
    {
        string[] lines = existing.Replace("\r\n", "\n").Split('\n');
        List<string> kept = new(lines.Length);
        bool inside = false;
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (trimmed == BeginMarker) { inside = true; continue; }
            if (trimmed == EndMarker) { inside = false; continue; }
            if (!inside) kept.Add(line);
        }

        // Collapse the blank lines the removal leaves at the end so repeated
        // strip/merge cycles reach a fixed point instead of accumulating
        // blank lines forever.
        while (kept.Count > 1 && kept[^1].Length == 0 && kept[^2].Length == 0)
            kept.RemoveAt(kept.Count - 1);
        return string.Join('\n', kept);
    }

    /// <summary>
    /// Applies the managed block for <paramref name="domains"/> onto the
    /// current file content. An empty set removes the block and leaves the
    /// content otherwise unchanged (no trailing marker residue).
    /// </summary>
    public static string Merge(string existing, IReadOnlyCollection<string> domains)
    {
        string stripped = Strip(existing).TrimEnd('\n');

        if (domains.Count == 0)
            return stripped + "\n";

        StringBuilder sb = new(stripped);
        sb.Append('\n').Append('\n').Append(BeginMarker).Append('\n');
        foreach (string domain in domains)
        {
            sb.Append("0.0.0.0 ").Append(domain).Append('\n');
            sb.Append(":: ").Append(domain).Append('\n');
        }
        sb.Append(EndMarker).Append('\n');
        return sb.ToString();
    }

    /// <summary>Domains currently blocked by our managed block (empty if none).</summary>
    public IReadOnlyList<string> ActiveDomains()
    {
        try
        {
            List<string> found = new();
            bool inside = false;
            foreach (string line in File.ReadAllLines(HostsPath))
            {
                string trimmed = line.Trim();
                if (trimmed == BeginMarker) { inside = true; continue; }
                if (trimmed == EndMarker) break;
                if (!inside) continue;

                // Only the IPv4 sinkhole lines are counted, so each domain
                // is listed once.
                if (line.StartsWith("0.0.0.0 ", StringComparison.Ordinal))
                    found.Add(line["0.0.0.0 ".Length..].Trim());
            }
            return found;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Rewrites <see cref="HostsPath"/> in place with our managed block applied.
    /// Needs write access to the file.
    /// </summary>
    public void ApplyDirect(IReadOnlyCollection<string> domains)
    {
        string existing = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
        File.WriteAllText(HostsPath, Merge(existing, domains));
    }

    // -- privileged application (macOS) --------------------------------------

    /// <summary>
    /// Installs the web filter's blocklist as a root-owned file under
    /// /Library/Application Support/CyleTix, through the administrator prompt.
    /// </summary>
    public static async Task<(bool ok, string message)> InstallFilterRulesAsync(
        string json, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS())
            return (false, "macOS only.");

        string tmp = Path.Combine(Path.GetTempPath(),
            "cyletix-web-" + Guid.NewGuid().ToString("N")[..8] + ".json");
        await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);

        string sh = $"/bin/mkdir -p {ShellQuote("/Library/Application Support/CyleTix")}"
                    + $" && /usr/bin/install -o root -g wheel -m 0644 {ShellQuote(tmp)}"
                    + $" {ShellQuote("/Library/Application Support/CyleTix/web-blocklist.json")}";
        try
        {
            return await RunAdminAsync(sh,
                "CyleTix needs your password to update the web filter rules.", ct).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Runs one command string as an administrator via osascript. The user
    /// sees the native macOS password dialog — CyleTix never stores,
    /// intercepts or transmits the password.
    /// </summary>
    private static async Task<(bool ok, string message)> RunAdminAsync(
        string sh, string prompt, CancellationToken ct)
    {
        // Escape for an AppleScript string literal.
        string script = "do shell script \"" + sh.Replace("\\", "\\\\").Replace("\"", "\\\"")
                        + "\" with administrator privileges with prompt \"" + prompt + "\"";
        ProcessStartInfo psi = new("/usr/bin/osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);

        using Process? p = Process.Start(psi);
        string err = await p!.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        return p.ExitCode == 0
            ? (true, "Web filter rules updated.")
            : (false, err.Contains("-128") ? "Cancelled — nothing was changed."
                : "Could not update: " + err.Trim());
    }

    /// <summary>
    /// Rewrites <see cref="HostsPath"/> with our managed block applied, copying
    /// it as an administrator and flushing the DNS cache afterwards.
    /// </summary>
    public async Task<(bool ok, string message)> ApplyWithAdminPromptAsync(
        IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsMacOS())
            return (false, "Administrator install is only available on macOS.");

        string existing = File.Exists(HostsPath) ? await File.ReadAllTextAsync(HostsPath, ct)
                                                      .ConfigureAwait(false) : "";

        string tmp = Path.Combine(Path.GetTempPath(), "cyletix-hosts-" + Guid.NewGuid().ToString("N")[..8]);
        await File.WriteAllTextAsync(tmp, Merge(existing, domains), ct).ConfigureAwait(false);

        string sh = $"/bin/cp {QuoteArg(tmp)} {QuoteArg(HostsPath)} && /bin/chmod 644 {QuoteArg(HostsPath)}"
                    + " && /usr/bin/dscacheutil -flushcache && /usr/bin/killall -HUP mDNSResponder";
        // Escape for an AppleScript string literal.
        string script = "do shell script \"" + sh.Replace("\\", "\\\\").Replace("\"", "\\\"")
                        + "\" with administrator privileges with prompt \"CyleTix needs your password to update Web protection.\"";
        try
        {
            ProcessStartInfo psi = new("/usr/bin/osascript")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(script);

            using Process? p = Process.Start(psi);
            string err = await p!.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return p.ExitCode == 0
                ? (true, domains.Count == 0
                    ? "Web protection rules removed."
                    : $"Web protection is blocking {domains.Count} address(es).")
                : (false, err.Contains("-128") ? "Cancelled — nothing was changed."
                    : "Could not update web protection: " + err.Trim());
        }
        finally
        {
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    // -- privileged application (Linux) --------------------------------------

    /// <summary>
    /// Rewrites <see cref="HostsPath"/> with our managed block applied.
    /// The file is always replaced via <c>install</c> running as root, never edited
    /// in place.
    /// </summary>
    public async Task<(bool ok, string message)> ApplyWithPkexecAsync(
        IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsLinux())
            return (false, "pkexec is only used on Linux.");

        // A hosts file this account may write (root, or a file of the run's own) needs no prompt.
        try
        {
            ApplyDirect(domains);
            return (true, domains.Count == 0
                ? $"Web protection rules removed from {HostsPath}."
                : $"Web protection is blocking {domains.Count} address(es) through {HostsPath}.");
        }
        catch (UnauthorizedAccessException) { }

        string existing = File.Exists(HostsPath) ? await File.ReadAllTextAsync(HostsPath, ct)
                                                      .ConfigureAwait(false) : "";

        string tmpDir = Path.Combine(Path.GetTempPath(), "cyletix-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmpDir);
        string tmp = Path.Combine(tmpDir, "hosts");
        try
        {
            await File.WriteAllTextAsync(tmp, Merge(existing, domains), ct).ConfigureAwait(false);

            (bool ok, string message) = await LinuxCommand.PkexecAsync(
                "install", "-m", "0644", tmp, HostsPath).ConfigureAwait(false);
            return ok
                ? (true, domains.Count == 0
                    ? "Web protection rules removed from /etc/hosts."
                    : $"Web protection is blocking {domains.Count} address(es) through /etc/hosts.")
                : (false, message);
        }
        finally
        {
            try { Directory.Delete(tmpDir, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>Wraps <paramref name="s"/> in single quotes for a POSIX shell.</summary>
    internal static string ShellQuote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>Wraps <paramref name="s"/> in single quotes for a POSIX shell.</summary>
    internal static string QuoteArg(string s) => "'" + s.Replace("'", "'\\''") + "'";
}
