/*
 * Reports pause events to the log and, when notifications are on, to the in-game event log, and
 * keeps a blackscreen message up while paused. UpdateBanner runs each frame from LateUpdate and
 * builds its text from PausedBy, which the network code sets. It remembers whether it put the
 * banner up, so it only hides a message it showed itself.
 */
using GTFO.API;

namespace GTFOPause
{
    /// <summary>Feedback: log for diagnostics, banner and event log for people.</summary>
    internal static class Notify
    {
        private const int BannerPriority = 100;

        private static bool s_bannerShown;

        /// <summary>Who started the pause we are currently honouring (multiplayer).</summary>
        public static string? PausedBy { get; set; }

        public static void Event(string message)
        {
            // Logged even when notifications are off, so diagnostics do not depend on the setting.
            Logger.Info(message);

            if (!PauseConfig.ShowNotifications.Value)
            {
                return;
            }

            var layer = GuiManager.PlayerLayer;
            if (layer != null && layer.m_gameEventLog != null)
            {
                layer.m_gameEventLog.AddLogItem(message, eGameEventChatLogType.GameEvent);
            }
        }

        public static void UpdateBanner()
        {
            // The banner is hidden while the Esc menu has focus, even though the game stays
            // paused.
            bool show = PauseState.IsPaused
                        && PauseConfig.ShowNotifications.Value
                        && !PauseRules.IsMenu(FocusStateManager.CurrentState);

            // Nothing to show and nothing shown before: return without touching the interaction
            // layer, so other messages are left alone.
            if (!show && !s_bannerShown)
            {
                return;
            }

            var interaction = GuiManager.InteractionLayer;
            if (interaction == null)
            {
                return;
            }

            if (show)
            {
                interaction.SetMessage(BannerText(), ePUIMessageStyle.Blackscreen, BannerPriority);
                interaction.MessageVisible = true;
                // Repeated every frame while shown, switching off any active white boxes on the
                // prompt.
                HideIntroBoxes(interaction.m_message);
            }
            else
            {
                interaction.MessageVisible = false;
            }

            s_bannerShown = show;
        }

        private static void HideIntroBoxes(PUI_InteractionPrompt prompt)
        {
            if (prompt == null)
            {
                return;
            }

            if (prompt.m_whiteBox != null && prompt.m_whiteBox.activeSelf)
            {
                prompt.m_whiteBox.SetActive(false);
            }

            if (prompt.m_whiteBoxWide != null && prompt.m_whiteBoxWide.activeSelf)
            {
                prompt.m_whiteBoxWide.SetActive(false);
            }
        }

        private static string BannerText()
        {
            string toggle = PauseConfig.PauseHotkey.Value.ToString();
            // PausedBy is set only for multiplayer pauses, so solo pauses get the plain text.
            if (PausedBy != null)
            {
                return $"PAUSED by {PausedBy} - press {toggle} to resume";
            }

            return $"PAUSED - press {toggle} to resume";
        }
    }
}
