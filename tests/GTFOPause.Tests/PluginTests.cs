/*
 * Shared fixture for the plugin tests. The static constructor deletes any old config, captures the
 * console and loads the plugin once. Each test's constructor then returns the world to a solo host
 * in the lobby, with default settings and empty logs. Parallel runs are turned off because the
 * stub world, the plugin state and the captured console are all static.
 */
using System.IO;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using SNetwork;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTFOPause.Tests
{
    /// <summary>Loads the plugin once, as the loader does, and brings the world back to a solo host in the lobby before each test.</summary>
    public abstract class PluginTests
    {
        protected const string ConfigPath = "BepInEx/config/alnevio.GTFOPause.cfg";
        protected static readonly StringWriter Out = new();
        protected static readonly string LoadOutput;

        static PluginTests()
        {
            // Without an old file the plugin writes its default config, which A1 reads back.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            System.Console.SetOut(Out);
            PluginLoader.Load("alnevio.GTFOPause");
            LoadOutput = Out.ToString();
        }

        protected PluginTests()
        {
            GameStateManager.DoChangeState(eGameStateName.Lobby);
            FocusStateManager.ChangeState(eFocusState.FPS);
            // Frames run in the lobby before the other players leave.
            World.Wait(1.1f);
            foreach (var player in SNet.LobbyPlayers.ToArray())
            {
                if (player != SNet.LocalPlayer) World.Leave(player.Lookup);
            }

            PauseConfig.PauseOnMenu.Value = false;
            PauseConfig.ShowNotifications.Value = true;
            PauseConfig.AllowMultiplayerPause.Value = true;
            Time.timeScale = 1f;
            World.Wait(0.1f);
            // Cleared after setup, so logs and packets hold only what the test itself causes.
            Out.GetStringBuilder().Clear();
            NetworkAPI.Sent.Clear();
            EventLog.Clear();
        }

        protected static string Log => Out.ToString();

        protected static System.Collections.Generic.List<string> EventLog => GuiManager.PlayerLayer.m_gameEventLog.Items;

        protected static NetworkAPI.Packet LastSent => NetworkAPI.Sent[^1];

        protected static void EnterLevel() => GameStateManager.DoChangeState(eGameStateName.InLevel);

        protected static void Recv(ulong from, string name, params string[] fields) => NetworkAPI.Receive(from, "GTFOPause." + name, fields);

        /// <summary>Bob (lookup 2) joins with the mod, while the local player hosts.</summary>
        protected static void JoinModdedBob()
        {
            World.Join(2, "Bob");
            World.Wait(0.1f);
            Recv(2, "Hello", "Protocol=1");
        }
    }
}
