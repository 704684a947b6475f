/*
 * Chooses the time-scale target during a pause. The target is 0 when no slotted player is pending;
 * otherwise it is the pause-edge scale, falling back to 1.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOPause;

internal readonly struct PauseRosterMemberState
{
    internal PauseRosterMemberState(
        bool isSlotted,
        bool hasLookup,
        bool isInDropIn,
        bool hasPauseSnapshot,
        bool pauseApplied)
    {
        IsSlotted = isSlotted;
        HasLookup = hasLookup;
        IsInDropIn = isInDropIn;
        HasPauseSnapshot = hasPauseSnapshot;
        PauseApplied = pauseApplied;
    }

    internal bool IsSlotted { get; }

    internal bool HasLookup { get; }

    internal bool IsInDropIn { get; }

    internal bool HasPauseSnapshot { get; }

    internal bool PauseApplied { get; }
}

internal static class PauseTimeScalePolicy
{
    internal static bool HasPendingPlayer(
        IEnumerable<PauseRosterMemberState>? roster,
        bool rosterReadable)
    {
        // A missing or unreadable roster counts as pending, so an unknown state always yields a
        // nonzero target.
        if (!rosterReadable || roster is null)
        {
            return true;
        }

        foreach (var member in roster)
        {
            // Unslotted entries are ignored. A slotted one is pending if it has no lookup, is
            // dropping in, has no snapshot, or has not had the pause applied.
            if (member.IsSlotted &&
                (!member.HasLookup || member.IsInDropIn || !member.HasPauseSnapshot || !member.PauseApplied))
            {
                return true;
            }
        }

        return false;
    }

    internal static float SelectTarget(float pauseEdgeTimeScale, bool hasPendingPlayer)
    {
        if (!hasPendingPlayer)
        {
            return 0.0f;
        }

        // A non-finite or non-positive pause-edge scale is replaced by 1, so pending players
        // always get a running scale: for example, 0 becomes 1 and 0.5 stays 0.5.
        return float.IsNaN(pauseEdgeTimeScale) ||
            float.IsInfinity(pauseEdgeTimeScale) ||
            pauseEdgeTimeScale <= 0.0f
            ? 1.0f
            : pauseEdgeTimeScale;
    }
}
