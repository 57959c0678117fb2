using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using CyleTix.Engine.Abstractions.Care;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>One line of /proc/mounts — kernel-documented whitespace format, escapes per mangle_path().</summary>
public sealed record MountEntry(string Device, string MountPoint, string FsType, string Options);

/// <summary>Pure parsing + discovery for "what is this machine's user data, and where does it live".</summary>
public static class LinuxMounts
{
    /// <summary>Real disk filesystems — everything else (proc, sysfs, tmpfs, squashfs, fuse.*...) is plumbing.</summary>
    public static readonly HashSet<string> DiskFileSystems = new(StringComparer.Ordinal)
    {
        "ext2", "ext3", "ext4", "xfs", "btrfs", "vfat", "exfat", "ntfs", "ntfs3", "fuseblk",
        "f2fs", "jfs", "reiserfs", "zfs", "hfsplus", "msdos",
    };

    /// <summary>fstab octal escapes (\040 = space) — stdlib has no API for it.</summary>
    public static string Unescape(string s)
    {
        if (!s.Contains('\\')) return s;
        var b = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // Only a backslash followed by exactly three octal digits is decoded, e.g. "a\040b"
            // becomes "a b". Anything else is copied as-is.
            if (s[i] == '\\' && IsOct(s, i + 1))
            {
                b.Append((char)Convert.ToInt32(s.Substring(i + 1, 3), 8));
                // Together with the loop's i++, this skips the backslash and its three digits.
                i += 3;
            }
            else b.Append(s[i]);
        }
        return b.ToString();
    }

    private static bool IsOct(string s, int at) => at + 3 <= s.Length && s.Substring(at, 3).All(c => c is >= '0' and <= '7');

    public static IReadOnlyList<MountEntry> ParseProcMounts(string text)
    {
        var list = new List<MountEntry>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            // Spaces inside fields are stored as \040, so splitting on spaces is safe and
            // unescaping happens afterwards. Lines with fewer than four fields, such as blank
            // ones, are skipped.
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 4) list.Add(new MountEntry(Unescape(f[0]), Unescape(f[1]), f[2], f[3]));
        }
        return list;
    }

    /// <summary>
    /// The user-data volumes: real disk filesystems mounted where people keep data. Bind/overlay re-mounts of the same
    /// device (snap, redirects) collapse to the real one; ordering is "/" then "/home" then the rest.
    /// </summary>
    public static IReadOnlyList<MountEntry> UserVolumes(IEnumerable<MountEntry> mounts)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var picked = new List<MountEntry>();
        foreach (var m in mounts)
        {
            if (!DiskFileSystems.Contains(m.FsType)) continue;
            var p = m.MountPoint;
            var interesting = p is "/" or "/home" || p.StartsWith("/media/", StringComparison.Ordinal)
                || p.StartsWith("/run/media/", StringComparison.Ordinal) || p.StartsWith("/mnt/", StringComparison.Ordinal)
                || p == "/mnt" || p.StartsWith("/data", StringComparison.Ordinal);
            // The first mount of a device wins, so the /proc/mounts order decides which mount
            // point represents it. Deduplication happens before sorting.
            if (interesting && seen.Add(m.Device)) picked.Add(m);
        }
        return picked.OrderBy(m => m.MountPoint == "/" ? 0 : m.MountPoint == "/home" ? 1 : 2).ThenBy(m => m.MountPoint, StringComparer.Ordinal).ToList();
    }

    public static string DisplayName(string mountPoint) => mountPoint switch
    {
        "/" => "System (/)",
        "/home" => "Home (/home)",
        _ => Path.GetFileName(mountPoint.TrimEnd('/')) is { Length: > 0 } leaf ? leaf + " (" + mountPoint + ")" : mountPoint,
    };

    /// <summary>What Care's drive picker lists on Linux: the user-data volumes that are actually ready, with real numbers.</summary>
    public static IReadOnlyList<DiskSummary> Volumes(string? procMounts = null)
    {
        var text = procMounts ?? LinuxCommand.ReadText("/proc/mounts", 1 << 20);
        if (text is null) return Array.Empty<DiskSummary>();
        var list = new List<DiskSummary>();
        foreach (var m in UserVolumes(ParseProcMounts(text)))
        {
            try
            {
                var info = new DriveInfo(m.MountPoint);
                // Mounts that aren't ready or report no size are left out. The catch below skips
                // one failing mount instead of failing the whole list.
                if (!info.IsReady || info.TotalSize <= 0) continue;
                // Total is what this user can fill (used + available), as df counts it: blocks
                // reserved for root are neither used nor free, and can be a large share.
                var usable = info.TotalSize - (info.TotalFreeSpace - info.AvailableFreeSpace);
                list.Add(new DiskSummary(DisplayName(m.MountPoint), m.MountPoint, usable, info.AvailableFreeSpace));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return list;
    }

    /// <summary>~/.config/user-dirs.dirs handling: "XDG_DOWNLOAD_DIR=\"$HOME/Downloads\"" pairs, $HOME expanded.</summary>
    public static IReadOnlyDictionary<string, string> ParseUserDirs(string text, string home)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in OsRelease.ParseKeyValues(text))
        {
            if (!kv.Key.StartsWith("XDG_", StringComparison.Ordinal) || !kv.Key.EndsWith("_DIR", StringComparison.Ordinal)) continue;
            var val = kv.Value.Replace("${HOME}", home).Replace("$HOME", home);
            // Relative values are resolved against home.
            if (!val.StartsWith('/')) val = Path.Combine(home, val);
            // "XDG_DOWNLOAD_DIR" becomes the key "DOWNLOAD".
            d[kv.Key[4..^4]] = val;
        }
        return d;
    }

    /// <summary>The user's folders to offer in Care, with XDG localization honored and sensible fallbacks (Music/Videos/Pictures may not exist).</summary>
    public static IReadOnlyList<(string Name, string Path)> HomeFolderList(string home)
    {
        var dirs = LinuxCommand.ReadText(Path.Combine(home, ".config", "user-dirs.dirs"), 1 << 16) is { } t ? ParseUserDirs(t, home) : new Dictionary<string, string>();
        string Xdg(string key, string fallback) => dirs.TryGetValue(key, out var p) ? p : Path.Combine(home, fallback);
        // Entries that resolve to home itself are dropped, so home never shows up as a single
        // folder.
        return new List<(string, string)>
        {
            ("Downloads", Xdg("DOWNLOAD", "Downloads")),
            ("Documents", Xdg("DOCUMENTS", "Documents")),
            ("Pictures", Xdg("PICTURES", "Pictures")),
            ("Videos", Xdg("VIDEOS", "Videos")),
            ("Music", Xdg("MUSIC", "Music")),
            ("Desktop", Xdg("DESKTOP", "Desktop")),
            ("Cache (.cache)", Path.Combine(home, ".cache")),
            ("Trash", Path.Combine(home, ".local", "share", "Trash")),
        }.Where(x => Path.TrimEndingDirectorySeparator(x.Item2) != Path.TrimEndingDirectorySeparator(home)).Distinct().ToList();
    }

    /// <summary>
    /// Only existing folders are sized, in parallel, largest first. Cancelling throws
    /// OperationCanceledException.
    /// </summary>
    public static IReadOnlyList<FolderUsage> HomeFolders(string home, CancellationToken ct = default) =>
        HomeFolderList(home).Where(x => Directory.Exists(x.Path)).AsParallel().WithCancellation(ct)
            .Select(x => new FolderUsage(x.Name, x.Path, DiskUsage.FolderSize(x.Path, ct))).OrderByDescending(f => f.Bytes).ToList();
}

