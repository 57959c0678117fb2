/*
 * Reads the agent's edition and policy files into typed views, falling back to Home or an empty
 * policy when no text is read or the JSON is invalid. EditionReader and ManagedPolicy each take a
 * path from the argument, then an environment variable, then a fixed default, and read it through
 * LinuxCommand.ReadText with a size cap. Both parse with comments and trailing commas allowed.
 * Edition fields go through JsonRead, which matches property names case-insensitively and tries
 * alternative spellings in order. The policy is instead flattened into a dictionary keyed by
 * normalized dotted paths and by leaf names.
 */
using System.Globalization;
using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Parses the edition descriptor written by whoever installed the agent (the
/// script, or an enterprise Chef/Ansible/Puppet/RPM/DEB module). A file that
/// does not exist, or is not valid JSON, means Home — Enterprise is only ever
/// switched on explicitly, never by accident.
/// </summary>
public sealed record EditionInfo(
    string Edition,
    bool Enrolled,
    string? Console,
    string? DeviceId,
    string? PolicyName,
    DateTimeOffset? LastHeartbeatUtc)
{
    /// <summary>
    /// Default for missing or unparseable input: not enrolled and with no console, so IsManaged is
    /// false.
    /// </summary>
    public static readonly EditionInfo Home = new("home", false, null, null, null, null);

    /// <summary>
    /// Parse already lowercases, but the case-insensitive comparison also covers records
    /// constructed directly.
    /// </summary>
    public bool IsEnterprise => string.Equals(Edition, "enterprise", StringComparison.OrdinalIgnoreCase);

    /// <summary>Enterprise and actually enrolled in a console.</summary>
    public bool IsManaged => IsEnterprise && Enrolled;

    /// <summary>Human name for device health and the UI.</summary>
    public string DisplayName => IsEnterprise ? "Enterprise" : "Home";

    public string? ConsoleHost
        => string.IsNullOrWhiteSpace(Console)
            ? null
            : Uri.TryCreate(Console, UriKind.Absolute, out var u) && u.Host.Length > 0
                ? u.Host
                : Console.Trim();
}

public static class EditionReader
{
    /// <summary>
    /// Besides the argument and CYLETIX_EDITION_FILE, this is the fallback path that Read uses.
    /// </summary>
    public const string EditionPath = "/etc/cyletix/edition.json";
    /// <summary>
    /// ManagedPolicy.Read uses its own literal with this same value rather than this constant.
    /// </summary>
    public const string PolicyPath  = "/var/lib/cyletix/policy.json";

    public static EditionInfo Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            var root = doc.RootElement;
            // A valid JSON array or scalar is treated as Home, the same as invalid JSON.
            if (root.ValueKind != JsonValueKind.Object) return EditionInfo.Home;

            // Str also turns numbers and booleans into text, so an edition of true reads as
            // "true". A whitespace-only value trims to empty and is mapped to "home" below.
            var edition = (JsonRead.Str(root, "edition") ?? "home").Trim().ToLowerInvariant();
            return new EditionInfo(
                Edition:          edition.Length == 0 ? "home" : edition,
                Enrolled:         JsonRead.Bool(root, "enrolled") == true,
                Console:          JsonRead.Str(root, "console"),
                DeviceId:         JsonRead.Str(root, "deviceId", "device_id"),
                PolicyName:       JsonRead.Str(root, "policyName", "policy_name", "policy"),
                LastHeartbeatUtc: JsonRead.Time(root, "lastHeartbeatUtc", "last_heartbeat_utc", "lastHeartbeat"));
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so any other exception propagates to the caller.
            return EditionInfo.Home;
        }
    }

    public static EditionInfo Read(string? path = null)
    {
        // The argument takes precedence over CYLETIX_EDITION_FILE, which takes precedence over
        // EditionPath.
        var text = LinuxCommand.ReadText(path
            ?? Environment.GetEnvironmentVariable("CYLETIX_EDITION_FILE")
            ?? EditionPath, 65536);
        return text is null ? EditionInfo.Home : Parse(text);
    }
}

/// <summary>
/// A flat view of the policy file the whole agent consults. The file may be
/// nested (<c>{"config":{"days":{"x":true}}}</c>) or flat (<c>{"daySchedule":true}</c>)
/// — keys are matched without regard to case, separators or nesting, so a
/// <c>policy_name</c> and a <c>policyName</c> read the same.
/// </summary>
public sealed class ManagedPolicy
{
    public static readonly ManagedPolicy Empty = new(new Dictionary<string, string>());

