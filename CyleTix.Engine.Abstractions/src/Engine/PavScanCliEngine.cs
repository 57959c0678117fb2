/*
 * Runs an external pavscan process to implement IScanEngine, with one process per operation or per
 * scan target. Each public method builds its arguments and calls RunAsync. RunAsync puts the
 * prefix arguments first, can write bytes to stdin, and collects stdout and stderr. Scans handle
 * JSON lines as they arrive, through a per-line callback and PavScanJson.ParseLine. Version and
 * update parse the whole stdout as one JSON document and fall back to plain text. DefinitionsDir
 * reaches the child as PAVSCAN_DEFS, and cancellation kills the process tree and rethrows.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>
/// Cross-platform fallback that drives <c>pavscan</c> over JSONL.
/// </summary>
public sealed class PavScanCliEngine : IScanEngine
{
    /// <summary>
    /// Becomes the ProcessStartInfo file name and is reported back through Executable and
    /// EngineInfo.
    /// </summary>
    private readonly string _exe;
    /// <summary>
    /// Goes ahead of every command's own arguments; an empty array when none are supplied.
    /// </summary>
    private readonly IReadOnlyList<string> _prefixArgs;

    /// <summary>Production definitions feed.</summary>
    public const string ProductionDefinitionsUrl = "https://cyletix.example/updates/definitions/";

    /// <param name="executable">Path to pavscan (or a dotnet host+dll pair).</param>
    /// <param name="prefixArgs">Args inserted before every invocation (e.g. the dll path).</param>
    public PavScanCliEngine(string executable, IReadOnlyList<string>? prefixArgs = null)
    {
        _exe = executable;
        _prefixArgs = prefixArgs ?? Array.Empty<string>();
    }

    /// <summary>Path to the underlying <c>pavscan</c> executable.</summary>
    public string Executable => _exe;

    /// <summary>Signature DB directory passed via PAVSCAN_DEFS (null = engine default).</summary>
    public string? DefinitionsDir { get; init; }

    /// <summary>Override definition URL (mock feed or production feed).</summary>
    public string? UpdateSource { get; init; }

    /// <summary>Definitions URL from CYLETIX_DEFS_URL or /etc/cyletix/update.conf.</summary>
    public static string DefaultUpdateSource()
    {
        // Lookup order is the environment variable first, then a DEFS_URL line in the config file
        // (Linux only), then the production constant.
        var env = Environment.GetEnvironmentVariable("CYLETIX_DEFS_URL");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();

        if (OperatingSystem.IsLinux())
        {
            // A missing or unreadable config file is swallowed, so lookup falls through to the
            // production constant.
            try
            {
                foreach (var line in File.ReadLines("/etc/cyletix/update.conf"))
                {
                    var t = line.Trim();
                    if (t.StartsWith("DEFS_URL=", StringComparison.Ordinal))
                    {
                        // For the line `  DEFS_URL="feed" ` the trimmed slice is `"feed"` and
                        // stripping quotes gives feed; an empty value such as DEFS_URL="" is
                        // skipped, so a later line can still match.
                        var v = t["DEFS_URL=".Length..].Trim().Trim('"', '\'');
                        if (v.Length > 0)
                            return v;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return ProductionDefinitionsUrl;
    }

    /// <inheritdoc />
    public async Task<EngineInfo> GetInfoAsync(CancellationToken ct = default)
    {
        // The exit code is only consulted further down, together with whether a version was found.
        var (exit, stdout, _) = await RunAsync(["version", "--json"], ct: ct).ConfigureAwait(false);
        string engine = "unknown";
        string? defs = null;
        long? defsSeq = null;
        DateTimeOffset? defsDate = null;
        bool test = false;

        try
        {
            // Empty or non-JSON stdout throws JsonException; if no non-blank line exists either,
            // engine stays "unknown".
            using var doc = JsonDocument.Parse(stdout.Trim());
            var root = doc.RootElement;
            engine = PavScanJson.Str(root, "engine_version", "engineVersion", "version") ?? engine;
            defs = PavScanJson.Str(root, "definitions_version", "definitionsVersion");
            defsSeq = PavScanJson.Long(root, "definitions_sequence", "definitionsSequence");
            var d = PavScanJson.Str(root, "definitions_date", "definitionsDateUtc", "definitions_created");
            // A date without an offset is read as UTC; an unparsable date leaves defsDate null.
            if (d is not null && DateTimeOffset.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
                defsDate = dt;
            // Only a JSON literal true counts; the string "true" or the number 1 gives false.
            test = root.TryGetProperty("test_engine", out var t) && t.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            var first = stdout.Split('\n', StringSplitOptions.None).FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
            if (!string.IsNullOrEmpty(first))
                engine = first;
        }

        // Throws only for exit 2 with no usable version; other non-zero exits still return info.
        if (exit == 2 && engine == "unknown")
            throw new InvalidOperationException("pavscan version failed");

        return new EngineInfo("CyleTix scan engine", engine, defs, defsSeq, defsDate, test, _exe);
    }

    /// <inheritdoc />
    public async Task<ScanSummary> ScanAsync(
        IReadOnlyList<string> targets,
        IProgress<ScanProgress>? progress = null,
        Action<FileScanResult>? onResult = null,
        CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        var results = new List<FileScanResult>();
        int threats = 0, errors = 0;
        bool cancelled = false;

        foreach (var target in targets)
        {
            // Cancellation is checked between targets; a request during a target surfaces as
            // OperationCanceledException from RunAsync.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            // One process per target, so a failure in one target does not stop the rest.
            var args = new List<string> { "scan", target, "--jsonl", "--recursive" };
            try
            {
                // onLine runs on the process output event thread while this method awaits, so the
                // list and both counters are updated under the lock.
                var (exit, _, stderr) = await RunAsync(args, onLine: line =>
                {
                    foreach (var r in PavScanJson.ParseLine(line))
                    {
                        lock (results)
                        {
                            results.Add(r);
                            if (r.Verdict == ScanVerdict.Infected) threats++;
                            if (r.Verdict == ScanVerdict.Error) errors++;
                        }
                        onResult?.Invoke(r);
                        // Each parsed result is reported as soon as its line arrives, before the
                        // process exits.
                        progress?.Report(new ScanProgress(results.Count, threats, r.Path));
                    }
                }, ct: ct).ConfigureAwait(false);

                // Exit 2 with no result whose path begins with the target adds one synthetic Error
                // entry, so the failed target still appears in the summary.
                if (exit == 2 && !results.Any(r => r.Path.StartsWith(target, StringComparison.Ordinal)))
                {
                    var err = new FileScanResult(target, null, ScanVerdict.Error, null, null, null,
                        string.IsNullOrWhiteSpace(stderr) ? "Engine reported an error" : stderr.Trim());
                    results.Add(err); errors++;
                    onResult?.Invoke(err);
                }
            }
            catch (OperationCanceledException)
            {
                // Results gathered so far are kept and the summary is marked Cancelled; later
                // targets never run.
                cancelled = true;
                break;
            }
        }

        // FilesScanned equals results.Count, so it includes synthetic error entries.
        return new ScanSummary(results, results.Count, threats, errors, cancelled, started, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<FileScanResult> ScanBufferAsync(
        string displayName,
        ReadOnlyMemory<byte> content,
        CancellationToken ct = default)
    {
        FileScanResult? hit = null;
        var (exit, _, stderr) = await RunAsync(
            ["scan", "-", "--jsonl", "--name", displayName],
            onLine: line =>
            {
                foreach (var r in PavScanJson.ParseLine(line))
                {
                    // Only the first parsed result is kept; any later lines are ignored.
                    hit ??= r;
                }
            },
            ct: ct,
            stdin: content).ConfigureAwait(false);

        // With no parsed result and empty stderr, exit 3 yields "Engine returned no result for
        // in-memory scan (exit 3)".
        return hit ?? new FileScanResult(
            displayName,
            null,
            ScanVerdict.Error,
            null,
            null,
            null,
            string.IsNullOrWhiteSpace(stderr) ? $"Engine returned no result for in-memory scan (exit {exit})" : stderr.Trim());
    }

    /// <inheritdoc />
    public async Task<SelfTestResult> SelfTestAsync(CancellationToken ct = default)
    {
        var (exit, stdout, stderr) = await RunAsync(["selftest"], ct: ct).ConfigureAwait(false);
        // Combined output is cut to its first 400 characters.
        var msg = (stdout + "\n" + stderr).Trim();
        return new SelfTestResult(exit == 0, msg.Length > 400 ? msg[..400] : msg);
    }

    /// <inheritdoc />
    public async Task<EngineUpdateResult> UpdateDefinitionsAsync(CancellationToken ct = default)
    {
        // When IsSystemManaged accepts DefinitionsDir, no process runs and success is returned at
        // once.
        if (OperatingSystem.IsLinux() && Linux.LinuxDefinitions.IsSystemManaged(DefinitionsDir))
        {
            return new EngineUpdateResult(
                true,
                "Definitions are updated automatically by the CyleTix system service (every 4 hours).",
                null);
        }

        // UpdateSource wins; otherwise DefaultUpdateSource is re-read on every call.
        var args = new List<string>
        {
            "update",
            "--defs", UpdateSource ?? DefaultUpdateSource(),
        };
        if (DefinitionsDir is not null)
        {
            args.Add("--target");
            args.Add(DefinitionsDir);
        }

        args.Add("--json");

        var (exit, stdout, stderr) = await RunAsync(args, ct: ct).ConfigureAwait(false);
        long? seq = null;
        try
        {
            // The sequence is best-effort: non-JSON output leaves it null without failing the
            // update.
            using var doc = JsonDocument.Parse(stdout.Trim());
            seq = PavScanJson.Long(doc.RootElement, "definitions_sequence", "sequence");
        }
        catch (JsonException) { /* human output */ }

        // Success depends only on exit 0; stdout never feeds the message.
        var ok = exit == 0;
        var message = ok ? "Definitions are up to date."
            : stderr.Trim().Length > 0 ? stderr.Trim() : "Definition update failed.";
        return new EngineUpdateResult(ok, message, seq);
    }

    // ---- process ----

    private async Task<(int Exit, string Stdout, string Stderr)> RunAsync(
        IEnumerable<string> args,
        Action<string>? onLine = null,
        CancellationToken ct = default,
        ReadOnlyMemory<byte>? stdin = null)
    {
        // Redirection requires UseShellExecute false; stdin is redirected only when bytes are
        // supplied.
        var psi = new ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin.HasValue,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in _prefixArgs) psi.ArgumentList.Add(a);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // A non-empty PAVSCAN_DEFS already in the parent environment takes precedence and is
        // inherited unchanged.
        if (DefinitionsDir is not null && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PAVSCAN_DEFS")))
            psi.Environment["PAVSCAN_DEFS"] = DefinitionsDir;

        using var p = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Handlers are attached before Start so no early lines are lost; each line reaches onLine
        // without its newline.
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) { stdout.AppendLine(e.Data); onLine?.Invoke(e.Data); } };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderr.AppendLine(e.Data); };

        p.Start();
        // Reading starts before stdin is written, so a child filling its output pipe cannot block
        // while input is still being sent.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (stdin.HasValue)
        {
            try
            {
                await p.StandardInput.BaseStream.WriteAsync(stdin.Value, ct).ConfigureAwait(false);
                await p.StandardInput.BaseStream.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // engine exited early; exit code/stderr still report the outcome
            }
            finally
            {
                // Closing stdin signals end of input, which the engine needs to finish reading
                // "-".
                p.StandardInput.Close();
            }
        }

        try
        {
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException when the process has already exited; that is
            // ignored and the cancellation is rethrown.
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        // The parameterless wait also waits for redirected streams to reach end of file, so every
        // handler has run before the builders are read.
        p.WaitForExit(); // flush async stdout/stderr events

        return (p.ExitCode, stdout.ToString(), stderr.ToString());
    }

}
