/*
 * Finds, sizes and deletes files in named junk categories under a home folder and a temp folder.
 * Categories returns a macOS-style list of home-relative paths, or a Linux list when LinuxLayout
 * is set. Estimate and Clean both walk each category root through the private Files iterator,
 * which skips links, excluded directories, files newer than the category's age limit and, where
 * required, files the user does not own. Clean also removes empty directories afterwards, except
 * in user-owned-only categories.
 */
namespace CyleTix.Engine.Abstractions.Care;

/// <summary>Safe, explainable cleanup of the categories users actually recognise.</summary>
public sealed record JunkEstimate(JunkCategory Category, long Bytes, int Files);

/// <summary>
/// Failed counts files whose deletion threw an IOException or UnauthorizedAccessException; they are
/// not included in BytesFreed or FilesDeleted.
/// </summary>
public sealed record CleanResult(long BytesFreed, int FilesDeleted, int Failed);

public sealed class JunkCleaner
{
    private readonly string _home, _tmp;
    /// <summary>
    /// This can be overridden with an object initializer and decides which list Categories returns.
    /// </summary>
    public bool LinuxLayout { get; init; } = OperatingSystem.IsLinux();

    public JunkCleaner(string? home = null, string? tempDir = null)
    {
        // When null is passed, the home folder falls back to AppPaths.Home and the temp folder to
        // the system temp path.
        _home = home ?? AppPaths.Home;
        _tmp = tempDir ?? Path.GetTempPath();
    }

    public IReadOnlyList<JunkCategory> Categories()
    {
        if (LinuxLayout) return Linux.LinuxJunk.Categories(_home, _tmp);
        // A new array is built on each call. Categories with a null OlderThan match files of any
        // age.
        return new[]
        {
            new JunkCategory("caches", "App caches",
                "Files apps keep to start faster. They are rebuilt automatically.",
                new[] { P("Library/Caches") }, OlderThan: null) { OwnedByUserOnly = true },

            new JunkCategory("logs", "Log files", "Diagnostic logs written by apps.", new[] { P("Library/Logs") }, OlderThan: TimeSpan.FromDays(7)) { OwnedByUserOnly = true },

            new JunkCategory("temp", "Temporary files", "Temporary files older than 3 days.", new[] { _tmp }, OlderThan: TimeSpan.FromDays(3)) { OwnedByUserOnly = true },

            new JunkCategory("crash", "Crash reports", "Old crash and diagnostic reports.", new[] { P("Library/Logs/DiagnosticReports") }, OlderThan: TimeSpan.FromDays(14)) { OwnedByUserOnly = true },

            new JunkCategory("browser", "Browser caches",
                "Safari, Chrome, Edge, Firefox and Brave download caches (not history, passwords or cookies).",
                new[] { P("Library/Caches/com.apple.Safari"), P("Library/Caches/Google/Chrome"), P("Library/Caches/Microsoft Edge"), P("Library/Caches/Firefox"), P("Library/Caches/BraveSoftware") },
                OlderThan: null),

            new JunkCategory("xcode", "Developer build data", "Xcode DerivedData and old simulator caches.", new[] { P("Library/Developer/Xcode/DerivedData"), P("Library/Developer/CoreSimulator/Caches") }, OlderThan: null),

            new JunkCategory("trash", "Trash", "Items you already moved to the Trash.", new[] { P(".Trash") }, OlderThan: null),
        };
    }

    /// <summary>
    /// If rel is already rooted, Path.Combine returns it unchanged instead of placing it under
    /// _home.
    /// </summary>
    private string P(string rel) => Path.Combine(_home, rel);

