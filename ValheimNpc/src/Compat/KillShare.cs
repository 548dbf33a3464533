/*
 * Tracks how much damage each viking or player deals to other characters, and when a viking kills
 * one, splits the XP among the hired vikings that helped, in proportion to their damage. The
 * damage patch records only on the victim's owner. Share consumes and removes the victim's entry,
 * while Record prunes entries for dead or destroyed victims once a minute.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

internal static class KillShare
{
    /// <summary>
    /// Victim → attacker → total damage dealt.
    /// </summary>
    private static readonly Dictionary<Character, Dictionary<Character, float>> s_damage = new Dictionary<Character, Dictionary<Character, float>>();
    private static float s_pruneAt;

    internal static void Record(Character victim, HitData hit)
    {
        var attacker = hit?.GetAttacker();
        if (victim == null || attacker == null || attacker == victim || VikingNpc.IsViking(victim) || victim.IsPlayer())
            return;
        if (!VikingNpc.IsViking(attacker) && !attacker.IsPlayer())
            return;
        if (!s_damage.TryGetValue(victim, out var byAttacker))
            s_damage[victim] = byAttacker = new Dictionary<Character, float>();
        // Negative damage is clamped to zero so it cannot lower a total.
        byAttacker[attacker] = (byAttacker.TryGetValue(attacker, out var total) ? total : 0f) + Mathf.Max(0f, hit.GetTotalDamage());
        if (Time.time >= s_pruneAt) // раз в минуту убираем исчезнувших и погибших
        {
            s_pruneAt = Time.time + 60f;
            foreach (var gone in s_damage.Keys.Where(c => c == null || c.IsDead()).ToList())
                s_damage.Remove(gone);
        }
    }

    /// <summary>
    /// The entry is removed even when nothing is paid. The killer, players and unhired vikings get
    /// nothing here, and every other helper gets at least 1. With fullXp 100 and a helper dealing
    /// 30 of 120 total damage, the share is 25.
    /// </summary>
    internal static void Share(Character victim, VikingNpc killer, float fullXp)
    {
        if (victim == null || !s_damage.TryGetValue(victim, out var byAttacker))
            return;
        s_damage.Remove(victim);
        float total = byAttacker.Values.Sum();
        if (total <= 0f)
            return;
        foreach (var pair in byAttacker)
        {
            if (pair.Key == null || !VikingNpc.TryGet(pair.Key, out var viking) || viking == killer || !viking.IsHired() || pair.Value <= 0f)
                continue;
            int share = Mathf.Max(1, Mathf.RoundToInt(fullXp * pair.Value / total));
            viking.NetView.InvokeRPC("VNPC_AddXp", share);
            if (victim.IsBoss())
                viking.NetView.InvokeRPC("VNPC_AddKill", true);
        }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class KillShareDamagePatch
{
    /// <summary>
    /// Only the owner's copy records, so each hit is counted once.
    /// </summary>
    private static void Postfix(Character __instance, HitData hit)
    {
        var nv = __instance.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && nv.IsOwner())
            KillShare.Record(__instance, hit);
    }
}
