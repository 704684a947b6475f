/*
 * Keeps a squad-wide pause in step across players over four networked events. Each client sends a
 * hello to every new host, and the host records which players answered with a matching protocol.
 * Hotkey requests go to the host, which checks the level, the config, the current state, any
 * unmodded humans and a one-second cooldown before it flips the shared state. Every change bumps a
 * sequence number and is broadcast, and the host resends it every two seconds while paused.
 * Clients apply host states as the Remote pause reason, drop stale sequences, remember a pause
 * they dismissed locally, and resume on their own after six seconds of silence.
 */
using System.Collections.Generic;
using GTFO.API;
using SNetwork;
using UnityEngine;

namespace GTFOPause.Net
{
    /// <summary>
    /// Squad pause: the host owns the toggle, every client mirrors it.
    /// Packets are fixed-size value structs.
    /// </summary>
    internal static class PauseNet
    {
        private const string HelloEvent = "GTFOPause.Hello";
        private const string RequestEvent = "GTFOPause.Request";
        private const string StateEvent = "GTFOPause.State";
        private const string DenyEvent = "GTFOPause.Deny";

        /// <summary>
        /// A client whose hello carries a different value is denied and never recorded as modded,
        /// so while it is in the lobby it blocks any squad pause.
        /// </summary>
        private const uint Protocol = 1;

        /// <summary>Idempotent, so periodic resends heal anyone who missed the edge.</summary>
        private const float ResendInterval = 2f;

        /// <summary>No host announcement for this long while paused: pull back to play.</summary>
        private const float WatchdogTimeout = 6f;

        /// <summary>Hotkey mashing must not flood every client.</summary>
        private const float ToggleCooldown = 1f;

        /// <summary>
        /// Sent as a byte in pDeny.Reason. OnDeny shows text only for Disabled, MissingMod and
        /// ProtocolMismatch, so the other reasons reach the requester without a message.
        /// </summary>
        private enum DenyReason : byte
        {
            Disabled = 1,
            MissingMod = 2,
            NotInLevel = 3,
            Cooldown = 4,
            ProtocolMismatch = 5,
        }

        private struct pHello { public uint Protocol; }

        private struct pRequest { public byte WantPaused; }

        /// <summary>
        /// Seq lets a client order states from the same host, and By is the lookup of whoever
        /// caused the last toggle, which is used for the "paused by" text.
        /// </summary>
        private struct pState
        {
            public byte Paused;
            public ulong By;
            public uint Seq;
        }

        private struct pDeny
        {
            public byte Reason;
            public ulong Player;
        }

        /// <summary>
        /// Host side: lookups that sent a matching hello. It is a set, so repeated hellos are
        /// harmless, and each host tick prunes it to current lobby members.
        /// </summary>
        private static readonly HashSet<ulong> s_moddedPlayers = new HashSet<ulong>();
        /// <summary>
        /// Reused every tick by PruneModdedPlayers so the lobby snapshot does not allocate a new
        /// set each frame.
        /// </summary>
        private static readonly HashSet<ulong> s_lobbyScratch = new HashSet<ulong>();

        private static bool s_squadPaused;
        private static ulong s_squadPausedBy;
        private static uint s_seq;
        private static float s_nextResend;

        /// <summary>
        /// Client side: the host last greeted, where 0 forces a fresh hello; whether that host has
        /// sent any state; and the last accepted sender and Seq for stale-drop.
        /// </summary>
        private static ulong s_helloMaster;
        private static bool s_hostHasMod;
        private static ulong s_lastSender;
        private static uint s_lastSeq;
        /// <summary>
        /// Seq of a squad pause this client dropped locally. A paused state with this Seq is
        /// ignored, while a later Seq or a fresh request clears the effect.
        /// </summary>
        private static uint? s_dismissedSeq;
        private static float s_lastStateTime;
        /// <summary>
        /// Starts at negative infinity so the first toggle after load never hits the cooldown.
        /// </summary>
        private static float s_lastToggle = float.NegativeInfinity;

