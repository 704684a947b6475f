/*
 * Turns game events and the hotkey into pause reasons. Focus changes add or remove the menu
 * reason, while game state changes and checkpoint reloads force a resume. Each frame it watches
 * the session, ticks the network code and reads the hotkey. Solo play toggles PauseState directly;
 * with other humans present, the hotkey goes through PauseNet. ForceResume tells the network code
 * before clearing every reason.
 */
using GTFO.API;
using SNetwork;
using UnityEngine;

namespace GTFOPause
{
    /// <summary>
    /// Orchestration: wires game events to pause reasons and owns the hotkey.
    /// Always toggles, even mid-fight: the pause never leaves the level.
    /// </summary>
    internal static class PauseLogic
    {
        /// <summary>
        /// -1 makes the first frame look like a change, which is harmless because nothing is paused
        /// yet.
        /// </summary>
        private static int s_lastHumanCount = -1;
        private static ulong s_lastMaster;

        public static void OnFocusStateChanged(eFocusState oldState, eFocusState newState)
        {
            if (!PauseRules.InLevel)
            {
                return;
            }

            if (newState == eFocusState.PopupMessage)
            {
                // A popup message always ends the pause, including one started by another player.
                ForceResume("popup opened");
                return;
            }

            if (PauseRules.IsMenu(newState))
            {
                if (PauseConfig.PauseOnMenu.Value && PauseRules.IsSolo)
                {
                    PauseState.Add(PauseReason.Menu);
                }
            }
            else if (PauseRules.IsMenu(oldState))
            {
                // Leaving the menu removes only the Menu reason, so a hotkey or remote pause keeps
                // running.
                PauseState.Remove(PauseReason.Menu);
            }
        }

        public static void OnGameStateChanged(eGameStateName oldState, eGameStateName newState)
        {
            ForceResume($"game state {oldState} -> {newState}");
        }

        public static void OnCheckpointReloaded()
        {
            ForceResume("checkpoint reloaded");
        }

        public static void Tick()
        {
            WatchSession();
            Net.PauseNet.Tick();

            if (Input.GetKeyDown(PauseConfig.PauseHotkey.Value)
                && PauseRules.HotkeyAllowedIn(FocusStateManager.CurrentState))
            {
                OnHotkey();
            }
        }

        public static void ForceResume(string why)
        {
            // Does nothing when no reason is held, so repeated triggers do not reach the network
            // code or the log.
            if (PauseState.Reasons == PauseReason.None)
            {
                return;
            }

            Logger.Info($"Force resume: {why}");
            // Must run before Clear, because it reads the Remote flag to record the dismissed Seq.
            Net.PauseNet.OnLocalForceResume();
            PauseState.Clear();
        }

        private static void OnHotkey()
        {
            if (!PauseRules.InLevel)
            {
                return;
            }

            if (PauseRules.IsSolo)
            {
                if (PauseState.IsPaused)
                {
                    // Clearing drops every reason, so in solo play the hotkey also ends a menu
                    // pause.
                    PauseState.Clear();
                }
                else
                {
                    PauseState.Add(PauseReason.Hotkey);
                }

                return;
            }

            Net.PauseNet.OnHotkey();
        }

        private static void WatchSession()
        {
            int humans = PauseRules.HumanCount();
            ulong master = SNet.HasMaster && SNet.Master != null ? SNet.Master.Lookup : 0;

            // Tracked every frame, even unpaused. Otherwise a join during play would look like a
            // change the moment the game was later paused, which would end that pause at once.
            bool changed = humans != s_lastHumanCount || master != s_lastMaster;
            s_lastHumanCount = humans;
            s_lastMaster = master;

            if (!PauseState.IsPaused)
            {
                return;
            }

            if (!PauseRules.InLevel)
            {
                ForceResume("left the level");
                return;
            }

            if (changed)
            {
                // Losing a player or a host can never strand a pause.
                ForceResume("players or host changed");
            }
        }
    }
}
