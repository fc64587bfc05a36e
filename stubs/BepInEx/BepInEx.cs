// Stand-in for BepInEx 5: the plugin base class and attributes, the config file and the log source
// that the plugin uses. The chainloader is the host's part: the start adds the plugin as it does.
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
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>To the console and to LogOutput.log beside the config folder.</summary>
        private void Log(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Console.WriteLine(line);
            string folder = Path.GetDirectoryName(Path.GetFullPath(Paths.ConfigPath).TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        /// <summary>Values read from the file, by section and key.</summary>
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null)
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue((section, key), out string text))
                entry.Parse(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Save writes only entries that have been bound, so a key read from the file but never
        /// bound is dropped on the next save, whereas BepInEx keeps such orphaned entries.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Section).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                {
                    text.Append("## ").AppendLine(entry.Description);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Format(entry.DefaultBoxed));
                    text.Append(entry.Key).Append(" = ").AppendLine(ConfigEntryBase.Format(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract object BoxedValue { get; }
        internal abstract object DefaultBoxed { get; }

        internal abstract void Parse(string text);

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _default = _value = defaultValue;
        }

        /// <summary>A new value saves the file and raises ConfigFile.SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                _file.OnChanged(this);
            }
        }

        internal override object BoxedValue => _value;
        internal override object DefaultBoxed => _default;

        /// <summary>A value the type can't read leaves the default.</summary>
        internal override void Parse(string text)
        {
            try
            {
                // Convert.ChangeType throws InvalidCastException for enum types, and this filter
                // does not catch it, so an enum entry found in the file escapes Bind here, whereas
                // BepInEx reads enum settings by name.
                _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }
}
