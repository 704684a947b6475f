/*
 * End-to-end scenarios for the pause plugin. Each one drives the stub World frame by frame with
 * keys, focus and game-state changes, joins, leaves and incoming packets. It then reads the time
 * scale, sound suspension, the on-screen text, the game event log, the captured console and the
 * last packet sent. Every test starts where the PluginTests constructor leaves the world: a solo
 * host in the lobby with default settings and empty logs. So a test only enters the level and adds
 * what it needs.
 */
using System.IO;
using System.Linq;
using CellMenu;
using GTFO.API;
using SNetwork;
using Stubs;
using UnityEngine;
using Xunit;

namespace GTFOPause.Tests
{
    public class JobTests : PluginTests
    {
        [Fact]
        public void A1_LoadBindsConfigPatchesAndStartsTheController()
        {
            // The static constructor captured this console text once at load, so the version in
            // the expected line must match the plugin's version.
            Assert.Contains("[Info:GTFOPause] GTFOPause 0.1.1 loaded", LoadOutput);
            // The config was deleted before load, so these lines are the defaults the plugin
            // writes when it first binds its settings.
            var config = File.ReadAllText(ConfigPath);
            foreach (var line in new[] { "PauseOnMenu = False", "PauseHotkey = F8", "ShowNotifications = True", "AllowMultiplayerPause = True" })
            {
                Assert.Contains(line, config);
            }

            // Loading must create exactly one controller.
            Assert.Single(Object.FindObjectsOfType<PauseController>());
            EnterLevel();
            // While paused, a held Fire reads as not pressed, which shows the input hook is in
            // place. The popup then ends the pause, as A6 also checks.
            World.Key(KeyCode.F8);
            InputMapper.SetHeld(InputAction.Fire, true);
            Assert.False(InputMapper.DoGetButton(InputAction.Fire));
            InputMapper.SetHeld(InputAction.Fire, false);
            FocusStateManager.ChangeState(eFocusState.PopupMessage);
            Assert.False(PauseState.IsPaused);
        }

        [Fact]
        public void A2_SoloHotkeyPausesAndResumesToTheScaleBefore()
        {
            EnterLevel();
            // A scale other than 1 shows that resuming restores the scale from before the pause,
            // not a fixed 1.
            Time.timeScale = 0.5f;
            World.Key(KeyCode.F8);
            // Read after the pause frame, so the next 60 frames of the wait must leave it
            // unchanged.
            float frozen = Clock.ExpeditionProgressionTime;
            World.Wait(1f);
            var ui = GuiManager.InteractionLayer;
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AkSoundEngine.IsSuspended);
            Assert.Equal(frozen, Clock.ExpeditionProgressionTime);
            Assert.Contains("Paused (Hotkey)", Log);
            Assert.True(ui.MessageVisible);
            Assert.Equal("PAUSED - press F8 to resume", ui.Text);
            // Neither white box is shown behind the pause text.
            Assert.False(ui.m_message.m_whiteBox.activeSelf || ui.m_message.m_whiteBoxWide.activeSelf);

            World.Key(KeyCode.F8);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.False(AkSoundEngine.IsSuspended);
            Assert.False(ui.MessageVisible);
            ui.MessageVisible = true; // the game's own prompt: hidden once, not every frame
            // Six frames of 1/60 s.
            World.Wait(0.1f);
            Assert.True(ui.MessageVisible);
            ui.MessageVisible = false;
        }

        [Fact]
        public void A3_GameplayInputIsHeldInFirstPersonButChatAndMenusPass()
        {
            EnterLevel();
            World.Key(KeyCode.F8);
            // Fire and LookHorizontal are held back while paused. PushToTalkChat and PageDown pass
            // through.
            foreach (var action in new[] { InputAction.Fire, InputAction.LookHorizontal, InputAction.PushToTalkChat, InputAction.PageDown })
            {
                InputMapper.SetHeld(action, true);
            }

            Assert.False(InputMapper.DoGetButton(InputAction.Fire));
            Assert.False(InputMapper.DoGetButtonDown(InputAction.Fire));
            Assert.False(InputMapper.DoGetButtonUp(InputAction.Fire));
            // A held-back axis reads 0, not its held value.
            Assert.Equal(0f, InputMapper.DoGetAxis(InputAction.LookHorizontal));
            Assert.True(InputMapper.DoGetButton(InputAction.PushToTalkChat));
            Assert.True(InputMapper.DoGetButton(InputAction.PageDown));
            // Typing in chat still holds Fire back.
            FocusStateManager.ChangeState(eFocusState.FPS_TypingInChat);
            Assert.False(InputMapper.DoGetButton(InputAction.Fire));
            // In the menu focus nothing is held back even while paused, so the held axis reads 1.
            FocusStateManager.ChangeState(eFocusState.Menu);
            Assert.True(InputMapper.DoGetButton(InputAction.Fire));
            Assert.Equal(1f, InputMapper.DoGetAxis(InputAction.LookHorizontal));
            // Input state is static and shared, so every action is released before the next test.
            foreach (var action in System.Enum.GetValues<InputAction>())
            {
                InputMapper.SetHeld(action, false);
            }
        }

