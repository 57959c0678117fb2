/*
 * Tests the Scan screen and dashboard through MainWindowViewModel in a ScreenEnv whose infected
 * folder holds a bad.txt with the test marker and a clean.txt. Results flow from the scan to the
 * Threats rows, to the vault on quarantine, and to the saved settings that the dashboard reads
 * after Refresh.
 */
using Avalonia.Headless.XUnit;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Tests.Screens;

[Collection("env")]
public class ScanScreenTests
{
    [AvaloniaFact]
    public async Task CustomScan_FindsTheMarker_QuarantineAll_AndTheDashboardShowsTheLastScan()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        var folder = env.InfectedFolder();

        await main.CustomScanAsync(folder);

        // Both files are scanned, and only bad.txt is flagged.
        Assert.Equal(2, main.Scan.FilesScanned);
        Assert.Equal(1, main.Scan.ThreatsFound);
        Assert.Equal("Threats found", main.Scan.ScanTitle);
        var row = Assert.Single(main.Scan.Threats);
        Assert.Equal(Path.Combine(folder, "bad.txt"), row.FullPath);
        Assert.Equal("CyleTix-Test-Marker", row.Detection);
        Assert.False(row.IsHandled);

        main.Scan.QuarantineAllCommand.Execute(null);
        Assert.True(row.IsHandled);
        Assert.Equal("Quarantined", row.State);
        Assert.Equal("Quarantined 1, failed 0, skipped 0.", main.Scan.ActionMessage);
        Assert.False(File.Exists(Path.Combine(folder, "bad.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "clean.txt")));
        Assert.Single(main.Services.Vault.List());

        // The scan summary is saved to settings: 2 files, 1 threat, and resolved once that threat
        // has been quarantined.
        var saved = AppSettings.Load();
        Assert.NotNull(saved.LastScanUtc);
        Assert.Equal(2, saved.LastScanFiles);
        Assert.Equal(1, saved.LastScanThreats);
        Assert.True(saved.LastScanResolved);

        main.Dashboard.Refresh();
        Assert.Equal("2 files checked · 1 threat(s) found, all quarantined", main.Dashboard.LastScanSub);
        Assert.Equal("1 item(s) in the Vault", main.Dashboard.QuarantineText);
    }

    [AvaloniaFact]
    public async Task AThreatInAnExcludedFolderInsideTheScannedRoot_IsNeitherListedNorCounted()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        // The infected folder is excluded while its parent is scanned, so the marker is neither
        // listed nor counted and the scan still counts as resolved.
        main.Services.Settings.Exclusions.Add(env.InfectedFolder());

        await main.CustomScanAsync(env.Dir.Path);

        Assert.Empty(main.Scan.Threats);
        Assert.Equal(0, main.Scan.ThreatsFound);
        Assert.Equal("No threats found", main.Scan.ScanTitle);
        Assert.True(AppSettings.Load().LastScanResolved);
    }

    [AvaloniaFact]
    public async Task AutoQuarantine_MovesWhatTheScanFinds()
    {
        // ScreenEnv takes a settings change; with AutoQuarantine on, the only threat is moved to
        // the vault as part of the scan, without any command.
        using var env = new ScreenEnv(s => s.AutoQuarantine = true);
        using var main = new MainWindowViewModel();
        var folder = env.InfectedFolder();

        await main.CustomScanAsync(folder);

        Assert.True(Assert.Single(main.Scan.Threats).IsHandled);
        Assert.False(File.Exists(Path.Combine(folder, "bad.txt")));
        Assert.Single(main.Services.Vault.List());
    }

    [AvaloniaFact]
    public async Task Dashboard_CustomOpensTheScanScreen_AndUsbSaysWhenNoneIsConnected()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();

        await main.Dashboard.CustomScanCommand.ExecuteAsync(null);
        Assert.Same(main.Scan, main.CurrentPage);

        await main.Navigate("dashboard");
        // The USB part is checked only when VolumeMonitor reports no volumes, since the expected
        // message belongs to that case.
        if (new VolumeMonitor().Current().Count == 0)
        {
            await main.Dashboard.UsbScanCommand.ExecuteAsync(null);
            Assert.Same(main.Scan, main.CurrentPage);
            Assert.StartsWith("No USB drive or external disk is connected", main.Scan.Summary);
        }
    }
}
