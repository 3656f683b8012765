/*
 * Reveals map locations and grants status effects when players touch rune stones. For RuneStones
 * without a location name, it builds candidates from the configured target locations, finds the
 * nearest instance of each in a matching or allowed biome, and picks at most one by cumulative
 * chance. Multiplayer clients send a request RPC instead. The server checks the routed header, the
 * sender's distance and request rate, rolls a result fixed per position cell and configuration,
 * and replies with the pin. For Vegvisirs that open the map, one weighted effect is chosen per
 * stone and applied or used to clear effects, with per-player cooldowns and delayed center
 * messages; SetConfiguration swaps the configuration and resets warnings and location caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UsefulRunestones
{
    /// <summary>
    /// Every member is static, so the caches, random generators and per-object tables below are
    /// shared by all RuneStones, Vegvisirs and peers in the process.
    /// </summary>
    static class UsefulRunestonesRuntime
    {
        /// <summary>
        /// Remembers the pin rolled for one RuneStone and the definition key it was rolled under. A
        /// null Pin is cached as well, so a stone that rolled "no pin" stays empty until the key
        /// changes.
        /// </summary>
        private sealed class RunestoneGlobalPinsRollState
        {
            public ResolvedRunestoneGlobalPin Pin { get; set; }
            /// <summary>
            /// Starts empty, and a real definition key always contains at least one separator when
            /// targets exist, so a fresh state never matches an existing configuration by accident.
            /// </summary>
            public string DefinitionKey { get; set; } = "";
        }

        private sealed class RunestoneGlobalPinRequestState
        {
            /// <summary>
            /// Stopwatch ticks of the last request accepted from one peer; zero means no request
            /// has been accepted yet and disables the interval check.
            /// </summary>
            public long LastAcceptedTimestamp { get; set; }
        }

        private sealed class RunestoneGlobalPinCandidate
        {
            /// <summary>
            /// Raw configured chance, before any normalization in
            /// SelectRunestoneGlobalPinCandidate.
            /// </summary>
            public float Chance { get; set; }
            public ResolvedRunestoneGlobalPin Pin { get; set; }
        }

        /// <summary>
        /// Everything needed to show one pin, used both for Minimap.DiscoverLocation and as the
        /// payload of the response RPC.
        /// </summary>
        private sealed class ResolvedRunestoneGlobalPin
        {
            public Vector3 Position { get; set; }
            public string LocationName { get; set; } = "";
            public string PinName { get; set; } = "";
            public Minimap.PinType PinType { get; set; } = Minimap.PinType.Icon3;
        }

        private sealed class RunestoneGlobalPinLocationIndex
        {
            /// <summary>
            /// Case-insensitive, so a configured name matches a location prefab name regardless of
            /// letter case.
            /// </summary>
            public Dictionary<string, List<ZoneSystem.LocationInstance>> InstancesByName { get; } =
                new Dictionary<string, List<ZoneSystem.LocationInstance>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// ZoneSystemId and LocationInstanceCount describe the snapshot the index was built
            /// from and decide whether it can be reused.
            /// </summary>
            public int ZoneSystemId { get; set; }
            public int LocationInstanceCount { get; set; }
        }

        private sealed class VegvisirGlobalEffectCandidate
        {
            /// <summary>
            /// For clear entries StatusEffect stays null and EffectKey is the clear key; otherwise
            /// EffectKey is the status effect's object name or m_name.
            /// </summary>
            public VegvisirGlobalEffectDefinition Definition { get; set; }
            public StatusEffect StatusEffect { get; set; }
            public string EffectKey { get; set; } = "";
            public float Weight { get; set; }
            public bool ClearsStatusEffects { get; set; }
        }

        private sealed class VegvisirGlobalEffectSelectionState
        {
            /// <summary>
            /// Signature of the candidate list the current selection was rolled from; a different
            /// signature forces a new roll.
            /// </summary>
            public string CandidateSignature { get; set; } = "";
            /// <summary>
            /// Minus one means nothing has been selected yet or the weights summed to zero.
            /// </summary>
            public int SelectedIndex { get; set; } = -1;
            /// <summary>
            /// Keyed by player ID, holding the clock time the selected effect was last granted;
            /// emptied whenever the selection is rolled again.
            /// </summary>
            public Dictionary<long, DateTime> LastGrantedByPlayer { get; } = new Dictionary<long, DateTime>();
        }

        /// <summary>
        /// Written first into both request and response. A request with another version is dropped;
        /// a response with another version is read as "no pin".
        /// </summary>
        private const int RunestoneGlobalPinRpcVersion = 1;
        private const string RunestoneGlobalPinRequestRpc = "UsefulRunestones Runestone GlobalPin Request";
        private const string RunestoneGlobalPinResponseRpc = "UsefulRunestones Runestone GlobalPin Response";
        /// <summary>
        /// Largest allowed 3D distance, in world units, between the requesting peer's reference
        /// position and the RuneStone position it sends.
        /// </summary>
        private const float RunestoneGlobalPinRpcInteractionDistance = 10f;
        /// <summary>
        /// Minimum time between two accepted requests from the same peer.
        /// </summary>
        private const double RunestoneGlobalPinRpcRequestIntervalSeconds = 1.0;
        /// <summary>
        /// The server roll uses XZ cells of this size, so all positions in one cell share a roll.
        /// Example: x = 16.0 and x = 31.9 both floor to cell 1, while x = -0.1 floors to cell -1.
        /// </summary>
        private const float RunestoneGlobalPinServerRollCellSize = 16f;
        /// <summary>
        /// A configured statusEffect equal to this, compared case-insensitively after trimming,
        /// means remove all effects rather than add one.
        /// </summary>
        private const string VegvisirGlobalEffectClearStatusKey = "VRS_ClearStatus";

        private static readonly object RuntimeWarningLock = new object();
        /// <summary>
        /// Keys of warnings already logged; cleared when a configuration is set, so the same
        /// problem is reported once per configuration.
        /// </summary>
        private static readonly HashSet<string> RuntimeWarningLogs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaced as a whole by SetConfiguration; each entry point reads the reference once at
        /// the start of its work.
        /// </summary>
        private static UsefulRunestonesConfiguration _configuration = new UsefulRunestonesConfiguration();

        // Runestone global pins
        private static readonly Func<ZRoutedRpc, long> GetRunestoneServerPeerId =
            AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), "GetServerPeerID", Type.EmptyTypes));
        /// <summary>
        /// Delegate bound through AccessTools to ZRoutedRpc.GetPeer, used to map a routed sender ID
        /// to its ZNetPeer.
        /// </summary>
        private static readonly Func<ZRoutedRpc, long, ZNetPeer> GetRunestonePeer =
            AccessTools.MethodDelegate<Func<ZRoutedRpc, long, ZNetPeer>>(AccessTools.DeclaredMethod(typeof(ZRoutedRpc), "GetPeer", new[] { typeof(long) }));
        /// <summary>
        /// Field accessor for ZRoutedRpc.m_server, which decides whether incoming pin RPCs are
        /// checked by the server or the client rules.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZRoutedRpc, bool> RunestoneRpcIsServer =
            AccessTools.FieldRefAccess<ZRoutedRpc, bool>("m_server");
        /// <summary>
        /// Field accessor for ZRoutedRpc.m_id, compared with the target peer in routed message
        /// headers.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZRoutedRpc, long> RunestoneRpcId =
            AccessTools.FieldRefAccess<ZRoutedRpc, long>("m_id");
        /// <summary>
        /// Compared with the method hash read from routed message headers in
        /// ShouldProcessRunestoneGlobalPinRoutedRpc.
        /// </summary>
        private static readonly int RunestoneGlobalPinRequestRpcHash = RunestoneGlobalPinRequestRpc.GetStableHashCode();
        private static readonly int RunestoneGlobalPinResponseRpcHash = RunestoneGlobalPinResponseRpc.GetStableHashCode();
        /// <summary>
        /// ConditionalWeakTable keys do not keep RuneStones alive, so a roll state disappears with
        /// its stone and needs no explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<RuneStone, RunestoneGlobalPinsRollState> RunestoneGlobalPinsRolls =
            new ConditionalWeakTable<RuneStone, RunestoneGlobalPinsRollState>();
        /// <summary>
        /// Rate-limit state per peer, released together with the peer object.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetPeer, RunestoneGlobalPinRequestState> RunestoneGlobalPinRequestStates =
            new ConditionalWeakTable<ZNetPeer, RunestoneGlobalPinRequestState>();
        /// <summary>
        /// Guards the RuneStone roll table, the request states, both location caches and
        /// RunestoneGlobalPinsRandom.
        /// </summary>
        private static readonly object RunestoneGlobalPinsLock = new object();
        /// <summary>
        /// System.Random is not thread-safe; it is only used from SelectRunestoneGlobalPinCandidate
        /// when called under RunestoneGlobalPinsLock on the local path.
        /// </summary>
        private static readonly System.Random RunestoneGlobalPinsRandom = new System.Random();
        /// <summary>
        /// Random 32-byte HMAC key created once per process, so server rolls stay the same for a
        /// stone while the process runs but change after a restart.
        /// </summary>
        private static readonly byte[] RunestoneGlobalPinServerRollSecret = CreateRunestoneGlobalPinServerRollSecret();
        /// <summary>
        /// Caches the derived default pin name per location name, including an empty result, so
        /// each location prefab is loaded at most once per cache lifetime.
        /// </summary>
        private static readonly Dictionary<string, string> RunestoneGlobalPinDefaultPinNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until first use and after any cache reset; rebuilt lazily by
        /// TryGetRunestoneGlobalPinLocationIndex.
        /// </summary>
        private static RunestoneGlobalPinLocationIndex RunestoneGlobalPinLocationIndexCache;
        /// <summary>
        /// The ZRoutedRpc instance the two handlers are registered on; when ZRoutedRpc.instance
        /// becomes a different object, registration runs again.
        /// </summary>
        private static ZRoutedRpc RunestoneGlobalPinRegisteredRpcInstance;

        // Vegvisir global effects
        private static readonly object VegvisirGlobalEffectsLock = new object();
        /// <summary>
        /// Separate generator for Vegvisir selection, used only inside VegvisirGlobalEffectsLock.
        /// </summary>
        private static readonly System.Random VegvisirGlobalEffectsRandom = new System.Random();
        /// <summary>
        /// One selection state per Vegvisir, held weakly like the RuneStone rolls.
        /// </summary>
        private static readonly ConditionalWeakTable<Vegvisir, VegvisirGlobalEffectSelectionState> VegvisirGlobalEffectSelections =
            new ConditionalWeakTable<Vegvisir, VegvisirGlobalEffectSelectionState>();

        /// <summary>
        /// Per-RuneStone rolls are not cleared here; they reroll by themselves because the
        /// definition key of the new configuration differs.
        /// </summary>
        internal static void SetConfiguration(UsefulRunestonesConfiguration configuration)
        {
            _configuration = configuration;
            // Reset so problems in the new configuration are logged again even if identical text
            // was logged before.
            ClearRuntimeWarnings();
            ClearRunestoneGlobalPinLocationCaches();
        }

        /// <summary>
        /// The message text doubles as its key, so each distinct message is logged once.
        /// </summary>
        private static void WarnInvalidEntry(string message)
        {
            WarnOnce(message, message);
        }

        private static void WarnOnce(string warningKey, string message)
        {
            lock (RuntimeWarningLock)
            {
                // HashSet.Add returns false for a key already present; keys compare
                // case-insensitively, so messages differing only in case count as one.
                if (!RuntimeWarningLogs.Add(warningKey))
                {
                    return;
                }
            }

            // Logging happens outside the lock, so the lock only covers the set.
            UsefulRunestonesPlugin.UsefulRunestonesLogger.LogWarning(message);
        }

        private static void ClearRuntimeWarnings()
        {
            lock (RuntimeWarningLock)
            {
                RuntimeWarningLogs.Clear();
            }
        }

        /// <summary>
        /// Applies global pins for normal non-hold interactions with RuneStones that have no location name.
        /// Clients ask the server to resolve the pin; the server and single-player games roll it locally.
        /// </summary>
        internal static void TryApplyRunestoneGlobalPins(RuneStone runestone, bool hold, string originalLocationName)
        {
            // Only plain, non-hold touches reveal pins.
            if (hold || runestone == null) return;
            // Stones carrying a BossStone component are excluded.
            if (runestone.TryGetComponent<BossStone>(out _))
                return;

            if (!UsefulRunestonesPlugin.IsRunestoneGlobalPinsEnabled()) return;
            // A non-null originalLocationName wins over m_locationName, even when empty. Example:
            // originalLocationName "" with m_locationName "X" still counts as nameless, because
            // the ?? never reaches m_locationName.
            if (!string.IsNullOrWhiteSpace(originalLocationName ?? runestone.m_locationName)) return;
            // On a multiplayer client the request is sent and the local roll is skipped; the pin
            // arrives later through OnRunestoneGlobalPinResponseRpc.
            if (TryRequestServerResolvedRunestoneGlobalPin(runestone, originalLocationName)) return;

            RunestoneGlobalPinsDefinition definition = _configuration.RunestoneGlobalPins;
            if (definition?.TargetLocations == null || definition.TargetLocations.Count == 0) return;

            // Null when biome resolution is pending, when no target has a reachable instance, or
            // when the cumulative roll landed past every chance.
            ResolvedRunestoneGlobalPin pin = GetOrRollRunestoneGlobalPin(runestone, definition);
            if (pin != null)
            {
                AddOrShowRunestoneGlobalPin(pin);
            }
        }

        /// <summary>
        /// Called before each client request, so registration follows whichever ZRoutedRpc instance
        /// is current.
        /// </summary>
        internal static void EnsureRunestoneGlobalPinRpcRegistered()
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            if (routedRpc == null || ReferenceEquals(routedRpc, RunestoneGlobalPinRegisteredRpcInstance)) return;

            // Caches built while the previous instance was active are discarded before switching
            // to the new one.
            if (RunestoneGlobalPinRegisteredRpcInstance != null)
            {
                ClearRunestoneGlobalPinLocationCaches();
            }

            routedRpc.Register<ZPackage>(RunestoneGlobalPinRequestRpc, OnRunestoneGlobalPinRequestRpc);
            routedRpc.Register<ZPackage>(RunestoneGlobalPinResponseRpc, OnRunestoneGlobalPinResponseRpc);
            RunestoneGlobalPinRegisteredRpcInstance = routedRpc;
        }

        /// <summary>
        /// Only the default-name cache and the location index are reset; per-RuneStone rolls and
        /// per-peer rate states remain.
        /// </summary>
        private static void ClearRunestoneGlobalPinLocationCaches()
        {
            lock (RunestoneGlobalPinsLock)
            {
                RunestoneGlobalPinDefaultPinNames.Clear();
                RunestoneGlobalPinLocationIndexCache = null;
            }
        }

        private static ResolvedRunestoneGlobalPin GetOrRollRunestoneGlobalPin(RuneStone runestone, RunestoneGlobalPinsDefinition definition)
        {
            // Returns null without touching the cache, so a later touch rolls properly once
            // sourceBiomes can be resolved.
            if (ShouldWaitForRunestoneGlobalPinSourceBiomeResolution(definition)) return null;

            string definitionKey = CreateRunestoneGlobalPinsDefinitionKey(definition);
            lock (RunestoneGlobalPinsLock)
            {
                // The first touch of a stone creates its state with an empty key, which never
                // equals a real key, so the roll below runs.
                if (!RunestoneGlobalPinsRolls.TryGetValue(runestone, out RunestoneGlobalPinsRollState state))
                {
                    state = new RunestoneGlobalPinsRollState();
                    RunestoneGlobalPinsRolls.Add(runestone, state);
                }

                // Same configuration as last time: the stored result, pin or null, is reused, so
                // repeated touches show the same pin.
                if (state.DefinitionKey == definitionKey) return state.Pin;
                state.DefinitionKey = definitionKey;
                // Rolled with RunestoneGlobalPinsRandom while the lock is held, which also
                // serializes use of the location caches.
                state.Pin = RollRunestoneGlobalPin(runestone.transform.position, definition);
                return state.Pin;
            }
        }

        private static ResolvedRunestoneGlobalPin RollServerRunestoneGlobalPin(Vector3 runestonePosition, RunestoneGlobalPinsDefinition definition)
        {
            // Returns null without any cache, so a later request simply rolls again.
            if (ShouldWaitForRunestoneGlobalPinSourceBiomeResolution(definition)) return null;

            // Several players may touch the same RuneStone. Derive the roll from the RuneStone's position cell and
            // the target configuration, so every request for it on this server chooses the same result.
            // Keep this roll separate from RunestoneGlobalPinsRandom.
            double selectionRoll = CreateRunestoneGlobalPinServerSelectionRoll(runestonePosition, definition);
            // The lock covers the location index and default-name cache used during the roll; the
            // random value itself is already fixed, so RunestoneGlobalPinsRandom is not touched.
            lock (RunestoneGlobalPinsLock)
            {
                return RollRunestoneGlobalPin(runestonePosition, definition, selectionRoll);
            }
        }

        private static ResolvedRunestoneGlobalPin RollRunestoneGlobalPin(
            Vector3 runestonePosition,
            RunestoneGlobalPinsDefinition definition,
            double? selectionRoll = null)
        {
            // Without ZoneSystem there are no location instances to search.
            if (definition.TargetLocations == null || ZoneSystem.instance == null)
            {
                return null;
            }

            List<RunestoneGlobalPinCandidate> candidates = new List<RunestoneGlobalPinCandidate>();
            Heightmap.Biome runestoneBiome = GetRunestoneGlobalPinBiome(runestonePosition);
            foreach (RunestoneGlobalPinTargetDefinition target in definition.TargetLocations)
            {
                // A missing chance counts as zero, so the target is skipped together with
                // non-positive chances and empty names.
                float chance = target.Chance ?? 0f;
                if (target.LocationName.Length == 0 || chance <= 0f) continue;

                // None means only targets sharing the RuneStone's biome qualify.
                Heightmap.Biome allowedSourceBiomeMask = ResolveRunestoneGlobalPinSourceBiomeMask(target);
                // Targets with no qualifying instance drop out entirely, so their chance goes to
                // "no pin" rather than to other targets.
                if (!TryFindClosestRunestoneGlobalPinLocation(
                    target.LocationName,
                    runestonePosition,
                    runestoneBiome,
                    allowedSourceBiomeMask,
                    out ZoneSystem.LocationInstance locationInstance))
                {
                    continue;
                }

                // The pin is built from the nearest qualifying instance of this target.
                ResolvedRunestoneGlobalPin pin = CreateResolvedRunestoneGlobalPin(target, locationInstance);
                candidates.Add(new RunestoneGlobalPinCandidate
                {
                    Chance = chance,
                    Pin = pin
                });
            }

            // Create one roll per runestone and walk the cumulative list. When chances sum to 100%, this always
            // selects exactly one pin; lower sums allow "no pin from this RuneStone".
            return SelectRunestoneGlobalPinCandidate(candidates, selectionRoll);
        }

        /// <summary>
        /// Walks candidates in configuration order, returning the first whose running chance total
        /// exceeds the scaled roll.
        /// </summary>
        private static ResolvedRunestoneGlobalPin SelectRunestoneGlobalPinCandidate(
            List<RunestoneGlobalPinCandidate> candidates,
            double? selectionRoll)
        {
            float totalChance = 0f;
            foreach (RunestoneGlobalPinCandidate candidate in candidates)
            {
                totalChance += candidate.Chance;
            }

            // All remaining chances were zero or none survived filtering.
            if (totalChance <= 0f) return null;
            // The warning key includes the exact total, so each distinct over-limit sum is logged
            // once.
            if (totalChance > 1f)
            {
                WarnOnce(
                    "globalpin|chance-total-over-1|" + totalChance.ToString("R", CultureInfo.InvariantCulture),
                    "Runestone global pin chance values add up to " + totalChance.ToString("0.###", CultureInfo.InvariantCulture) +
                    " after filtering. Normalizing them, so exactly one candidate can be selected.");
            }

            // Totals up to 1 keep the raw roll, leaving 1 minus total as the chance of no pin.
            // Example: chances 0.3 and 0.2 with roll 0.6 pass both cumulative values 0.3 and 0.5
            // and return null. Totals over 1 scale the roll instead: with 0.8 and 0.6, roll 0.5
            // becomes 0.7 and selects the first, roll 0.9 becomes 1.26 and selects the second.
            float chanceDenominator = Math.Max(1f, totalChance);
            double roll = (selectionRoll ?? RunestoneGlobalPinsRandom.NextDouble()) * chanceDenominator;
            float cumulativeChance = 0f;
            foreach (RunestoneGlobalPinCandidate candidate in candidates)
            {
                cumulativeChance += candidate.Chance;
                if (roll < cumulativeChance) return candidate.Pin;
            }

            // Reached on the "no pin" share when chances sum below 1, or through float rounding at
            // the top end.
            return null;
        }

        private static ResolvedRunestoneGlobalPin CreateResolvedRunestoneGlobalPin(
            RunestoneGlobalPinTargetDefinition target,
            ZoneSystem.LocationInstance locationInstance)
        {
            // Name precedence: trimmed configured PinName, then a name taken from the location
            // prefab, then the configured location name as written.
            string pinName;
            if (!string.IsNullOrWhiteSpace(target.PinName))
            {
                pinName = target.PinName.Trim();
            }
            else
            {
                string defaultPinName = GetRunestoneGlobalPinConfiguredDefaultName(target.LocationName);
                pinName = defaultPinName.Length > 0 ? defaultPinName : target.LocationName;
            }

            return new ResolvedRunestoneGlobalPin
            {
                LocationName = target.LocationName,
                PinName = pinName,
                PinType = ParseRunestoneGlobalPinType(target.PinType, target.LocationName),
                Position = locationInstance.m_position
            };
        }

        private static void AddOrShowRunestoneGlobalPin(ResolvedRunestoneGlobalPin pin)
        {
            // Does nothing when Minimap.instance is null; otherwise the pin is handed to
            // DiscoverLocation with showMap set.
            Minimap.instance?.DiscoverLocation(pin.Position, pin.PinType, pin.PinName, showMap: true);
        }

        private static bool TryFindClosestRunestoneGlobalPinLocation(
            string locationName,
            Vector3 runestonePosition,
            Heightmap.Biome runestoneBiome,
            Heightmap.Biome allowedSourceBiomeMask,
            out ZoneSystem.LocationInstance closest)
        {
            // closest stays default whenever false is returned.
            closest = default;
            if (!TryGetRunestoneGlobalPinLocationInstances(locationName, out List<ZoneSystem.LocationInstance> locationInstances))
            {
                return false;
            }

            float closestDistance = float.MaxValue;
            bool foundLocation = false;
            foreach (ZoneSystem.LocationInstance candidate in locationInstances)
            {
                Heightmap.Biome candidateBiome = GetRunestoneGlobalPinBiome(candidate.m_position);
                // An instance qualifies when its biome overlaps the RuneStone's, or when the
                // RuneStone's biome is in the target's sourceBiomes mask. Example: RuneStone in
                // Meadows, instance in Swamp, mask None: skipped; same case with a mask containing
                // Meadows: kept.
                if (!RunestoneGlobalPinBiomesMatch(candidateBiome, runestoneBiome)
                    && !RunestoneGlobalPinAllowsSourceBiome(runestoneBiome, allowedSourceBiomeMask))
                {
                    continue;
                }

                // Distance ignores height, so only horizontal position decides the nearest
                // instance.
                float distance = Utils.DistanceXZ(runestonePosition, candidate.m_position);
                // A tie keeps the instance found first.
                if (foundLocation && distance >= closestDistance) continue;

                closestDistance = distance;
                closest = candidate;
                foundLocation = true;
            }

            return foundLocation;
        }

        private static bool TryGetRunestoneGlobalPinLocationInstances(
            string locationName,
            out List<ZoneSystem.LocationInstance> instances)
        {
            instances = null;
            // Names are trimmed here and looked up case-insensitively, so " Crypt " and "crypt"
            // find the same instances.
            string trimmedName = (locationName ?? "").Trim();
            if (trimmedName.Length == 0 || !TryGetRunestoneGlobalPinLocationIndex(out RunestoneGlobalPinLocationIndex index))
            {
                return false;
            }

            // An empty list counts as not found.
            return index.InstancesByName.TryGetValue(trimmedName, out instances) && instances.Count > 0;
        }

        private static bool TryGetRunestoneGlobalPinLocationIndex(out RunestoneGlobalPinLocationIndex index)
        {
            index = null;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                // The cache belongs to a ZoneSystem that is gone, so it is dropped.
                RunestoneGlobalPinLocationIndexCache = null;
                return false;
            }

            // Reuse requires the same ZoneSystem object and the same instance count; otherwise the
            // whole index is rebuilt.
            int zoneSystemId = zoneSystem.GetInstanceID();
            int locationInstanceCount = zoneSystem.m_locationInstances.Count;
            if (RunestoneGlobalPinLocationIndexCache != null &&
                RunestoneGlobalPinLocationIndexCache.ZoneSystemId == zoneSystemId &&
                RunestoneGlobalPinLocationIndexCache.LocationInstanceCount == locationInstanceCount)
            {
                index = RunestoneGlobalPinLocationIndexCache;
                return true;
            }

            RunestoneGlobalPinLocationIndex newIndex = new RunestoneGlobalPinLocationIndex
            {
                ZoneSystemId = zoneSystemId,
                LocationInstanceCount = locationInstanceCount
            };

            // Index zone instances by their location prefab name, so a configured locationName finds all of them.
            foreach (ZoneSystem.LocationInstance locationInstance in zoneSystem.m_locationInstances.Values)
            {
                // Instances whose location has no usable prefab name cannot be targeted and are
                // left out.
                string zoneLocationName = GetZoneLocationPrefabName(locationInstance.m_location);
                if (zoneLocationName.Length == 0) continue;
                if (!newIndex.InstancesByName.TryGetValue(zoneLocationName, out List<ZoneSystem.LocationInstance> instances))
                {
                    instances = new List<ZoneSystem.LocationInstance>();
                    newIndex.InstancesByName[zoneLocationName] = instances;
                }

                instances.Add(locationInstance);
            }

            RunestoneGlobalPinLocationIndexCache = newIndex;
            index = newIndex;
            return true;
        }

        private static Heightmap.Biome ResolveRunestoneGlobalPinSourceBiomeMask(RunestoneGlobalPinTargetDefinition target)
        {
            // No sourceBiomes configured means None, so only same-biome instances are allowed.
            if (target.SourceBiomes == null || target.SourceBiomes.Count == 0) return Heightmap.Biome.None;
            if (BiomeResolutionSupport.TryResolveBiomeMask(target.SourceBiomes, out Heightmap.Biome sourceBiomeMask))
            {
                return sourceBiomeMask;
            }

            // The warning key contains the joined biome list, so each distinct invalid list is
            // reported once.
            WarnOnce(
                "globalpin|invalid-source-biome|" + target.LocationName + "|" + string.Join(",", target.SourceBiomes),
                "Runestone global pin target '" + target.LocationName + "' has invalid sourceBiomes value. Matching-biome RuneStones can still target it.");
            // An invalid list behaves like an empty one rather than blocking the target.
            return Heightmap.Biome.None;
        }

        private static bool ShouldWaitForRunestoneGlobalPinSourceBiomeResolution(RunestoneGlobalPinsDefinition definition)
        {
            // A single target whose sourceBiomes still need resolution postpones the roll for
            // every target.
            if (definition.TargetLocations == null) return false;
            foreach (RunestoneGlobalPinTargetDefinition target in definition.TargetLocations)
            {
                if (BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(target.SourceBiomes))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool RunestoneGlobalPinBiomesMatch(Heightmap.Biome targetBiome, Heightmap.Biome runestoneBiome)
        {
            // Equal biomes always match, including both None; otherwise both must be non-None and
            // share a bit. Example: None with Meadows is false, a combined mask containing Meadows
            // with Meadows is true.
            return targetBiome == runestoneBiome
                || (targetBiome != Heightmap.Biome.None
                    && runestoneBiome != Heightmap.Biome.None
                    && (targetBiome & runestoneBiome) != 0);
        }

        private static bool RunestoneGlobalPinAllowsSourceBiome(Heightmap.Biome runestoneBiome, Heightmap.Biome allowedSourceBiomeMask)
        {
            // All admits any RuneStone biome, even None; any other mask needs a non-None RuneStone
            // biome sharing a bit with it.
            return allowedSourceBiomeMask == Heightmap.Biome.All
                || (allowedSourceBiomeMask != Heightmap.Biome.None
                    && runestoneBiome != Heightmap.Biome.None
                    && (allowedSourceBiomeMask & runestoneBiome) != 0);
        }

        private static Heightmap.Biome GetRunestoneGlobalPinBiome(Vector3 position)
        {
            // Uses WorldGenerator when it exists and falls back to Heightmap.FindBiome otherwise.
            return WorldGenerator.instance == null
                ? Heightmap.FindBiome(position)
                : WorldGenerator.instance.GetBiome(position);
        }

        private static string GetRunestoneGlobalPinConfiguredDefaultName(string locationName)
        {
            // Lookups are case-insensitive because the dictionary uses OrdinalIgnoreCase.
            if (RunestoneGlobalPinDefaultPinNames.TryGetValue(locationName, out string cachedName))
            {
                return cachedName;
            }

            string configuredName = "";
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneLocation zoneLocation in ZoneSystem.instance.m_locations)
                {
                    if (!string.Equals(GetZoneLocationPrefabName(zoneLocation), locationName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Locations whose prefab reference is not valid are skipped and the search
                    // goes on.
                    if (!zoneLocation.m_prefab.IsValid) continue;

                    // The asset is loaded only to read its components and is released in finally,
                    // even when reading throws.
                    zoneLocation.m_prefab.Load();
                    try
                    {
                        configuredName = GetRunestoneGlobalPinConfiguredDefaultName(zoneLocation.m_prefab.Asset);
                        // The first valid match ends the search, even when it yields an empty
                        // name.
                        break;
                    }
                    finally
                    {
                        zoneLocation.m_prefab.Release();
                    }
                }
            }

            // An empty result is cached too, so the caller falls back to the location name without
            // reloading.
            RunestoneGlobalPinDefaultPinNames[locationName] = configuredName;
            return configuredName;
        }

        private static string GetZoneLocationPrefabName(ZoneSystem.ZoneLocation location)
        {
            // m_prefabName is preferred; the prefab reference's name is used only when it is null.
            // The result is trimmed and never null.
            return (location?.m_prefabName ?? location?.m_prefab.name ?? "").Trim();
        }

        private static string GetRunestoneGlobalPinConfiguredDefaultName(GameObject locationPrefab)
        {
            if (locationPrefab == null) return "";

            // The Location component's discover label wins; otherwise the first Teleport with
            // non-empty enter text, inactive children included.
            string locationLabel = (locationPrefab.GetComponent<Location>()?.m_discoverLabel ?? "").Trim();
            if (locationLabel.Length > 0) return locationLabel;

            Teleport[] teleports = locationPrefab.GetComponentsInChildren<Teleport>(true);
            foreach (Teleport teleport in teleports)
            {
                string enterText = (teleport?.m_enterText ?? "").Trim();
                if (enterText.Length > 0) return enterText;
            }

            return "";
        }

        private static Minimap.PinType ParseRunestoneGlobalPinType(string rawPinType, string locationName)
        {
            // Empty input means Icon3.
            string pinTypeName = string.IsNullOrWhiteSpace(rawPinType) ? Minimap.PinType.Icon3.ToString() : rawPinType.Trim();
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside the
            // enum's values; parsing ignores case, so "icon3" yields Icon3.
            if (Enum.TryParse(pinTypeName, true, out Minimap.PinType parsedPinType)
                && Enum.IsDefined(typeof(Minimap.PinType), parsedPinType))
            {
                return parsedPinType;
            }

            WarnOnce(
                "globalpin|invalid-pintype|" + locationName + "|" + pinTypeName,
                "Runestone global pin target '" + locationName + "' has invalid pinType '" + pinTypeName + "'. Using Icon3.");
            return Minimap.PinType.Icon3;
        }

        private static bool TryRequestServerResolvedRunestoneGlobalPin(RuneStone runestone, string runestoneLocationName)
        {
            EnsureRunestoneGlobalPinRpcRegistered();
            // Returns false on a server or without networking, so the caller rolls locally; every
            // other path returns true and suppresses the local roll.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return false;

            // Layout: version int, position Vector3, location name string, the same order
            // TryReadRunestoneGlobalPinRequest reads.
            ZPackage package = new ZPackage();
            package.Write(RunestoneGlobalPinRpcVersion);
            package.Write(runestone.transform.position);
            package.Write(runestoneLocationName ?? runestone.m_locationName ?? "");
            long serverPeerId = GetRunestoneServerPeerId(ZRoutedRpc.instance);
            // With no known server peer nothing is sent, yet true is still returned, so this touch
            // shows no pin.
            if (serverPeerId != 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, RunestoneGlobalPinRequestRpc, package);
            }

            return true;
        }

        /// <summary>
        /// Inspects a raw routed message header without consuming it; returns true for every
        /// message that is not a pin RPC, and for pin RPCs only when sender, connection, direction
        /// and target all match.
        /// </summary>
        internal static bool ShouldProcessRunestoneGlobalPinRoutedRpc(ZRoutedRpc routedRpc, ZRpc connection, ZPackage package)
        {
            int position = package.GetPos();
            // The header read below is four longs, a uint and an int, 40 bytes; shorter packages
            // are passed through untouched.
            if (package.Size() - position < 40) return true;

            try
            {
                package.ReadLong();
                long sender = package.ReadLong();
                long targetPeer = package.ReadLong();
                long targetZdoUserId = package.ReadLong();
                uint targetZdoObjectId = package.ReadUInt();
                int method = package.ReadInt();
                // Other RPC methods are not judged here.
                if (method != RunestoneGlobalPinRequestRpcHash && method != RunestoneGlobalPinResponseRpcHash) return true;
                // Messages aimed at a specific object are left alone; pin RPCs are always sent to
                // a peer without a ZDO target.
                if (!new ZDOID(targetZdoUserId, targetZdoObjectId).IsNone()) return true;

                ZNetPeer peer = GetRunestonePeer(routedRpc, sender);
                // The claimed sender must be a ready peer whose connection is the one the message
                // came in on.
                if (peer == null || !peer.IsReady() || peer.m_rpc != connection) return false;

                // On the server only requests addressed to the server itself are accepted.
                if (RunestoneRpcIsServer(routedRpc))
                {
                    return method == RunestoneGlobalPinRequestRpcHash && targetPeer == RunestoneRpcId(routedRpc);
                }

                // On a client only responses addressed to this client from the server peer are
                // accepted.
                return method == RunestoneGlobalPinResponseRpcHash
                    && targetPeer == RunestoneRpcId(routedRpc)
                    && peer.m_server
                    && sender == GetRunestoneServerPeerId(routedRpc);
            }
            finally
            {
                package.SetPos(position);
            }
        }

        /// <summary>
        /// Replies whenever resolution succeeds, even with a null pin, so the client receives an
        /// explicit "no pin" answer.
        /// </summary>
        private static void OnRunestoneGlobalPinRequestRpc(long sender, ZPackage package)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!TryReadRunestoneGlobalPinRequest(package, out Vector3 runestonePosition, out string runestoneLocationName)) return;
            if (!TryResolveServerRunestoneGlobalPin(
                sender,
                runestonePosition,
                runestoneLocationName,
                out ResolvedRunestoneGlobalPin pin)) return;

            ZPackage responsePackage = new ZPackage();
            WriteRunestoneGlobalPinResponse(responsePackage, pin);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RunestoneGlobalPinResponseRpc, responsePackage);
        }

        private static bool TryResolveServerRunestoneGlobalPin(
            long sender,
            Vector3 runestonePosition,
            string runestoneLocationName,
            out ResolvedRunestoneGlobalPin pin)
        {
            pin = null;
            // Feature and request checks come first, so rejected requests never reach the roll.
            if (!UsefulRunestonesPlugin.IsRunestoneGlobalPinsEnabled()
                || !IsValidServerRunestoneGlobalPinRequest(sender, runestonePosition, runestoneLocationName))
            {
                return false;
            }

            RunestoneGlobalPinsDefinition definition = _configuration.RunestoneGlobalPins;
            if (definition?.TargetLocations == null || definition.TargetLocations.Count == 0) return false;

            // The result may be null, which still counts as resolved and is sent back.
            pin = RollServerRunestoneGlobalPin(runestonePosition, definition);
            return true;
        }

        private static bool IsValidServerRunestoneGlobalPinRequest(long sender, Vector3 runestonePosition, string runestoneLocationName)
        {
            ZRoutedRpc routedRpc = ZRoutedRpc.instance;
            ZNetPeer peer = routedRpc == null ? null : GetRunestonePeer(routedRpc, sender);
            // The peer must be ready and report a finite reference position.
            if (peer == null || !peer.IsReady() || !IsFiniteRunestoneGlobalPinVector3(peer.GetRefPos())) return false;
            // The RuneStone position comes from the client, so it must lie near where the server
            // places that peer.
            if (Vector3.Distance(peer.GetRefPos(), runestonePosition) > RunestoneGlobalPinRpcInteractionDistance) return false;

            // Requests naming a location are rejected before the rate limiter, so they do not use up the
            // sender's limiter slot.
            if (!string.IsNullOrWhiteSpace(runestoneLocationName)) return false;

            // Taken before the lock so the whole decision uses one timestamp.
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            lock (RunestoneGlobalPinsLock)
            {
                RunestoneGlobalPinRequestState state = RunestoneGlobalPinRequestStates.GetOrCreateValue(peer);
                // Ticks are converted to seconds with Stopwatch.Frequency. Example: a request 0.4
                // s after the last accepted one is refused, and refused requests leave the
                // timestamp unchanged, so they do not extend the wait.
                if (state.LastAcceptedTimestamp != 0
                    && (now - state.LastAcceptedTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency < RunestoneGlobalPinRpcRequestIntervalSeconds)
                {
                    return false;
                }

                // Only accepted requests move the window forward.
                state.LastAcceptedTimestamp = now;
                return true;
            }
        }

        private static bool TryReadRunestoneGlobalPinRequest(ZPackage package, out Vector3 runestonePosition, out string runestoneLocationName)
        {
            runestonePosition = default;
            runestoneLocationName = "";
            try
            {
                // Version first, so a package from another layout is dropped before further reads.
                if (package.ReadInt() != RunestoneGlobalPinRpcVersion) return false;
                runestonePosition = package.ReadVector3();
                runestoneLocationName = package.ReadString();
                // NaN or infinite coordinates reject the request even when reading succeeded.
                return IsFiniteRunestoneGlobalPinVector3(runestonePosition);
            }
            catch (Exception error)
            {
                // A fixed warning key means only the first malformed request is logged.
                WarnOnce("globalpin|rpc-request-invalid", "Received invalid runestone global pin request RPC. Ignoring it. " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        private static void WriteRunestoneGlobalPinResponse(ZPackage package, ResolvedRunestoneGlobalPin pin)
        {
            package.Write(RunestoneGlobalPinRpcVersion);
            package.Write(pin != null);
            if (pin == null) return;

            package.Write(pin.LocationName ?? "");
            package.Write(pin.PinName ?? "");
            package.Write((int)pin.PinType);
            package.Write(pin.Position);
        }

        private static void OnRunestoneGlobalPinResponseRpc(long sender, ZPackage package)
        {
            // Handled only on clients with a map, a local player and the feature enabled.
            if (ZNet.instance == null || ZNet.instance.IsServer()
                || Minimap.instance == null || Player.m_localPlayer == null
                || !UsefulRunestonesPlugin.IsRunestoneGlobalPinsEnabled())
            {
                return;
            }

            RunestoneGlobalPinsDefinition definition = _configuration.RunestoneGlobalPins;
            // A client without configured targets ignores server pins as well.
            if (definition?.TargetLocations == null || definition.TargetLocations.Count == 0) return;
            // Checks the sender again against the current server peer ID.
            if (!IsRunestoneGlobalPinServerRoutedSender(sender)) return;
            if (!TryReadRunestoneGlobalPinResponse(package, out ResolvedRunestoneGlobalPin pin)) return;
            if (pin == null) return;

            AddOrShowRunestoneGlobalPin(pin);
        }

        private static bool IsRunestoneGlobalPinServerRoutedSender(long sender)
        {
            return ZRoutedRpc.instance != null && sender == GetRunestoneServerPeerId(ZRoutedRpc.instance);
        }

        private static bool TryReadRunestoneGlobalPinResponse(ZPackage package, out ResolvedRunestoneGlobalPin pin)
        {
            pin = null;
            try
            {
                // Another version or a false presence flag returns true with a null pin, which the
                // caller treats as nothing to show.
                if (package.ReadInt() != RunestoneGlobalPinRpcVersion || !package.ReadBool()) return true;
                string locationName = package.ReadString();
                string pinName = package.ReadString();
                // The raw int is cast first and checked with IsDefined below, together with the
                // position.
                Minimap.PinType pinType = (Minimap.PinType)package.ReadInt();
                Vector3 position = package.ReadVector3();
                if (!Enum.IsDefined(typeof(Minimap.PinType), pinType) || !IsFiniteRunestoneGlobalPinVector3(position)) return false;

                pin = new ResolvedRunestoneGlobalPin
                {
                    LocationName = locationName,
                    PinName = pinName,
                    PinType = pinType,
                    Position = position
                };
                return true;
            }
            catch (Exception error)
            {
                WarnOnce("globalpin|rpc-response-invalid", "Received invalid runestone global pin response RPC. Ignoring it. " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }

        private static bool IsFiniteRunestoneGlobalPinVector3(Vector3 value)
        {
            // Each component must be neither NaN nor infinity.
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Lists every target's fields in configuration order, so any change, including reordering,
        /// yields a new key; it invalidates per-stone rolls and feeds the server roll.
        /// </summary>
        private static string CreateRunestoneGlobalPinsDefinitionKey(RunestoneGlobalPinsDefinition definition)
        {
            StringBuilder builder = new StringBuilder();
            if (definition.TargetLocations != null)
            {
                foreach (RunestoneGlobalPinTargetDefinition target in definition.TargetLocations)
                {
                    builder.Append(target.LocationName).Append('|');
                    // Round-trip formatting keeps chances that differ in any bit distinct; a null
                    // chance appends nothing.
                    builder.Append(target.Chance?.ToString("R", CultureInfo.InvariantCulture)).Append('|');
                    builder.Append(target.SourceBiomes == null ? "" : string.Join(",", target.SourceBiomes)).Append('|');
                    builder.Append(target.PinName ?? "").Append('|');
                    builder.Append(target.PinType ?? "").Append('\n');
                }
            }

            return builder.ToString();
        }

        private static double CreateRunestoneGlobalPinServerSelectionRoll(
            Vector3 runestonePosition,
            RunestoneGlobalPinsDefinition definition)
        {
            // Height is ignored. Example: position (40, y, -5) gives cells 2 and -1, so rawKey is
            // "2|-1", a newline, then the definition key.
            string rawKey =
                Mathf.FloorToInt(runestonePosition.x / RunestoneGlobalPinServerRollCellSize).ToString(CultureInfo.InvariantCulture)
                + "|"
                + Mathf.FloorToInt(runestonePosition.z / RunestoneGlobalPinServerRollCellSize).ToString(CultureInfo.InvariantCulture)
                + "\n"
                + CreateRunestoneGlobalPinsDefinitionKey(definition);
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(rawKey);
            byte[] hash;
            // A new HMAC object is made per call and disposed, so no hashing state is shared
            // between threads.
            using (System.Security.Cryptography.HMACSHA256 hmac =
                new System.Security.Cryptography.HMACSHA256(RunestoneGlobalPinServerRollSecret))
            {
                hash = hmac.ComputeHash(keyBytes);
            }

            // Keep only the leading mantissa-sized bits before a double division. Dividing the full
            // UInt64 range by 2^64 can yield 1.0, since the nearest double rounds up.
            return (BitConverter.ToUInt64(hash, 0) >> 11) / 9007199254740992.0;
        }

        private static byte[] CreateRunestoneGlobalPinServerRollSecret()
        {
            // Filled from the platform's cryptographic generator.
            byte[] secret = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator rng =
                System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(secret);
            }

            return secret;
        }

        internal static void TryApplyVegvisirGlobalEffects(Vegvisir vegvisir, Humanoid character, bool hold, bool interactionSucceeded)
        {
            // The definition is read once, so every later step works on one configuration.
            VegvisirGlobalEffectsDefinition definition = _configuration.VegvisirGlobalEffects;
            // Effects follow only interactions that already succeeded.
            if (!interactionSucceeded) return;
            if (hold || vegvisir == null) return;
            // Only the local player touching the stone gets effects; interactions by other
            // characters are ignored.
            if (!(character is Player sourcePlayer) || sourcePlayer != Player.m_localPlayer) return;
            if (!UsefulRunestonesPlugin.IsVegvisirGlobalEffectsEnabled()) return;
            if (!IsGameDataReady()) return;
            // Only Vegvisirs with at least one location that shows the map qualify.
            if (!VegvisirCanOpenMap(vegvisir)) return;
            if (definition?.Biomes == null || definition.Biomes.Count == 0) return;

            TryApplyVegvisirGlobalEffects(sourcePlayer, vegvisir, definition);
        }

        private static void TryApplyVegvisirGlobalEffects(Player player, Vegvisir vegvisir, VegvisirGlobalEffectsDefinition definition)
        {
            // Returns without rolling or caching while a configured biome is still unresolved.
            if (ShouldWaitForVegvisirGlobalEffectsBiomeResolution(definition)) return;

            Heightmap.Biome sourceBiome = GetVegvisirGlobalEffectBiome(vegvisir.transform.position);
            List<VegvisirGlobalEffectCandidate> candidates = BuildVegvisirGlobalEffectCandidates(sourceBiome, definition);
            // GetOrCreateValue creates the selection state on the first touch of this Vegvisir.
            VegvisirGlobalEffectSelectionState selectionState = VegvisirGlobalEffectSelections.GetOrCreateValue(vegvisir);
            VegvisirGlobalEffectCandidate selected = SelectVegvisirGlobalEffectCandidate(selectionState, candidates);
            if (selected == null) return;

            long playerId = player.GetPlayerID();
            // Cooldown is checked before granting. A negative cooldown reports alreadyReceived,
            // which shows the effect message again rather than a countdown.
            if (IsVegvisirGlobalEffectOnCooldown(selectionState, playerId, selected, out int remainingCooldownSeconds, out bool alreadyReceived))
            {
                if (alreadyReceived)
                {
                    QueueVegvisirGlobalEffectMessage(player, selected);
                }
                else
                {
                    QueueVegvisirGlobalEffectCooldownMessage(player, remainingCooldownSeconds);
                }
                return;
            }

            // A failed grant shows a message only when the effect is already active; other
            // failures are silent.
            if (!TryGrantVegvisirGlobalEffect(player, selected, out bool alreadyActive))
            {
                if (alreadyActive && selected.StatusEffect != null)
                {
                    QueueVegvisirGlobalEffectAlreadyActiveMessage(player, selected.StatusEffect);
                }
                return;
            }

            // The cooldown timestamp, effect prefab and message follow only a successful grant.
            SetVegvisirGlobalEffectLastGranted(selectionState, playerId, selected);
            SpawnVegvisirGlobalEffectPrefab(vegvisir, selected.Definition);
            QueueVegvisirGlobalEffectMessage(player, selected);
        }

        private static List<VegvisirGlobalEffectCandidate> BuildVegvisirGlobalEffectCandidates(
            Heightmap.Biome sourceBiome,
            VegvisirGlobalEffectsDefinition definition)
        {
            List<VegvisirGlobalEffectCandidate> candidates = new List<VegvisirGlobalEffectCandidate>();
            foreach (VegvisirGlobalEffectsBiomeDefinition biomeDefinition in definition.Biomes ?? Enumerable.Empty<VegvisirGlobalEffectsBiomeDefinition>())
            {
                // Several biome blocks can match one biome; their effects are concatenated in
                // configuration order.
                if (!MatchesVegvisirGlobalEffectBiome(sourceBiome, biomeDefinition)) continue;

                foreach (VegvisirGlobalEffectDefinition effectDefinition in biomeDefinition.StatusEffects ?? Enumerable.Empty<VegvisirGlobalEffectDefinition>())
                {
                    // A missing weight counts as 1; zero and negative weights drop the entry.
                    float weight = effectDefinition.Weight ?? 1f;
                    if (weight <= 0f) continue;

                    string statusEffectName = (effectDefinition.StatusEffect ?? "").Trim();
                    // Clear entries need no status effect lookup.
                    if (IsVegvisirGlobalClearStatusEffect(statusEffectName))
                    {
                        candidates.Add(new VegvisirGlobalEffectCandidate
                        {
                            Definition = effectDefinition,
                            EffectKey = VegvisirGlobalEffectClearStatusKey,
                            Weight = weight,
                            ClearsStatusEffects = true
                        });
                        continue;
                    }

                    // Unknown names are skipped after a one-time warning.
                    StatusEffect statusEffect = ResolveStatusEffect(statusEffectName, "vegvisirGlobalEffects/statusEffects/statusEffect");
                    if (statusEffect == null) continue;

                    candidates.Add(new VegvisirGlobalEffectCandidate
                    {
                        Definition = effectDefinition,
                        StatusEffect = statusEffect,
                        EffectKey = GetVegvisirGlobalEffectNameKey(statusEffect),
                        Weight = weight
                    });
                }
            }

            return candidates;
        }

        private static VegvisirGlobalEffectCandidate SelectVegvisirGlobalEffectCandidate(
            VegvisirGlobalEffectSelectionState state,
            List<VegvisirGlobalEffectCandidate> candidates)
        {
            // No candidates means no effect, and the stored selection stays untouched.
            if (candidates.Count == 0) return null;

            string candidateSignature = BuildVegvisirGlobalEffectCandidateSignature(candidates);
            lock (VegvisirGlobalEffectsLock)
            {
                bool validCachedSelection = state.SelectedIndex >= 0
                    && state.SelectedIndex < candidates.Count;
                // Same candidates as last time: every player gets the stored selection.
                if (string.Equals(state.CandidateSignature, candidateSignature, StringComparison.Ordinal) && validCachedSelection)
                {
                    return candidates[state.SelectedIndex];
                }

                // The selection is kept per Vegvisir and does not depend on which player touches it; it is only
                // rolled again when the candidate list changes.
                state.CandidateSignature = candidateSignature;
                state.SelectedIndex = SelectVegvisirGlobalEffectCandidateIndex(candidates);
                // Cooldown history belongs to the old selection and is dropped with it.
                state.LastGrantedByPlayer.Clear();
                // A zero total weight leaves SelectedIndex at -1 and yields no effect.
                return state.SelectedIndex >= 0 ? candidates[state.SelectedIndex] : null;
            }
        }

        private static int SelectVegvisirGlobalEffectCandidateIndex(List<VegvisirGlobalEffectCandidate> candidates)
        {
            // Summed as double, with the roll scaled by the total. Example: weights 1 and 3 give
            // total 4; roll 2.5 passes cumulative 1 and stops at 4, selecting index 1.
            double totalWeight = 0;
            foreach (VegvisirGlobalEffectCandidate candidate in candidates)
            {
                totalWeight += candidate.Weight;
            }
            if (totalWeight <= 0) return -1;

            double roll = VegvisirGlobalEffectsRandom.NextDouble() * totalWeight;
            double cumulative = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                cumulative += candidates[i].Weight;
                if (roll < cumulative) return i;
            }

            // Covers a roll that rounding left at or above the final cumulative sum.
            return candidates.Count - 1;
        }

        private static string BuildVegvisirGlobalEffectCandidateSignature(List<VegvisirGlobalEffectCandidate> candidates)
        {
            StringBuilder signature = new StringBuilder();
            foreach (VegvisirGlobalEffectCandidate candidate in candidates)
            {
                // Includes key, weight, effective cooldown, duration and prefab, so changing any
                // of them rerolls the Vegvisir.
                signature.Append('|')
                    .Append(candidate.EffectKey).Append(':')
                    .Append(candidate.Weight.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(GetEffectiveVegvisirGlobalEffectCooldownSeconds(candidate).ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(candidate.Definition.DurationSeconds?.ToString("R", CultureInfo.InvariantCulture)).Append(':')
                    .Append(candidate.Definition.EffectPrefab ?? "");
            }

            return signature.ToString();
        }

        private static bool MatchesVegvisirGlobalEffectBiome(Heightmap.Biome sourceBiome, VegvisirGlobalEffectsBiomeDefinition definition)
        {
            string biomeToken = (definition.Biome ?? "").Trim();
            // A block without a biome applies everywhere.
            if (biomeToken.Length == 0) return true;
            // Unknown tokens warn once per text and exclude the block rather than matching
            // everything.
            if (!BiomeResolutionSupport.TryResolveBiomeToken(biomeToken, out Heightmap.Biome configuredBiome))
            {
                WarnInvalidEntry("vegvisirGlobalEffects uses unknown biome '" + biomeToken + "'. That biome block is ignored.");
                return false;
            }

            // All matches any biome; otherwise the masks must share a bit.
            return configuredBiome == Heightmap.Biome.All || (sourceBiome & configuredBiome) != 0;
        }

        private static bool ShouldWaitForVegvisirGlobalEffectsBiomeResolution(VegvisirGlobalEffectsDefinition definition)
        {
            foreach (VegvisirGlobalEffectsBiomeDefinition biomeDefinition in definition.Biomes ?? Enumerable.Empty<VegvisirGlobalEffectsBiomeDefinition>())
            {
                string biomeToken = (biomeDefinition.Biome ?? "").Trim();
                // Blocks without a biome never need to wait.
                if (biomeToken.Length == 0) continue;
                if (BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(new[] { biomeToken }))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGrantVegvisirGlobalEffect(Player player, VegvisirGlobalEffectCandidate candidate, out bool alreadyActive)
        {
            alreadyActive = false;
            SEMan seMan = player.GetSEMan();
            // Clear entries always succeed and skip the already-active check.
            if (candidate.ClearsStatusEffects)
            {
                ClearVegvisirGlobalStatusEffects(player, seMan);
                return true;
            }

            StatusEffect statusEffect = candidate.StatusEffect;
            if (statusEffect == null) return false;

            // An active effect with the same name hash is not refreshed; the caller shows an
            // already-active message.
            if (seMan.GetStatusEffect(statusEffect.NameHash()) != null)
            {
                alreadyActive = true;
                return false;
            }

            List<StatusEffect> removalList = new List<StatusEffect>();
            // Other active effects in the same category are collected before adding, and removed
            // only after the new effect is in place.
            string category = statusEffect.m_category;
            if (!string.IsNullOrWhiteSpace(category))
            {
                int statusEffectNameHash = statusEffect.NameHash();
                foreach (StatusEffect activeStatusEffect in seMan.GetStatusEffects())
                {
                    if (activeStatusEffect == null) continue;
                    if (activeStatusEffect.NameHash() == statusEffectNameHash) continue;
                    if (!string.Equals(activeStatusEffect.m_category, category, StringComparison.Ordinal)) continue;

                    removalList.Add(activeStatusEffect);
                }
            }

            // When AddStatusEffect returns null the active instance is looked up by name hash;
            // only if neither finds one does the grant fail, leaving the collected effects in
            // place.
            StatusEffect activeStatusEffectInstance = seMan.AddStatusEffect(statusEffect, true) ?? seMan.GetStatusEffect(statusEffect.NameHash());
            if (activeStatusEffectInstance == null) return false;

            foreach (StatusEffect toRemove in removalList)
            {
                // An effect is removed only while it is still the active instance under its name.
                if (ReferenceEquals(seMan.GetStatusEffect(toRemove.NameHash()), toRemove))
                {
                    seMan.RemoveStatusEffect(toRemove, true);
                }
            }
            // The duration override is applied to the live instance, not to the shared definition.
            ApplyVegvisirGlobalEffectDuration(activeStatusEffectInstance, candidate.Definition);

            return true;
        }

        private static void ClearVegvisirGlobalStatusEffects(Player player, SEMan seMan)
        {
            // Clearing also removes the player's hard-death state.
            player.ClearHardDeath();
            seMan.RemoveAllStatusEffects(true);
        }

        private static void ApplyVegvisirGlobalEffectDuration(StatusEffect activeStatusEffect, VegvisirGlobalEffectDefinition definition)
        {
            // A positive configured duration wins; otherwise the instance's own positive m_ttl is
            // kept. Example: DurationSeconds 120 sets m_ttl to 120; no duration and m_ttl 0 leaves
            // the effect unchanged.
            float duration = definition.DurationSeconds.HasValue && definition.DurationSeconds.Value > 0
                ? definition.DurationSeconds.Value
                : (activeStatusEffect.m_ttl > 0f ? activeStatusEffect.m_ttl : 0f);
            if (duration <= 0f) return;

            activeStatusEffect.m_ttl = duration;
            // Called with 0 after m_ttl is set.
            activeStatusEffect.SetDuration(0f);
        }

        private static void SpawnVegvisirGlobalEffectPrefab(Vegvisir vegvisir, VegvisirGlobalEffectDefinition definition)
        {
            string effectPrefabName = (definition.EffectPrefab ?? "").Trim();
            // No prefab configured, or no scene, means nothing to spawn.
            if (effectPrefabName.Length == 0 || ZNetScene.instance == null) return;
            // Only names with the vfx_, sfx_ or fx_ prefix may be spawned; others warn once per
            // name.
            if (!IsAllowedVegvisirGlobalEffectPrefabName(effectPrefabName))
            {
                WarnOnce(
                    "vegvisir|invalid-effect-prefab|" + effectPrefabName,
                    "vegvisirGlobalEffects effectPrefab '" + effectPrefabName + "' is ignored. effectPrefab must start with vfx_, sfx_, or fx_ (case-insensitive).");
                return;
            }

            GameObject effectPrefab = ZNetScene.instance.GetPrefab(effectPrefabName);
            if (effectPrefab == null)
            {
                WarnOnce(
                    "vegvisir|missing-effect-prefab|" + effectPrefabName,
                    "vegvisirGlobalEffects references unknown effect prefab '" + effectPrefabName + "'.");
                return;
            }

            // Spawned at the Vegvisir's position and rotation.
            ZNetScene.instance.SpawnObject(vegvisir.transform.position, vegvisir.transform.rotation, effectPrefab);
        }

        private static bool IsAllowedVegvisirGlobalEffectPrefabName(string effectPrefabName)
        {
            return effectPrefabName.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || effectPrefabName.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)
                || effectPrefabName.StartsWith("fx_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cooldown rules: zero means none, a negative value means once per player until the
        /// selection changes, a positive value is seconds measured on ZNet time. Example: cooldown
        /// 60 with 59.2 s elapsed leaves 0.8, shown as 1; with 30.5 s elapsed it shows 30.
        /// </summary>
        private static bool IsVegvisirGlobalEffectOnCooldown(
            VegvisirGlobalEffectSelectionState state,
            long playerId,
            VegvisirGlobalEffectCandidate candidate,
            out int remainingCooldownSeconds,
            out bool alreadyReceived)
        {
            remainingCooldownSeconds = 0;
            alreadyReceived = false;
            float cooldownSeconds = GetEffectiveVegvisirGlobalEffectCooldownSeconds(candidate);
            if (cooldownSeconds == 0) return false;

            DateTime lastGranted;
            lock (VegvisirGlobalEffectsLock)
            {
                // A player with no record is never on cooldown.
                if (!state.LastGrantedByPlayer.TryGetValue(playerId, out lastGranted)) return false;
            }

            if (cooldownSeconds < 0)
            {
                alreadyReceived = true;
                return true;
            }

            double elapsedSeconds = (GetVegvisirGlobalEffectNow() - lastGranted).TotalSeconds;
            // A clock that went backwards blocks for the full cooldown rather than granting early.
            if (elapsedSeconds < 0)
            {
                remainingCooldownSeconds = Mathf.CeilToInt(cooldownSeconds);
                return true;
            }

            double remainingSeconds = cooldownSeconds - elapsedSeconds;
            if (remainingSeconds <= 0) return false;

            // Rounded up and at least 1, so the message never shows 0 seconds.
            remainingCooldownSeconds = Mathf.Max(1, Mathf.CeilToInt((float)remainingSeconds));
            return true;
        }

        private static void SetVegvisirGlobalEffectLastGranted(
            VegvisirGlobalEffectSelectionState state,
            long playerId,
            VegvisirGlobalEffectCandidate candidate)
        {
            // With no cooldown any stored time is removed, so the map holds only players who are
            // actually limited.
            if (GetEffectiveVegvisirGlobalEffectCooldownSeconds(candidate) == 0)
            {
                lock (VegvisirGlobalEffectsLock)
                {
                    state.LastGrantedByPlayer.Remove(playerId);
                }
                return;
            }

            lock (VegvisirGlobalEffectsLock)
            {
                state.LastGrantedByPlayer[playerId] = GetVegvisirGlobalEffectNow();
            }
        }

        private static float GetEffectiveVegvisirGlobalEffectCooldownSeconds(VegvisirGlobalEffectCandidate candidate)
        {
            // A configured value wins even when zero or negative.
            if (candidate.Definition.CooldownSeconds.HasValue)
            {
                return candidate.Definition.CooldownSeconds.Value;
            }

            // Otherwise the status effect's own positive m_cooldown applies; clear candidates have
            // no status effect and get 0.
            float statusCooldown = candidate.StatusEffect?.m_cooldown ?? 0f;
            return statusCooldown > 0f ? statusCooldown : 0f;
        }

        private static string GetVegvisirGlobalEffectNameKey(StatusEffect statusEffect)
        {
            // The object name is preferred; m_name is used when the name is blank.
            return !string.IsNullOrWhiteSpace(statusEffect.name) ? statusEffect.name : statusEffect.m_name;
        }

        private static bool IsGameDataReady()
        {
            return ZoneSystem.instance != null && ZNetScene.instance != null && ObjectDB.instance != null;
        }

        private static StatusEffect ResolveStatusEffect(string statusEffectName, string warnContext)
        {
            string trimmedName = (statusEffectName ?? "").Trim();
            if (trimmedName.Length == 0) return null;

            // First tries ObjectDB's lookup by stable hash of the name.
            StatusEffect statusEffect = ObjectDB.instance?.GetStatusEffect(trimmedName.GetStableHashCode());
            if (statusEffect != null) return statusEffect;

            // Then scans all status effects for a case-insensitive match on either the object name
            // or m_name.
            statusEffect = ObjectDB.instance?.m_StatusEffects.FirstOrDefault(effect =>
                string.Equals(effect.name, trimmedName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(effect.m_name, trimmedName, StringComparison.OrdinalIgnoreCase));
            if (statusEffect != null) return statusEffect;

            // No warning context means a silent miss.
            if (!string.IsNullOrWhiteSpace(warnContext))
            {
                WarnInvalidEntry("Entry '" + warnContext + "' references unknown status effect '" + trimmedName + "'.");
            }
            return null;
        }

        private static bool IsVegvisirGlobalClearStatusEffect(string statusEffectName)
        {
            return string.Equals((statusEffectName ?? "").Trim(), VegvisirGlobalEffectClearStatusKey, StringComparison.OrdinalIgnoreCase);
        }

        private static bool VegvisirCanOpenMap(Vegvisir vegvisir)
        {
            // True only when at least one non-null location has m_showMap set.
            return vegvisir.m_locations != null && vegvisir.m_locations.Any(location => location != null && location.m_showMap);
        }

        private static DateTime GetVegvisirGlobalEffectNow()
        {
            // Uses ZNet time when ZNet exists, otherwise UTC.
            return ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.UtcNow;
        }

        private static Heightmap.Biome GetVegvisirGlobalEffectBiome(Vector3 position)
        {
            // Uses WorldGenerator when it exists and falls back to Heightmap.FindBiome otherwise.
            return WorldGenerator.instance == null
                ? Heightmap.FindBiome(position)
                : WorldGenerator.instance.GetBiome(position);
        }

        private static void QueueVegvisirGlobalEffectMessage(Player player, VegvisirGlobalEffectCandidate candidate)
        {
            VegvisirGlobalEffectsLocalizationDefinition localization = _configuration.Localization;
            // The clear message contains no effect name.
            if (candidate.ClearsStatusEffects)
            {
                QueueVegvisirGlobalEffectCenterMessage(
                    player,
                    GetVegvisirGlobalEffectLocalizedText(localization?.MessageVegvisirClearStatus, "You got bamboozled"));
                return;
            }
            // A candidate with neither a clear flag nor a status effect gets no message.
            if (candidate.StatusEffect == null) return;

            QueueVegvisirGlobalEffectCenterMessage(
                player,
                FormatVegvisirGlobalEffectNamedMessage(
                    GetVegvisirGlobalEffectLocalizedText(localization?.MessageVegvisirEffectReceived, "You have received {name}"),
                    GetVegvisirGlobalEffectDisplayName(candidate.StatusEffect)));
        }

        private static void QueueVegvisirGlobalEffectCooldownMessage(Player player, int remainingCooldownSeconds)
        {
            VegvisirGlobalEffectsLocalizationDefinition localization = _configuration.Localization;
            QueueVegvisirGlobalEffectCenterMessage(
                player,
                FormatVegvisirGlobalEffectCooldownMessage(
                    GetVegvisirGlobalEffectLocalizedText(localization?.MessageVegvisirBuffCooldown, "Buff Cooldown {seconds}s"),
                    Mathf.Max(1, remainingCooldownSeconds)));
        }

        private static void QueueVegvisirGlobalEffectAlreadyActiveMessage(Player player, StatusEffect statusEffect)
        {
            VegvisirGlobalEffectsLocalizationDefinition localization = _configuration.Localization;
            QueueVegvisirGlobalEffectCenterMessage(
                player,
                FormatVegvisirGlobalEffectNamedMessage(
                    GetVegvisirGlobalEffectLocalizedText(localization?.MessageVegvisirAlreadyActive, "Already active {name}"),
                    GetVegvisirGlobalEffectDisplayName(statusEffect)));
        }

        private static string GetVegvisirGlobalEffectLocalizedText(string configuredText, string fallbackText)
        {
            string trimmedText = (configuredText ?? "").Trim();
            // Blank or missing configured text falls back to the built-in English text.
            return trimmedText.Length == 0 ? fallbackText : trimmedText;
        }

        private static string FormatVegvisirGlobalEffectNamedMessage(string message, string displayName)
        {
            // Text without {name} gets the quoted name appended.
            if (message.IndexOf("{name}", StringComparison.Ordinal) < 0)
            {
                return message + " \"" + displayName + "\"";
            }

            return message.Replace("{name}", displayName);
        }

        private static string FormatVegvisirGlobalEffectCooldownMessage(string message, int remainingCooldownSeconds)
        {
            string remainingCooldownText = remainingCooldownSeconds.ToString(CultureInfo.InvariantCulture);
            // {seconds} is replaced first; otherwise every uppercase N in the text is replaced;
            // otherwise the number and "s" are appended. Example: "Wait N" with 12 gives "Wait
            // 12".
            if (message.IndexOf("{seconds}", StringComparison.Ordinal) >= 0)
            {
                return message.Replace("{seconds}", remainingCooldownText);
            }

            if (message.IndexOf('N') >= 0)
            {
                return message.Replace("N", remainingCooldownText);
            }

            return message + " " + remainingCooldownText + "s";
        }

        private static void QueueVegvisirGlobalEffectCenterMessage(Player player, string message)
        {
            // Nothing is shown when the plugin instance is missing.
            UsefulRunestonesPlugin.Instance?.StartCoroutine(
                ShowVegvisirGlobalEffectCenterMessageAfterDelay(player.GetPlayerID(), message));
        }

        private static IEnumerator ShowVegvisirGlobalEffectCenterMessageAfterDelay(long playerId, string message)
        {
            // The message appears one second after the interaction.
            yield return new WaitForSeconds(1f);

            Player player = Player.m_localPlayer;
            // Dropped when the local player is gone or has changed during the delay.
            if (player == null || player.GetPlayerID() != playerId)
            {
                yield break;
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        private static string GetVegvisirGlobalEffectDisplayName(StatusEffect statusEffect)
        {
            // m_name is preferred as the localization token; the localized text falls back to the
            // name key when blank.
            string fallback = string.IsNullOrWhiteSpace(statusEffect.m_name)
                ? GetVegvisirGlobalEffectNameKey(statusEffect)
                : statusEffect.m_name;
            string localized = Localization.instance != null ? Localization.instance.Localize(fallback) : fallback;
            return string.IsNullOrWhiteSpace(localized) ? GetVegvisirGlobalEffectNameKey(statusEffect) : localized;
        }
    }
}
