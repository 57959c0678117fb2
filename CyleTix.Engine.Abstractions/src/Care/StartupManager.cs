/*
 * Lists launchd property-list files from the user, all-users and daemon directories as startup
 * items, and toggles user-level ones by moving the plist between the user agents folder and a
 * disabled subfolder. List runs each directory through Parse, which reads XML plists directly and
 * binary ones through plutil on macOS. SetEnabled moves the file and, on macOS, unloads or loads
 * it with launchctl in the user's GUI domain.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

namespace CyleTix.Engine.Abstractions.Care;

/// <summary>
/// Startup-item control. Enabling/disabling a launch agent done by *moving* its plist
/// rather than removing it — fully reversible; we never delete anything the user had.
/// </summary>
public sealed class StartupManager(
    string? userAgentsDir = null, string[]? allUsersAgentDirs = null, string[]? daemonDirs = null) : IStartupManager
{
    /// <summary>
    /// Constructor arguments replace these directories, so every scan and move follows the paths
    /// passed in.
    /// </summary>
    private readonly string _userAgents = userAgentsDir ?? Path.Combine(AppPaths.Home, "Library", "LaunchAgents");
    private readonly string[] _allUsersAgents = allUsersAgentDirs ?? ["/Library/LaunchAgents"];
    private readonly string[] _daemons = daemonDirs ?? ["/Library/LaunchDaemons"];
    /// <summary>
    /// The disabled folder sits inside the user agents folder; because Scan does not recurse,
    /// parked plists are never listed as enabled agents.
    /// </summary>
    public string DisabledDir => Path.Combine(_userAgents, "CyleTix-Disabled");
    /// <summary>
    /// When false, SetEnabled only moves files and never calls launchctl.
    /// </summary>
    public bool UseLaunchctl { get; set; } = true;

    public IReadOnlyList<StartupItem> List()
    {
        var items = new List<StartupItem>();
        void Scan(string dir, StartupScope scope, bool enabled, string kind)
        {
            if (!Directory.Exists(dir)) return;
            IEnumerable<string> files;
            try
            {
                files = Directory.GetFiles(dir, "*.plist");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return; // protected directory — skip
            }
            foreach (var f in files)
                if (Parse(f, scope, enabled, kind) is { } it)
                    items.Add(it);
        }

        // The disabled folder is scanned with User scope but enabled false, so parked items still
        // appear and can be switched back on.
        Scan(_userAgents, StartupScope.User, enabled: true, "Launch agent");
        Scan(DisabledDir, StartupScope.User, enabled: false, "Launch agent");
        foreach (var d in _allUsersAgents) Scan(d, StartupScope.AllUsers, true, "Launch agent");
        foreach (var d in _daemons) Scan(d, StartupScope.System, true, "Background service");
        // Sorted by the declaration order of the scope enum (User, AllUsers, System), then by
        // label ignoring case.
        return [.. items.OrderBy(i => i.Scope).ThenBy(i => i.Label, StringComparer.OrdinalIgnoreCase)];
    }

    public static StartupItem? Parse(string plist, StartupScope scope, bool enabled, string kind)
    {
        try
        {
            var doc = PlistToXml(plist);
            if (doc == null) return null;
            var dict = doc.Root?.Element("dict");
            if (dict == null) return null;
            string? S(string key)
            {
                return Value(dict, key)?.Value;
            }

            // The label falls back to the file name without .plist; the program tries Program,
            // then the first string in ProgramArguments, then BundleProgram, then empty.
            var label = S("Label") ?? Path.GetFileNameWithoutExtension(plist);
            var program = S("Program")
                ?? Value(dict, "ProgramArguments")?.Elements("string").FirstOrDefault()?.Value
                ?? S("BundleProgram") ?? "";
            // Plist booleans are empty elements such as <true/>, so the element name is tested
            // rather than its text.
            var runAtLoad = Value(dict, "RunAtLoad")?.Name.LocalName == "true";
            var disabledKey = Value(dict, "Disabled")?.Name.LocalName == "true";
            // A file found in an enabled folder that carries Disabled set to true is still
            // reported as disabled.
            return new StartupItem(label, program, plist, scope, Enabled: enabled && !disabledKey,
                RunAtLoad: runAtLoad, kind);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            // Unreadable or malformed files yield null, and Scan skips them.
            return null;
        }
    }

    private static XElement? Value(XElement dict, string key)
    {
        // Plist dicts store key and value as neighbouring siblings; the value is whatever element
        // follows the first matching key, or null if the key is absent.
        var k = dict.Elements("key").FirstOrDefault(e => e.Value == key);
        return k?.ElementsAfterSelf().FirstOrDefault();
    }

    /// <summary>Read a plist, converting binary ones via <c>plutil</c> (shipped with macOS).</summary>
    private static XDocument? PlistToXml(string path)
    {
        var head = new byte[8];
        // Reads at most 8 bytes, so a file shorter than that leaves the rest of the buffer zero.
        using (var fs = File.OpenRead(path)) fs.ReadExactly(head, 0, Math.Min(8, (int)fs.Length));
        // Binary plists begin with the ASCII marker "bplist".
        if (System.Text.Encoding.ASCII.GetString(head).StartsWith("bplist", StringComparison.Ordinal))
        {
            // Off macOS a binary plist cannot be converted, so Parse drops it.
            if (!OperatingSystem.IsMacOS()) return null;
            var psi = new ProcessStartInfo("/usr/bin/plutil") { RedirectStandardOutput = true, UseShellExecute = false };
            // "-o -" sends the converted XML to standard output; separate ArgumentList entries
            // keep a path with spaces intact.
            foreach (var a in new[] { "-convert", "xml1", "-o", "-", path }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Output is read before WaitForExit so a full pipe cannot stall the child process.
            var xml = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return XDocument.Parse(xml);
        }
        // Plists carry a DOCTYPE; ignoring the DTD lets them load, and a null resolver fetches
        // nothing external.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }

    public (bool Success, string Message) SetEnabled(StartupItem item, bool enable)
    {
        if (!item.CanToggle)
            return (false, "System items need an administrator; open System Settings → General → Login Items & Extensions.");
        // Example: disabling ~/Library/LaunchAgents/x.plist targets CyleTix-Disabled/x.plist, and
        // enabling moves it back under the same name.
        var target = enable
            ? Path.Combine(_userAgents, Path.GetFileName(item.PlistPath))
            : Path.Combine(DisabledDir, Path.GetFileName(item.PlistPath));
        if (item.PlistPath == target) return (true, "No change.");
        try
        {
            // The disabled folder may not exist before the first disable.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Unloading happens while the plist is still at its loaded path, and loading happens
            // only after the move, from the new path.
            if (!enable) Launchctl("bootout", item.PlistPath);
            // If a file of the same name already exists at the target, the move throws and the
            // error text is returned.
            File.Move(item.PlistPath, target, overwrite: false);
            if (enable) Launchctl("bootstrap", target);
            return (true, enable ? $"{item.Label} will start at login again." : $"{item.Label} will no longer start at login.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // launchctl failures are swallowed, so the result reflects only the file move.
            return (false, ex.Message);
        }
    }

    private void Launchctl(string verb, string plist)
    {
        if (!UseLaunchctl || !OperatingSystem.IsMacOS()) return;
        try
        {
            var psi = new ProcessStartInfo("/bin/launchctl")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            psi.ArgumentList.Add(verb);
            // The gui/ domain is built from the current user's numeric id.
            psi.ArgumentList.Add("gui/" + GetUid());
            psi.ArgumentList.Add(plist);
            using var p = Process.Start(psi)!;
            // The exit code is not inspected, and the wait ends after five seconds.
            p.WaitForExit(5000); // can block if the service wants a GUI prompt — don't wait forever
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private static string GetUid()
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/id", "-u") { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            var s = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return s;
        }
        catch (Exception) { return "501"; }
    }
}
