using System.Text;
using CyleTix.Engine.Abstractions.Care;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Linux starting applications, from the two places Linux keeps them: XDG autostart entries
/// (.desktop files, including the ones installed for everyone) and systemd services that are enabled.
///
/// <para>Every <see cref="SetEnabled"/> says plainly what it did. A per-user (systemd user instance)
/// service is switched with <c>systemctl --user enable</c> or <c>disable</c>, with no privilege
/// escalation. Switching an autostart entry off only writes a file inside your own autostart folder
/// that shadows the packaged one — no package file is modified or deleted, and the packaged entry
/// applies again once that file is removed. Services of the whole system are shown but not switched:
/// they need an administrator, and this class never runs <c>sudo</c> on someone's behalf.</para>
/// </summary>
public sealed class LinuxStartupManager : IStartupManager
{
    public bool UseSystemctl { get; set; } = true;
    public bool IncludeSystemServices { get; set; } = true;

    /// <summary>Marker written into a shadow entry that Disable created itself (there was no user file before). Lets the Enable path recognise its own file and remove it without guessing.</summary>
    public const string OverrideMarker = "X-CyleTix-Override";
    /// <summary>Marker written when Disable hid an autostart file the user already had, so the Enable path can undo exactly that and no more.</summary>
    public const string DisabledMarker = "X-CyleTix-Disabled";

    private readonly string _home;
    private readonly string _userAutostart;
    private readonly string[] _systemAutostart;

    public LinuxStartupManager(string? home = null, string? userAutostartDir = null, string[]? systemAutostartDirs = null)
    {
        _home = home ?? AppPaths.Home;
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // XDG_CONFIG_HOME is honoured only when no home was passed in. An explicit home always
        // puts the config folder under that home.
        var config = xdg is { Length: > 0 } && home == null ? xdg : Path.Combine(_home, ".config");
        _userAutostart = userAutostartDir ?? Path.Combine(config, "autostart");
        _systemAutostart = systemAutostartDirs ?? new[] { "/etc/xdg/autostart" };
    }

    public string UserAutostartDir => _userAutostart;

