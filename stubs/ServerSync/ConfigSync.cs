// Stand-in for the ServerSync library: keeps a plug-in's synced entries and its lock switch, without network.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        private readonly Dictionary<ConfigDefinition, SyncedConfigEntry> _entries = new Dictionary<ConfigDefinition, SyncedConfigEntry>();
        private ConfigEntry<bool> _lockingEntry;

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public bool IsLocked => _lockingEntry != null && _lockingEntry.Value;

        // A server grants admin rights; with no network the host or a test sets this.
        public bool IsAdmin { get; set; }

        // Local values rule until a server's values have been applied.
        public bool IsSourceOfTruth { get; private set; } = true;

        public ConfigSync(string name)
        {
        }

        public SyncedConfigEntry AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry(configEntry);
            _entries[configEntry.Definition] = synced;
            return synced;
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            _lockingEntry = lockingConfig;
        }

        // Stand-in only: a value as received from a server; entries kept local are left alone.
        public void ApplyServerValue(string section, string key, string value)
        {
            if (_entries.TryGetValue(new ConfigDefinition(section, key), out var entry) && entry.SynchronizedConfig)
            {
                entry.BaseConfig.SetSerializedValue(value);
            }
            IsSourceOfTruth = false;
        }
    }

    public class SyncedConfigEntry
    {
        public ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;

        public SyncedConfigEntry(ConfigEntryBase baseConfig)
        {
            BaseConfig = baseConfig;
        }
    }
}
