/*
 * Implements a host-only pause for a GTFO level. Toggle starts a session in BeginPause, which
 * records Unity time scale, the GTFO Clock pause flag and expedition progression time. It then
 * captures a Migration_A game-state buffer, freezes every ready player and every reactor in an
 * active phase, pauses the Clock and sets the time scale. Each frame EnforcePause re-pins the
 * Clock and progression time and, on unscaled-time timers, re-runs player and reactor capture so
 * late joiners are frozen too. ForceResume puts every stored value back, may replay a freshly
 * captured buffer to all synced players, and empties the shared static collections. The Harmony
 * patches at the end force a resume when the level is left and hold remote players still while
 * paused.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using Agents;
using BepInEx.Logging;

namespace SelroTra.GTFOPause;

internal static partial class PauseCoordinator
{
    /// <summary>
    /// Per-player record of control state from before the pause, keyed elsewhere by the owner's
    /// lookup. It also keeps the native pointers of the agent and its controller, so IsSameAgent
    /// can tell when a new agent has replaced the one captured under the same lookup. PauseApplied
    /// is read by HasPendingDropInOrUncapturedPlayer to decide whether this player still keeps
    /// Unity time live.
    /// </summary>
    private sealed class PlayerSnapshot
    {
        internal PlayerSnapshot(
            PlayerAgent agent,
            IntPtr agentPointer,
            IntPtr controllerPointer,
            bool controlsWereEnabled,
            eFocusState inputFilter,
            InventorySlot wieldedSlot)
        {
            Agent = agent;
            AgentPointer = agentPointer;
            ControllerPointer = controllerPointer;
            ControlsWereEnabled = controlsWereEnabled;
            InputFilter = inputFilter;
            WieldedSlot = wieldedSlot;
        }

        internal PlayerAgent Agent { get; }

        /// <summary>
        /// CaptureAndDisableAgent only builds a snapshot when both pointers are non-zero, so a zero
        /// value here never matches a live agent.
        /// </summary>
        internal IntPtr AgentPointer { get; }

        internal IntPtr ControllerPointer { get; }

        /// <summary>
        /// Copied from the controller's m_updateEnabled at capture time, not from the agent.
        /// </summary>
        internal bool ControlsWereEnabled { get; }

        internal eFocusState InputFilter { get; }

        internal InventorySlot WieldedSlot { get; }

        internal bool PauseApplied { get; set; }

        internal bool PauseApplyWarningLogged { get; set; }
    }

    /// <summary>
    /// Intervals are in unscaled seconds so they keep running while timeScale is zero; 0.25 means
    /// players are reconciled at most four times a second.
    /// </summary>
    private const float PlayerRefreshSeconds = 0.25f;
    private const float ReactorRefreshSeconds = 0.50f;
    private const float RemoteControlResendSeconds = 0.25f;

    /// <summary>
    /// Holds the pause-edge clock snapshot; IsPaused and TryGetSnapshot on it gate every
    /// enforcement path in this class.
    /// </summary>
    private static readonly PauseSessionState
        Session = new();

    /// <summary>
    /// Set of lookups captured at the last reconcile; Reconcile reports whether that set changed so
    /// a fresh migration snapshot can be queued.
    /// </summary>
    private static readonly RosterSnapshot<ulong> PauseRoster = new();
    /// <summary>
    /// Original m_progressUpdateEnabled value per reactor native pointer. ReactorReferences below
    /// holds the matching objects, and the two are always cleared together.
    /// </summary>
    private static readonly BooleanStateLedger<IntPtr> ReactorProgress = new();
    private static readonly Dictionary<IntPtr, LG_WardenObjective_Reactor> ReactorReferences = new();
    private static readonly Dictionary<ulong, PlayerSnapshot> PlayerSnapshots = new();
    /// <summary>
    /// Per-lookup earliest unscaled time at which HandleRemoteLocomotion may act again; entries are
    /// removed when a player's snapshot is dropped.
    /// </summary>
    private static readonly Dictionary<ulong, float> NextRemoteControlEnforcementAt = new();

    /// <summary>
    /// True only after the most recent CaptureMigrationSnapshotNow call reached CaptureGameState
    /// without throwing.
    /// </summary>
    private static bool _hasMigrationSnapshot;
    /// <summary>
    /// Set by QueueMigrationSnapshotRefresh and consumed by FlushPendingMigrationSnapshot or by a
    /// recall-requesting ForceResume.
    /// </summary>
    private static bool _migrationRefreshPending;
    private static string? _migrationRefreshReason;
    /// <summary>
    /// Shared by both roster readers, so together they log at most three warnings; ClearSessionData
    /// does not reset it.
    /// </summary>
    private static int _rosterReadWarnings;
    /// <summary>
    /// Zero makes the first EnforcePause after BeginPause run the player and reactor refresh at
    /// once.
    /// </summary>
    private static float _nextPlayerRefreshAt;
    private static float _nextReactorRefreshAt;
    private static bool _pendingPlayerWarningLogged;

    internal static bool IsPaused => Session.IsPaused;

    /// <summary>
    /// Any exception while reading SNet or the game state counts as not in level, which makes
    /// EnforcePause end the session.
    /// </summary>
    internal static bool IsHostInLevel
    {
        get
        {
            try
            {
                return SNet.IsMaster
                       && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Ignored unless this client is the master and in level; otherwise it flips between pause and
    /// a resume that asks for a network recall.
    /// </summary>
    internal static void Toggle()
    {
        if (!IsHostInLevel)
            return;

        if (Session.IsPaused)
            ForceResume("host hotkey", true);
        else
            BeginPause();
    }


    // GTFO's clock and expedition progression values remain under host
    // control while paused. Roster membership is refreshed on a timer rather
    // than every frame.
    internal static void EnforcePause(float unscaledNow)
    {
        // With no active session there is nothing to enforce, and the refresh timers are left
        // untouched.
        if (!Session.TryGetSnapshot(out var snapshot))
            return;
        if (!IsHostInLevel)
        {
            // No recall is requested, because the host may no longer be master or in level.
            ForceResume("host or in-level state changed", false);
            return;
        }

        try
        {
            // Re-applied every frame in case other game code clears the Clock pause between
            // frames.
            if (!Clock.IsPaused)
                Clock.SetPaused(true);
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not re-apply GTFO Clock pause: " + e.Message);
        }

        try
        {
            // Progression time is pinned back to the pause-edge value whenever it has drifted.
            if (Clock.ExpeditionProgressionTime
                != snapshot.ExpeditionProgressionTime)
            {
                Clock.ExpeditionProgressionTime =
                    snapshot.ExpeditionProgressionTime;
            }
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not re-apply expedition progression snapshot: "
                + e.Message);
        }

        // With a non-finite clock the timer comparisons below are meaningless, so the refreshes
        // are skipped and only the time scale is re-evaluated.
        if (float.IsNaN(unscaledNow) || float.IsInfinity(unscaledNow))
        {
            ApplyPauseTimeScale(snapshot);
        }
        else
        {
            // The time scale is re-evaluated right after reconciling, because a capture in this
            // pass may clear the last pending player. For example, at now 10.0 the next refresh is
            // due at 10.25.
            if (unscaledNow >= _nextPlayerRefreshAt)
            {
                CaptureAndReconcilePlayers(pauseEdge: false);
                _nextPlayerRefreshAt = unscaledNow + PlayerRefreshSeconds;
                ApplyPauseTimeScale(snapshot);
            }

            // Reactor scans run on their own slower timer; at now 10.0 the next one is due at
            // 10.50.
            if (unscaledNow >= _nextReactorRefreshAt)
            {
                CaptureAndDisableReactors();
                _nextReactorRefreshAt = unscaledNow + ReactorRefreshSeconds;
            }
        }
    }

    /// <summary>
    /// A negative value means no pending-player period is being timed.
    /// </summary>
    private static float _pendingPlayerSince = -1f;
    private const float PendingPlayerWarningSeconds = 5.0f;

    /// <summary>
    /// Chooses between the pause-edge time scale and the paused value through PauseTimeScalePolicy.
    /// It also times how long a pending player has kept time live, and warns once after five
    /// seconds of that.
    /// </summary>
    private static void ApplyPauseTimeScale(PauseStateSnapshot snapshot)
    {
        var holdUnityTime = HasPendingDropInOrUncapturedPlayer();
        // A player still in drop-in or not yet captured keeps Unity time live
        // so that player can finish joining and be captured.
        var target = PauseTimeScalePolicy.SelectTarget(
            snapshot.TimeScale,
            holdUnityTime);

        if (!holdUnityTime)
        {
            // The pending period ended, so the next one starts a fresh timer and may warn again.
            _pendingPlayerSince = -1f;
            _pendingPlayerWarningLogged = false;
        }
        else
        {
            var now = Time.unscaledTime;
            if (!float.IsNaN(now) && !float.IsInfinity(now))
            {
                // A new period starts when none is running, or when unscaled time went backwards
                // past the recorded start.
                if (_pendingPlayerSince < 0f || now < _pendingPlayerSince)
                {
                    _pendingPlayerSince = now;
                    _pendingPlayerWarningLogged = false;
                }
                // For example, with a pending period that began at 3.0, a call at 8.1 measures 5.1
                // seconds, logs the warning and sets the flag so later calls stay quiet.
                if (!_pendingPlayerWarningLogged
                    && now - _pendingPlayerSince >= PendingPlayerWarningSeconds)
                {
                    Plugin.PluginLog?.LogWarning(
                        "Unity time remains live because a slotted player is still "
                        + "in drop-in or lacks an applied pause snapshot.");
                    _pendingPlayerWarningLogged = true;
                }
            }
        }

        try
        {
            // Writes only on change, so repeated calls with the same target do not touch Unity
            // time.
            if (UnityEngine.Time.timeScale != target)
                UnityEngine.Time.timeScale = target;
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not apply paused time-scale mode: " + e.Message);
        }
    }

    /// <summary>
    /// Builds one PauseRosterMemberState per slotted entry and lets PauseTimeScalePolicy decide
    /// whether anyone is still pending. The second argument to HasPendingPlayer is false only when
    /// the roster could not be read. Any exception returns true, which keeps Unity time live rather
    /// than freezing a joining player.
    /// </summary>
    private static bool HasPendingDropInOrUncapturedPlayer()
    {
        try
        {
            var slots = SNet.Slots;
            if (slots == null || slots.SlottedPlayers == null)
                return PauseTimeScalePolicy.HasPendingPlayer(null, false);
            var roster = new List<PauseRosterMemberState>();
            foreach (var player in slots.SlottedPlayers)
            {
                if (player is null)
                {
                    // A null entry is still recorded, as in slot with no lookup, so the policy can
                    // weigh it.
                    roster.Add(new PauseRosterMemberState(true, false, false, false, false));
                    continue;
                }
                var inSlot = player.IsInSlot;
                // Entries not in a slot are left out of the roster entirely.
                if (!inSlot)
                    continue;

                var lookup = player.Lookup;
                var hasLookup = lookup != 0UL;
                var inDropIn = player.IsInDropIn;
                var sameAgent = false;
                var applied = false;
                // A player counts as applied only when it is out of drop-in and has a snapshot
                // whose pointers match the current agent, and that snapshot has PauseApplied set.
                if (hasLookup && !inDropIn && PlayerSnapshots.TryGetValue(
                        lookup, out var snapshot))
                {
                    var agent = FindAgent(lookup);
                    sameAgent = IsSameAgent(snapshot, agent);
                    applied = sameAgent && snapshot.PauseApplied;
                }
                roster.Add(new PauseRosterMemberState(
                    inSlot, hasLookup, inDropIn, sameAgent, applied));
            }
            return PauseTimeScalePolicy.HasPendingPlayer(roster, true);
        }
        catch (Exception e)
        {
            if (_rosterReadWarnings++ < 3)
            {
                Plugin.PluginLog?.LogWarning(
                    "Could not resolve pending drop-in state; keeping Unity time live: "
                    + e.Message);
            }
            return true;
        }
    }

    /// <summary>
    /// Linear scan of the in-level agents that returns the first agent whose owner has this lookup,
    /// or null when none matches or the list is null.
    /// </summary>
    private static PlayerAgent? FindAgent(ulong lookup)
    {
        var agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null)
            return null;
        foreach (var candidate in agents)
            if (candidate != null && candidate.Owner != null
                && candidate.Owner.Lookup == lookup)
                return candidate;
        return null;
    }

    /// <summary>
    /// Consumes a queued roster-change refresh. The flag is cleared in every branch, but a capture
    /// happens only while a session is active and the host is still in level.
    /// </summary>
    internal static void FlushPendingMigrationSnapshot()
    {
        if (!_migrationRefreshPending)
            return;
        if (!Session.IsPaused || !IsHostInLevel)
        {
            _migrationRefreshPending    = false;
            _migrationRefreshReason = null;
            return;
        }

        var reason = _migrationRefreshReason ?? "roster changed during pause";
        _migrationRefreshPending    = false;
        _migrationRefreshReason = null;
        CaptureMigrationSnapshotNow(reason);
    }

    internal static void ForceResume(string reason, bool requestNetworkRecall)
    {
        // A queued refresh is captured now, while pause-edge state can still be restored around
        // it, so hadPauseSnapshot reflects the current roster.
        if (requestNetworkRecall && _migrationRefreshPending)
            FlushPendingMigrationSnapshot();

        // Whether a pause-edge snapshot was captured, read before the session ends.
        var hadPauseSnapshot = _hasMigrationSnapshot;

        // With no session, leftover player or reactor state is still restored and cleared; when
        // both collections are empty the call does nothing.
        if (!Session.TryEnd(out var snapshot))
        {
            // Cleanup of leftover state when no session is active; no recall.
            if (PlayerSnapshots.Count == 0 && ReactorReferences.Count == 0)
                return;
            RestoreReactors();
            RestorePlayers();
            ClearSessionData();
            return;
        }

        // Decided before anything is restored, using the host state as it is at this moment.
        var shouldCaptureFreshSnapshot =
            PauseResumeMigrationPolicy.ShouldCaptureFreshSnapshot(
                requestNetworkRecall, hadPauseSnapshot, IsHostInLevel);


        // Each restore step is guarded separately, so one failure does not stop the Clock,
        // progression time, time scale, reactors and players from being restored.
        try { Clock.SetPaused(snapshot.ClockWasPaused); }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogError("Could not restore GTFO Clock pause flag: " + e);
        }

        try { Clock.ExpeditionProgressionTime = snapshot.ExpeditionProgressionTime; }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogError("Could not restore expedition progression time: " + e);
        }

        try
        {
            if (UnityEngine.Time.timeScale != snapshot.TimeScale)
                UnityEngine.Time.timeScale = snapshot.TimeScale;
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogError("Could not restore Unity timeScale: " + e);
        }

        // Reactors and players are restored before any fresh capture, so the buffer records the
        // unpaused game.
        RestoreReactors();
        RestorePlayers();

        var freshSnapshotCaptured = false;
        // The recall replays only a buffer captured after restoration. If that capture fails, the
        // stale pause-edge buffer is deliberately not sent.
        if (shouldCaptureFreshSnapshot)
        {
            CaptureMigrationSnapshotNow("resume after local state restoration");
            freshSnapshotCaptured = _hasMigrationSnapshot;
            if (!freshSnapshotCaptured)
            {
                Plugin.PluginLog?.LogWarning(
                    "Migration_A resume recall skipped because the fresh "
                    + "post-resume snapshot failed; the stale pause-edge buffer "
                    + "was not replayed.");
            }
        }
        if (PauseResumeMigrationPolicy.ShouldRecall(
                requestNetworkRecall, freshSnapshotCaptured, IsHostInLevel))
        {
            // Recall uses the same buffer the snapshot was captured into.
            try
            {
                SNet.Sync.StartRecallWithAllSyncedPlayers(
                    eBufferType.Migration_A,
                    false);
            }
            catch (Exception recallException)
            {
                Plugin.PluginLog?.LogError(
                    "Migration_A resume recall failed: " + recallException);
            }
        }

        // Clearing comes last, so the recall and the fresh capture above still see session data.
        ClearSessionData();

        Plugin.PluginLog?.LogInfo(
            "Game resumed; prior GTFO Clock, reactor progress, player control "
            + "states and wielded slots restored (" + reason + ").");
    }

    /// <summary>
    /// Runs for every incoming remote locomotion packet, via the PlayerSync postfix. It acts only
    /// on the host, during a pause, for a non-local agent whose owner is in slot, in sync and
    /// already captured.
    /// </summary>
    internal static void HandleRemoteLocomotion(
        PlayerAgent agent,
        Vector3     incomingPosition)
    {
        // While paused, the host holds remote players at their paused state.
        if (!Session.IsPaused || !SNet.IsMaster || agent == null
            || agent.IsLocallyOwned)
            return;

        try
        {
            var owner = agent.Owner;
            if (owner == null || !owner.IsInSlot || owner.IsOutOfSync
                || !PlayerSnapshots.ContainsKey(owner.Lookup))
                return;

            var now = UnityEngine.Time.unscaledTime;
            if (NextRemoteControlEnforcementAt.TryGetValue(
                    owner.Lookup, out var nextEnforcementAt)
                && now < nextEnforcementAt)
                return;
            // The throttle time is stored before the checks below, so even a pass that changes
            // nothing blocks the next one. For example, acting at 12.0 blocks this player until
            // 12.25.
            NextRemoteControlEnforcementAt[owner.Lookup] =
                now + RemoteControlResendSeconds;

            var hasWeapon = agent.Inventory != null
                            && agent.Inventory.WieldedSlot != InventorySlot.None;
            // Movement of two units or more from the agent's current position counts as a real
            // position change.
            var hasPositionChange = Vector3.Distance(
                incomingPosition,
                agent.Position) >= 2f;
            if (!hasWeapon && !hasPositionChange)
                return;

            // Controls are disabled again and any wielded slot is dropped; the unwield request
            // needs a Sync object.
            agent.RequestToggleControlsEnabled(false);
            if (hasWeapon && agent.Sync != null)
                agent.Sync.WantsToWieldSlot(InventorySlot.None, false);
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not hold a remote player at the paused snapshot: "
                + e.Message);
        }
    }

    /// <summary>
    /// The clock snapshot is taken first. If it cannot be read, or the session refuses it because
    /// one is already active or values are invalid, nothing else changes.
    /// </summary>
    private static void BeginPause()
    {
        PauseStateSnapshot snapshot;
        try
        {
            snapshot = new PauseStateSnapshot(
                UnityEngine.Time.timeScale,
                Clock.IsPaused,
                Clock.ExpeditionProgressionTime);
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogError(
                "Pause could not snapshot the game clocks: " + e);
            return;
        }

        if (!Session.TryBegin(snapshot))
        {
            Plugin.PluginLog?.LogWarning(
                "Pause request ignored: a pause session is already active or "
                + "clock values are invalid.");
            return;
        }

        // Per-session flags and timers start clean, so the first EnforcePause refreshes at once.
        _hasMigrationSnapshot         = false;
        _migrationRefreshPending     = false;
        _migrationRefreshReason  = null;
        _nextPlayerRefreshAt         = 0.0f;
        _nextReactorRefreshAt        = 0.0f;
        _pendingPlayerSince = -1f;
        _pendingPlayerWarningLogged = false;

        // Every player currently in the level is captured and frozen at the
        // pause edge. Late drop-ins are captured by the periodic refresh while
        // this session is active.

        try
        {
            // The migration buffer is captured while no players or reactors are frozen yet and the
            // Clock is not yet forced paused, so it records the unpaused game.
            CaptureMigrationSnapshotNow("pause edge");
            CaptureAndReconcilePlayers(pauseEdge: true);
            // The roster baseline is set after the pause-edge capture, so the first periodic
            // reconcile compares against exactly the players frozen here.
            PauseRoster.Reset(PlayerSnapshots.Keys);
            CaptureAndDisableReactors();
            // The Clock is frozen only after players and reactors, and progression time is pinned
            // to the value just recorded.
            Clock.SetPaused(true);
            Clock.ExpeditionProgressionTime = snapshot.ExpeditionProgressionTime;
            ApplyPauseTimeScale(snapshot);

            Plugin.PluginLog?.LogInfo(
                "Game paused; GTFO Clock and reactor progress are frozen. "
                + "Unity timeScale is zero when all slotted players are captured; "
                + "it returns to the pause-edge value while a drop-in or "
                + "uncaptured player needs to finish joining.");
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogError(
                "Pause setup failed; restoring captured state: " + e);
            // Any partial setup is rolled back through the normal resume path, including the fresh
            // capture and recall when allowed.
            ForceResume("pause setup rollback", true);
        }
    }

    /// <summary>
    /// Reconciles PlayerSnapshots with the agents now in level. It prunes departed lookups,
    /// re-applies the pause to unchanged agents, recaptures agents that were replaced, and captures
    /// new ready ones. Outside the pause edge, any roster change queues a migration snapshot
    /// refresh.
    /// </summary>
    private static void CaptureAndReconcilePlayers(bool pauseEdge)
    {
        // Agents are discovered by scanning PlayerAgentsInLevel and keyed by
        // their owner's lookup.
        var scanned = new Dictionary<ulong, PlayerAgent>();
        var authoritativeLookups = new HashSet<ulong>();
        // False means the slot list could not be read, in which case no snapshot is pruned.
        var authoritativeSlots = TryReadSlottedLookups(authoritativeLookups);

        try
        {
            var agents = PlayerManager.PlayerAgentsInLevel;
            if (agents != null)
            {
                foreach (var agent in agents)
                    if (agent != null)
                    {
                        var owner = agent.Owner;
                        if (owner != null && owner.IsInSlot && owner.Lookup != 0UL)
                            scanned[owner.Lookup] = agent;
                    }
            }
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not enumerate in-level player agents: " + e.Message);
        }

        var snapshotRosterChanged = false;

        // An empty slotted set also skips pruning, so a transient empty read does not drop every
        // snapshot.
        if (authoritativeSlots && authoritativeLookups.Count > 0)
        {
            // Snapshots are pruned against SNet's slotted roster.
            var removed = new List<ulong>();
            foreach (var lookup in PlayerSnapshots.Keys)
                if (!authoritativeLookups.Contains(lookup))
                    removed.Add(lookup);

            foreach (var lookup in removed)
            {
                PlayerSnapshots.Remove(lookup);
                NextRemoteControlEnforcementAt.Remove(lookup);
                snapshotRosterChanged = true;
            }
        }

        foreach (var pair in scanned)
        {
            if (PlayerSnapshots.TryGetValue(pair.Key, out var existing)
                && IsSameAgent(existing, pair.Value))
            {
                // Existing snapshot still matches the live agent, so only the pause is re-applied.
                TryApplyPlayerPause(existing);
                continue;
            }

            // An agent that is not ready or fails the capture gate is skipped, and any stale
            // snapshot under its lookup is kept until a capture can succeed.
            if (!TryGetReadySlottedOwner(pair.Value, out var owner)
                || !CanCapturePlayer(pair.Value, owner, pauseEdge))
                continue;

            if (PlayerSnapshots.TryGetValue(pair.Key, out existing))
            {
                // The agent under this lookup was replaced. Discard stale
                // references and capture once.
                PlayerSnapshots.Remove(pair.Key);
                NextRemoteControlEnforcementAt.Remove(pair.Key);
                snapshotRosterChanged = true;
            }
            if (CaptureAndDisableAgent(pair.Value, owner))
                snapshotRosterChanged = true;
        }

        // At the pause edge BeginPause sets the roster baseline itself, so reconciling here would
        // only report a spurious change.
        if (pauseEdge)
            return;

        // A fresh migration snapshot is only queued after a roster change.
        var currentLookups = new HashSet<ulong>(PlayerSnapshots.Keys);
        var rosterChanged = PauseRoster.Reconcile(
            currentLookups,
            out _,
            out _);

        if (snapshotRosterChanged || rosterChanged)
            QueueMigrationSnapshotRefresh("player roster changed during pause");
    }

    /// <summary>
    /// Requires a controller and defers the decision to PausePlayerGate using the edge flag,
    /// drop-in state, setup state and grounding; any exception means do not capture.
    /// </summary>
    private static bool CanCapturePlayer(
        PlayerAgent agent,
        SNet_Player? owner,
        bool pauseEdge)
    {
        try
        {
            var controller = agent?.PlayerCharacterController;
            return controller != null
                && PausePlayerGate.ShouldCapture(
                    pauseEdge,
                    owner != null && owner.IsInDropIn,
                    controller.m_isSetup,
                    controller.IsGrounded);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fills lookups with in-slot, non-zero entries and returns true even if none qualify; it
    /// returns false only when the slots are unavailable or reading them throws.
    /// </summary>
    private static bool TryReadSlottedLookups(HashSet<ulong> lookups)
    {
        try
        {
            var slots = SNet.Slots;
            if (slots == null || slots.SlottedPlayers == null)
                return false;

            foreach (var player in slots.SlottedPlayers)
            {
                if (player != null && player.IsInSlot && player.Lookup != 0UL)
                    lookups.Add(player.Lookup);
            }
            return true;
        }
        catch (Exception e)
        {
            if (_rosterReadWarnings++ < 3)
            {
                Plugin.PluginLog?.LogWarning(
                    "Could not read SNet.Slots.SlottedPlayers; retaining "
                    + "existing player snapshots: " + e.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Accepts only an owner that is in slot, in sync, has a non-zero lookup and reports ready;
    /// owner is reset to null on failure.
    /// </summary>
    private static bool TryGetReadySlottedOwner(
        PlayerAgent agent,
        out SNet_Player? owner)
    {
        owner = null;
        if (agent == null)
            return false;
        try
        {
            owner = agent.Owner;
            if (owner == null || !owner.IsInSlot || owner.IsOutOfSync
                || owner.Lookup == 0UL)
                return false;

            // Require SNet readiness before snapshotting.
            return owner.Load<pReady>().isReady;
        }
        catch
        {
            owner = null;
            return false;
        }
    }

    private static bool HasLanded(PlayerAgent agent)
    {
        try
        {
            var controller = agent?.PlayerCharacterController;
            return controller != null && controller.m_isSetup
                   && controller.IsGrounded;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares stored native pointers with the live agent and controller, so a re-created agent
    /// under the same lookup is treated as different. Any exception counts as not the same.
    /// </summary>
    private static bool IsSameAgent(PlayerSnapshot snapshot, PlayerAgent agent)
    {
        try
        {
            var controller = agent?.PlayerCharacterController;
            return snapshot.Agent != null
                   && agent != null
                   && snapshot.AgentPointer == agent.Pointer
                   && controller != null
                   && controller.Pointer == snapshot.ControllerPointer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a new snapshot was stored. It returns false for a lookup already
    /// captured, a controller not set up, zero pointers or any read failure, and in every false
    /// case nothing is stored.
    /// </summary>
    private static bool CaptureAndDisableAgent(
        PlayerAgent agent,
        SNet_Player? owner)
    {
        if (agent == null || owner == null || owner.Lookup == 0UL
            || PlayerSnapshots.ContainsKey(owner.Lookup))
            return false;

        bool controlsWereEnabled;
        eFocusState inputFilter;
        InventorySlot wieldedSlot;
        IntPtr agentPointer;
        IntPtr controllerPointer;

        try
        {
            var controller = agent.PlayerCharacterController;
            if (controller == null || !controller.m_isSetup)
                return false; // Setup not complete yet.

            agentPointer = agent.Pointer;
            controllerPointer = controller.Pointer;
            if (agentPointer == IntPtr.Zero || controllerPointer == IntPtr.Zero)
                return false;

            // Read before the pause is applied, so the restore later puts back the player's own
            // setting.
            controlsWereEnabled =
                controller.m_updateEnabled;

            inputFilter = agent.InputFilter;
            wieldedSlot = agent.Inventory != null
                ? agent.Inventory.WieldedSlot
                : InventorySlot.None;
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not snapshot a player's initialized control state: "
                + e.Message);
            return false;
        }

        var snapshot = new PlayerSnapshot(
            agent,
            agentPointer,
            controllerPointer,
            controlsWereEnabled,
            inputFilter,
            wieldedSlot);
        // Cannot throw on a duplicate key, because the guard at the top rejects a lookup already
        // present.
        PlayerSnapshots.Add(owner.Lookup, snapshot);
        TryApplyPlayerPause(snapshot);
        return true;
    }

    /// <summary>
    /// Scans every reactor object. Those already remembered are refrozen, and their stored
    /// reference is updated to the object just found. New reactors in an active phase are captured
    /// and frozen. An entry whose stored object now compares to null is forgotten and treated as
    /// new.
    /// </summary>
    private static void CaptureAndDisableReactors()
    {
        try
        {
            var reactors = UnityEngine.Object.FindObjectsOfType<
                LG_WardenObjective_Reactor>();
            foreach (var reactor in reactors)
            {
                if (reactor == null)
                    continue;
                var pointer = reactor.Pointer;
                if (pointer == IntPtr.Zero)
                    continue;
                if (ReactorReferences.TryGetValue(
                        pointer, out var remembered))
                {
                    if (remembered != null)
                    {
                        ReactorReferences[pointer] = reactor;
                        reactor.m_progressUpdateEnabled = false;
                        continue;
                    }

                    ReactorReferences.Remove(pointer);
                    ReactorProgress.Remove(pointer);
                }

                // Only reactors in an active phase are frozen; others keep running untouched.
                if (!IsActiveProgressReactor(reactor))
                {
                    continue;
                }

                // Cache the object only after the original flag has been saved.
                // A failed save leaves a reactor that can be retried.
                if (ReactorProgress.TryCapture(
                        pointer,
                        reactor.m_progressUpdateEnabled))
                {
                    ReactorReferences[pointer] = reactor;
                    reactor.m_progressUpdateEnabled = false;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not enumerate Warden objective reactors for pause: "
                + e.Message);
        }
    }

    /// <summary>
    /// Counts as active only an unsolved Warden objective reactor in a startup or shutdown phase
    /// listed below; every other status returns false.
    /// </summary>
    private static bool IsActiveProgressReactor(
        LG_WardenObjective_Reactor reactor)
    {
        if (!reactor.m_isWardenObjective || reactor.ObjectiveItemSolved)
            return false;

        switch (reactor.m_currentState.status)
        {
            case eReactorStatus.Startup_intense:
            case eReactorStatus.Startup_waitForVerify:
            case eReactorStatus.Startup_intro:
            case eReactorStatus.Shutdown_intro:
            case eReactorStatus.Shutdown_waitForVerify:
            case eReactorStatus.Shutdown_puzzleChaos:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only marks the refresh; the capture itself happens in FlushPendingMigrationSnapshot.
    /// </summary>
    private static void QueueMigrationSnapshotRefresh(string reason)
    {
        _migrationRefreshPending = true;
        _migrationRefreshReason  = reason;
    }

    /// <summary>
    /// Captures the Migration_A buffer as the host. The finally block re-freezes the session even
    /// when the method returns early because this client is not master or has no capture object.
    /// </summary>
    private static void CaptureMigrationSnapshotNow(string reason)
    {
        // Always start this capture attempt from an explicit failed state.
        _hasMigrationSnapshot = false;

        // While paused, the pause-edge reactor, player and clock state is put
        // back for the capture and the frozen values are reapplied afterwards.
        var hasPausedStateSnapshot =
            Session.TryGetSnapshot(out var pausedSnapshot);

        try
        {
            if (hasPausedStateSnapshot)
                TemporarilyRestorePauseEdgeStateForCapture(pausedSnapshot);

            if (!SNet.IsMaster || SNet.Capture == null)
                return;

            SNet.Capture.CaptureGameState(eBufferType.Migration_A);
            _hasMigrationSnapshot = true;

            Plugin.PluginLog?.LogInfo(
                "Migration_A pause-edge snapshot captured (" + reason + ").");
        }
        catch (Exception e)
        {
            _hasMigrationSnapshot = false;
            Plugin.PluginLog?.LogWarning(
                "Migration_A pause snapshot failed (" + reason + "): " + e.Message);
        }
        finally
        {
            if (hasPausedStateSnapshot)
                ReapplyPausedState(pausedSnapshot);
        }
    }

    /// <summary>
    /// Puts back each captured reactor's original progress flag, the players' pre-pause state and
    /// the pause-edge Clock values, so the capture records the unpaused game.
    /// </summary>
    private static void TemporarilyRestorePauseEdgeStateForCapture(
        PauseStateSnapshot snapshot)
    {
        foreach (var pair in ReactorReferences)
        {
            if (pair.Value != null
                && ReactorProgress.TryGet(pair.Key, out var original))
                pair.Value.m_progressUpdateEnabled = original;
        }

        TemporarilyRestorePlayersForCapture();
        Clock.SetPaused(snapshot.ClockWasPaused);
        Clock.ExpeditionProgressionTime = snapshot.ExpeditionProgressionTime;
    }

    /// <summary>
    /// Re-freezes the Clock, progression time, reactors and players, then re-evaluates the time
    /// scale. Each Clock and reactor step logs and continues on failure.
    /// </summary>
    private static void ReapplyPausedState(PauseStateSnapshot snapshot)
    {
        try { Clock.SetPaused(true); }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not reapply Clock pause after snapshot capture: " + e.Message);
        }

        try { Clock.ExpeditionProgressionTime = snapshot.ExpeditionProgressionTime; }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not reapply expedition time after snapshot capture: " + e.Message);
        }

        foreach (var pair in ReactorReferences)
        {
            if (pair.Value != null)
            {
                try { pair.Value.m_progressUpdateEnabled = false; }
                catch (Exception e)
                {
                    Plugin.PluginLog?.LogWarning(
                        "Could not re-freeze reactor progress: " + e.Message);
                }
            }
        }

        foreach (var player in PlayerSnapshots.Values)
            TryApplyPlayerPause(player);
        ApplyPauseTimeScale(snapshot);
    }

    /// <summary>
    /// TryTake consumes each stored flag, so a flag is restored at most once before both
    /// collections are emptied.
    /// </summary>
    private static void RestoreReactors()
    {
        foreach (var pair in ReactorReferences)
        {
            if (ReactorProgress.TryTake(pair.Key, out var original)
                && pair.Value != null)
            {
                try { pair.Value.m_progressUpdateEnabled = original; }
                catch (Exception e)
                {
                    Plugin.PluginLog?.LogWarning(
                        "Could not restore reactor progress state: " + e.Message);
                }
            }
        }
        ReactorReferences.Clear();
        ReactorProgress.Clear();
    }

    /// <summary>
    /// Returns every static field and collection to the no-session state, and ends the session
    /// object with it.
    /// </summary>
    private static void ClearSessionData()
    {
        Session.Reset();
        _hasMigrationSnapshot             = false;
        _migrationRefreshPending         = false;
        _migrationRefreshReason      = null;
        _nextPlayerRefreshAt             = 0.0f;
        _pendingPlayerSince = -1f;
        _pendingPlayerWarningLogged = false;
        _nextReactorRefreshAt        = 0.0f;
        PlayerSnapshots.Clear();
        PauseRoster.Clear();
        ReactorReferences.Clear();
        ReactorProgress.Clear();
        NextRemoteControlEnforcementAt.Clear();
    }
}

// Unpause as soon as the game leaves the level state or cleans up after the
// expedition.

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState), new Type[] { typeof(eGameStateName) })]
internal static class PauseGameStatePatch
{
    // Runs before any state change; a change to anything other than InLevel ends the pause without
    // a recall.
    [HarmonyPrefix]
    private static void Prefix(eGameStateName __0)
    {
        if (__0 != eGameStateName.InLevel)
            PauseCoordinator.ForceResume("leaving InLevel", false);
    }
}

/// <summary>
/// Expedition cleanup also ends any pause, without a recall.
/// </summary>
[HarmonyPatch(typeof(GS_AfterLevel), nameof(GS_AfterLevel.CleanupAfterExpedition), new Type[] { })]
internal static class PauseLevelCleanupPatch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        PauseCoordinator.ForceResume("expedition cleanup", false);
    }
}

[HarmonyPatch(typeof(PlayerSync), nameof(PlayerSync.IncomingLocomotion), new Type[] { typeof(pPlayerLocomotion) })]
internal static class PauseRemoteLocomotionPatch
{
    // Forwards each received remote locomotion to HandleRemoteLocomotion, which applies its own
    // pause and host checks.
    [HarmonyPostfix]
    private static void Postfix(PlayerSync __instance, pPlayerLocomotion __0)
    {
        // Packets without an agent are ignored.
        if (__instance == null || __instance.m_agent == null)
            return;

        PauseCoordinator.HandleRemoteLocomotion(
            __instance.m_agent,
            __0.Pos);
    }
}
