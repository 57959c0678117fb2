/*
 * Keeps a log of protection events as one JSON object per line. Add appends each event under a
 * lock and, once the file passes about 3 MB, trims it to the newest MaxLines lines. Read returns
 * events newest first and skips lines that fail to parse. Both methods share one lock, so a trim
 * and a read on the same instance never overlap. Any IOException is swallowed, so a failed write
 * is simply lost.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>Append-only JSONL protection history, bounded to the newest 5000 entries.</summary>
public sealed class ProtectionHistory
{
    public const int MaxLines = 5000;
    /// <summary>
    /// Enums are written as names, and Read uses the same options so it can parse them back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// With no path given, the log goes to history.jsonl in the application logs directory.
    /// </summary>
    public ProtectionHistory(string? path = null) => _path = path ?? Path.Combine(AppPaths.LogsDir, "history.jsonl");

    public string FilePath => _path;

    public void Add(ProtectionEvent e)
    {
        lock (_gate)
        {
            try
            {
                // FileShare.ReadWrite lets other handles keep reading or writing the file while
                // this append runs.
                using (var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(fs))
                    writer.WriteLine(JsonSerializer.Serialize(e, Json));
                AppPaths.Restrict(_path);

                // The size check only starts a trim; Trim itself rewrites nothing unless the line
                // count also exceeds MaxLines.
                if (new FileInfo(_path).Length > 3_000_000) Trim();
            }
            catch (IOException) { /* history is best-effort */ }
        }
    }

    private void Trim()
    {
        var lines = File.ReadAllLines(_path);
        if (lines.Length <= MaxLines) return;
        // With 6200 lines, lines[^5000..] keeps indices 1200 to 6199, which are the newest 5000.
        // They are written back through an atomic replace.
        AppPaths.WriteAtomic(_path, System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines[^MaxLines..]) + "\n"));
    }

    /// <summary>Newest-first page of events.</summary>
    public IReadOnlyList<ProtectionEvent> Read(int max = 1000)
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return Array.Empty<ProtectionEvent>();
            string[] lines;
            try
            {
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                lines = sr.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException) { return Array.Empty<ProtectionEvent>(); }

            var results = new List<ProtectionEvent>();
            // Walks from the last line, which is the newest, and stops once max results are
            // collected; a max of zero or less returns an empty list.
            for (var i = lines.Length - 1; i >= 0 && results.Count < max; i--)
            {
                try
                {
                    var ev = JsonSerializer.Deserialize<ProtectionEvent>(lines[i], Json);
                    if (ev is not null) results.Add(ev);
                }
                catch (JsonException) { /* skip bad line */ }
            }
            return results;
        }
    }
}
