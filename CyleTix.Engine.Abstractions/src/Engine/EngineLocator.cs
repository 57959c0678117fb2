using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Engine.Abstractions.Engine;

/// <summary>
/// Engine discovery. Order: CYLETIX_PAVSCAN → Linux install path → engine/ next
/// to the executable → per-OS well-known install paths → on PATH. If nothing real
/// is found the caller gets TestStubEngine.
/// </summary>
public static class EngineLocator
{
    public const string EnvVar = "CYLETIX_PAVSCAN";

    public static IEnumerable<string> Candidates()
    {
        var env = Environment.GetEnvironmentVariable(EnvVar);
        // The override is not checked for existence here; FindPavScan skips it if the file is
        // absent.
        if (!string.IsNullOrWhiteSpace(env)) yield return env;

        var exe = OperatingSystem.IsWindows() ? "pavscan.exe" : "pavscan";
        var baseDir = AppContext.BaseDirectory;

        // Real install location first.
        if (OperatingSystem.IsLinux()) yield return "/opt/cyletix/engine/pavscan";

        yield return Path.Combine(baseDir, "engine", exe);  // bundled layout
        yield return Path.Combine(baseDir, exe);            // engine next to host

        if (OperatingSystem.IsMacOS())
        {
            yield return "/Library/Application Support/CyleTix/engine/pavscan";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library/Application Support/CyleTix/engine/pavscan");
        }
        if (OperatingSystem.IsLinux())
        {
            yield return "/opt/cyletix/bin/pavscan";
            yield return "/usr/lib/cyletix/pavscan";
        }

        // PATH entries are searched last; empty entries are skipped and an unset PATH adds
        // nothing.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                 .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir, exe);
    }

    /// <summary>
    /// Candidates are produced lazily and the first existing file wins, so their order sets
    /// priority.
    /// </summary>
    public static string? FindPavScan() => Candidates().FirstOrDefault(File.Exists);

    /// <summary>Returns the best available engine. isTestEngine=true when no real pavscan found.</summary>
    public static IScanEngine Create(out bool isTestEngine)
    {
        var real = FindPavScan();
        // True exactly when no candidate file exists.
        isTestEngine = real is null;
        // A definitions directory is set only on Linux.
        return real is not null
            ? new PavScanCliEngine(real) { DefinitionsDir = OperatingSystem.IsLinux() ? LinuxDefinitions.EffectiveDir() : null }
            : new TestStubEngine();
    }
}
