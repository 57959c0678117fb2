/*
 * Describes one place the cleaner can empty: the paths to scan, what to skip, an optional minimum
 * age and how it is presented.
 */
namespace CyleTix.Engine.Abstractions.Care;

/// <summary>A cleanable location.</summary>
public sealed record JunkCategory(
    string Key,
    string Title,
    string Description,
    IReadOnlyList<string> Paths,
    TimeSpan? OlderThan = null,
    bool DefaultSelected = false)
{
    public IReadOnlyList<string> Excluded { get; init; } = [];
    public bool OwnedByUserOnly { get; init; }
    public string? Warning { get; init; }
}