    private readonly Dictionary<string, string> _values;
    private ManagedPolicy(Dictionary<string, string> v) => _values = v;

    public IReadOnlyDictionary<string, string> Values => _values;
    public bool IsEmpty => _values.Count == 0;

    /// <summary>
    /// Both "Policy_Name" and "policy-name" become "policyname". Dots are dropped too, so
    /// "config.days.x" becomes "configdaysx".
    /// </summary>
    public static string Normalize(string key)
        => new(key.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public static ManagedPolicy Parse(string json)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Recurses into objects and builds a dotted path; arrays and scalars are leaves, and an
        // array is stored as its raw JSON text.
        void Walk(JsonElement e, string path)
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in e.EnumerateObject()) Walk(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name);
                return;
            }
            // A root that is not an object has no path, so it is ignored and the policy stays
            // empty.
            if (path.Length == 0) return;

            var value = e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText();
            // Later keys that normalize to the same full path overwrite earlier ones.
            d[Normalize(path)] = value;
            var leaf = path[(path.LastIndexOf('.') + 1)..];
            // A leaf key is added only if absent, so the first leaf wins. For
            // {"a":{"x":1},"b":{"x":2}} the result is ax=1, x=1 and bx=2.
            d.TryAdd(Normalize(leaf), value);
        }

        try
        {
            // The document is parsed completely before Walk runs, so malformed input leaves the
            // dictionary empty.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            Walk(doc.RootElement, "");
        }
        catch (JsonException) { /* keep what we have */ }

        return new ManagedPolicy(d);
    }

    public static ManagedPolicy Read(string? path = null)
    {
        // Same path precedence as EditionReader.Read, with CYLETIX_POLICY_FILE and a larger size
        // cap.
        var text = LinuxCommand.ReadText(path
            ?? Environment.GetEnvironmentVariable("CYLETIX_POLICY_FILE")
            ?? "/var/lib/cyletix/policy.json", 1048576);
        return text is null ? Empty : Parse(text);
    }

    /// <summary>True when the policy names any of these controls.</summary>
    public bool Controls(params string[] names)
        => names.Select(Normalize).Any(n => _values.ContainsKey(n) || _values.Keys.Any(k => k.EndsWith(n, StringComparison.Ordinal) && k.Length > n.Length));
}

internal static class JsonRead
{
    /// <summary>
    /// Names are tried in the order given, so the first listed alias that is present wins
    /// regardless of where it sits in the object.
    /// </summary>
    public static JsonElement? Prop(JsonElement o, params string[] names)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        foreach (var n in names)
            foreach (var p in o.EnumerateObject())
                if (string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    public static string? Str(JsonElement o, params string[] names)
    {
        var v = Prop(o, names);
        // Numbers and booleans come back as text; objects, arrays and JSON null give null.
        return v?.ValueKind switch
        {
            JsonValueKind.String => v.Value.GetString(),
            JsonValueKind.Number => v.Value.GetRawText(),
            JsonValueKind.True   => "true",
            JsonValueKind.False  => "false",
            _ => null
        };
    }

    public static bool? Bool(JsonElement o, params string[] names)
    {
        var v = Prop(o, names);
        if (v is null) return null;
        // Strings are trimmed and lowercased before matching. A fractional number such as 1.5
        // fails TryGetInt64 and gives null.
        return v.Value.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.String =>
                v.Value.GetString()?.Trim().ToLowerInvariant() is "true" or "yes" or "1" or "on" ? true
              : v.Value.GetString()?.Trim().ToLowerInvariant() is "false" or "no" or "0" or "off" ? false
              : null,
            JsonValueKind.Number => v.Value.TryGetInt64(out var n) ? n != 0 : null,
            _ => null
        };
    }

    /// <summary>
    /// Accepts integer numbers or integer strings in the invariant culture: "12" gives 12, while
    /// 1.5 or "1.5" gives null.
    /// </summary>
    public static long? Long(JsonElement o, params string[] names)
    {
        var v = Prop(o, names);
        if (v is null) return null;
        if (v.Value.ValueKind == JsonValueKind.Number && v.Value.TryGetInt64(out var n)) return n;
        if (v.Value.ValueKind == JsonValueKind.String && long.TryParse(v.Value.GetString(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)) return m;
        return null;
    }

    /// <summary>
    /// Goes through Str, so a numeric value is tried as text too. Timestamps without an offset are
    /// taken as UTC.
    /// </summary>
    public static DateTimeOffset? Time(JsonElement o, params string[] names)
    {
        var s = Str(o, names);
        return s is not null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    }
}
