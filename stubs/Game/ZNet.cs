// Stand-in for the game: the network layer for one local peer: ZDO values, net views with local RPCs, the prefab scene and global keys.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A networked object's saved values, kept locally and keyed by stable hash.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner = ZNetView.LocalPeer;

    /// <summary>Hands the object to another peer (a new ZDO belongs to the local one).</summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner == ZNetView.LocalPeer;
    }

    public void Set(int hash, int value)
    {
        m_values[hash] = value;
    }

    public void Set(int hash, float value)
    {
        m_values[hash] = value;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_values.TryGetValue(hash, out object value) && value is int result ? result : defaultValue;
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_values.TryGetValue(hash, out object value) && value is float result ? result : defaultValue;
    }
}

/// <summary>The ZDO keys the game uses.</summary>
public static class ZDOVars
{
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>Gives its object a ZDO when it wakes (unless m_forceDisableInit is set) and runs RPCs locally.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while ghosts and templates are made: views that wake meanwhile get no ZDO.</summary>
    public static bool m_forceDisableInit;
    public static long Everybody = 0L;
    internal const long LocalPeer = 1L;

    private ZDO m_zdo;
    private Dictionary<int, Action<long, object[]>> m_functions;

    private void Awake()
    {
        // Made here, not in initializers, so a copied view never shares its original's data.
        m_functions = new Dictionary<int, Action<long, object[]>>();
        m_zdo = m_forceDisableInit ? null : new ZDO();
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    /// <summary>Whether the local peer owns the object's ZDO.</summary>
    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        if (m_functions == null)
        {
            m_functions = new Dictionary<int, Action<long, object[]>>();
        }
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T)p[0], (U)p[1], (V)p[2], (B)p[3]);
    }

    /// <summary>Runs the local handler at once: the local peer is every target.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            Debug.LogWarning("Missing ZDO for RPC " + method + " on " + name);
            return;
        }
        if (m_functions != null && m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> handler))
        {
            handler(LocalPeer, parameters);
        }
    }
}

/// <summary>Holds every networked prefab by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab = m_prefabs.Find(p => p && p.name == name);
        return prefab ? prefab : m_nonNetViewPrefabs.Find(p => p && p.name == name);
    }
}

/// <summary>World settings switched on by the world's global keys.</summary>
public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost
}

/// <summary>Keeps the world's global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key);
    }

    public void SetGlobalKey(GlobalKeys key)
    {
        m_globalKeys.Add(key);
    }

    public void RemoveGlobalKey(GlobalKeys key)
    {
        m_globalKeys.Remove(key);
    }
}
