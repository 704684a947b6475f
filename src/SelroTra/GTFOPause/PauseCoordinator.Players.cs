using System;
using Player;

namespace SelroTra.GTFOPause;

internal static partial class PauseCoordinator
{
    // Freezes one captured player while its agent is still the one in the snapshot; the time-scale
    // hold waits on PauseApplied.
    private static void TryApplyPlayerPause(PlayerSnapshot snapshot)
    {
        try
        {
            var agent = snapshot.Agent;
            if (!IsSameAgent(snapshot, agent))
            {
                snapshot.PauseApplied = false;
                return;
            }

            agent.RequestToggleControlsEnabled(false);
            agent.InputFilter = eFocusState.None;
            if (agent.Inventory != null
                && agent.Inventory.WieldedSlot != InventorySlot.None
                && agent.Sync != null)
                agent.Sync.WantsToWieldSlot(InventorySlot.None, false);
            snapshot.PauseApplied = true;
        }
        catch (Exception e)
        {
            snapshot.PauseApplied = false;
            // One warning per snapshot, so a player that keeps failing does not flood the log.
            if (!snapshot.PauseApplyWarningLogged)
            {
                Plugin.PluginLog?.LogWarning(
                    "Could not apply pause to a captured player: " + e.Message);
                snapshot.PauseApplyWarningLogged = true;
            }
        }
    }

    // The snapshot table is left in place; ForceResume clears it through ClearSessionData.
    private static void RestorePlayers()
    {
        foreach (var snapshot in PlayerSnapshots.Values)
            RestorePlayer(snapshot);
    }

    // Same restore for the Migration_A capture; ReapplyPausedState freezes the players again.
    private static void TemporarilyRestorePlayersForCapture()
    {
        RestorePlayers();
    }

    private static void RestorePlayer(PlayerSnapshot snapshot)
    {
        try
        {
            var agent = snapshot.Agent;
            // A replaced agent is a new one that was never frozen, so it is left as it is.
            if (!IsSameAgent(snapshot, agent))
                return;

            agent.RequestToggleControlsEnabled(snapshot.ControlsWereEnabled);
            agent.InputFilter = snapshot.InputFilter;
            if (snapshot.WieldedSlot != InventorySlot.None && agent.Sync != null)
                agent.Sync.WantsToWieldSlot(snapshot.WieldedSlot, false);
        }
        catch (Exception e)
        {
            Plugin.PluginLog?.LogWarning(
                "Could not restore a paused player's control state: " + e.Message);
        }
    }
}
