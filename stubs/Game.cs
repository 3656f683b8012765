/*
 * Stand-in for the game's own assembly, which can't run here. It keeps only the classes and
 * members that the add-on calls, in the global namespace as the game has them, plus the few that
 * the example host needs to build a small world: rune stones and Vegvisirs that can be touched,
 * players with their status effects, the object and prefab databases, location instances, a world
 * whose biome follows its rings (see README), the minimap's pins and the localization. What it
 * shows a player (pins, status effects, spawned prefabs, messages) it prints to the console.
 * Networking lives in GameNetwork.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the UTF-16 code units: the same number in every process, unlike
    /// string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char ch in text)
            {
                hash = (hash ^ ch) * 16777619;
            }

            return (int)hash;
        }
    }
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    private static long _nextPlayerId;

    public static Player m_localPlayer;

    private readonly long m_playerID = System.Threading.Interlocked.Increment(ref _nextPlayerId);
    private readonly SEMan m_seman = new SEMan();
    public float m_timeSinceDeath = 0f;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    /// <summary>
    /// Ends the penalty that follows a recent death.
    /// </summary>
    public void ClearHardDeath()
    {
        m_timeSinceDeath = 999999f;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"[Message {type}] {msg}");
    }
}

public static class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public float m_ttl;
    public float m_cooldown;
    public float m_time;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    /// <summary>
    /// Sets how long the effect has run; it ends when that reaches m_ttl.
    /// </summary>
    public void SetDuration(float time)
    {
        m_time = time;
        Console.WriteLine($"[Status] {name} lasts {m_ttl - m_time:0.#}s");
    }

    internal StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.name = name;
        return copy;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// Adds a copy of the definition, as the game instantiates one; null when an effect with the
    /// same name is active already.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        if (GetStatusEffect(statusEffect.NameHash()) != null)
        {
            return null;
        }

        StatusEffect instance = statusEffect.Clone();
        instance.m_time = 0f;
        m_statusEffects.Add(instance);
        Console.WriteLine($"[Status] + {instance.name}");
        return instance;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet = false)
    {
        if (!m_statusEffects.Remove(statusEffect))
        {
            return false;
        }

        Console.WriteLine($"[Status] - {statusEffect.name}");
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToList())
        {
            RemoveStatusEffect(statusEffect, quiet);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(prefab => prefab.name == name);
    }

    /// <summary>
    /// Places a copy of the prefab; the stand-in has no renderer, so it prints it.
    /// </summary>
    public GameObject SpawnObject(Vector3 position, Quaternion rotation, GameObject prefab)
    {
        GameObject spawned = new GameObject(prefab.name + "(Clone)");
        spawned.transform.position = position;
        spawned.transform.rotation = rotation;
        Console.WriteLine($"[Spawn] {spawned.name} at {position}");
        return spawned;
    }
}

/// <summary>
/// A reference to a prefab that is loaded on demand; Asset is there only while it is loaded.
/// </summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_asset;
    private int m_loadCount;

    public SoftReference(T asset)
    {
        m_asset = asset;
    }

    public bool IsValid => m_asset != null;
    public string name => m_asset?.name ?? "";
    public T Asset => m_loadCount > 0 ? m_asset : null;

    public void Load()
    {
        m_loadCount++;
    }

    public void Release()
    {
        m_loadCount = Math.Max(0, m_loadCount - 1);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector3, LocationInstance> m_locationInstances = new Dictionary<Vector3, LocationInstance>();

    private void Awake()
    {
        instance = this;
    }

    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }
}

public class Location : MonoBehaviour
{
    public string m_discoverLabel = "";
}

public class Teleport : MonoBehaviour
{
    public string m_enterText = "";
}

public class BossStone : MonoBehaviour
{
}

public class RuneStone : MonoBehaviour
{
    public string m_locationName = "";

    /// <summary>
    /// A hold does nothing; a plain touch reads the stone. Not inlined, so a patch always runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold;
    }
}

public class Vegvisir : MonoBehaviour
{
    public List<VegvisirLocation> m_locations = new List<VegvisirLocation>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold;
    }

    [Serializable]
    public class VegvisirLocation
    {
        public string m_locationName = "";
        public bool m_showMap = true;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    /// <summary>
    /// The stand-in keeps no terrain, so no heightmap is ever found under a point.
    /// </summary>
    public static Biome FindBiome(Vector3 point)
    {
        return Biome.None;
    }
}

public class WorldGenerator
{
    /// <summary>
    /// Rings of 1000 m from the centre, inner to outer; past the last ring lies the ocean.
    /// </summary>
    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public static WorldGenerator instance;

    public static void Initialize()
    {
        instance = new WorldGenerator();
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int ring = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1000.0);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    /// <summary>
    /// Adds the pin unless the same one is on the map already, and prints it either way.
    /// </summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        bool known = m_pins.Any(pin => pin.m_type == type && pin.m_name == name && Utils.DistanceXZ(pin.m_pos, pos) < 1f);
        if (!known)
        {
            m_pins.Add(new PinData { m_name = name, m_type = type, m_pos = pos });
        }

        Console.WriteLine($"[Pin] {(known ? "already on the map" : "added")}: {name} ({type}) at {pos}");
        return !known;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>
    /// Replaces each $token that has a translation; other text is given back as it is.
    /// </summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}
