using System.Runtime.InteropServices;
using CyleTix.Engine.Abstractions;

namespace CyleTix.Desktop.Services;

/// <summary>
/// P/Invoke into libCyleTixNative.dylib — native Mac integrations: notification centre delivery,
/// system extensions, login item, LaunchAgent, web filter, Full Disk Access probe. If the library
/// doesn't load, the native calls fall back to their default values, so calls are always safe.
/// </summary>
public static partial class MacNative
{
    // Bundle identifiers.
    public const string EsExtensionId = "in.cyletix.totalsecurity.esext";
    public const string WebFilterId = "in.cyletix.totalsecurity.webfilter";
    public const string AgentPlist = "in.cyletix.totalsecurity.agent.plist";

    /// <summary>
    /// Loaded once, when the class is first used. A value of 0 means the library is not loaded, and
    /// then every export lookup also yields 0.
    /// </summary>
    private static readonly nint Lib = Load();

    /// <summary>True when the native library loaded. False on Linux, and on a Mac engine-only bundle.</summary>
    public static bool Available => Lib != 0;

    // Looks next to the executable, then in its parent and the bundle's Frameworks folder.
    private static nint Load()
    {
        // Setting CYLETIX_NO_NATIVE to "1" forces the unloaded state on macOS.
        if (!OperatingSystem.IsMacOS() || Environment.GetEnvironmentVariable("CYLETIX_NO_NATIVE") == "1") return 0;
        var here = AppContext.BaseDirectory;
        // The first directory whose dylib both exists and loads wins. A failed load moves on to
        // the next directory.
        foreach (var dir in new[] { here, Path.Combine(here, ".."), Path.Combine(here, "..", "Frameworks") })
        {
            var p = Path.GetFullPath(Path.Combine(dir, "libCyleTixNative.dylib"));
            if (File.Exists(p) && NativeLibrary.TryLoad(p, out var h)) return h;
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 both when the library is absent and when the symbol is not exported.
    /// </summary>
    private static nint Fn(string name) => Lib != 0 && NativeLibrary.TryGetExport(Lib, name, out var f) ? f : 0;

    public static int SysExtActivate(string id) => CallS("pav_sysext_activate", id, -100);
    public static int SysExtDeactivate(string id) => CallS("pav_sysext_deactivate", id, -100);
    public static int SysExtState(string id) => CallS("pav_sysext_state", id, 0);

    /// <summary>
    /// Only codes 1–5 have fixed text. Any other value, including 0, gets text that depends on
    /// whether the bundle carries the extensions.
    /// </summary>
    public static string SysExtStateText(int s) => s switch
    {
        1 => "not installed",
        2 => "waiting for your approval",
        3 => "active",
        4 => "active after restart",
        5 => "failed",
        _ => BundledSystemExtensions ? "checking…" : "not included in this build (pending Apple approval)",
    };

    /// <summary>True when this build actually carries the system extensions — lets the UI say "not
    /// included in this build" instead of "checking…".</summary>
    public static bool BundledSystemExtensions =>
        Directory.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Library", "SystemExtensions"));

    // Refreshes both bundled system extensions; no-op when the build doesn't carry them.
    public static void RefreshSystemExtensions()
    {
        // Both extensions go through the same export. The results are not checked.
        if (!BundledSystemExtensions) return;
        CallS("pav_sysext_refresh", EsExtensionId, -100);
        CallS("pav_sysext_refresh", WebFilterId, -100);
    }

    /// <summary>
    /// Only a return of 0 counts as delivered. Anything else lets DesktopNotifier fall back to
    /// osascript.
    /// </summary>
    public static bool Notify(string title, string body) => CallSS("pav_notify", title, body, -100) == 0;

    public static int LoginItemState() => Call0("pav_login_item_state", 3);
    public static int LoginItemSet(bool on) => CallI("pav_login_item_set", on ? 1 : 0, -100);

    // Bundled LaunchAgent; 3 when the native library is absent.
    public static int AgentState() => CallS("pav_agent_state", AgentPlist, 3);
    public static int AgentSet(bool on) => CallSI("pav_agent_set", AgentPlist, on ? 1 : 0, -100);

    // Web filter; 2 when the native library is absent.
    public static int WebFilterState() => Call0("pav_webfilter_state", 2);
    public static int WebFilterSet(bool on) => CallI("pav_webfilter_set", on ? 1 : 0, -100);

    public static bool FullDiskAccess()
    {
        var r = Call0("pav_fda_granted", -1);
        // A negative result means the native probe gave no answer. Otherwise 1 means granted and
        // any other non-negative value means not granted.
        if (r >= 0) return r == 1; // native probe
        try // native absent: try to open the TCC database
        {
            // The open is taken as proof of access. Any failure, including a missing file, reports
            // false.
            using var f = File.OpenRead(Path.Combine(AppPaths.Home, "Library/Application Support/com.apple.TCC/TCC.db"));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Deep-link into System Settings via /usr/bin/open.</summary>
    public static void OpenSettingsPane(string pane)
    {
        // "extensions" and "loginitems" open the same pane. Unknown keys open System Settings at
        // its top level.
        var url = pane switch
        {
            "fda" => "x-apple.systempreferences:com.apple.preference.security?Privacy_AllFiles",
            "extensions" => "x-apple.systempreferences:com.apple.LoginItems-Settings.extension",
            "loginitems" => "x-apple.systempreferences:com.apple.LoginItems-Settings.extension",
            "notifications" => "x-apple.systempreferences:com.apple.Notifications-Settings.extension",
            "firewall" => "x-apple.systempreferences:com.apple.Network-Settings.extension?Firewall",
            "security" => "x-apple.systempreferences:com.apple.preference.security",
            _ => "x-apple.systempreferences:",
        };
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/open", url) { UseShellExecute = false };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    // Application Firewall state via socketfilterfw; null when it can't be read.
    public static bool? FirewallEnabled()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/libexec/ApplicationFirewall/socketfilterfw", "--getglobalstate")
            {
                RedirectStandardOutput = true, UseShellExecute = false,
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Reading stdout to the end before waiting keeps the child from blocking on a full
            // pipe.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // "disabled" contains "enabled" as a substring, so the second check is what rejects a
            // disabled state.
            return output.Contains("enabled", StringComparison.OrdinalIgnoreCase)
                && !output.Contains("disabled", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return null; }
    }
}

// The calls into the native library: each looks up the named export and returns the fallback
// when the library or the export is missing (always so on Linux). Strings go as UTF-8.
public static unsafe partial class MacNative
{
    private static int Call0(string export, int fallback)
    {
        var f = Fn(export);
        return f == 0 ? fallback : ((delegate* unmanaged<int>)f)();
    }

    private static int CallI(string export, int a, int fallback)
    {
        var f = Fn(export);
        return f == 0 ? fallback : ((delegate* unmanaged<int, int>)f)(a);
    }

    private static int CallS(string export, string a, int fallback)
    {
        var f = Fn(export);
        if (f == 0) return fallback;
        var pa = Marshal.StringToCoTaskMemUTF8(a);
        try { return ((delegate* unmanaged<nint, int>)f)(pa); }
        finally { Marshal.FreeCoTaskMem(pa); }
    }

    private static int CallSS(string export, string a, string b, int fallback)
    {
        var f = Fn(export);
        if (f == 0) return fallback;
        var pa = Marshal.StringToCoTaskMemUTF8(a);
        var pb = Marshal.StringToCoTaskMemUTF8(b);
        try { return ((delegate* unmanaged<nint, nint, int>)f)(pa, pb); }
        finally { Marshal.FreeCoTaskMem(pa); Marshal.FreeCoTaskMem(pb); }
    }

    private static int CallSI(string export, string a, int b, int fallback)
    {
        var f = Fn(export);
        if (f == 0) return fallback;
        var pa = Marshal.StringToCoTaskMemUTF8(a);
        try { return ((delegate* unmanaged<nint, int, int>)f)(pa, b); }
        finally { Marshal.FreeCoTaskMem(pa); }
    }
}
