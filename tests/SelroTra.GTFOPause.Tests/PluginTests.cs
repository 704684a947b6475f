/*
 * Shared base for the end-to-end tests. All console output goes to one StringWriter, which serves
 * both as the load message and as the per-test Log. Because the plugin, the world and that writer
 * are static, the assembly attribute disables parallel test runs.
 */
using System.IO;
using BepInEx.Unity.IL2CPP;
using Player;
using SNetwork;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroTra.GTFOPause.Tests;

/// <summary>Loads the plugin once, as the loader does, and brings the world back to a solo host in the lobby before each test.</summary>
public abstract class PluginTests
{
    protected const string ConfigPath = "BepInEx/config/SelroTra.GTFOPause.cfg";
    protected static readonly StringWriter Out = new();
    protected static readonly BasePlugin Loaded;
    protected static readonly string LoadOutput;

    static PluginTests()
    {
        // Removing the config makes the loader write and bind the defaults.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        // Output is redirected before Load so that the load message lands in Out.
        System.Console.SetOut(Out);
        Loaded = PluginLoader.Load("SelroTra.GTFOPause");
        LoadOutput = Out.ToString();
    }

    protected PluginTests()
    {
        // Leaving the level and running cleanup also end any pause left by the previous test.
        GameStateManager.DoChangeState(eGameStateName.Lobby);
        GS_AfterLevel.CleanupAfterExpedition();
        // The roster is copied first, because World.Leave changes the live list.
        foreach (var player in SNet.LobbyPlayers.ToArray())
        {
            if (player != SNet.LocalPlayer) World.Leave(player.Lookup);
        }

        // A test can destroy the runtime component, so it is re-added here.
        if (Object.FindObjectsOfType<PauseRuntime>().Length == 0) Loaded.AddComponent<PauseRuntime>();
        Plugin.Enabled.Value = true;
        Plugin.PauseKey.Value = KeyCode.P;
        Plugin.HoldSeconds.Value = 0.5f;
        Time.timeScale = 1f;
        // One frame lets the runtime apply the reset settings before the log is cleared.
        World.Wait(0.1f);
        Out.GetStringBuilder().Clear();
    }

    protected static string Log => Out.ToString();

    protected static SNet_Capture.Buffer Capture => SNet.Capture.Buffers[eBufferType.Migration_A];

    protected static void EnterLevel() => GameStateManager.DoChangeState(eGameStateName.InLevel);

    /// <summary>
    /// 0.6 s is just past the default 0.5 s hold.
    /// </summary>
    protected static void HoldP() => World.Key(KeyCode.P, 0.6f);

    protected static PlayerAgent Agent(ulong lookup) => World.AgentOf(lookup);

    /// <summary>Controls off, input filtered and weapon away, or all three as before the pause.</summary>
    protected static void AssertFrozen(PlayerAgent agent, bool frozen)
    {
        Assert.Equal(!frozen, agent.PlayerCharacterController.m_updateEnabled);
        Assert.Equal(frozen ? eFocusState.None : eFocusState.FPS, agent.InputFilter);
        Assert.Equal(frozen ? InventorySlot.None : InventorySlot.GearStandard, agent.Inventory.WieldedSlot);
    }
}
