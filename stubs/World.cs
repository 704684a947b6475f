// Stand-in for the running game around the plugins: the engine's frame loop and what the game and
// the other players do to the world (players joining and leaving, keys, packets, reactors).
using System;
using System.Linq;
using CellMenu;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace Stubs
{
    public static class World
    {
        public const float FrameSeconds = 1f / 60f;

        private static bool s_started;

        /// <summary>The local player, lookup 1, hosts the lobby alone; focus is first person.</summary>
        public static void Start()
        {
            if (s_started)
            {
                return;
            }

            s_started = true;
            SNet.LocalPlayer = SNet.Master = Join(1, "Player1");
            GameStateManager.DoChangeState(eGameStateName.Lobby);
            FocusStateManager.ChangeState(eFocusState.FPS);
        }

        /// <summary>One frame of real length dt, in the engine's order.</summary>
        public static void Frame(float dt)
        {
            // Unlike Unity, a call here is one frame that runs only Update and LateUpdate. It runs
            // no FixedUpdate, coroutines or rendering.
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = Mathf.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Clock.Delta = Clock.IsPaused ? 0f : Time.deltaTime;
            Input.UpdateEdges();
            foreach (var behaviour in MonoBehaviour.Running.ToArray())
            {
                behaviour.Call("Update");
            }

            if (GameStateManager.CurrentStateName == eGameStateName.InLevel)
            {
                GS_InLevel.Instance.Update();
            }

            foreach (var agent in PlayerManager.PlayerAgentsInLevel.Where(a => a.Sync.Incoming.HasValue))
            {
                agent.Position = agent.Sync.Incoming!.Value;
                agent.Sync.Incoming = null;
            }

            CM_TimedButton.Instance.Update();
            foreach (var behaviour in MonoBehaviour.Running.ToArray())
            {
                behaviour.Call("LateUpdate");
            }
        }

        /// <summary>Frames of 1/60 s for that long; at least one when atLeastOne.</summary>
        public static void Wait(float seconds, bool atLeastOne = false)
        {
            int frames = Math.Max(atLeastOne ? 1 : 0, (int)MathF.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++)
            {
                Frame(FrameSeconds);
            }
        }

        /// <summary>Holds the key that long, then lets go for one frame.</summary>
        public static void Key(KeyCode key, float seconds = 0f)
        {
            Input.SetKey(key, true);
            Wait(seconds, true);
            Input.SetKey(key, false);
            Frame(FrameSeconds);
        }

        public static void Hover(float seconds)
        {
            CM_TimedButton.Instance.m_progress = 0f;
            CM_TimedButton.Instance.m_isHovered = true;
            Wait(seconds, true);
            CM_TimedButton.Instance.m_isHovered = false;
        }

        /// <summary>A player joins the lobby, takes a slot and gets an agent; a drop-in is still loading.</summary>
        public static SNet_Player Join(ulong lookup, string name, bool bot = false, bool dropIn = false)
        {
            if (SNet.TryGetPlayer(lookup, out _))
            {
                throw new ArgumentException($"player {lookup} is already here");
            }

            var player = new SNet_Player(lookup, name, bot) { IsInSlot = true, IsInDropIn = dropIn };
            player.Store(new pReady { isReady = !dropIn });
            SNet.LobbyPlayers.Add(player);
            SNet.Slots.SlottedPlayers.Add(player);
            var agent = new PlayerAgent(player);
            agent.PlayerCharacterController.m_isSetup = !dropIn;
            agent.PlayerCharacterController.IsGrounded = !dropIn;
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            Console.WriteLine($"[Game] {name} joined{(dropIn ? " (drop-in)" : "")}");
            return player;
        }

        /// <summary>A drop-in finishes loading: ready, its controller set up and on the ground.</summary>
        public static void Land(ulong lookup)
        {
            var agent = AgentOf(lookup);
            agent.Owner.IsInDropIn = false;
            agent.Owner.Store(new pReady { isReady = true });
            agent.PlayerCharacterController.m_isSetup = true;
            agent.PlayerCharacterController.IsGrounded = true;
            Console.WriteLine($"[Game] {agent.Owner.NickName} landed");
        }

        /// <summary>A player leaves; when the host leaves, the local player takes over.</summary>
        public static void Leave(ulong lookup)
        {
            var agent = AgentOf(lookup);
            if (agent.IsLocallyOwned)
            {
                throw new ArgumentException("the local player can't leave this way; use leavehub");
            }

            SNet.LobbyPlayers.Remove(agent.Owner);
            SNet.Slots.SlottedPlayers.Remove(agent.Owner);
            PlayerManager.PlayerAgentsInLevel.Remove(agent);
            UnityEngine.Object.Destroy(agent);
            if (SNet.Master == agent.Owner)
            {
                SNet.Master = SNet.LocalPlayer;
            }

            Console.WriteLine($"[Game] {agent.Owner.NickName} left");
        }

        public static void SetMaster(ulong lookup)
        {
            SNet.Master = AgentOf(lookup).Owner;
            Console.WriteLine($"[Game] {SNet.Master.NickName} is the host");
        }

        public static void Move(ulong lookup, Vector3 position)
            => AgentOf(lookup).Sync.IncomingLocomotion(new pPlayerLocomotion { Pos = position });

        public static void Wield(ulong lookup, InventorySlot slot) => AgentOf(lookup).Sync.WantsToWieldSlot(slot, false);

        public static LG_WardenObjective_Reactor Reactor(eReactorStatus status, bool solved = false)
        {
            return new LG_WardenObjective_Reactor
            {
                m_isWardenObjective = true,
                ObjectiveItemSolved = solved,
                m_currentState = new pReactorState { status = status },
            };
        }

        public static void Checkpoint()
        {
            Console.WriteLine("[Game] checkpoint reloaded");
            EventAPI.CheckpointReloaded();
        }

        /// <summary>The game closes: every behaviour's OnDestroy.</summary>
        public static void Quit()
        {
            // When Unity quits it also sends OnApplicationQuit and OnDisable before OnDestroy.
            // This stub sends only OnDestroy and leaves every behaviour in Running.
            foreach (var behaviour in MonoBehaviour.Running.ToArray())
            {
                behaviour.Call("OnDestroy");
            }
        }

        public static PlayerAgent AgentOf(ulong lookup)
            => PlayerManager.PlayerAgentsInLevel.FirstOrDefault(a => a.Owner.Lookup == lookup)
               ?? throw new ArgumentException($"no player {lookup}");
    }
}
