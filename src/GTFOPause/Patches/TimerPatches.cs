using HarmonyLib;

namespace GTFOPause.Patches
{
    /// <summary>
    /// While paused, hold the expedition progression time at the value captured
    /// when the pause began, after every in-level update.
    /// </summary>
    [HarmonyPatch(typeof(GS_InLevel), nameof(GS_InLevel.Update))]
    internal static class TimerPatches
    {
        /// <summary>
        /// Runs after each GS_InLevel.Update and overwrites whatever that update advanced the timer
        /// to.
        /// </summary>
        private static void Postfix()
        {
            if (PauseState.IsPaused)
            {
                Clock.ExpeditionProgressionTime = PauseState.FrozenExpeditionTime;
            }
        }
    }
}
