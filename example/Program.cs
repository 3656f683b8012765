/*
 * The example host: plays the game's and the loader's part so that the add-on can be tried. It
 * builds a small fixed world from the stand-ins, starts the plugin as BepInEx does, runs about
 * fifty frames a second and reads typed commands from standard input. With no arguments it is a
 * single-player game; `server PORT` runs a dedicated server and `client HOST:PORT` a client of one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace UsefulRunestones.Example
{
    public static class Program
    {
        private const string Usage = "Commands: runestone X Z [NAME] | vegvisir X Z | wait SECONDS | quit";

        public static int Main(string[] args)
        {
            bool server = args.Length == 2 && args[0] == "server";
            bool client = args.Length == 2 && args[0] == "client";
            if (args.Length > 0 && !server && !client)
            {
                Console.WriteLine("Usage: UsefulRunestones.Example [server PORT | client HOST:PORT]");
                return 2;
            }

            ExampleWorld.Build(withLocationInstances: !client, withPlayer: !server);
            ExampleWorld.StartPlugin();
            if (server)
            {
                ZNet.instance.StartServer(int.Parse(args[1], CultureInfo.InvariantCulture));
            }
            else if (client)
            {
                string[] address = args[1].Split(':');
                ZNet.instance.Connect(address[0], int.Parse(address[1], CultureInfo.InvariantCulture));
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.In.ReadLine()) != null;)
                {
                    lines.Add(line);
                }

                lines.Add("quit");
            }) { IsBackground = true }.Start();

            Console.WriteLine(Usage);
            while (true)
            {
                // The wait for input is the frame's pause, so frames run about fifty a second.
                FrameLoop.Step();
                if (!lines.TryTake(out string line, 20))
                {
                    continue;
                }

                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 1 && words[0] == "quit")
                {
                    return 0;
                }

                if (!RunCommand(words))
                {
                    Console.WriteLine(Usage);
                }
            }
        }

        private static bool RunCommand(string[] words)
        {
            float[] numbers = new float[2];
            if (words.Length == 2 && words[0] == "wait" && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
            {
                ExampleWorld.RunFrames((int)(seconds * 50f));
                return true;
            }

            if (words.Length < 3 || Player.m_localPlayer == null
                || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[0])
                || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[1]))
            {
                return false;
            }

            if (words[0] == "runestone" && words.Length <= 4)
            {
                Console.WriteLine($"Touched rune stone: {ExampleWorld.TouchRuneStone(numbers[0], numbers[1], words.Length == 4 ? words[3] : "")}");
                return true;
            }

            if (words[0] == "vegvisir" && words.Length == 3)
            {
                Console.WriteLine($"Touched Vegvisir: {ExampleWorld.TouchVegvisir(numbers[0], numbers[1])}");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The fixed world of the example (the README lists it). The biome of a point follows
    /// WorldGenerator's rings: Meadows within 1000 m of the centre, then BlackForest, Swamp and so on.
    /// </summary>
    public static class ExampleWorld
    {
        private static readonly Dictionary<string, MonoBehaviour> Stones = new Dictionary<string, MonoBehaviour>();

        public static void Build(bool withLocationInstances, bool withPlayer)
        {
            WorldGenerator.Initialize();
            ExpandWorldData.BiomeManager.BiomesLoaded = true;
            new GameObject("ZNet").AddComponent<ZNet>();

            ObjectDB objectDb = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            objectDb.m_StatusEffects.Add(CreateStatusEffect("CorpseRun", "$se_corpserun_name", "", 0f, 0f));
            objectDb.m_StatusEffects.Add(CreateStatusEffect("SoftDeath", "$se_softdeath_name", "", 0f, 0f));
            objectDb.m_StatusEffects.Add(CreateStatusEffect("Rested", "$se_rested_name", "", 300f, 60f));
            objectDb.m_StatusEffects.Add(CreateStatusEffect("BeltStrength", "$se_beltstrength_name", "strength", 0f, 0f));
            objectDb.m_StatusEffects.Add(CreateStatusEffect("AdrenalineRush", "$se_adrenaline_name", "strength", 0f, 0f));
            Localization.instance.AddWord("se_corpserun_name", "Corpse run");
            Localization.instance.AddWord("se_softdeath_name", "No skill drain");
            Localization.instance.AddWord("se_rested_name", "Rested");
            Localization.instance.AddWord("se_beltstrength_name", "Megingjord");
            Localization.instance.AddWord("se_adrenaline_name", "Adrenaline");

            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            scene.m_prefabs.Add(new GameObject("vfx_StaminaUpgrade"));
            scene.m_prefabs.Add(new GameObject("vfx_HealthUpgrade"));
            scene.m_prefabs.Add(new GameObject("sfx_goblin_idle"));

            ZoneSystem zoneSystem = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            // Meadows: two standing-stone instances at different distances and a ruin.
            AddLocation(zoneSystem, "StoneHenge1", withLocationInstances, "Standing stones", "", new Vector3(300f, 0f, 200f), new Vector3(-700f, 0f, 500f));
            AddLocation(zoneSystem, "CombatRuin01", withLocationInstances, "", "", new Vector3(500f, 0f, -300f));
            // BlackForest: the trader, whose pin name the default YAML sets, and Hildir's camp.
            AddLocation(zoneSystem, "Vendor_BlackForest", withLocationInstances, "", "", new Vector3(1300f, 0f, 0f));
            AddLocation(zoneSystem, "Hildir_camp", withLocationInstances, "", "", new Vector3(0f, 0f, 1500f));
            // Swamp: a crypt whose door names it.
            AddLocation(zoneSystem, "SunkenCrypt4", withLocationInstances, "", "Sunken crypt", new Vector3(2500f, 0f, 0f));

            if (withPlayer)
            {
                new GameObject("Minimap").AddComponent<Minimap>();
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            }
        }

        /// <summary>
        /// As BepInEx does: the plugin is added to a game object, so its Awake runs.
        /// </summary>
        public static UsefulRunestonesPlugin StartPlugin()
        {
            return new GameObject("BepInEx_Manager").AddComponent<UsefulRunestonesPlugin>();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                FrameLoop.Step();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The local player walks to the stone and touches it; the same place and name give the
        /// same stone again.
        /// </summary>
        public static bool TouchRuneStone(float x, float z, string locationName)
        {
            RuneStone runestone = GetStone<RuneStone>(x, z, locationName);
            runestone.m_locationName = locationName;
            return runestone.Interact(Player.m_localPlayer, false, false);
        }

        public static bool TouchVegvisir(float x, float z)
        {
            Vegvisir vegvisir = GetStone<Vegvisir>(x, z, "");
            if (vegvisir.m_locations.Count == 0)
            {
                vegvisir.m_locations.Add(new Vegvisir.VegvisirLocation { m_locationName = "StoneHenge1", m_showMap = true });
            }

            return vegvisir.Interact(Player.m_localPlayer, false, false);
        }

        private static T GetStone<T>(float x, float z, string locationName) where T : MonoBehaviour, new()
        {
            Vector3 position = new Vector3(x, 0f, z);
            Player.m_localPlayer.transform.position = position;
            // As a walk to the stone would, a frame passes first, so a server hears the position.
            RunFrames(1);
            string key = typeof(T).Name + position + locationName;
            if (!Stones.TryGetValue(key, out MonoBehaviour stone))
            {
                stone = new GameObject(typeof(T).Name).AddComponent<T>();
                stone.transform.position = position;
                Stones[key] = stone;
            }

            return (T)stone;
        }

        private static StatusEffect CreateStatusEffect(string name, string displayName, string category, float ttl, float cooldown)
        {
            return new StatusEffect { name = name, m_name = displayName, m_category = category, m_ttl = ttl, m_cooldown = cooldown };
        }

        private static void AddLocation(ZoneSystem zoneSystem, string prefabName, bool withInstances, string discoverLabel, string enterText, params Vector3[] positions)
        {
            GameObject prefab = new GameObject(prefabName);
            if (discoverLabel.Length > 0)
            {
                prefab.AddComponent<Location>().m_discoverLabel = discoverLabel;
            }

            if (enterText.Length > 0)
            {
                GameObject door = new GameObject("Teleport");
                door.transform.parent = prefab.transform;
                door.AddComponent<Teleport>().m_enterText = enterText;
            }

            ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation { m_prefabName = prefabName, m_prefab = new SoftReference<GameObject>(prefab) };
            zoneSystem.m_locations.Add(location);
            foreach (Vector3 position in withInstances ? positions : new Vector3[0])
            {
                zoneSystem.m_locationInstances[position] = new ZoneSystem.LocationInstance { m_location = location, m_position = position };
            }
        }
    }
}
