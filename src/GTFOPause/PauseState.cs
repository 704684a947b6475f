/*
 * Keeps a flag set of pause reasons and turns its empty/non-empty edge into the real pause: time
 * scale to zero, progression time captured and Wwise audio suspended, all undone on resume. Add,
 * Remove and Clear all go through Set, which acts only when the paused flag flips.
 */
using UnityEngine;

namespace GTFOPause
{
    /// <summary>
    /// The set of things holding the game paused:
    /// Time.timeScale 0 freezes every moving thing without pausing the network,
    /// Wwise Suspend silences the sound the same way.
    /// </summary>
    internal static class PauseState
    {
        private static PauseReason s_reasons = PauseReason.None;
        private static float s_savedTimeScale = 1f;

        public static bool IsPaused { get; private set; }

        public static PauseReason Reasons => s_reasons;

        /// <summary>Expedition progression anchor captured at pause; see TimerPatches.</summary>
        public static float FrozenExpeditionTime { get; private set; }

        public static void Add(PauseReason reason) => Set(s_reasons | reason);

        public static void Remove(PauseReason reason) => Set(s_reasons & ~reason);

        public static void Clear() => Set(PauseReason.None);

        private static void Set(PauseReason reasons)
        {
            s_reasons = reasons;

            bool paused = reasons != PauseReason.None;
            // Example: Menu is held and Hotkey is added. The reasons change but IsPaused is
            // already true, so the time scale is not saved again, which would store 0.
            if (paused == IsPaused)
            {
                return;
            }

            IsPaused = paused;

            if (paused)
            {
                // If the time scale is already 0 when the pause starts, resume restores 1 instead
                // of leaving the game frozen.
                s_savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                Time.timeScale = 0f;
                // TimerPatches writes this value back after every in-level update while paused.
                FrozenExpeditionTime = Clock.ExpeditionProgressionTime;
                SetAudioSuspended(true);
                Logger.Info($"Paused ({reasons})");
            }
            else
            {
                Time.timeScale = s_savedTimeScale;
                SetAudioSuspended(false);
                Logger.Info("Resumed");
            }
        }

        private static void SetAudioSuspended(bool suspend)
        {
            try
            {
                var result = suspend
                    ? AkSoundEngine.Suspend(false)
                    : AkSoundEngine.WakeupFromSuspend();

                // A failed audio call is only logged. The pause state and time scale have already
                // changed.
                if (result != AKRESULT.AK_Success)
                {
                    Logger.Warn($"Wwise {(suspend ? "Suspend" : "WakeupFromSuspend")} returned {result}");
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error($"Wwise {(suspend ? "Suspend" : "WakeupFromSuspend")} failed: {ex}");
            }
        }
    }
}
