using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// Online lookup against the threat cloud: sends only a file's SHA-256 and reads back a
/// verdict from the central database; no file contents are uploaded. Fails soft: on any
/// network error or timeout it returns <see cref="CloudVerdict.Unavailable"/> so the local
/// engine answer stands, identical to running offline.
/// </summary>
public sealed class ThreatCloudClient
{
    /// <summary>Default endpoint, overridable via the <c>CYLETIX_CLOUD_LOOKUP_URL</c>
    /// environment variable or an explicit constructor argument.</summary>
    public const string DefaultUrl = "https://threatcloud.example/api/cloud-lookup.php";

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly ConcurrentDictionary<string, (CloudVerdict V, DateTimeOffset At)> _cache = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastFailure = DateTimeOffset.MinValue;

    /// <summary>Creates a client over an existing <see cref="HttpClient"/> (shared or injected).</summary>
    public ThreatCloudClient(HttpClient http, string? url = null)
    {
        _http = http;
        _url = url ?? Environment.GetEnvironmentVariable("CYLETIX_CLOUD_LOOKUP_URL") ?? DefaultUrl;
    }

    /// <summary>The endpoint this client queries.</summary>
    public string Url => _url;

    /// <summary>Whether the last lookup reached the cloud (null before any attempt); see also
    /// <see cref="PingAsync"/>.</summary>
    public bool? LastReachable { get; private set; }

    /// <summary>Ask the cloud for a reputation verdict on one file hash (lower-case hex SHA-256).</summary>
    public async Task<CloudVerdict> LookupAsync(string sha256, CancellationToken ct = default)
    {
        // Verdicts are cached per hash for six hours, and the key is case-insensitive. Unavailable
        // results are never cached.
        if (_cache.TryGetValue(sha256, out var cached) && DateTimeOffset.UtcNow - cached.At < TimeSpan.FromHours(6))
            return cached.V;
        // After a recent failure, skip the network for a while instead of paying the timeout on every file.
        if (DateTimeOffset.UtcNow - _lastFailure < TimeSpan.FromMinutes(1)) return CloudVerdict.Unavailable;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each request gets at most 5 s. A timeout, or cancellation by the caller, surfaces as
            // TaskCanceledException and is handled as a failure that starts the one-minute
            // cooldown.
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            // The body carries the lower-case hash. The cache comparer lets the caller's casing
            // map to the same entry.
            using var body = new StringContent(JsonSerializer.Serialize(new { sha256 = sha256.ToLowerInvariant() }),
                                               Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(_url, body, cts.Token).ConfigureAwait(false);
            // The HTTP status is not checked. Any reply body goes to Parse, which returns
            // Unavailable for non-JSON or a missing verdict.
            var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            var verdict = Parse(json);
            // A reply without a usable verdict counts as a failure: it starts the cooldown and is
            // not cached.
            if (verdict == CloudVerdict.Unavailable) { _lastFailure = DateTimeOffset.UtcNow; LastReachable = false; return verdict; }
            LastReachable = true;
            _cache[sha256] = (verdict, DateTimeOffset.UtcNow);
            return verdict;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _lastFailure = DateTimeOffset.UtcNow;
            LastReachable = false;
            return CloudVerdict.Unavailable;
        }
    }

    /// <summary>Map the JSON <c>verdict</c> field onto the enum.</summary>
    public static CloudVerdict Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("verdict", out var v) || v.ValueKind != JsonValueKind.String)
                return CloudVerdict.Unavailable;
            // Matching ignores case. Any other string becomes Unknown, which is cached like a real
            // verdict.
            return v.GetString()!.ToLowerInvariant() switch
            {
                "malicious" => CloudVerdict.Malicious,
                "clean" => CloudVerdict.Clean,
                _ => CloudVerdict.Unknown,
            };
        }
        catch (JsonException)
        {
            return CloudVerdict.Unavailable;
        }
    }

    /// <summary>Check that the cloud endpoint answers at all (any well-formed reply counts).</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        _lastFailure = DateTimeOffset.MinValue; // force an attempt rather than the failure cooldown
        var placeholder = new string('0', 64);
        var v = await LookupAsync(placeholder, ct).ConfigureAwait(false);
        // The probe entry is removed so a ping leaves no cached verdict behind.
        _cache.TryRemove(placeholder, out _);
        return v != CloudVerdict.Unavailable;
    }
}
