using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Headless;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Settings;
using CyleTix.Tests.Library;

[assembly: AvaloniaTestApplication(typeof(CyleTix.Tests.Updates.HeadlessApp))]

namespace CyleTix.Tests.Updates;

public static class HeadlessApp
{
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<CyleTix.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Answers requests on http://127.0.0.1:PORT/ with what a message handler answers, for code that makes its own HttpClient.</summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly HttpMessageInvoker _handler;
    public string Url { get; }

    public LocalServer(HttpMessageHandler handler)
    {
        _handler = new HttpMessageInvoker(handler);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var answer = await _handler.SendAsync(new HttpRequestMessage(new HttpMethod(c.Request.HttpMethod), c.Request.Url), default);
            c.Response.StatusCode = (int)answer.StatusCode;
            await answer.Content.CopyToAsync(c.Response.OutputStream);
            c.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// The desktop's main view model over a data folder and home of its own, with the definitions feed, the app
/// feed and the licensing API served by the test and signed with a key the run trusts.
/// </summary>
sealed class AppRun : IDisposable
{
    readonly TempDir _dir = new();
    readonly List<IDisposable> _undo = [];
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public Dictionary<string, byte[]> Files { get; }
    public MainWindowViewModel Main { get; }
    public string Home => _dir.File("home");

    public AppRun(bool realtime = false)
    {
        Files = DefinitionUpdateTests.Feed(5, Key, Key);
        Files["activate.php"] = """{"status":"invalid","message":"This licence key is not valid."}"""u8.ToArray();
        var server = new LocalServer(new DefinitionUpdateTests.FeedHandler(Files));
        _undo.Add(server);
        File.WriteAllText(_dir.File("trust.pem"), Key.ExportSubjectPublicKeyInfoPem());
        Directory.CreateDirectory(Path.Combine(Home, "Downloads"));
        foreach (var (name, value) in new (string, string?)[]
        {
            (AppPaths.DataDirVar, _dir.File("data")), ("HOME", Home), ("CYLETIX_SYSTEM_DEFS", _dir.File("system-defs")),
            ("CYLETIX_DEFS_TRUST", _dir.File("trust.pem")), ("CYLETIX_DEFS_MANIFEST_URL", server.Url + "defs/manifest.json"),
            ("CYLETIX_APPCAST_URL", server.Url + "app/appcast.json"), ("CYLETIX_ACTIVATION_URL", server.Url + "activate.php"),
            ("CYLETIX_PAVSCAN", _dir.File("no-pavscan")), ("CYLETIX_SHIELD_STATUS", _dir.File("shield.json")),
            ("CYLETIX_OFFLINE", "1"), ("CYLETIX_NOTIFY", "log"),
        })
            _undo.Add(new EnvVar(name, value));
        // A recent app update check, so the window's daily check stays out of the tests' own checks.
        new AppSettings { RealtimeEnabled = realtime, LastAppUpdateCheckUtc = DateTimeOffset.UtcNow }.Save();
        Main = new MainWindowViewModel();
    }

    /// <summary>A signed app feed offering <paramref name="version"/>.</summary>
    public void PublishApp(string version, params string[] notes)
    {
        var json = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            version, notes,
            downloads = new { universal = new { url = "https://127.0.0.1/CyleTix.tar.gz", sha256 = new string('a', 64), size = 10 } },
        }));
        Files["appcast.json"] = json;
        Files["appcast.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(DefinitionUpdateTests.Sign(Key, json)));
    }

    public void Dispose()
    {
        // Work the view models posted to the UI thread runs while the run's folders still exist.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Main.Dispose();
        foreach (var u in Enumerable.Reverse(_undo)) u.Dispose();
        Key.Dispose();
        _dir.Dispose();
    }
}
