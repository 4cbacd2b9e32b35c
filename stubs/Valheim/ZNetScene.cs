// Stand-in for Valheim's ZNetScene: the networked prefabs by name hash and the live instance of each
// ZDO (game stand-in; see README).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps networked prefabs by the stable hash of their names, filled in Awake from m_prefabs, and
/// maps each ZDO to its live ZNetView through AddInstance and RemoveInstance, so FindInstance and
/// FindView can resolve a ZDO to its object and Destroy can drop that link first.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindView(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>Destroys the object; its ZDO goes too when this session owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.GetOwner() == ZDOMan.GetSessionID() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
        {
            m_instances.Remove(zdo);
        }
    }

    internal ZNetView FindView(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    internal List<ZNetView> GetInstances()
    {
        return new List<ZNetView>(m_instances.Values);
    }

    /// <summary>True for a registered prefab or an object inside one.</summary>
    internal bool IsPrefabObject(GameObject go)
    {
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            if (m_namedPrefabs.TryGetValue(ZNetView.GetPrefabName(t.name).GetStableHashCode(), out GameObject prefab)
                && ReferenceEquals(prefab, t.gameObject))
            {
                return true;
            }
        }

        return false;
    }
}
