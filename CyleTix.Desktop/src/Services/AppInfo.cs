using System.Reflection;

namespace CyleTix.Desktop.Services;

/// <summary>Identity strings for the app.</summary>
public static class AppInfo
{
    /// <summary>
    /// Linux gets its own display name. macOS and every other OS share the base name.
    /// </summary>
    public static string ProductName =>
        OperatingSystem.IsLinux() ? "CyleTix Total Security for Linux" : "CyleTix Total Security";

    /// <summary>Single version source for this binary: the AssemblyInformationalVersion, with any
    /// build metadata after '+' stripped.</summary>
    public static string Version =>
        typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "1.0.4.1"; // fallback when the attribute is missing

    /// <summary>
    /// Any OS that is neither macOS nor Linux reports "Windows". This string goes into the HTTP
    /// User-Agent.
    /// </summary>
    public static string PlatformName =>
        OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsLinux() ? "Linux"
        : "Windows";

    public const string SupportEmail = "support@shieldsuite.example";
    public const string Website = "https://shieldsuite.example";
    public const string BuyUrl = "https://shieldsuite.example/buy/";
    public const string ManageUrl = "https://my.shieldsuite.example/";
}
