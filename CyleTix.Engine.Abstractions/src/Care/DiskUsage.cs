using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Engine.Abstractions.Care;

public sealed record FolderUsage(string Name, string Path, long Bytes);
public sealed record DiskSummary(string Name, string MountPoint, long Total, long Free);

/// <summary>
/// Where the disk went. Sizes are computed on demand, never as part of a scan —
/// walking a whole home directory for accounting would slow every scan down.
/// </summary>
public static class DiskUsage
{
    public static IReadOnlyList<DiskSummary> Volumes()
    {
        if (OperatingSystem.IsLinux()) return LinuxMounts.Volumes(null);
        var result = new List<DiskSummary>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.TotalSize < 1_000_000_000L) continue; // below 1 GB = the ~500 MB APFS preboot volume et al
                var mount = d.Name.TrimEnd('/');
                // The root volume counts as the system disk.
                bool isSystem = d.Name == "/" || mount == "/System/Volumes/Data";
                bool isExternal = mount.StartsWith("/Volumes/", StringComparison.Ordinal)
                               || mount.StartsWith("/media/", StringComparison.Ordinal);
                // Only the system disk and removable or mounted volumes are listed.
                if (!isSystem && !isExternal) continue;
                // The read-only System snapshot and the Data volume are the same disk; show one.
                if (mount == "/System/Volumes/Data") continue;
                result.Add(new DiskSummary(
                    Name: d.Name == "/" ? "Macintosh HD" : Path.GetFileName(mount),
                    MountPoint: d.Name,
                    Total: d.TotalSize,
                    Free: d.AvailableFreeSpace));
            }
            catch (IOException) { }
        }
        return result;
    }

    /// <summary>
    /// Returns bytes found so far on cancellation, and 0 for a missing or unreadable root; symlinks
    /// are skipped so nothing is counted twice or followed outside.
    /// </summary>
    public static long FolderSize(string path, CancellationToken ct = default)
    {
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            }))
            {
                if (ct.IsCancellationRequested) break;
                // A file can vanish between enumeration and reading its length.
                try { total += f.Length; } catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>The user-visible breakdown, largest first. Each item walks its own subtree.</summary>
    public static IReadOnlyList<FolderUsage> HomeFolders(string? home = null, CancellationToken ct = default)
    {
        home ??= AppPaths.Home;
        if (OperatingSystem.IsLinux()) return LinuxMounts.HomeFolders(home, ct);
        var names = new[]
        {
            "Downloads", "Documents", "Desktop", "Pictures", "Movies", "Music",
            "Library/Caches", "Library/Application Support", ".Trash"
        };
        // Folders that don't exist are left out rather than shown as zero.
        var dirs = names.Select(n => Path.Combine(home, n)).Where(Directory.Exists);
        // The walks are independent and I/O-bound, so they run in parallel.
        return [.. dirs.AsParallel().WithCancellation(ct).Select(p => new FolderUsage(
                Name: p.EndsWith(".Trash") ? "Trash" : Path.GetFileName(p) == "Caches" ? "App caches" : Path.GetFileName(p),
                Path: p,
                Bytes: FolderSize(p, ct)))
            .OrderByDescending(f => f.Bytes)];
    }
}
