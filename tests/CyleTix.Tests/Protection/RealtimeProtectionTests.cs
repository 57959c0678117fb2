/*
 * Runs the realtime protection stack against a watched folder inside a per-test temp directory.
 * ProtectionHost is built over the stub engine, a QuarantineVault, a ProtectionHistory file, a
 * notifier and a log callback, all pointing into that directory. Detection happens in the
 * background, so tests write a marker file and poll until a deadline instead of asserting at once.
 * Other tests cover settings applied to a running host, the single-host lock and status in the
 * data folder, handing realtime to the shield and back, and a bare RealtimeMonitor that reports
 * without quarantining.
 */
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Quarantine;
using CyleTix.Engine.Abstractions.Settings;
using Xunit;

namespace CyleTix.Tests.Protection;

/// <summary>The host watches /tmp as well (a Linux default folder), where other tests write their test
/// files: these run with the other process-wide tests, one at a time.</summary>
[Collection("env")]
public sealed class RealtimeProtectionTests : IDisposable
{
    /// <summary>
    /// Records notification titles; titles are added and read under a lock on the list, since
    /// notifications come from background work while the test thread asserts.
    /// </summary>
    private sealed class Notes : INotifier
    {
        public readonly List<string> Titles = new();
        public void Notify(string title, string body, bool critical) { lock (Titles) Titles.Add(title); }
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("cyletix-rt-").FullName;
    private readonly Notes _notes = new();
    private readonly List<string> _log = new();
    private readonly QuarantineVault _vault;
    private readonly ProtectionHistory _history;
    private readonly string _watched;

    public RealtimeProtectionTests()
    {
        _watched = Directory.CreateDirectory(Path.Combine(_dir, "watched")).FullName;
        _vault = new QuarantineVault(Path.Combine(_dir, "vault"));
        _history = new ProtectionHistory(Path.Combine(_dir, "history.jsonl"));
    }

    /// <summary>
    /// Realtime is on or off as asked, with auto-quarantine and the test's watched folder;
    /// ransomware protection and external volumes are off so the tests see realtime alone.
    /// </summary>
    private AppSettings Settings(bool realtime) => new()
    {
        RealtimeEnabled = realtime,
        RealtimeAutoQuarantine = true,
        RealtimeExtraFolders = [_watched],
        RansomwareProtection = false,
        WatchExternalVolumes = false,
    };

    /// <summary>
    /// Settings come through a lambda returning s, so later changes to the same object are what the
    /// host reads; log lines are stored as "source: message" under a lock for the Contains checks.
    /// </summary>
    private ProtectionHost Host(AppSettings s) => new(new TestStubEngine(), _vault, _history, _notes,
        () => s, (src, msg) => { lock (_log) _log.Add(src + ": " + msg); }, dataDir: Path.Combine(_dir, "data"));

    [Fact]
    public async Task DroppedTestMarkerIsQuarantinedAndRecorded()
    {
        // The data folder is created first; the lock and status checked in later tests are read
        // from it.
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        using var host = Host(Settings(realtime: true));
        host.Start();
        Assert.True(host.Status().RealtimeOn);

        var dropped = Path.Combine(_watched, "invoice.pdf.sh");
        await File.WriteAllBytesAsync(dropped, TestMarker.Bytes);

        // Scanning is asynchronous, so the test polls the vault every 100 ms for up to 15 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && _vault.List().Count == 0) await Task.Delay(100);

        Assert.False(File.Exists(dropped));
        var item = Assert.Single(_vault.List());
        // The quarantined item keeps its original path and detection name, and the same event
        // shows up in the history, the notifications and the log.
        Assert.Equal(dropped, item.OriginalPath);
        Assert.Equal("CyleTix-Test-Marker", item.Detection);
        Assert.Contains(_history.Read(), e => e.Kind == ProtectionEventKind.Quarantined && e.Path == dropped);
        lock (_notes.Titles) Assert.Contains("Threat blocked", _notes.Titles);
        lock (_log) Assert.Contains(_log, l => l.Contains("moved to the Vault"));
    }

