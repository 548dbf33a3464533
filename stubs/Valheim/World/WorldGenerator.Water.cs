// Stand-in for the game itself: the world's one stretch of water, a round lake whose ground goes below the water level
// (ZoneSystem.m_waterLevel) away from the origin; around it the world stays flat at height 0.
using UnityEngine;

public partial class WorldGenerator
{
    /// <summary>The lake's centre; its bed is flat within BedRadius, the shore rises to 0 at ShoreRadius.</summary>
    private static readonly Vector3 LakeCenter = new Vector3(600f, 0f, 900f);
    private const float BedRadius = 50f;
    private const float ShoreRadius = 90f;
    private const float BedHeight = -14f;

    /// <summary>Ground height of the world as generated (before terrain edits): the lake's bowl, else 0.</summary>
    private static float LakeHeight(float wx, float wz)
    {
        float distance = new Vector2(wx - LakeCenter.x, wz - LakeCenter.z).magnitude;
        if (distance >= ShoreRadius) return 0f;
        if (distance <= BedRadius) return BedHeight;
        return Mathf.Lerp(BedHeight, 0f, (distance - BedRadius) / (ShoreRadius - BedRadius));
    }
}
