using System.Text;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>Parsed <c>/etc/os-release</c> (www.freedesktop.org, os-release spec). Single-quoted values are literal, double-quoted ones have escapes, and on an unquoted value everything after " #" is a comment.</summary>
public sealed record OsReleaseInfo(string Name, string PrettyName, string Id, string IdLike, string VersionId, string VersionCodename)
{
    /// <summary>The human line: PRETTY_NAME, or NAME + VERSION_ID.</summary>
    public string Display => PrettyName.Length > 0 ? PrettyName : (Name + " " + VersionId).Trim();

    /// <summary>Whether this release belongs to the distribution family named by <c>ID_LIKE</c> (or is it). Matching the family is what tells a Debian/Fedora/SUSE/Arch system apart from "some Linux".</summary>
    public bool IsLike(string id) => (Id == id) || IdLike.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(id);
}

public static class OsRelease
{
    public static IReadOnlyDictionary<string, string> ParseKeyValues(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // The "export " prefix is dropped, so shell-style lines parse too.
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var eq = line.IndexOf('=');
            // Lines with no '=', or with nothing before it, are skipped.
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            // Keys with characters other than letters, digits or '_' are ignored, for example
            // "A-B=x".
            if (key.Any(c => !char.IsLetterOrDigit(c) && c != '_')) continue;
            // A later duplicate key overwrites an earlier one.
            d[key] = Unquote(line[(eq + 1)..].Trim());
        }
        return d;
    }

    private static string Unquote(string v)
    {
        // Only matching quotes at both ends count as quoting. A value like "abc without its
        // closing quote falls through to the unquoted path.
        if (v.Length >= 2 && (v[0] == '"' || v[0] == '\'') && v[^1] == v[0])
        {
            var quote = v[0];
            v = v[1..^1];
            if (quote == '\'') return v;                          // literal: no escapes
            var sb = new StringBuilder();
            for (var i = 0; i < v.Length; i++)
                if (v[i] == '\\' && i + 1 < v.Length) sb.Append(v[++i]); else sb.Append(v[i]);
            return sb.ToString();                                 // escaped: \" \\ \$ \` stand for themselves
        }
        // Unquoted (or weirdly quoted): everything after " #" is a comment.
        var hash = v.IndexOf(" #", StringComparison.Ordinal);
        // For example, ubuntu #main gives ubuntu, while a#b stays a#b because there is no space
        // before the #.
        return (hash >= 0 ? v[..hash] : v).Trim();
    }

    public static OsReleaseInfo Parse(string text)
    {
        var d = ParseKeyValues(text);
        string G(string k) => d.TryGetValue(k, out var v) ? v : "";
        return new OsReleaseInfo(
            G("NAME") is { Length: > 0 } n ? n : "Linux",
            G("PRETTY_NAME"), G("ID"), G("ID_LIKE"), G("VERSION_ID"), G("VERSION_CODENAME"));
    }

    /// <summary>Read the file the distribution's vendor put in /etc/os-release (falling back to the /usr/lib copy the spec requires distributions to ship).</summary>
    public static OsReleaseInfo? Read(string? path = null)
    {
        // An explicit path is read alone, with no fallback.
        foreach (var p in path is null ? new[] { "/etc/os-release", "/usr/lib/os-release" } : new[] { path })
        {
            var text = LinuxCommand.ReadText(p, 64 * 1024);
            // The first readable file wins; the two files are never merged.
            if (text != null) return Parse(text);
        }
        return null;
    }

    /// <summary>The running kernel release, for a line in Details ("Linux kernel 6.1.0").</summary>
    public static string Kernel()
    {
        var k = LinuxCommand.ReadText("/proc/sys/kernel/osrelease", 256)?.Trim();
        // If procfs is unreadable or empty, the runtime's OS description is used instead.
        return k is { Length: > 0 } ? k : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }
}
