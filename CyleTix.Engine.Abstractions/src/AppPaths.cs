/*
 * Resolves the per-user data root and its subfolders, creating each on access and, outside
 * Windows, narrowing it to owner-only permissions. DataDir uses the CYLETIX_DATA_DIR variable
 * first, then a platform default. Sub, the folder properties and the file paths all build on
 * DataDir, so every read of them touches the disk. WriteAtomic writes a file next to its target
 * and then renames it over the target.
 */
using System.Runtime.InteropServices;

namespace CyleTix.Engine.Abstractions;

public static class AppPaths
{
    public const string DataDirVar = "CYLETIX_DATA_DIR";

    /// <summary>The live data root on every platform.
    /// <c>XDG_DATA_HOME</c> is only consulted on Linux.</summary>
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable(DataDirVar);
            // A variable that is empty or only whitespace falls through to the platform default,
            // the same as an unset one.
            if (string.IsNullOrWhiteSpace(dir))
            {
                if (OperatingSystem.IsMacOS())
                    dir = Path.Combine(Home, "Library", "Application Support", "CyleTix");
                else if (OperatingSystem.IsLinux())
                {
                    // An empty XDG_DATA_HOME counts as unset, giving ~/.local/share/cyletix.
                    var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
                    dir = Path.Combine(
                        xdg.Length > 0 ? xdg : Path.Combine(Home, ".local", "share"),
                        "cyletix");
                }
                else
                    dir = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "CyleTix");
            }
            // This runs on every read, so a deleted root is recreated and restricted again;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir); Restrict(dir);
            return dir;
        }
    }

    /// <summary>The current user's profile directory.</summary>
    public static string Home
    {
        get
        {
            return Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile);
        }
    }

    public static string Sub(string name)
    {
        var d = Path.Combine(DataDir, name); Directory.CreateDirectory(d); Restrict(d); return d;
    }
    public static string VaultDir => Sub("Quarantine");
    public static string DefinitionsDir => Sub("Definitions");
    public static string LogsDir => Sub("Logs");
    /// <summary>
    /// Unlike the folders, these are only paths; nothing here creates the files.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string LicenceFile => Path.Combine(DataDir, "licence.json");

    public static void Restrict(string path)
    {
        // Directories get owner read/write/execute and files owner read/write. IO and access
        // errors are ignored, so a failed mode change never throws to the caller.
        if (OperatingSystem.IsWindows()) return;
        try
        {
            if (Directory.Exists(path)) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            else if (File.Exists(path))  File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Atomic write: temp file then rename, so a crash mid-write never leaves
    /// a truncated settings/licence file.</summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        // The random suffix and CreateNew keep concurrent writers from sharing a temp file;
        // CreateNew throws if that name already exists.
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes); fs.Flush(flushToDisk: true);
        }
        Restrict(tmp);                       // restrict the temp BEFORE it receives the destination path
        File.Move(tmp, path, overwrite: true);
    }
}
