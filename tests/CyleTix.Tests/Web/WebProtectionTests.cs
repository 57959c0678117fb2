/*
 * Web protection rules. HostsFileBlocker adds block lines to a hosts file and removes them again,
 * leaving the original text intact. WebRules combines a block list, an allow list and categories,
 * normalizes hosts, and scores scam signs in addresses. Each test instance gets its own temporary
 * directory, deleted in Dispose, and the hosts path is either passed in or read from
 * CYLETIX_HOSTS_FILE.
 */
using CyleTix.Engine.Abstractions.Protection;
using Xunit;

namespace CyleTix.Tests.Web;

[Collection("env")]
public sealed class WebProtectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cyletix-web-").FullName;

    [Fact]
    public async Task BlockIsWrittenToAndRemovedFromTheHostsFile()
    {
        var hosts = Path.Combine(_dir, "hosts");
        const string original = "127.0.0.1 localhost\n::1 localhost\n";
        File.WriteAllText(hosts, original);
        var blocker = new HostsFileBlocker(hosts);
        var rules = new WebRules(["bad.example"], ["www.bet365.com"], ["gambling"]);

        var (ok, message) = await blocker.ApplyWithPkexecAsync(rules.EffectiveDomains());

        Assert.True(ok, message);
        var active = blocker.ActiveDomains();
        Assert.Contains("bad.example", active);
        // Blocking bad.example also blocks its www form, and a malware test domain is present
        // though only gambling was chosen.
        Assert.Contains("www.bad.example", active);
        Assert.Contains("dream11.com", active);
        Assert.Contains("malware.testing.google.test", active);
        Assert.DoesNotContain("www.bet365.com", active);
        // The original lines stay at the start of the file, and the active set equals exactly the
        // effective domains.
        Assert.StartsWith(original, File.ReadAllText(hosts));
        Assert.True(new HashSet<string>(rules.EffectiveDomains()).SetEquals(active));

        (ok, message) = await blocker.ApplyWithPkexecAsync([]);

        Assert.True(ok, message);
        Assert.Empty(blocker.ActiveDomains());
        // Applying an empty list removes every block line and restores the file byte for byte.
        Assert.Equal(original, File.ReadAllText(hosts));
    }

    [Fact]
    public void HostsPathFollowsTheEnvironment()
    {
        Assert.Equal("/x/hosts", new HostsFileBlocker("/x/hosts").HostsPath);
        var old = Environment.GetEnvironmentVariable("CYLETIX_HOSTS_FILE");
        Environment.SetEnvironmentVariable("CYLETIX_HOSTS_FILE", Path.Combine(_dir, "h"));
        try { Assert.Equal(Path.Combine(_dir, "h"), new HostsFileBlocker().HostsPath); }
        finally { Environment.SetEnvironmentVariable("CYLETIX_HOSTS_FILE", old); }
    }

    [Fact]
    public void PhishingAddressIsLikelyScam()
    {
        // The look-alike brand spelling and the .xyz ending raise the score to 3 or more, labelled
        // "Likely scam", but the address is not blocked.
        var v = new WebRules().Check("http://paypa1-secure.xyz/verify-your-account");
        Assert.False(v.Blocked);
        Assert.True(v.ScamScore >= 3);
        Assert.Equal("Likely scam", ScamHeuristics.Label(v.ScamScore));
        Assert.Contains("Brand look-alike spelling", v.ScamReasons);
        Assert.Contains("Unusual domain ending", v.ScamReasons);
    }

    [Fact]
    public void PlainAddressIsClean()
    {
        var v = new WebRules().Check("https://www.wikipedia.org/");
        Assert.False(v.Blocked);
        Assert.Equal(0, v.ScamScore);
        Assert.Equal("Looks safe", ScamHeuristics.Label(0));
        Assert.Equal("Not blocked.", v.Reason);
    }

    [Fact]
    public void MergeAndStripKeepTheRestOfTheFile()
    {
        const string text = "127.0.0.1 localhost\n# mine\n";
        var once = HostsFileBlocker.Merge(text, ["a.example"]);
        Assert.Equal(once, HostsFileBlocker.Merge(once, ["a.example"]));
        Assert.Contains("0.0.0.0 a.example\n:: a.example\n", once);
        Assert.Equal(text, HostsFileBlocker.Merge(once, []));
        // Strip is compared after trimming trailing newlines, so only the number of final newlines
        // may differ.
        Assert.Equal(text.TrimEnd('\n'), HostsFileBlocker.Strip(once).TrimEnd('\n'));
    }

    [Fact]
    public void RulesBlockListsCategoriesAndAllowList()
    {
        var rules = new WebRules(["bad.example"], ["ok.bad.example"], ["social"]);
        // Any subdomain of a blocked domain is blocked, while an allow-list entry overrides the
        // block for that host.
        Assert.True(rules.Check("https://sub.bad.example/x").Blocked);
        Assert.False(rules.Check("ok.bad.example").Blocked);
        Assert.Equal("social", rules.Check("m.facebook.com").Category);
        Assert.Equal("malware", rules.Check("phishing.cyletix-test.invalid").Category);
        Assert.False(rules.Check("youtube.com").Blocked);
        Assert.Equal("Not a valid web address.", rules.Check("not a host").Reason);
        // NormalizeHost gives null for localhost; it drops the scheme, case, surrounding spaces,
        // trailing dot and path.
        Assert.Null(WebRules.NormalizeHost("localhost"));
        Assert.Equal("example.com", WebRules.NormalizeHost(" HTTPS://Example.COM./path "));
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so a leftover file cannot fail the test run.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
