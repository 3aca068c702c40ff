/*
 * Stand-in for the BepInEx mod loader, which can't run here: plugin attributes, a logger that
 * writes to the console, a cfg-file config, and Chainloader.LoadPlugin, which loads a plugin class
 * as the loader does.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _manager;

        // Adds the plugin as a component, so its Awake runs, then registers it under its GUID.
        public static void LoadPlugin(Type pluginType)
        {
            // Dependencies are not checked: a plugin whose BepInDependency names a hard dependency
            // that isn't loaded still loads here, while BepInEx's chainloader skips it.
            _manager ??= new GameObject("BepInEx_Manager");
            BaseUnityPlugin plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal object DefaultValue;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A plain cfg file: each bound setting under its [section], with its description and default.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
        }

        // Takes the value saved in the file when there is one, and writes the file back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>
            {
                Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue
            };
            // Each Bind adds a new entry, even for a section and key already bound; BepInEx
            // instead returns the entry bound before under that section and key.
            _entries.Add(entry);
            Reload();
            Save();
            return entry;
        }

        // Reads every bound setting from the file again, as after a user edited it.
        public void Reload()
        {
            Dictionary<string, string> saved = new Dictionary<string, string>();
            string section = null;
            foreach (string line in File.Exists(_path) ? File.ReadAllLines(_path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[")) section = text.Trim('[', ']');
                else if (equals > 0 && !text.StartsWith("#")) saved[section + "/" + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                if (saved.TryGetValue(entry.Section + "/" + entry.Key, out string value))
                    entry.BoxedValue = Convert.ChangeType(value, entry.DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine().AppendLine("## " + entry.Description)
                        .AppendLine("# Default value: " + Format(entry.DefaultValue))
                        .AppendLine(entry.Key + " = " + Format(entry.BoxedValue));
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
