/*
 * Stops vikings from changing terrain. Terrain spawning on hit returns null when the attacker is a
 * viking. During a viking's attack trigger, or a hit by a viking-owned projectile, the global
 * switch that disables terrain ops is forced on. The prior value is kept in __state, and a
 * finalizer restores it even if the original method throws.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Удар викинга не создаёт на месте попадания изменений рельефа.
[HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
internal static class VikingNoDigPatch
{
    private static bool Prefix(Character character, ref GameObject? __result)
    {
        if (!VikingNpc.IsViking(character)) return true;
        __result = null;
        return false;
    }
}

// Атака и снаряд викинга не меняют рельеф: на время удара изменения рельефа
// выключены, потом прежнее значение возвращается.
[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
internal static class VikingAttackNoTerrainPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> s_character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static void Prefix(Attack __instance, out bool __state)
    {
        __state = TerrainOp.m_forceDisableTerrainOps;
        // Only a viking attacker turns the switch on; for anyone else it keeps whatever value it
        // already had.
        if (VikingNpc.IsViking(s_character(__instance)))
            TerrainOp.m_forceDisableTerrainOps = true;
    }

    private static void Finalizer(bool __state) => TerrainOp.m_forceDisableTerrainOps = __state;
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class VikingProjectileNoTerrainPatch
{
    private static readonly AccessTools.FieldRef<Projectile, Character> s_owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

    private static void Prefix(Projectile __instance, out bool __state)
    {
        __state = TerrainOp.m_forceDisableTerrainOps;
        if (VikingNpc.IsViking(s_owner(__instance)))
            TerrainOp.m_forceDisableTerrainOps = true;
    }

    private static void Finalizer(bool __state) => TerrainOp.m_forceDisableTerrainOps = __state;
}
