/*
 * The settings file: the default text parses into normalized sections, and rows that break the
 * shorthand rules reject the whole file.
 */
using System.Linq;
using Xunit;
using YamlDotNet.Core;

namespace UsefulRunestones.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void DefaultYamlParsesIntoNormalizedSections()
        {
            // Parsing the generated default text checks that the defaults the plugin writes are
            // themselves valid and read back as expected.
            UsefulRunestonesConfiguration configuration = UsefulRunestonesConfiguration.Parse(UsefulRunestonesConfiguration.BuildDefaultYaml());

            RunestoneGlobalPinTargetDefinition vendor = configuration.RunestoneGlobalPins.TargetLocations[0];
            Assert.Equal(18, configuration.RunestoneGlobalPins.TargetLocations.Count);
            Assert.Equal(("Vendor_BlackForest", 0.5f, "Haldor", "Icon3"), (vendor.LocationName, vendor.Chance.Value, vendor.PinName, vendor.PinType));

            var biomes = configuration.VegvisirGlobalEffects.Biomes;
            // The first default section has a null biome and applies everywhere. It comes ahead of
            // the eight named biomes, in the order given.
            Assert.Equal(new string[] { null, "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" }, biomes.Select(biome => biome.Biome));
            VegvisirGlobalEffectDefinition clear = biomes[0].StatusEffects[2];
            // An unset duration stays null even when the cooldown, weight and effect prefab are
            // all given.
            Assert.Equal(("VRS_ClearStatus", null, 5f, 0.1f, "sfx_goblin_idle"), (clear.StatusEffect, clear.DurationSeconds, clear.CooldownSeconds.Value, clear.Weight.Value, clear.EffectPrefab));
            Assert.Equal(3, biomes[1].StatusEffects.Count);
            VegvisirGlobalEffectDefinition bare = biomes[2].StatusEffects[1];
            // A row holding only an effect name leaves every other field null rather than filling
            // in numbers.
            Assert.Equal(("Potion_health_minor", null, null, null, null), (bare.StatusEffect, bare.DurationSeconds, bare.CooldownSeconds, bare.Weight, bare.EffectPrefab));
            Assert.Equal("Buff Cooldown {seconds}s", configuration.Localization.MessageVegvisirBuffCooldown);
        }

        /// <summary>
        /// There are three broken rows: one with a sixth value, one with a word where the duration
        /// number goes, and one in mapping form instead of the comma shorthand.
        /// </summary>
        [Theory]
        [InlineData("- CorpseRun, 60, 120, 0.1, vfx_StaminaUpgrade, extra")]
        [InlineData("- CorpseRun, soon")]
        [InlineData("- { statusEffect: CorpseRun }")]
        public void BadEffectRowRejectsTheFile(string row)
        {
            // ThrowsAny accepts any subtype of YamlException, since the broken rows need not fail
            // with the same exception type.
            Assert.ThrowsAny<YamlException>(() => UsefulRunestonesConfiguration.Parse("vegvisirGlobalEffects:\n  - All:\n    " + row + "\n"));
        }

        [Fact]
        public void PinRowsAreNormalized()
        {
            // In the first row, the name is trimmed and a chance of 1.5 is capped at 1. An empty
            // pin name and a literal null both give null. The biome list drops the empty entry and
            // the case-only duplicate, keeping the first spelling. The bare row "Cave" gets chance
            // 1.
            UsefulRunestonesConfiguration configuration = UsefulRunestonesConfiguration.Parse(
                "runestoneGlobalPins:\n  - Crypt , 1.5, , null, [ Meadows, meadows, , Swamp]\n  - Cave\n");

            RunestoneGlobalPinTargetDefinition crypt = configuration.RunestoneGlobalPins.TargetLocations[0];
            Assert.Equal(("Crypt", 1f, null, null), (crypt.LocationName, crypt.Chance.Value, crypt.PinName, crypt.PinType));
            Assert.Equal(new[] { "Meadows", "Swamp" }, crypt.SourceBiomes);
            Assert.Equal(1f, configuration.RunestoneGlobalPins.TargetLocations[1].Chance);
            // A biome list with a closing bracket but no opening one makes the whole file fail
            // with a YamlException.
            Assert.Throws<YamlException>(() => UsefulRunestonesConfiguration.Parse("runestoneGlobalPins:\n  - Cave, 1, a, b, Meadows]\n"));
        }
    }
}
