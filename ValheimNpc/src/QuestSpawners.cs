using HarmonyLib;

namespace ValheimNpc;

/// <summary>Рассадник (гнездо, куча костей, тотем — всё, у чего есть SpawnArea), разрушенный игроком, засчитывается
/// его заданиям как убийство: задания доски «очистить» считают их так же, как охота — убитых.</summary>
[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class QuestSpawnerPatch
{
    /// <summary>
    /// Only destructibles carrying a SpawnArea count. If hit is null, nothing is reported;
    /// otherwise the spawner's prefab name is sent as a kill.
    /// </summary>
    private static void Prefix(Destructible __instance, HitData hit)
    {
        if (__instance.GetComponent<SpawnArea>() != null && hit?.GetAttacker() is Player killer)
            Quests.ReportKill(killer.GetPlayerID(), Utils.GetPrefabName(__instance.gameObject));
    }
}
