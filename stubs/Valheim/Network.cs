// Stand-in for Valheim's networking classes: ZDOID, ZDO, ZDOMan, ZNetView and the stable string hash
// (game stand-in; see README). One process plays every peer: the host switches ValheimHost.SessionID.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that depends only on the characters (FNV-1a over UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }

            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public uint ID => m_id;

    public bool Equals(ZDOID other)
    {
        return m_userID == other.m_userID && m_id == other.m_id;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ (int)m_id;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return m_userID + ":" + m_id;
    }
}

/// <summary>A networked object's data: pose, prefab, owner and values by key.</summary>
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Solid
    }

    public ZDOID m_uid;

    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;

    /// <summary>Whether a world save keeps this ZDO (the view's m_persistent).</summary>
    internal bool Persistent;

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public void Set(string name, bool value)
    {
        m_values[name] = value;
    }

    public void Set(string name, int value)
    {
        m_values[name] = value;
    }

    public void Set(string name, long value)
    {
        m_values[name] = value;
    }

    public void Set(string name, float value)
    {
        m_values[name] = value;
    }

    public void Set(string name, string value)
    {
        m_values[name] = value;
    }

    public void Set(string name, ZDOID value)
    {
        m_values[name] = value;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return m_values.TryGetValue(name, out object value) && value is bool b ? b : defaultValue;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_values.TryGetValue(name, out object value) && value is int i ? i : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return m_values.TryGetValue(name, out object value) && value is long l ? l : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_values.TryGetValue(name, out object value) && value is float f ? f : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_values.TryGetValue(name, out object value) && value is string s ? s : defaultValue;
    }

    public ZDOID GetZDOID(string name)
    {
        return m_values.TryGetValue(name, out object value) && value is ZDOID id ? id : ZDOID.None;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    /// <summary>A copy with the same id and data, as a world save keeps it.</summary>
    internal ZDO Clone()
    {
        ZDO copy = new ZDO(m_uid)
        {
            m_position = m_position,
            m_rotation = m_rotation,
            m_prefab = m_prefab,
            m_owner = m_owner,
            Persistent = Persistent
        };
        foreach (KeyValuePair<string, object> entry in m_values)
        {
            copy.m_values[entry.Key] = entry.Value;
        }

        return copy;
    }
}

/// <summary>Keeps the world's ZDOs by id. Exists while a world runs.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public static long GetSessionID()
    {
        return ValheimHost.SessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long session = GetSessionID();
        ZDO zdo = new ZDO(new ZDOID(session, m_nextUid++));
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(session);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }

    internal List<ZDO> GetAllZDOs()
    {
        return new List<ZDO>(m_objectsByID.Values);
    }

    /// <summary>Adds a loaded ZDO; new ids keep counting past it.</summary>
    internal void AddZDO(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        if (zdo.m_uid.ID >= m_nextUid)
        {
            m_nextUid = zdo.m_uid.ID + 1u;
        }
    }
}

/// <summary>
/// An object's network view. In a running world it gets a ZDO in Awake (owned by the local session, or
/// the ZDO handed over by a world load) and registers as that ZDO's instance in ZNetScene; woken with
/// no world running, it removes itself.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public bool m_persistent;
    public ZDO.ObjectType m_type;

    /// <summary>Set by the host while a saved ZDO's prefab is instantiated; the matching view takes it.</summary>
    internal static ZDO s_loadingZDO;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            Destroy(this);
            return;
        }

        int prefabHash = GetPrefabName(gameObject.name).GetStableHashCode();
        if (s_loadingZDO != null && s_loadingZDO.GetPrefab() == prefabHash)
        {
            m_zdo = s_loadingZDO;
            s_loadingZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabHash);
            m_zdo.SetRotation(transform.rotation);
        }

        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    /// <summary>Leaves the scene; the ZDO stays set, so the object's other OnDestroy calls can still write it.</summary>
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    /// <summary>The prefab name of an instance: its name without the "(Clone)" suffixes.</summary>
    internal static string GetPrefabName(string name)
    {
        while (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length);
        }

        return name;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null)
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    internal void ResetZDO()
    {
        m_zdo = null;
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);
    }

    /// <summary>Goes to the ZDO's owner, as the game routes it.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);
    }

    /// <summary>
    /// Every peer is this process, so the call reaches this view's handler at once, run as the target
    /// peer (the local one for Everybody) with the caller's session id as the sender.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null)
        {
            Debug.LogWarning("ZNetView.InvokeRPC '" + method + "' on a view without ZDO: " + name);
            return;
        }

        if (m_functions.TryGetValue(method, out Action<long, object[]> handler))
        {
            long sender = ZDOMan.GetSessionID();
            ValheimHost.SessionID = targetID == Everybody ? sender : targetID;
            try
            {
                handler(sender, parameters);
            }
            finally
            {
                ValheimHost.SessionID = sender;
            }
        }
    }
}
