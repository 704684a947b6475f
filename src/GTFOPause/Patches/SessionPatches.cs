/*
 * Prefixes on session commands and on leaving the hub clear every pause reason before the game
 * acts on them, so time scale and audio are restored before the session changes.
 */
using SNetwork;
using HarmonyLib;

namespace GTFOPause.Patches
{
    /// <summary>Someone pressing quit, a vote resolving, or the game starting.</summary>
    [HarmonyPatch]
    internal static class SessionPatches
    {
        [HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.SessionCommand))]
        [HarmonyPrefix]
        private static void SessionCommand(eSessionCommandType type)
        {
            PauseLogic.ForceResume($"session command {type}");
        }

        [HarmonyPatch(typeof(SNet_SessionHub), nameof(SNet_SessionHub.LeaveHub))]
        [HarmonyPrefix]
        private static void LeaveHub()
        {
            PauseLogic.ForceResume("leaving the session");
        }
    }
}
