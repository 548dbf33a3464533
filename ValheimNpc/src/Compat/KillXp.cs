using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>Смерть существа. Мирный викинг, убитый игроком, стоит доверия (TrustKill). Убийство нанятым викингом:
/// опыт убийце (по силе жертвы, с множителем XpMultiplier), счёт убийств и доли опыта тем, кто бил вместе с ним.</summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class KillXpPatch
{
    private static void Prefix(Character __instance)
    {
        // Only peaceful, non-outlaw vikings cost trust, and only when a player struck last.
        if (VikingNpc.TryGet(__instance, out VikingNpc victim) && !victim.IsHostile() && !victim.IsOutlaw()
            && __instance.GetLastHit()?.GetAttacker() is Player player)
            Reputation.Change(player, Plugin.TrustKill.Value, "$vnpc_reason_kill");
        // XP is paid only for non-viking, non-player victims whose last hit came from a hired
        // viking.
        if (__instance.IsPlayer() || VikingNpc.IsViking(__instance)
            || !(__instance.GetLastHit()?.GetAttacker() is Character attacker)
            || !VikingNpc.TryGet(attacker, out VikingNpc killer) || !killer.IsHired())
            return;
        // A victim with 200 max health gives 20 times XpMultiplier, never below 1 before the
        // multiplier.
        float fullXp = Mathf.Max(1f, __instance.GetMaxHealth() / 10f) * Plugin.XpMultiplier.Value;
        killer.NetView.InvokeRPC("VNPC_AddXp", Mathf.Max(1, Mathf.RoundToInt(fullXp)));
        killer.NetView.InvokeRPC("VNPC_AddKill", __instance.IsBoss());
        KillShare.Share(__instance, killer, fullXp);
    }
}
