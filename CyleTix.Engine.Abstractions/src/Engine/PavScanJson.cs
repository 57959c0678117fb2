using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>Reads pavscan's JSON output, where a field may go by more than one name.</summary>
public static class PavScanJson
{
    /// <summary>The first of the names present, as a string.</summary>
    public static string? Str(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null)
                return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        return null;
    }

    /// <summary>The first of the names present, as a number (a numeric string counts).</summary>
    public static long? Long(JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            if (!e.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out l)) return l;
        }
        return null;
    }

    /// <summary>One line of <c>scan --jsonl</c> output; a blank or non-JSON line gives none.</summary>
    public static IEnumerable<FileScanResult> ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return [];
        try
        {
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            var path = r.ValueKind == JsonValueKind.Object ? Str(r, "path") : null;
            if (path is null) return [];
            var verdict = Str(r, "verdict")?.ToLowerInvariant() switch
            {
                "infected" => ScanVerdict.Infected,
                "error" => ScanVerdict.Error,
                "skipped" => ScanVerdict.Skipped,
                _ => ScanVerdict.Clean,
            };
            return [new FileScanResult(path, Str(r, "sha256")!, verdict, Str(r, "detection"),
                Str(r, "engine_version", "engineVersion")!, Long(r, "definitions_sequence", "definitionsSequence"),
                Str(r, "error"))];
        }
        catch (JsonException) { return []; }
    }
}
