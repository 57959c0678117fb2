/*
 * Tests the Vault screen: adding a file through a stubbed picker, restoring it, the two-step
 * permanent delete, and refusing a folder. Each test gets an isolated ScreenEnv and a
 * MainWindowViewModel over its services.
 */
using Avalonia.Headless.XUnit;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions.Engine;

namespace CyleTix.Tests.Screens;

[Collection("env")]
public class QuarantineScreenTests
{
    [AvaloniaFact]
    public async Task AddRestoreAndDelete_ThroughTheVaultScreen()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();
        var vault = main.Quarantine;
        var file = env.Dir.File("suspect.bin");
        File.WriteAllBytes(file, TestMarker.Bytes);

        // PickFile stands in for the file dialog; adding moves the file into the vault with the
        // manual detection and selects the new row.
        vault.PickFile = () => Task.FromResult<string?>(file);
        await vault.AddFileCommand.ExecuteAsync(null);
        Assert.False(File.Exists(file));
        var row = Assert.Single(vault.Items);
        Assert.Equal(QuarantineViewModel.ManualDetection, row.Detection);
        Assert.Same(row, vault.Selected);

        vault.RestoreCommand.Execute(null);
        Assert.Equal("Restored to " + file, vault.Message);
        Assert.Equal(TestMarker.Bytes, File.ReadAllBytes(file));
        Assert.Empty(vault.Items);
        Assert.True(vault.IsEmpty);

        Assert.True(vault.AddFilePath(file));
        // The first Delete only marks the selected item as pending; the second confirms it,
        // removes it from the vault and clears the pending id.
        vault.DeleteCommand.Execute(null);
        Assert.Single(vault.Items);
        Assert.Equal(vault.Selected!.Id, vault.PendingDeleteId);
        vault.DeleteCommand.Execute(null);
        Assert.Equal("Deleted permanently.", vault.Message);
        Assert.Empty(vault.Items);
        Assert.Empty(main.Services.Vault.List());
        Assert.Null(vault.PendingDeleteId);
    }

    [AvaloniaFact]
    public void AddingAFolder_IsRefused()
    {
        using var env = new ScreenEnv();
        using var main = new MainWindowViewModel();

        Assert.False(main.Quarantine.AddFilePath(env.InfectedFolder()));
        Assert.Equal("Not added: Choose a single file, not a folder.", main.Quarantine.Message);
        Assert.Empty(main.Services.Vault.List());
    }
}
