/*
 * Prefix and postfix pairs around the timed button's hover and update calls swap in real frame
 * time while paused. Harmony's __state carries the saved Clock.Delta to the postfix, which puts it
 * back.
 */
using HarmonyLib;
using UnityEngine;

namespace GTFOPause.Patches
{
    /// <summary>
    /// CM_TimedButton advances on Clock.Delta, which stands still while paused:
    /// feed it real frame time for the call and restore Clock.Delta afterwards.
    /// </summary>
    [HarmonyPatch(typeof(CellMenu.CM_TimedButton))]
    internal static class MenuPatches
    {
        [HarmonyPatch("OnHoverUpdate")]
        [HarmonyPrefix]
        private static void OnHoverUpdatePrefix(out float __state)
        {
            __state = UseRealDelta();
        }

        [HarmonyPatch("OnHoverUpdate")]
        [HarmonyPostfix]
        private static void OnHoverUpdatePostfix(float __state)
        {
            RestoreDelta(__state);
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix(out float __state)
        {
            __state = UseRealDelta();
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(float __state)
        {
            RestoreDelta(__state);
        }

        private static float UseRealDelta()
        {
            if (!PauseState.IsPaused)
            {
                // -1 means nothing was saved. RestoreDelta ignores negatives, so when not paused
                // Clock.Delta is never touched.
                return -1f;
            }

            float saved = Clock.Delta;
            // Capped like a normal frame. With maximumDeltaTime at 0.333, a 0.5 s hitch counts as
            // 0.333.
            Clock.Delta = Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime);
            return saved;
        }

        private static void RestoreDelta(float saved)
        {
            if (saved >= 0f)
            {
                Clock.Delta = saved;
            }
        }
    }
}
