/*
 * Puts one postfix on the Damage methods of trees, logs, both rock kinds, destructibles and
 * building pieces. When a hit's attacker is the local player, the struck object and hit point are
 * passed to VikingNpc.OnOwnerHit; a null hit, a null object or any other attacker is ignored.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimNpc;

// Удар локального игрока по дереву, бревну, руде, разрушаемому предмету или детали
// постройки передаётся викингам: они могут повторить его работу.
[HarmonyPatch]
internal static class MimicHitPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(TreeBase), "Damage");
        yield return AccessTools.Method(typeof(TreeLog), "Damage");
        yield return AccessTools.Method(typeof(MineRock), "Damage");
        yield return AccessTools.Method(typeof(MineRock5), "Damage");
        yield return AccessTools.Method(typeof(Destructible), "Damage");
        yield return AccessTools.Method(typeof(WearNTear), "Damage");
    }

    private static void Postfix(MonoBehaviour __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        if (player == null || hit == null || __instance == null
            || hit.GetAttacker() != player) return;
        VikingNpc.OnOwnerHit(player, __instance, hit.m_point);
    }
}