        [Fact]
        public void A4_TimedButtonsRunOnCappedRealTimeWhilePaused()
        {
            EnterLevel();
            World.Key(KeyCode.F8);
            // Hover resets progress and hovers for 30 frames of 1/60 s. Progress reaches about 0.5
            // even though the time scale is 0, so the button counts real time.
            World.Hover(0.5f);
            Assert.Equal(0.5f, CM_TimedButton.Instance.m_progress, 0.02f);

            CM_TimedButton.Instance.m_progress = 0f;
            CM_TimedButton.Instance.m_isHovered = true;
            // A single 0.5 s frame adds only 1/3, which is Time.maximumDeltaTime: min(0.5, 1/3).
            // So the real-time step is capped like the engine's.
            World.Frame(0.5f);
            CM_TimedButton.Instance.m_isHovered = false;
            Assert.Equal(1f / 3f, CM_TimedButton.Instance.m_progress, 0.001f);
            // The game clock got no time from that frame.
            Assert.Equal(0f, Clock.Delta);
        }

        [Fact]
        public void A5_EscMenuPausesSoloOnlyWhenTurnedOn()
        {
            EnterLevel();
            // PauseOnMenu is false by default, so the menu alone does not pause.
            FocusStateManager.ChangeState(eFocusState.Menu);
            Assert.False(PauseState.IsPaused);
            FocusStateManager.ChangeState(eFocusState.FPS);

            PauseConfig.PauseOnMenu.Value = true;
            FocusStateManager.ChangeState(eFocusState.Menu);
            World.Wait(0.1f);
            // Menu is the only reason held, because the hotkey was not used.
            Assert.Equal(PauseReason.Menu, PauseState.Reasons);
            Assert.Equal(0f, Time.timeScale);
            // A menu pause shows no pause message.
            Assert.False(GuiManager.InteractionLayer.MessageVisible);
            FocusStateManager.ChangeState(eFocusState.FPS);
            Assert.False(PauseState.IsPaused);

            // A second human means the game is no longer solo, and the menu pause is solo only.
            World.Join(2, "Bob");
            FocusStateManager.ChangeState(eFocusState.Menu);
            Assert.False(PauseState.IsPaused);
        }

        [Fact]
        public void A6_GameEventsForceAResume()
        {
            // Each trigger runs after a fresh solo hotkey pause. Its first element is the assert
            // message and also the log text expected after "Force resume: ".
            var triggers = new (string Why, System.Action Act)[]
            {
                ("popup opened", () => FocusStateManager.ChangeState(eFocusState.PopupMessage)),
                ("game state InLevel -> AfterLevel", () => GameStateManager.DoChangeState(eGameStateName.AfterLevel)),
                ("checkpoint reloaded", World.Checkpoint),
                ("session command StartExpedition", () => SNet.Sync.SessionCommand(eSessionCommandType.StartExpedition)),
                ("leaving the session", SNet.SessionHub.LeaveHub),
                ("players or host changed", () => { World.Join(5, "Eve"); World.Wait(0.1f); World.Leave(5); }),
            };
            foreach (var (why, act) in triggers)
            {
                // The level is entered again each round, because some triggers leave InLevel
                // (AfterLevel, starting an expedition, leaving the hub).
                EnterLevel();
                // Resets the focus the popup trigger changed before pressing the hotkey.
                FocusStateManager.ChangeState(eFocusState.FPS);
                World.Key(KeyCode.F8);
                Assert.True(PauseState.IsPaused, why);
                act();
                Assert.False(PauseState.IsPaused, why);
                Assert.Contains($"Force resume: {why}", Log);
                // Scale 1 is what the constructor set, so the forced resume restored it.
                Assert.Equal(1f, Time.timeScale);
            }
        }

