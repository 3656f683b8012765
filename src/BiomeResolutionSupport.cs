/*
 * Turns configured biome names into the game's biome flags. A token is All, a biome name of the
 * game's, or a biome that Expand World Data adds, each in any letter case; a list is all of its
 * tokens together. Until Expand World Data has loaded its biome data, a token that does not
 * resolve yet may still be one of its biomes, so callers wait instead of warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExpandWorldData;

namespace UsefulRunestones
{
    internal static class BiomeResolutionSupport
    {
        internal static bool TryResolveBiomeToken(string token, out Heightmap.Biome biome)
        {
            string name = (token ?? "").Trim();
            if (string.Equals(name, "All", StringComparison.OrdinalIgnoreCase))
            {
                biome = Heightmap.Biome.All;
                return true;
            }

            // Only names are read, so a number such as "1" is not taken for a flag value.
            string gameName = Enum.GetNames(typeof(Heightmap.Biome)).FirstOrDefault(value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
            if (gameName != null)
            {
                biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), gameName);
                return true;
            }

            return BiomeManager.TryGetBiome(name, out biome);
        }

        /// <summary>
        /// Fails when any token fails; the mask is then None.
        /// </summary>
        internal static bool TryResolveBiomeMask(IEnumerable<string> biomes, out Heightmap.Biome mask)
        {
            mask = Heightmap.Biome.None;
            foreach (string token in biomes ?? Enumerable.Empty<string>())
            {
                if (!TryResolveBiomeToken(token, out Heightmap.Biome biome))
                {
                    mask = Heightmap.Biome.None;
                    return false;
                }

                mask |= biome;
            }

            return true;
        }

        /// <summary>
        /// Once Expand World Data has loaded, an unknown token no longer waits: it is invalid.
        /// </summary>
        internal static bool ShouldWaitForExpandWorldDataBiomeResolution(IEnumerable<string> biomes)
        {
            return biomes != null
                && !BiomeManager.BiomesLoaded
                && biomes.Any(token => !TryResolveBiomeToken(token, out _));
        }
    }
}
