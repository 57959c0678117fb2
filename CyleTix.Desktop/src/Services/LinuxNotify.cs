/*
 * Sends a Linux desktop notification by starting notify-send when it is on the path, otherwise
 * gdbus calling the freedesktop Notify method directly. IconName supplies the icon to either tool,
 * and errors from starting the process are swallowed.
 */
using System.Diagnostics;
using CyleTix.Engine.Abstractions.Linux;

namespace CyleTix.Desktop.Services;

/// <summary>Linux notifications via the freedesktop daemon: notify-send, else gdbus. With neither
/// available the call is a harmless no-op.</summary>
public static class LinuxNotify
{
    /// <summary>
    /// Prefers an installed icon file, then one beside the executable, and otherwise returns the
    /// theme icon name "security-high".
    /// </summary>
    public static string IconName()
    {
        // The launcher icon only exists where the package/desktop entry installed it.
        foreach (var candidate in new[]
        {
            "/usr/share/icons/hicolor/256x256/apps/cyletix.png",
            "/usr/share/pixmaps/cyletix.png",
        })
            if (File.Exists(candidate)) return candidate;

        var sibling = Path.Combine(AppContext.BaseDirectory, "cyletix.png");
        return File.Exists(sibling) ? sibling : "security-high";
    }

    public static void Send(string title, string body, bool critical)
    {
        try
        {
            var notifySend = LinuxCommand.Which("notify-send");
            ProcessStartInfo psi;
            if (notifySend is not null)
            {
                psi = new ProcessStartInfo(notifySend) { UseShellExecute = false };
                foreach (var a in new[] { "-a", "CyleTix", "-i", IconName(), "-u", critical ? "critical" : "normal", title, body })
                    psi.ArgumentList.Add(a);
            }
            else
            {
                var gdbus = LinuxCommand.Which("gdbus");
                if (gdbus is null) return;
                psi = new ProcessStartInfo(gdbus) { UseShellExecute = false };
                // The trailing arguments fill Notify's parameters in order: app name, replaces-id
                // 0 for a new notification, icon, summary, body, no actions, no hints, and an
                // expiry in milliseconds, where 0 keeps a critical one until dismissed.
                foreach (var a in new[] { "call", "--session", "--dest", "org.freedesktop.Notifications",
                    "--object-path", "/org/freedesktop/Notifications", "--method", "org.freedesktop.Notifications.Notify",
                    "CyleTix", "0", IconName(), title, body, "[]", "{}", critical ? "0" : "8000" })
                    psi.ArgumentList.Add(a);
            }
            // Dispose only releases the handle; the child is never waited on.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
