using System.Net.Http.Json;

namespace CyleTix.Engine.Abstractions.Licensing;

/// <summary>Trial timeline fetched from the ACTIVATION server (single source of truth).</summary>
public sealed record ServerTrial(
    bool Ok, bool Active, DateTime FirstSeenUtc, DateTime ExpiryUtc, DateTime ServerNowUtc, int DaysRemaining)
{
    /// <summary>
    /// Ok is false and every date is DateTime.MinValue, so callers test Ok and compare dates
    /// against MinValue before trusting any field.
    /// </summary>
    public static ServerTrial None =>
        new(false, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, 0);
}

/// <summary>
/// POST /public/trial.php. Server owns the clock and the trial window: a local
/// clock change cannot restart or extend it, because the UI asks the server.
/// </summary>
public sealed class TrialClient
{
    // Primary host first, then the fallback host.
    public const string DefaultTrialUrl = "https://api.trial-service.example/public/trial.php";
    public const string FallbackTrialUrl = "https://trial-service.example/api/trial.php";
    readonly HttpClient _http;
    readonly string[] _urls;
    readonly string _appVersion;

    public TrialClient(HttpClient http, string appVersion, string? url = null)
    {
        _http = http;
        _appVersion = appVersion;
        // An explicit url takes precedence over CYLETIX_TRIAL_URL; the two built-in hosts are
        // passed along as defaults.
        _urls = ActivationClient.Endpoints(url
            ?? Environment.GetEnvironmentVariable("CYLETIX_TRIAL_URL"),
            DefaultTrialUrl, FallbackTrialUrl);
    }

    /// <summary>Parses a trial.php body. Pure, for testability.</summary>
    public static ServerTrial Parse(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing, non-string or unparseable date becomes MinValue. A value without an
            // offset is read as UTC, and the result is always UTC.
            DateTime Dt(string n) =>
                root.TryGetProperty(n, out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String &&
                DateTime.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
                    ? d : DateTime.MinValue;
            var status = root.TryGetProperty("status", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String
                ? st.GetString() ?? "" : "";
            // Only "active" or "expired" counts as an answer; any other or missing status gives
            // None. A missing days_remaining gives 0.
            return status is not ("active" or "expired")
                ? ServerTrial.None
                : new ServerTrial(true, status == "active",
                    Dt("first_seen"), Dt("expiry"), Dt("server_time"),
                    root.TryGetProperty("days_remaining", out var dr) && dr.TryGetInt32(out var d2) ? d2 : 0);
        }
        catch (System.Text.Json.JsonException) { return ServerTrial.None; }
    }

    public async Task<ServerTrial> FetchAsync(string hwId, string locale = "en", CancellationToken ct = default)
    {
        // The body is serialized once; each attempt wraps it in fresh content because the content
        // is disposed after the attempt.
        var body = System.Text.Json.JsonSerializer.Serialize(new { hw_id = hwId, product = "total-security", app_version = _appVersion, locale });
        foreach (var url in _urls)
        {
            try
            {
                using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each host gets 15 seconds. The linked token still honours the caller's
                // cancellation.
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                using var resp = await _http.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                // An HTTP error status ends the search; only transport errors or timeouts move on
                // to the next host.
                if (!resp.IsSuccessStatusCode) return ServerTrial.None;
                return Parse(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // A cancellation by the caller is not caught here and propagates.
                continue; // try next host
            }
            catch (InvalidOperationException)
            {
                return ServerTrial.None; // bad URL — not transient
            }
        }
        // Reached only when every host failed transiently.
        return ServerTrial.None;
    }
}
