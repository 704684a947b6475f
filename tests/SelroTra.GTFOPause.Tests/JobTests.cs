/*
 * End-to-end tests that drive the loaded plugin through a stubbed game world. Each test starts
 * from the solo-host lobby that the base constructor sets up, enters the level and holds the key
 * with World.Key. It then checks PauseCoordinator, the expedition clock, Unity's time scale,
 * player agents, reactors, the Migration_A capture buffer and the captured console log. Together
 * the tests cover loading, when a hold may toggle the pause, what a pause freezes, drop-in and
 * remote players, resume and every forced exit.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using Stubs;
using UnityEngine;
using Xunit;

namespace SelroTra.GTFOPause.Tests;

public class JobTests : PluginTests
{
    [Fact]
    public void B1_LoadBindsConfigChecksPatchesAndRunsTheRuntime()
    {
        // The base static constructor deletes the config before loading, so these are the defaults
        // written into a fresh file.
        Assert.Contains("[Info:GTFOPause] GTFOPause 1.0.1 loaded; host-only hold-P toggle=P, hold=0.5s;", LoadOutput);
        var config = File.ReadAllText(ConfigPath);
        Assert.Contains("Enabled = True", config);
        Assert.Contains("PauseKey = P", config);
        Assert.Contains("HoldSeconds = 0.5", config);
        // Each of these three game methods must carry a patch owned by the plugin's Harmony id.
        foreach (var method in new MethodBase[]
                 {
                     AccessTools.Method(typeof(GameStateManager), nameof(GameStateManager.DoChangeState)),
                     AccessTools.Method(typeof(GS_AfterLevel), nameof(GS_AfterLevel.CleanupAfterExpedition)),
                     AccessTools.Method(typeof(PlayerSync), nameof(PlayerSync.IncomingLocomotion)),
                 })
        {
            Assert.Contains("SelroTra.GTFOPause", Harmony.GetPatchInfo(method)!.Owners);
        }

        Assert.Single(Object.FindObjectsOfType<PauseRuntime>());
        // A serialized value of 5 reads back as 3, so the hold time is capped at 3 seconds,
        // matching NormalizeHoldSeconds in RuleTests.
        Loaded.Config.Find("Input", "HoldSeconds")!.SetSerializedValue("5");
        Assert.Equal(3f, Plugin.HoldSeconds.Value);

        // RequirePatch is private and static, so it is reached by reflection. Asking it to confirm
        // a patch that the "other" Harmony instance does not own throws InvalidOperationException,
        // which reflection wraps in TargetInvocationException.
        var requirePatch = typeof(Plugin).GetMethod("RequirePatch", BindingFlags.NonPublic | BindingFlags.Static)!;
        var missing = Assert.Throws<TargetInvocationException>(
            () => requirePatch.Invoke(null, [new Harmony("other"), typeof(GS_InLevel), nameof(GS_InLevel.Update)]));
        Assert.IsType<System.InvalidOperationException>(missing.InnerException);
    }

    [Fact]
    public void B2_HostHoldsTheKeyForOneTogglePerHold()
    {
        HoldP();
        Assert.False(PauseCoordinator.IsPaused); // out of level
        EnterLevel();
        // 0.3 s is short of the 0.5 s threshold. A 2 s hold toggles once rather than every 0.5 s,
        // so the game stays paused.
        World.Key(KeyCode.P, 0.3f);
        Assert.False(PauseCoordinator.IsPaused);
        World.Key(KeyCode.P, 2f);
        Assert.True(PauseCoordinator.IsPaused);
        HoldP();
        Assert.False(PauseCoordinator.IsPaused);

        // With KeyCode.None configured, no hold toggles.
        Plugin.PauseKey.Value = KeyCode.None;
        HoldP();
        Assert.False(PauseCoordinator.IsPaused);
        Plugin.PauseKey.Value = KeyCode.P;
        // Once another player is master, the local player is no longer host and the key does
        // nothing.
        World.Join(2, "Bob");
        World.SetMaster(2);
        HoldP();
        Assert.False(PauseCoordinator.IsPaused);
    }

    [Fact]
    public void B3_PauseFreezesClockPlayersAndActiveReactors()
    {
        World.Join(2, "Bob");
        // Of these three reactors, only the one in Startup_intense gets its progress updates
        // disabled; the idle one and the solved one keep running.
        var active = World.Reactor(eReactorStatus.Startup_intense);
        var idle = World.Reactor(eReactorStatus.Inactive_Idle);
        var solved = World.Reactor(eReactorStatus.Shutdown_intro, solved: true);
        EnterLevel();
        World.Wait(1f);
        HoldP();
        // Read after the pause starts; the following second must not advance it.
        float pinned = Clock.ExpeditionProgressionTime;
        World.Wait(1f);

        Assert.True(Clock.IsPaused);
        Assert.Equal(pinned, Clock.ExpeditionProgressionTime);
        Assert.Equal(0f, Time.timeScale);
        AssertFrozen(Agent(1), true);
        AssertFrozen(Agent(2), true);
        Assert.False(active.m_progressUpdateEnabled);
        Assert.True(idle.m_progressUpdateEnabled && solved.m_progressUpdateEnabled);
        // The buffer holds the state from before the freeze: clock running, reactors enabled, and
        // every agent running with its standard gear wielded.
        Assert.False(Capture.ClockPaused);
        Assert.All(Capture.Agents, a => Assert.Equal((true, InventorySlot.GearStandard), a.State));
        Assert.All(Capture.Reactors, r => Assert.True(r.Enabled));
    }

    [Fact]
    public void B4_DropInKeepsTimeLiveUntilItLandsAndIsCaptured()
    {
        EnterLevel();
        // A non-default scale shows that the pre-pause value is restored, not reset to 1.
        Time.timeScale = 0.5f;
        HoldP();
        Assert.Equal(0f, Time.timeScale);
        // While the joining player is still in drop-in, time goes back to the saved 0.5 and the
        // new agent is left unfrozen.
        World.Join(3, "Carl", dropIn: true);
        World.Wait(0.3f);
        Assert.Equal(0.5f, Time.timeScale);
        AssertFrozen(Agent(3), false);
        World.Wait(5f);
        Assert.Contains("Unity time remains live because a slotted player is still in drop-in", Log);

        // Once the player lands, time stops again and a new snapshot is taken, because the roster
        // changed.
        World.Land(3);
        World.Wait(0.3f);
        Assert.Equal(0f, Time.timeScale);
        AssertFrozen(Agent(3), true);
        Assert.Contains("Migration_A pause-edge snapshot captured (player roster changed during pause).", Log);
        Assert.Equal((true, InventorySlot.GearStandard), Capture.Agents.Single(a => a.Agent == Agent(3)).State);
    }

    [Fact]
    public void B5_CapturedRemotePlayerIsHeldWhenItMovesOrWields()
    {
        World.Join(2, "Bob");
        EnterLevel();
        HoldP();
        var bob = Agent(2);
        // Wielding, or a move to the same position, puts the weapon away again.
        World.Wield(2, InventorySlot.GearMelee);
        World.Move(2, bob.Position);
        Assert.Equal(InventorySlot.None, bob.Inventory.WieldedSlot);
        // The controller is switched back on by hand, so each move shows whether the runtime
        // freezes it again. A move that comes too soon or is too small leaves it on.
        bob.PlayerCharacterController.m_updateEnabled = true;
        World.Move(2, new Vector3(3, 0, 0));
        Assert.True(bob.PlayerCharacterController.m_updateEnabled); // within 0.25 s

        World.Wait(0.3f);
        bob.PlayerCharacterController.m_updateEnabled = true;
        World.Move(2, new Vector3(bob.Position.x + 1, 0, 0));
        Assert.True(bob.PlayerCharacterController.m_updateEnabled); // under 2 units
        World.Wait(0.3f);
        bob.PlayerCharacterController.m_updateEnabled = true;
        // After 0.3 s, a 3-unit jump is past the 2-unit limit, so the controller is disabled
        // again.
        World.Move(2, new Vector3(bob.Position.x + 3, 0, 0));
        Assert.False(bob.PlayerCharacterController.m_updateEnabled);
    }

    [Fact]
    public void B6_ResumeRestoresEverythingThenRecapturesAndRecalls()
    {
        World.Join(2, "Bob");
        var reactor = World.Reactor(eReactorStatus.Shutdown_puzzleChaos);
        EnterLevel();
        Time.timeScale = 0.5f;
        World.Wait(0.5f);
        HoldP();
        World.Wait(1f);
        float pinned = Clock.ExpeditionProgressionTime;
        // The log is cleared so that the order check below sees only the resume.
        Out.GetStringBuilder().Clear();
        HoldP();

        Assert.False(PauseCoordinator.IsPaused);
        Assert.False(Clock.IsPaused);
        Assert.Equal(0.5f, Time.timeScale);
        Assert.True(reactor.m_progressUpdateEnabled);
        AssertFrozen(Agent(1), false);
        AssertFrozen(Agent(2), false);
        // The resume snapshot records the pinned expedition time, so it is taken after local state
        // is restored and before the clock moves on.
        Assert.Equal(pinned, Capture.ExpeditionTime);
        Assert.False(Capture.ClockPaused);
        Assert.All(Capture.Agents, a => Assert.Equal((true, InventorySlot.GearStandard), a.State));
        var log = Log;
        // The fresh capture must be logged before the recall of Migration_A.
        Assert.True(log.IndexOf("captured (resume after local state restoration)") < log.IndexOf("[SNet] recall Migration_A"));
    }

    [Fact]
    public void B7_EveryWayOutOfThePauseRestoresTheGame()
    {
        // Each exit names the reason that must appear in the log as "(reason).". The
        // plugin-disabled, key-code and host cases also restore their settings so the next round
        // can pause again.
        var exits = new (string Why, System.Action Act)[]
        {
            ("leaving InLevel", () => GameStateManager.DoChangeState(eGameStateName.Lobby)),
            ("expedition cleanup", GS_AfterLevel.CleanupAfterExpedition),
            ("plugin disabled", () => { Plugin.Enabled.Value = false; World.Wait(0.1f); Plugin.Enabled.Value = true; }),
            ("runtime update exception", () => { Plugin.PauseKey.Value = (KeyCode)9999; World.Wait(0.1f); Plugin.PauseKey.Value = KeyCode.P; }),
            ("runtime component destroyed", () => Object.Destroy(Object.FindObjectsOfType<PauseRuntime>()[0])),
            ("host or in-level state changed", () => { World.Join(2, "Bob"); World.SetMaster(2); World.Wait(0.1f); World.Leave(2); }),
        };
        // The rounds run one after another with no base-constructor reset in between, so each
        // pause starts from the state the previous exit left.
        foreach (var (why, act) in exits)
        {
            EnterLevel();
            // The "runtime component destroyed" case removes the runtime, so a new one is added
            // before the next pause.
            if (Object.FindObjectsOfType<PauseRuntime>().Length == 0) Loaded.AddComponent<PauseRuntime>();
            HoldP();
            Assert.True(PauseCoordinator.IsPaused, why);
            act();
            Assert.False(PauseCoordinator.IsPaused, why);
            Assert.Contains($"({why}).", Log);
            Assert.False(Clock.IsPaused);
            AssertFrozen(Agent(1), false);
        }
    }
}
