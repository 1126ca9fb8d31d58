// Stand-in for BepInEx's configuration: a plain "[section]" / "key = value" text file of typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's own ConfigDefinition throws ArgumentException for a section or key holding
    /// characters such as '=', brackets or quotes. This record accepts any text.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        // The text only documents the entry for the player; the plain file doesn't carry it.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _values = acceptableValues;
        }

        // A value outside the list falls back to the first listed one.
        public override object Clamp(object value) => _values.Contains((T)value) ? value : _values[0];
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDescription description)
        {
            ConfigFile = configFile;
            Description = description;
        }

        internal string GetSerializedValue()
        {
            // A bool is written as True or False here, while BepInEx's TOML converter writes
            // lowercase true or false. Convert.ChangeType reads either form back.
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        internal void SetSerializedValue(string text)
        {
            text = text.Trim();
            BoxedValue = SettingType.IsEnum
                ? Enum.Parse(SettingType, text, true)
                : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description)
            : base(configFile, description)
        {
            _value = Clamp(defaultValue);
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Saves on every change. BepInEx saves at this point only while the file's
                // SaveOnConfigSet is true, which is its default.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value)
        {
            return Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Lines read from the file that no entry has been bound to yet; kept so saving doesn't drop them.
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                    _unbound[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_unbound.Remove(definition, out string text))
            {
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
                {
                    // An unreadable value keeps the default, as the real loader does.
                }
            }
            Save();
            return entry;
        }

        // Stand-in only: edits one value as a player would in the file; fires SettingChanged.
        public void SetFromString(string section, string key, string value)
        {
            _entries[new ConfigDefinition(section, key)].SetSerializedValue(value);
        }

        /// <summary>
        /// Writes only section headers and "key = value" lines, without the file header and the ##
        /// description comments that BepInEx writes.
        /// </summary>
        public void Save()
        {
            var lines = _entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue()))
                .Concat(_unbound.Select(u => (u.Key, Text: u.Value)))
                .GroupBy(e => e.Key.Section)
                .SelectMany(g => new[] { $"[{g.Key}]" }
                    .Concat(g.Select(e => $"{e.Key.Key} = {e.Text}"))
                    .Append(""));
            string folder = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(_path, lines);
        }
    }
}
