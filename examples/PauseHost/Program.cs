// The loader's part, for trying a plugin by hand: loads the plugin with the guid given, then reads
// commands, one a line, and acts on the stand-in world as the game and the other players would.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using Stubs;
using UnityEngine;

// Exactly one argument, the plugin guid, is accepted; any other count prints the usage line and
// exits with 2 before anything is loaded.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/PauseHost -- <plugin guid>");
    return 2;
}

var plugin = PluginLoader.Load(args[0]);
string? line;
// Commands are read until end of input. Both that and the quit command fall through to the single
// World.Quit call below.
while ((line = Console.ReadLine()) != null)
{
    // Everything from the first '#' on is a comment, so "wait 1 # settle" runs as "wait 1"; a
    // blank or comment-only line is skipped.
    var text = line.Split('#')[0].Trim();
    if (text.Length == 0)
    {
        continue;
    }

    // Because empty entries are removed, words may be separated by several spaces.
    var w = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A failing command does not stop the run. A bad number, an unknown name or a missing word
    // (which gives an index error) prints "? text: message" and reading goes on, with the world
    // left as far as the command got.
    try
    {
        if (!Run(w))
        {
            break;
        }
    }
    catch (Exception ex)
    {
        // GetBaseException unwraps wrappers such as the TargetInvocationException from the
        // DynamicInvoke in NetworkAPI.Receive, so the plugin handler's own message is the one
        // printed.
        Console.WriteLine($"? {text}: {ex.GetBaseException().Message}");
    }
}

World.Quit();
return 0;

// Returns false only for quit, which ends the loop; every other known command returns true, and an
// unknown word throws into the caller's catch.
bool Run(string[] w)
{
    switch (w[0])
    {
        case "wait": World.Wait(F(w[1])); break;
        case "key": World.Key(E<KeyCode>(w[1]), w.Length > 2 ? F(w[2]) : 0f); break;
        case "action":
            // The action stays held while the world waits for the optional seconds (0 if none are
            // given). The mapper is read before the action is released, so the printed button and
            // axis are the values seen while it was held.
            var action = E<InputAction>(w[1]);
            InputMapper.SetHeld(action, true);
            World.Wait(w.Length > 2 ? F(w[2]) : 0f, true);
            Console.WriteLine($"[Game] {action} reads button={InputMapper.DoGetButton(action)} axis={InputMapper.DoGetAxis(action)}");
            InputMapper.SetHeld(action, false);
            break;
        case "state": GameStateManager.DoChangeState(E<eGameStateName>(w[1])); break;
        case "focus": FocusStateManager.ChangeState(E<eFocusState>(w[1])); break;
        case "timescale": Time.timeScale = F(w[1]); break;
        // The optional fourth word sets at most one of the two flags: "bot" marks a bot, "dropin"
        // a drop-in join, and any other word leaves both false.
        case "join": World.Join(U(w[1]), w[2], w.Length > 3 && w[3] == "bot", w.Length > 3 && w[3] == "dropin"); break;
        case "land": World.Land(U(w[1])); break;
        case "leave": World.Leave(U(w[1])); break;
        case "master": World.SetMaster(U(w[1])); break;
        // The words after the event name are passed on as Name=value fields, for example "recv 2
        // SomeEvent isReady=true".
        case "recv": NetworkAPI.Receive(U(w[1]), w[2], w.Skip(3)); break;
        case "move": World.Move(U(w[1]), new Vector3(F(w[2]), F(w[3]), F(w[4]))); break;
        case "wield": World.Wield(U(w[1]), E<InventorySlot>(w[2])); break;
        case "reactor": World.Reactor(E<eReactorStatus>(w[1]), w.Length > 2 && w[2] == "solved"); break;
        case "hover": World.Hover(F(w[1])); break;
        case "session": SNet.Sync.SessionCommand(E<eSessionCommandType>(w[1])); break;
        case "leavehub": SNet.SessionHub.LeaveHub(); break;
        case "checkpoint": World.Checkpoint(); break;
        case "config":
            // The printed value is read back after the set, so it can differ from the text given:
            // with a 0..10 range, "15" prints 10.
            var entry = plugin.Config.Find(w[1], w[2]) ?? throw new ArgumentException($"no setting {w[1]}.{w[2]}");
            entry.SetSerializedValue(w[3]);
            Console.WriteLine($"[Config] {w[1]}.{w[2]} = {entry.GetSerializedValue()}");
            break;
        case "status": Status(); break;
        case "quit": return false;
        default: throw new ArgumentException($"unknown command {w[0]}");
    }

    return true;
}

void Status()
{
    var ui = GuiManager.InteractionLayer;
    // Lists every action for which the mapper currently reports either a pressed button or a
    // nonzero axis.
    var held = Enum.GetValues<InputAction>().Where(a => InputMapper.DoGetButton(a) || InputMapper.DoGetAxis(a) != 0f);
    Console.WriteLine($"time={Time.realtimeSinceStartup:0.00}s state={GameStateManager.CurrentStateName} focus={FocusStateManager.CurrentState} "
        + $"timeScale={Time.timeScale:0.###} clock={(Clock.IsPaused ? "paused" : "running")} expedition={Clock.ExpeditionProgressionTime:0.00} "
        + $"audio={(AkSoundEngine.IsSuspended ? "suspended" : "on")} banner={(ui.MessageVisible ? $"\"{ui.Text}\"" : "hidden")} "
        + $"whiteBoxes={ui.m_message.m_whiteBox.activeSelf}/{ui.m_message.m_whiteBoxWide.activeSelf} held=[{string.Join(",", held)}] "
        + $"button={CM_TimedButton.Instance.m_progress:0.00}");
    foreach (var agent in PlayerManager.PlayerAgentsInLevel)
    {
        var p = agent.Owner;
        // host is true only for the player that is SNet.Master.
        Console.WriteLine($"player {p.Lookup} {p.NickName} host={p == SNet.Master} slot={p.IsInSlot} dropin={p.IsInDropIn} "
            + $"controls={agent.PlayerCharacterController.m_updateEnabled} wield={agent.Inventory.WieldedSlot} "
            + $"filter={agent.InputFilter} pos={agent.Position}");
    }

    foreach (var reactor in UnityEngine.Object.FindObjectsOfType<LG_WardenObjective_Reactor>())
    {
        Console.WriteLine($"reactor {reactor.m_currentState.status} solved={reactor.ObjectiveItemSolved} progress={reactor.m_progressUpdateEnabled}");
    }
}

// Uses the invariant culture, so "0.5" parses on every machine and "0,5" throws a FormatException.
static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

static ulong U(string s) => ulong.Parse(s, CultureInfo.InvariantCulture);

// Names match case-insensitively ("state inlevel" works). TryParse also accepts plain numbers, so
// IsDefined is what rejects one outside the enum, such as "state 9".
static T E<T>(string s) where T : struct, Enum
    => Enum.TryParse<T>(s, true, out var value) && Enum.IsDefined(value) ? value : throw new ArgumentException($"no {typeof(T).Name} {s}");
