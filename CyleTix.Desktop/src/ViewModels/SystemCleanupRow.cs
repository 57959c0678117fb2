/*
 * Wraps a cleanup item for binding, passing its text and clean flag through and adding an
 * observable confirming flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Desktop.ViewModels;

public sealed partial class SystemCleanupRow : ObservableObject
{
    public SystemCleanupRow(SystemCleanupItem item) { Item = item; }

    public SystemCleanupItem Item { get; }

    public string Title => Item.Title;
    public string Description => Item.Description;
    public string SizeText => Item.Detail;
    /// <summary>
    /// An item that needs admin rights gets a suffix, so "Clean" shows as "Clean (admin)".
    /// </summary>
    public string ActionText => Item.ActionText + (Item.NeedsAdmin ? " (admin)" : "");
    public bool CanClean => Item.CanClean;

    /// <summary>
    /// The toolkit generates a public Confirming property that raises change notifications.
    /// </summary>
    [ObservableProperty] private bool _confirming;
}
