/*
 * Checks two rules without the UI. The autostart entry is written under a given home with the
 * executable path quoted in Exec= and is removed when disabled. Activation refuses a malformed key
 * locally: NoServer throws on any request, so a key that reached the network would fail the test.
 */
using CyleTix.Engine.Abstractions.Licensing;
using CyleTix.Engine.Abstractions.Linux;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Settings;

public class SettingsRulesTests
{
    [Fact]
    public void Autostart_EntryIsWrittenAndRemoved()
    {
        using var home = new TempDir();
        // The path contains a space, so the Exec line must quote it for the whole path to be read
        // as one command.
        AppAutostart.Set(true, "/opt/My App/cyletix", home.Path);
        Assert.True(AppAutostart.IsEnabled(home.Path));
        Assert.Contains("Exec=\"/opt/My App/cyletix\"\n", File.ReadAllText(AppAutostart.FilePath(home.Path)));
        AppAutostart.Set(false, home: home.Path);
        Assert.False(File.Exists(AppAutostart.FilePath(home.Path)));
        Assert.False(AppAutostart.IsEnabled(home.Path));
    }

    sealed class NoServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new InvalidOperationException("no request may leave for a malformed key");
    }

    [Fact]
    public async Task Activation_MalformedKeyNeverReachesTheServer()
    {
        var client = new ActivationClient(new HttpClient(new NoServer()), "1.0", "http://licensing.test/activate.php");
        // A key of only two groups is reported Invalid and unlicensed without a request.
        var r = await client.ActivateAsync(new ActivationRequest("ABCDE-FGHJK", "me@example.com", null, "+91"));
        Assert.Equal(LicenceStatus.Invalid, r.Status);
        Assert.False(r.IsLicensed);
    }
}
