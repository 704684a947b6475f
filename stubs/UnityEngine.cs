// Stand-in for the Unity engine: objects with native pointers, behaviours the engine calls by name,
// time, keyboard input and the few math helpers the plugins use. The frame loop is in World.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static long s_nextPointer = 0x1000;
        private static readonly List<Object> s_live = [];

        public Object() : this(NewPointer())
        {
        }

        protected Object(IntPtr pointer)
        {
            Pointer = pointer;
            s_live.Add(this);
        }

        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => new(s_nextPointer += 8);

        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        /// <summary>Takes the object out of the live ones; a behaviour stops running and gets OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (s_live.Remove(obj) && obj is MonoBehaviour behaviour)
            {
                MonoBehaviour.Running.Remove(behaviour);
                behaviour.Call("OnDestroy");
            }
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Running = [];

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
            Running.Add(this);
        }

        /// <summary>The engine calls Update, LateUpdate and OnDestroy by name, public or private.</summary>
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
        }
    }

    public sealed class GameObject : Object
    {
        public bool activeSelf { get; private set; }

        public void SetActive(bool value) => activeSelf = value;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x;
        public float y = y;
        public float z = z;

        public static float Distance(Vector3 a, Vector3 b)
            => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override readonly string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = [];
        private static readonly HashSet<KeyCode> s_pressed = [];
        private static readonly HashSet<KeyCode> s_down = [];

        public static bool GetKey(KeyCode key) => Check(key) && s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Check(key) && s_down.Contains(key);

        /// <summary>The keyboard: a key pressed now reads as down on the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_pressed.Add(key);
            if (!held) s_held.Remove(key);
        }

        /// <summary>Frame step 3: the keys pressed since the last frame and still held go down.</summary>
        internal static void UpdateEdges()
        {
            s_down.Clear();
            s_down.UnionWith(s_pressed.Where(s_held.Contains));
            s_pressed.Clear();
        }

        private static bool Check(KeyCode key)
            => Enum.IsDefined(key) ? true : throw new ArgumentException($"Input Key named: {(int)key} is unknown");
    }
}
