// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): plug-in base class, console logger, <GUID>.cfg config file, plug-in loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType()} has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"), info);
        }
    }

    public static class Paths { public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory(); }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes each message straight to the console. In BepInEx a log source only raises a log
        /// event, and the registered listeners (console, log file) write it out.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        readonly T defaultValue;
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal ConfigEntry(T value) => this.value = defaultValue = value;
        internal override string Text => Format(value);
        internal override string DefaultText => Format(defaultValue);
        static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal void Parse(string text) => value = typeof(T) == typeof(bool) ? (T)(object)bool.Parse(text) : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    // BepInEx-like text format: "[Section]", "## description", "Key = value"; unknown entries in the file are kept.
    public class ConfigFile
    {
        readonly Dictionary<(string section, string key), string> values = new();
        readonly List<ConfigEntryBase> entries = new();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var i and > 0) values[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(defaultValue) { file = this, Section = section, Key = key, Description = description };
            if (values.TryGetValue((section, key), out var text))
                try { entry.Parse(text); } catch (Exception) { Console.WriteLine($"[Warning:BepInEx] Config value '{text}' of {section}.{key} is invalid; using the default."); }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (var e in entries) values[(e.Section, e.Key)] = e.Text;
            var sb = new StringBuilder($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}\n## Plugin GUID: {owner?.GUID}\n");
            foreach (var section in values.Keys.Select(k => k.section).Distinct())
            {
                sb.Append($"\n[{section}]\n");
                foreach (var k in values.Keys.Where(k => k.section == section))
                {
                    var e = entries.FirstOrDefault(x => x.Section == section && x.Key == k.key);
                    if (e != null) sb.Append($"\n## {e.Description}\n# Default value: {e.DefaultText}\n");
                    sb.Append($"{k.key} = {values[k]}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;
        // Like BepInEx: one "BepInEx_Manager" object kept across scene loads carries every plug-in component.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (manager == null) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}
