// Stand-in for BepInEx (core and IL2CPP loader), not the real BepInEx: the plug-in attribute, the
// root path, BasePlugin, config files and log sources, doing the host's work plainly.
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
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public static class Paths
    {
        /// <summary>Set by the host before a plug-in is created.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>
        /// Names the log and the config file (config/GUID.cfg under the root) from the plug-in's
        /// BepInPlugin attribute.
        /// </summary>
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>What AddComponent made; the host calls their Update each frame.</summary>
        public List<MonoBehaviour> Components { get; } = new();

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            T component = new GameObject(typeof(T).Name).AddComponent<T>();
            Components.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads saved values from its file and writes the file again whenever an entry is bound or
    /// changed: [Section] lines, then "Key = value" in invariant culture.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _values = new();
        private readonly Dictionary<(string Section, string Key), (object Entry, string Description)> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound.Entry;
            T value = defaultValue;
            if (_values.TryGetValue((section, key), out string saved))
            {
                try { value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }

            var entry = new ConfigEntry<T>(this, section, key, value);
            _entries[(section, key)] = (entry, description);
            Save(section, key, value);
            return entry;
        }

        internal void Save(string section, string key, object value)
        {
            _values[(section, key)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            var lines = new List<string>();
            foreach (var group in _values.GroupBy(pair => pair.Key.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var pair in group)
                {
                    if (_entries.TryGetValue(pair.Key, out var entry)) lines.Add("## " + entry.Description);
                    lines.Add($"{pair.Key.Key} = {pair.Value}");
                }
                lines.Add(string.Empty);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file;
            _section = section;
            _key = key;
            _value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>A new value is saved at once and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save(_section, _key, value);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and source.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
