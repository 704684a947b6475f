// Stand-in for BepInEx 6 (IL2CPP), Il2CppInterop's class injector and HarmonyX's UnpatchSelf:
// the plugin attributes, BasePlugin, the log source, the config file and the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGuid, BepInDependency.DependencyFlags flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = dependencyGuid;
        public DependencyFlags Flags { get; } = flags;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to the console as "[Level:Source] data". BepInEx instead hands each
        /// entry to its registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Any pair is accepted here, whereas BepInEx's constructor rejects a minimum greater than the
    /// maximum.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        protected ConfigFile File { get; } = file;

        public abstract object BoxedValue { get; set; }

        /// <summary>Parses text the way the file holds it: enums by name or number, numbers in the invariant culture.</summary>
        public void SetSerializedValue(string text)
        {
            var type = BoxedValue.GetType();
            BoxedValue = type.IsEnum
                ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, ConfigDescription description)
        : ConfigEntryBase(file, section, key, description) where T : notnull
    {
        private T _value = default!;

        public T Value
        {
            get => _value;
            set
            {
                // Every set saves the whole file, even when the value is unchanged, and no
                // SettingChanged event is raised. BepInEx ignores an unchanged value, raises
                // SettingChanged, and saves only while SaveOnConfigSet is on.
                _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                File.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Reads the saved values once, binds entries over them and saves every bound entry.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = [];
        private readonly List<ConfigEntryBase> _entries = [];
        private bool _loading;

        public ConfigFile(string path)
        {
            _path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                    _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) where T : notnull
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key a second time adds a second entry here, where BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) where T : notnull
        {
            var entry = new ConfigEntry<T>(this, section, key, description);
            _loading = true;
            entry.Value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) { }
            }
            _loading = false;
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Finds a bound entry, as a config manager does while the game runs.</summary>
        public ConfigEntryBase? Find(string section, string key)
            => _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public void Save()
        {
            if (_loading) return;
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.Add($"## {entry.Description.Description}");
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            System.IO.File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            // This path is relative to the working directory, where BepInEx places the file under
            // its own Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Registers T if it isn't yet, creates it through its pointer constructor and starts running it.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            // The component is constructed without being attached to any GameObject. BepInEx's
            // IL2CPP BasePlugin adds it to the loader's own persistent GameObject.
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            return (T)Activator.CreateInstance(typeof(T), UnityEngine.Object.NewPointer())!;
        }
    }

    /// <summary>The loader's part: finds the plugin with a guid among the assemblies beside the program and loads it.</summary>
    public static class PluginLoader
    {
        public static BasePlugin Load(string guid)
        {
            Stubs.World.Start();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type?[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch (BadImageFormatException) { continue; }
                var type = types.FirstOrDefault(t => t != null && typeof(BasePlugin).IsAssignableFrom(t)
                                                     && t.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
                if (type == null) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Load();
                return plugin;
            }
            throw new ArgumentException($"No plugin with guid {guid}");
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = [];

        /// <summary>Records the type; registering it again changes nothing.</summary>
        public static void RegisterTypeInIl2Cpp<T>() => s_registered.Add(typeof(T));
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's extra: removes every patch this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
