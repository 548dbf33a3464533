using HarmonyLib;

namespace ValheimNpc;

/// <summary>Смерть существа: павший босс радует нанятых викингов, убитый разбойник платит награду за голову,
/// смерть выдавшего задание доходит до заданий (запоминается, если его задание ещё ждёт), сумка погибшего викинга — в могилку.</summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class DeathHooksPatch
{
    private static void Prefix(Character __instance)
    {
        // The boss check comes before the viking check, so bosses that are not vikings still reach
        // OnBossDied.
        if (__instance.IsBoss()) VikingNpc.OnBossDied(__instance);
        if (!VikingNpc.TryGet(__instance, out VikingNpc victim)) return;
        Character attacker = __instance.GetLastHit()?.GetAttacker();
        // The killer is passed as null when the attacker is not a viking.
        if (victim.IsOutlaw()) victim.PayOutlawBounty(attacker, VikingNpc.TryGet(attacker, out VikingNpc killer) ? killer : null);
        // Reported before Bury, while the victim's ZDOID and quest state are still readable.
        Quests.ReportGiverDeath(victim.Uid, __instance.GetZDOID(), victim.IsActiveQuestGiver());
        victim.Bury();
    }
}

/// <summary>Смерть игрока: его викинги поблизости откликаются.</summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class OwnerDeathPatch
{
    private static void Prefix(Player __instance) => VikingNpc.OnOwnerDied(__instance);
}
