using System.Diagnostics;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.Services;

/// <summary>
/// Desktop notifications: native or osascript on macOS, the freedesktop daemon on Linux; every
/// shown notification is also written to the activity log. Honours the notification settings.
/// </summary>
public sealed class DesktopNotifier : INotifier
{
    private readonly Func<AppSettings> _settings;
    private readonly ActivityLog _log;
    public DesktopNotifier(Func<AppSettings> settings, ActivityLog log)
    { _settings = settings; _log = log; }

    // Raised for every notification that passes the settings gate, whatever the delivery path below.
    public event Action<string, string, bool>? Shown;

    public void Notify(string title, string body, bool critical)
    {
        // Backslashes are escaped before quotes. The other order would double the backslashes
        // added for quotes. For example, a"b becomes "a\"b".
        static string Q(string x) => "\"" + x.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        var settings = _settings();
        // Critical notifications bypass both Do Not Disturb and the ShowNotifications switch.
        if (!critical && (settings.DoNotDisturb || !settings.ShowNotifications)) return;
        // Shown fires and the log entry is written before any delivery is attempted. Both happen
        // even when delivery fails or the OS is neither Linux nor macOS.
        Shown?.Invoke(title, body, critical);

        var mode = Environment.GetEnvironmentVariable("CYLETIX_NOTIFY") ?? "";
        _log.Write("Notify", $"{title}: {body}");
        // When CYLETIX_NOTIFY is "log", the method stops after logging, with no platform
        // delivery.
        if (mode == "log") return; // test mode: exercise GUI notification paths headlessly

        if (OperatingSystem.IsLinux())
        {
            LinuxNotify.Send(title, body, critical);
            return;
        }
        if (!OperatingSystem.IsMacOS()) return;

        // Native notification first; osascript is the fallback.
        if (MacNative.Available && MacNative.Notify(title, body)) return;

        try
        {
            var psi = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(
                $"display notification {Q(body)} with title {Q("CyleTix")} subtitle {Q(title)}"
                + (critical && settings.PlaySoundOnDetection ? " sound name \"Basso\"" : ""));
            Process.Start(psi)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
