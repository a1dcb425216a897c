// Stand-in for the game's network layer (ZNet, ZNetView, ZDO, ZNetScene) and small helpers
// (StringExtensionMethods, Utils): not the game. There is one peer; a ZDO stores values by hash
// and knows its owner; ZNet's time follows the host's clock and can jump, as after a sleep.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long LocalUid = new System.Random().NextInt64(1, long.MaxValue);

    /// <summary>Whether this peer is the server; a single player game is its own server.</summary>
    public bool m_isServer = true;

    /// <summary>Net time in seconds when the host's clock stood at zero; worlds start at 2040 s.</summary>
    private double m_netTimeStart = 2040.0;

    private void Awake() => instance = this;

    public static long GetUID() => LocalUid;

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTimeStart + Time.timeAsDouble;

    public DateTime GetTime() => new(TimeSpan.FromSeconds(GetTimeSeconds()).Ticks);

    public void SetNetTime(double time) => m_netTimeStart = time - Time.timeAsDouble;
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, int> m_ints = new();
    private long m_owner;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the game makes a placement ghost, whose view gets no ZDO.</summary>
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null && this;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The name of the prefab that an object was made from: "(Clone)" and the like cut off.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut < 0 ? name : name[..cut].TrimEnd();
    }
}
