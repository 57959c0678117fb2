/*
 * Checks the trial timeline rules: a 30-day window from first run, a clock set back is flagged and
 * gains no days, a server time overrides the local one, and a server-issued trial rolled back
 * offline degrades. The second test runs the same timeline through the store with an unreachable
 * server, so each fresh store reads the state saved in trial.json by the one before.
 */
using CyleTix.Engine.Abstractions;
using CyleTix.Engine.Abstractions.Licensing;

namespace CyleTix.Tests.Library;

[Collection("env")]
public class TrialTests
{
    static readonly DateTime T0 = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TrialGuard_RollbackServerTimeAndExpiry()
    {
        var (first, s0) = TrialGuard.Evaluate(null, T0, "hw");
        Assert.Equal(TrialStatus.Active, first.Status);
        // Day 0 of a 30-day trial.
        Assert.Equal(30, first.DaysRemaining);
        Assert.Equal(T0.AddDays(30), s0.ExpiryUtc);

        var (d10, s10) = TrialGuard.Evaluate(s0, T0.AddDays(10), "hw");
        Assert.Equal(20, d10.DaysRemaining);
        Assert.False(d10.TamperDetected);

        // Setting the clock back gains nothing and is flagged.
        var (back, sBack) = TrialGuard.Evaluate(s10, T0.AddDays(2), "hw");
        Assert.True(back.TamperDetected);
        // Day 2 after day 10 still reports 20 left, so the latest time already seen, day 10, is
        // what counts.
        Assert.Equal(20, back.DaysRemaining);

        // A server-verified time clears the flag and is what counts.
        var (server, _) = TrialGuard.Evaluate(sBack, T0.AddDays(2), "hw", serverVerified: true, serverNowUtc: T0.AddDays(12));
        Assert.False(server.TamperDetected);
        Assert.Equal(TrialStatus.Active, server.Status);
        // Server day 12 gives 30 − 12 = 18 days left.
        Assert.Equal(18, server.DaysRemaining);

        var (expired, _) = TrialGuard.Evaluate(sBack, T0.AddDays(31), "hw");
        Assert.Equal(TrialStatus.Expired, expired.Status);
        // Day 31 is past the day-30 expiry, so no days remain.
        Assert.Equal(0, expired.DaysRemaining);

        // A server-issued trial rolled back while offline past the grace period degrades.
        var (_, issued) = TrialGuard.Evaluate(null, T0, "hw", serverVerified: true, serverNowUtc: T0);
        var (_, issued10) = TrialGuard.Evaluate(issued, T0.AddDays(10), "hw");
        // Issued by the server at T0, seen locally at day 10, then set back to day 5 while
        // offline: the test expects Degraded, not just a tamper flag.
        Assert.Equal(TrialStatus.Degraded, TrialGuard.Evaluate(issued10, T0.AddDays(5), "hw").Decision.Status);
    }

    sealed class Unreachable : HttpMessageHandler
    {
        /// <summary>
        /// Every request throws the way a refused connection would, so the client never gets an
        /// answer.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("connection refused");
    }

    [Fact]
    public async Task TrialStore_WithUnreachableServer_KeepsTheLocalTimeline()
    {
        using var dir = new TempDir();
        using var data = new EnvVar(AppPaths.DataDirVar, dir.Path);
        var client = new TrialClient(new HttpClient(new Unreachable()), "1.0", "http://127.0.0.1:9/trial.php");
        Assert.False((await client.FetchAsync("hw")).Ok);

        var store = new TrialStore();
        var first = await store.EvaluateAsync(client, T0);
        Assert.Equal(TrialStatus.Active, first.Status);
        Assert.Equal(30, first.DaysRemaining);
        Assert.True(File.Exists(dir.File("trial.json")));
        // The stored hardware id must equal the one computed for this machine.
        Assert.Equal(HardwareId.Compute(), store.Load()!.HwId);

        var later = await new TrialStore().EvaluateAsync(client, T0.AddDays(10));
        Assert.Equal(20, later.DaysRemaining);
        // Day 1 after day 10 is flagged and still counts from day 10.
        var back = await new TrialStore().EvaluateAsync(client, T0.AddDays(1));
        Assert.True(back.TamperDetected);
        Assert.Equal(20, back.DaysRemaining);
        // Day 30 already counts as expired.
        Assert.Equal(TrialStatus.Expired, (await new TrialStore().EvaluateAsync(client, T0.AddDays(30))).Status);
    }
}
