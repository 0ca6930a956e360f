// Stand-in for the BepInEx 5 plug-in loader: the plug-in base class and attribute, config files
// with bound entries, log sources and the config folder. Plain state; no loader or chain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the raw string here; BepInEx parses it into a System.Version, which is null if
        /// it does not parse.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>The config folder; the host sets it, by default BepInEx/config under the working folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Without the BepInPlugin attribute, this stub falls back to the type name for the log
            // source and the config file; BepInEx throws instead.
            string guid = meta != null ? meta.GUID : GetType().Name;
            Logger = Logging.Logger.CreateLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of loaded plug-ins, by GUID.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, object> PluginInfos { get; } = new Dictionary<string, object>();
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it; BepInEx raises SettingChanged and, with
        /// SaveOnConfigSet on as it is by default, rewrites the file.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; }

        internal ConfigEntry(string section, string key, T defaultValue, string description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            Value = value;
        }

        public override string Serialized => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>An ini-style file of [Section] and Key = Value lines, read on creation and written on each bind.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, description, value);
            // Binding the same section and key a second time adds a duplicate entry here, and Save
            // writes it twice; BepInEx returns the entry already bound.
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("# " + e.Description);
                    lines.Add(e.Key + " = " + e.Serialized);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string name)
        {
            SourceName = name;
        }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
        public void LogDebug(object data) => Logger.Write("Debug", SourceName, data);
        public void LogMessage(object data) => Logger.Write("Message", SourceName, data);
    }

    public static class Logger
    {
        /// <summary>Every line written, in order, as the console log shows it.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);

        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level,-7}:{source}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.WriteLine(line);
        }
    }
}
