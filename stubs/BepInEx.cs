/*
 * Stand-in for the BepInEx plugin loader, which runs only inside the game. It keeps the plugin base
 * class with its Config file, the plugin and dependency attributes, the config folder, bound
 * settings saved to and read back from a .cfg file, and log sources that print to the console.
 */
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
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the working folder, as the loader keeps it under the game's folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);

        /// <summary>
        /// A changed value is written to the file at once while SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get => _value;
            // The value is stored as given, and no SettingChanged event is raised. BepInEx first
            // clamps the value to the description's acceptable values and raises SettingChanged
            // when it changes.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override string GetSerializedValue()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the value without saving, as a value read from the file or sent by a server.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            // A value that does not convert throws here, and only Bind catches it. BepInEx sets
            // the value through Value, so it is clamped, raises SettingChanged and may be saved.
            // There, a value that cannot be parsed is logged as a warning and ignored.
            _value = typeof(T).IsEnum
                ? (T)Enum.Parse(typeof(T), value.Trim(), true)
                : (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The values in the file as it was when opened, by section and key; a save before every
        /// entry is bound does not lose the rest.
        /// </summary>
        private readonly Dictionary<string, string> _savedValues;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            _savedValues = ReadSavedValues();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Takes the value saved in the file under [section] and key, when there is one that
        /// reads as the setting's type; otherwise the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call makes a new entry, so binding the same section and key twice gives two
            // entries and two lines in the file. BepInEx instead returns the entry already bound
            // for that section and key.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_savedValues.TryGetValue(section + "\n" + key, out string saved))
            {
                try
                {
                    entry.SetSerializedValue(saved);
                }
                catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is InvalidCastException || exception is OverflowException)
                {
                    Logging.Logger.CreateLogSource("BepInEx").LogWarning($"{ConfigFilePath}: '{key}' value '{saved}' is not a {typeof(T).Name}; using the default.");
                }
            }

            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        /// <summary>
        /// Writes every bound entry under its [section], each with its description, type and
        /// default.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            text.AppendLine($"## Plugin GUID: {_owner?.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine().AppendLine($"## {entry.Description?.Description}");
                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)}");
                    if (entry.SettingType.IsEnum)
                    {
                        text.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}");
                    }

                    text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<string, string> ReadSavedValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }

            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int separator = line.IndexOf('=');
                    values[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    public sealed class ManualLogSource
    {
        private static readonly object ConsoleLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            lock (ConsoleLock)
            {
                // Lines go only to the console. BepInEx hands them to its log listeners, such as
                // its console and its log file.
                Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            }
        }
    }
}
