// Stand-in for the game's player agents (namespaces Agents and Player) and the Warden objective
// reactors (LevelGeneration).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SNetwork;
using UnityEngine;

namespace Agents
{
    public class Agent : Object
    {
    }
}

namespace Player
{
    public struct pPlayerLocomotion
    {
        public Vector3 Pos;
    }

    public sealed class PlayerCharacterController : Object
    {
        public bool m_isSetup;
        public bool m_updateEnabled = true;

        public bool IsGrounded { get; set; }
    }

    public sealed class PlayerInventory
    {
        public InventorySlot WieldedSlot { get; set; } = InventorySlot.GearStandard;
    }

    public sealed class PlayerSync : Object
    {
        public PlayerAgent m_agent = null!;

        /// <summary>Where the agent goes in the next frame, as its owner last sent.</summary>
        internal Vector3? Incoming { get; set; }

        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly) => m_agent.Inventory.WieldedSlot = slot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncomingLocomotion(pPlayerLocomotion data) => Incoming = data.Pos;
    }

    public sealed class PlayerAgent : Agents.Agent
    {
        public PlayerAgent(SNet_Player owner)
        {
            Owner = owner;
            Sync = new PlayerSync { m_agent = this };
        }

        public SNet_Player Owner { get; }

        public Vector3 Position { get; set; }

        public bool IsLocallyOwned => Owner == SNet.LocalPlayer;

        public PlayerCharacterController PlayerCharacterController { get; } = new();

        public eFocusState InputFilter { get; set; } = eFocusState.FPS;

        public PlayerInventory Inventory { get; } = new();

        public PlayerSync Sync { get; }

        public void RequestToggleControlsEnabled(bool state) => PlayerCharacterController.m_updateEnabled = state;
    }

    public static class PlayerManager
    {
        public static List<PlayerAgent> PlayerAgentsInLevel { get; } = [];
    }
}

namespace LevelGeneration
{
    public enum eReactorStatus
    {
        Inactive_Idle,
        Startup_intro,
        Startup_intense,
        Startup_waitForVerify,
        Startup_complete,
        Shutdown_intro,
        Shutdown_waitForVerify,
        Shutdown_puzzleChaos,
    }

    public struct pReactorState
    {
        public eReactorStatus status;
    }

    public sealed class LG_WardenObjective_Reactor : Object
    {
        public bool m_isWardenObjective;
        public bool m_progressUpdateEnabled = true;
        public pReactorState m_currentState;

        public bool ObjectiveItemSolved { get; set; }
    }
}
