/*
 * Loads the add-on's YAML settings file from the BepInEx config folder, parses it and hands the
 * result to the runtime, and publishes the raw text through a ServerSync value so that
 * non-authoritative peers apply the server's copy instead of their own file. A file watcher only
 * raises a flag from its own thread; `Update` drains that flag on the main thread, waits out a
 * short debounce, and then reloads. Only the source of truth ever reads the local file. Three
 * synced toggles are bound alongside it, and one of them also acts as the lock for admin-only
 * editing.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;

namespace UsefulRunestones
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("expand_world_data", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class UsefulRunestonesPlugin : BaseUnityPlugin
    {
        internal const string ModName = "UsefulRunestones";
        internal const string ModVersion = "1.0.4";
        internal const string Author = "zenritor";
        internal const string ModGUID = Author + "." + ModName;
        internal const string YamlFileName = "UsefulRunestones.yml";

        /// <summary>
        /// When several watcher events are drained in a row, the reload deadline is pushed back
        /// each time, so a multi-step save produces one reload.
        /// </summary>
        private const float FileReloadDebounceSeconds = 0.25f;

        /// <summary>
        /// Because the minimum required version equals the current version, peers must report
        /// exactly the same version string to sync.
        /// </summary>
        private static readonly ConfigSync Sync = new(ModGUID)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion
        };

        internal static readonly ManualLogSource UsefulRunestonesLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        private readonly Harmony _harmony = new(ModGUID);

        /// <summary>
        /// Carries the unparsed YAML text rather than a parsed object, so every receiver re-parses
        /// and re-normalizes it through `ApplyYaml`.
        /// </summary>
        private CustomSyncedValue<string> _syncedYaml;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// This is a 0/1 flag. Watcher threads write it and the main thread reads and clears it,
        /// always through `Interlocked.Exchange`, so an event that arrives mid-drain is not lost.
        /// </summary>
        private int _yamlReloadQueued;
        /// <summary>
        /// Holds a realtime deadline in seconds since startup; a negative value means no reload is
        /// pending.
        /// </summary>
        private float _reloadDueAt = -1f;

        private ConfigEntry<Toggle> _lockConfiguration;
        private ConfigEntry<Toggle> _enableRunestoneGlobalPins;

        // Vegvisir global effects are weighted per loaded Vegvisir and can be globally toggled.
        private ConfigEntry<Toggle> _enableVegvisirGlobalEffects;

        internal static UsefulRunestonesPlugin Instance { get; private set; }

        private static string ConfigDirectoryPath => BepInEx.Paths.ConfigPath;
        private static string YamlFilePath => Path.Combine(ConfigDirectoryPath, YamlFileName);
        private static bool IsSourceOfTruth => Sync.IsSourceOfTruth;

        /// <summary>
        /// Returns false while no plugin instance exists, for example before `Awake` sets
        /// `Instance` or after `OnDestroy` clears it.
        /// </summary>
        internal static bool IsRunestoneGlobalPinsEnabled()
        {
            return Instance?._enableRunestoneGlobalPins?.Value == Toggle.On;
        }

        internal static bool IsVegvisirGlobalEffectsEnabled()
        {
            return Instance?._enableVegvisirGlobalEffects?.Value == Toggle.On;
        }

        /// <summary>
        /// The order matters here. The default file must exist before the first read. `Instance` is
        /// set only after the entries are bound, so the toggle getters never see unbound entries.
        /// The synced value must exist before `LoadLocalYamlAndPublish`, which assigns to it.
        /// Patches and the watcher start only after the first configuration is in place.
        /// </summary>
        private void Awake()
        {
            Directory.CreateDirectory(ConfigDirectoryPath);
            EnsureDefaultYamlExists();

            BindConfiguration();
            Instance = this;

            _syncedYaml = new CustomSyncedValue<string>(Sync, "configuration-yaml", "", 50);
            _syncedYaml.ValueChanged += HandleSyncedYamlChanged;
            Sync.SourceOfTruthChanged += HandleSourceOfTruthChanged;

            LoadLocalYamlAndPublish("startup");
            _harmony.PatchAll(typeof(UsefulRunestonesPlugin).Assembly);
            InitializeWatcher();
            Config.Save();
        }

        private void Update()
        {
            UsefulRunestonesRuntime.EnsureRunestoneGlobalPinRpcRegistered();
            ProcessQueuedYamlReload();
        }

        /// <summary>
        /// Clears `Instance` only when it still points at this object, so the static getters fall
        /// back to false.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            if (_syncedYaml != null)
            {
                _syncedYaml.ValueChanged -= HandleSyncedYamlChanged;
            }

            Sync.SourceOfTruthChanged -= HandleSourceOfTruthChanged;
            _watcher?.Dispose();
            _watcher = null;
            _harmony.UnpatchAll(ModGUID);
            Config.Save();
        }

        /// <summary>
        /// Automatic saving is suspended while the three entries are bound, and the previous
        /// setting is restored in `finally` even if binding throws; `Awake` then saves once.
        /// </summary>
        private void BindConfiguration()
        {
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            try
            {
                _lockConfiguration = BindOrderedSyncedConfigEntry(
                    "1 - General", "Lock Configuration", Toggle.On,
                    "If on, synced configuration can be changed by server admins only.", 300);
                _enableRunestoneGlobalPins = BindOrderedSyncedConfigEntry(
                    "1 - General", "Enable Runestone Global Pins", Toggle.On,
                    "If on, pinless RuneStones can reveal one saved map pin from UsefulRunestones.yml runestoneGlobalPins rows. Single-player and host selections belong to each loaded RuneStone. Remote clients use a stable roll per 16m XZ cell and pin configuration while the server plugin stays loaded; matching locations are resolved for each request.", 200);
                _enableVegvisirGlobalEffects = BindOrderedSyncedConfigEntry(
                    "1 - General", "Enable Vegvisir Global Effects", Toggle.On,
                    "If on, Vegvisirs can grant weighted status effects from UsefulRunestones.yml vegvisirGlobalEffects rows when a Vegvisir interaction succeeds. The selected effect, optional shared visual effect, and per-player cooldowns live on the loaded Vegvisir instance and reset when it unloads.", 100);

                // Registers the lock toggle with ServerSync, so its value decides whether the
                // synced entries can be changed locally.
                Sync.AddLockingConfigEntry(_lockConfiguration);
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
        }

        /// <summary>
        /// Appends a "[Synced with Server]" marker to each description and passes the display order
        /// as a tags object. The orders 300, 200 and 100 list the lock first.
        /// </summary>
        private ConfigEntry<T> BindOrderedSyncedConfigEntry<T>(
            string group,
            string name,
            T value,
            string description,
            int configManagerOrder)
        {
            ConfigDescription configDescription = new(
                description + " [Synced with Server]",
                null,
                new ConfigurationManagerAttributes { Order = configManagerOrder });
            ConfigEntry<T> entry = Config.Bind(group, name, value, configDescription);
            // Marking the entry as synchronized lets the server's value override the local one.
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Writes the default text only when no file exists, so existing edits are never
        /// overwritten.
        /// </summary>
        private void EnsureDefaultYamlExists()
        {
            if (File.Exists(YamlFilePath))
            {
                return;
            }

            File.WriteAllText(YamlFilePath, UsefulRunestonesConfiguration.BuildDefaultYaml());
            UsefulRunestonesLogger.LogInfo($"Created {YamlFilePath}.");
        }

        private void InitializeWatcher()
        {
            // Watches only this one file name directly in the config folder; the `Renamed` event
            // also covers save-by-rename edits.
            _watcher = new FileSystemWatcher(ConfigDirectoryPath, YamlFileName)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            _watcher.Changed += QueueYamlReload;
            _watcher.Created += QueueYamlReload;
            _watcher.Renamed += QueueYamlReload;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread, so it only sets the flag and touches no Unity API.
        /// </summary>
        private void QueueYamlReload(object sender, FileSystemEventArgs args)
        {
            Interlocked.Exchange(ref _yamlReloadQueued, 1);
        }

        /// <summary>
        /// Example: an event drained at t=10.00 sets the deadline to 10.25, and another drained at
        /// 10.10 moves it to 10.35; the reload then happens on the first `Update` at or after
        /// 10.35.
        /// </summary>
        private void ProcessQueuedYamlReload()
        {
            if (Interlocked.Exchange(ref _yamlReloadQueued, 0) == 1)
            {
                if (!IsSourceOfTruth)
                {
                    _reloadDueAt = -1f;
                    return;
                }

                _reloadDueAt = UnityEngine.Time.realtimeSinceStartup + FileReloadDebounceSeconds;
            }

            if (_reloadDueAt < 0f)
            {
                return;
            }

            // Authority is checked again because it can change while a reload is waiting; a peer
            // that lost it drops the pending reload.
            if (!IsSourceOfTruth)
            {
                _reloadDueAt = -1f;
                return;
            }

            if (UnityEngine.Time.realtimeSinceStartup < _reloadDueAt)
            {
                return;
            }

            _reloadDueAt = -1f;
            LoadLocalYamlAndPublish("file change");
        }

        /// <summary>
        /// On gaining authority, the local file is reloaded and republished. On losing it, the
        /// server's last synced text is applied, with null treated as empty.
        /// </summary>
        private void HandleSourceOfTruthChanged(bool sourceOfTruth)
        {
            if (sourceOfTruth)
            {
                LoadLocalYamlAndPublish("authority change");
            }
            else
            {
                ApplyYaml(_syncedYaml.Value ?? "", "server sync");
            }
        }

        /// <summary>
        /// The source of truth ignores changes to the synced value, because it already applied that
        /// text when it published it.
        /// </summary>
        private void HandleSyncedYamlChanged()
        {
            if (IsSourceOfTruth)
            {
                return;
            }

            ApplyYaml(_syncedYaml.Value ?? "", "server sync");
        }

        /// <summary>
        /// Recreates the default file if it was deleted since startup. A read or parse failure
        /// returns before anything is published, so peers keep the last good text.
        /// </summary>
        private void LoadLocalYamlAndPublish(string source)
        {
            EnsureDefaultYamlExists();

            string yaml;
            try
            {
                yaml = File.ReadAllText(YamlFilePath);
            }
            catch (Exception exception)
            {
                UsefulRunestonesLogger.LogError($"Failed to read {YamlFilePath}. {exception.GetType().Name}: {exception.Message}");
                return;
            }

            if (!ApplyYaml(yaml, source))
            {
                return;
            }

            // Publishes only when the text differs by ordinal comparison, which avoids resending
            // an unchanged file.
            if (!string.Equals(_syncedYaml.Value ?? "", yaml, StringComparison.Ordinal))
            {
                _syncedYaml.AssignLocalValue(yaml);
            }
        }

        /// <summary>
        /// The runtime configuration is replaced only after a successful parse. On failure, the
        /// error is logged and false is returned, and the previous configuration stays active.
        /// </summary>
        private static bool ApplyYaml(string yaml, string source)
        {
            UsefulRunestonesConfiguration configuration;
            try
            {
                configuration = UsefulRunestonesConfiguration.Parse(yaml);
            }
            catch (Exception exception)
            {
                UsefulRunestonesLogger.LogError($"Rejected UsefulRunestones YAML from {source}. Keeping the previous configuration. {exception.GetType().Name}: {exception.Message}");
                return false;
            }

            UsefulRunestonesRuntime.SetConfiguration(configuration);
            UsefulRunestonesLogger.LogInfo($"Loaded UsefulRunestones YAML from {source}.");
            return true;
        }

        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// Serves only as the tags object that carries the display order for the configuration
        /// manager.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public int? Order;
        }
    }
}
