// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry<T>, ConfigDescription): not
// BepInEx. The .cfg file is real text: a [section] line, then for each setting its description as a
// "##" comment and a "key = value" line. Reload reads the file back into the bound entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An entry bound earlier under the same section and key but another type is not found,
            // so a second entry is added; BepInEx refuses such a bind instead.
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;

            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split < 0) continue;
                string key = line[..split].Trim();
                string value = line[(split + 1)..].Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            var rows = _entries.Select(e => (e.Section, e.Key, Text: e.ToFileText()))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, Text: $"{o.Key.Key} = {o.Value}")));
            List<string> lines = new();
            foreach (var section in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add(string.Empty);
                foreach (var row in section.OrderBy(r => r.Key, StringComparer.Ordinal))
                {
                    lines.Add(row.Text);
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        public abstract void SetSerializedValue(string value);

        public string GetSerializedValue() => Serialize(BoxedValue);

        internal string ToFileText() =>
            $"## {Description.Description}\n# Setting type: {SettingType.Name}\n# Default value: {Serialize(DefaultValue)}\n{Key} = {GetSerializedValue()}";

        private static string Serialize(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue { get; }
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Nothing else is told of the change; BepInEx also raises SettingChanged events on
                // the entry and the file.
                ConfigFile.OnSettingChanged();
            }
        }

        /// <summary>A text that does not parse as T leaves the value as it is.</summary>
        public override void SetSerializedValue(string value)
        {
            try
            {
                // Convert.ChangeType cannot make an enum from text, so an enum setting keeps its
                // value here, while BepInEx reads enums by name.
                Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
            }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        /// <summary>
        /// This is only stored and never applied; BepInEx clamps each new value to the acceptable
        /// values.
        /// </summary>
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
    }
}
