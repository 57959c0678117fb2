using System.Text.Json;

namespace CyleTix.Engine.Abstractions.Licensing;

/// <summary>
/// Persists the trial record:
///   - first_seen and expiry are stored ABSOLUTE (UTC), never as a counter;
///   - "now" comes from the server (ServerTrial) when reachable.
/// trial.json lives in the per-user data dir.
/// </summary>
public sealed class TrialStore
{
    readonly string _path;
    public TrialStore(string? path = null) => _path = path ?? System.IO.Path.Combine(AppPaths.DataDir, "trial.json");

    public TrialState? Load()
    {
        try
        {
            // A missing, corrupt or unreadable file all read as no prior record.
            return System.IO.File.Exists(_path)
                ? JsonSerializer.Deserialize<TrialState>(System.IO.File.ReadAllBytes(_path))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or System.IO.IOException or UnauthorizedAccessException)
        { return null; }
    }

    public void Save(TrialState s) => AppPaths.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(s));

    /// <summary>
    /// Evaluates the free-trial window. Pure decision core lives in TrialGuard so it
    /// is unit-testable without files or a network. The server's timeline wins
    /// when it is reachable.
    /// </summary>
    public async Task<TrialDecision> EvaluateAsync(
        TrialClient server, DateTime? localNowUtc = null, CancellationToken ct = default)
    {
        var now = localNowUtc ?? DateTime.UtcNow;
        var hw = HardwareId.Compute();
        var prior = Load();
        // A record made on other hardware is dropped, so its dates never carry over.
        if (prior is not null && prior.HwId != hw) prior = null; // different machine profile → fresh timeline

        var s = server is null ? ServerTrial.None : await server.FetchAsync(hw, "en", ct).ConfigureAwait(false);
        // The server clock is passed only when the server answered with a parseable server_time;
        // otherwise TrialGuard decides from the local clock.
        var (decision, next) = TrialGuard.Evaluate(
            prior, now, hw,
            serverVerified: s.Ok && s.ServerNowUtc > DateTime.MinValue,
            serverNowUtc: s.Ok && s.ServerNowUtc > DateTime.MinValue ? s.ServerNowUtc : null);

        // Adopt the server's absolute timeline when it is authoritative.
        if (s.Ok && s.ServerNowUtc > DateTime.MinValue && s.ExpiryUtc > DateTime.MinValue && next.ExpiryUtc != s.ExpiryUtc)
        {
            // The server's expiry replaces the local one. The local first-seen is kept when the
            // server omits first_seen.
            next = next with
            {
                ExpiryUtc = s.ExpiryUtc,
                FirstSeenLocalUtc = s.FirstSeenUtc > DateTime.MinValue ? s.FirstSeenUtc : next.FirstSeenLocalUtc
            };
            var effective = s.ServerNowUtc;
            var st = effective >= next.ExpiryUtc ? TrialStatus.Expired : TrialStatus.Active;
            // Partial days round up: 2.1 days left gives 3. Expired gives 0.
            var days = st == TrialStatus.Active ? (int)Math.Max(0, Math.Ceiling((next.ExpiryUtc - effective).TotalDays)) : 0;
            decision = new TrialDecision(st, days, false, effective, next.ExpiryUtc);
        }

        // Saving happens even when the server is unreachable, so the local record is kept up to
        // date.
        Save(next);
        return decision;
    }
}
