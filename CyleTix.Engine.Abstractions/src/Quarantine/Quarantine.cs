/*
 * Moves detected files into a vault directory and back out again. Quarantine hashes the file,
 * XOR-masks it with a random 32-byte key and writes the masked data. It re-reads that data to
 * confirm it unmasks to the original, then writes JSON metadata holding the key, and deletes the
 * original last. Any failure before that final delete removes the vault files and leaves the
 * original in place. Each item is a pair of files sharing one id, and List reports only ids whose
 * metadata parses and whose data file exists. Restore and Delete find items through List.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Quarantine;

/// <summary>
/// Quarantine vault: detected files are masked and moved into the vault directory,
/// and removed from their original location. Never deletes anything automatically.
///
/// Masking (byte XOR with a per-file key) is *not* encryption – its only purpose is to
/// keep the quarantined bytes inert so they are not blocked or re-detected once moved.
/// Anyone with local access who reads the metadata can restore the file.
/// </summary>
public sealed record QuarantineItem(
    string Id,
    string OriginalPath,
    string FileName,
    string Sha256,
    string Detection,
    long Size,
    DateTimeOffset QuarantinedUtc,
    int? UnixMode,
    string KeyBase64);

/// <summary>
/// RestoredTo is set only by a successful Restore, and Item is null when the id was not found or
/// the quarantine step failed.
/// </summary>
public sealed record QuarantineActionResult(QuarantineOutcome Outcome, string Message, QuarantineItem? Item = null, string? RestoredTo = null);

public sealed class QuarantineVault
{
    /// <summary>
    /// Null members such as UnixMode on Windows are left out of the metadata file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly string _dir;

    /// <summary>Defaults to the vault directory from <see cref="AppPaths"/>.</summary>
    public QuarantineVault(string? directory = null)
    {
        _dir = directory ?? AppPaths.VaultDir;
        Directory.CreateDirectory(_dir);
        AppPaths.Restrict(_dir);
    }

    public string VaultDirectory => _dir;
    /// <summary>
    /// The masked bytes and their metadata share the id as file stem, so the two files of an item
    /// are always addressed together.
    /// </summary>
    private string DataPath(string id) => Path.Combine(_dir, id + ".pavq");
    private string MetaPath(string id) => Path.Combine(_dir, id + ".json");

    public IReadOnlyList<QuarantineItem> List()
    {
        var items = new List<QuarantineItem>();
        foreach (var meta in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                var item = JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllBytes(meta), Json);
                // A metadata file without its data file, or one that cannot be parsed, is left out
                // rather than reported.
                if (item is not null && File.Exists(DataPath(item.Id))) items.Add(item);
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        return items.OrderByDescending(i => i.QuarantinedUtc).ToList();
    }

    /// <summary>Moves a file into the vault. <paramref name="expectedSha256"/> guards against
    /// moving a file that changed since the scan.</summary>
    public QuarantineActionResult Quarantine(string path, string detection, string? expectedSha256 = null)
    {
        if (!File.Exists(path)) return new QuarantineActionResult(QuarantineOutcome.Skipped, "File no longer exists.");

        // The id is 14 UTC timestamp digits, a dash and 12 lowercase hex characters from 6 random
        // bytes. This keeps two quarantines in the same second apart.
        var id = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var original = File.ReadAllBytes(path);
            var sha = Convert.ToHexString(SHA256.HashData(original)).ToLowerInvariant();
            // The comparison ignores case because the computed hash is lowercased while the
            // caller's hash may be uppercase.
            if (expectedSha256 is not null && !string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                return new QuarantineActionResult(QuarantineOutcome.Failed, "File changed since it was scanned. Scan it again.");

            int? unixMode = null;
            // The Unix permission bits are recorded so Restore can put them back.
            if (!OperatingSystem.IsWindows()) unixMode = (int)File.GetUnixFileMode(path);

            AppPaths.WriteAtomic(DataPath(id), Mask(original, key));
            // Verify the masked copy round-trips before destroying the original.
            if (!Unmask(File.ReadAllBytes(DataPath(id)), key).AsSpan().SequenceEqual(original))
            {
                File.Delete(DataPath(id));
                return new QuarantineActionResult(QuarantineOutcome.Failed, "Could not verify the vault copy.");
            }

            // The full path is stored, so a default restore does not depend on the working
            // directory.
            var item = new QuarantineItem(id, Path.GetFullPath(path), Path.GetFileName(path), sha, detection,
                original.Length, DateTimeOffset.UtcNow, unixMode, Convert.ToBase64String(key));
            // Metadata is written only after the data copy has been verified. A crash between
            // these steps leaves data with no metadata, which List never shows.
            AppPaths.WriteAtomic(MetaPath(id), JsonSerializer.SerializeToUtf8Bytes(item, Json));

            // The original is removed only after both vault files exist.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Original could not be removed (locked/protected) – keep it, discard the vault copy.
                File.Delete(DataPath(id));
                File.Delete(MetaPath(id));
                return new QuarantineActionResult(QuarantineOutcome.Failed, $"Could not remove the original file: {ex.Message}");
            }
            return new QuarantineActionResult(QuarantineOutcome.Quarantined, "Moved to quarantine.", item);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup errors are ignored so the caller gets the first exception's message.
            try { if (File.Exists(DataPath(id))) File.Delete(DataPath(id)); if (File.Exists(MetaPath(id))) File.Delete(MetaPath(id)); } catch (IOException) { }
            return new QuarantineActionResult(QuarantineOutcome.Failed, ex.Message);
        }
    }

    public QuarantineActionResult Restore(string id, string? targetPath = null)
    {
        var item = List().FirstOrDefault(i => i.Id == id);
        if (item is null) return new QuarantineActionResult(QuarantineOutcome.Failed, "Item not found in quarantine.");
        var key = Convert.FromBase64String(item.KeyBase64);
        // Unmasking is the same XOR. The hash check ignores case because ToHexString returns
        // uppercase and the stored hash is lowercase.
        var bytes = Unmask(File.ReadAllBytes(DataPath(id)), key);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), item.Sha256, StringComparison.OrdinalIgnoreCase))
            return new QuarantineActionResult(QuarantineOutcome.Failed, "Vault copy is damaged; it was not restored.", item);

        var target = targetPath ?? item.OriginalPath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing file at the target is never overwritten, and FileMode.CreateNew throws if
        // one appears before the open.
        target = UniqueTarget(target);
        using (var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            dst.Write(bytes);
        if (item.UnixMode is { } mode && !OperatingSystem.IsWindows())
            try { File.SetUnixFileMode(target, (UnixFileMode)mode); } catch (IOException) { }

        // The vault files are removed only after the restored file has been written.
        File.Delete(DataPath(id));
        File.Delete(MetaPath(id));
        return new QuarantineActionResult(QuarantineOutcome.Restored, "Restored.", item, target);
    }

    /// <summary>
    /// This permanent removal happens only when a caller asks for it with an id that List reports.
    /// </summary>
    public QuarantineActionResult Delete(string id)
    {
        var item = List().FirstOrDefault(i => i.Id == id);
        if (item is null) return new QuarantineActionResult(QuarantineOutcome.Failed, "Item not found in quarantine.");
        File.Delete(DataPath(id));
        File.Delete(MetaPath(id));
        return new QuarantineActionResult(QuarantineOutcome.Deleted, "Deleted permanently.", item);
    }

    /// <summary>
    /// If "report.pdf" exists, it tries "report (restored).pdf", then "report (restored 2).pdf",
    /// and so on, until a name is free.
    /// </summary>
    private static string UniqueTarget(string target)
    {
        if (!File.Exists(target)) return target;
        var dir = Path.GetDirectoryName(target)!;
        var stem = Path.GetFileNameWithoutExtension(target);
        var ext = Path.GetExtension(target);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} (restored{(i > 1 ? " " + i : "")}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private static byte[] Mask(byte[] data, byte[] key)
    {
        var outb = new byte[data.Length];
        // The key repeats every key.Length bytes; with 32 bytes, data byte 33 uses key[1]. XOR
        // with the same key undoes itself, which is why Unmask simply calls Mask.
        for (var i = 0; i < data.Length; i++) outb[i] = (byte)(data[i] ^ key[i % key.Length]);
        return outb;
    }

    private static byte[] Unmask(byte[] data, byte[] key) => Mask(data, key);
}
