// Small replacement for ServerSync: it registers the plug-in's entries (synchronised or not) and the locking entry,
// and says whether the server counts this client as an admin. With no network here, no values arrive from a server.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> _entries = new();
        private ConfigEntryBase? _lockingConfig;

        public ConfigSync(string name) => Name = name;

        public IReadOnlyList<OwnConfigEntryBase> Entries => _entries;

        // Admins and the host may change a locked configuration.
        public bool IsLocked => _lockingConfig != null && (bool)_lockingConfig.BoxedValue && !IsAdmin;

        public bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => _lockingConfig = lockingConfig;
    }

    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }
}
