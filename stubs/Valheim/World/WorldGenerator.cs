// Stand-in for the game itself: WorldGenerator, which in this flat world answers Meadows and height 0 everywhere but the
// lake (WorldGenerator.Water.cs).
using UnityEngine;

/// <summary>The loaded world's name and seed.</summary>
public class World
{
    public string m_name = "Midgard";
    public int m_seed = 20260101;
    public long m_uid = 20260101L;
}

public partial class WorldGenerator
{
    public static WorldGenerator instance { get; private set; }

    public World m_world;

    public WorldGenerator(World world)
    {
        instance = this;
        m_world = world;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy) => Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) => LakeHeight(wx, wy);
}
