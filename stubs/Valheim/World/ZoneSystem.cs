// Stand-in for the game itself: ZoneSystem, the world's 64 m zones, ground height (a flat world with one lake, shaped
// by terrain edits), the water level, the global keys and the (absent) locations.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex
    {
        public Vector2s m_sector;
        public SectorIndex(Vector2s sector) { m_sector = sector; }
    }

    public struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance { get; private set; }

    public float m_zoneSize = 64f;
    public int m_activeArea = 2;
    public float m_waterLevel = -10f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
        Physics.GroundHeight = (x, z) => GetGroundHeight(new Vector3(x, 0f, z)); // rays meet the terrain as edited
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void Update()
    {
    }

    public static Vector2s GetZone(Vector3 point)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector2s(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public static Vector3 GetZonePos(Vector2s zone)
    {
        float size = instance != null ? instance.m_zoneSize : 64f;
        return new Vector3(zone.x * size, 0f, zone.y * size);
    }

    public bool IsZoneLoaded(Vector2s zone) => true;

    private bool PokeLocalZone(Vector2s zone) => true;

    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool classic)
    {
        int dx = zone.x - center.x, dy = zone.y - center.y;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>Height of the ground (the terrain) under the point.</summary>
    public float GetGroundHeight(Vector3 point) => Heightmap.FindHeightmap(point).GetWorldHeight(point);

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = GetGroundHeight(point);
        return true;
    }

    /// <summary>Height of what one can stand on: the ground (pieces are not counted here).</summary>
    public float GetSolidHeight(Vector3 point) => GetGroundHeight(point);

    public bool GetSolidHeight(Vector3 point, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(point);
        return true;
    }

    public bool IsLava(Vector3 point, bool defaultIfNoHeightmap = false) => false;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    /// <summary>The world has no generated locations.</summary>
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        return false;
    }
}
