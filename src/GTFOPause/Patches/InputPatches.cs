/*
 * Harmony prefixes on the input mapper's button and axis reads report not-pressed or zero and skip
 * the original read. This happens only while paused in first-person focus states, and not for the
 * chat and voice actions PauseRules lets through. Returning true runs the original read unchanged.
 */
using HarmonyLib;

namespace GTFOPause.Patches
{
    /// <summary>Everything the gameplay code reads goes through InputMapper.</summary>
    [HarmonyPatch(typeof(InputMapper))]
    internal static class InputPatches
    {
        /// <summary>
        /// All three conditions must hold. Menu focus is not in BlocksInputIn, so menus keep their
        /// input while paused.
        /// </summary>
        private static bool ShouldBlock(InputAction action)
        {
            return PauseState.IsPaused
                   && !PauseRules.AllowedWhilePaused(action)
                   && PauseRules.BlocksInputIn(FocusStateManager.CurrentState);
        }

        [HarmonyPatch("DoGetButton")]
        [HarmonyPrefix]
        private static bool DoGetButton(InputAction action, ref bool __result)
        {
            return Pass(action, ref __result);
        }

        [HarmonyPatch("DoGetButtonDown")]
        [HarmonyPrefix]
        private static bool DoGetButtonDown(InputAction action, ref bool __result)
        {
            return Pass(action, ref __result);
        }

        [HarmonyPatch("DoGetButtonUp")]
        [HarmonyPrefix]
        private static bool DoGetButtonUp(InputAction action, ref bool __result)
        {
            return Pass(action, ref __result);
        }

        [HarmonyPatch("DoGetAxis")]
        [HarmonyPrefix]
        private static bool DoGetAxis(InputAction action, ref float __result)
        {
            if (!ShouldBlock(action))
            {
                return true;
            }

            __result = 0f;
            return false; // skip original while paused
        }

        /// <summary>
        /// The result is written before returning false because a skipped original leaves __result
        /// as the only answer the caller sees.
        /// </summary>
        private static bool Pass(InputAction action, ref bool result)
        {
            if (!ShouldBlock(action))
            {
                return true;
            }

            result = false;
            return false; // skip original while paused
        }
    }
}
