using HarmonyLib;

namespace ValheimNpc;

/// <summary>Урон викингов по балансу: удар викинга — общий множитель DamageMultiplier на его собственный
/// (уровень, черты, роль, верность…); удар по викингу — как его роль, специализация и черты держат урон.
/// Надстройки Epic Loot (низкий приоритет) ложатся уже после.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class VikingDamagePatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // Self-inflicted hits are left unscaled. When a viking hits a viking, both apply: the
        // attacker's multiplier and the target's damage-taken factor.
        if (hit == null || __instance == hit.GetAttacker()) return;
        if (VikingNpc.TryGet(hit.GetAttacker(), out VikingNpc attacker))
            hit.m_damage.Modify(Plugin.DamageMultiplier.Value * attacker.GetDamageMultiplier());
        if (VikingNpc.TryGet(__instance, out VikingNpc target))
            hit.m_damage.Modify(target.RoleDamageTakenFactor());
    }
}
