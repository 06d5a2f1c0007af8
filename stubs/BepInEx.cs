// Stand-in for the BepInEx plug-in loader: the plug-in attributes and base class, its log, its
// config file and the chainloader that loads plug-ins from an assembly.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub. BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        /// <summary>
        /// This stub keeps no dependency GUID. BepInEx stores it and uses it to order plug-in
        /// loading.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogMessage(object data) => Console.WriteLine($"[Message:{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is ignored here. BepInEx keeps it and clamps or rejects values set
        /// outside it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, ConfigDescription description, T value)
            : base(configFile, section, key, description)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            // This stub raises no SettingChanged event on set, unlike BepInEx.
            set
            {
                this.value = value;
                ConfigFile.SaveIfSaveOnConfigSet();
            }
        }

        internal static T Parse(string value) => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string value) => Value = Parse(value);
    }

    // A config file: "[Section]" lines, then "Key = Value" lines; "#" lines are comments.
    public class ConfigFile
    {
        private readonly string path;
        // Every value of the file, bound to an entry or not, so that saving keeps the ones no
        // entry reads.
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Contains("=") && !line.StartsWith("#"))
                {
                    var index = line.IndexOf('=');
                    values[(section, line.Substring(0, index).Trim())] = line.Substring(index + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; }

        internal List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        internal bool TryGetValue(string section, string key, out string value) => values.TryGetValue((section, key), out value);

        // Gives the file's value where it has one, else the default; throws where that value does
        // not convert to the type.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A stored value that does not convert throws here. BepInEx instead logs a warning and
            // keeps the default.
            var value = TryGetValue(section, key, out var text) ? ConfigEntry<T>.Parse(text) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, description, value);
            Entries.Add(entry);
            SaveIfSaveOnConfigSet();
            return entry;
        }

        internal void SaveIfSaveOnConfigSet()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        public void Save()
        {
            foreach (var entry in Entries)
            {
                values[(entry.Section, entry.Key)] = entry.GetSerializedValue();
            }
            var lines = new List<string>();
            foreach (var section in values.GroupBy(v => v.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                foreach (var pair in section)
                {
                    var entry = Entries.Find(e => e.Section == section.Key && e.Key == pair.Key.Key);
                    lines.Add("");
                    if (entry != null)
                    {
                        lines.Add($"## {entry.Description.Description}");
                    }
                    lines.Add($"{pair.Key.Key} = {pair.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        // Loads each plug-in class of the assembly onto a new game object, as the loader does.
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                Plugins.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
            }
        }
    }
}
