// BepInEx stand-in (mod loader). A config file that really reads and writes its .cfg: entries bound
// with defaults and ranges that clamp, and entries in the file that nothing bound yet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition? other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? other) => Equals(other as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here; BepInEx's ConfigDescription keeps them in its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check here that minValue is below maxValue; BepInEx's constructor throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
                Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored.");
            }
        }

        internal static string Serialize(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue!, description)
        {
            _value = (T)ClampValue(defaultValue!);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value!);
                if (Equals(_value, value)) return;
                _value = value;
                // A change here only leads to a save; BepInEx's entry also raises a SettingChanged
                // event.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin? _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file for which nothing is bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
        {
            // A key already bound with another type does not match this pattern, so a second entry
            // with the same definition is added. BepInEx casts the stored entry instead, which
            // throws.
            if (_entries.FirstOrDefault(entry => entry.Definition.Equals(configDefinition)) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(entry);
            if (OrphanedEntries.TryGetValue(configDefinition, out var text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (entry != null) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var lines = _entries.Select(entry => (entry.Definition, Entry: (ConfigEntryBase?)entry, Value: entry.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(pair => (Definition: pair.Key, Entry: (ConfigEntryBase?)null, pair.Value)));
            foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var (definition, entry, value) in section)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0) text.Append($"## {entry.Description.Description.Replace("\n", "\n## ")}\n");
                        text.Append($"# Setting type: {entry.SettingType.Name}\n# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}\n");
                        if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString() + "\n");
                    }
                    text.Append($"{definition.Key} = {value}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(true));
        }
    }
}
