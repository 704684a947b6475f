/*
 * Binds four BepInEx config entries whose values other classes read live: pause on menu, hotkey,
 * notifications and multiplayer pause. Bind must run before any of them is read because the
 * properties start as null.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GTFOPause
{
    internal static class PauseConfig
    {
        public static ConfigEntry<bool> PauseOnMenu { get; private set; } = null!;

        public static ConfigEntry<KeyCode> PauseHotkey { get; private set; } = null!;

        public static ConfigEntry<bool> ShowNotifications { get; private set; } = null!;

        public static ConfigEntry<bool> AllowMultiplayerPause { get; private set; } = null!;

        public static void Bind(ConfigFile config)
        {
            // Takes effect only when PauseRules.IsSolo holds, which PauseLogic checks on each
            // focus change into the menu.
            PauseOnMenu = config.Bind(
                "General",
                "PauseOnMenu",
                false,
                "Solo only: also pause while the Esc menu is open, like Risk of Rain 2 singleplayer. "
                + "Off by default: the hotkey is the pause and Esc is just the menu.");

            // Read with Input.GetKeyDown every frame and shown in the banner through
            // KeyCode.ToString.
            PauseHotkey = config.Bind(
                "General",
                "PauseHotkey",
                KeyCode.F8,
                "Toggles the pause. Solo: pauses without opening the menu. "
                + "Multiplayer: asks the host to pause everyone.");

            ShowNotifications = config.Bind(
                "General",
                "ShowNotifications",
                true,
                "Show the PAUSED banner and the paused/resumed lines in the game event log.");

            // Read only on the host, in HostToggle, so a client's own value does not affect the
            // requests it sends.
            AllowMultiplayerPause = config.Bind(
                "Multiplayer",
                "AllowMultiplayerPause",
                true,
                "Host only: let any player with GTFOPause pause the whole squad. "
                + "Every human player needs the mod. Turn off to keep pausing solo-only.");
        }
    }
}
