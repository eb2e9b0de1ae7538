/*
 * Stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in base class with a
 * real .cfg config file under BepInEx/config/ in the working folder and a logger that prints to
 * the console, and the chainloader part that finds the [BepInPlugin] classes in a plug-in's DLL and
 * adds each to a GameObject of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The real BepInEx keeps this folder under its own root in the game's folder; this stub
        /// follows the working directory.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads a plug-in's DLL and adds each of its [BepInPlugin] classes to a GameObject, which
        // runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugin(string path) => Assembly.LoadFrom(path).GetTypes()
            .Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
            .Select(t => (BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t))
            .ToList();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        // What the file holds, by section and key.
        private Dictionary<(string, string), string> saved = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit)
                Save();
        }

        // A value saved in the file wins over the default; the file is written with the entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key that are already bound adds a second entry in this stub,
            // while BepInEx gives back the existing entry.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out var text))
                entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            saved = new Dictionary<(string, string), string>();
            var section = "";
            foreach (var line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>())
            {
                var text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']'))
                    section = text[1..^1];
                else if (!text.StartsWith('#') && text.Contains('='))
                    saved[(section, text[..text.IndexOf('=')].Trim())] = text[(text.IndexOf('=') + 1)..].Trim();
            }
            foreach (var entry in entries)
                if (saved.TryGetValue((entry.Section, entry.Key), out var text))
                    entry.SetSerializedValue(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"# Setting type: {entry.SettingType.Name}");
                    writer.WriteLine($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    writer.WriteLine($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}");
                }
                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract void SetSerializedValue(string text);
        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; private set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => Value;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            (Section, Key, Description, DefaultValue, Value) = (section, key, description, defaultValue, defaultValue);
        }

        // A value that doesn't read as T keeps the one before.
        internal override void SetSerializedValue(string text)
        {
            // Only a FormatException is caught here, and silently; BepInEx catches any failure to
            // read the value and logs a warning.
            try
            {
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }
}
