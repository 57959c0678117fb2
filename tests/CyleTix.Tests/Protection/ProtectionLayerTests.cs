/*
 * Tests two protection layers on their own. CloudAssistedEngine adds a ThreatCloud lookup on top
 * of a local engine only while its switch returns true. RansomwareGuard raises events based on
 * file names and renames in its folders. Each test instance gets its own temp folder, which
 * Dispose removes.
 */
using System.Net;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Protection;
using Xunit;

namespace CyleTix.Tests.Protection;

public sealed class ProtectionLayerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cyletix-layers-").FullName;

    /// <summary>
    /// Stands in for the cloud service: it counts requests and answers every one with a malicious
    /// verdict, so the HttpClient never reaches the URL.
    /// </summary>
    private sealed class CloudStandIn : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"verdict\":\"malicious\"}") });
        }
    }

    [Fact]
    public async Task ThreatCloudSwitchIsReadOnEveryScan()
    {
        var file = Path.Combine(_dir, "tool.sh");
        File.WriteAllText(file, "echo hello\n");
        var handler = new CloudStandIn();
        var enabled = false;
        // The switch is a lambda over a local variable, so flipping enabled between scans shows
        // whether it is read again on each scan.
        var engine = new CloudAssistedEngine(new TestStubEngine(),
            new ThreatCloudClient(new HttpClient(handler), "http://127.0.0.1:9/lookup"), () => enabled);

        var off = await engine.ScanAsync([file]);
        Assert.Equal(0, off.Threats);
        // With the switch off no request is made and the harmless script stays clean.
        Assert.Equal(0, handler.Calls);

        enabled = true;
        var on = await engine.ScanAsync([file]);
        Assert.Equal(1, on.Threats);
        Assert.Equal(CloudAssistedEngine.CloudDetection, Assert.Single(on.Infected).Detection);
        Assert.Equal(1, handler.Calls);
    }

    [Fact]
    public void RansomwareGuardAlertsOnNotesAndRenames()
    {
        using var guard = new RansomwareGuard(new RansomwareOptions { Folders = [_dir] });
        var events = new List<ProtectionEvent>();
        guard.EventRaised += events.Add;

        // The second argument is the previous path, null for a new file; an ordinary document name
        // raises nothing, while a ransom-note name raises one event.
        guard.OnChange(Path.Combine(_dir, "report.docx"), null);
        Assert.Empty(events);
        guard.OnChange(Path.Combine(_dir, "HOW_TO_DECRYPT.txt"), null);
        var e = Assert.Single(events);
        Assert.Equal(ProtectionEventKind.RansomwareSuspected, e.Kind);

        var next = new RansomwareGuard(new RansomwareOptions { Folders = [_dir] });
        next.EventRaised += events.Add;
        // A fresh guard sees a rename that appends .locked to a document and raises a second
        // event.
        next.OnChange(Path.Combine(_dir, "report.docx.locked"), Path.Combine(_dir, "report.docx"));
        Assert.Equal(2, events.Count);
    }

    public void Dispose()
    {
        // Cleanup ignores IOException, leaving the folder behind rather than failing the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
