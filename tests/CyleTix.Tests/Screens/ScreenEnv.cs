using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Settings;
using CyleTix.Tests.Library;

namespace CyleTix.Tests.Screens;

/// <summary>A run of the app's view models in a data folder of its own, with the built-in test
/// engine, no shield, no edition file, no network and real-time protection off.</summary>
sealed class ScreenEnv : IDisposable
{
    public TempDir Dir { get; } = new();
    readonly List<EnvVar> _vars = new();

    public ScreenEnv(Action<AppSettings>? settings = null)
    {
        _vars.Add(new EnvVar("CYLETIX_DATA_DIR", Dir.File("data")));
        _vars.Add(new EnvVar("CYLETIX_PAVSCAN", Dir.File("no-pavscan")));
        _vars.Add(new EnvVar("CYLETIX_NOTIFY", "log"));
        _vars.Add(new EnvVar("CYLETIX_OFFLINE", "1"));
        _vars.Add(new EnvVar("CYLETIX_SHIELD_STATUS", Dir.File("no-shield.json")));
        _vars.Add(new EnvVar("CYLETIX_SHIELD_EVENTS", Dir.File("no-shield-events.jsonl")));
        _vars.Add(new EnvVar("CYLETIX_EDITION_FILE", Dir.File("no-edition.json")));
        _vars.Add(new EnvVar("CYLETIX_POLICY_FILE", Dir.File("no-policy.json")));
        var s = new AppSettings { RealtimeEnabled = false };
        settings?.Invoke(s);
        s.Save();
    }

    /// <summary>A folder holding the test marker (bad.txt) and a clean file.</summary>
    public string InfectedFolder()
    {
        var folder = Directory.CreateDirectory(Dir.File("scanme")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "bad.txt"), TestMarker.Bytes);
        File.WriteAllText(Path.Combine(folder, "clean.txt"), "nothing to see");
        return folder;
    }

    public void Dispose()
    {
        // Refreshes the view models posted while the test ran read this data folder: run them first.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        for (var i = _vars.Count - 1; i >= 0; i--) _vars[i].Dispose();
        Dir.Dispose();
    }
}

static class MainExtensions
{
    /// <summary>Scans a folder through the scan screen's Custom button and its folder picker.</summary>
    public static async Task CustomScanAsync(this MainWindowViewModel main, string folder)
    {
        main.Scan.PickFolder = () => Task.FromResult<string?>(folder);
        await main.Scan.CustomCommand.ExecuteAsync(null);
    }
}