    /// <summary>Walk a category's paths, yielding regular files that are safe to remove.
    /// Symlinks are never followed and never deleted — cleaning must not reach outside.</summary>
    private static IEnumerable<FileInfo> Files(JunkCategory c, string root) => Files(root, c.OlderThan, c.Excluded, c.OwnedByUserOnly);
    private static IEnumerable<FileInfo> Files(string root, TimeSpan? olderThan, IReadOnlyList<string> excluded, bool ownedOnly)
    {
        // A missing root yields no files, so a category whose folder does not exist estimates as
        // zero.
        if (!Directory.Exists(root)) yield break;
        if (new DirectoryInfo(root).LinkTarget is not null) yield break; // root itself a link

        // Exclusions are normalised to full paths without a trailing separator and compared
        // ordinally. Only directories are checked against them, and a matching directory is never
        // pushed, so its whole subtree is skipped.
        var skip = new HashSet<string>(excluded.Select(e => Path.TrimEndingDirectorySeparator(Path.GetFullPath(e))), StringComparer.Ordinal);
        // For example, with a 7-day limit, a file last written 8 days ago passes and one written 6
        // days ago is kept. With no limit, the cutoff is DateTime.MaxValue and every file passes.
        var cutoff = olderThan is { } age ? DateTime.UtcNow - age : DateTime.MaxValue;
        // The walk is iterative and depth-first, driven by an explicit stack.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string dir = stack.Pop();
            FileSystemInfo[] entries;
            // A directory that cannot be listed is skipped without counting as a failure.
            try { entries = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (var e in entries)
            {
                if (e.LinkTarget is not null) continue; // symlink, junction or alias
                if (e is DirectoryInfo)
                {
                    if (!skip.Contains(Path.TrimEndingDirectorySeparator(e.FullName))) stack.Push(e.FullName);
                    continue;
                }
                if (e is not FileInfo fi) continue;
                // A file written exactly at the cutoff is kept.
                if (fi.LastWriteTimeUtc >= cutoff) continue;
                if (ownedOnly && !Linux.LinuxNative.OwnedByMe(fi.FullName)) continue;
                yield return fi;
            }
        }
    }

    public JunkEstimate Estimate(JunkCategory c, CancellationToken ct = default)
    {
        long bytes = 0; int files = 0;
        foreach (string root in c.Paths)
            foreach (var f in Files(c, root))
            {
                // break leaves only the current root's loop. Later roots are still opened but stop
                // at their first file, so a cancelled estimate is partial.
                if (ct.IsCancellationRequested) break;
                // Reading Length can throw if the file vanished after it was listed; that file is
                // left out of the totals.
                try { bytes += f.Length; files++; } catch (IOException) { } // raced with another process
            }
        return new JunkEstimate(c, bytes, files);
    }

    /// <summary>Delete only the chosen categories. Stops early if cancelled, keeping what was already removed.</summary>
    public CleanResult Clean(IEnumerable<JunkCategory> cats, CancellationToken ct = default)
    {
        long bytes = 0; int files = 0, failed = 0;
        foreach (var c in cats)
            foreach (string root in c.Paths)
            {
                // The whole root is listed before any deletion starts, so cancellation is checked
                // only between deletions.
                foreach (var f in Files(c, root).ToList())
                {
                    // Cancelling returns the totals so far; files already deleted stay deleted.
                    if (ct.IsCancellationRequested) return new CleanResult(bytes, files, failed);
                    // Length is read before Delete, and bytes are added only after Delete
                    // succeeds.
                    try { long len = f.Length; f.Delete(); bytes += len; files++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
                }

                // Empty directories left behind, except in categories limited to the user's own files.
                if (Directory.Exists(root) && !c.OwnedByUserOnly)
                    foreach (string dir in SafeDirs(root).Where(d => !c.Excluded.Any(x => IsUnderOrSame(d, x))).OrderByDescending(x => x.Length))
                        try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* non-empty or busy */ }
            }

        return new CleanResult(bytes, files, failed);
    }

    private static bool IsUnderOrSame(string path, string root)
    {
        string p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        string r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The appended separator stops "/a/bc" from counting as being under "/a/b".
        return p == r || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static IEnumerable<string> SafeDirs(string root)
    {
        // Reparse points are skipped and inaccessible folders are ignored. ToList runs inside the
        // try so that errors during enumeration are caught, and any such error returns an empty
        // list.
        try { return Directory.EnumerateDirectories(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
