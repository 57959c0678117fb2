using System.Runtime.Versioning;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// How serious a static finding looks.
/// </summary>
[SupportedOSPlatform("linux")]
public enum FindingSeverity
{
    /// <summary>
    /// Values rise with seriousness, so taking the Max over a list of reasons picks the most
    /// serious one; Info must stay lowest.
    /// </summary>
    Info = 0,   // Worth showing, no action needed
    Low,        // Worth knowing (something is off, not necessarily an attack)
    Medium,     // Likely a problem
    High        // Very likely an attack in progress or an active implant
}

/// <summary>
/// One observation. <c>Path</c> is the file or location it is about.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed record SecurityFinding(
    FindingSeverity Severity, string Title, string Detail, string? Path);