    /// <summary>Every unit file from <c>systemctl list-unit-files --no-legend</c>: UNIT, STATE, PRESET.</summary>
    public static IReadOnlyList<UnitFileEntry> ParseUnitFiles(string text)
    {
        var list = new List<UnitFileEntry>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var cols = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than two columns, a first column without a dot, or the UNIT header
            // are skipped. PRESET is null when the third column is absent.
            if (cols.Length < 2 || !cols[0].Contains('.') || cols[0] == "UNIT") continue;
            list.Add(new UnitFileEntry(cols[0], cols[1], cols.Length > 2 ? cols[2] : null));
        }
        return list;
    }

    /// <summary>The <c>ExecStart=</c> command of a unit file (with systemd's escape prefixes removed).</summary>
    public static string ExecStartOf(string unitText)
    {
        foreach (var raw in unitText.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            // An empty "ExecStart=" line is skipped, so the first ExecStart with a command wins.
            // For example, "ExecStart=-/usr/bin/foo" gives "/usr/bin/foo".
            if (!line.StartsWith("ExecStart=", StringComparison.Ordinal) || line.Length <= 10) continue;
            return line[10..].TrimStart('@', '-', ':', '+', '!');
        }
        return "";
    }

    public IReadOnlyList<StartupItem> List()
    {
        var all = new List<StartupItem>();
        all.AddRange(Autostart());
        if (UseSystemctl)
        {
            all.AddRange(UserUnits());
            if (IncludeSystemServices) all.AddRange(SystemUnits());
        }
        // Items are ordered by scope first, then by label ignoring case.
        return all.OrderBy(i => i.Scope).ThenBy(i => i.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> DesktopFiles(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        // An unreadable folder counts as empty, so one bad directory does not fail the whole
        // listing.
        try { return Directory.GetFiles(dir, "*.desktop"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    public IReadOnlyList<StartupItem> Autostart()
    {
        // Your own file with the same name shadows the packaged one (you cannot edit the packaged one).
        var userByName = DesktopFiles(_userAutostart).ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.Ordinal);
        var items = new List<StartupItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var dir in _systemAutostart)
            foreach (var file in DesktopFiles(dir))
            {
                var name = Path.GetFileName(file);
                // A file name is taken from the first system folder that has it. The order of
                // _systemAutostart therefore decides which packaged copy is used.
                if (!seen.Add(name)) continue;
                var txt = LinuxCommand.ReadText(file, 256 * 1024);
                if (txt == null) continue;
                var entry = DesktopEntry.Parse(txt);
                var enabled = DesktopEntry.AutostartEnabled(entry);
                var defining = file;
                if (userByName.TryGetValue(name, out var user))
                {
                    var userTxt = LinuxCommand.ReadText(user, 256 * 1024);
                    if (userTxt != null)
                    {
                        var userEntry = DesktopEntry.Parse(userTxt);
                        // Whether the entry is on comes from the user file alone. In the merged
                        // entry, the user's keys replace the packaged ones, so Name and Exec come
                        // from the user file when it sets them.
                        enabled = DesktopEntry.AutostartEnabled(userEntry);
                        defining = user;
                        entry = Merge(entry, userEntry);
                    }
                }
                // An entry you switched off in your own file is still listed, so it can be
                // switched back on.
                if (!enabled && defining == file) continue;   // switched off by the packaged entry itself: nothing starts, nothing to show
                items.Add(Item(entry, name, defining, StartupScope.AllUsers, enabled, "Autostart (all users)",
                    "All users — switching it off affects only you"));
            }

        // Your own entries, not shadowing a packaged file: your own programs that start when you log in.
        foreach (var (name, file) in userByName)
        {
            // Names already handled as packaged entries are skipped, so a shadowing file is listed
            // once.
            if (seen.Contains(name)) continue;
            var txt = LinuxCommand.ReadText(file, 256 * 1024);
            if (txt == null) continue;
            var entry = DesktopEntry.Parse(txt);
            items.Add(Item(entry, name, file, StartupScope.User, DesktopEntry.AutostartEnabled(entry),
                "Autostart", "This user"));
        }
        return items;
    }

    private static Dictionary<string, string> Merge(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
    {
        var r = new Dictionary<string, string>(a, StringComparer.Ordinal);
        foreach (var (k, v) in b) r[k] = v;
        return r;
    }

    /// <summary>A startup item from a parsed .desktop entry.</summary>
    private static StartupItem Item(IReadOnlyDictionary<string, string> d, string file, string path,
        StartupScope scope, bool enabled, string kind, string scopeNote)
    {
        // A missing or empty Name falls back to the file name without ".desktop".
        var name = d.TryGetValue("Name", out var n) && n.Length > 0 ? n : Path.GetFileNameWithoutExtension(file);
        var command = d.TryGetValue("Exec", out var x) ? x : "";
        return new StartupItem(name, command, path, scope, enabled, true, kind)
        {
            Toggle = true,
            ScopeNote = scopeNote,
        };
    }

    private IEnumerable<StartupItem> UserUnits()
    {
        var r = LinuxCommand.Run("systemctl", new[] { "--user", "list-unit-files", "--type=service", "--no-legend", "--no-pager" }, 8000);
        if (r is null || !r.Ok) yield break;
        var userDir = Path.Combine(_home, ".config", "systemd", "user");
        foreach (var u in ParseUnitFiles(r.StdOut))
        {
            // Only enabled units are listed, plus your own disabled ones under
            // ~/.config/systemd/user so they can be re-enabled. Packaged disabled units are left
            // out. This folder ignores XDG_CONFIG_HOME.
            if (u.State != "enabled" && !(u.State == "disabled" && File.Exists(Path.Combine(userDir, u.Unit)))) continue;
            // Template units need an instance name before they can be enabled.
            if (u.Unit.Contains('@')) continue;                               // templates
            var own = Path.Combine(userDir, u.Unit);
            var owned = File.Exists(own);
            var text = owned ? LinuxCommand.ReadText(own, 128 * 1024) : FindUnitText(u.Unit, user: true);
            // The label is the unit name without ".service". SetEnabled appends ".service" again
            // to rebuild the unit name.
            yield return new StartupItem(u.Unit.Replace(".service", ""), text != null ? ExecStartOf(text) : "", owned ? own : u.Unit,
                StartupScope.User, u.State == "enabled", true, "systemd user service")
            {
                Toggle = true,
                ScopeNote = owned ? "This user (your own service)" : "This user (installed by a package)",
            };
        }
    }

    private static IEnumerable<StartupItem> SystemUnits()
    {
        var r = LinuxCommand.Run("systemctl", new[] { "list-unit-files", "--type=service", "--state=enabled", "--no-legend", "--no-pager" }, 8000);
        if (r is null || !r.Ok) yield break;
        foreach (var u in ParseUnitFiles(r.StdOut))
        {
            // The state is checked again here, even though the command already asked for enabled
            // units only.
            if (u.State != "enabled" || u.Unit.Contains('@')) continue;
            var text = FindUnitText(u.Unit, user: false);
            yield return new StartupItem(u.Unit.Replace(".service", ""), text != null ? ExecStartOf(text) : "", u.Unit,
                StartupScope.System, true, true, "System service")
            {
                Toggle = false,
                ScopeNote = "System service (read-only — needs an administrator)",
            };
        }
    }

    private static string? FindUnitText(string unit, bool user)
    {
        // /etc is searched first, so an administrator's copy of a unit wins over the vendor copy.
        var dirs = user
            ? new[] { "/etc/systemd/user", "/usr/lib/systemd/user", "/lib/systemd/user", "/usr/local/lib/systemd/user" }
            : new[] { "/etc/systemd/system", "/usr/lib/systemd/system", "/lib/systemd/system", "/usr/local/lib/systemd/system" };
        foreach (var d in dirs)
        {
            var t = LinuxCommand.ReadText(Path.Combine(d, unit), 128 * 1024);
            if (t != null) return t;
        }
        return null;
    }

    public (bool Success, string Message) SetEnabled(StartupItem item, bool enable)
    {
        if (!item.CanToggle)
            return (false, "System services can only be changed by an administrator (sudo systemctl disable <name>).");
        if (item.Kind == "systemd user service")
        {
            var unit = item.Label + ".service";
            if (!UseSystemctl) return (false, "systemctl is not available.");
            // Per-user instance: no privileges needed.
            var r = LinuxCommand.Run("systemctl", new[] { "--user", enable ? "enable" : "disable", unit }, 10000);
            if (r is null) return (false, "systemctl is not available.");
            if (!r.Ok) return (false, "systemctl: " + LinuxCommand.FirstLine(r.StdErr));
            // Enabling does not start the service now; it only affects the next login.
            return (true, item.Label + (enable ? " will start at login again." : " will no longer start at login."));
        }
        // IO and permission errors become a failure message instead of an exception.
        try { return SetAutostart(item, enable); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (false, ex.Message); }
    }

    private (bool Ok, string Message) SetAutostart(StartupItem item, bool enable)
    {
        // Only the file name is used, so the user path is the same whichever file defined the
        // item.
        var name = Path.GetFileName(item.PlistPath);
        var userPath = Path.Combine(_userAutostart, name);
        // A linked file is left as it is: nothing is written through the link or over it.
        if (File.Exists(userPath) && new FileInfo(userPath).LinkTarget != null)
            return (false, "This entry is a symbolic link; CyleTix does not change linked files.");
        var systemPath = _systemAutostart.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
        var userTxt = File.Exists(userPath) ? File.ReadAllText(userPath) : null;

        if (!enable)
        {
            var packaged = userTxt ?? (systemPath != null ? File.ReadAllText(systemPath) : null)
                ?? throw new IOException("The entry no longer exists.");
            var hide = new Dictionary<string, string> { ["Hidden"] = "true", ["X-GNOME-Autostart-enabled"] = "false" };
            // With no user file, the new file is wholly ours and gets OverrideMarker. An existing
            // user file gets DisabledMarker, unless it already carries OverrideMarker. A second
            // Disable therefore keeps the file deletable.
            if (userTxt == null) hide[OverrideMarker] = "true";
            else if (!DesktopEntry.Parse(userTxt).ContainsKey(OverrideMarker)) hide[DisabledMarker] = "true";
            // The folder may not exist yet on a fresh account.
            Directory.CreateDirectory(_userAutostart);
            AppPaths.WriteAtomic(userPath, Encoding.UTF8.GetBytes(DesktopEntry.SetKeys(packaged, hide)));
            return (true, item.Label + " will no longer start when you log in.");
        }

        // Enabling: undo only what we wrote — so that our own Disable can always be reproduced as the exact opposite.
        if (userTxt == null) return (true, "No change."); // nothing of ours in this file
        var d = DesktopEntry.Parse(userTxt);
        // If the packaged entry is gone, the file is kept and only stripped of the flags below.
        // Deleting it would remove the entry altogether.
        if (d.ContainsKey(OverrideMarker) && systemPath != null)
        {
            File.Delete(userPath);
            return (true, item.Label + " will start at login again.");
        }
        var changes = new Dictionary<string, string?>
        {
            ["Hidden"] = null, ["X-GNOME-Autostart-enabled"] = null,
            [DisabledMarker] = null, [OverrideMarker] = null,
        };
        // Hidden=true with no DisabledMarker was set by the file itself, or by an override whose
        // packaged entry is gone. Writing Hidden=false keeps it explicitly on.
        if (DesktopEntry.IsTrue(d, "Hidden") && !d.ContainsKey(DisabledMarker)) changes["Hidden"] = "false";
        AppPaths.WriteAtomic(userPath, Encoding.UTF8.GetBytes(DesktopEntry.SetKeys(userTxt, changes)));
        return (true, item.Label + " will start at login again.");
    }
}

/// <summary>CyleTix starting by itself at login of this user, through a plain autostart entry in this account.</summary>
public static class AppAutostart
{
    public const string FileName = "cyletix.desktop";

    public static string FilePath(string? home = null) =>
        Path.Combine(home ?? AppPaths.Home, ".config", "autostart", FileName);

    public static bool IsEnabled(string? home = null)
    {
        var t = LinuxCommand.ReadText(FilePath(home), 64 * 1024);
        // A missing or unreadable file counts as off.
        return t != null && DesktopEntry.AutostartEnabled(DesktopEntry.Parse(t));
    }

    /// <summary>The executable to run at login: the packaged binary when found, otherwise the one running now (a development test or a portable copy both produce a valid entry).</summary>
    public static string DefaultExec()
    {
        // The packaged binary is preferred even when another copy is running.
        if (File.Exists("/usr/bin/cyletix")) return "/usr/bin/cyletix";
        var p = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(p)) return p!;
        // A bare name is resolved through PATH at login.
        return "cyletix";
    }

    /// <summary>Our own .desktop: marked for autostart via the XDG flags, with an Exec containing a space put in quotes.</summary>
    public static string Build(string exec)
    {
        // Only a path with a space is quoted and escaped. For example, /opt/My App/cyletix
        // becomes "/opt/My App/cyletix".
        var quoted = exec.Contains(' ') ? "\"" + exec.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : exec;
        // The trailing empty element ends the file with a newline.
        return string.Join('\n', new[]
        {
            "[Desktop Entry]",
            "Type=Application",
            "Name=CyleTix Total Security",
            "Comment=Antivirus protection for this computer",
            "Exec=" + quoted,
            "Icon=cyletix",
            "Terminal=false",
            "X-GNOME-Autostart-enabled=true",
            "X-GNOME-Autostart-Delay=10",
            "",
        });
    }

    /// <summary>Turn starting at login on or off. Off removes our own file. On writes the file above.</summary>
    public static void Set(bool on, string? exec = null, string? home = null)
    {
        var path = FilePath(home);
        if (!on)
        {
            // Removing is a no-op when the file is absent, and it only touches our own file name.
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        // The autostart folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AppPaths.WriteAtomic(path, Encoding.UTF8.GetBytes(Build(exec ?? DefaultExec())));
    }
}