        /// <summary>
        /// Real time, because Time.timeScale is 0 while paused and scaled time would stop the
        /// resend, watchdog and cooldown timers.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;

        private static ulong LocalLookup => SNet.HasLocalPlayer ? SNet.LocalPlayer.Lookup : 0;

        public static void Register()
        {
            NetworkAPI.RegisterEvent<pHello>(HelloEvent, OnHello);
            NetworkAPI.RegisterEvent<pRequest>(RequestEvent, OnRequest);
            NetworkAPI.RegisterEvent<pState>(StateEvent, OnState);
            NetworkAPI.RegisterEvent<pDeny>(DenyEvent, OnDeny);
        }

        public static void Tick()
        {
            if (SNet.IsMaster)
            {
                HostTick();
            }
            else
            {
                ClientTick();
            }
        }

        public static void OnHotkey()
        {
            if (SNet.IsMaster)
            {
                HostToggle(LocalLookup, wantPaused: !s_squadPaused);
                return;
            }

            if (!s_hostHasMod)
            {
                Notify.Event("The host doesn't have GTFOPause");
                return;
            }

            // A client decides from whether it is honouring a Remote pause right now, not from the
            // host's flag, so after a local dismiss the next press asks to pause again.
            bool wantPaused = !PauseState.Reasons.HasFlag(PauseReason.Remote);
            s_dismissedSeq = null; // the pause we asked for is ours to honour again
            var request = new pRequest { WantPaused = (byte)(wantPaused ? 1 : 0) };
            // Requests go only to the master, which answers with a state or a deny.
            NetworkAPI.InvokeEvent(RequestEvent, request, SNet.Master, SNet_ChannelType.GameOrderCritical);
        }

        /// <summary>
        /// Called by PauseLogic.ForceResume before the local reasons are cleared, so the Remote
        /// flag can still be read here.
        /// </summary>
        public static void OnLocalForceResume()
        {
            Notify.PausedBy = null;

            if (SNet.IsMaster)
            {
                if (s_squadPaused)
                {
                    // A local force resume on the host releases the whole squad.
                    SetSquadPaused(paused: false, by: LocalLookup, applyLocally: false);
                }

                return;
            }

            if (PauseState.Reasons.HasFlag(PauseReason.Remote))
            {
                // We dropped this squad pause locally: don't take it back until the host's next state.
                s_dismissedSeq = s_lastSeq;
            }
        }

        private static void HostTick()
        {
            // Without pruning, a player who left and rejoined without the mod would still count as
            // modded and would not block a pause.
            PruneModdedPlayers();

            if (s_squadPaused && Now >= s_nextResend)
            {
                // Only paused states are resent. A resume is broadcast once and clients also fall
                // back to their watchdog.
                Broadcast();
            }
        }

        private static void OnHello(ulong sender, pHello hello)
        {
            // Only the host tracks who has the mod.
            if (!SNet.IsMaster)
            {
                return;
            }

            if (hello.Protocol != Protocol)
            {
                Logger.Warn($"Player {sender} runs GTFOPause protocol {hello.Protocol}, expected {Protocol}");
                SendTo(sender, DenyEvent, new pDeny { Reason = (byte)DenyReason.ProtocolMismatch });
                return;
            }

            s_moddedPlayers.Add(sender);
            Logger.Info($"{NameOf(sender)} has GTFOPause");

            // Only the newcomer needs the current state.
            SendTo(sender, StateEvent, CurrentState());
        }

        private static void OnRequest(ulong sender, pRequest request)
        {
            if (SNet.IsMaster)
            {
                HostToggle(sender, request.WantPaused != 0);
            }
        }

