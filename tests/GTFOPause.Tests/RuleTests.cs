/*
 * Tests the pause rules directly through PauseRules and PauseState, and the host's and client's
 * checks on packets through Recv and the last packet sent. They use the same fixture as the
 * scenario tests, so each one starts as a solo host in the lobby.
 */
using GTFO.API;
using Stubs;
using UnityEngine;
using Xunit;

namespace GTFOPause.Tests
{
    public class RuleTests : PluginTests
    {
        [Fact]
        public void OnlyHumansCountAndSoloNeedsTheHost()
        {
            // A bot does not count as a human, so the local host is still solo.
            World.Join(3, "Bot", bot: true);
            Assert.Equal(1, PauseRules.HumanCount());
            Assert.True(PauseRules.IsSolo);
            World.Join(2, "Bob");
            Assert.False(PauseRules.IsSolo);
            World.Leave(2);
            // Solo also needs the local player to be host. With the bot as host it is not solo.
            World.SetMaster(3);
            Assert.False(PauseRules.IsSolo);
        }

        [Fact]
        public void FocusStatesGateTheHotkeyAndTheInput()
        {
            foreach (var state in new[] { eFocusState.Popup, eFocusState.Loading, eFocusState.StartUp, eFocusState.CharacterSelect })
            {
                Assert.False(PauseRules.HotkeyAllowedIn(state));
            }

            Assert.True(PauseRules.HotkeyAllowedIn(eFocusState.Menu));
            Assert.True(PauseRules.BlocksInputIn(eFocusState.FPS_CommunicationDialog));
            Assert.False(PauseRules.BlocksInputIn(eFocusState.Menu));
            Assert.True(PauseRules.AllowedWhilePaused(InputAction.OpenChatCommandLine));
            Assert.False(PauseRules.AllowedWhilePaused(InputAction.Jump));

            World.Key(KeyCode.F8);
            Assert.False(PauseState.IsPaused); // out of level
            EnterLevel();
            // Loading focus blocks the hotkey even inside the level.
            FocusStateManager.ChangeState(eFocusState.Loading);
            World.Key(KeyCode.F8);
            Assert.False(PauseState.IsPaused);
        }

        [Fact]
        public void ReasonsStackAndTheScaleIsSavedOnlyOnTheFirst()
        {
            EnterLevel();
            // The scale is already frozen before the first reason is added.
            Time.timeScale = 0f;
            PauseState.Add(PauseReason.Hotkey);
            PauseState.Add(PauseReason.Menu);
            // Dropping one of two reasons keeps the game paused.
            PauseState.Remove(PauseReason.Hotkey);
            Assert.True(PauseState.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            PauseState.Remove(PauseReason.Menu);
            Assert.Equal(1f, Time.timeScale); // a frozen scale is never restored

            PauseState.Add(PauseReason.Menu);
            World.Key(KeyCode.F8); // solo, the hotkey clears every reason
            Assert.Equal(PauseReason.None, PauseState.Reasons);
        }

        [Fact]
        public void HostChecksRequestsInOrder()
        {
            JoinModdedBob();
            // Before the level a request is denied with reason 3.
            Recv(2, "Request", "WantPaused=1");
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Deny", 2, "Reason=3 Player=0"), LastSent);

            EnterLevel();
            // With multiplayer pause off the host denies with reason 1.
            PauseConfig.AllowMultiplayerPause.Value = false;
            Recv(2, "Request", "WantPaused=0");
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Deny", 2, "Reason=1 Player=0"), LastSent);
            PauseConfig.AllowMultiplayerPause.Value = true;
            Recv(2, "Request", "WantPaused=0");
            Assert.Equal("GTFOPause.State", LastSent.Event);

            World.Join(3, "Carl");
            // A Hello with protocol 2 gets reason 5. Carl then still blocks Bob's request, which
            // is denied with reason 2 and names Carl in Player.
            Recv(3, "Hello", "Protocol=2");
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Deny", 3, "Reason=5 Player=0"), LastSent);
            Recv(2, "Request", "WantPaused=1");
            Assert.Equal(new NetworkAPI.Packet("GTFOPause.Deny", 2, "Reason=2 Player=3"), LastSent);
            World.Leave(3);
            // A bot in Carl's place does not block the pause.
            World.Join(4, "Bot", bot: true);
            World.Wait(0.1f);
            Recv(2, "Request", "WantPaused=1");
            Assert.True(PauseState.IsPaused);

            World.Checkpoint(); // the host's own resume releases the squad
            Assert.StartsWith("Paused=0", LastSent.Fields);
            Assert.Equal(0UL, LastSent.Target);
        }

        [Fact]
        public void ClientTakesStatesOnlyFromTheHostAndHonoursItsOwnRequest()
        {
            World.Join(2, "Bob");
            World.Join(3, "Carl");
            EnterLevel();
            World.SetMaster(2);
            World.Wait(0.1f);
            // A State from a player who is not the host is ignored.
            Recv(3, "State", "Paused=1", "By=3", "Seq=500");
            Assert.False(PauseState.IsPaused);

            Recv(2, "State", "Paused=1", "By=2", "Seq=200");
            // The popup forces a resume, and a repeat of Seq 200 afterwards does not bring the
            // pause back.
            FocusStateManager.ChangeState(eFocusState.PopupMessage);
            FocusStateManager.ChangeState(eFocusState.FPS);
            Recv(2, "State", "Paused=1", "By=2", "Seq=200");
            Assert.False(PauseState.IsPaused); // dismissed
            World.Key(KeyCode.F8);
            Assert.Equal("WantPaused=1", LastSent.Fields);
            // After the client's own pause request, the same Seq 200 is taken again.
            Recv(2, "State", "Paused=1", "By=2", "Seq=200");
            Assert.True(PauseState.IsPaused);

            World.SetMaster(3); // a new host: its lower Seq is not stale
            World.Wait(0.1f);
            Recv(3, "State", "Paused=1", "By=3", "Seq=1");
            Assert.True(PauseState.IsPaused);
            // The event log names the new host as the one who paused.
            Assert.Equal("Carl paused the game", EventLog[^1]);
        }
    }
}
