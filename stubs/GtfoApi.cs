// Stand-in for GTFO-API: the game events the game stand-in raises, and network events that are kept,
// printed and, when another player sends one, parsed into the registered payload type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SNetwork;

namespace GTFO.API
{
    public static class EventAPI
    {
        public static event Action<eFocusState, eFocusState>? OnFocusStateChanged;
        public static event Action<eGameStateName, eGameStateName>? OnGameStateChanged;
        public static event Action? OnCheckpointReloaded;

        internal static void FocusStateChanged(eFocusState oldState, eFocusState newState)
            => OnFocusStateChanged?.Invoke(oldState, newState);

        internal static void GameStateChanged(eGameStateName oldState, eGameStateName newState)
            => OnGameStateChanged?.Invoke(oldState, newState);

        internal static void CheckpointReloaded() => OnCheckpointReloaded?.Invoke();
    }

    public static class NetworkAPI
    {
        /// <summary>One send: Target is the player's lookup, 0 for everyone else.</summary>
        public sealed record Packet(string Event, ulong Target, string Fields);

        private static readonly Dictionary<string, (Type Type, Delegate Handler)> s_events = [];

        public static List<Packet> Sent { get; } = [];

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct
            => s_events[eventName] = (typeof(T), onReceive);

        /// <summary>
        /// Nothing leaves the process: each send is only stored in Sent and printed, where GTFO-API
        /// sends the packet to the other players over SNet.
        /// </summary>
        public static void InvokeEvent<T>(string eventName, T payload, SNet_Player target, SNet_ChannelType channelType)
            where T : struct => Send(eventName, payload, target.Lookup);

        public static void InvokeEvent<T>(string eventName, T payload, SNet_ChannelType channelType)
            where T : struct => Send(eventName, payload, 0);

        /// <summary>An event from another player: its fields come as Name=value.</summary>
        public static void Receive(ulong sender, string eventName, IEnumerable<string> fields)
        {
            if (!s_events.TryGetValue(eventName, out var registered))
            {
                throw new ArgumentException($"no event {eventName} is registered");
            }

            object payload = Activator.CreateInstance(registered.Type)!;
            foreach (var pair in fields)
            {
                var parts = pair.Split('=', 2);
                var field = registered.Type.GetField(parts[0])
                            ?? throw new ArgumentException($"{eventName} has no field {parts[0]}");
                field.SetValue(payload, Convert.ChangeType(parts.Length > 1 ? parts[1] : "", field.FieldType, CultureInfo.InvariantCulture));
            }

            Console.WriteLine($"[Net] {eventName} from {sender}: {Describe(payload)}");
            registered.Handler.DynamicInvoke(sender, payload);
        }

        private static void Send(string eventName, object payload, ulong target)
        {
            var packet = new Packet(eventName, target, Describe(payload));
            Sent.Add(packet);
            Console.WriteLine($"[Net] {eventName} to {(target == 0 ? "all" : target)}: {packet.Fields}");
        }

        private static string Describe(object payload)
            => string.Join(" ", payload.GetType().GetFields().Select(f => $"{f.Name}={f.GetValue(payload)}"));
    }
}
