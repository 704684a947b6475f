// Stand-in for the game's SNetwork layer: the lobby and its players, the host, slots, session
// commands, and the Migration_A capture and recall of the game state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LevelGeneration;
using Player;

namespace SNetwork
{
    public enum SNet_ChannelType
    {
        GameOrderCritical,
    }

    public enum eBufferType
    {
        Migration_A,
    }

    /// <summary>Each command is carried out as a change of the game state.</summary>
    public enum eSessionCommandType
    {
        StartExpedition,
        EndExpedition,
        ReturnToLobby,
    }

    public struct pReady
    {
        public bool isReady;
    }

    public sealed class SNet_Player(ulong lookup, string nickName, bool isBot)
    {
        private readonly Dictionary<Type, object> _synced = [];

        public ulong Lookup { get; } = lookup;

        public string NickName { get; } = nickName;

        public bool IsBot { get; } = isBot;

        public bool IsInSlot { get; set; }

        public bool IsOutOfSync { get; set; }

        public bool IsInDropIn { get; set; }

        /// <summary>The player's synced state of that type, default until one is stored.</summary>
        public T Load<T>() where T : struct => _synced.TryGetValue(typeof(T), out var state) ? (T)state : default;

        public void Store<T>(T state) where T : struct => _synced[typeof(T)] = state;
    }

    public sealed class SNet_PlayerSlotManager
    {
        public List<SNet_Player> SlottedPlayers { get; } = [];
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; internal set; } = null!;

        public static bool HasLocalPlayer => LocalPlayer != null;

        public static SNet_Player Master { get; internal set; } = null!;

        public static bool HasMaster => Master != null;

        public static bool IsMaster => HasLocalPlayer && Master == LocalPlayer;

        public static List<SNet_Player> LobbyPlayers { get; } = [];

        public static SNet_PlayerSlotManager Slots { get; } = new();

        public static SNet_SyncManager Sync { get; } = new();

        public static SNet_Capture Capture { get; } = new();

        public static SNet_SessionHub SessionHub { get; } = new();

        public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
        {
            player = LobbyPlayers.FirstOrDefault(p => p.Lookup == lookup)!;
            return player != null;
        }
    }

    public sealed class SNet_SyncManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SessionCommand(eSessionCommandType type)
        {
            Console.WriteLine($"[SNet] session command {type}");
            GameStateManager.DoChangeState(type switch
            {
                eSessionCommandType.StartExpedition => eGameStateName.InLevel,
                eSessionCommandType.EndExpedition => eGameStateName.AfterLevel,
                _ => eGameStateName.Lobby,
            });
        }

        /// <summary>Every synced player takes the buffer's values.</summary>
        public void StartRecallWithAllSyncedPlayers(eBufferType bufferType, bool includeCheckpoint)
        {
            var buffer = SNet.Capture.Buffers[bufferType];
            Clock.SetPaused(buffer.ClockPaused);
            Clock.ExpeditionProgressionTime = buffer.ExpeditionTime;
            foreach (var (reactor, enabled) in buffer.Reactors)
            {
                reactor.m_progressUpdateEnabled = enabled;
            }

            foreach (var (agent, (controls, slot)) in buffer.Agents)
            {
                agent.PlayerCharacterController.m_updateEnabled = controls;
                agent.Inventory.WieldedSlot = slot;
            }

            Console.WriteLine($"[SNet] recall {bufferType} with all synced players");
        }
    }

    public sealed class SNet_Capture
    {
        public sealed class Buffer
        {
            public bool ClockPaused;
            public float ExpeditionTime;
            public List<(LG_WardenObjective_Reactor Reactor, bool Enabled)> Reactors = [];
            public List<(PlayerAgent Agent, (bool Controls, InventorySlot Slot) State)> Agents = [];
        }

        public Dictionary<eBufferType, Buffer> Buffers { get; } = [];

        public void CaptureGameState(eBufferType bufferType)
        {
            var buffer = new Buffer { ClockPaused = Clock.IsPaused, ExpeditionTime = Clock.ExpeditionProgressionTime };
            foreach (var reactor in UnityEngine.Object.FindObjectsOfType<LG_WardenObjective_Reactor>())
            {
                buffer.Reactors.Add((reactor, reactor.m_progressUpdateEnabled));
            }

            foreach (var agent in PlayerManager.PlayerAgentsInLevel)
            {
                buffer.Agents.Add((agent, (agent.PlayerCharacterController.m_updateEnabled, agent.Inventory.WieldedSlot)));
            }

            Buffers[bufferType] = buffer;
            Console.WriteLine($"[SNet] capture {bufferType}: clock paused={buffer.ClockPaused} time={buffer.ExpeditionTime:0.00} "
                + $"reactors=[{string.Join(",", buffer.Reactors.Select(r => r.Enabled))}] players=["
                + string.Join(", ", buffer.Agents.Select(a => $"{a.Agent.Owner.NickName} controls={a.State.Controls} slot={a.State.Slot}")) + "]");
        }
    }

    public sealed class SNet_SessionHub
    {
        /// <summary>The others leave and the game goes back to no lobby.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveHub()
        {
            foreach (var player in SNet.LobbyPlayers.Where(p => p != SNet.LocalPlayer).ToList())
            {
                Stubs.World.Leave(player.Lookup);
            }

            GameStateManager.DoChangeState(eGameStateName.NoLobby);
        }
    }
}
