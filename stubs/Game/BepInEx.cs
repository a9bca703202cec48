// STAND-IN for BepInEx 5, the plug-in loader, which cannot be had here. Only what the plug-in and the
// host use: the plug-in attribute and base class, the config folder, a config file that is really
// written with each entry's description, read back on the next start, clamped to its range and that
// raises SettingChanged, and a log source that prints every line.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As BepInEx does, each plug-in gets its own config file and log source when it is made.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // BepInEx constructs a plug-in's config with saveOnInit false; this stub passes true.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// In BepInEx, LogLevel is a flags enum with None, powers of two (Fatal = 1, Error = 2 and so
    /// on) and All. Here the values simply count up from zero, so they cannot be combined as flags.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        /// <summary>Where every line goes; the host prints them.</summary>
        public static Action<string> Sink = Console.WriteLine;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Sink("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Convert(BoxedValue);

        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType);

        internal object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal static string Convert(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type) =>
            TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text.Trim());
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            // BepInEx reloads only when the file already exists and saves on init only when it
            // does not. This stub always reloads and, when saveOnInit is true, always saves, so
            // the file is rewritten at every start.
            Reload();
            if (saveOnInit) Save();
        }

        private static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntryBase this[string section, string key] => _entries.TryGetValue(Id(section, key), out var e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = Id(section, key);
            if (_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // What a person wrote in the file wins over the default, clamped into range.
            if (_orphans.TryGetValue(id, out var text))
            {
                try { entry.Value = (T)ConfigEntryBase.Parse(text, typeof(T)); }
                catch (Exception) { /* an unreadable value keeps the default */ }
                _orphans.Remove(id);
            }
            _entries[id] = entry;
            _order.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                string id = Id(section, key);
                if (_entries.TryGetValue(id, out var entry))
                {
                    try { entry.SetSerializedValue(value); } catch (Exception) { }
                }
                else _orphans[id] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            foreach (var group in _order.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Convert(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            // Orphaned values go after all bound entries, each under its own section header.
            // BepInEx instead groups them with the bound entries of the same section.
            foreach (var orphan in _orphans)
            {
                string[] parts = orphan.Key.Split('\n');
                sb.Append('[').Append(parts[0]).Append("]\n").Append(parts[1]).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
