namespace CyleTix.Engine.Abstractions.Care;

/// <summary>A program that registers itself to run automatically.</summary>
public sealed record StartupItem(string Label, string Program, string PlistPath, StartupScope Scope, bool Enabled, bool RunAtLoad, string Kind)
{
    /// <summary>Whether the user can turn it on or off. When null, only user-scope items can be toggled.</summary>
    public bool? Toggle { get; init; }
    /// <summary>
    /// When Toggle is set it overrides the scope rule. A null Toggle on a non-user item gives
    /// false.
    /// </summary>
    public bool CanToggle => Toggle ?? Scope == StartupScope.User;

    /// <summary>Plain-language note explaining why an item is shown but not editable here.</summary>
    public string? ScopeNote { get; init; }
}
