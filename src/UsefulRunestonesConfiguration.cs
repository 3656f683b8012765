/*
 * Turns the settings YAML, with camelCase keys, into three optional sections for Runestone pins,
 * Vegvisir effects and messages, then normalizes their fields in place so the runtime receives
 * trimmed names, clamped chances and non-negative weights. Empty input gives a configuration whose
 * sections are all null. The pin section reads its list through a custom `IYamlConvertible` hook.
 * The default text written on first run is also built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace UsefulRunestones
{
    internal sealed class UsefulRunestonesConfiguration
    {
        /// <summary>
        /// Shared by all parses. It is not set to ignore unmatched properties, so an unknown key
        /// makes `Deserialize` throw, and `ApplyYaml` treats that as a rejected file.
        /// </summary>
        private static readonly IDeserializer Deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        [YamlMember(Order = 1)]
        public RunestoneGlobalPinsDefinition RunestoneGlobalPins { get; set; }

        [YamlMember(Order = 2)]
        public VegvisirGlobalEffectsDefinition VegvisirGlobalEffects { get; set; }

        [YamlMember(Order = 3)]
        public VegvisirGlobalEffectsLocalizationDefinition Localization { get; set; }

        /// <summary>
        /// Null, empty or whitespace input skips the deserializer. A document that deserializes to
        /// null, such as one holding only comments, also falls back to a new configuration with
        /// null sections.
        /// </summary>
        internal static UsefulRunestonesConfiguration Parse(string yaml)
        {
            UsefulRunestonesConfiguration configuration = string.IsNullOrWhiteSpace(yaml)
                ? new UsefulRunestonesConfiguration()
                : Deserializer.Deserialize<UsefulRunestonesConfiguration>(yaml) ?? new UsefulRunestonesConfiguration();

            Normalize(configuration);
            return configuration;
        }

        private static void Normalize(UsefulRunestonesConfiguration configuration)
        {
            // Each normalizer returns early on a null section, so absent sections stay null rather
            // than becoming empty objects.
            NormalizeRunestoneGlobalPins(configuration.RunestoneGlobalPins);
            NormalizeVegvisirGlobalEffects(configuration.VegvisirGlobalEffects);
            NormalizeLocalization(configuration.Localization);
        }

        /// <summary>
        /// When the section or its list is missing, nothing is changed. `Read` never adds null
        /// targets, so every row can be dereferenced here.
        /// </summary>
        private static void NormalizeRunestoneGlobalPins(RunestoneGlobalPinsDefinition definition)
        {
            if (definition?.TargetLocations == null)
            {
                return;
            }

            foreach (RunestoneGlobalPinTargetDefinition target in definition.TargetLocations)
            {
                // A location name is never left null; an omitted or padded name becomes a trimmed
                // string, possibly empty.
                target.LocationName = (target.LocationName ?? "").Trim();
                target.PinName = ShorthandScalar.NormalizeOptionalString(target.PinName);
                target.PinType = ShorthandScalar.NormalizeOptionalString(target.PinType);
                // A missing biome list stays null. Otherwise entries are trimmed, blanks are
                // dropped and case-insensitive duplicates are removed, keeping the first spelling.
                // For example, [" Meadows", "meadows", ""] becomes ["Meadows"].
                target.SourceBiomes = target.SourceBiomes?
                    .Select(value => (value ?? "").Trim())
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // An omitted chance becomes 1, and the result is kept within 0..1. For example,
                // 1.5 becomes 1 and -0.2 becomes 0.
                target.Chance = Mathf.Clamp01(target.Chance ?? 1f);
            }
        }

        private static void NormalizeVegvisirGlobalEffects(VegvisirGlobalEffectsDefinition definition)
        {
            if (definition?.Biomes == null)
            {
                return;
            }

            // Each biome row is normalized on its own; rows keep their YAML order.
            foreach (VegvisirGlobalEffectsBiomeDefinition biomeDefinition in definition.Biomes)
            {
                string biome = (biomeDefinition.Biome ?? "").Trim();
                // Both the key "All", in any letter case, and a blank key become null, so they are
                // stored the same way. Any other key is kept trimmed.
                biomeDefinition.Biome = string.Equals(biome, "All", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : biome.Length > 0
                        ? biome
                        : null;

                // A biome row with no effect list is left as it is and skipped.
                if (biomeDefinition.StatusEffects == null)
                {
                    continue;
                }

                foreach (VegvisirGlobalEffectDefinition effect in biomeDefinition.StatusEffects)
                {
                    NormalizeVegvisirGlobalEffect(effect);
                }
            }
        }

        private static void NormalizeVegvisirGlobalEffect(VegvisirGlobalEffectDefinition effect)
        {
            // The effect name is trimmed and never left null.
            effect.StatusEffect = (effect.StatusEffect ?? "").Trim();
            // An omitted weight stays null, and a negative weight is raised to 0. For example, -2
            // becomes 0 while 0.5 is kept.
            if (effect.Weight.HasValue)
            {
                effect.Weight = Mathf.Max(0f, effect.Weight.Value);
            }

            // A duration of zero or less is cleared to null, so it behaves as if it had been
            // omitted. Cooldown values are not touched here, so negative and zero cooldowns pass
            // through unchanged.
            if (effect.DurationSeconds.HasValue && effect.DurationSeconds.Value <= 0f)
            {
                effect.DurationSeconds = null;
            }

            effect.EffectPrefab = ShorthandScalar.NormalizeOptionalString(effect.EffectPrefab);
        }

        /// <summary>
        /// A missing localization section is left null. Each of the four messages goes through the
        /// same optional-string normalizer used for pin names and effect prefabs.
        /// </summary>
        private static void NormalizeLocalization(VegvisirGlobalEffectsLocalizationDefinition localization)
        {
            if (localization == null)
            {
                return;
            }

            localization.MessageVegvisirEffectReceived = ShorthandScalar.NormalizeOptionalString(localization.MessageVegvisirEffectReceived);
            localization.MessageVegvisirClearStatus = ShorthandScalar.NormalizeOptionalString(localization.MessageVegvisirClearStatus);
            localization.MessageVegvisirBuffCooldown = ShorthandScalar.NormalizeOptionalString(localization.MessageVegvisirBuffCooldown);
            localization.MessageVegvisirAlreadyActive = ShorthandScalar.NormalizeOptionalString(localization.MessageVegvisirAlreadyActive);
        }

        /// <summary>
        /// The default file uses comma-separated shorthand rows. The pin section is a plain
        /// sequence that `RunestoneGlobalPinsDefinition.Read` consumes, and the effect section is a
        /// sequence of single-key maps keyed by biome or All. Doubled quotes inside the verbatim
        /// string produce the quoted YAML message values.
        /// </summary>
        internal static string BuildDefaultYaml()
        {
            return @"# UsefulRunestones
#
# runestoneGlobalPins: pinless RuneStones can add map pins for configured locations.
# Row: locationName, chance, pinName, pinType, sourceBiomes
# ex) Vendor_BlackForest, 0.5, Some pin name, Icon3, [Meadows]
# chance is the final selection chance. Remaining chance means no pin; totals over 1 are normalized.
# normalized ex) three targets at 0.5 total 1.5, so each selected target has 0.5 / 1.5 = 33.3%.
# sourceBiomes adds extra RuneStone source biomes; [] means only the target location's own biome.
# pinName defaults to target Location.m_discoverLabel, then child Teleport.m_enterText, then locationName.
# pinType defaults to Icon3. Options: Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3.
runestoneGlobalPins:
  - Vendor_BlackForest, 0.5, Haldor, Icon3
  - CombatRuin01, 0.5
  - Hildir_camp, 0.5
  - BogWitch_Camp, 0.5
  - SunkenCrypt4, 0.5
  - MountainCave02, 0.5
  - StoneHenge1, 0.5
  - StoneHenge3, 0.5
  - StoneHenge4, 0.5
  - StoneHenge5, 0.5
  - Mistlands_DvergrTownEntrance1, 0.5
  - Mistlands_DvergrTownEntrance2, 0.5
  - Mistlands_Excavation1, 0.5
  - Mistlands_Excavation2, 0.5
  - Mistlands_Excavation3, 0.5
  - PlaceofMystery1, 0.5
  - PlaceofMystery2, 0.5
  - PlaceofMystery3, 0.5

# vegvisirGlobalEffects: weighted rewards when a normal Vegvisir interaction succeeds.
# Row: StatusEffect, durationSeconds, cooldownSeconds, weight, effectPrefab
# All is pooled with the current biome row; every other key must be one biome name.
# Each loaded Vegvisir locks one weighted pick until unload; unload/load resets its pick and cooldown state.
# Omitted duration/cooldown use StatusEffect prefab values; omitted weight defaults to 1.
# cooldown 0 = none; cooldown < 0 = once per loaded Vegvisir/player.
# VRS_ClearStatus ignores duration, clears current status effects, and shows ""You got bamboozled"".
# If the selected StatusEffect is already active, it is not reapplied and no cooldown/fx starts.
# effectPrefab is optional and must start with vfx_, sfx_, or fx_ case-insensitively.
vegvisirGlobalEffects:
  - All:
    - CorpseRun, 60, 120, 0.1, vfx_StaminaUpgrade
    - SoftDeath, 120, 240, 0.5, vfx_HealthUpgrade
    - VRS_ClearStatus, 0, 5, 0.1, sfx_goblin_idle
  - Meadows:
    - Rested, 240, 480, 1, vfx_HealthUpgrade
    - BeltStrength, 120, 240, 1, vfx_HealthUpgrade
    - AdrenalineRush, 120, 240, 1
    # - Lightning, 5, 10, 1000, fx_eikthyr_stomp
  - BlackForest:
    - GP_Eikthyr, 120, 240, 1
    - Potion_health_minor
    - Potion_stamina_minor
    - Potion_tasty, 10, 20, 1, vfx_StaminaUpgrade
    - SetEffect_BerserkerArmor, 120, 240, 1, vfx_HealthUpgrade
    - SetEffect_TrollArmor, 120, 240, 1, vfx_StaminaUpgrade
    - TrinketBronzeHealth, 60, 120, 1, fx_Adrenaline1
    - TrinketBronzeStamina, 60, 120, 1, fx_Adrenaline1
    - AdrenalineRush, 120, 240, 1
    - Wet, 60, -1, 0.5, sfx_gdking_scream
  - Swamp:
    - GP_TheElder, 120, 240, 1
    - Potion_hasty, 120, 240, 1
    - Potion_strength, 120, 240, 1
    - Potion_swimmer, 240, 360, 1
    - Potion_TrollPheromones, 240, 360, 1
    - Potion_poisonresist, 120, 240, 1
    - Potion_health_medium
    - Potion_stamina_minor
    - SetEffect_RootArmor, 120, 240, 1
    - TrinketIronHealth, 60, 120, 0.5, fx_Adrenaline1
    - TrinketIronStamina, 60, 120, 0.5, fx_Adrenaline1
    - AdrenalineRush2, 120, 240, 1, fx_Adrenaline1
    - Puke, 5, 10, 0.5, fx_Bonemass_aoe_start
  - Mountain:
    - GP_Bonemass, 120, 240, 1
    - Potion_frostresist, 120, 240, 1
    - Potion_tamer, 240, 480, 1
    - SetEffect_FenringArmor, 120, 240, 1, vfx_StaminaUpgrade
    - SetEffect_WolfArmor, 120, 240, 1, vfx_HealthUpgrade
    - SetEffect_FishingHat, 240, 480, 1, vfx_StaminaUpgrade
    - SetEffect_HarvesterArmor, 240, 480, 1, vfx_StaminaUpgrade
    - TrinketChitinSwim, 120, 240, 0.5, fx_Adrenaline1
    - TrinketSilverDamage, 60, 120, 0.5, fx_Adrenaline1
    - TrinketSilverResist, 60, 120, 0.5, fx_Adrenaline1
    - AdrenalineRush2, 120, 240, 1, fx_Adrenaline1
    - Frost, 5, 10, 0.5, sfx_dragon_scream
  - Plains:
    - GP_Moder, 120, 240, 1
    - Potion_BugRepellent, 120, 240, 1
    - Potion_bzerker, 30, 60, 1
    - Potion_barleywine, 120, 240, 1
    - Potion_stamina_medium
    - SetEffect_BerserkerUndeadArmor, 120, 240, 1, vfx_StaminaUpgrade
    - TrinketBlackDamageHealth, 60, 120, 0.5, fx_Adrenaline1
    - TrinketBlackStamina, 60, 120, 0.5, fx_Adrenaline1
    - AdrenalineRush3, 120, 240, 1, fx_Adrenaline1
    - Tared, 5, 10, 0.5, sfx_goblinking_taunt
  - Mistlands:
    - GP_Yagluth, 120, 240, 1
    - Potion_eitr_minor
    - Potion_health_major
    - Potion_LightFoot, 120, 240, 1
    - Potion_stamina_lingering, 120, 240, 1
    - SetEffect_MageArmor, 120, 240, 1, vfx_StaminaUpgrade
    - SE_Dvergr_buff, 60, 120, 1, vfx_HealthUpgrade
    - SlowFall, 60, 120, 1, vfx_StaminaUpgrade
    - Staff_shield, 120, 240, 1, vfx_HealthUpgrade
    - TrinketCarapaceEitr, 60, 120, 0.5, fx_Adrenaline1
    - TrinketScaleStaminaDamage, 60, 120, 0.5, fx_Adrenaline1
    - Demister, 120, 240, 1
    - AdrenalineRush3, 120, 240, 1, fx_Adrenaline1
    - Slimed, 5, 10, 0.5, sfx_HiveQueen_callout
  - AshLands:
    - GP_Queen, 120, 240, 1
    - Potion_eitr_lingering, 120, 240, 1
    - Potion_health_lingering, 120, 240, 1
    - SetEffect_AshlandsMediumArmor, 120, 240, 1, vfx_StaminaUpgrade
    - WindRun, 120, 240, 1, vfx_StaminaUpgrade
    - TrinketFlametalEitr, 60, 120, 0.5, fx_Adrenaline1
    - TrinketFlametalStaminaHealth, 60, 120, 0.5, fx_Adrenaline1
    - Warm, 60, 120, 0.5, vfx_HealthUpgrade
    - AdrenalineRush4, 120, 240, 1, fx_Adrenaline1
    - Immobilized, 5, 10, 0.5, sfx_fader_taunt
  - DeepNorth:
    - GP_Fader, 120, 240, 1
    - AdrenalineRush4, 120, 240, 1, fx_Adrenaline1

localization:
  messageVegvisirEffectReceived: ""You have received {name}""
  messageVegvisirClearStatus: ""You got bamboozled""
  messageVegvisirBuffCooldown: ""Buff Cooldown {seconds}s""
  messageVegvisirAlreadyActive: ""Already active {name}""";
        }
    }

    /// <summary>
    /// Implements `IYamlConvertible` so that the `runestoneGlobalPins` key holds a bare sequence,
    /// rather than a mapping with a `targetLocations` key.
    /// </summary>
    internal sealed class RunestoneGlobalPinsDefinition : IYamlConvertible
    {
        [YamlMember(Order = 1)]
        public List<RunestoneGlobalPinTargetDefinition> TargetLocations { get; set; }

        /// <summary>
        /// Expects a sequence; any other node fails at the first `Consume`, and the whole parse is
        /// rejected.
        /// </summary>
        void IYamlConvertible.Read(IParser parser, Type expectedType, ObjectDeserializer nestedObjectDeserializer)
        {
            var targets = new List<RunestoneGlobalPinTargetDefinition>();
            parser.Consume<SequenceStart>();

            // The nested deserializer consumes each row's events completely, so the parser moves
            // forward until the sequence ends.
            while (!parser.Accept<SequenceEnd>(out _))
            {
                var target = (RunestoneGlobalPinTargetDefinition)nestedObjectDeserializer(typeof(RunestoneGlobalPinTargetDefinition));
                // Rows that deserialize to null are dropped, so `TargetLocations` never holds null
                // entries after a read.
                if (target != null)
                {
                    targets.Add(target);
                }
            }

            // The end marker must be consumed explicitly, because `Accept` only peeks at it.
            parser.Consume<SequenceEnd>();
            TargetLocations = targets;
        }

        /// <summary>
        /// Mirrors `Read` by emitting a block sequence. A null list is written as an empty
        /// sequence, and each row's layout is left to the nested serializer.
        /// </summary>
        void IYamlConvertible.Write(IEmitter emitter, ObjectSerializer nestedObjectSerializer)
        {
            emitter.Emit(new SequenceStart(null, null, false, SequenceStyle.Block));
            foreach (RunestoneGlobalPinTargetDefinition target in TargetLocations ?? Enumerable.Empty<RunestoneGlobalPinTargetDefinition>())
            {
                nestedObjectSerializer(target);
            }
            emitter.Emit(new SequenceEnd());
        }
    }
}
