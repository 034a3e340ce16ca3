// Stand-in for the game: the types the plugins read and patch, each with plain fields that the host fills.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public bool m_unique;
        public int m_quantity;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
    }
}

/// <summary>An asset by reference: made to an asset, valid even where that asset is missing; empty, not valid.</summary>
public struct SoftReference<T> where T : class
{
    private readonly T m_asset;
    private bool m_loaded;

    public SoftReference(T asset)
    {
        m_asset = asset;
        m_loaded = false;
        IsValid = true;
    }

    public bool IsValid { get; }

    /// <summary>Only between Load and Release.</summary>
    public T Asset => m_loaded ? m_asset : null;

    public void Load() => m_loaded = true;

    public void Release() => m_loaded = false;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops;
    public float m_respawnTimeMinutes;

    private void Awake()
    {
    }
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public bool m_questItem;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class CreatureSpawner : MonoBehaviour
{
    public float m_respawnTimeMinuts;

    private void Awake()
    {
    }
}

/// <summary>One networked object of the world: its prefab, its owner's session and its values by name hash.</summary>
public class ZDO
{
    private readonly int m_prefab;
    private readonly Dictionary<int, long> m_values = new Dictionary<int, long>();
    private long m_owner;

    public ZDO(int prefab)
    {
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.instance.m_sessionID;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool GetBool(int hash, bool defaultValue) => m_values.TryGetValue(hash, out long value) ? value != 0L : defaultValue;

    public long GetLong(int hash, long defaultValue) => m_values.TryGetValue(hash, out long value) ? value : defaultValue;

    public void Set(int hash, bool value) => m_values[hash] = value ? 1L : 0L;

    public void Set(int hash, long value) => m_values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
}

/// <summary>The loaded world's ZDOs, which the host adds, and this machine's session.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    public readonly long m_sessionID;
    public readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Chosen by the host before the network starts.</summary>
    public static bool m_isServer;

    /// <summary>The world's network time.</summary>
    private readonly DateTime m_netTime = new DateTime(2026, 1, 1);

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => m_isServer;

    public DateTime GetTime() => m_netTime;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>Drops the "(Clone)" that the engine adds to a copy's name.</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        int hash = 5381;
        foreach (char c in text)
        {
            hash = hash * 33 ^ c;
        }

        return hash;
    }
}
