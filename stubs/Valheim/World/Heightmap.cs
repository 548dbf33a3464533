// Stand-in for the game itself: Heightmap, one 64 m square of terrain per zone, made when first asked for. Its vertices
// take the world's height from WorldGenerator (flat at 0 but for the lake); the TerrainComp of a square (made on demand)
// holds the edits that raise, lower or paint (till) it.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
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
        All = 895,
    }

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);

    private static readonly Dictionary<Vector2s, Heightmap> s_heightmaps = new Dictionary<Vector2s, Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    internal TerrainComp m_terrainComp;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        if (s_heightmaps.TryGetValue(zone, out Heightmap hm) && hm != null)
            return hm;
        GameObject go = new GameObject("Heightmap");
        go.transform.position = ZoneSystem.GetZonePos(zone);
        hm = go.AddComponent<Heightmap>();
        s_heightmaps[zone] = hm;
        return hm;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        float size = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneSize : 64f;
        int span = Mathf.CeilToInt(radius / size) + 1;
        Vector2s center = ZoneSystem.GetZone(point);
        for (int dy = -span; dy <= span; dy++)
            for (int dx = -span; dx <= span; dx++)
            {
                Vector3 zonePos = ZoneSystem.GetZonePos(new Vector2s(center.x + dx, center.y + dy));
                float gx = Mathf.Max(Mathf.Abs(point.x - zonePos.x) - size / 2f, 0f);
                float gz = Mathf.Max(Mathf.Abs(point.z - zonePos.z) - size / 2f, 0f);
                if (gx * gx + gz * gz <= radius * radius)
                    heightmaps.Add(FindHeightmap(zonePos));
            }
    }

    /// <summary>Height of a vertex, relative to the square's own height: the generated ground plus the edits.</summary>
    public float GetHeight(int x, int y)
    {
        Vector3 vertex = VertexMaskToWorld(x, y);
        float height = (WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(vertex.x, vertex.z) : 0f) - transform.position.y;
        if (m_terrainComp == null) return height;
        int index = y * (m_width + 1) + x;
        if (index < 0 || index >= m_terrainComp.m_levelDelta.Length) return height;
        return height + m_terrainComp.m_levelDelta[index] + m_terrainComp.m_smoothDelta[index];
    }

    /// <summary>Height of the ground at a world point: the nearest vertex.</summary>
    public float GetWorldHeight(Vector3 point)
    {
        WorldToVertex(point, out int x, out int y);
        return transform.position.y + GetHeight(x, y);
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.Clamp(Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2, 0, m_width);
        y = Mathf.Clamp(Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2, 0, m_width);
    }

    public Vector3 VertexMaskToWorld(int x, int y)
    {
        Vector3 p = transform.position;
        return new Vector3(p.x + (x - m_width / 2) * m_scale, p.y, p.z + (y - m_width / 2) * m_scale);
    }

    /// <summary>The square's paint (dirt, cultivated, paved) per vertex, or null while nothing was painted.</summary>
    public Texture2D GetPaintMask()
    {
        if (m_terrainComp == null) return null;
        var mask = new Texture2D(m_width + 1, m_width + 1);
        mask.SetPixels(m_terrainComp.m_paintMask);
        return mask;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        if (m_terrainComp == null) return false;
        WorldToVertex(worldPos, out int x, out int y);
        return m_terrainComp.m_paintMask[y * (m_width + 1) + x].g > 0.5f;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp != null) return m_terrainComp;
        GameObject go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        m_terrainComp = go.AddComponent<TerrainComp>();
        m_terrainComp.Initialize(this);
        return m_terrainComp;
    }

    /// <summary>Asks the square to rebuild after an edit (there is no mesh to rebuild here).</summary>
    public void Poke(int delay, bool delayed)
    {
    }
}

/// <summary>The terrain edits of one Heightmap square.</summary>
public class TerrainComp : MonoBehaviour
{
    private bool m_initialized;
    internal float[] m_levelDelta = new float[0];
    internal float[] m_smoothDelta = new float[0];
    private bool[] m_modifiedHeight = new bool[0];
    private bool[] m_modifiedPaint = new bool[0];
    internal Color[] m_paintMask = new Color[0];
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private Heightmap m_hmap;

    internal void Initialize(Heightmap hmap)
    {
        m_hmap = hmap;
        int count = (hmap.m_width + 1) * (hmap.m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        m_initialized = true;
    }

    /// <summary>Paints the vertices within radius of center (XZ) with paint, as one operation.</summary>
    internal void PaintCleared(Vector3 center, float radius, Color paint)
    {
        int verts = m_hmap.m_width + 1;
        for (int y = 0; y < verts; y++)
            for (int x = 0; x < verts; x++)
            {
                Vector3 at = m_hmap.VertexMaskToWorld(x, y);
                if (Utils.DistanceXZ(at, center) > radius) continue;
                m_paintMask[y * verts + x] = paint;
                m_modifiedPaint[y * verts + x] = true;
            }
        m_operations++;
        m_lastOpPoint = center;
        m_lastOpRadius = radius;
        Save(false);
    }

    private void Save(bool delayed)
    {
    }
}
