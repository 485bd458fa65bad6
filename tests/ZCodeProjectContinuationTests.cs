/*
 * Exercises ZCodeProjectContinuation, which tracks a pending follow-up after a worker run.
 * BeginExplicit starts a generation, and CompleteWorker records a result only when it carries the
 * current generation. Here the pending state expires ten minutes after Start. Snapshot and
 * TryRestore carry that state across a JSON round trip, refusing deadlines that were moved or have
 * passed, and Close disables the object for good. DescribeLocalPreparation maps worker status
 * strings to verification, dialog and warning flags.
 */
using System.Text.Json;

namespace VideoToObsidian.Setup.Tests;

public sealed class ZCodeProjectContinuationTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Passing the current Generation makes the Trust result count.
    /// </summary>
    private static ZCodeProjectContinuation PendingTrust()
    {
        var continuation = new ZCodeProjectContinuation();
        Assert.True(continuation.BeginExplicit(Start));
        continuation.CompleteWorker(ZCodeContinuationKind.Trust, Start.AddMinutes(1), true, continuation.Generation);
        return continuation;
    }

    [Fact]
    public void SnapshotSurvivesJsonAndRestoresWithAProbeDueAtOnce()
    {
        var json = JsonSerializer.Serialize(PendingTrust().Snapshot());
        var snapshot = JsonSerializer.Deserialize<ZCodeContinuationSnapshot>(json)!;
        var restored = new ZCodeProjectContinuation();
        var now = Start.AddMinutes(2);

        Assert.True(restored.TryRestore(snapshot, now, workspaceValid: true, fixedApplicationValid: true));
        Assert.Equal(ZCodeContinuationKind.Trust, restored.Kind);
        // Restored at minute 2 with the deadline at minute 10, so eight minutes remain.
        Assert.Equal(TimeSpan.FromMinutes(8), restored.Remaining(now));
        Assert.True(restored.TryBeginProbe(now, workspaceValid: true));
        // A restored continuation allows a probe at once but does not allow the completion dialog.
        Assert.False(restored.MayShowCompletionDialog);
    }

    [Fact]
    public void RefusesAStretchedOrExpiredSnapshot()
    {
        var snapshot = PendingTrust().Snapshot()!;
        // A deadline pushed one minute later is refused. So is the untouched snapshot restored at
        // minute 10, which is exactly its deadline.
        var stretched = snapshot with { ExpiresAtUtc = snapshot.ExpiresAtUtc.AddMinutes(1) };

        Assert.False(new ZCodeProjectContinuation().TryRestore(stretched, Start.AddMinutes(2), true, true));
        Assert.False(new ZCodeProjectContinuation().TryRestore(snapshot, Start.AddMinutes(10), true, true));
    }

    [Fact]
    public void ExpiresAtTheDeadline()
    {
        var continuation = PendingTrust();

        // Expire returns true only from the deadline on. After that nothing is pending and
        // Remaining clamps to zero.
        Assert.False(continuation.Expire(Start.AddMinutes(9)));
        Assert.True(continuation.Expire(Start.AddMinutes(10)));
        Assert.False(continuation.HasPending);
        Assert.Equal(TimeSpan.Zero, continuation.Remaining(Start.AddMinutes(11)));
    }

    [Fact]
    public void AnOlderWorkerResultChangesNothing()
    {
        var continuation = new ZCodeProjectContinuation();
        continuation.BeginExplicit(Start);
        // The old generation is stopped and a new one begun, so a result tagged with the old
        // number is ignored. The new worker stays running and Kind stays None.
        var old = continuation.Generation;
        continuation.Stop();
        continuation.BeginExplicit(Start.AddSeconds(1));

        continuation.CompleteWorker(ZCodeContinuationKind.Trust, Start.AddSeconds(2), true, old);

        Assert.True(continuation.WorkerRunning);
        Assert.Equal(ZCodeContinuationKind.None, continuation.Kind);
    }

    [Fact]
    public void CloseIsPermanent()
    {
        var continuation = PendingTrust();
        var snapshot = continuation.Snapshot()!;

        // After Close, neither a new start nor a restore is accepted, and Snapshot returns null.
        continuation.Close();

        Assert.False(continuation.BeginExplicit(Start.AddMinutes(2)));
        Assert.False(continuation.TryRestore(snapshot, Start.AddMinutes(2), true, true));
        Assert.Null(continuation.Snapshot());
    }

    [Theory]
    [InlineData("Registered", true, true, false)]
    [InlineData("WaitingTrust", false, false, false)]
    [InlineData("UnsupportedUI", false, true, true)]
    [InlineData("registered", false, true, true)]
    public void DescribesEachStatusGroup(string status, bool verified, bool dialog, bool warning)
    {
        var feedback = ZCodeProjectContinuation.DescribeLocalPreparation(status);

        Assert.Equal((verified, dialog, warning), (feedback.NativeProjectVerified, feedback.ShowDialog, feedback.IsWarning));
        Assert.StartsWith("本机文件与专用目录已完成", feedback.Message);
    }
}
