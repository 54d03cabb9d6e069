// Stand-in for ConditionalConfigSync, the server-sync mod library, with no network: a server is its own source
// of truth, and a client counts as synced once its initial sync is marked done.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode { ServerToClient }

    public sealed class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;
        public bool InitialSyncDone { get; set; }
        public bool IsSourceOfTruth => !ZNet.instance || ZNet.instance.IsServer();
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public ConfigSync(string name) { Name = name; }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => Entries.Add(lockingConfig);
        public void AddConfigEntry<T>(ConfigEntry<T> configEntry, ConfigSyncMode mode) => Entries.Add(configEntry);
    }
}