/// <summary>Freedesktop .desktop entries: read for autostart/security-audit, surgically rewritten for "disable" — which for autostart is
/// NOT removal (our XDG user copy shadows the /etc one) but the same-named file with Hidden=true in ~/.config/autostart.</summary>
public static class DesktopEntry
{
    public const string Group = "[Desktop Entry]";

    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        var inGroup = false;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length == 0 || l[0] == '#') continue;
            if (l[0] == '[') { inGroup = l == Group; continue; }
            if (!inGroup) continue;
            var eq = l.IndexOf('=');
            // Only keys in [Desktop Entry] are read, and the first occurrence of a key wins.
            if (eq > 0) d.TryAdd(l[..eq].Trim(), l[(eq + 1)..].Trim());
        }
        return d;
    }

    public static bool IsTrue(IReadOnlyDictionary<string, string> d, string key) => d.TryGetValue(key, out var v) && v.Equals("true", StringComparison.OrdinalIgnoreCase);
    public static bool IsFalse(IReadOnlyDictionary<string, string> d, string key) => d.TryGetValue(key, out var v) && v.Equals("false", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing key counts as enabled. Only Hidden=true or X-GNOME-Autostart-enabled=false
    /// disables, compared case-insensitively.
    /// </summary>
    public static bool AutostartEnabled(IReadOnlyDictionary<string, string> d) => !IsTrue(d, "Hidden") && !IsFalse(d, "X-GNOME-Autostart-enabled");

    /// <summary>Apply key changes to the [Desktop Entry] group without disturbing anything else — comments, other groups,
    /// key order; lines are always written with LF endings. A null value removes the key.</summary>
    public static string SetKeys(string text, IReadOnlyDictionary<string, string> changes)
    {
        var lines = text.Replace("\r", "").Split('\n').ToList();
        // The final newline leaves an empty last element; drop it so the join below doesn't add a
        // second blank line each round trip.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        var g = lines.FindIndex(l => l.Trim() == Group);
        // With no group header, one is created at the top and new keys are added under it.
        if (g < 0) { lines.Insert(0, Group); g = 0; }
        // The group ends at the next line starting with '[', or at end of text.
        var end = lines.FindIndex(g + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        var pending = new Dictionary<string, string>(changes, StringComparer.Ordinal);
        // Walk backwards so RemoveAt never shifts a line that hasn't been visited yet.
        for (var i = end - 1; i > g; i--)
        {
            var t = lines[i].Trim();
            var eq = t.IndexOf('=');
            if (t.StartsWith('#') || eq <= 0) continue;
            var key = t[..eq].Trim();
            if (!changes.TryGetValue(key, out var v)) continue;
            // Iterating bottom-up, the last occurrence of a changed key is rewritten and any
            // earlier duplicates are deleted because the key has left pending; a null value
            // deletes every occurrence. Decrementing end keeps it just past the group.
            if (v is null || !pending.ContainsKey(key)) { lines.RemoveAt(i); end--; }
            else { lines[i] = key + "=" + v; pending.Remove(key); }
        }
        var at = end;
        while (at > g + 1 && lines[at - 1].Trim().Length == 0) at--;
        // Keys that matched no existing line are appended, skipping removals.
        foreach (var kv in pending.Where(p => p.Value is not null)) lines.Insert(at++, kv.Key + "=" + kv.Value);
        return string.Join('\n', lines) + "\n";
    }
}

/// <summary>One row of `systemctl list-unit-files`.</summary>
public sealed record UnitFileEntry(string Unit, string State, string Preset);
