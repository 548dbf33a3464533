// Stand-in for the game itself: ZDOMan, the in-memory store of every network object's ZDO in this single-player world.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private static readonly long s_sessionID = 1000001L;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private float m_releaseTimer;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>All ZDOs of a prefab; the store is in memory, so one call finishes the walk.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index == 0)
            zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = 1;
        return true;
    }


    /// <summary>The objects the player's area loads: in this single-player world, every object.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        sectorObjects.AddRange(m_objectsByID.Values);
    }

    private void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (!visited.Add(new ZoneSystem.SectorIndex(sector)))
            return;
        foreach (ZDO zdo in m_objectsByID.Values)
            if (ZoneSystem.GetZone(zdo.GetPosition()) == sector)
                objects.Add(zdo);
    }

    private bool IsInPeerActiveArea(Vector3 point, long uid) => false;

    internal void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
    }

    /// <summary>Takes the objects around the given session's position that nobody owns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (!zdo.HasOwner())
                zdo.SetOwner(uid);
    }
}
