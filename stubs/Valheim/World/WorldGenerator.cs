// Stand-in for the game itself: WorldGenerator, which answers the biome in rings and height 0 everywhere but the lake
// (WorldGenerator.Water.cs).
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

    // The rings of biomes, 1000 m wide each, from the world's centre outwards.
    private static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
    };

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>The biome by distance from the centre: the rings, then Ashlands in the south and Deep North in the north
    /// up to 10000 m, then Ocean.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        int ring = Mathf.FloorToInt(distance / 1000f);
        if (ring < Rings.Length) return Rings[ring];
        if (distance < 10000f) return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        return Heightmap.Biome.Ocean;
    }

    public float GetHeight(float wx, float wy) => LakeHeight(wx, wy);
}
