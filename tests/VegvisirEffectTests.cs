/*
 * The Vegvisir job through the plugin as the host starts it: a touch by the local player on a
 * Vegvisir that shows the map grants the weighted effect of its biome, with the cooldown, category
 * and clear rules that the settings file describes, and a message a second later.
 */
using System.Linq;
using UnityEngine;
using UsefulRunestones.Example;
using Xunit;

namespace UsefulRunestones.Tests
{
    public class VegvisirEffectTests
    {
        /// <summary>
        /// Read on each access, so it always reflects whichever player is Player.m_localPlayer at
        /// that moment rather than a value cached earlier.
        /// </summary>
        private static SEMan Effects => Player.m_localPlayer.GetSEMan();

        private static string TouchAndWait(float x, float z)
        {
            return Host.Capture(() =>
            {
                ExampleWorld.TouchVegvisir(x, z);
                // The extra frames keep the capture open long enough for the delayed message to
                // appear in the returned text.
                ExampleWorld.RunFrames(60);
            });
        }

        [Fact]
        public void TouchGrantsTheEffectThenShowsTheCooldown()
        {
            // In the Meadows entry, 100 becomes the effect's m_ttl and 50 is the cooldown that the
            // second touch reports; the Swamp entry must not fire at this Meadows point.
            Host.Start("vegvisirGlobalEffects:\n  - Swamp:\n    - CorpseRun\n  - Meadows:\n    - Rested, 100, 50, 1, vfx_HealthUpgrade\n");

            string first = TouchAndWait(60f, 60f);
            // Assert.Single also proves that only one entry was granted, not CorpseRun as well.
            StatusEffect rested = Assert.Single(Effects.GetStatusEffects());
            string second = TouchAndWait(60f, 60f);

            Assert.Equal(("Rested", 100f), (rested.name, rested.m_ttl));
            Assert.Contains("[Spawn] vfx_HealthUpgrade(Clone)", first);
            Assert.Contains("[Message Center] You have received Rested", first);
            // Sixty frames have passed since the first touch, so the remaining cooldown may read
            // 49 or 50 seconds depending on rounding.
            Assert.Matches(@"\[Message Center\] Buff Cooldown (49|50)s", second);
        }

        [Fact]
        public void ClearEntryRemovesEveryEffect()
        {
            Host.Start("vegvisirGlobalEffects:\n  - All:\n    - VRS_ClearStatus, 0, 5, 1\n");
            // An effect is added first so the clear entry has something to remove.
            Effects.AddStatusEffect(ObjectDB.instance.m_StatusEffects[0]);

            string output = TouchAndWait(70f, -60f);

            Assert.Empty(Effects.GetStatusEffects());
            Assert.Contains("[Message Center] You got bamboozled", output);
        }

        [Fact]
        public void NewEffectReplacesItsCategoryButNotItself()
        {
            // The lowercase biome name is still expected to match Meadows.
            Host.Start("vegvisirGlobalEffects:\n  - meadows:\n    - AdrenalineRush, 30, 0\n");
            StatusEffect belt = ObjectDB.instance.m_StatusEffects.Single(effect => effect.name == "BeltStrength");
            // BeltStrength is the effect that the new grant is expected to replace.
            Effects.AddStatusEffect(belt);

            TouchAndWait(-80f, 60f);
            // With a cooldown of 0, the second touch is refused only because the effect is still
            // active.
            string again = TouchAndWait(-80f, 60f);

            Assert.Equal("AdrenalineRush", Assert.Single(Effects.GetStatusEffects()).name);
            Assert.Contains("[Message Center] Already active Adrenaline", again);
        }

        [Fact]
        public void NoEffectWithoutTheMapTheLocalPlayerOrTheBiome()
        {
            Host.Start("vegvisirGlobalEffects:\n  - Swamp:\n    - Rested\n  - Meadows:\n    - CorpseRun\n");
            Vegvisir noMap = new GameObject("Vegvisir").AddComponent<Vegvisir>();
            noMap.m_locations.Add(new Vegvisir.VegvisirLocation { m_showMap = false });
            Player stranger = new GameObject("Player").AddComponent<Player>();
            Vegvisir meadows = new GameObject("Vegvisir").AddComponent<Vegvisir>();
            meadows.m_locations.Add(new Vegvisir.VegvisirLocation());

            noMap.Interact(Player.m_localPlayer, false, false);
            meadows.Interact(stranger, false, false);
            // This point lies outside both configured biomes, so the grant fails here for the
            // third reason the test name gives.
            ExampleWorld.TouchVegvisir(1500f, 0f);

            Assert.Empty(Effects.GetStatusEffects());
        }
    }
}
