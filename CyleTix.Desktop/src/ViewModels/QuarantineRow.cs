/*
 * Wraps a QuarantineItem for the quarantine list, passing its fields through and formatting its
 * time and size as text.
 */
using CyleTix.Engine.Abstractions.Quarantine;

namespace CyleTix.Desktop.ViewModels;

/// <summary>One row in the quarantine list.</summary>
public sealed class QuarantineRow
{
    public QuarantineRow(QuarantineItem i) => Item = i;
    public QuarantineItem Item { get; }
    public string Id => Item.Id;
    public string FileName => Item.FileName;
    public string OriginalPath => Item.OriginalPath;
    public string Detection => Item.Detection;
    public string When => Desktop.Services.ActivityLog.FormatIst(Item.QuarantinedUtc);
    /// <summary>
    /// Example: 1572864 bytes gives "1.5 MB", 2048 gives "2.0 KB", 512 gives "512 B".
    /// </summary>
    public string SizeText => Item.Size >= 1024 * 1024 ? (Item.Size / 1048576.0).ToString("0.0") + " MB"
                            : Item.Size >= 1024 ? (Item.Size / 1024.0).ToString("0.0") + " KB" : Item.Size + " B";
}
