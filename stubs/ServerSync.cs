/*
 * Stand-in for the ServerSync library, which is shipped inside game add-ons and served by no
 * registry. A ConfigSync is its own source of truth until a server sends it values: when a client
 * becomes ready, the server sends it every custom synced value and every synchronized config entry;
 * the client takes them (raising ValueChanged), then turns IsSourceOfTruth false (raising
 * SourceOfTruthChanged). A value that the server assigns later goes to every ready client. When the
 * connection closes, the client gets its own config values back and is its own source of truth
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private static readonly List<ConfigSync> Instances = new List<ConfigSync>();

        internal readonly List<CustomSyncedValueBase> CustomValues = new List<CustomSyncedValueBase>();
        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        /// <summary>
        /// Each entry's own value, kept while the server's value stands in for it.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _localValues = new Dictionary<ConfigEntryBase, string>();

        static ConfigSync()
        {
            ZNet.PeerReady += peer =>
            {
                foreach (ConfigSync sync in Instances)
                {
                    sync.OnPeerReady(peer);
                }
            };
            ZNet.PeerClosed += peer =>
            {
                foreach (ConfigSync sync in Instances.Where(sync => peer.m_server && !sync.IsSourceOfTruth))
                {
                    sync.RestoreLocalValues();
                }
            };
        }

        public ConfigSync(string name)
        {
            Name = name;
            Instances.Add(this);
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool IsSourceOfTruth { get; private set; } = true;

        public event Action<bool> SourceOfTruthChanged;

        private string RpcName => "ServerSync " + Name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> synced = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(synced);
            return synced;
        }

        /// <summary>
        /// The lock entry is sent to clients like any synchronized entry.
        /// </summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            synced.SynchronizedConfig = true;
            return synced;
        }

        /// <summary>
        /// A value assigned on the server goes to each ready client.
        /// </summary>
        internal void SendToClients(CustomSyncedValueBase value)
        {
            if (!IsSourceOfTruth || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZPackage package = CreatePackage(new[] { value }, Enumerable.Empty<OwnConfigEntryBase>());
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                peer.m_rpc.Invoke(RpcName, package);
            }
        }

        private void OnPeerReady(ZNetPeer peer)
        {
            if (ZNet.instance.IsServer())
            {
                peer.m_rpc.Invoke(RpcName, CreatePackage(CustomValues.OrderByDescending(value => value.Priority), _entries.Where(entry => entry.SynchronizedConfig)));
            }
            else if (peer.m_server)
            {
                peer.m_rpc.Register(RpcName, (rpc, package) => ApplyServerValues(package));
            }
        }

        /// <summary>
        /// Layout: custom value count, then identifier and text of each; entry count, then
        /// section, key and serialized value of each.
        /// </summary>
        private static ZPackage CreatePackage(IEnumerable<CustomSyncedValueBase> values, IEnumerable<OwnConfigEntryBase> entries)
        {
            ZPackage package = new ZPackage();
            package.Write(values.Count());
            foreach (CustomSyncedValueBase value in values)
            {
                package.Write(value.Identifier);
                package.Write(value.Serialize());
            }

            package.Write(entries.Count());
            foreach (OwnConfigEntryBase entry in entries)
            {
                package.Write(entry.BaseConfig.Section);
                package.Write(entry.BaseConfig.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }

            return package;
        }

        private void ApplyServerValues(ZPackage package)
        {
            for (int count = package.ReadInt(); count > 0; count--)
            {
                string identifier = package.ReadString();
                string text = package.ReadString();
                CustomValues.FirstOrDefault(value => value.Identifier == identifier)?.Deserialize(text);
            }

            for (int count = package.ReadInt(); count > 0; count--)
            {
                string section = package.ReadString();
                string key = package.ReadString();
                string text = package.ReadString();
                ConfigEntryBase entry = _entries.Select(own => own.BaseConfig).FirstOrDefault(config => config.Section == section && config.Key == key);
                if (entry != null)
                {
                    if (!_localValues.ContainsKey(entry))
                    {
                        _localValues[entry] = entry.GetSerializedValue();
                    }

                    entry.SetSerializedValue(text);
                }
            }

            if (IsSourceOfTruth)
            {
                IsSourceOfTruth = false;
                SourceOfTruthChanged?.Invoke(false);
            }
        }

        private void RestoreLocalValues()
        {
            foreach (KeyValuePair<ConfigEntryBase, string> local in _localValues)
            {
                local.Key.SetSerializedValue(local.Value);
            }

            _localValues.Clear();
            IsSourceOfTruth = true;
            SourceOfTruthChanged?.Invoke(true);
        }
    }

    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        private readonly ConfigEntry<T> _sourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            _sourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => _sourceConfig;
    }

    public abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, int priority)
        {
            ConfigSync = configSync;
            Identifier = identifier;
            Priority = priority;
            configSync.CustomValues.Add(this);
        }

        public ConfigSync ConfigSync { get; }
        public string Identifier { get; }
        public int Priority { get; }

        public event Action ValueChanged;

        internal abstract string Serialize();
        internal abstract void Deserialize(string text);

        protected void RaiseValueChanged()
        {
            ValueChanged?.Invoke();
        }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private T _value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
            : base(configSync, identifier, priority)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                RaiseValueChanged();
            }
        }

        /// <summary>
        /// Sets the value here and, on a server, sends it to every ready client.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            Value = value;
            ConfigSync.SendToClients(this);
        }

        internal override string Serialize()
        {
            return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        internal override void Deserialize(string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
