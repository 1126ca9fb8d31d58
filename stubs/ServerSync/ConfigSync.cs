// Stand-in for the ServerSync library: hands out a plug-in's synced entries and keeps its lock switch, without network.
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        private ConfigEntry<bool> _lockingEntry;

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public bool IsLocked => _lockingEntry != null && _lockingEntry.Value;

        // A server grants admin rights; with no network the host or a test sets this.
        public bool IsAdmin { get; set; }

        // Local values rule: with no network, no server's values are ever applied.
        public bool IsSourceOfTruth { get; private set; } = true;

        public ConfigSync(string name)
        {
        }

        public SyncedConfigEntry AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            return new SyncedConfigEntry();
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            _lockingEntry = lockingConfig;
        }
    }

    public class SyncedConfigEntry
    {
        public bool SynchronizedConfig { get; set; } = true;
    }
}
