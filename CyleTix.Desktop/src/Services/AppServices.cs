using System.Net.Http.Headers;
using CyleTix.Engine.Abstractions.Diagnostics;
using CyleTix.Engine.Abstractions.Definitions;
using CyleTix.Engine.Abstractions.Engine;
using CyleTix.Engine.Abstractions.Licensing;
using CyleTix.Engine.Abstractions.Protection;
using CyleTix.Engine.Abstractions.Quarantine;
using CyleTix.Engine.Abstractions.Settings;
using CyleTix.Engine.Abstractions.Updates;

namespace CyleTix.Desktop.Services;

/// <summary>
/// Composition root for the desktop shell: one engine, one vault, one settings file,
/// and the protection host that runs the background services.
/// </summary>
public sealed class AppServices
{
    public required IScanEngine Engine { get; init; }
    public required QuarantineVault Vault { get; init; }
    public required AppSettings Settings { get; init; }
    public required DefinitionUpdateService Updates { get; init; }
    public required ActivationClient Activation { get; init; }
    public required LicenceStore Licence { get; init; }
    public required ActivityLog Log { get; init; }
    public required HttpClient Http { get; init; }
    public required ProtectionHistory History { get; init; }
    public required ThreatCloudClient Cloud { get; init; }
    public required INotifier Notifier { get; init; }
    public required CrashReporter Crashes { get; init; }
    public required AppUpdater AppUpdates { get; init; }
    public ProtectionHost? Host { get; set; }
    public EngineInfo? EngineInfo { get; set; }
    public UpdateCheckResult? LastUpdateCheck { get; set; }
    private bool _engineIsTestByLocation;

    /// <summary>True when the running engine is the test stub, either by how it was located or by
    /// the engine's own report.</summary>
    public required bool EngineIsTest
    {
        // Until EngineInfo is set, only the locator's verdict counts. Once EngineInfo is set,
        // either source can mark the engine as the test engine.
        get => _engineIsTestByLocation || (EngineInfo?.IsTestEngine ?? false);
        init => _engineIsTestByLocation = value;
    }

    public event Action? StateChanged;

    /// <summary>
    /// Handlers run synchronously on the caller's thread.
    /// </summary>
    public void NotifyChanged() => StateChanged?.Invoke();

    public bool SaveSettings()
    {
        // If the save fails with an IO or access error, the in-memory settings remain, the file is
        // not updated and false tells the caller.
        try { Settings.Save(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static AppServices CreateDefault()
    {
        // With no client-wide timeout, any limit on a request must come from its cancellation
        // token.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CyleTix-Desktop/{AppInfo.Version} ({AppInfo.PlatformName})");

        var engine = EngineLocator.Create(out var engineIsTest);
        var settings = AppSettings.Load();
        var cloud = new ThreatCloudClient(http);
        var activityLog = new ActivityLog();
        // The cloud lambda captures self before it is assigned. Until then it reads the settings
        // loaded above, which are the same object later exposed as Settings.
        AppServices? self = null;
        var cloudEngine = new CloudAssistedEngine(engine, cloud, () => self?.Settings.ThreatCloudEnabled ?? settings.ThreatCloudEnabled);
        // The Notifier's settings lambda dereferences self with "!". It must not run before this
        // assignment completes. The DesktopNotifier constructor only stores it.
        self = new AppServices
        {
            Engine = cloudEngine,
            EngineIsTest = engineIsTest,
            Vault = new QuarantineVault(),
            Settings = settings,
            Updates = new DefinitionUpdateService(http),
            Activation = new ActivationClient(http, AppInfo.Version),
            Licence = new LicenceStore(),
            Log = activityLog,
            Http = http,
            History = new ProtectionHistory(),
            Cloud = cloud,
            Notifier = new DesktopNotifier(() => self!.Settings, activityLog),
            Crashes = new CrashReporter(AppInfo.Version),
            AppUpdates = new AppUpdater(http, AppInfo.Version),
        };
        return self;
    }

    /// <summary>macOS-only startup: refresh the bundled system extensions.</summary>
    public void MacPlatformInit()
    {
        if (OperatingSystem.IsMacOS()) MacNative.RefreshSystemExtensions();
    }

    /// <summary>
    /// The host gets a loader rather than the shared Settings instance, so it sees what is saved on
    /// disk, not unsaved edits. On Linux, realtime counts as delegated only when the status reader
    /// returns a status with IsOn true. A null read counts as off. Elsewhere RealtimeDelegated is
    /// null.
    /// </summary>
    public ProtectionHost CreateHost(string hostName) => new(
        Engine, Vault, History, Notifier, () => AppSettings.Load(), Log.Write, Updates,
        hostName: hostName)
    {
        // Endpoint monitoring is provided by the macOS system extension; on Linux it isn't, so report that.
        EndpointSecurityState = OperatingSystem.IsLinux()
            ? (() => "not applicable (Linux)")
            : (() => MacNative.SysExtStateText(MacNative.SysExtState(MacNative.EsExtensionId))),
        RealtimeDelegated = OperatingSystem.IsLinux()
            ? (() => CyleTix.Engine.Abstractions.Linux.ShieldStatusReader.Read()?.IsOn == true)
            : null,
    };
}
