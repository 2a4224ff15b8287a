/*
 * Stand-in for the BepInEx loader, which can't be had here: the plug-in attribute, the plug-in
 * base class with its config file and log, a config file kept at BepInEx/config/<GUID>.cfg under
 * the working folder, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here only stores it; unlike BepInEx, nothing raises SettingChanged and the
        /// file is not rewritten.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads the file once when made; each Bind takes the file's value for its section and key, if
    /// any, and writes the file anew with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<object> value)> _entries = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key a second time makes another entry here, so the file lists
            // it twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(defaultValue);
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            // Only bound entries are written, so file values that were never bound are dropped;
            // BepInEx writes those back as well.
            foreach (var section in _entries.GroupBy(e => e.section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var e in section)
                {
                    object value = e.value();
                    string shown = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                    text.AppendLine($"## {e.description}").AppendLine($"{e.key} = {shown}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{_sourceName}] {data}");
        }
    }
}
