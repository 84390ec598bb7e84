// Stand-in for BepInEx: the config file, its entries and acceptable value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();

        // Reads the values already saved in the file, if there is one.
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Takes the saved value when it parses, keeps it in range, then writes every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
            {
                // In this stub, a saved enum value fails Convert.ChangeType with
                // InvalidCastException and the default stays. BepInEx, by contrast, reads enum
                // values through its type converter.
                try { entry.SetQuietly((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
            }
            // Binding the same section and key again adds a second entry here, so Save writes the
            // key twice. BepInEx instead returns the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != section) continue;
                    text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => SetQuietly(defaultValue);

        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;

        // Setting keeps the value in range and writes the file.
        public T Value
        {
            get => value;
            set { SetQuietly(value); ConfigFile.Save(); }
        }

        internal void SetQuietly(T newValue) =>
            value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(min)} to {ConfigFile.Format(max)}";
    }
}
