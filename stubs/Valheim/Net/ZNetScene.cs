// Stand-in for the game itself: ZNetScene, the registry of network prefabs (by name and hash) and of the live
// instances of network objects; each frame it brings up objects for ZDOs that have none and forgets destroyed ones.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    private void Awake()
    {
        instance = this;
        // Unlike the game, which files both m_prefabs and m_nonNetViewPrefabs under their name
        // hashes, this stub registers only m_prefabs, so GetPrefab never finds a prefab that is
        // listed only in m_nonNetViewPrefabs.
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void Update()
    {
        CreateDestroyObjects();
        SyncPositions();
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
            return prefab;
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = p;
                return p;
            }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) return null;
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, view))
            m_instances.Remove(zdo);
    }

    /// <summary>Destroys a network object: its ZDO and its GameObject.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>The whole world is loaded around the player here.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    }

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return System.Math.Abs(zone.x - refCenterZone.x) <= area && System.Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
            if (zdo.IsValid() && FindInstance(zdo) == null)
                CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects)
            if (zdo.IsValid() && FindInstance(zdo) == null)
                CreateObject(zdo);
    }

    private ZNetView CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        ZNetView.s_useZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_useZDO = null;
        return go.GetComponent<ZNetView>();
    }

    /// <summary>Forgets instances whose GameObject is gone and removes objects whose ZDO was destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // Unlike the game, which also unloads instances whose ZDO has dropped out of the near and
        // distant lists, this stub ignores both lists and unloads an instance only when its
        // GameObject is gone or its ZDO is invalid.
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (pair.Value == null || !pair.Key.IsValid())
                m_tempRemoved.Add(pair.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null)
                Object.Destroy(view.gameObject);
        }
    }

    /// <summary>Writes where the owned objects stand into their ZDOs (what ZSyncTransform does in the game).</summary>
    private void SyncPositions()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Value == null || !pair.Key.IsOwner()) continue;
            Transform t = pair.Value.transform;
            if (pair.Key.GetPosition() != t.position) pair.Key.SetPosition(t.position);
            if (pair.Key.GetRotation() != t.rotation) pair.Key.SetRotation(t.rotation);
        }
    }
}
