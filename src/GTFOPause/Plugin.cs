/*
 * BepInEx entry point. On load it wires the logger, binds config, applies the Harmony patches,
 * attaches the per-frame controller, registers the network events and subscribes the pause logic
 * to focus, game state and checkpoint events.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using GTFOPause.Net;
using HarmonyLib;

namespace GTFOPause
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "alnevio.GTFOPause";
        public const string Name = "GTFOPause";
        public const string Version = "0.1.1";

        public override void Load()
        {
            // Logger and config come first because the patches, controller and network handlers
            // read them.
            Logger.Setup(Log);
            PauseConfig.Bind(Config);

            new Harmony(Guid).PatchAll();

            AddComponent<PauseController>();
            PauseNet.Register();

            EventAPI.OnFocusStateChanged += PauseLogic.OnFocusStateChanged;
            EventAPI.OnGameStateChanged += PauseLogic.OnGameStateChanged;
            EventAPI.OnCheckpointReloaded += PauseLogic.OnCheckpointReloaded;

            Logger.Info($"{Name} {Version} loaded");
        }
    }
}
