// Stands in for the plug-in loader (BepInEx, BepInEx.Logging, BepInEx.Configuration): the plug-in
// base class with its config file and log, the plug-in attributes, a console logger, and config
// files in the loader's own .cfg layout (read back on bind, written whole after every change,
// values clamped to their acceptable range).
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }
        // Dependencies are the host's to provide; nothing is checked.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        // BepInEx/config under the game's (here: the working) folder.
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes "[Level:Source] message" lines to the console.
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        /// <summary>
        /// Writes straight to the console. In BepInEx a log source instead hands its events to the
        /// registered log listeners, such as the console, the log file and Unity's log.
        /// </summary>
        void Log(string level, object data) => Console.Out.WriteLine("[" + level + ":" + source + "] " + data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be larger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        // The range clamps every value that is set or read from the file.
        protected T Clamp<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Every change saves the whole file and raises no event. In BepInEx the setter
                // also raises SettingChanged and saves only while the file's SaveOnConfigSet is
                // on, which is the default.
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values in the file that nothing has bound (yet), kept so they are written back.
        readonly Dictionary<(string section, string key), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            // Any T is accepted here, while BepInEx's Bind throws ArgumentException for a setting
            // type its TOML converter cannot handle.
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.Remove((section, key), out string text))
            {
                // A value the file cannot read leaves the default, as in the loader.
                try { entry.BoxedValue = Read(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            Save();
            return entry;
        }

        // Every value in the file waits here until something binds it.
        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals >= 0) orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // Sections and keys in alphabetical order, each entry with its description, type, default
        // and range.
        internal void Save()
        {
            var lines = new List<string>();
            if (owner != null)
            {
                lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                lines.Add("## Plugin GUID: " + owner.GUID);
                lines.Add("");
            }
            var all = entries.Keys.Concat(orphans.Keys);
            foreach (var section in all.GroupBy(id => id.section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (var id in section.OrderBy(id => id.key, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        if (entry.Description.Description.Length > 0)
                            lines.AddRange(entry.Description.Description.Split('\n').Select(text => "## " + text.TrimEnd('\r')));
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                        lines.Add(id.key + " = " + Write(entry.BoxedValue));
                    }
                    else lines.Add(id.key + " = " + orphans[id]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        // Values as the loader writes them: invariant numbers, lower-case bools, enum names.
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
        static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