    [Fact]
    public void SettingsAppliedToTheRunningHost()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        var s = Settings(realtime: false);
        using var host = Host(s);
        host.Start();
        Assert.False(host.Status().RealtimeOn);

        s.RealtimeEnabled = true;
        s.RansomwareProtection = true;
        s.ProtectedFolders = [_watched];
        // ApplySettings takes the changed settings into the running host; ransomware on with one
        // protected folder is reported by Status.
        host.ApplySettings(s);
        var on = host.Status();
        Assert.True(on.RealtimeOn);
        Assert.Contains(_watched, on.WatchedFolders);
        Assert.True(on.RansomwareOn);
        Assert.Equal(1, on.ProtectedFolderCount);

        s.RealtimeEnabled = false;
        s.RansomwareProtection = false;
        host.ApplySettings(s);
        Assert.False(host.Status().RealtimeOn);
        Assert.False(host.Status().RansomwareOn);
        // ReadStatus reads the status the host stored in its data folder, which now says realtime
        // is off.
        Assert.True(ProtectionHost.ReadStatus(Path.Combine(_dir, "data")) is { RealtimeOn: false });
    }

    [Fact]
    public void SecondHostStaysOutAndLeavesTheHoldersStatus()
    {
        var data = Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName;
        using var holder = Host(Settings(realtime: true));
        holder.Start();

        using (var second = Host(Settings(realtime: true)))
            Assert.False(second.TryAcquire());

        Assert.True(ProtectionHost.IsLockHeld(data));
        Assert.NotNull(ProtectionHost.ReadStatus(data));
        lock (_log) Assert.DoesNotContain(_log, l => l.Contains("Protection host stopped"));   // the second never started
    }

    [Fact]
    public async Task RealtimeIsTakenBackOnTheTickWhenTheShieldStops()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        var shieldOn = true;
        using var host = Host(Settings(realtime: true));
        // While RealtimeDelegated returns true, the host leaves realtime to the shield and reports
        // it as off.
        host.RealtimeDelegated = () => shieldOn;
        host.Start();
        Assert.True(host.IsRealtimeDelegated);
        Assert.False(host.Status().RealtimeOn);

        shieldOn = false;
        // One 20-second deadline covers both waits: first the host's tick taking realtime back,
        // then the new marker reaching the vault.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline && !host.Status().RealtimeOn) await Task.Delay(100);
        Assert.False(host.IsRealtimeDelegated);

        var dropped = Path.Combine(_watched, "after-shield.bin");
        await File.WriteAllBytesAsync(dropped, TestMarker.Bytes);
        while (DateTime.UtcNow < deadline && !_vault.List().Any(i => i.OriginalPath == dropped)) await Task.Delay(100);
        Assert.Contains(_vault.List(), i => i.OriginalPath == dropped);
    }

    [Fact]
    public async Task MonitorWithoutAutoQuarantineOnlyReports()
    {
        var events = new List<ProtectionEvent>();
        // With AutoQuarantine off the monitor only raises a Detected event; the file stays where
        // it is and the vault stays empty.
        using var monitor = new RealtimeMonitor(new TestStubEngine(), _vault,
            new RealtimeOptions { Folders = [_watched], AutoQuarantine = false });
        monitor.EventRaised += e => { lock (events) events.Add(e); };
        monitor.Start();
        var dropped = Path.Combine(_watched, "a.bin");
        await File.WriteAllBytesAsync(dropped, TestMarker.Bytes);

        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline && !events.ToArray().Any(e => e.Kind == ProtectionEventKind.Detected))
            await Task.Delay(100);

        lock (events) Assert.Contains(events, e => e.Kind == ProtectionEventKind.Detected && e.Path == dropped);
        Assert.True(File.Exists(dropped));
        Assert.Empty(_vault.List());
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
