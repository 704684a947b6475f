/*
 * Predicates over game, lobby and focus state. They decide when play counts as solo, where the
 * hotkey works, which focus states have gameplay input blocked, and which actions stay live.
 */
using SNetwork;

namespace GTFOPause
{
    internal static class PauseRules
    {
        public static bool InLevel => GameStateManager.CurrentStateName == eGameStateName.InLevel;

        /// <summary>Solo only counts when nobody else is in the lobby.</summary>
        public static bool IsSolo => SNet.IsMaster && HumanCount() <= 1;

        public static int HumanCount()
        {
            var players = SNet.LobbyPlayers;
            if (players == null)
            {
                // A missing lobby counts as zero humans, which a host also treats as solo.
                return 0;
            }

            int humans = 0;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player != null && !player.IsBot)
                {
                    humans++;
                }
            }

            return humans;
        }

        public static bool IsMenu(eFocusState state) => state == eFocusState.Menu;

        /// <summary>Hotkey never pauses or unpauses behind a popup or into the lobby.</summary>
        public static bool HotkeyAllowedIn(eFocusState state)
        {
            return !(state == eFocusState.Popup
                     || state == eFocusState.PopupMessage
                     || state == eFocusState.Loading
                     || state == eFocusState.StartUp
                     || state == eFocusState.CharacterSelect);
        }

        public static bool BlocksInputIn(eFocusState state)
        {
            // Only first-person states are listed, so menus and other screens keep their input
            // while paused.
            return state == eFocusState.FPS
                   || state == eFocusState.FPS_CommunicationDialog
                   || state == eFocusState.FPS_TypingInChat;
        }

        /// <summary>Chat and voice keep working while paused.</summary>
        public static bool AllowedWhilePaused(InputAction action)
        {
            return action == InputAction.PushToTalkChat
                   || action == InputAction.SendChatMessage
                   || action == InputAction.OpenChatCommandLine
                   || action == InputAction.PageDown;
        }
    }
}