        [Fact]
        public void A7_HostPausesTheSquadOnceEveryoneHasTheMod()
        {
            // Bob joins without ever sending Hello.
            World.Join(2, "Bob");
            EnterLevel();
            World.Key(KeyCode.F8);
            // The host refuses to pause while a human has not said Hello, and names that player in
            // the event log.
            Assert.False(PauseState.IsPaused);
            Assert.Equal("Bob doesn't have GTFOPause", EventLog[^1]);

            // A Hello with protocol 1 is answered right away with the current state, sent to Bob
            // alone.
            Recv(2, "Hello", "Protocol=1");
            Assert.Equal(("GTFOPause.State", 2UL), (LastSent.Event, LastSent.Target));
            World.Key(KeyCode.F8);
            Assert.True(PauseState.IsPaused);
            Assert.Equal("Player1 paused the game", EventLog[^1]);
            Assert.Equal("PAUSED by Player1 - press F8 to resume", GuiManager.InteractionLayer.Text);
            Assert.Equal("GTFOPause.State", LastSent.Event);
            // Target 0 is the broadcast to every player.
            Assert.Equal(0UL, LastSent.Target);
            // By=1 credits the local player. Seq is left out because its number depends on earlier
            // sends.
            Assert.StartsWith("Paused=1 By=1 Seq=", LastSent.Fields);

            // A resume request made at once after the host paused is denied with reason 4. The
            // same request at the later Recv, after 2.1 s, is granted.
            Recv(2, "Request", "WantPaused=0");
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Deny", 2, "Reason=4 Player=0"), LastSent);
            // While paused the host broadcasts the state again. Over 2.1 s of frames exactly one
            // more broadcast goes out.
            int broadcasts = NetworkAPI.Sent.Count(p => p.Target == 0);
            World.Wait(2.1f);
            Assert.Equal(broadcasts + 1, NetworkAPI.Sent.Count(p => p.Target == 0));

            // Asking for the state already in force gets the current state sent back to Bob alone,
            // not broadcast.
            Recv(2, "Request", "WantPaused=1");
            Assert.Equal(2UL, LastSent.Target);
            Assert.StartsWith("Paused=1 By=1", LastSent.Fields);
            Recv(2, "Request", "WantPaused=0");
            Assert.False(PauseState.IsPaused);
            Assert.Equal("Bob resumed the game", EventLog[^1]);
            // By=2 credits Bob with the resume.
            Assert.StartsWith("Paused=0 By=2", LastSent.Fields);

            World.Leave(2);
            World.Wait(1.1f);
            // Bob rejoins without a Hello, so the host again names him as lacking the mod.
            World.Join(2, "Bob");
            World.Key(KeyCode.F8);
            Assert.Equal("Bob doesn't have GTFOPause", EventLog[^1]);
        }

        [Fact]
        public void A8_ClientFollowsTheHostsState()
        {
            World.Join(2, "Bob");
            EnterLevel();
            // Bob becomes host, so from here the local player is a client.
            World.SetMaster(2);
            World.Wait(0.1f);
            // Within a few frames of the host change, the client greets the new host with its
            // protocol.
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Hello", 2, "Protocol=1"), LastSent);
            World.Key(KeyCode.F8);
            // The host has not answered the Hello, so the client names it and does not pause.
            Assert.Equal("The host doesn't have GTFOPause", EventLog[^1]);

            Recv(2, "State", "Paused=1", "By=2", "Seq=100");
            Assert.True(PauseState.IsPaused);
            Assert.Equal("Bob paused the game", EventLog[^1]);
            World.Wait(0.1f);
            Assert.Equal("PAUSED by Bob - press F8 to resume", GuiManager.InteractionLayer.Text);
            // Seq 99 is below the last one taken (100), so this resume is ignored.
            Recv(2, "State", "Paused=0", "By=2", "Seq=99");
            Assert.True(PauseState.IsPaused);

            // As a client, the hotkey only sends a request. The pause holds until the host's State
            // with Seq 101 arrives.
            World.Key(KeyCode.F8);
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Request", 2, "WantPaused=0"), LastSent);
            Recv(2, "State", "Paused=0", "By=2", "Seq=101");
            Assert.False(PauseState.IsPaused);
            Assert.Equal("Bob resumed the game", EventLog[^1]);

            // Each deny reason from the host turns into its own event log line.
            Recv(2, "Deny", "Reason=1");
            Assert.Equal("Multiplayer pause is disabled by the host", EventLog[^1]);
            Recv(2, "Deny", "Reason=5");
            Assert.Equal("Your GTFOPause version doesn't match the host's", EventLog[^1]);

            Recv(2, "State", "Paused=1", "By=2", "Seq=102");
            // With no packet from the host, 5.5 s keeps the pause and 6.5 s ends it with a forced
            // resume.
            World.Wait(5.5f);
            Assert.True(PauseState.IsPaused);
            World.Wait(1f);
            Assert.False(PauseState.IsPaused);
            Assert.Contains("Force resume: no word from the host", Log);
            // Seq 102 equals the last one taken, so it does not pause again.
            Recv(2, "State", "Paused=1", "By=2", "Seq=102");
            Assert.False(PauseState.IsPaused);
            Recv(2, "State", "Paused=1", "By=2", "Seq=103");
            Assert.True(PauseState.IsPaused);

            // Bob restarts the game and hosts again: his Seq counts from zero.
            GameStateManager.DoChangeState(eGameStateName.Lobby);
            World.Wait(0.1f);
            EnterLevel();
            World.Wait(0.1f);
            // Seq 1 is accepted though it is below 103, which shows the last seen Seq was
            // forgotten when the game went back to the lobby.
            Recv(2, "State", "Paused=1", "By=2", "Seq=1");
            Assert.True(PauseState.IsPaused);
        }

        [Fact]
        public void A9_NotificationsOffShowNothingButStillLog()
        {
            PauseConfig.ShowNotifications.Value = false;
            JoinModdedBob();
            EnterLevel();
            World.Key(KeyCode.F8);
            World.Wait(0.1f);
            Assert.True(PauseState.IsPaused);
            Assert.Contains("Player1 paused the game", Log);
            // Nothing reached the event log, though the pause line still went to the console.
            Assert.Empty(EventLog);
            Assert.False(GuiManager.InteractionLayer.MessageVisible);
        }
    }
}
