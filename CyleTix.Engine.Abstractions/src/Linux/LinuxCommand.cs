using System.Diagnostics;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// ExitCode is -1 when the run hit its timeout. Ok needs a zero exit and no timeout.
/// </summary>
public sealed record CommandResult(int ExitCode, string StdOut, string StdErr, bool TimedOut)
{
    public bool Ok => ExitCode == 0 && !TimedOut;
}

/// Running external programs the Linux backend depends on.
///
/// Programs are located on PATH and in the usual system directories rather
/// than at hard-coded locations.
public static class LinuxCommand
{
    /// Directories searched even when PATH differs between the desktop
    /// session and a service environment.
    private static readonly string[] ExtraDirs =
        ["/usr/local/sbin", "/usr/local/bin", "/usr/sbin", "/usr/bin", "/sbin", "/bin"];

    /// Absolute path of a program on this system, or null when absent.
    /// Honours an explicit absolute name as-is (still checking existence).
    public static string? Which(string program)
    {
        if (string.IsNullOrWhiteSpace(program) || OperatingSystem.IsWindows())
        {
            return null;
        }
        // A name containing a slash is taken as a path, relative ones against the current
        // directory, and is never searched for.
        if (program.Contains('/'))
        {
            return File.Exists(program) ? program : null;
        }
        // PATH entries come first and keep their order. ExtraDirs only add directories PATH lacks,
        // since Distinct keeps the first occurrence.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Concat(ExtraDirs)
            .Distinct(StringComparer.Ordinal);
        foreach (var d in dirs)
        {
            string p = Path.Combine(d, program);
            try
            {
                if (File.Exists(p))
                {
                    return p;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    public static bool Exists(string program) => Which(program) != null;

    /// Run synchronously with a hard timeout and a neutral environment:
    /// C locale so number/date parsing cannot flip with the desktop language,
    /// stdin closed so a prompting child cannot hang forever.
    public static CommandResult? Run(string program, IEnumerable<string>? args = null,
                                     int timeoutMs = 15000)
    {
        string? exe = Which(program);
        if (exe == null)
        {
            return null;
        }
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["LC_ALL"] = "C";
        psi.Environment["LANG"] = "C";
        // An empty SYSTEMD_PAGER and PAGER=cat keep systemctl and journalctl from starting an
        // interactive pager that would wait for input.
        psi.Environment["SYSTEMD_PAGER"] = "";
        psi.Environment["PAGER"] = "cat";
        // Each argument is its own argv entry, so no shell quoting or expansion applies.
        foreach (var a in args ?? [])
        {
            psi.ArgumentList.Add(a);
        }
        try
        {
            using var p = Process.Start(psi);
            if (p == null)
            {
                return null;
            }
            try
            {
                // Closing stdin gives the child end-of-file at once. A child that has already
                // exited can throw here, which is ignored.
                p.StandardInput.Close();
            }
            catch (IOException) { }

            // Both streams are read concurrently before waiting, so a child that fills one pipe
            // cannot block while the other is unread.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try
                {
                    // Kill can fail if the child exits by itself meanwhile. The timed-out result
                    // is returned either way, with whatever output arrived.
                    p.Kill(entireProcessTree: true);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                return new CommandResult(-1, Drain(outTask), Drain(errTask), true);
            }
            // The timed wait returned, so the child has exited; both drains
            // below are bounded at 2 s each.
            p.WaitForExit();
            return new CommandResult(p.ExitCode, Drain(outTask), Drain(errTask), false);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or
                                         InvalidOperationException or IOException or
                                         PlatformNotSupportedException)
        {
            // To callers this null looks the same as a missing program.
            return null;
        }
    }

    /// <summary>
    /// The finished read's text, or "" when the read faulted or did not finish within 2 s.
    /// </summary>
    private static string Drain(Task<string> t)
    {
        try
        {
            return t.Wait(2000) ? t.Result : "";
        }
        catch (AggregateException)
        {
            return "";
        }
    }

    /// <summary>
    /// The blocking Run goes to the thread pool, so a long timeout holds a pool thread for its
    /// whole length.
    /// </summary>
    public static Task<CommandResult?> RunAsync(string program, IEnumerable<string>? args = null,
                                                int timeoutMs = 15000) =>
        Task.Run(() => Run(program, args, timeoutMs));

    /// Run a program as root through polkit (`pkexec`): every privileged
    /// action goes through this one boundary, the desktop's own
    /// authorisation dialog.
    public static async Task<(bool Ok, string Message)> PkexecAsync(
        string program, params string[] args)
    {
        if (Which("pkexec") == null)
        {
            return (false,
                "pkexec (polkit) is not installed, so CyleTix cannot ask for administrator "
                + "rights. Run the command in a terminal with sudo instead.");
        }
        // pkexec receives the absolute path found here, so the program run as root is this one
        // rather than one looked up again under root's environment.
        var exe = Which(program);
        if (exe == null)
        {
            return (false, program + " is not installed on this computer.");
        }
        // The dialog waits for the user to type a password. Fifteen minutes
        // still bounds a forgotten prompt.
        var r = await RunAsync("pkexec", [exe, .. args], timeoutMs: 900_000)
            .ConfigureAwait(false);
        if (r == null)
        {
            return (false, "Could not start pkexec.");
        }
        // A timeout reaches DescribePkexecFailure as exit code -1 from Run, not from pkexec.
        return r.Ok
            ? (true, "Done.")
            : (false, DescribePkexecFailure(r.ExitCode, r.StdErr));
    }

    /// pkexec's own exit codes; 126 and 127 are what a desktop user actually
    /// meets (dismissed prompt, wrong password).
    public static string DescribePkexecFailure(int code, string stderr) => code switch
    {
        -1 => "The command timed out.",
        126 => "Cancelled — nothing was changed.",
        127 => "Not authorised — the administrator password was not accepted, or no polkit agent is running.",
        _ => $"Failed (exit {code})" + (string.IsNullOrWhiteSpace(stderr)
                ? "." : ": " + FirstLine(stderr)),
    };

    /// First non-blank line of a message, for one-line UI/status text.
    public static string FirstLine(string? s) =>
        ((s ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
         .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)) ?? "";

    /// First bytes of a file as UTF-8 text, bounded so a large file is never
    /// read whole.
    public static string? ReadText(string path, int maxBytes = 1024 * 1024)
    {
        try
        {
            // FileShare.ReadWrite lets the file be opened while another process still writes to
            // it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reading stops when the buffer is full or the file ends. An empty file gives "", and
            // a character split at the cut decodes as U+FFFD.
            var buf = new byte[maxBytes];
            int off = 0, n;
            while (off < buf.Length && (n = fs.Read(buf, off, buf.Length - off)) > 0)
            {
                off += n;
            }
            return System.Text.Encoding.UTF8.GetString(buf, 0, off);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// Read at most the last <paramref name="maxBytes"/> of a log: the scanner's
    /// logs are append-only and only the tail is ever shown.
    public static IReadOnlyList<string> TailLines(string path, int maxBytes = 256 * 1024)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Example: a 300 KiB log with the default 256 KiB limit is read from offset 44 KiB.
            long start = Math.Max(0, fs.Length - maxBytes);
            fs.Seek(start, SeekOrigin.Begin);
            using var r = new StreamReader(fs);
            var all = r.ReadToEnd().Replace("\r", "").Split('\n').ToList();
            // When the seek lands exactly on a line start, that complete line is dropped too.
            if (start > 0 && all.Count > 0)
            {
                all.RemoveAt(0);          // partial first line after the seek
            }
            // Blank lines are left out, including the one after a trailing newline.
            return all.Where(l => l.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }

    /// `systemctl is-active <unit>` → active / inactive / failed / ...; null
    /// when systemd is not running.
    public static string? SystemdState(string unit, bool user = false)
    {
        // user queries the per-user service manager. A timeout counts as unknown, not as a state.
        var r = Run("systemctl", user ? ["--user", "is-active", unit] : ["is-active", unit], 5000);
        if (r == null || r.TimedOut)
        {
            return null;
        }
        // is-active exits non-zero for inactive/failed but still prints the state.
        var state = FirstLine(r.StdOut);
        // Null also when nothing was printed.
        return state.Length == 0 ? null : state;
    }
}
