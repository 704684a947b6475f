// Stand-in for the game's own assemblies: game and focus states, the game clock, input actions,
// the timed menu button and the GUI layers the plugins write to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GTFO.API;
using LevelGeneration;
using UnityEngine;

public enum eGameStateName
{
    NoLobby,
    Lobby,
    InLevel,
    AfterLevel,
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState)
    {
        var old = CurrentStateName;
        CurrentStateName = nextState;
        Console.WriteLine($"[Game] state {old} -> {nextState}");
        EventAPI.GameStateChanged(old, nextState);
        if (nextState == eGameStateName.AfterLevel)
        {
            GS_AfterLevel.CleanupAfterExpedition();
        }
    }
}

public sealed class GS_InLevel
{
    internal static readonly GS_InLevel Instance = new();

    /// <summary>The game clock follows network time, not Unity's time scale.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Clock.IsPaused)
        {
            Clock.ExpeditionProgressionTime += Time.unscaledDeltaTime;
        }
    }
}

public static class GS_AfterLevel
{
    /// <summary>The level is torn down: its reactors go and the expedition time starts over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CleanupAfterExpedition()
    {
        foreach (var reactor in UnityEngine.Object.FindObjectsOfType<LG_WardenObjective_Reactor>())
        {
            UnityEngine.Object.Destroy(reactor);
        }

        Clock.ExpeditionProgressionTime = 0f;
        Console.WriteLine("[Game] expedition cleaned up");
    }
}

public static class Clock
{
    public static float Delta { get; set; }

    public static float ExpeditionProgressionTime { get; set; }

    public static bool IsPaused { get; private set; }

    public static void SetPaused(bool paused) => IsPaused = paused;
}

public enum eFocusState
{
    None,
    FPS,
    FPS_CommunicationDialog,
    FPS_TypingInChat,
    Menu,
    Popup,
    PopupMessage,
    Loading,
    StartUp,
    CharacterSelect,
}

public static class FocusStateManager
{
    public static eFocusState CurrentState { get; private set; }

    public static void ChangeState(eFocusState state)
    {
        var old = CurrentState;
        if (old == state)
        {
            return;
        }

        CurrentState = state;
        EventAPI.FocusStateChanged(old, state);
    }
}

public enum InputAction
{
    Fire,
    Jump,
    MoveForward,
    LookHorizontal,
    PushToTalkChat,
    SendChatMessage,
    OpenChatCommandLine,
    PageDown,
}

public static class InputMapper
{
    private static readonly HashSet<InputAction> s_held = [];

    public static void SetHeld(InputAction action, bool held)
    {
        if (held) s_held.Add(action);
        else s_held.Remove(action);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DoGetButton(InputAction action) => s_held.Contains(action);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DoGetButtonDown(InputAction action) => s_held.Contains(action);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool DoGetButtonUp(InputAction action) => s_held.Contains(action);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float DoGetAxis(InputAction action) => s_held.Contains(action) ? 1f : 0f;
}

public enum InventorySlot
{
    None,
    GearStandard,
    GearSpecial,
    GearMelee,
}

namespace CellMenu
{
    /// <summary>A menu button held with the mouse: it presses once its progress reaches the hold time.</summary>
    public sealed class CM_TimedButton : UnityEngine.Object
    {
        public static readonly CM_TimedButton Instance = new();

        public float m_holdTime = 1f;
        public float m_progress;
        public bool m_isHovered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHoverUpdate()
        {
            m_progress += Clock.Delta;
            if (m_progress >= m_holdTime)
            {
                m_progress = 0f;
                Console.WriteLine("[Game] timed button pressed");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (m_isHovered)
            {
                OnHoverUpdate();
            }
        }
    }
}

public enum eGameEventChatLogType
{
    GameEvent,
}

public enum ePUIMessageStyle
{
    Default,
    Blackscreen,
}

public static class GuiManager
{
    public static PlayerGuiLayer PlayerLayer { get; } = new();

    public static InteractionGuiLayer InteractionLayer { get; } = new();
}

public sealed class PlayerGuiLayer
{
    public PUI_GameEventLog m_gameEventLog = new();
}

public sealed class PUI_GameEventLog
{
    public List<string> Items { get; } = [];

    public void AddLogItem(string text, eGameEventChatLogType type)
    {
        Items.Add(text);
        Console.WriteLine($"[EventLog] {text}");
    }
}

public sealed class InteractionGuiLayer
{
    public PUI_InteractionPrompt m_message = new();

    public string Text { get; private set; } = "";

    public ePUIMessageStyle Style { get; private set; }

    public int Priority { get; private set; }

    public bool MessageVisible { get; set; }

    /// <summary>Setting a message makes the prompt's white boxes active.</summary>
    public void SetMessage(string text, ePUIMessageStyle style, int priority)
    {
        Text = text;
        Style = style;
        Priority = priority;
        m_message.m_whiteBox.SetActive(true);
        m_message.m_whiteBoxWide.SetActive(true);
    }
}

public sealed class PUI_InteractionPrompt
{
    public GameObject m_whiteBox = new();
    public GameObject m_whiteBoxWide = new();
}
