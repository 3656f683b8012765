/*
 * Biome names: the game's, All and Expand World Data's resolve in any letter case; an unknown name
 * waits only until Expand World Data has loaded its biomes.
 */
using ExpandWorldData;
using Xunit;

namespace UsefulRunestones.Tests
{
    public class BiomeResolutionTests
    {
        [Fact]
        public void TokensResolveToTheirBiomes()
        {
            // The biome is registered under a capitalised name, so the lower-case lookup of
            // "glacier" below shows that Expand World Data names also match in any case.
            BiomeManager.AddBiome("Glacier", (Heightmap.Biome)1024);

            Assert.True(BiomeResolutionSupport.TryResolveBiomeToken("blackFOREST", out Heightmap.Biome blackForest));
            Assert.True(BiomeResolutionSupport.TryResolveBiomeToken("aLL", out Heightmap.Biome all));
            Assert.True(BiomeResolutionSupport.TryResolveBiomeToken("glacier", out Heightmap.Biome glacier));
            Assert.Equal((Heightmap.Biome.BlackForest, Heightmap.Biome.All, (Heightmap.Biome)1024), (blackForest, all, glacier));
            Assert.False(BiomeResolutionSupport.TryResolveBiomeToken("Atlantis", out _));
            // A mask is the OR of every token's biome. A single unknown token, as in the next
            // check, makes the whole mask fail.
            Assert.True(BiomeResolutionSupport.TryResolveBiomeMask(new[] { "Swamp", "plains" }, out Heightmap.Biome mask));
            Assert.Equal(Heightmap.Biome.Swamp | Heightmap.Biome.Plains, mask);
            Assert.False(BiomeResolutionSupport.TryResolveBiomeMask(new[] { "Swamp", "Atlantis" }, out _));
        }

        [Fact]
        public void UnknownNamesWaitUntilExpandWorldDataHasLoaded()
        {
            try
            {
                BiomeManager.BiomesLoaded = false;
                // While Expand World Data has not loaded, waiting is needed only when some name is
                // unknown. A list of known names needs no wait, and neither does a null list.
                Assert.True(BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(new[] { "Meadows", "Atlantis" }));
                Assert.False(BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(new[] { "Meadows" }));
                Assert.False(BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(null));
                BiomeManager.BiomesLoaded = true;
                // Once loaded, an unknown name no longer waits; it simply fails to resolve.
                Assert.False(BiomeResolutionSupport.ShouldWaitForExpandWorldDataBiomeResolution(new[] { "Atlantis" }));
            }
            finally
            {
                // The loaded flag is static and shared, so it is set back even when an assertion
                // throws, keeping later tests unaffected.
                BiomeManager.BiomesLoaded = true;
            }
        }
    }
}
