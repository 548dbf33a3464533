using HarmonyLib;

namespace ValheimNpc;

/// <summary>Удар игрока или его викинга по жителю вольных бондов доходит до знамени их поселения (SettlementPeace).</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class FreeholderHitPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        // Runs after the damage RPC on the receiving peer. Only freeholder residents pass the hit
        // on to their settlement.
        if (hit != null && VikingNpc.TryGet(__instance, out VikingNpc struck) && struck.IsFreeholderResident())
            VikingNpc.ProvokeFreeholderSettlement(hit.GetAttacker(), struck, __instance.transform.position);
    }
}
