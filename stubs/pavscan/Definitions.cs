// Stand-in for the vendor's pavscan scan engine, written for this project.
// Loads the definitions (see DEFS-FORMAT.md) and matches file contents against them.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

sealed class Defs
{
    // Split in two so neither this source nor the built dll holds the test string in one piece.
    public static readonly byte[] Eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    public string Dir = "";
    public long? Sequence;
    public string? Version;
    public string? Date;
    public readonly Dictionary<string, string> Hashes = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<(byte[] Bytes, string Name)> Patterns = [(Eicar, "EICAR-Test-File")];
    public readonly List<string> Problems = [];

    public static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    /// <summary>Where `update` installs when neither --target nor PAVSCAN_DEFS is given.</summary>
    public static string OwnDir => Path.Combine(
        Env("XDG_DATA_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
        "pavscan", "definitions");

    /// <summary>PAVSCAN_DEFS, else the updated set in OwnDir, else the base set shipped next to the dll.</summary>
    public static string CurrentDir() => Env("PAVSCAN_DEFS")
        ?? (File.Exists(Path.Combine(OwnDir, "manifest.json")) ? OwnDir : Path.Combine(AppContext.BaseDirectory, "defs"));

    static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>The manifest's sequence in a folder, or null without a readable manifest.</summary>
    public static long? ReadSequence(string dir)
    {
        var path = Path.Combine(dir, "manifest.json");
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        return doc.RootElement.TryGetProperty("sequence", out var s) && s.TryGetInt64(out var n) ? n : null;
    }

    public static Defs Load()
    {
        var d = new Defs { Dir = CurrentDir() };
        try
        {
            d.Sequence = ReadSequence(d.Dir);
            if (d.Sequence is not null)
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(d.Dir, "manifest.json")));
                d.Version = Str(doc.RootElement, "baseVersion");
                d.Date = Str(doc.RootElement, "createdUtc") ?? Str(doc.RootElement, "created");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            d.Problems.Add("manifest.json: " + e.Message);
        }
        if (!Directory.Exists(d.Dir)) return d;
        foreach (var file in Directory.GetFiles(d.Dir, "*.pav").Order(StringComparer.Ordinal))
        {
            try
            {
                var (header, payload) = ReadPav(File.ReadAllBytes(file));
                d.Version ??= Str(header, "version");
                d.Date ??= Str(header, "createdUtc");
                if (Str(header, "format") == "cyletix-pav") d.AddRecords(Encoding.UTF8.GetString(payload));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                d.Problems.Add(Path.GetFileName(file) + ": " + e.Message);
            }
        }
        return d;
    }

    /// <summary>A .pav file: "PAV1", header length (uint32, little-endian), header JSON, payload.
    /// Throws unless the payload's SHA-256 matches the header's sha256.</summary>
    public static (JsonElement Header, byte[] Payload) ReadPav(byte[] file)
    {
        if (file.Length < 8 || !file.AsSpan(0, 4).SequenceEqual("PAV1"u8)) throw new InvalidDataException("not a PAV1 file");
        var len = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        if (len == 0 || len > file.Length - 8) throw new InvalidDataException("bad PAV header length");
        var header = JsonDocument.Parse(file.AsMemory(8, (int)len)).RootElement.Clone();
        var payload = file[(8 + (int)len)..];
        if (header.ValueKind != JsonValueKind.Object
            || !string.Equals(Str(header, "sha256"), Convert.ToHexString(SHA256.HashData(payload)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PAV payload hash mismatch");
        return (header, payload);
    }

    /// <summary>Payload lines "sha256:HEX NAME" and "hex:HEX NAME"; anything else is ignored.</summary>
    void AddRecords(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var space = line.IndexOfAny([' ', '\t']);
            if (space < 0) continue;
            var (key, name) = (line[..space], line[space..].Trim());
            try
            {
                if (key.StartsWith("sha256:", StringComparison.Ordinal) && Convert.FromHexString(key[7..]).Length == 32)
                    Hashes[key[7..]] = name;
                else if (key.StartsWith("hex:", StringComparison.Ordinal) && key.Length > 4)
                    Patterns.Add((Convert.FromHexString(key[4..]), name));
            }
            catch (FormatException) { }
        }
    }

    /// <summary>Reads the stream once: its SHA-256, and the detection (a listed digest first, then
    /// the first listed byte pattern found anywhere in it), or null when nothing matched.</summary>
    public (string Sha256, string? Detection) Scan(Stream s)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each chunk is searched with the last bytes of the one before, so patterns across a
        // chunk boundary are found.
        int keep = Patterns.Max(p => p.Bytes.Length) - 1, chunk = 1 << 20, have = 0, n;
        var buf = new byte[chunk + keep];
        string? hit = null;
        while ((n = s.Read(buf, have, chunk)) > 0)
        {
            sha.AppendData(buf, have, n);
            have += n;
            hit ??= Patterns.FirstOrDefault(p => buf.AsSpan(0, have).IndexOf(p.Bytes) >= 0).Name;
            var k = Math.Min(keep, have);
            Buffer.BlockCopy(buf, have - k, buf, 0, k);
            have = k;
        }
        var hash = Convert.ToHexStringLower(sha.GetHashAndReset());
        return (hash, Hashes.GetValueOrDefault(hash) ?? hit);
    }

    public const int TypeFile = 0x8000, TypeDir = 0x4000, TypeLink = 0xA000;

    [DllImport("libc", SetLastError = true)]
    static extern int statx(int dirfd, string path, int flags, uint mask, byte[] buf);

    /// <summary>The file type bits (S_IFMT) of a path, or -1 when it cannot be read; symbolic
    /// links are followed only when asked. statx keeps one layout on every architecture.</summary>
    public static int FileType(string path, bool follow)
    {
        var buf = new byte[256];
        // AT_FDCWD = -100, AT_SYMLINK_NOFOLLOW = 0x100, STATX_TYPE = 1; stx_mode is at offset 28.
        return statx(-100, path, follow ? 0 : 0x100, 1, buf) == 0 ? BitConverter.ToUInt16(buf, 28) & 0xF000 : -1;
    }
}
