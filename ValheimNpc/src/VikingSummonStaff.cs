/*
 * Limits how often a viking can start a summoning attack. A prefix on StartAttack finds the attack
 * the current weapon would use, and IsSummon decides from the projectile prefab, caching the
 * answer per prefab. For a summon that is not already in progress, TryUse checks a ready time kept
 * for each character; a refusal makes StartAttack return false without running.
 */
namespace ValheimNpc;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

// ===== Кулдаун жезлов призыва ================================================
// Викинг с жезлом призыва атакует им не чаще, чем раз в заданный интервал.
internal static class VikingSummonStaff
{
    /// <summary>
    /// The key is the Character; destroyed Unity objects compare equal to null, so the cleanup in
    /// TryUse can find and drop them.
    /// </summary>
    private static readonly Dictionary<Character, float> s_readyAt = new Dictionary<Character, float>();
    private static readonly Dictionary<GameObject, bool> s_isSummon = new Dictionary<GameObject, bool>();

    internal static bool IsSummon(Attack attack)
    {
        var go = attack?.m_attackProjectile;
        if (go == null) return false;
        if (s_isSummon.TryGetValue(go, out bool known)) return known;
        // Снаряд сам несёт SpawnAbility.
        bool result = go.GetComponentInChildren<SpawnAbility>(true) != null;
        // Или призывает при попадании.
        var proj = go.GetComponent<Projectile>();
        // A projectile that summons only on hit counts too, including any one of its random on-hit
        // spawns.
        if (!result && proj != null)
            result = (proj.m_spawnOnHit != null && proj.m_spawnOnHit.GetComponentInChildren<SpawnAbility>(true) != null)
                || (proj.m_randomSpawnOnHit != null && proj.m_randomSpawnOnHit.Any(
                    spawn => spawn != null && spawn.GetComponentInChildren<SpawnAbility>(true) != null));
        s_isSummon[go] = result;
        return result;
    }

    internal static bool TryUse(Character viking)
    {
        float cooldown = Plugin.SummonStaffCooldown.Value;
        // A cooldown of zero or less turns the limit off completely.
        if (cooldown <= 0f) return true;
        if (s_readyAt.Count > 256)
            foreach (Character dead in s_readyAt.Keys.Where(c => c == null).ToList())
                s_readyAt.Remove(dead);
        // The ready time is reset only when an attack is allowed. For example, with a cooldown of
        // 10 and a use at t=100, attempts are refused until t=110, and refusals do not push that
        // time back.
        if (s_readyAt.TryGetValue(viking, out float readyAt) && Time.time < readyAt) return false;
        s_readyAt[viking] = Time.time + cooldown;
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class VikingSummonStaffPatch
{
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        if (!VikingNpc.IsViking(__instance)) return true;
        ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
        var attack = weapon == null ? null
            : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        // A viking already in an attack passes through without using up the cooldown, as do all
        // non-summon attacks.
        if (!VikingSummonStaff.IsSummon(attack) || __instance.InAttack()
            || VikingSummonStaff.TryUse(__instance)) return true;
        // Жезл ещё на перезарядке: атака не начинается.
        __result = false;
        // Returning false skips the original StartAttack, so the caller sees the false result set
        // above.
        return false;
    }
}
