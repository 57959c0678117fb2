/*
 * Checks for and installs signed definition sets. A manifest lists each file's name, size and
 * SHA-256 hash, and comes with a detached base64 signature. VerifyManifest checks that signature
 * against the DefinitionTrust store before anything is parsed or compared. Installed reads the
 * local copy from the per-user folder and, on Linux, also from a machine-wide folder, and
 * CheckAsync only reports state. ApplyAsync takes an exclusive lock file and gathers every listed
 * file into a fresh staging directory, then moves them into the live folder one by one, keeping
 * backups so a failure can be undone.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Engine.Abstractions.Definitions;

/// <summary>
/// SignatureValid is true and SignerName is set only once the downloaded manifest has passed
/// VerifyManifest; the offline and bad-signature results carry false and an empty name.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateState State, string Message, DefinitionManifest? Remote, DefinitionManifest? Installed,
    bool SignatureValid, string SignerName);

/// <summary>
/// Downloads, verifies, and installs definitions.
/// </summary>
public sealed class DefinitionUpdateService
{
    /// <summary>
    /// ApplyAsync refuses a manifest unless each of these names appears exactly once in its file
    /// list, so a missing or duplicated entry fails the update.
    /// </summary>
    public static readonly string[] RequiredPav = ["core.pav", "malware.pav", "yara.pav", "heuristics.pav", "network.pav"];

    /// <summary>The production definition feed. Overridable via CYLETIX_DEFS_MANIFEST_URL.</summary>
    public const string ProductionManifestUrl = "https://defs.example/updates/definitions/manifest.json";

    private readonly HttpClient _http;
    private readonly Uri _manifestUrl;
    /// <summary>
    /// Every manifest signature, and each .pav file during install, is checked against this store.
    /// </summary>
    private readonly DefinitionTrust _trust;
    private readonly string _folder;

    /// <summary>The machine-wide definitions folder, used when it holds newer signed
    /// definitions than the per-user folder. LINUX ONLY — elsewhere this is null.</summary>
    public string? SystemFolder { get; init; } = OperatingSystem.IsLinux() ? LinuxDefinitions.SystemDir : null;

    /// <summary>
    /// URL precedence: the argument, then CYLETIX_DEFS_MANIFEST_URL, then ProductionManifestUrl.
    /// </summary>
    public DefinitionUpdateService(HttpClient http, DefinitionTrust? trust = null, string? folder = null,
                                   string? manifestUrl = null)
    {
        // An unparsable URL from any of the three sources makes the Uri constructor throw here,
        // when the service is built.
        _http = http;
        _trust = trust ?? DefinitionTrust.Production;
        _folder = folder ?? AppPaths.DefinitionsDir;
        _manifestUrl = new Uri(manifestUrl ?? Environment.GetEnvironmentVariable("CYLETIX_DEFS_MANIFEST_URL")
                                                ?? ProductionManifestUrl);
    }

    public string Folder => _folder;

    public static DefinitionManifest ParseManifest(byte[] json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A missing "files", "name", "size", "sha256" or "sequence" property, or a value of the
        // wrong JSON type, throws out of this method. Null strings become empty.
        var files = root.GetProperty("files").EnumerateArray().Select(f => new ManifestFile(
            f.GetProperty("name").GetString() ?? "", f.GetProperty("size").GetInt64(),
            f.GetProperty("sha256").GetString() ?? "")).ToList();
        // Accept both "created" and "createdUtc".
        DateTimeOffset? created = null;
        // Both keys are tried in order, so when both parse, "createdUtc" overwrites "created".
        // AssumeUniversal reads a timestamp without an offset as UTC.
        foreach (string key in new[] { "created", "createdUtc" })
        {
            if (root.TryGetProperty(key, out var c) && c.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(c.GetString(),
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                created = parsed;
        }
        // AutoUpdate is false only for a literal JSON false; a missing key, true or any other
        // value leaves updates enabled.
        return new DefinitionManifest(
            root.GetProperty("sequence").GetInt64(),
            root.TryGetProperty("baseVersion", out var bv) ? bv.GetString() ?? "" : "",
            root.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : "",
            created,
            !(root.TryGetProperty("autoUpdate", out var au) && au.ValueKind == JsonValueKind.False),
            files);
    }

    /// <summary>True only if the manifest verifies against the trust store. Manifests larger
    /// than 1 MiB are rejected.</summary>
    public bool VerifyManifest(byte[] manifest, string sigText)
    {
        // 1 << 20 is 1,048,576 bytes. Anything larger is refused before the signature is decoded.
        if (manifest.Length > 1 << 20) return false;
        byte[] sig;
        // Surrounding whitespace, such as a trailing newline in manifest.sig, is trimmed. Text
        // that is not valid base64 counts as unverified rather than throwing.
        try { sig = Convert.FromBase64String(sigText.Trim()); }
        catch (FormatException) { return false; }
        return _trust.Verify(manifest, sig);
    }

    public DefinitionManifest? Installed()
    {
        // A folder without both manifest files, or with a signature that fails, counts as having
        // nothing installed.
        DefinitionManifest? user = InstalledIn(_folder);
        if (OperatingSystem.IsLinux() && SystemFolder is { } sys && sys != _folder)
        {
            DefinitionManifest? machine = InstalledIn(sys);
            // The machine copy wins only with a strictly higher sequence. For example, user 40 and
            // machine 42 gives the machine copy, while a tie keeps the user copy.
            if (machine != null && (user == null || machine.Sequence > user.Sequence))
                return machine;
        }
        return user;
    }

    private DefinitionManifest? InstalledIn(string folder)
    {
        string m = Path.Combine(folder, "manifest.json"), s = Path.Combine(folder, "manifest.sig");
        if (!File.Exists(m) || !File.Exists(s)) return null;
        byte[] bytes = File.ReadAllBytes(m);
        return VerifyManifest(bytes, File.ReadAllText(s)) ? ParseManifest(bytes) : null;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        DefinitionManifest? installed = Installed();
        byte[] manifest; string sig;
        try
        {
            // The 60-second limit is linked to the caller's token. Either expiry or caller
            // cancellation surfaces as TaskCanceledException and is reported as Offline.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            manifest = await _http.GetByteArrayAsync(_manifestUrl, timeout.Token).ConfigureAwait(false);
            // The signature URL is resolved relative to the manifest URL, so it replaces the last
            // path segment: a manifest at .../definitions/manifest.json gives
            // .../definitions/manifest.sig.
            sig = await _http.GetStringAsync(new Uri(_manifestUrl, "manifest.sig"), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new UpdateCheckResult(UpdateState.Offline, "Could not reach the CyleTix update server.",
                null, installed, false, "");
        }
        if (!VerifyManifest(manifest, sig))
            return new UpdateCheckResult(UpdateState.SignatureInvalid, "Update rejected: the signature is not valid.",
                null, installed, false, "");

        DefinitionManifest remote = ParseManifest(manifest);
        const string signer = "CyleTix Private Limited";
        // Here an older server copy is reported as up to date, whereas ApplyAsync answers the same
        // case with RollbackRejected. This method also ignores AutoUpdate.
        if (installed != null && remote.Sequence < installed.Sequence)
            return new UpdateCheckResult(UpdateState.UpToDate,
                "Installed definitions are newer than the server copy.", remote, installed, true, signer);
        // An equal sequence counts as current without hashing the local files; only ApplyAsync
        // compares them.
        if (installed != null && remote.Sequence == installed.Sequence)
            return new UpdateCheckResult(UpdateState.UpToDate, "Definitions are up to date.",
                remote, installed, true, signer);
        return new UpdateCheckResult(UpdateState.UpdateAvailable, "A signed definition update is available.",
            remote, installed, true, signer);
    }

    /// <summary>Download, verify, write to a staging directory, then replace — with rollback if
    /// the install fails. Only one instance may do this at a time.</summary>
    public async Task<UpdateCheckResult> ApplyAsync(IProgress<(string file, double fraction)>? progress = null,
                                                    CancellationToken ct = default)
    {
        // The lock file is opened with FileShare.None and held until the method returns. A
        // concurrent ApplyAsync on the same folder therefore cannot open it, and that failure is
        // not caught, because it happens outside the try blocks below.
        Directory.CreateDirectory(_folder);
        using FileStream gate = new(Path.Combine(_folder, "update.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);   // single writer

        DefinitionManifest? installed = Installed();
        byte[] manifestBytes; string sigText;
        try
        {
            manifestBytes = await _http.GetByteArrayAsync(_manifestUrl, ct).ConfigureAwait(false);
            sigText = await _http.GetStringAsync(new Uri(_manifestUrl, "manifest.sig"), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new UpdateCheckResult(UpdateState.Offline, "Could not reach the CyleTix update server.",
                null, installed, false, "");
        }
        if (!VerifyManifest(manifestBytes, sigText))
            return new UpdateCheckResult(UpdateState.SignatureInvalid, "Update rejected: the signature is not valid.",
                null, installed, false, "");

        DefinitionManifest remote = ParseManifest(manifestBytes);
        const string signer = "CyleTix Private Limited";
        // A publisher-paused manifest is still signature-checked first, and nothing is written.
        if (!remote.AutoUpdate)
            return new UpdateCheckResult(UpdateState.UpToDate, "The publisher has paused updates.",
                remote, installed, true, signer);
        if (installed != null && remote.Sequence < installed.Sequence)
            return new UpdateCheckResult(UpdateState.RollbackRejected,
                "Older definitions were refused (rollback protection).", remote, installed, true, signer);
        // An equal sequence whose live files differ in size or hash falls through and is
        // reinstalled, so a damaged install is repaired.
        if (installed != null && remote.Sequence == installed.Sequence && MatchesFiles(remote))
            return new UpdateCheckResult(UpdateState.UpToDate, "Definitions are up to date.", remote, installed, true, signer);
        foreach (string name in RequiredPav)
            if (remote.Files.Count(f => f.Name == name) != 1)
                return new UpdateCheckResult(UpdateState.Failed, $"The update is incomplete ({name}).",
                    remote, installed, true, signer);

        // The GUID gives each run its own staging directory inside the live folder, so the final
        // File.Move stays within one directory tree.
        string stage = Path.Combine(_folder, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var committed = new List<string>();
        try
        {
            // Math.Max keeps the divisor at least 1. For example, files of 300 and 700 bytes
            // report 0.3 after the first and 1.0 after the second.
            long total = Math.Max(1, remote.Files.Sum(f => f.Size)), done = 0;
            foreach (ManifestFile f in remote.Files)
            {
                // Names with a separator or a leading dot are refused, which rules out paths
                // leading outside the folder and names such as ".." or the hidden ".stage-"
                // directory. Sizes must be between 1 byte and 256 MiB (256L << 20).
                if (f.Name.Contains('/') || f.Name.Contains('\\') || f.Name.StartsWith('.')
                    || f.Size <= 0 || f.Size > 256L << 20)
                    throw new InvalidDataException("Invalid file entry in manifest");
                string target = Path.Combine(stage, f.Name);
                // A live file that already matches the signed size and hash is copied instead of
                // downloaded.
                if (!CopyIfSame(Path.Combine(_folder, f.Name), target, f))
                    await DownloadVerifiedAsync(new Uri(_manifestUrl, f.Name), target, f, ct).ConfigureAwait(false);
                if (f.Name.EndsWith(".pav", StringComparison.Ordinal))
                    PavFile.ReadVerified(target, _trust);
                done += f.Size;
                progress?.Report((f.Name, (double)done / total));
            }
            // The manifest is staged after the data files, and the commit loop below moves
            // manifest.sig and manifest.json last. The live manifest therefore changes only once
            // every listed file is in place.
            File.WriteAllBytes(Path.Combine(stage, "manifest.json"), manifestBytes);
            File.WriteAllText(Path.Combine(stage, "manifest.sig"), sigText.Trim());

            // Stage → live, file by file, backing up what is replaced.
            foreach (string name in remote.Files.Select(f => f.Name).Concat(["manifest.sig", "manifest.json"]))
            {
                // The .backup and .absent markers sit next to the staged name and stay in the
                // staging directory after the move, where the rollback below finds them.
                string live = Path.Combine(_folder, name), fresh = Path.Combine(stage, name);
                // Back up each live file, or record that it was absent.
                if (File.Exists(live)) File.Copy(live, fresh + ".backup", overwrite: true);
                else File.WriteAllText(fresh + ".absent", "");
                File.Move(fresh, live, overwrite: true);
                AppPaths.Restrict(live);
                // A name is recorded only after its move, so the rollback touches only files this
                // run actually replaced.
                committed.Add(name);
            }
            return new UpdateCheckResult(UpdateState.Applied, "Signed definitions installed.",
                remote, remote, true, signer);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                      or HttpRequestException or CryptographicException
                                      or UnauthorizedAccessException or TaskCanceledException)
        {
            // Files are restored newest first, so the manifest, moved last, is put back before the
            // data files. An IOException on one file is swallowed so the rest are still restored.
            foreach (string name in committed.AsEnumerable().Reverse())
            {
                // The staged path's ".absent" or ".backup" sibling tells which
                // restore applies.
                string live = Path.Combine(_folder, name), staged = Path.Combine(stage, name);
                try
                {
                    // Restore signed bytes from the backup set, never from whatever the
                    // failed install later wrote at the same path.
                    if (File.Exists(staged + ".absent")) File.Delete(live);
                    else if (File.Exists(staged + ".backup")) File.Copy(staged + ".backup", live, overwrite: true);
                }
                catch (IOException) { }
            }
            // The result keeps the previously installed manifest, not the remote one, as the
            // installed copy.
            return new UpdateCheckResult(UpdateState.Failed, "Update failed and was rolled back: " + ex.Message,
                remote, installed, true, signer);
        }
        finally
        {
            // This runs after both the success return and the rollback, removing the staged files
            // together with their backups and markers.
            try { Directory.Delete(stage, recursive: true); } catch (IOException) { }
        }
    }

    private bool MatchesFiles(DefinitionManifest m) => m.Files.All(f =>
    {
        string p = Path.Combine(_folder, f.Name);
        // The manifest hash is lower-cased to match HashFile's lowercase hex, so upper- or
        // lower-case hex in the manifest both match.
        return File.Exists(p) && new FileInfo(p).Length == f.Size && HashFile(p) == f.Sha256.ToLowerInvariant();
    });

    private static string HashFile(string path)
    {
        using FileStream fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Copying a verified local file avoids re-downloading unchanged definitions.</summary>
    private static bool CopyIfSame(string source, string dest, ManifestFile f)
    {
        try
        {
            // Size is compared before hashing, so a file with the wrong length is rejected without
            // being read.
            if (!File.Exists(source) || new FileInfo(source).Length != f.Size
                || HashFile(source) != f.Sha256.ToLowerInvariant()) return false;
            File.Copy(source, dest, overwrite: true);
            return true;
        }
        catch (IOException) { return false; }
    }

    private async Task DownloadVerifiedAsync(Uri uri, string dest, ManifestFile f, CancellationToken ct)
    {
        using HttpResponseMessage resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        long have = 0;
        using (Stream input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (FileStream output = new(dest, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                have += read;
                // The count is checked on each 80 KiB chunk, so an oversized response stops as
                // soon as it passes the signed size.
                if (have > f.Size) throw new InvalidDataException("Download larger than signed size");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }
        }
        // A short download, or one with the right size but the wrong hash, is deleted and reported
        // as InvalidDataException.
        if (have != f.Size || HashFile(dest) != f.Sha256.ToLowerInvariant())
        {
            File.Delete(dest);
            throw new InvalidDataException("Downloaded file failed its SHA-256 check: " + f.Name);
        }
    }
}