        /// <summary>
        /// Checks run in order: level, config, no change, missing mod only when pausing, then
        /// cooldown. A resume is therefore never blocked by an unmodded player. Example: a toggle
        /// at t=10.0 followed by a request at 10.6 gives 0.6 &lt; 1 and is denied; a request at
        /// 11.0 gives 1.0 and passes.
        /// </summary>
        private static void HostToggle(ulong requester, bool wantPaused)
        {
            if (!PauseRules.InLevel)
            {
                Deny(requester, DenyReason.NotInLevel);
                return;
            }

            if (!PauseConfig.AllowMultiplayerPause.Value)
            {
                Deny(requester, DenyReason.Disabled);
                return;
            }

            if (wantPaused == s_squadPaused)
            {
                // Mash protection: hand out what we already believe.
                if (requester != LocalLookup)
                {
                    SendTo(requester, StateEvent, CurrentState());
                }
                return;
            }

            if (wantPaused && TryFindUnmoddedHuman(out ulong missing))
            {
                Deny(requester, DenyReason.MissingMod, missing);
                return;
            }

            if (Now - s_lastToggle < ToggleCooldown)
            {
                Deny(requester, DenyReason.Cooldown);
                return;
            }

            s_lastToggle = Now;
            SetSquadPaused(wantPaused, requester, applyLocally: true);
        }

        /// <summary>
        /// Seq grows on every change, so clients can discard older states from this host.
        /// </summary>
        private static void SetSquadPaused(bool paused, ulong by, bool applyLocally)
        {
            s_squadPaused = paused;
            s_squadPausedBy = by;
            s_seq++;

            if (applyLocally)
            {
                ApplyRemote(paused, by);
            }

            Broadcast();
        }

        private static void Broadcast()
        {
            // Resetting the resend time here means a fresh toggle pushes the next periodic resend
            // two seconds out.
            NetworkAPI.InvokeEvent(StateEvent, CurrentState(), SNet_ChannelType.GameOrderCritical);
            s_nextResend = Now + ResendInterval;
        }

        private static pState CurrentState()
        {
            return new pState
            {
                Paused = (byte)(s_squadPaused ? 1 : 0),
                By = s_squadPausedBy,
                Seq = s_seq,
            };
        }

        /// <summary>A bot can never have a mod, so it never blocks a squad pause.</summary>
        private static bool TryFindUnmoddedHuman(out ulong lookup)
        {
            // Left as 0 when every human in the lobby is modded or the lobby is unavailable.
            lookup = 0;
            ulong local = LocalLookup;

            var players = SNet.LobbyPlayers;
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // The host skips itself because it never sends a hello to itself, since ClientTick
                // runs only on non-masters.
                if (player == null || player.IsBot || player.Lookup == local)
                {
                    continue;
                }

                if (!s_moddedPlayers.Contains(player.Lookup))
                {
                    lookup = player.Lookup;
                    return true;
                }
            }

            return false;
        }

