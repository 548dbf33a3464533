using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Урон по викингу передаётся его медицинской системе.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class VikingBleedingPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        if (VikingNpc.TryGet(__instance, out var npc)) npc.OnMedicalDamage(hit);
    }
}

internal static class MedicalAlerts
{
    private static float s_at;

    // Не чаще раза в секунду и только при включённой медицине.
    internal static void Update()
    {
        if (!Plugin.MedicalSystem.Value || Time.time < s_at) return;
        // The next pass comes one second later.
        s_at = Time.time + 1f;
    }

    /// <summary>
    /// Zero lets the next Update pass the time check at once.
    /// </summary>
    internal static void RefreshSoon() => s_at = 0f;
}
