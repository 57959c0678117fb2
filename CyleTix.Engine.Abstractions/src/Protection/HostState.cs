using System;

namespace CyleTix.Engine.Abstractions.Protection;

/// <summary>
/// Everything the headless daemon remembers between runs. Older app builds wrote files
/// without these fields (they deserialize as null/0); newer ones ignore the extra properties.
/// </summary>
public sealed class HostState
{
    /// <summary>When the recurring scan schedule last ran, not merely deferred.</summary>
    public DateTimeOffset? LastScheduledRunUtc { get; set; }

    /// <summary>When definitions and app updates were last checked.</summary>
    public DateTimeOffset? LastDefinitionCheckUtc { get; set; }
    /// <summary>
    /// Null means no app update check has been recorded yet, as in files written by older builds.
    /// </summary>
    public DateTimeOffset? LastAppUpdateCheckUtc { get; set; }

    /// <summary>macOS only: how far into the EndpointSecurity events JSONL the engine has already read.</summary>
    public long EsEventsOffset { get; set; }
}
