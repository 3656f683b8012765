/*
 * The pin job through the plugin as the host starts it: a touch on a pinless rune stone, passed on
 * by the Harmony patch, puts the nearest configured location of the stone's biome on the map.
 */
using System.Linq;
using UnityEngine;
using UsefulRunestones.Example;
using Xunit;

namespace UsefulRunestones.Tests
{
    public class RuneStonePinTests
    {
        [Fact]
        public void PinlessStoneShowsOnePinAndTheSameOneAgain()
        {
            // There are two targets, each with chance 0.5, and the stone at (100, 100) can lead to
            // either.
            Host.Start("runestoneGlobalPins:\n  - StoneHenge1, 0.5\n  - CombatRuin01, 0.5\n");

            string output = Host.Capture(() =>
            {
                for (int touch = 0; touch < 5; touch++)
                {
                    // Each touch counts as handled, even when it adds nothing new.
                    Assert.True(ExampleWorld.TouchRuneStone(100f, 100f, ""));
                }
            });

            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            // The first touch adds the pin and each of the next four reports it: five touches give
            // one pin and four "already on the map" lines.
            Assert.Equal(4, output.Split('\n').Count(line => line.Contains("already on the map")));
            // Of the two standing stones, the nearer one.
            Assert.True(pin.m_name == "CombatRuin01" || pin.m_name == "Standing stones" && pin.m_pos.x == 300f);
        }

        /// <summary>
        /// A missing pin name falls back to the location's display name, or to the location name
        /// itself when it has none, as with Hildir_camp. The type matches in any case ("icon1"),
        /// and an unknown type falls back to Icon3. Each x picks a stone from which that row's
        /// location is reached.
        /// </summary>
        [Theory]
        [InlineData("Vendor_BlackForest, 1, Haldor, Icon3", 1200f, "Haldor", Minimap.PinType.Icon3)]
        [InlineData("StoneHenge1, 1", -400f, "Standing stones", Minimap.PinType.Icon3)]
        [InlineData("SunkenCrypt4, 1, , icon1", 2200f, "Sunken crypt", Minimap.PinType.Icon1)]
        [InlineData("Hildir_camp, 1, , Nonsense", -1100f, "Hildir_camp", Minimap.PinType.Icon3)]
        public void PinNameAndTypeFollowTheirDefaults(string row, float x, string name, Minimap.PinType type)
        {
            Host.Start("runestoneGlobalPins:\n  - " + row + "\n");

            ExampleWorld.TouchRuneStone(x, 0f, "");

            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal((name, type), (pin.m_name, pin.m_type));
        }

        [Fact]
        public void SourceBiomesLetAStoneReachAnotherBiome()
        {
            // The stone at (-100, 200) reaches Vendor_BlackForest through its listed source biome,
            // Meadows. The row that lists only the unknown Atlantis gives no pin.
            Host.Start("runestoneGlobalPins:\n  - Vendor_BlackForest, 1, , , [Meadows]\n  - Hildir_camp, 1, , , [Atlantis]\n");

            ExampleWorld.TouchRuneStone(-100f, 200f, "");

            Assert.Equal("Vendor_BlackForest", Assert.Single(Minimap.instance.m_pins).m_name);
        }

        [Fact]
        public void NamedStoneBossStoneAndHoldShowNoPin()
        {
            Host.Start("runestoneGlobalPins:\n  - StoneHenge1, 1\n");

            // A stone that carries a name gives no pin.
            ExampleWorld.TouchRuneStone(150f, -100f, "Eikthyrnir");
            // A stone that also has a BossStone component gives no pin.
            RuneStone bossStone = new GameObject("BossStone").AddComponent<RuneStone>();
            bossStone.gameObject.AddComponent<BossStone>();
            bossStone.Interact(Player.m_localPlayer, false, false);
            RuneStone held = new GameObject("RuneStone").AddComponent<RuneStone>();
            // An interaction with hold set to true returns false and does nothing.
            Assert.False(held.Interact(Player.m_localPlayer, true, false));

            Assert.Empty(Minimap.instance.m_pins);
        }
    }
}