        private static void PruneModdedPlayers()
        {
            if (s_moddedPlayers.Count == 0)
            {
                return;
            }

            s_lobbyScratch.Clear();
            var players = SNet.LobbyPlayers;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i] != null)
                    {
                        s_lobbyScratch.Add(players[i].Lookup);
                    }
                }
            }

            s_moddedPlayers.RemoveWhere(lookup => !s_lobbyScratch.Contains(lookup));
        }

        private static void Deny(ulong requester, DenyReason reason, ulong player = 0)
        {
            var deny = new pDeny { Reason = (byte)reason, Player = player };
            // The network events here are sent only to other players, so a host-side deny is
            // handled by calling OnDeny directly. OnDeny ignores the sender.
            if (requester == LocalLookup)
            {
                OnDeny(requester, deny);
            }
            else
            {
                SendTo(requester, DenyEvent, deny);
            }
        }

        private static void ClientTick()
        {
            // Resetting to 0 outside the level means re-entering sends a new hello even to the
            // same host.
            if (!PauseRules.InLevel || !SNet.HasMaster || SNet.Master == null)
            {
                s_helloMaster = 0;
                return;
            }

            ulong master = SNet.Master.Lookup;
            // A changed master lookup resets all per-host tracking before greeting it.
            if (master != s_helloMaster)
            {
                s_helloMaster = master;
                s_hostHasMod = false;
                // A new host, or the same one after a restart, counts Seq from zero again.
                s_lastSender = 0;
                s_lastSeq = 0;
                s_dismissedSeq = null;
                var hello = new pHello { Protocol = Protocol };
                NetworkAPI.InvokeEvent(HelloEvent, hello, SNet.Master, SNet_ChannelType.GameOrderCritical);
            }

            // Every state, resends included, refreshes s_lastStateTime. Example: last state at
            // t=100 while paused, and at t=106.01 the client resumes, which takes about three
            // missed resends.
            if (PauseState.Reasons.HasFlag(PauseReason.Remote)
                && Now - s_lastStateTime > WatchdogTimeout)
            {
                PauseLogic.ForceResume("no word from the host");
            }
        }

        private static void OnState(ulong sender, pState state)
        {
            // Only the current master's states count, and the host ignores its own broadcasts.
            if (SNet.IsMaster || !SNet.HasMaster || SNet.Master == null || sender != SNet.Master.Lookup)
            {
                return;
            }

            // Any state proves the host runs the mod, which unlocks client requests in OnHotkey.
            s_hostHasMod = true;
            s_lastStateTime = Now;

            // Drop stale states; periodic resends are idempotent.
            if (sender == s_lastSender && state.Seq < s_lastSeq)
            {
                // An equal Seq passes, so a resend with Seq 5 after 5 falls through to the checks
                // below and stops where the state already matches.
                return;
            }

            s_lastSender = sender;
            s_lastSeq = state.Seq;

            bool wantPaused = state.Paused != 0;

            if (wantPaused && s_dismissedSeq.HasValue && state.Seq == s_dismissedSeq.Value)
            {
                // We dropped this pause locally: stay dismissed.
                return;
            }

            if (wantPaused && !PauseRules.InLevel)
            {
                // Only freeze while in the level.
                return;
            }

            // Already in the wanted state, which stops every resend from re-adding the reason and
            // repeating the message.
            if (wantPaused == PauseState.Reasons.HasFlag(PauseReason.Remote))
            {
                return;
            }

            ApplyRemote(wantPaused, state.By);
        }

        private static void OnDeny(ulong sender, pDeny deny)
        {
            switch ((DenyReason)deny.Reason)
            {
                case DenyReason.Disabled:
                    Notify.Event("Multiplayer pause is disabled by the host");
                    break;
                case DenyReason.MissingMod:
                    Notify.Event($"{NameOf(deny.Player)} doesn't have GTFOPause");
                    break;
                case DenyReason.ProtocolMismatch:
                    Notify.Event("Your GTFOPause version doesn't match the host's");
                    break;
            }
        }

        private static void ApplyRemote(bool paused, ulong by)
        {
            // Falls back to "Someone" when the lookup is not a known player, for example a By of
            // 0.
            string who = NameOf(by);

            if (paused)
            {
                // PausedBy is set before the reason is added so the banner shows the name from its
                // first frame.
                Notify.PausedBy = who;
                PauseState.Add(PauseReason.Remote);
                Notify.Event($"{who} paused the game");
            }
            else
            {
                Notify.PausedBy = null;
                PauseState.Remove(PauseReason.Remote);
                Notify.Event($"{who} resumed the game");
            }
        }

        private static void SendTo<T>(ulong lookup, string eventName, T payload) where T : struct
        {
            // A lookup that no longer resolves to a player drops the packet without any error.
            if (SNet.TryGetPlayer(lookup, out SNet_Player player) && player != null)
            {
                NetworkAPI.InvokeEvent(eventName, payload, player, SNet_ChannelType.GameOrderCritical);
            }
        }

        private static string NameOf(ulong lookup)
        {
            return SNet.TryGetPlayer(lookup, out SNet_Player player) && player != null
                ? player.NickName
                : "Someone";
        }
    }
}
