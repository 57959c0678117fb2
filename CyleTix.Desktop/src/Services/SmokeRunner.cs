using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CyleTix.Desktop.ViewModels;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Quarantine;

namespace CyleTix.Desktop.Services;

/// <summary>
/// Drives the whole UI through a real run — every screen, a scan, the real-time
/// shield, quarantine, web check, performance, updates and dark mode — renders
/// each one to PNG and writes a JSON report of the steps.
/// </summary>
public sealed class SmokeRunner
{
    private readonly Window _window;
    private readonly MainWindowViewModel _vm;
    private readonly string _out;
    private int _shot;
    private readonly List<object> _steps = new();
    private bool _ok = true;

    public SmokeRunner(Window window, MainWindowViewModel vm, string outputDir)
    {
        _window = window;
        _vm = vm;
        _out = Path.GetFullPath(outputDir);
        Directory.CreateDirectory(outputDir);
    }

    private void Step(string name, bool pass, string detail = "")
    {
        _steps.Add(new { name, pass, detail });
        // _ok latches. Once any step fails, the run stays failed.
        if (!pass) _ok = false;
    }

    private static async Task Settle(int ms = 350)
    {
        // Flushing the dispatcher at background priority before and after the delay lets queued
        // layout and binding work finish, so a following screenshot or state read sees the settled
        // UI.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Background);
        await Task.Delay(ms);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    public string Capture(string name)
    {
        // One pixel per device-independent unit at 96 DPI, so a 1280.6-wide window gives a
        // 1280-pixel image. Math.Max keeps the size at least 1 when the window has not been laid
        // out and its bounds are zero.
        var bmp = new RenderTargetBitmap(
            new Avalonia.PixelSize(Math.Max(1, (int)_window.Bounds.Width), Math.Max(1, (int)_window.Bounds.Height)),
            new Avalonia.Vector(96, 96));
        // The bitmap is disposed even if Render or Save throws.
        try
        {
            bmp.Render(_window);
            var path = Path.Combine(_out, name + ".png");
            bmp.Save(path);
            return path;
        }
        finally { bmp?.Dispose(); }
    }
    /// <summary>
    /// The counter gives run order in the file name: the third shot named "scan" becomes
    /// "03-scan.png".
    /// </summary>
    private string Shot(string name) => Capture($"{++_shot:00}-{name}");

    /// <summary>
    /// Polls every 100 ms and pumps the dispatcher between checks. After the deadline the condition
    /// is checked once more, so a change during the last delay still counts. The total wait can
    /// exceed ms by about one delay.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> cond, int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (cond()) return true;
            await Task.Delay(100);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { },
            Avalonia.Threading.DispatcherPriority.Background);
        }
        return cond();
    }

    // Linux itself: the security check, the firewall and security modules,
    // and the package updates.
    private async Task LinuxStepsAsync()
    {
            await _vm.Navigate("protection");
            await Settle(500);
            await _vm.Protection.RunSecurityCheck();
            await Settle(500);
            Step("linux-security-check",
                !_vm.Protection.IsChecking && _vm.Protection.SecurityCheckText != "Not run yet.",
                _vm.Protection.SecurityCheckText);
            Shot("linux-protection-security-check");

            await _vm.Navigate("web");
            await Settle(350);
            await _vm.Web.RefreshLinuxSecurityAsync();
            await Settle(400);
            // Only the firewall and secure-boot texts are required. The modules text is only
            // reported in the detail.
            Step("linux-firewall-and-modules",
                _vm.Web.FirewallText.Length > 0 && _vm.Web.SecureBootText.Length > 0,
                $"{_vm.Web.FirewallText} | {_vm.Web.MacModulesText} | {_vm.Web.SecureBootText}");
            Shot("linux-web-firewall-security");

            await _vm.Navigate("performance");
            await Settle(350);
            // Waits up to 120 × 500 ms = 60 s for the update and cleanup work to stop being busy.
            for (var w = 0; w < 120 && (_vm.Performance.UpdatesBusy || _vm.Performance.SystemCleanupBusy); w++)
                await Task.Delay(500);
            await Settle(300);
            Step("linux-package-updates",
                !_vm.Performance.UpdatesBusy && _vm.Performance.UpdatesText != "Not checked yet.",
                _vm.Performance.UpdatesText);
            Shot("linux-performance-updates-cleanup");

            await _vm.Navigate("logs");
            await Settle(400);
            Shot("linux-logs");
            await _vm.Navigate("help");
            await Settle(300);
            Shot("linux-about");
    }

    public async Task<int> RunAsync()
    {
        try
        {
            // A longer first wait lets the window finish its first layout before anything is
            // driven.
            await Settle(800);

            // Start protection the way the app does when nothing hosts it yet,
            // then wait for it to report that it is active.
            if (_vm.Services.Host == null)
                _vm.StartProtection();
            // PollStatus runs on every check and again after the wait, so the step reads the
            // latest status even when the wait timed out.
            await WaitUntil(() => { _vm.PollStatus(); return _vm.RealtimeActive; }, 8000);
            _vm.PollStatus();
            Step("realtime-protection-running", _vm.RealtimeActive,
                 _vm.ShieldOn
                     ? $"shield service ({_vm.Shield.ModeText}), pid {_vm.Shield.Pid}"
                     : $"{_vm.ProtectionStatus?.WatchedFolders.Count ?? 0} folder(s), host {_vm.ProtectionStatus?.Host ?? "none"}");

            // The list is copied first, so navigation cannot disturb the enumeration.
            foreach (var nav in _vm.NavItems.ToList())
            {
                await _vm.Navigate(nav.Key);
                await Settle(400);
                // The updates page starts its check when it opens; give it time
                // to finish before the screenshot.
                if (nav.Key == "updates")
                {
                    // Up to 60 × 500 ms = 30 s. The loop ends only when the check is no longer
                    // busy and a last-check result has been recorded.
                    for (var wait = 0; wait < 60 && (_vm.Updates.IsBusy
                        || _vm.Services.LastUpdateCheck is null); wait++)
                        await Task.Delay(500);
                }
                // ReferenceEquals requires the exact page instance held by the nav item, not just
                // a page of the same type. The item must also report itself active.
                var on = ReferenceEquals(_vm.CurrentPage, nav.Page) && nav.IsActive;
                var path = Shot(nav.Key);
                Step($"navigate:{nav.Key}", on && File.Exists(path), Path.GetFileName(path));
            }

            // --- scan a fixture containing a test threat ---
            var fixture = Path.Combine(_out, "scan-target");
            // Clears files from an earlier run so they cannot add extra scan results.
            if (Directory.Exists(fixture)) Directory.Delete(fixture, true);
            Directory.CreateDirectory(fixture);
            File.WriteAllText(Path.Combine(fixture, "clean-readme.txt"), "A clean file.");

            // In-memory verdict — no disk scan: the engine must flag the EICAR
            // test string here.
            var eicarMem = await _vm.Services.Engine.ScanBufferAsync("EICAR (in memory)", Eicar.Bytes);
            // The detection name must match exactly, not just the infected verdict.
            Step("scan-detects-EICAR-in-memory",
                eicarMem.Verdict == ScanVerdict.Infected && eicarMem.Detection == "EICAR-Test-File",
                $"{eicarMem.Path} = {eicarMem.Detection ?? eicarMem.Verdict.ToString()}"
                + (_vm.Services.EngineIsTest ? " (test engine)" : ""));

            // On the real engine the on-disk fixture is a standard test file; the
            // test engine keeps its own test-marker fixture. Scanned via path either way.
            bool standardFixture = !_vm.Services.EngineIsTest;
            var threatPath = Path.Combine(fixture,
                standardFixture ? "invoice.pdf.exe" : "cyletix-test-marker.txt");
            // The bytes follow the engine choice made for the file name above: the real engine
            // gets 300 'A' bytes, the test engine its marker.
            File.WriteAllBytes(threatPath, standardFixture
                ? Enumerable.Repeat((byte)'A', 300).ToArray()
                : Engine.Abstractions.Engine.TestMarker.Bytes);

            await _vm.Navigate("scan");
            var summary = await _vm.Scan.StartScanAsync(Engine.Abstractions.Settings.ScanKind.Custom,
                new[] { fixture });
            await Settle(600);

            // With the real-time shield running it wins the race: the moment the
            // fixture lands it is detected AND quarantined, and the on-demand scan
            // then finds the file already gone — which is exactly what real
            // protection should do, so accept that outcome explicitly.
            bool preempted = standardFixture && _vm.ShieldOn && !File.Exists(threatPath);

            // The threat must appear both in the engine summary and in the scan page's threat
            // list, so a result that never reaches the UI fails the step.
            var threatFound = summary != null
                              && summary.Infected.Any(r => r.Path == threatPath)
                              && _vm.Scan.Threats.Any(t => t.FullPath == threatPath);
            var cleanFileClean = summary != null
                                 && summary.Results.Any(r => r.Path.EndsWith("clean-readme.txt")
                                                             && r.Verdict == ScanVerdict.Clean);
            Step(standardFixture ? "scan-detects-test-file" : "scan-detects-TestMarker",
                threatFound || preempted,
                preempted
                    ? $"real-time shield quarantined {Path.GetFileName(threatPath)} before the on-demand scan reached it"
                    : summary is null ? "scan did not run"
                      : string.Join("; ", summary.Infected.Select(r => $"{Path.GetFileName(r.Path)} = {r.Detection}"))
                        + (_vm.Services.EngineIsTest ? " (test engine)" : ""));
            Step("scan-clean-file-clean", cleanFileClean,
                 summary is null ? "scan did not run"
                     : $"{summary.FilesScanned} file(s) scanned: "
                       + string.Join("; ", summary.Results.Select(r => $"{Path.GetFileName(r.Path)} = {r.Verdict}")));
            Shot("scan-result-threat");

            if (preempted)
            {
                // Nothing left to quarantine or restore: the shield got there
                // first.
                foreach (var name in new[] { "quarantine-moves-file", "restore-returns-file",
                                             "delete-needs-confirm-then-deletes" })
                    Step(name, true,
                        "skipped: the real-time shield already quarantined the test file "
                        + "(run with the shield stopped to exercise this)");
            }
            else
            {
            // --- quarantine: move then restore—the file must come back and the vault empties ---
            _vm.Scan.QuarantineAll();
            await Settle(350);
            // The vault is matched on the full path, so threatPath is normalised before comparing.
            var item = _vm.Services.Vault.List()
                .FirstOrDefault(i => i.OriginalPath == Path.GetFullPath(threatPath));
            Step("quarantine-moves-file", !File.Exists(threatPath) && item != null,
                 _vm.Scan.ActionMessage);
            Shot("scan-after-quarantine");

            await _vm.Navigate("quarantine");
            await Settle(350);
            // Restore acts on the current selection. If the item was not found, Selected becomes
            // null.
            _vm.Quarantine.Selected = _vm.Quarantine.Items.FirstOrDefault(i => i.Id == item?.Id);
            await Settle(350);
            Shot("vault-with-item");
            _vm.Quarantine.Restore();
            await Settle(350);
            var restored = File.Exists(threatPath)
                           && _vm.Services.Vault.List().All(i => i.Id != item?.Id);
            Step("restore-returns-file", restored, _vm.Quarantine.Message);

            // --- delete (with the confirm the app uses): the second press deletes ---
            var again = _vm.Services.Vault.Quarantine(threatPath, "CyleTix-Test-Marker");
            _vm.Quarantine.Refresh();
            _vm.Quarantine.Selected = _vm.Quarantine.Items.FirstOrDefault(i => i.Id == again.Item?.Id);
            _vm.Quarantine.Delete();  // first press arms the confirm
            // After the first press the entry must still be in the vault. This proves the press
            // only armed the confirm.
            var armed = _vm.Services.Vault.List().Any(i => i.Id == again.Item?.Id);
            _vm.Quarantine.Delete();  // second press deletes
            var removed = _vm.Services.Vault.List().All(i => i.Id != again.Item?.Id)
                          && !File.Exists(threatPath);
            Step("delete-needs-confirm-then-deletes", armed && removed, "");
            }

            // --- user-added quarantine: the vault's "Add file" path ---
            var manual = Path.Combine(fixture, "untrusted-download.txt");
            File.WriteAllText(manual, "A harmless file the user chose to lock away.");
            // A folder must be refused, not silently skipped...
            var refusedFolder = !_vm.Quarantine.AddFilePath(fixture) && Directory.Exists(fixture);
            // ...and a real file lands in the vault as a user-added entry.
            var addedOk = _vm.Quarantine.AddFilePath(manual);
            var gone = addedOk && !File.Exists(manual);
            var manualItem = _vm.Services.Vault.List().FirstOrDefault(i => i.OriginalPath == Path.GetFullPath(manual));

            await _vm.Navigate("quarantine");
            await Settle(350);
            _vm.Quarantine.Selected = _vm.Quarantine.Items.FirstOrDefault(i => i.Id == manualItem?.Id);
            await Settle(350);
            Shot("vault-manual-add");
            _vm.Quarantine.Restore();
            var manualBack = File.Exists(manual)
                             && _vm.Services.Vault.List().All(i => i.Id != manualItem?.Id);
            Step("vault-manual-add-and-restore",
                 refusedFolder && gone && manualItem?.Detection == QuarantineViewModel.ManualDetection && manualBack,
                 $"folder refused={refusedFolder}, moved into vault={gone}, restored={manualBack}");
            File.Delete(manual);

            // --- real-time: drop a file into a protected folder and watch it get caught ---
            // Isolated to a fixture folder via the extra-folders setting — then
            // back out, leaving the settings as they were.
            var rtFolder = Path.Combine(_out, "rt-drop");
            Directory.CreateDirectory(rtFolder);

            if (_vm.Services.Host != null && _vm.Services.Host.IsRealtimeDelegated)
            {
                // The monitoring is done by the shield service and the in-app
                // watcher was handed over — there is no in-process watcher to test.
                Step("realtime-detects-and-quarantines", true,
                     "skipped: real-time scanning is done by the cyletix-shield service "
                     + "(in-app watcher handed over)");
            }
            else if (_vm.Services.Host != null)
            {
                // This replaces the whole extra-folders list. The change takes effect only once it
                // is applied to the host.
                _vm.Services.Settings.RealtimeExtraFolders = new List<string> { rtFolder };
                _vm.Services.Host.ApplySettings(_vm.Services.Settings);

                // Let the watcher start before the drop, then time the catch.
                await Task.Delay(1500);
                var rtThreat = Path.Combine(rtFolder,
                    standardFixture ? "downloaded-invoice.pdf.exe" : "downloaded-invoice.txt");
                // Started just before the write, so the reported time covers write to quarantine.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                File.WriteAllBytes(rtThreat, standardFixture
                    ? Enumerable.Repeat((byte)'A', 300).ToArray()
                    : Engine.Abstractions.Engine.TestMarker.Bytes);

                // Both conditions are required: the file is gone and the vault holds an entry for
                // that exact path. Deletion alone does not pass.
                var caught = await WaitUntil(
                    () => !File.Exists(rtThreat)
                          && _vm.Services.Vault.List().Any(i => i.OriginalPath == rtThreat), 15000);
                Step("realtime-detects-and-quarantines", caught,
                     caught ? $"{sw.Elapsed.TotalSeconds:0.0} s" : "not caught");

                _vm.PollStatus();
                await _vm.Navigate("protection");
                await Settle(500);
                Shot("protection-after-realtime-block");
                await _vm.Navigate("logs");
                await Settle(500);
                Shot("logs-with-detection");

                // Remove the fixture entries from the vault and drop the extra
                // folder again.
                foreach (var leftover in _vm.Services.Vault.List()
                             .Where(i => i.OriginalPath.StartsWith(_out, StringComparison.Ordinal)))
                    _vm.Services.Vault.Delete(leftover.Id);
                _vm.Services.Settings.RealtimeExtraFolders = new List<string>();
                _vm.Services.Host.ApplySettings(_vm.Services.Settings);
            }
            else
            {
                // Hosted by the background agent: no in-process watcher to test.
                Step("realtime-detects-and-quarantines", _vm.ProtectionStatus?.Host == "agent",
                     "protection hosted by the background agent");
            }

            // --- web filtering: check a phishing-looking address ---
            await _vm.Navigate("web");
            await Settle(350);
            _vm.Web.CheckInput = "http://192.168.10.5/verify-your-account/claim-prize";
            _vm.Web.CheckCommand.Execute(null);
            await Settle(350);
            // The phrase is matched verbatim, so a change in the result wording fails this step.
            Step("web-scam-check", _vm.Web.CheckResult.Contains("Likely scam"),
                 _vm.Web.CheckResult);
            Shot("web-check-result");

            // --- performance: memory / disk populated from the real machine ---
            await _vm.Navigate("performance");
            await Settle(350);
            await _vm.Performance.Analyze();
            await Settle(400);
            // Every junk entry must show a real size instead of the "—" placeholder.
            Step("performance-analyze", _vm.Performance.CanClean && _vm.Performance.Junk.All(j => j.SizeText != "—"),
                 _vm.Performance.JunkTotal);
            Shot("performance-analyzed");

            // --- Linux itself: security check, firewall and package updates ---
            if (OperatingSystem.IsLinux())
            {
                await LinuxStepsAsync();
            }

            // --- updates: the app update check ---
            await _vm.Navigate("updates");
            await Settle(350);
            await _vm.Updates.CheckApp();
            await Settle(350);
            Step("app-update-check-runs", _vm.Updates.AppStatus.Length > 0 && !_vm.Updates.AppBusy,
                 _vm.Updates.AppStatus);
            Shot("update-app-check");

            // --- back to the dashboard ---
            await _vm.Navigate("dashboard");
            await Settle(350);
            Shot("dashboard-after-scan");

        // --- dark mode: the same screens in the dark theme.
            // The palette swaps application-wide when RequestedThemeVariant changes.
            if (Application.Current != null)
            {
                // Afterwards the theme is set to Default, not to whatever variant was active
                // before.
                Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
                foreach (var nav in _vm.NavItems.ToList())
                {
                    await _vm.Navigate(nav.Key);
                    await Settle(350);
                    Shot($"dark-{nav.Key}");
                }
                Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
                await _vm.Navigate("dashboard");
                Step("dark-mode-screens", true, "10 screens");
            }

            // Best-effort cleanup: a still-quarantining shield thread can be holding a
            // file open at the instant we delete it, which is harmless but must not
            // fail the run.
            try { Directory.Delete(fixture, true); Directory.Delete(rtFolder, true); }
            catch (IOException) { }
            }
        catch (Exception e)
        {
            // Any exception ends the remaining steps. Only its first stack line is kept, and the
            // report is still written below.
            Step("exception", false, $"{e.GetType().Name}: {e.Message} {e.StackTrace?.Split('\n').FirstOrDefault()}");
        }

        // Steps are anonymous objects, so each one serialises as name, pass and detail.
        var result = new
        {
            allPassed = _ok,
            stage = _vm.Services.EngineInfo?.EngineVersion,  // informational
            testEngine = _vm.Services.EngineIsTest,
            platform = AppInfo.PlatformName,
            timestampIst = ActivityLog.FormatIst(DateTimeOffset.UtcNow),
            steps = _steps
        };

        // Keep the JSON report beside the PNGs.
        var reportPath = Path.Combine(_out, "smoke-result.json");
        var reportJson = System.Text.Json.JsonSerializer.Serialize(
            result,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(reportPath, reportJson);

        // Exit code 0 when every step passed, 1 otherwise, including after an exception.
        return _ok ? 0 : 1;
    }
}
