/*
 * Drives the Logs screen of MainWindowViewModel on Avalonia's headless platform. A custom scan and
 * Quarantine All feed entries, and a shield events file adds one more; the test then filters,
 * searches and exports them. A second test writes to an activity log that cannot be created.
 */
using Avalonia.Headless.XUnit;
using CyleTix.Desktop.ViewModels;

namespace CyleTix.Tests.Screens;

[Collection("env")]
public class LogsScreenTests
{
    [AvaloniaFact]
    public async Task Log_ListsTheScan_FiltersSearchesAndExports()
    {
        using var env = new ScreenEnv();
        // One shield event in the JSON-lines form the Logs screen reads from env.Dir.
        File.WriteAllText(env.Dir.File("no-shield-events.jsonl"),
            "{\"timeUtc\":\"2026-12-14T08:00:00Z\",\"path\":\"/home/u/x.bin\",\"threat\":\"EICAR-Test-File\",\"action\":\"quarantined\"}\n");
        using var main = new MainWindowViewModel();
        await main.CustomScanAsync(env.InfectedFolder());
        main.Scan.QuarantineAllCommand.Execute(null);

        await main.Navigate("logs");
        var logs = main.Logs;
        Assert.Contains(logs.Rows, r => r.Source == "Scan" && r.Message.StartsWith("Scan complete."));
        Assert.Contains(logs.Rows, r => r.Source == "Quarantine");

        logs.FilterIndex = Array.IndexOf(logs.Filters, "Detections");
        Assert.Equal(2, logs.Rows.Count);
        Assert.Contains(logs.Rows, r => r.Kind == "Detected" && r.Message == "Scan found bad.txt (CyleTix-Test-Marker)");

        logs.FilterIndex = Array.IndexOf(logs.Filters, "Shield service");
        var shield = Assert.Single(logs.Rows);
        Assert.Equal(("Shield", "Quarantined"), (shield.Source, shield.Kind));
        // A shield row shows the threat, path and action joined into one message.
        Assert.Equal("EICAR-Test-File in /home/u/x.bin — quarantined", shield.Message);

        logs.FilterIndex = 0;
        // Search ignores case: BAD.TXT matches rows holding bad.txt.
        logs.Search = "BAD.TXT";
        Assert.Equal(2, logs.Rows.Count);   // the detection and the quarantine
        Assert.All(logs.Rows, r => Assert.Contains("bad.txt", r.Message));
        logs.Search = "no such words anywhere";
        Assert.Empty(logs.Rows);

        logs.Search = "";
        var export = env.Dir.File("log.txt");
        // SaveFile is replaced so the export needs no dialog; the file gets one line per shown
        // row.
        logs.SaveFile = _ => Task.FromResult<string?>(export);
        await logs.ExportCommand.ExecuteAsync(null);
        Assert.Equal(logs.Rows.Count, File.ReadAllLines(export).Length);
        Assert.Equal("Saved " + logs.Rows.Count + " entries to log.txt", logs.Message);
    }

    [Fact]
    public void Log_ThatCannotBeWritten_NeverThrowsIntoItsCaller()
    {
        using var dir = new Library.TempDir();
        // A folder named activity.log makes the log file impossible to open, and the test passes
        // only if Write does not throw.
        Directory.CreateDirectory(dir.File("activity.log"));
        new Desktop.Services.ActivityLog(dir.Path).Write("Protection", "still protecting");
    }
}
