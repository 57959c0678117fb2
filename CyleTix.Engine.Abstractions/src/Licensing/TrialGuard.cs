/*
 * Decides whether a device's trial is active, expired or degraded in a way that resists clock
 * rollback. On first run, Evaluate builds a new record; on later runs, it folds the local clock,
 * and optionally a server-verified time, into the prior record. It returns both a decision and the
 * updated record, which the caller must store and pass back on the next call. Decide turns the
 * chosen status into the reported day count.
 */
namespace CyleTix.Engine.Abstractions.Licensing;

/// <summary>
/// The outcome of validating a device's local trial record against the wall clock.
/// </summary>
public sealed record TrialDecision(
    TrialStatus Status,
    int DaysRemaining,
    bool TamperDetected,
    DateTime EffectiveNowUtc,
    DateTime ExpiryUtc);

/// <summary>
/// The persisted per-device trial record.
/// </summary>
public sealed record TrialState(
    string TrialId,
    string HwId,
    DateTime FirstSeenLocalUtc,
    DateTime HighestSeenUtc,
    DateTime LastSeenLocalUtc,
    DateTime ExpiryUtc,
    DateTime LastServerGoodUtc,
    bool ServerIssued,
    bool TamperDetected);

/// <summary>
/// Anti-clock-rollback trial validation. Callers pass the wall clock in and a prior
/// record (or null for first run).
/// </summary>
public static class TrialGuard
{
    /// <summary>MVP trial length.</summary>
    public const int TrialDays = 30;

    /// <summary>Setting the clock back further than this is flagged as tamper.</summary>
    public const double RollbackToleranceHours = 24;

    /// <summary>Online reverification grace before a verified trial lapses offline.</summary>
    public const int OnlineReverifyGraceDays = 3;

    public static (TrialDecision Decision, TrialState State) Evaluate(
        TrialState? prior,
        DateTime localNowUtc,
        string hwId,
        bool serverVerified = false,
        DateTime? serverNowUtc = null,
        string? newTrialId = null)
    {
        // On first run the trial starts at the server time when verified, otherwise at the local
        // clock, and expires TrialDays later; LastServerGoodUtc stays DateTime.MinValue when
        // unverified.
        if (prior is null)
        {
            var now = serverVerified && serverNowUtc is not null ? serverNowUtc.Value : localNowUtc;
            var state = new TrialState(
                newTrialId ?? Guid.NewGuid().ToString("N"),
                hwId,
                FirstSeenLocalUtc: now,
                HighestSeenUtc: now,
                LastSeenLocalUtc: now,
                ExpiryUtc: now.AddDays(TrialDays),
                LastServerGoodUtc: serverVerified ? now : DateTime.MinValue,
                ServerIssued: serverVerified,
                TamperDetected: false);
            return (Decide(TrialStatus.Active, now, state.ExpiryUtc, false), state);
        }

        // Rollback means the local clock is more than 24 hours behind the highest time seen: with
        // a highest of 10 Jan 12:00, a local 9 Jan 11:00 is flagged but 9 Jan 13:00 is not.
        var localRollback = localNowUtc < prior.HighestSeenUtc.AddHours(-RollbackToleranceHours);
        var highestSeen = localNowUtc > prior.HighestSeenUtc ? localNowUtc : prior.HighestSeenUtc;

        // Without a server time, expiry is judged against the high-water mark rather than the
        // local clock, so setting the clock back within the tolerance still regains no days.
        var effectiveNow = serverVerified && serverNowUtc is not null ? serverNowUtc.Value : highestSeen;
        // Tamper carries over between calls, and only the server-verified branch below clears it.
        var tamper = prior.TamperDetected || localRollback;
        var lastServerGood = prior.LastServerGoodUtc;
        // Expiry is fixed when the record is created and is never moved afterwards.
        var expiry = prior.ExpiryUtc;
        var serverIssued = prior.ServerIssued;

        if (serverVerified && serverNowUtc is not null)
        {
            // A server-signed trial ticket authenticates the clock outright: adopt it, clean.
            tamper = false;
            lastServerGood = serverNowUtc.Value;
            // The high-water mark never drops, even when the server time is behind it.
            highestSeen = serverNowUtc.Value > highestSeen ? serverNowUtc.Value : highestSeen;
            effectiveNow = serverNowUtc.Value;
            serverIssued = true;
        }

        TrialStatus status;
        // A flagged trial that was once server-issued stays usable only within
        // OnlineReverifyGraceDays of its last server confirmation, or of its first sighting, and
        // then degrades; a flagged trial with no server issue takes the plain expiry check.
        if (tamper && !serverVerified && prior.ServerIssued)
        {
            var reference = lastServerGood > DateTime.MinValue ? lastServerGood : prior.FirstSeenLocalUtc;
            var offlineDays = (effectiveNow - reference).TotalDays;
            status = offlineDays <= OnlineReverifyGraceDays
                ? (effectiveNow < expiry ? TrialStatus.Active : TrialStatus.Expired)
                : TrialStatus.Degraded;
        }
        else
        {
            status = effectiveNow < expiry ? TrialStatus.Active : TrialStatus.Expired;
        }

        var updated = prior with
        {
            HighestSeenUtc = highestSeen,
            LastSeenLocalUtc = localNowUtc,
            ExpiryUtc = expiry,
            LastServerGoodUtc = lastServerGood,
            ServerIssued = serverIssued,
            TamperDetected = tamper,
            HwId = hwId,
        };
        return (Decide(status, effectiveNow, expiry, tamper), updated);
    }

    private static TrialDecision Decide(TrialStatus status, DateTime effectiveNow, DateTime expiry, bool tamper)
    {
        // Whole days are rounded up and floored at zero, so 2.1 days left reports 3 and any time
        // past expiry reports 0; only Active reports a nonzero count.
        var days = (int)Math.Max(0, Math.Ceiling((expiry - effectiveNow).TotalDays));
        return new TrialDecision(
            status,
            DaysRemaining: status == TrialStatus.Active ? days : 0,
            TamperDetected: tamper,
            EffectiveNowUtc: effectiveNow,
            ExpiryUtc: expiry);
    }
}
