using System.Collections.Concurrent;
using CyleTix.Engine.Abstractions.Engine;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// Decorator that, when cloud reputation is on, asks the ThreatCloud whether a flagged-safe file
/// matches a known-bad digest — and if so reports it as a threat (detection
/// "CyleTix.ThreatCloud.Malicious"). Correlates shared SHA-256, nothing else. It only ever upgrades a verdict,
/// never lessens one, and a lookup failure leaves the local result untouched.
/// </summary>
public sealed class CloudAssistedEngine : IScanEngine
{
    public const string CloudDetection = "CyleTix.ThreatCloud.Malicious";

    // Executable / archive / script extensions that drive the cloud check.
    static readonly HashSet<string> RiskyExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".app", ".dmg", ".pkg", ".mpkg", ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".xz", ".bz2",
        ".iso", ".jar", ".command", ".sh", ".zsh", ".bash", ".py", ".pl", ".rb", ".js", ".jse", ".vbs",
        ".scpt", ".applescript", ".workflow", ".dylib", ".so", ".bin", ".exe", ".dll", ".msi",
        ".docm", ".xlsm", ".pptm", ".plist", ".webloc", ".terminal", ".action", ".apk"
    };

    private readonly IScanEngine _inner;
    private readonly ThreatCloudClient _cloud;
    private readonly Func<bool> _enabled;
    private int _checks;

    public CloudAssistedEngine(IScanEngine inner, ThreatCloudClient cloud, Func<bool> enabled)
    {
        _inner = inner; _cloud = cloud; _enabled = enabled;
    }

    public IScanEngine Inner => _inner;
    public ThreatCloudClient Cloud => _cloud;

    /// <summary>True for the executable, archive and script types that the cloud is asked about.</summary>
    static bool IsRisky(string path) => RiskyExt.Contains(Path.GetExtension(path));

    /// <summary>How many flagged-safe files were checked against the cloud on this instance.</summary>
    public int CloudChecks => _checks;

    async Task<FileScanResult> CheckAsync(FileScanResult r, CancellationToken ct)
    {
        // Only clean results with a hash on a risky path reach the cloud, and anything else comes
        // back unchanged.
        if (!_enabled() || r.Verdict != ScanVerdict.Clean || r.Sha256 == null || !IsRisky(r.Path)) return r;
        // This is counted before the lookup, so failed or cancelled lookups still count.
        Interlocked.Increment(ref _checks);
        var cloudVerdict = await _cloud.LookupAsync(r.Sha256, ct).ConfigureAwait(false);
        if (cloudVerdict != CloudVerdict.Malicious) return r;
        return r with { Verdict = ScanVerdict.Infected, Detection = CloudDetection };
    }

    public Task<EngineInfo> GetInfoAsync(CancellationToken ct = default) => _inner.GetInfoAsync(ct);
    public Task<SelfTestResult> SelfTestAsync(CancellationToken ct = default) => _inner.SelfTestAsync(ct);
    public Task<EngineUpdateResult> UpdateDefinitionsAsync(CancellationToken ct = default) => _inner.UpdateDefinitionsAsync(ct);

    /// <summary>
    /// Buffer scans go straight to the inner engine with no cloud lookup.
    /// </summary>
    public async Task<FileScanResult> ScanBufferAsync(string displayName, ReadOnlyMemory<byte> content, CancellationToken ct = default)
        => await _inner.ScanBufferAsync(displayName, content, ct).ConfigureAwait(false);

    public async Task<ScanSummary> ScanAsync(IReadOnlyList<string> targets, IProgress<ScanProgress>? progress = null,
                                             Action<FileScanResult>? onResult = null, CancellationToken ct = default)
    {
        // Cloud lookups run concurrently with the scan rather than serialised behind it, and we
        // collect them as well as hitting onResult: the engine counts and stores the summary itself,
        // so a threat found only by the cloud has to be folded back into both of those, not just
        // the live file list.
        var upgraded = new ConcurrentBag<FileScanResult>();
        var pending = new List<Task>();
        int extraThreats = 0;
        Action<FileScanResult> hook = r =>
        {
            if (r.Verdict == ScanVerdict.Clean && _enabled() && r.Sha256 != null && IsRisky(r.Path))
            {
                // Delivery of onResult for these files waits on a thread-pool continuation, so
                // callers may see them after later files and from other threads.
                var t = CheckAsync(r, ct).ContinueWith(x =>
                {
                    // A faulted or cancelled lookup falls back to the original clean result, so
                    // this continuation never throws and WhenAll below never fails on a lookup.
                    var result = x.Status == TaskStatus.RanToCompletion ? x.Result : r;
                    if (result.Verdict == ScanVerdict.Infected)
                    {
                        upgraded.Add(result);
                        Interlocked.Increment(ref extraThreats);
                    }
                    onResult?.Invoke(result);
                }, TaskScheduler.Default);
                // The hook may be called from several threads, so the list is only touched under
                // its lock.
                lock (pending) pending.Add(t);
            }
            else onResult?.Invoke(r);
        };
        var summary = await _inner.ScanAsync(targets, progress, hook, ct).ConfigureAwait(false);
        Task[] tasks;
        // The snapshot is taken after the inner scan returns, and a task added after this point
        // would not be awaited.
        lock (pending) tasks = pending.ToArray();
        await Task.WhenAll(tasks).ConfigureAwait(false);
        if (upgraded.IsEmpty) return summary;
        var byPath = upgraded.ToDictionary(u => u.Path, StringComparer.Ordinal);
        // Only summary entries still Clean are swapped, so a cloud hit never replaces a verdict
        // the inner engine already changed.
        var results = summary.Results.Select(r => byPath.TryGetValue(r.Path, out var u) && r.Verdict == ScanVerdict.Clean ? u : r).ToList();
        // With an inner count of 2 threats and 3 cloud upgrades, the summary reports 5.
        return summary with { Results = results, Threats = summary.Threats + extraThreats };
    }
}
