// Stand-in for BepInEx's configuration: a ConfigFile that really reads and writes the loader's .cfg
// format, with typed entries, descriptions, value ranges, change events and reload.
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
            // This stub trims spaces around section and key and rejects only =, [, ], \n, \r and a
            // blank key. BepInEx's ConfigDefinition instead throws on leading or trailing
            // whitespace, and also rejects tabs, backslashes and both quote marks.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid config key: " + key, nameof(key));
            if (section == null || section.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid config section: " + section, nameof(section));
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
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

        /// <summary>The comment line the .cfg carries for this restriction.</summary>
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
            : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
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

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    /// <summary>Text form of the value types the .cfg holds: invariant culture, lower-case booleans, escaped strings.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub cannot convert sbyte or ushort, so Bind throws for them, while BepInEx's
        /// TomlTypeConverter accepts both.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type == typeof(uint) || type == typeof(ulong)
            || type == typeof(byte) || type == typeof(short) || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? string.Empty);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No converter for type " + valueType.Name);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value ??= string.Empty;
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No converter for type " + valueType.Name);
        }

        private static string Escape(string text)
        {
            var escaped = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\\"); break;
                    case '\n': escaped.Append(@"\n"); break;
                    case '\r': escaped.Append(@"\r"); break;
                    case '\t': escaped.Append(@"\t"); break;
                    case '"': escaped.Append("\\\""); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    plain.Append(c);
                    continue;
                }
                char next = text[++i];
                plain.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return plain.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception error)
            {
                ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>Writes the entry's block: description, type, default, restriction, then "Key = value".</summary>
        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", string.Empty).Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised when Value changes, after the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Takes the value the file held before the entry was bound; nothing changed, so no event.</summary>
        internal void Initialise(string text)
        {
            try
            {
                _typedValue = ClampValue((T)TomlTypeConverter.ConvertToValue(text, typeof(T)));
            }
            catch (Exception error)
            {
                ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {text}");
            }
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

    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        private readonly object _ioLock = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
            : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>Reads the file when it exists; otherwise writes a fresh one when saveOnInit is set.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Makes the entry (or returns the one already bound): its value comes from the file when the file
        /// had one, else the default; a new entry is written out when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphaned.TryGetValue(configDefinition, out string text))
                {
                    entry.Initialise(text);
                    _orphaned.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Re-reads the file: every bound entry takes the file's value (raising SettingChanged when it
        /// changes), unknown keys are kept for a later Bind, then ConfigReloaded is raised.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphaned.Clear();
                string section = string.Empty;
                _reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals <= 0) continue;
                        string key = line.Substring(0, equals).Trim();
                        string value = line.Substring(equals + 1).Trim();
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(section, key);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            _orphaned[definition] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes the header, then each section (ordinal order) with its entries' blocks and the keys the file held that nothing bound.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                    .Concat(_orphaned.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Value));
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        internal void Warn(string message) => new Logging.ManualLogSource("BepInEx").LogWarning(message);
    }
}
