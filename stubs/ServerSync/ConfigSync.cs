// Stand-in for the ServerSync library: not ServerSync. There is no network here, so a ConfigSync
// only keeps what it is given: its name and versions, the locking entry and the entries to sync.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private readonly List<OwnConfigEntryBase> _entries = new();

        public ConfigSync(string name) => Name = name;

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public OwnConfigEntryBase LockingEntry { get; private set; }
        public IReadOnlyList<OwnConfigEntryBase> Entries => _entries;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> synced = new(configEntry);
            _entries.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            LockingEntry = synced;
            return synced;
        }
    }

    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        internal SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public ConfigEntry<T> SourceConfig { get; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }
}
