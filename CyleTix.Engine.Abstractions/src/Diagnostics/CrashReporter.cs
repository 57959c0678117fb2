using System.Net.Http.Headers;
using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Diagnostics;

/// <summary>
/// Keeps crash reports as JSON files under the data folder until they are sent to the
/// Sentry-style receiver that the DSN names.
/// </summary>
public sealed class CrashReporter
{
    public const string DsnVar = "CYLETIX_SENTRY_DSN";

    private readonly string _appVersion;

    public CrashReporter(string appVersion) => _appVersion = appVersion;

    /// <summary>The folder of reports not sent yet.</summary>
    public static string PendingDir => AppPaths.Sub("CrashReports");

    /// <summary>The DSN from CYLETIX_SENTRY_DSN, or null when it is not set.</summary>
    public static string? FindSentryDsn()
    {
        var dsn = Environment.GetEnvironmentVariable(DsnVar);
        return string.IsNullOrWhiteSpace(dsn) ? null : dsn.Trim();
    }

    /// <summary>Writes one pending report for the exception.</summary>
    public void Capture(Exception ex, string area)
    {
        var report = new
        {
            version = _appVersion,
            area,
            type = ex.GetType().FullName,
            message = ex.Message,
            stack = ex.ToString(),
            time = DateTimeOffset.UtcNow,
        };
        var path = Path.Combine(PendingDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
        AppPaths.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(report));
    }

    /// <summary>
    /// Posts each pending report to {scheme}://{host}:{port}/api/{projectId}/store/ of the DSN
    /// scheme://key@host:port/projectId, and deletes those the receiver accepts.
    /// </summary>
    public async Task SendPendingAsync(HttpClient http, string dsn, CancellationToken cancellation)
    {
        if (string.IsNullOrEmpty(dsn)) return;
        var uri = new Uri(dsn);
        var key = uri.UserInfo.Split(':')[0];
        var projectId = uri.AbsolutePath.Trim('/');
        var endpoint = $"{uri.Scheme}://{uri.Host}:{uri.Port}/api/{projectId}/store/";
        foreach (var file in Directory.GetFiles(PendingDir, "*.json"))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new ByteArrayContent(await File.ReadAllBytesAsync(file, cancellation)),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.TryAddWithoutValidation("X-Sentry-Auth", $"Sentry sentry_key={key}, sentry_version=7");
            using var response = await http.SendAsync(request, cancellation);
            if (response.IsSuccessStatusCode) File.Delete(file);
        }
    }
}
