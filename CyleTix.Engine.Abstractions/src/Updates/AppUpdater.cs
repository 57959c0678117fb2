using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyleTix.Engine.Abstractions.Definitions;

namespace CyleTix.Engine.Abstractions.Updates;

/// <summary>
/// Checks the CyleTix website for a new, signed app build and installs it.
///
/// This is deliberately separate from the definitions updater, for two reasons. The
/// definitions are data, refreshed every few hours and kept out of the app so that a bad fetch
/// can never break the application. The app is code: it changes rarely, needs the user's
/// consent to replace, and has to keep its existing code-signing identity — all of which is
/// guaranteed because a new version is downloaded over the old one rather than wherever pleases
/// the server.
///
/// Network use is limited to fetching the update feed, its signature and the build itself.
/// No file contents or scan results are sent anywhere.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>Where new builds are published.</summary>
    public const string DefaultAppcastUrl = "https://cyletix.example/updates/macos/appcast.json";

    /// <summary>The developer identity a legitimate build must carry.</summary>
    public const string TeamId   = "YOUR_TEAM_ID";
    public const string BundleId = "example.cyletix.totalsecurity";

    private readonly HttpClient _http;
    private readonly DefinitionTrust _trust;
    private readonly string _url;
    private readonly string _currentVersion;
    private readonly string _arch;

    /// <summary>
    /// Without an explicit feed URL, the CYLETIX_APPCAST_URL environment variable is tried before
    /// the default, so the feed can be redirected without a code change. A null trust falls back to
    /// the production key set.
    /// </summary>
    public AppUpdater(HttpClient http, string currentVersion, DefinitionTrust? trust = null,
                      string? appcastUrl = null, string? arch = null)
    {
        _http = http;
        _currentVersion = currentVersion;
        _trust = trust ?? DefinitionTrust.Production;
        _url = appcastUrl
            ?? Environment.GetEnvironmentVariable("CYLETIX_APPCAST_URL")
            ?? DefaultAppcastUrl;
        // Any architecture other than Arm64 is treated as "x64". This string is the key looked up
        // in the feed's downloads object.
        _arch = arch ?? (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64");
    }

    public string AppcastUrl => _url;

    /// <summary>
    /// Compares dotted versions numerically: 5.10.0 is newer than 5.9.2. Build metadata after
    /// '+' or a pre-release after '-' is ignored for ordering, so 5.9.0 and 5.9.0+3 are equal.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Each dotted part parses as an integer, and a non-numeric part such as "rc1" counts as 0.
        // For example, "5.10.0+3" becomes [5, 10, 0].
        static int[] P(string v) =>
            v.Split('-', '+')[0].Split('.')
             .Select(x => int.TryParse(x, out var i) ? i : 0)
             .ToArray();
        var p = P(a);
        var q = P(b);
        for (int i = 0; i < Math.Max(p.Length, q.Length); i++)
        {
            // The shorter version is padded with zeros, so 5.9 and 5.9.0 compare equal.
            int x = i < p.Length ? p[i] : 0, y = i < q.Length ? q[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Parses the feed. Pure so it can be exercised against fixtures, including hostile ones.
    /// Returns null when the document is not a usable build for <paramref name="arch"/>.
    /// </summary>
    public static AppRelease? Parse(byte[] json, string arch)
    {
        // Malformed JSON throws JsonException here. CheckAsync catches it and reports it the same
        // way as a missing build.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("downloads", out var downloads) ||
            downloads.ValueKind != JsonValueKind.Object) return null;

        // This machine's architecture first, then a universal build. Serving Intel to an
        // Apple Silicon Mac (or the reverse) would launch under Rosetta or fail outright.
        JsonElement d = default;
        // Records which key matched. It becomes the release's Arch, which also names the
        // downloaded file.
        string? found = null;
        foreach (var key in new[] { arch, "universal" })
            if (downloads.TryGetProperty(key, out d)) { found = key; break; }
        if (found is null) return null;

        // A missing or non-array notes field yields no notes rather than rejecting the release.
        var notes = root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array
            ? n.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
            : Array.Empty<string>();

        // An absent or unparseable release date leaves Released null. It does not disqualify the
        // release.
        DateTimeOffset? released =
            DateTimeOffset.TryParse(S(root, "released"), out var r) ? r : null;

        var url = S(d, "url");
        // Lower-cased so it compares equal to the lower-case hex that DownloadAsync computes.
        var sha = S(d, "sha256").ToLowerInvariant();
        // Size must be a JSON integer. A missing or non-integer value becomes 0, which the checks
        // below reject. DownloadAsync relies on a positive size to cap the download.
        var size = d.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var l) ? l : 0;

        // A release with a non-HTTPS location, a malformed checksum or an unknown size is not
        // one we will offer, however well signed and for the right architecture.
        if (!url.StartsWith("https://", StringComparison.Ordinal)) return null;
        // 64 hex characters is a 32-byte SHA-256. Only the length is checked here.
        if (sha.Length != 64) return null;
        if (size <= 0) return null;

        // Mandatory is set only by a literal JSON true, so the string "true" does not count. An
        // empty version compares as 0.
        return new AppRelease(
            S(root, "version"), S(root, "build"), released,
            S(root, "minimum_os"),
            root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
            notes, url, sha, size, found);

        // Missing or non-string fields read as an empty string, never null.
        static string S(JsonElement e, string at) =>
            e.TryGetProperty(at, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : "";
    }

    /// <summary>
    /// Checks for a newer build. The feed and its signature are fetched together and the
    /// signature is checked BEFORE the content is parsed, so the parser only ever sees
    /// documents the publisher produced — the same rule the definitions feed follows.
    /// </summary>
    public async Task<AppUpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        byte[] json;
        string sig;
        try
        {
            // One 20-second budget covers both requests. It is linked to the caller's token, so
            // either one can cancel.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            json = await _http.GetByteArrayAsync(_url, cts.Token).ConfigureAwait(false);
            // The signature is base64 text published at the feed URL with ".sig" appended.
            sig = await _http.GetStringAsync(_url + ".sig", cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Caller cancellation also surfaces as TaskCanceledException, so it is reported as
            // Offline, just like the timeout.
            return new AppUpdateCheck(AppUpdateState.Offline,
                "Could not reach the CyleTix update server.", null);
        }

        byte[] sigBytes;
        // Malformed base64 becomes an empty byte array instead of an exception, which leaves the
        // decision to Verify.
        try { sigBytes = Convert.FromBase64String(sig.Trim()); }
        catch (FormatException) { sigBytes = Array.Empty<byte>(); }

        // Feeds over 256 KiB (262,144 bytes) are refused under the same SignatureInvalid state.
        // Because the size test comes first, Verify never runs on an oversized document.
        if (json.Length > 256 * 1024 || !_trust.Verify(json, sigBytes))
            return new AppUpdateCheck(AppUpdateState.SignatureInvalid,
                "Update information was refused: its CyleTix signature is not valid.", null);

        AppRelease? rel;
        try { rel = Parse(json, _arch); }
        catch (JsonException) { rel = null; }

        if (rel is null)
            return new AppUpdateCheck(AppUpdateState.NoBuildForThisMac,
                "No update is published for this computer yet.", null);

        // Equal or older versions report UpToDate, so the feed cannot offer a downgrade. The
        // release is still returned for display.
        if (CompareVersions(rel.Version, _currentVersion) <= 0)
            return new AppUpdateCheck(AppUpdateState.UpToDate,
                "CyleTix " + _currentVersion + " is the latest version.", rel);

        return new AppUpdateCheck(AppUpdateState.UpdateAvailable,
            "CyleTix " + rel.Version + " is available" + (rel.Mandatory ? " (required update)." : "."),
            rel);
    }

    /// <summary>
    /// Downloads the disk image to <paramref name="folder"/> and verifies its length and
    /// SHA-256 against the signed feed. A file that does not match is deleted — a partial or
    /// tampered image must never be left where the installer looks for it.
    /// </summary>
    public async Task<(bool Ok, string Message, string? File)> DownloadAsync(
        AppRelease rel, string folder, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The file name comes from feed values: version 5.10.0 for arm64 gives
        // CyleTix-5.10.0-arm64.dmg. FileMode.Create overwrites an earlier file of that name.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "CyleTix-" + rel.Version + "-" + rel.Arch + (OperatingSystem.IsMacOS() ? ".dmg" : ".tar.gz"));

        try
        {
            // ResponseHeadersRead streams the body instead of buffering it in memory, so the size
            // cap applies while reading.
            using var resp = await _http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                long got = 0;
                int read;
                while ((read = await src.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false)) > 0)
                {
                    // Refuse an oversized partial download rather than filling the disk with
                    // something the feed never promised.
                    got += read;
                    if (got > rel.Size)
                        throw new InvalidDataException("Download is larger than announced.");
                    await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Progress is the fraction of the announced size, from 0 to 1. For example, 40
                    // MB of 80 MB reports 0.5.
                    progress?.Report(got / (double)rel.Size);
                }
            }

            // The hash is taken from the file after the write stream has closed, so it covers
            // exactly the bytes on disk.
            var fi = new FileInfo(path);
            string sha;
            await using (var f = File.OpenRead(path))
                sha = Convert.ToHexString(await SHA256.HashDataAsync(f, ct).ConfigureAwait(false))
                             .ToLowerInvariant();

            // A short download gets past the cap in the loop but fails the length check here.
            if (fi.Length != rel.Size || sha != rel.Sha256)
            {
                File.Delete(path);
                return (false, "The download did not match its signed checksum and was deleted.", null);
            }

            return (true, "Downloaded and verified.", path);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
        {
            // A failed cleanup is ignored so that the original error is the one reported.
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
            return (false, "Download failed: " + e.Message, null);
        }
    }

    /// <summary>
    /// Verifies that an app bundle is validly signed and is the CyleTix developer build,
    /// using the system's signature verifier rather than re-implementing Mach-O signature
    /// parsing. Runs with fixed arguments and no shell, any failure is a refusal.
    /// </summary>
    public static (bool Ok, string Detail) VerifyAppBundle(string appPath,
        string expectedTeam = TeamId, string expectedBundleId = BundleId)
    {
        // --deep and --strict cover nested code as well. A non-zero exit, including the -1 Run
        // returns when codesign cannot start, refuses the bundle.
        var (code, _, err) = Run("/usr/bin/codesign", "--verify", "--deep", "--strict", appPath);
        if (code != 0)
            return (false, "Code signature is not valid: " + err.Trim());

        // codesign -dv writes its details to standard error, which is why the third element is
        // read.
        var (_, _, info) = Run("/usr/bin/codesign", "-dv", "--verbose=2", appPath);
        // Takes the text following '=' on the matching line. A missing line gives an empty string,
        // which never matches a non-empty expected value.
        var team = info.Split('\n')
                       .FirstOrDefault(l => l.StartsWith("TeamIdentifier=", StringComparison.Ordinal))
                       ?.Split('=')[1].Trim() ?? "";
        var id = info.Split('\n')
                     .FirstOrDefault(l => l.StartsWith("Identifier=", StringComparison.Ordinal))
                     ?.Split('=')[1].Trim() ?? "";

        if (team != expectedTeam)
            return (false, "Signed by a different developer (" + (team.Length > 0 ? team : "none") + ").");
        if (id != expectedBundleId)
            return (false, "Unexpected app identifier (" + id + ").");

        return (true, "Signed by CyleTix Private Limited (" + team + ").");
    }

    /// <summary>
    /// Mounts a verified disk image, checks the application inside it, copies it OVER the
    /// running bundle and relaunches. The copy runs detached from this process: this process
    /// has just replaced its own executable on disk and cannot keep running from it. The old
    /// bundle is moved aside first rather than deleted, so a failed swap leaves a working
    /// application behind.
    /// </summary>
    public static (bool Ok, string Message) StageInstall(string dmgPath, string runningAppPath, int runningPid)
    {
        // POSIX single-quote escaping: the only character that needs handling. Everything
        // else in the script comes from our own temp directory names.
        static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

        // A random eight-hex-character suffix keeps this mount point from colliding with a
        // concurrent or leftover one.
        var mount = Path.Combine(Path.GetTempPath(), "pav-update-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(mount);

        // -nobrowse hides the volume from Finder, -readonly keeps the image unmodified, and
        // -noautoopen stops a window opening. The fixed mount point makes the path known.
        var (code, _, err) = Run("/usr/bin/hdiutil", "attach", "-nobrowse", "-readonly",
                                 "-noautoopen", "-mountpoint", mount, dmgPath);
        if (code != 0)
        {
            try { Directory.Delete(mount); } catch (IOException) { }
            return (false, "Could not open the update: " + err.Trim());
        }

        try
        {
            // Only the first .app at the top level of the image is considered.
            var bundle = Directory.GetDirectories(mount, "*.app").FirstOrDefault();
            if (bundle is null) return (false, "The update does not contain CyleTix.app.");

            var (ok, detail) = VerifyAppBundle(bundle);
            if (!ok) return (false, "Update refused: " + detail);

            // Copy with ditto, which preserves the bundle's resource forks, extended
            // attributes and signature. Never Copy-Item/cp for this.
            var staged = Path.Combine(Path.GetDirectoryName(runningAppPath)!, ".CyleTix-update.app");
            // A staged copy left by an earlier attempt is removed, so the copy starts from empty.
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            var (copyCode, _, copyErr) = Run("/usr/bin/ditto", bundle, staged);
            if (copyCode != 0)
                return (false, "Could not copy the update (" + copyErr.Trim() +
                              "). Install it from the downloaded disk image instead.");

            // Verify the COPY too, not just the image it came from.
            var (copyOk, copyDetail) = VerifyAppBundle(staged);
            if (!copyOk) { Directory.Delete(staged, true); return (false, "Copied update failed verification: " + copyDetail); }

            // The backup name carries a UTC timestamp to the second, so successive updates keep
            // separate backups.
            var backup = Path.Combine(AppPaths.Sub("Updates"),
                "previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".app");

            // Wait for the running copy to exit, swap, then relaunch. Moving the old bundle
            // aside rather than deleting it means a botched swap can be put straight back.
            var script =
                $"while /bin/kill -0 {runningPid} 2>/dev/null; do /bin/sleep 1; done; " +
                $"/bin/mv {Q(runningAppPath)} {Q(backup)} && " +
                $"/bin/mv {Q(staged)} {Q(runningAppPath)} && " +
                $"/usr/bin/open {Q(runningAppPath)} " +
                $"|| (/bin/test -d {Q(backup)} && /bin/test ! -d {Q(runningAppPath)} && " +
                    $"/bin/mv {Q(backup)} {Q(runningAppPath)})";

            // kill -0 only probes whether the PID still exists, and the loop polls once a second
            // until this process exits. If any step fails, the backup is moved back only when it
            // exists and nothing occupies the app path, so a completed swap is never undone.
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            psi.ArgumentList.Add("-c");
            // The subshell is backgrounded with its output discarded, so sh returns at once and
            // the waiting loop outlives this process.
            psi.ArgumentList.Add("(" + script + ") >/dev/null 2>&1 &");
            // The handle is disposed without waiting. Only the short-lived sh is ever started from
            // here.
            using var _ = Process.Start(psi);

            return (true, "Update ready. CyleTix will restart to finish installing.");
        }
        finally
        {
            // Detach runs on every path, including a successful hand-off, because the staged copy
            // already holds the new bundle. The non-recursive delete removes the mount point only
            // once it is empty.
            Run("/usr/bin/hdiutil", "detach", "-quiet", mount);
            try { Directory.Delete(mount); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Returns the running application bundle, or null when the app is not running from one —
    /// for example the plain `dotnet` test runner or a loose executable. The in-place update
    /// refuses in that case rather than guessing where to put files.
    /// </summary>
    public static string? RunningAppBundle()
    {
        // Walk up from the executable: .../CyleTix.app/Contents/MacOS/<executable>
        var dir = AppContext.BaseDirectory.TrimEnd('/');
        // The trailing '/' is trimmed first so the last component is the directory itself.
        // GetDirectoryName returns null at the root, which ends the walk.
        while (!string.IsNullOrEmpty(dir))
        {
            if (dir.EndsWith(".app", StringComparison.Ordinal)) return dir;
            dir = Path.GetDirectoryName(dir) ?? "";
        }
        return null;
    }

    private static (int Code, string Out, string Err) Run(string exe, params string[] args)
    {
        try
        {
            // Both streams are read concurrently before waiting, so a child that fills one pipe
            // cannot stall. A program that fails to start yields code -1 with the exception
            // message as its error text.
            var psi = new ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            p.WaitForExit(120_000);
            return (p.ExitCode, o.Result, e.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (-1, "", ex.Message);
        }
    }
}
