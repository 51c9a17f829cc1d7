// Stand-in for the game's networking (ZNetScene, ZNetView, ZDO, ZDOVars, ZDOID): one local peer
// owns every object it creates; an RPC runs the named handler on the object at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same string gives the same hash in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in str)
                hash = (hash ^ c) * 16777619u;
            return (int)hash;
        }
    }
}

public struct ZDOID
{
    public static ZDOID None => default;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheated".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>An object's networked values, typed, under int keys; string keys are hashed.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> _values = new();

    public long m_owner = ZNetView.LocalPeer;

    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, object value) => _values[hash] = value;

    private T Get<T>(int hash, T defaultValue) =>
        _values.TryGetValue(hash, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public const long LocalPeer = 1;

    /// <summary>While set, a waking view gets no ZDO; the spawner gives it one when the object is ready.</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (!m_forceDisableInit)
            m_zdo = new ZDO();
    }

    internal void Init() => m_zdo ??= new ZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == LocalPeer;

    public void ClaimOwnership()
    {
        if (m_zdo != null)
            m_zdo.m_owner = LocalPeer;
    }

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", string.Empty);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Runs the first handler of that name on the object's components, sent by the local peer.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = LocalPeer;
        parameters.CopyTo(args, 1);
        foreach (var component in gameObject.GetComponents<MonoBehaviour>())
        {
            var handler = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (handler == null)
                continue;
            handler.Invoke(component, args);
            return;
        }
    }

    internal void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    /// <summary>Removes a networked object for every peer.</summary>
    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.ResetZDO();
        Object.Destroy(go);
    }
}
