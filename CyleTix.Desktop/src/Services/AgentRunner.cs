using System.Runtime.InteropServices;
using CyleTix.Engine.Abstractions.Diagnostics;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Settings;

namespace CyleTix.Desktop.Services;

/// <summary>
/// Headless protection daemon: starts a protection host, holds it until SIGTERM/SIGINT, and
/// periodically flushes pending crash reports while protection is up.
/// </summary>
public static class AgentRunner
{
    public static int Run(string[] args)
    {
        var services = AppServices.CreateDefault();

        // Handle both SIGTERM (service stop) and SIGINT (Ctrl-C in a terminal) for the daemon's whole life.
        using var stop = new CancellationTokenSource();
        // Setting Cancel suppresses the runtime's default termination, so the loop can exit
        // normally and the finally block can dispose the host and log the stop.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
        // Crashes are only captured if the exception object is an Exception. Non-Exception
        // throwables are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                services.Crashes.Capture(ex, "agent");
        };

        services.Log.Write("Agent", $"CyleTix protection agent started (pid {Environment.ProcessId})");
        ProtectionHost? host = null;
        try
        {
            // The loop wakes every 15 s while no host is held, to retry acquiring one, and every
            // 30 s once a host is running. A stop signal cuts the wait short.
            while (!stop.IsCancellationRequested)
            {
                // Start protection once, and hold it.
                if (host is null)
                {
                    var h = services.CreateHost("agent");
                    // Single-instance: if another process already holds protection, don't start a second.
                    if (h.TryAcquire())
                    {
                        h.EventRaised += e => Console.WriteLine(
                            $"{DateTimeOffset.Now:HH:mm:ss.fff} {e.Kind} {e.Message}");
                        h.Start();
                        host = h;
                        Console.WriteLine($"CyleTix agent: protection active, watching {h.Realtime?.WatchedFolders.Count ?? 0} folder(s).");
                    }
                    else
                    {
                        // A host that lost the single-instance check is disposed here and a new
                        // one is created on a later pass.
                        h.Dispose();
                    }
                }

                // Crash-report flush, only while protection is up.
                try { stop.Token.WaitHandle.WaitOne(host is null ? TimeSpan.FromSeconds(15) : TimeSpan.FromSeconds(30)); }
                catch (ObjectDisposedException) { break; }
                // The send is started without being awaited, so an upload does not change the
                // loop's timing. The switch is read as saved, so a change in the app applies here.
                if (host is not null && AppSettings.Load().SendCrashReports)
                    _ = services.Crashes.SendPendingAsync(services.Http,
                        CrashReporter.FindSentryDsn()!, cancellation: default);
            }
        }
        finally
        {
            // This runs on a stop signal and on an exception. The host is null if acquisition
            // never succeeded.
            host?.Dispose();
            services.Log.Write("Agent", "CyleTix protection agent stopped");
        }
        return 0;
    }
}
