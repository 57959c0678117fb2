using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.Engine.Abstractions.Licensing;

/// <summary>
/// Licence key shape/mask helpers: 25 chars from <see cref="Alphabet"/>,
/// grouped 5-5-5-5-5 with dashes.
/// </summary>
public static class LicenceKey
{
    /// <summary>
    /// 30 symbols; 0, 1, I, L, O and Z are absent. A 25-char key using any of them is still grouped
    /// by Normalize but fails IsValid.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXY";

    /// <summary>Uppercases, strips everything that isn't a letter or digit, and groups a 25-char result 5-5-5-5-5 with dashes.</summary>
    public static string Normalize(string input)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters and digits. They survive here and are
        // rejected only by the alphabet check in IsValid.
        var raw = new string((input ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Only an exact 25-char result is grouped. Any other length returns the bare stripped
        // string, e.g. "ab-c" gives "ABC".
        return raw.Length != 25 ? raw : string.Join("-", Enumerable.Range(0, 5).Select(i => raw.Substring(i * 5, 5)));
    }

    /// <summary>True for the canonical 25-char group form.</summary>
    public static bool IsValid(string input)
    {
        var raw = Normalize(input);
        // 29 = 25 chars + 4 dashes, which only Normalize's grouping produces. The alphabet check
        // runs on the 25 without dashes.
        return raw.Length == 29
            && raw.Replace("-", "").All(Alphabet.Contains);
    }

    /// <summary>Masked display form: bullets + last 4, e.g. •••••-•••••-•••••-•••••-•1T28.</summary>
    public static string Mask(string key)
    {
        var raw = new string((key ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // The display always has the 5-5-5-5-5 shape whatever the real key length. Fewer than 4
        // usable chars shows bullets only.
        return raw.Length >= 4 ? "•••••-•••••-•••••-•••••-•" + raw[^4..] : "••••";
    }

    /// <summary>Last 4 canonical chars.</summary>
    public static string Last4(string key)
    {
        var raw = new string((key ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return raw.Length >= 4 ? raw[^4..] : "";
    }
}

/// <summary>Stable, privacy-safe hardware id (no PII, no raw MAC).</summary>
public static class HardwareId
{
    /// <summary>SHA-256 over machine name + OS + arch + core count, first 32 hex.</summary>
    public static string Compute()
    {
        // Only the first word of the OS description is used, so OS version changes that keep that
        // word leave the id unchanged. A new machine name or core count changes it.
        var raw = Environment.MachineName + "|" + System.Runtime.InteropServices.RuntimeInformation.OSDescription.Split(' ').FirstOrDefault()
            + "|" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
            + "|" + Environment.ProcessorCount;
        // 32 hex chars are the first 16 bytes of the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32].ToLowerInvariant();
    }
}

/// <summary>Licence entitlement as the engine sees it (server payload).</summary>
public sealed record LicenceEntitlement(
    LicenceStatus Status,
    string KeyLast4,
    DateTimeOffset? ExpiryUtc,
    int SeatsTotal,
    int SeatsUsed,
    bool ScanAllowed,
    bool UpdateAllowed,
    string? ManageUrl,
    DateTimeOffset CheckedUtc)
{
    /// <summary>Not Activated, no reason — the state of a machine that has never checked.</summary>
    public static LicenceEntitlement NotActivated() => new(LicenceStatus.NotActivated, "", null, 0, 0, true, true, null, DateTimeOffset.UtcNow);

    /// <summary>True if the product is licensed for use (incl. trial).</summary>
    public bool IsLicensed => Status is LicenceStatus.Active or LicenceStatus.Trial;
}

/// <summary>
/// Email, Phone and CountryCode are sent only by ActivateAsync, never by StatusAsync.
/// </summary>
public sealed record ActivationRequest(string LicenceKey, string Email, string Phone, string CountryCode);

/// <summary>
/// Talks to the licensing API — activate and status. Sends the
/// endpoint's field names (license_key / product_code / hw_id).
/// </summary>
public sealed class ActivationClient
{
    public const string DefaultActivationUrl = "https://api.licensing.example/public/activate.php";
    public const string DefaultStatusUrl = "https://api.licensing.example/public/license-status.php";
    public const string ProductCode = "total-security";

    /// <summary>Same files, origin path. Used only when the primary host is unreachable.</summary>
    public const string FallbackActivationUrl = "https://licensing.example/public/activate.php";
    public const string FallbackStatusUrl = "https://licensing.example/public/license-status.php";

    private readonly HttpClient _http;
    private readonly string[] _activateUrls;
    private readonly string[] _statusUrls;
    private readonly string _appVersion;

    public ActivationClient(HttpClient http, string appVersion, string? activateUrl = null, string? statusUrl = null)
    {
        _http = http;
        _appVersion = appVersion;
        // An explicit argument wins over the environment variable. Either one pins a single URL
        // with no fallback.
        _activateUrls = Endpoints(activateUrl ?? Environment.GetEnvironmentVariable("CYLETIX_ACTIVATION_URL"), DefaultActivationUrl, FallbackActivationUrl);
        _statusUrls = Endpoints(statusUrl ?? Environment.GetEnvironmentVariable("CYLETIX_LICENSE_STATUS_URL"), DefaultStatusUrl, FallbackStatusUrl);
    }

    /// <summary>
    /// Primary endpoint first, then the origin-path twin — but only when the caller did
    /// NOT pin a URL. A pinned URL (tests, staging) must have no fallback, or a failure
    /// would silently leak to production and look like a real answer.
    /// </summary>
    internal static string[] Endpoints(string? explicitUrl, string primary, string fallback) =>
        explicitUrl is null ? new[] { primary, fallback } : new[] { explicitUrl };

    public static string OsName =>
        OperatingSystem.IsMacOS() ? "macOS " + Environment.OSVersion.Version
        : OperatingSystem.IsLinux() ? "Linux " + System.Runtime.InteropServices.RuntimeInformation.OSDescription
        : System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>activate.php. Returns a trial/active entitlement or a typed error.</summary>
    public async Task<LicenceEntitlement> ActivateAsync(ActivationRequest req, CancellationToken ct = default)
    {
        var key = LicenceKey.Normalize(req.LicenceKey);
        // Rejected locally with no network call; the result carries an empty KeyLast4.
        if (!LicenceKey.IsValid(key))
            return LicenceEntitlement.NotActivated() with { Status = LicenceStatus.Invalid };

        var body = new Dictionary<string, string>
        {
            ["license_key"] = key,
            ["product_code"] = ProductCode,
            // product_id kept for any older endpoint revision that still reads it.
            ["product_id"] = ProductCode,
            ["app_version"] = _appVersion,
            ["hw_id"] = HardwareId.Compute(),
            ["device_name"] = Environment.MachineName,
            ["os_version"] = OsName,
            ["locale"] = "en",
            ["customer_email"] = req.Email,
            ["country_code"] = req.CountryCode,
            ["phone"] = req.Phone,
        };

        return await PostAsync(_activateUrls, body, key, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// license-status.php — the cheap re-check of the current entitlement. Sends NO
    /// email/customer fields.
    /// </summary>
    public Task<LicenceEntitlement> StatusAsync(string key, CancellationToken ct = default)
    {
        key = LicenceKey.Normalize(key);
        var body = new Dictionary<string, string>
        {
            ["license_key"] = key,
            ["product_code"] = ProductCode,
            ["hw_id"] = HardwareId.Compute(),
        };
        return PostAsync(_statusUrls, body, key, ct);
    }

    private async Task<LicenceEntitlement> PostAsync(string[] urls, Dictionary<string, string> body, string key, CancellationToken ct)
    {
        foreach (var url in urls)
        {
            try
            {
                // The body is rebuilt per attempt because each StringContent is disposed when its
                // try ends.
                using var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8, "application/json");
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 20 s budget is per host, so with the fallback one call can take about 40 s.
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                // An HTTP error status does not throw here. Any reply body goes to ParseResponse,
                // and the fallback host is not tried.
                using var resp = await _http.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                return ParseResponse(json, key);
            }
            catch (HttpRequestException) when (!ct.IsCancellationRequested)
            {
                // DNS/TLS/connect-level failure — this host is unreachable, try the twin.
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Our 20s timeout — try the twin.
            }
        }

        // Reached only when every host failed at transport level or timed out.
        return LicenceEntitlement.NotActivated() with { Status = LicenceStatus.ServerError, KeyLast4 = LicenceKey.Last4(key) };
    }

    /// <summary>Exposed for tests — maps the website's JSON to an entitlement.</summary>
    public static LicenceEntitlement ParseResponse(string json, string key)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing fields read as "" or 0. A non-integer or out-of-range seat count also reads
            // 0.
            string Str(string p) => root.TryGetProperty(p, out var v) ? v.GetString() ?? "" : "";
            int Int(string p) => root.TryGetProperty(p, out var v) && v.TryGetInt32(out var i) ? i : 0;
            // An absent field or any value other than JSON false counts as allowed. Only a literal
            // false denies.
            bool Bool(string p) => root.TryGetProperty(p, out var v) ? v.ValueKind != System.Text.Json.JsonValueKind.False : true;

            // A missing, empty or unknown status maps to ServerError.
            var status = (Str("status").ToLowerInvariant()) switch
            {
                "active" => LicenceStatus.Active,
                "trial" => LicenceStatus.Trial,
                "expired" => LicenceStatus.Expired,
                "blocked" => LicenceStatus.Blocked,
                "invalid" => LicenceStatus.Invalid,
                "device_limit" => LicenceStatus.DeviceLimit,
                "product_not_allowed" => LicenceStatus.ProductNotAllowed,
                _ => LicenceStatus.ServerError,
            };

            // An expiry without an offset is taken as UTC. A non-string or unparseable value gives
            // null.
            DateTimeOffset? expiry = root.TryGetProperty("expiry_date", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String
                && DateTimeOffset.TryParse(e.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

            // seats_total 0 disables the over-limit check below. With total 3, used 4 turns Active
            // into DeviceLimit; used 3 does not.
            var seatsTotal = Int("seats_total");
            var seatsUsed = Int("seats_used");
            // Defence in depth: if our own copy of the counts
            // already shows over-limit, treat it as device-limited. Never trust our math
            // to UNDER-report — that fails open.
            if (status is LicenceStatus.Active or LicenceStatus.Trial
                && seatsTotal > 0 && seatsUsed > seatsTotal)
                status = LicenceStatus.DeviceLimit;
            // Scan and update rights need a usable status, so Expired with scan_allowed true still
            // yields ScanAllowed false.
            var usable = status is LicenceStatus.Active or LicenceStatus.Trial;
            string? manage = root.TryGetProperty("manage_url", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String ? m.GetString() : null;

            return new LicenceEntitlement(status, LicenceKey.Last4(key), expiry, seatsTotal, seatsUsed,
                usable && Bool("scan_allowed"), usable && Bool("update_allowed"), manage, DateTimeOffset.UtcNow);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON, including an empty body, becomes ServerError but keeps the key's
            // last 4 for display.
            return LicenceEntitlement.NotActivated() with { Status = LicenceStatus.ServerError, KeyLast4 = LicenceKey.Last4(key) };
        }
    }
}
