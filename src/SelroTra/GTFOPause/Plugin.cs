/*
 * Serves as the BepInEx IL2CPP entry point. Load binds the config entries that other code reads
 * through static properties, registers PauseRuntime with IL2CPP and applies the assembly's Harmony
 * patches. It then confirms that three required methods were patched, and only after that attaches
 * the runtime. If any of these steps throws, all patches are removed and the exception is
 * rethrown. The static properties are null until Load assigns them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.GTFOPause;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.GTFOPause";
    internal const string Name = "GTFOPause";
    internal const string Version = "1.0.1";
}

[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource PluginLog { get; private set; } = null!;

    internal static ConfigEntry<bool> Enabled { get; private set; } =
        null!;

    internal static ConfigEntry<KeyCode> PauseKey { get; private set; } =
        null!;

    internal static ConfigEntry<float> HoldSeconds { get; private set; } =
        null!;

    public override void Load()
    {
        PluginLog = Log;

        Enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Enable host pause and resume hotkey handling.");
        PauseKey = Config.Bind(
            "Input",
            "PauseKey",
            KeyCode.P,
            "Host-only pause key. None disables the hotkey.");
        // The allowed range matches the gate's clamp, so config validation and
        // NormalizeHoldSeconds agree on 0.1 to 3 seconds.
        HoldSeconds = Config.Bind(
            "Input",
            "HoldSeconds",
            PauseInputGate.DefaultHoldSeconds,
            new ConfigDescription(
                "Continuous hold time before a single pause/resume toggle.",
                new AcceptableValueRange<float>(
                    PauseInputGate.MinimumHoldSeconds,
                    PauseInputGate.MaximumHoldSeconds)));

        // The injected type must be registered before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<PauseRuntime>();
        var harmony = new HarmonyX(PluginInfo.Guid);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Each essential hook must appear among the patched methods; if one is absent, the
            // throw triggers the unpatch below.
            RequirePatch(harmony, typeof(GameStateManager), nameof(GameStateManager.DoChangeState));
            RequirePatch(harmony, typeof(GS_AfterLevel), nameof(GS_AfterLevel.CleanupAfterExpedition));
            RequirePatch(harmony, typeof(Player.PlayerSync), nameof(Player.PlayerSync.IncomingLocomotion));
            // The component is attached only after every check passes, so Update never runs
            // unpatched.
            _ = AddComponent<PauseRuntime>();
        }
        catch
        {
            harmony.UnpatchSelf();
            throw;
        }

        Log.LogInfo(
            $"{PluginInfo.Name} {PluginInfo.Version} loaded; host-only hold-P toggle={PauseKey.Value}, hold={HoldSeconds.Value:0.##}s; GTFO Clock and controlled players pause while Unity physics remains live for drop-in.");
    }

    /// <summary>
    /// Matches on declaring type and name only, so any overload with that name counts.
    /// </summary>
    private static void RequirePatch(HarmonyX harmony, Type targetType, string methodName)
    {
        foreach (var method in harmony.GetPatchedMethods())
        {
            if (method.DeclaringType == targetType && method.Name == methodName)
            {
                return;
            }
        }

        throw new InvalidOperationException(
            $"Required Harmony patch was not installed: {targetType.FullName}.{methodName}");
    }
}
