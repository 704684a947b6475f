/*
 * Holds the pause bookkeeping. PauseStateSnapshot records the time scale, the clock-paused flag
 * and the expedition progression time. PauseSessionState allows one pause at a time and returns
 * that snapshot when the pause ends. BooleanStateLedger stores one running flag per key, keeping
 * the first capture. RosterSnapshot keeps a member set and reports who joined or left since the
 * last change.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOPause;

internal readonly struct PauseStateSnapshot
{
    internal PauseStateSnapshot(float timeScale, bool clockWasPaused, float expeditionProgressionTime)
    {
        TimeScale = timeScale;
        ClockWasPaused = clockWasPaused;
        ExpeditionProgressionTime = expeditionProgressionTime;
    }

    internal float TimeScale { get; }

    internal bool ClockWasPaused { get; }

    internal float ExpeditionProgressionTime { get; }

    /// <summary>
    /// Only the two floats are checked, and NaN or infinity in either makes TryBegin reject the
    /// snapshot.
    /// </summary>
    internal bool IsValid =>
        !float.IsNaN(TimeScale) &&
        !float.IsInfinity(TimeScale) &&
        !float.IsNaN(ExpeditionProgressionTime) &&
        !float.IsInfinity(ExpeditionProgressionTime);
}

internal sealed class PauseSessionState
{
    private PauseStateSnapshot _snapshot;

    internal bool IsPaused { get; private set; }

    internal bool TryBegin(PauseStateSnapshot snapshot)
    {
        // A second begin while paused is refused, so the snapshot from the start of the pause is
        // kept.
        if (IsPaused || !snapshot.IsValid)
        {
            return false;
        }

        _snapshot = snapshot;
        IsPaused = true;
        return true;
    }

    internal bool TryGetSnapshot(out PauseStateSnapshot snapshot)
    {
        // The stored value is copied out even when not paused, in which case it is the default
        // value; callers must check the return.
        snapshot = _snapshot;
        return IsPaused;
    }

    internal bool TryEnd(out PauseStateSnapshot snapshot)
    {
        if (!IsPaused)
        {
            snapshot = default;
            return false;
        }

        snapshot = _snapshot;
        // Clearing the field means a later TryGetSnapshot while unpaused yields the default value,
        // not the last snapshot.
        _snapshot = default;
        IsPaused = false;
        return true;
    }

    internal void Reset()
    {
        _snapshot = default;
        IsPaused = false;
    }
}

internal sealed class BooleanStateLedger<TKey>
{
    private readonly Dictionary<TKey, bool> _states = [];

    internal int Count => _states.Count;

    internal bool TryCapture(TKey key, bool wasRunning)
    {
        // The first capture wins; repeat captures for a key are ignored so the original running
        // flag survives.
        if (_states.ContainsKey(key))
        {
            return false;
        }

        _states.Add(key, wasRunning);
        return true;
    }

    internal bool TryGet(TKey key, out bool wasRunning)
    {
        return _states.TryGetValue(key, out wasRunning);
    }

    /// <summary>
    /// Reading and removing in one step means each recorded flag is handed back at most once.
    /// </summary>
    internal bool TryTake(TKey key, out bool wasRunning)
    {
        if (!_states.TryGetValue(key, out wasRunning))
        {
            return false;
        }

        _ = _states.Remove(key);
        return true;
    }

    internal bool Remove(TKey key)
    {
        return _states.Remove(key);
    }

    internal void Clear()
    {
        _states.Clear();
    }
}

internal sealed class RosterSnapshot<TKey>
{
    private readonly HashSet<TKey> _members = [];

    internal int Count => _members.Count;

    internal void Reset(IEnumerable<TKey> members)
    {
        _members.Clear();
        foreach (var member in members)
        {
            _ = _members.Add(member);
        }
    }

    internal bool Reconcile(
        IEnumerable<TKey> members,
        out HashSet<TKey> added,
        out HashSet<TKey> removed)
    {
        var current = new HashSet<TKey>(members);
        added = [];
        removed = [];

        // An empty current roster is not taken as everyone leaving while members are known; the
        // stored set is kept and false is returned.
        if (current.Count == 0 && _members.Count != 0)
        {
            return false;
        }

        // Example: stored {A,B} and current {B,C} give added {C} and removed {A}, and the stored
        // set becomes {B,C}.
        added.UnionWith(current);
        added.ExceptWith(_members);
        removed.UnionWith(_members);
        removed.ExceptWith(current);

        // An unchanged roster returns false without rewriting the stored set.
        if (added.Count == 0 && removed.Count == 0)
        {
            return false;
        }

        _members.Clear();
        _members.UnionWith(current);
        return true;
    }

    internal void Clear()
    {
        _members.Clear();
    }
}
