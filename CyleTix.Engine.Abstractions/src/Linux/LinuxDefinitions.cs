using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Linux;

/// Where the virus definitions live. There are two collections:
///
///   system — /var/lib/cyletix/definitions   (root-owned, updated by cyletix-update.service)
///   user   — {AppPaths.DataDir}/Definitions
public static class LinuxDefinitions
{
    public const string DefaultSystemDir = "/var/lib/cyletix/definitions";

    /// Overridable through an environment variable, e.g. for tests.
    public static string SystemDir =>
        Environment.GetEnvironmentVariable("CYLETIX_SYSTEM_DEFS") ?? DefaultSystemDir;

    /// manifest.json's `sequence`, or null when there is no readable manifest.
    /// Bounded: manifests are a few hundred bytes.
    public static long? Sequence(string folder)
    {
        var json = LinuxCommand.ReadText(Path.Combine(folder, "manifest.json"));
        // A missing or unreadable manifest gives null. A manifest over 1 MiB is cut, fails to
        // parse, and also gives null.
        if (json == null)
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only an integral sequence that fits in a long counts. A string, a fraction or a
            // non-object root gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("sequence", out var seq)
                   && seq.TryGetInt64(out var sequence)
                ? sequence
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Exact, case-sensitive match against the root-owned collection, whose
    /// parent directory must not be writable by this process. A caller that
    /// can write there already owns the collection and needs no elevation.
    public static bool IsSystemManaged(string dir, string? systemDir = null)
    {
        if (string.IsNullOrEmpty(dir))
        {
            return false;
        }
        // Both sides are made absolute and lose trailing slashes, so
        // "/var/lib/cyletix/definitions/" matches, while a different letter case does not.
        string sys = Path.GetFullPath(systemDir ?? SystemDir).TrimEnd('/');
        if (!string.Equals(Path.GetFullPath(dir).TrimEnd('/'), sys, StringComparison.Ordinal))
        {
            return false;
        }
        // The root-owned directory's PARENT is probed, so a correctly
        // provisioned subtree counts as managed even before the directory
        // itself has been created by the first update.
        string parent = Path.GetDirectoryName(sys) ?? sys;
        // For the default directory the probe goes into /var/lib/cyletix. The process id in its
        // name keeps concurrent checks from colliding.
        try
        {
            // DeleteOnClose so the probe file never outlives the check.
            using var probe = File.Create(
                Path.Combine(parent, ".pav-write-probe-" + Environment.ProcessId),
                bufferSize: 1, FileOptions.DeleteOnClose);
            // The probe succeeded: this process already owns the tree.
            return false;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException)
        {
            // Any failure counts as managed, including a parent that does not exist.
            return true;
        }
    }

    /// Starts the elevated definitions update service through pkexec.
    public static Task<(bool Ok, string Message)> RunSystemUpdateAsync() =>
        LinuxCommand.PkexecAsync(
            "systemctl", "start", "cyletix-update.service");

    /// The folder to load definitions from: the collection with the higher
    /// manifest sequence, the system one on a tie; null when neither has a
    /// manifest.
    public static string? EffectiveDir(string? systemDir = null, string? userDir = null)
    {
        // Explicit arguments override the environment variable and the data directory, so tests
        // can supply both folders.
        string sys = systemDir ?? SystemDir;
        string user = userDir ?? Path.Combine(AppPaths.DataDir, "Definitions");
        long? systemSequence = Sequence(sys);
        long? userSequence = Sequence(user);
        if (systemSequence is null && userSequence is null)
        {
            return null;
        }
        // -1 stands for a missing manifest. Example: system 41 and user 42 load the user folder,
        // 42 and 42 load the system folder, and user 5 with no system manifest loads the user
        // folder.
        return (userSequence ?? -1L) > (systemSequence ?? -1L) ? user : sys;
    }
}
