using HarmonyLib;

namespace ValheimNpc;

/// <summary>Удар игрока: его викинги берут ту же цель (VNPC_Focus), на выстрел лучник отзывается.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class OwnerAttackPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        // Reacts only to hits whose attacker is a Player. A null hit, or a player hitting himself,
        // is ignored.
        if (!(hit?.GetAttacker() is Player player) || __instance == player) return;
        VikingNpc.OnOwnerAttacked(player, __instance);
        // A ranged hit gets both calls, with the general attack reaction first.
        if (hit.m_ranged) VikingNpc.OnOwnerRangedHit(player, __instance);
    }
}

/// <summary>Удар викинга по шатающейся цели добивает сильнее; падение игрока викинги замечают вслух.</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class StaggerAndFallPatch
{
    /// <summary>
    /// As a prefix this runs before RPC_Damage applies the hit, so FinishStaggered sees the hit
    /// before any damage is dealt.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit) => VikingNpc.FinishStaggered(__instance, hit);

    private static void Postfix(Character __instance, HitData hit)
    {
        // Fall damage to a player only. GetTotalDamage is read after the original method has run.
        if (__instance is Player player && hit != null && hit.m_hitType == HitData.HitType.Fall)
            VikingNpc.OnOwnerFell(player, hit.GetTotalDamage());
    }
}

/// <summary>Каждый выпущенный снаряд на учёте: от летящего в него викинг уворачивается.</summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class ProjectileNotePatch
{
    private static void Postfix(Projectile __instance) => VikingNpc.NoteProjectile(__instance);
}

/// <summary>Поставленную игроком постройку викинг рядом обсуждает.</summary>
[HarmonyPatch(typeof(WearNTear), "OnPlaced")]
internal static class OwnerBuiltPatch
{
    private static void Postfix(WearNTear __instance) => VikingNpc.OnOwnerBuilt(__instance.GetComponent<Piece>());
}

/// <summary>При входе в мир просроченные долги игрока снимаются, нарушенное обещание стоит доверия.</summary>
[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class DebtCheckLoginPatch
{
    private static void Postfix(Player __instance)
    {
        // OnSpawned fires for every player object, but debts are checked only for this client's
        // own player.
        if (__instance == Player.m_localPlayer) Reputation.CheckDebts(__instance);
    }
}
