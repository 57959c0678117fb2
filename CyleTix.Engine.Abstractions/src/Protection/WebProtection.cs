/*
 * Decides whether a web address is blocked by combining a user's allow list, block list and
 * enabled content categories, and attaches a regex-based scam score. WebRules reduces every input
 * to a lower-case host, and Check walks that host and its parent domains. An allow-list match
 * beats every block rule; after that comes the custom block list, then the bundled seed domains
 * and pack domains of each enabled category. EffectiveDomains flattens the same rules into one
 * sorted list, and ExportJson writes them as JSON. ScamHeuristics only scores and labels text, and
 * its score never blocks an address by itself.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>Categories a user can switch on.</summary>
public static class WebCategories
{
    /// <summary>Display title for each category.</summary>
    public static readonly IReadOnlyDictionary<string, string> Titles = new Dictionary<string, string>
    {
        ["malware"]   = "Malware & phishing (always on with Web protection)",
        ["adult"]     = "Adult content",
        ["gambling"]  = "Gambling & betting",
        ["social"]    = "Social media",
        ["gaming"]    = "Online games",
        ["streaming"] = "Video streaming",
    };

    // Bundled sample domains. The `malware` entries are test hosts, never real threats —
    // they only prove the blocker works.
    public static readonly IReadOnlyDictionary<string, string[]> Seed = new Dictionary<string, string[]>
    {
        ["malware"]   = new[] { "malware.testing.google.test", "phishing.cyletix-test.invalid", "testsafebrowsing.appspot.com" },
        ["adult"]     = new[] { "pornhub.com", "xvideos.com", "xnxx.com", "xhamster.com", "redtube.com", "youporn.com", "onlyfans.com", "chaturbate.com", "stripchat.com", "spankbang.com" },
        ["gambling"]  = new[] { "bet365.com", "betway.com", "1xbet.com", "parimatch.com", "stake.com", "dafabet.com", "pokerstars.com", "dream11.com", "my11circle.com", "rummycircle.com", "fun88.com", "10cric.com" },
        ["social"]    = new[] { "facebook.com", "instagram.com", "tiktok.com", "snapchat.com", "x.com", "twitter.com", "reddit.com", "sharechat.com", "moj.com" },
        ["gaming"]    = new[] { "roblox.com", "epicgames.com", "steampowered.com", "miniclip.com", "poki.com", "crazygames.com", "battle.net" },
        ["streaming"] = new[] { "youtube.com", "netflix.com", "primevideo.com", "hotstar.com", "jiocinema.com", "twitch.tv", "sonyliv.com", "zee5.com" },
    };
}

/// <summary>What web protection decided about an address.</summary>
public sealed record UrlVerdict(bool Blocked, string? Reason, string? Category, int ScamScore, IReadOnlyList<string> ScamReasons);

/// <summary>The user's web-protection settings.</summary>
public sealed class WebRules
{
    public HashSet<string> Blocked { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Allowed { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Categories { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a category name to extra domains; Check and EffectiveDomains read it only for
    /// categories present in Categories.
    /// </summary>
    public Dictionary<string, HashSet<string>> PackDomains { get; } = new(StringComparer.OrdinalIgnoreCase);

    public WebRules(IEnumerable<string>? blocked = null, IEnumerable<string>? allowed = null,
                    IEnumerable<string>? categories = null)
    {
        // Entries that NormalizeHost rejects are dropped silently, while category names are stored
        // exactly as given, and "malware" is added whatever the caller passes.
        foreach (var d in blocked ?? Array.Empty<string>()) { var n = NormalizeHost(d); if (n != null) Blocked.Add(n); }
        foreach (var d in allowed ?? Array.Empty<string>()) { var n = NormalizeHost(d); if (n != null) Allowed.Add(n); }
        foreach (var c in categories ?? Array.Empty<string>()) Categories.Add(c);
        Categories.Add("malware"); // always on
    }

    /// <summary>Canonical lower-case host for a URL or bare domain, or null.</summary>
    public static string? NormalizeHost(string? input)
    {
        var t = (input ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return null;
        if (!t.Contains("://")) t = "http://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        // IdnHost yields the punycode form of internationalised names, so the ASCII-only pattern
        // can accept them; the trailing dot is removed so "example.com." equals "example.com". The
        // pattern needs at least one dot, so "localhost" gives null.
        var host = u.IdnHost.TrimEnd('.');
        // Crude label check: at least two dot-separated labels.
        return Regex.IsMatch(host, @"^[a-z0-9]([a-z0-9-]{0,62}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,62}[a-z0-9])?)+$") ? host : null;
    }

    /// <summary>
    /// Yields the host and then each parent, stopping before the last label: "a.b.example.com"
    /// gives "a.b.example.com", "b.example.com", "example.com", but never "com".
    /// </summary>
    static IEnumerable<string> SelfAndParents(string host)
    {
        var parts = host.Split('.');
        for (var i = 0; i < parts.Length - 1; i++) yield return string.Join('.', parts[i..]);
    }

    public UrlVerdict Check(string urlOrHost)
    {
        var host = NormalizeHost(urlOrHost);
        // Scored on the raw input rather than the host, so path and query words count too; the
        // score is returned on every verdict, even for an invalid address.
        var (score, sReasons) = ScamHeuristics.Score(urlOrHost);
        if (host == null) return new UrlVerdict(false, "Not a valid web address.", null, score, sReasons);
        // Checked before any block rule, so allowing "example.com" also unblocks "ads.example.com"
        // even when that is on the block list.
        if (SelfAndParents(host).Any(Allowed.Contains))
            return new UrlVerdict(false, "On your allow list.", null, score, sReasons);
        // Suffixes are tried most specific first, and at each level the custom list wins over
        // categories, so the reason names the first level that matched.
        foreach (var suffix in SelfAndParents(host))
        {
            if (Blocked.Contains(suffix)) return new UrlVerdict(true, "On your block list (" + suffix + ").", "custom", score, sReasons);
            foreach (var cat in Categories)
            {
                var seeded = WebCategories.Seed.TryGetValue(cat, out var seed) && seed.Contains(suffix, StringComparer.OrdinalIgnoreCase);
                var pack = PackDomains.TryGetValue(cat, out var pk) && pk.Contains(suffix);
                if (seeded || pack) return new UrlVerdict(true, "Blocked category: " + (WebCategories.Titles.GetValueOrDefault(cat) ?? cat) + ".", cat, score, sReasons);
            }
        }
        // Never blocks; two matching rules give "Suspicious signs found.", three or more give
        // "Likely scam", the same thresholds as ScamHeuristics.Label.
        return new UrlVerdict(false, score >= 3 ? "Likely scam — be careful." : score > 0 ? "Suspicious signs found." : "Not blocked.", null, score, sReasons);
    }

    /// <summary>Every domain that would be blocked.</summary>
    public IReadOnlyList<string> EffectiveDomains()
    {
        // The case-insensitive sorted set removes duplicates across the block list, seeds and
        // packs, and keeps the output in alphabetical order.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Blocked) set.Add(d);
        foreach (var c in Categories)
        {
            if (WebCategories.Seed.TryGetValue(c, out var seed)) foreach (var d in seed) set.Add(d);
            if (PackDomains.TryGetValue(c, out var pk)) foreach (var d in pk) set.Add(d);
        }
        // Mirror each apex entry as www. too.
        foreach (var d in set.ToList())
            if (!d.StartsWith("www.", StringComparison.Ordinal) && d.Count(ch => ch == '.') == 1) set.Add("www." + d);
        // After the mirroring, so an allowed www. address is not added back.
        set.RemoveWhere(d => SelfAndParents(d).Any(Allowed.Contains));
        return set.ToList();
    }

    /// <summary>
    /// Each enabled category, always including "malware", maps to its seed and pack domains merged,
    /// de-duplicated and sorted; the custom block list is written separately.
    /// </summary>
    public string ExportJson() => JsonSerializer.Serialize(new
    {
        version = 1,
        blocked = Blocked.OrderBy(d => d).ToArray(),
        allowed = Allowed.OrderBy(d => d).ToArray(),
        categories = Categories.ToDictionary(c => c, c => ((WebCategories.Seed.GetValueOrDefault(c) ?? Array.Empty<string>()).Concat(PackDomains.GetValueOrDefault(c) ?? new HashSet<string>())).Distinct().OrderBy(x => x).ToArray())
    }, new JsonSerializerOptions { WriteIndented = true });
}

/// <summary>Phishing / scam lookalike signals.</summary>
public static class ScamHeuristics
{
    static readonly (string Name, Regex Pattern)[] Rules =
    {
        ("Link uses a raw IP address", new Regex(@"https?://\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}", RegexOptions.IgnoreCase)),
        ("Brand look-alike spelling", new Regex(@"paypa1|g00gle|micros0ft|amaz0n|faceb00k|app1e|netf1ix|1nstagram|0ffice365", RegexOptions.IgnoreCase)),
        ("Urgency pressure", new Regex(@"urgent|verify|suspend|act now|immediately|within 24 hours|account locked|your account has been|final notice", RegexOptions.IgnoreCase)),
        ("Money / prize bait", new Regex(@"\b(won|prize|lottery|gift card|claim|reward|cash|winner|refund)\b", RegexOptions.IgnoreCase)),
        ("Asks for passwords, OTP or card details", new Regex(@"password|log in|login|confirm your identity|verify your account|\bssn\b|\botp\b|\bcvv\b|bank details|card number", RegexOptions.IgnoreCase)),
        ("Unusual domain ending", new Regex(@"\.(help|xyz|top|zip|review|country|click|support|rest)(/|\b|$)", RegexOptions.IgnoreCase)),
        ("Link shortener hides the real address", new Regex(@"bit\.ly|tinyurl\.com|t\.co/|goo\.gl|is\.gd|cutt\.ly|rebrand\.ly", RegexOptions.IgnoreCase)),
    };

    /// <summary>
    /// Each rule counts once however often it matches, so the score is the number of distinct rules
    /// hit, from 0 to 7.
    /// </summary>
    public static (int Score, IReadOnlyList<string> Reasons) Score(string? text)
    {
        // Null text is scored as empty, giving 0 and no reasons; reasons keep the order of Rules.
        var reasons = Rules.Where(r => r.Pattern.IsMatch(text ?? "")).Select(r => r.Name).ToList();
        return (reasons.Count, reasons);
    }

    /// <summary>
    /// 0 gives "Looks safe", 1 or 2 gives "Suspicious", and 3 or more gives "Likely scam".
    /// </summary>
    public static string Label(int score) => score == 0 ? "Looks safe" : score <= 2 ? "Suspicious" : "Likely scam";
}
