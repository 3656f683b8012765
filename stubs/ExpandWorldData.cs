/*
 * Stand-in for the Expand World Data add-on, which is not served by any registry. Its biome
 * manager knows the game's biome names from the start; the host adds biomes of its own, and tells
 * when the add-on has loaded its biome data (in the game, once the world's data is read).
 */
using System;
using System.Collections.Generic;

namespace ExpandWorldData
{
    public static class BiomeManager
    {
        private static readonly Dictionary<string, Heightmap.Biome> NameToBiome = CreateGameBiomes();

        /// <summary>
        /// False until the add-on has read its biome data; until then only the game's names are
        /// known.
        /// </summary>
        public static bool BiomesLoaded { get; set; }

        public static void AddBiome(string name, Heightmap.Biome biome)
        {
            NameToBiome[name] = biome;
        }

        public static bool TryGetBiome(string name, out Heightmap.Biome biome)
        {
            return NameToBiome.TryGetValue(name ?? "", out biome);
        }

        private static Dictionary<string, Heightmap.Biome> CreateGameBiomes()
        {
            Dictionary<string, Heightmap.Biome> biomes = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase);
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                if (biome != Heightmap.Biome.None && biome != Heightmap.Biome.All)
                {
                    biomes[biome.ToString()] = biome;
                }
            }

            return biomes;
        }
    }
}
