/*
 * Unit tests of the plugin's decision types, called directly with plain values and no game world:
 * the hold gate, capture and recall rules, session and ledger bookkeeping, roster diffs and
 * time-scale selection.
 */
using Xunit;

namespace SelroTra.GTFOPause.Tests;

public class RuleTests
{
    [Fact]
    public void InputGateFiresOncePerHoldAndRestartsOnAnyBreak()
    {
        var gate = new PauseInputGate();
        // From a start at 10.0, 0.4 s elapsed does not fire, 0.5 s fires, and holding on until
        // 20.0 does not fire again.
        Assert.False(gate.Tick(true, true, 10.0, 0.5f)); // the first frame only starts the hold
        Assert.False(gate.Tick(true, true, 10.4, 0.5f));
        Assert.True(gate.Tick(true, true, 10.5, 0.5f));
        Assert.False(gate.Tick(true, true, 20.0, 0.5f));

        // A false first argument clears the hold, so the next eligible press starts over.
        Assert.False(gate.Tick(false, true, 20.1, 0.5f)); // losing eligibility rearms
        gate.Tick(true, true, 21.0, 0.5f);
        // Time going back from 21.0 to 5.0 restarts the hold at 5.0, so it fires at 5.5.
        Assert.False(gate.Tick(true, true, 5.0, 0.5f)); // the clock went back: restart there
        Assert.False(gate.Tick(true, true, 5.4, 0.5f));
        Assert.True(gate.Tick(true, true, 5.5, 0.5f));

        // A NaN time never fires. A NaN hold length still fires 0.5 s after the start, at 30.5.
        Assert.False(gate.Tick(true, true, double.NaN, 0.5f));
        gate.Tick(true, true, 30.0, float.NaN);
        Assert.True(gate.Tick(true, true, 30.5, float.NaN));
        // Hold lengths are clamped to the range 0.1 to 3 seconds.
        Assert.Equal(3f, PauseInputGate.NormalizeHoldSeconds(5f));
        Assert.Equal(0.1f, PauseInputGate.NormalizeHoldSeconds(0f));
    }

    [Fact]
    public void PlayerGateNeverCapturesDropInsAndNeedsGroundAfterTheEdge()
    {
        // A true second argument refuses capture, and so does a false third. With the first
        // argument false, capture also needs the fourth to be true.
        Assert.False(PausePlayerGate.ShouldCapture(true, true, true, true));
        Assert.False(PausePlayerGate.ShouldCapture(true, false, false, true));
        Assert.True(PausePlayerGate.ShouldCapture(true, false, true, false));
        Assert.False(PausePlayerGate.ShouldCapture(false, false, true, false));
        Assert.True(PausePlayerGate.ShouldCapture(false, false, true, true));
    }

    [Fact]
    public void RecallNeedsARequestAFreshSnapshotAndTheHostInLevel()
    {
        // A fresh snapshot needs the first two flags to be true. A recall needs the second and
        // third to be true.
        Assert.True(PauseResumeMigrationPolicy.ShouldCaptureFreshSnapshot(true, true, true));
        Assert.False(PauseResumeMigrationPolicy.ShouldCaptureFreshSnapshot(true, false, true));
        Assert.False(PauseResumeMigrationPolicy.ShouldCaptureFreshSnapshot(false, true, true));
        Assert.False(PauseResumeMigrationPolicy.ShouldRecall(true, false, true));
        Assert.False(PauseResumeMigrationPolicy.ShouldRecall(true, true, false));
        Assert.True(PauseResumeMigrationPolicy.ShouldRecall(true, true, true));
    }

    [Fact]
    public void SessionKeepsTheFirstValidSnapshotAndEndsOnce()
    {
        var session = new PauseSessionState();
        // A NaN time scale or an infinite expedition time is rejected. After one valid begin,
        // later begins fail and the first snapshot is kept.
        Assert.False(session.TryBegin(new PauseStateSnapshot(float.NaN, false, 1f)));
        Assert.False(session.TryBegin(new PauseStateSnapshot(1f, false, float.PositiveInfinity)));
        Assert.True(session.TryBegin(new PauseStateSnapshot(0.5f, false, 7f)));
        Assert.False(session.TryBegin(new PauseStateSnapshot(1f, true, 9f)));
        Assert.True(session.TryEnd(out var snapshot));
        Assert.Equal((0.5f, false, 7f), (snapshot.TimeScale, snapshot.ClockWasPaused, snapshot.ExpeditionProgressionTime));
        // TryEnd succeeds once; after that the session holds no snapshot.
        Assert.False(session.TryEnd(out snapshot));
        Assert.False(session.TryGetSnapshot(out _));
    }

    [Fact]
    public void LedgerKeepsTheFirstStateAndGivesItBackOnce()
    {
        var ledger = new BooleanStateLedger<int>();
        // The first value captured for a key wins. TryGet leaves it in place, and TryTake removes
        // it.
        Assert.True(ledger.TryCapture(1, true));
        Assert.False(ledger.TryCapture(1, false));
        Assert.True(ledger.TryGet(1, out var running) && running);
        Assert.True(ledger.TryTake(1, out running) && running);
        Assert.False(ledger.TryTake(1, out _));
    }

    [Fact]
    public void RosterReportsChangesButTreatsAnEmptyReadAsTransient()
    {
        var roster = new RosterSnapshot<int>();
        roster.Reset([1, 2]);
        // Order is ignored. Going from {1,2} to {2,3} reports 3 added and 1 removed, while an
        // empty read changes nothing and leaves a count of 2.
        Assert.False(roster.Reconcile([2, 1], out _, out _));
        Assert.True(roster.Reconcile([2, 3], out var added, out var removed));
        Assert.Equal([3], added);
        Assert.Equal([1], removed);
        Assert.False(roster.Reconcile([], out added, out removed));
        Assert.Empty(added);
        Assert.Equal(2, roster.Count);
    }

    [Fact]
    public void TimeStopsOnlyWhenEverySlottedPlayerIsFrozen()
    {
        // Each pending case below differs from this frozen member in one field. A member whose
        // first field is false, like this empty one, does not hold time.
        var frozen = new PauseRosterMemberState(true, true, false, true, true);
        var empty = new PauseRosterMemberState(false, false, true, false, false);
        // A null roster, or a false second argument, counts as pending.
        Assert.True(PauseTimeScalePolicy.HasPendingPlayer(null, true));
        Assert.True(PauseTimeScalePolicy.HasPendingPlayer([frozen], false));
        Assert.False(PauseTimeScalePolicy.HasPendingPlayer([frozen, empty], true));
        foreach (var pending in new[]
                 {
                     new PauseRosterMemberState(true, false, false, true, true),
                     new PauseRosterMemberState(true, true, true, true, true),
                     new PauseRosterMemberState(true, true, false, false, true),
                     new PauseRosterMemberState(true, true, false, true, false),
                 })
        {
            Assert.True(PauseTimeScalePolicy.HasPendingPlayer([frozen, pending], true));
        }

        // Unless the second argument is true, the target is 0. When it is true, the saved scale is
        // restored, but a saved 0 or NaN becomes 1.
        Assert.Equal(0f, PauseTimeScalePolicy.SelectTarget(0.5f, false));
        Assert.Equal(0.5f, PauseTimeScalePolicy.SelectTarget(0.5f, true));
        Assert.Equal(1f, PauseTimeScalePolicy.SelectTarget(0f, true));
        Assert.Equal(1f, PauseTimeScalePolicy.SelectTarget(float.NaN, true));
    }
}
