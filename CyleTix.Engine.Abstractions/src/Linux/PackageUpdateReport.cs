namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>What a package manager reported, for devices and for the console.</summary>
public sealed record PackageUpdateReport(
    string Manager,
    int? Count,
    int? Security,
    string? Detail)
{
    /// <summary>
    /// "none" is matched first, and a null Count means the check failed. Security is shown only
    /// above zero, so Count 5 and Security 2 on apt read "5 update(s) available, 2 of them security
    /// update(s) (apt)."
    /// </summary>
    public string Summary => (Manager, Count) switch
    {
        ("none", _)   => "No supported package manager (apt, dnf, zypper) was found.",
        (_, null)     => $"Could not check for {Manager} updates. {Detail}",
        (_, 0)        => $"All packages are up to date ({Manager}).",
        _             => $"{Count} update(s) available"
                         + (Security is > 0 ? $", {Security} of them security update(s)" : "")
                         + $" ({Manager}).",
    };
}

/// <summary>An argv, not a string — so the app is started without shell quoting.</summary>
public sealed record UpdaterApp(string Name, string Program, string[] Args);
