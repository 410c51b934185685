// Stand-in for BepInEx.Configuration: settings bound to a real .cfg file ([Section] / Key = value),
// with descriptions, acceptable values that clamp, change events, reload and save.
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
        /// <summary>
        /// Section and key are stored as given here; BepInEx's ConfigDefinition throws
        /// ArgumentException for null, for whitespace at either end, and for characters such as =,
        /// [, ], quotes or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes the empty string here, where BepInEx's ConfigDescription
            // throws ArgumentNullException.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check here; BepInEx throws unless minValue is strictly lower
            // than maxValue, and it also throws for null bounds.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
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

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        /// <summary>A value not in the list becomes the list's first entry.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlConvert.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlConvert.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>
        /// An enum setting without acceptable values gets no list of its names here; BepInEx writes
        /// the enum's names as acceptable values, plus a line on combining values for Flags enums.
        /// </summary>
        internal void WriteDescription(StringBuilder writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.AppendLine("# Setting type: " + SettingType.Name);
            writer.AppendLine("# Default value: " + TomlConvert.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A .cfg file: bound entries plus the values read for keys nobody has bound yet.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here; BepInEx's Bind throws ArgumentException when its type converter
        /// has no conversion for T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
            {
                entry.SetSerializedValue(saved);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the other keys are kept as orphans.</summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    OrphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            var writer = new StringBuilder();
            if (_owner != null)
            {
                writer.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.AppendLine($"## Plugin GUID: {_owner.GUID}");
                writer.AppendLine();
            }
            var all = _entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
            foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                writer.AppendLine($"[{group.Key}]");
                writer.AppendLine();
                foreach (var item in group)
                {
                    item.Entry?.WriteDescription(writer);
                    writer.AppendLine($"{item.Key.Key} = {item.Value}");
                    writer.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    /// <summary>Text form of the setting types: invariant numbers, lower-case booleans, enums by name.</summary>
    internal static class TomlConvert
    {
        /// <summary>
        /// Strings go to and from text unchanged here, and types such as Vector3 or Color fall
        /// through to Convert; BepInEx escapes and unescapes strings and stores those Unity types
        /// as JSON.
        /// </summary>
        internal static string ToText(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
