/*
 * Lets a hired viking stand in hearth fire unharmed: an area hit whose source sits under a
 * Fireplace is skipped for that character and reports no hit, while any other hit runs the game's
 * own code.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Огонь очага не жжёт нанятого викинга, стоящего у него.
[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class HearthFireSafetyPatch
{
    private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
    {
        var go = collider != null ? Projectile.FindHitObject(collider) : null;
        var character = go != null ? go.GetComponent<Character>() : null;
        if (character == null || !VikingNpc.TryGet(character, out VikingNpc npc) || !npc.IsHired()
            || __instance.GetComponentInParent<Fireplace>() == null)
            return true;
        __result = false;
        return false;
    }
}
