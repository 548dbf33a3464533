using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Lets hired vikings pass through tamed creatures by ignoring collisions between a viking's capsule
/// and the tamed creature's solid colliders. Pairs already handled are remembered, and the scan runs
/// every few seconds only while the option is on.
/// </summary>
internal static class TamedPassThrough
{
    private static readonly HashSet<long> s_done = new();
    private static readonly List<Character> s_tamed = new();
    private static float s_at;

    internal static void Update()
    {
        if (!Plugin.NpcPassThroughTamed.Value || Time.time < s_at) return;
        s_at = Time.time + 3f;
        // Past 50000 remembered pairs the set is emptied, so every pair is handled again on the
        // next scan.
        if (s_done.Count > 50000) s_done.Clear();
        s_tamed.Clear();
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsPlayer() && c.IsTamed() && !VikingNpc.TryGet(c, out _)) s_tamed.Add(c);
        if (s_tamed.Count == 0) return;
        foreach (VikingNpc n in VikingNpc.All)
        {
            Collider body = n != null ? n.GetComponent<CapsuleCollider>() : null;
            if (body == null) continue;
            foreach (Character c in s_tamed)
            {
                // The capsule id fills the high 32 bits. The uint cast keeps a negative creature
                // id from sign-extending over them.
                long key = ((long)body.GetInstanceID() << 32) ^ (uint)c.GetInstanceID();
                if (!s_done.Add(key)) continue;
                foreach (Collider col in c.GetComponentsInChildren<Collider>())
                    if (col != null && !col.isTrigger) Physics.IgnoreCollision(body, col, true);
            }
        }
    }
}
