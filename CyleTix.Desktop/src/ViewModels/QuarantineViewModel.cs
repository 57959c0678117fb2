/*
 * Backs the Vault screen: it lists quarantined items from the Vault service, moves a user-picked
 * file into it after path checks, and restores or permanently deletes the selected item. Each
 * action sets Message, logs through S.Log, rebuilds Items with Refresh and calls S.NotifyChanged.
 * Refresh keeps the selection by Id. PendingDeleteId makes Delete a two-click action, and Restore,
 * an add, or picking another row disarms it.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyleTix.Engine.Abstractions.Quarantine;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class QuarantineViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private Services.AppServices S => _main.Services;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))] private QuarantineRow? _selected;

    public bool HasSelection => Selected is not null;
    public ObservableCollection<QuarantineRow> Items { get; } = new();

    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _isEmpty = true;

    // Confirms destructive actions locally: the first click arms the
    // button, the second acts.
    [ObservableProperty] private string? _pendingDeleteId;

    public QuarantineViewModel(MainWindowViewModel main)
    {
        _main = main;
    }

    /// <summary>Set by the window: asks the user for a single file to hand to the Vault.</summary>
    public Func<Task<string?>>? PickFile { get; set; }

    /// <summary>Manually chosen file is quarantined under this detection name.</summary>
    public const string ManualDetection = "Added by user";

    [RelayCommand]
    public async Task AddFile()
    {
        // With no picker set by the window the command does nothing, and a cancelled pick (null or
        // empty) leaves Message unchanged.
        if (PickFile is null) return;
        var path = await PickFile();
        if (!string.IsNullOrEmpty(path)) AddFilePath(path);
    }

    /// <summary>
    /// True when the file was moved to the Vault; otherwise explains why
    /// in Message. A plain file only: never a folder, a symbolic link,
    /// CyleTix's own data, the app itself, or a system location.
    /// </summary>
    public bool AddFilePath(string path)
    {
        PendingDeleteId = null;
        string full;
        // Normalises relative segments so the prefix checks below compare absolute paths; a
        // malformed path ends here with a message instead of an exception.
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Message = "That is not a valid file path.";
            return false;
        }

        string? refusal = null;
        // Checks run in order and only the first failing one sets refusal; e.g. a symbolic link
        // under /usr gets the link message, not the system one.
        if (Directory.Exists(full)) refusal = "Choose a single file, not a folder.";
        else if (!File.Exists(full)) refusal = "The file no longer exists.";
        else if (new FileInfo(full).LinkTarget is not null)
            refusal = "Shortcuts (symbolic links) cannot be moved to the Vault. Choose the original file.";
        else if (IsUnder(full, Engine.Abstractions.AppPaths.DataDir))
            refusal = "This file is part of CyleTix's own data.";
        else if (IsUnder(full, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."))))
            refusal = "This file is part of the CyleTix app.";
        else if (OperatingSystem.IsLinux()
                 ? new[] { "/usr", "/bin", "/sbin", "/lib", "/lib64", "/boot", "/etc", "/proc", "/sys", "/dev", "/run", "/snap" }.Any(r => IsUnder(full, r))
                 : new[] { "/System", "/usr", "/bin", "/sbin", "/private/var/db", "/Library/Apple" }.Any(r => IsUnder(full, r)))
            refusal = OperatingSystem.IsLinux()
                ? "Linux system files cannot be moved to the Vault."
                : "macOS system files cannot be moved to the Vault.";

        if (refusal is not null)
        {
            Message = Localization.L.T("mac.vault.add.refused", "Not added:") + " " + refusal;
            return false;
        }

        var result = S.Vault.Quarantine(full, ManualDetection, null);
        // Any other outcome counts as failure and shows the Vault's own message.
        var ok = result.Outcome == QuarantineOutcome.Quarantined;
        Message = ok
            ? Localization.L.F("mac.vault.add.done", "{0} was moved to the Vault. You can restore it at any time.", Path.GetFileName(full))
            : result.Message;
        S.Log.Write("Quarantine", $"Manual add {result.Outcome}: {Path.GetFileName(full)}");
        // Refresh runs before selecting so the new row exists in Items; it is found by comparing
        // OriginalPath with the normalised path.
        Refresh();
        S.NotifyChanged();
        if (ok)
            Selected = Items.FirstOrDefault(i => i.OriginalPath == full);
        return ok;
    }

    private static bool IsUnder(string path, string root)
    {
        // Trailing slashes are dropped so "/usr/" and "/usr" behave alike, and the added separator
        // stops "/usrx/a" from matching "/usr". The comparison is ordinal, so case must match.
        root = root.TrimEnd('/');
        return path == root || path.StartsWith(root + "/", StringComparison.Ordinal);
    }

    public override Task OnShownAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    public void Refresh()
    {
        // Items is rebuilt from scratch, so the selection is remembered by Id; if that item is
        // gone, Selected becomes null.
        var keep = Selected?.Id;
        Items.Clear();
        foreach (var q in S.Vault.List())
            Items.Add(new QuarantineRow(q));
        IsEmpty = Items.Count == 0;

        Selected = Items.FirstOrDefault(i => i.Id == keep);
    }

    partial void OnSelectedChanged(QuarantineRow? value)
    {
        // Only a row with a different Id disarms a pending delete, so a Refresh that re-finds the
        // armed row keeps it armed.
        if (value?.Id != PendingDeleteId) PendingDeleteId = null;
    }

    [RelayCommand]
    public void Restore()
    {
        if (Selected is null) { Message = "Select an item first."; return; }
        var r = S.Vault.Restore(Selected.Id, null);
        Message = r.Outcome == QuarantineOutcome.Restored ? "Restored to " + r.RestoredTo : r.Message;
        S.Log.Write("Quarantine", $"{r.Outcome}: {Selected.FileName}");
        PendingDeleteId = null;
        Refresh();
        S.NotifyChanged();
    }

    [RelayCommand]
    public void Delete()
    {
        if (Selected is null) { Message = "Select an item first."; return; }
        // The first click on a row only arms it; Vault.Delete runs on a second click while that
        // same Id is still armed.
        if (PendingDeleteId != Selected.Id)
        {
            PendingDeleteId = Selected.Id;
            Message = "Click Delete again to permanently delete " + Selected.FileName + ". This cannot be undone.";
            return;
        }
        var r = S.Vault.Delete(Selected.Id);
        Message = r.Outcome == QuarantineOutcome.Deleted ? "Deleted permanently." : r.Message;
        S.Log.Write("Quarantine", $"{r.Outcome}: {Selected.FileName}");
        PendingDeleteId = null;
        Refresh();
        S.NotifyChanged();
    }
}
