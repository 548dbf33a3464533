using HarmonyLib;

namespace ValheimNpc;

/// <summary>Смерть существа от руки игрока засчитывается его заданиям (викинга и доски): Quests.ReportKill.</summary>
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class QuestKillPatch
{
    /// <summary>
    /// Runs before OnDeath itself. Only a kill whose last hit came from a Player is reported, by
    /// the creature's prefab name.
    /// </summary>
    private static void Prefix(Character __instance)
    {
        if (__instance.GetLastHit()?.GetAttacker() is Player killer)
            Quests.ReportKill(killer.GetPlayerID(), Utils.GetPrefabName(__instance.gameObject));
    }
}
