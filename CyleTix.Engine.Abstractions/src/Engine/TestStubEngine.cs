/*
 * Scans without definitions, using only fixed byte patterns. ScanAsync expands each target into
 * files, recursing through directories, reads each file and hands its bytes to Judge, which hashes
 * them with SHA-256 and searches for the Eicar or TestMarker bytes. Read failures become Error
 * results, and cancellation ends the walk but still returns the results gathered so far.
 * SelfTestAsync feeds the Eicar bytes through ScanBufferAsync and passes only if Judge reports
 * Infected.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>The industry-standard EICAR anti-virus test string.</summary>
public static class Eicar
{
    /// <summary>
    /// Built once and kept, so every read returns the same memory. Judge matches it only as one
    /// contiguous run of bytes.
    /// </summary>
    public static ReadOnlyMemory<byte> Bytes { get; } =
        Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
}

/// <summary>A harmless marker that the built-in test engine reports as a threat.</summary>
public static class TestMarker
{
    /// <summary>
    /// This is an expression-bodied property, so each read allocates a new array.
    /// </summary>
    public static byte[] Bytes => Encoding.ASCII.GetBytes("CYLETIX-TEST-MARKER-7f3a9c1e-not-malware");
}

/// <summary>
/// The built-in engine used when no pavscan is installed: it hashes every file and detects only
/// the EICAR test string and <see cref="TestMarker"/>; everything else is clean.
/// </summary>
public sealed class TestStubEngine : IScanEngine
{
    public const string Version = "test-1.0";

    public Task<EngineInfo> GetInfoAsync(CancellationToken ct = default) =>
        Task.FromResult(new EngineInfo("Test engine", Version, "none", null, null, true, null));

    public async Task<ScanSummary> ScanAsync(IReadOnlyList<string> targets, IProgress<ScanProgress>? progress = null,
        Action<FileScanResult>? onResult = null, CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        var results = new List<FileScanResult>();
        int threats = 0, errors = 0;
        bool cancelled = false;
        try
        {
            foreach (var target in targets)
            {
                // A target that is not an existing directory is taken as a single file path. If
                // that file is missing, FileInfo.Length throws an IOException, which the catch
                // below turns into an Error result.
                var files = Directory.Exists(target)
                    ? Directory.EnumerateFiles(target, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    : [target];
                foreach (var file in files)
                {
                    // Checked before each file. The outer catch sets cancelled, and the partial
                    // results still go into the summary.
                    ct.ThrowIfCancellationRequested();
                    FileScanResult r;
                    // Pipes, sockets and devices report a size of 0, and opening a pipe blocks until a
                    // writer comes; an empty file holds nothing to find either, so neither is opened.
                    try { r = new FileInfo(file).Length == 0 ? Judge(file, []) : Judge(file, await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { r = new FileScanResult(file, "", ScanVerdict.Error, null, Version, null, ex.Message); }
                    results.Add(r);
                    if (r.Verdict == ScanVerdict.Infected) threats++;
                    if (r.Verdict == ScanVerdict.Error) errors++;
                    onResult?.Invoke(r);
                    // The count includes clean and error files. After three files, one of them
                    // infected, this reports (3, 1, path).
                    progress?.Report(new ScanProgress(results.Count, threats, file));
                }
            }
        }
        catch (OperationCanceledException) { cancelled = true; }
        return new ScanSummary(results, results.Count, threats, errors, cancelled, started, DateTimeOffset.UtcNow);
    }

    public Task<FileScanResult> ScanBufferAsync(string displayName, ReadOnlyMemory<byte> content, CancellationToken ct = default) =>
        Task.FromResult(Judge(displayName, content.Span));

    public async Task<SelfTestResult> SelfTestAsync(CancellationToken ct = default)
    {
        var r = await ScanBufferAsync("EICAR self-test", Eicar.Bytes, ct).ConfigureAwait(false);
        return r.Verdict == ScanVerdict.Infected
            ? new SelfTestResult(true, "Self-test passed: the EICAR test string was detected.")
            : new SelfTestResult(false, "Self-test failed: the EICAR test string was not detected.");
    }

    public Task<EngineUpdateResult> UpdateDefinitionsAsync(CancellationToken ct = default) =>
        Task.FromResult(new EngineUpdateResult(false, "The test engine has no definitions to update.", null));

    private static FileScanResult Judge(string path, ReadOnlySpan<byte> data)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(data));
        // EICAR is tested first, so data holding both patterns is reported as "EICAR-Test-File".
        // Empty data still gets the SHA-256 of zero bytes.
        string? detection = data.IndexOf(Eicar.Bytes.Span) >= 0 ? "EICAR-Test-File"
            : data.IndexOf(TestMarker.Bytes) >= 0 ? "CyleTix-Test-Marker" : null;
        return new FileScanResult(path, sha, detection is null ? ScanVerdict.Clean : ScanVerdict.Infected, detection, Version, null);
    }
}
