/*
 * Opens native folder, file and save dialogs and URIs through the TopLevel that hosts a given
 * control. A control not yet attached to a visual tree has no TopLevel, so each method then does
 * nothing and returns null or a completed task.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace CyleTix.Desktop.Views;

/// <summary>Thin wrapper over Avalonia's storage provider for folder/file pickers.</summary>
public static class Pickers
{
    public static async Task<string?> PickFolderAsync(Control from, string title)
    {
        var top = TopLevel.GetTopLevel(from);
        if (top is null) return null;
        var results = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // A cancelled dialog yields an empty list, and TryGetLocalPath can still return null for
        // items with no local file-system path.
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickFileAsync(Control from, string title)
    {
        var top = TopLevel.GetTopLevel(from);
        if (top is null) return null;
        var results = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> SaveFileAsync(Control from, string title, string suggestedName)
    {
        var top = TopLevel.GetTopLevel(from);
        if (top is null) return null;
        // The save dialog offers only the "*.txt" type and adds the "txt" extension by default.
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = "txt",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[] { new FilePickerFileType("Text file") { Patterns = new[] { "*.txt" } } },
        });
        // A dismissed save dialog returns null, which passes straight through as a null path.
        return file?.TryGetLocalPath();
    }

    public static async Task OpenUrlAsync(Control from, string url)
    {
        var top = TopLevel.GetTopLevel(from);
        if (top is null) return;
        // The System.Uri constructor throws on a relative or malformed string, and that exception
        // reaches the caller.
        await top.Launcher.LaunchUriAsync(new System.Uri(url));
    }
}
