namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// One row in the System Cleanup screen: something that takes space,
/// what it amounts to, and what the button next to it will do.
/// </summary>
/// <param name="Key">Stable id of the row.</param>
/// <param name="Bytes">
/// What the item takes up, or <c>null</c> when its size could not be read
/// (no permission, tool absent).
/// </param>
/// <param name="Detail">The action the button will perform.</param>
/// <param name="CanClean">False for report-only rows that have no automatic fix.</param>
/// <param name="ActionText">The button label, such as "Clean" or "Open logs".</param>
/// <param name="NeedsAdmin">True when the cleaning step runs as root.</param>
public sealed record SystemCleanupItem(
    string Key,
    string Title,
    string Description,
    long? Bytes,
    string Detail,
    bool CanClean,
    string ActionText,
    bool NeedsAdmin);
