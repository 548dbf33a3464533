/*
 * Harmony patches that route vanilla character, AI, building and hostility code through VikingNpc
 * when the character is one of its NPCs, and leave other characters to the game. Damage that would
 * kill is turned into a knockdown for the local player or a knockout for NPCs, and a CheckDeath
 * prefix catches health that reached zero some other way. The MonsterAI.UpdateAI prefix lets NPC
 * states take over or halt the AI tick, after which a postfix runs NPC movement. Movement
 * directions are adjusted in BaseAI.MoveTowards and checked again in Character.SetMoveDir.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Replaces the vanilla hover text only for NPCs; other characters keep the game's result.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class HoverTextPatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (VikingNpc.TryGet(__instance, out VikingNpc npc))
            __result = npc.GetHoverText();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
internal static class HoverNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (VikingNpc.TryGet(__instance, out VikingNpc npc))
            __result = npc.GetDisplayName();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
internal static class KnockOutInsteadOfDeathPatch
{
    /// <summary>
    /// Runs before the new health is stored, so setting health to 1 cancels the lethal change.
    /// </summary>
    private static void Prefix(Character __instance, ref float health, HitData ___m_lastHit)
    {
        // The player is not spared when the last hit came from an NPC that hunts them or collects
        // a debt from them.
        bool huntedBy = VikingNpc.TryGet(___m_lastHit?.GetAttacker(), out VikingNpc attacker)
                        && (attacker.HuntsPlayer(Player.m_localPlayer) || attacker.CollectsDebtFrom(Player.m_localPlayer));
        // The local player survives with 1 health only when companions are enabled, the attacker
        // does not hunt them and PlayerDowned accepts the knockdown; otherwise the NPC checks
        // below apply.
        if (health <= 0f && VikingModules.Companions && __instance == Player.m_localPlayer
            && !huntedBy && PlayerDowned.TryKnockDown(Player.m_localPlayer))
        {
            health = 1f;
            return;
        }

        if (health > 0f) return;
        if (!VikingNpc.TryGet(__instance, out VikingNpc npc)) return;
        if (!npc.ShouldKnockOut(___m_lastHit)) return;
        // Only the instance that owns the NPC's ZNetView changes its health; on other instances
        // the lethal value passes through unchanged.
        if (!__instance.GetComponent<ZNetView>().IsOwner()) return;

        health = 1f;
        npc.KnockOut();
    }
}

[HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class KnockOutSafetyNetPatch
{
    private static float s_logAt;

    /// <summary>
    /// Catches an NPC at zero health that SetHealth did not stop, using the same checks; returning
    /// false skips vanilla CheckDeath, so no death follows.
    /// </summary>
    private static bool Prefix(Character __instance, HitData ___m_lastHit)
    {
        if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
        if (!VikingNpc.TryGet(__instance, out VikingNpc npc)) return true;
        if (!npc.ShouldKnockOut(___m_lastHit)) return true;
        if (!npc.NetView.IsOwner()) return true;

        __instance.SetHealth(1f);
        npc.KnockOut();
        // The warning is logged at most once every 10 seconds.
        if (Time.time >= s_logAt)
        {
            s_logAt = Time.time + 10f;
            Character attacker = ___m_lastHit?.GetAttacker();
            Plugin.Log.LogWarning($"{npc.GetDisplayName()}: здоровье обнулено в обход обычного урона " +
                $"(кто: {(attacker != null ? attacker.m_name : "неизвестно")}, урон {___m_lastHit?.GetTotalDamage() ?? 0f:0}) — " +
                "вместо смерти ранен. Вероятно, здоровье поменял другой мод.");
        }
        return false;
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class PlayerIgnoresVikingsPatch
{
    /// <summary>
    /// Turns off physics contact between the waking player's capsule and each NPC capsule that
    /// exists at that moment; NPCs created later are not covered here.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        Collider playerCollider = __instance.GetComponent<CapsuleCollider>();
        if (playerCollider == null) return;
        foreach (VikingNpc npc in VikingNpc.All)
        {
            Collider npcCollider = npc != null ? npc.GetComponent<CapsuleCollider>() : null;
            if (npcCollider != null) Physics.IgnoreCollision(playerCollider, npcCollider, true);
        }
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class DownedAiPatch
{
    /// <summary>
    /// On each call, set to the instance whose vanilla UpdateAI this prefix skipped, or to null
    /// when vanilla ran.
    /// </summary>
    internal static MonsterAI SkippedByUs;

    private static bool Prefix(MonsterAI __instance, Character ___m_character, float dt, ref bool __result)
    {
        bool carry = Decide(__instance, ___m_character, dt, ref __result);
        SkippedByUs = carry ? null : __instance;
        return carry;
    }

    /// <summary>
    /// Checks run in priority order, and each handled state returns false with __result true, which
    /// skips vanilla AI. Lava escape applies even to a downed NPC, while the other states need the
    /// NPC to be up.
    /// </summary>
    private static bool Decide(MonsterAI __instance, Character ___m_character, float dt, ref bool __result)
    {
        bool downed = VikingNpc.IsDownedCharacter(___m_character);
        VikingNpc.TryGet(___m_character, out VikingNpc npc);
        if (npc != null && npc.TryEscapeLava()) { __result = true; return false; }
        if (!downed && npc != null && npc.IsFleeing() && !npc.IsPortalPending())
        {
            npc.DriveFlee(dt);
            __result = true;
            return false;
        }
        if (!downed && npc != null && npc.IsWalkingAway() && !npc.IsBusy() && !npc.IsPortalPending())
        {
            npc.DriveLeave(dt);
            __result = true;
            return false;
        }
        if (!downed && npc != null && npc.IsDodgeMoving())
        {
            npc.DriveDodge();
            __result = true;
            return false;
        }
        if (!downed && npc != null && npc.IsMedicalRescuer())
        {
            npc.DriveMedicalRescue(dt);
            __result = true;
            return false;
        }
        if (!downed && npc != null && npc.IsRushingToRevive() && !npc.IsBusy())
        {
            npc.DriveHealer(dt);
            __result = true;
            return false;
        }
        if (!downed && npc != null && npc.HealerKeepsDistance()) { __result = true; return false; }
        // A character that is up and is not an NPC, or an NPC that is not busy, gets the normal
        // AI.
        if (!downed)
        {
            if (npc == null || !npc.IsBusy()) return true;
        }
        if (!downed && npc.IsTalking()) { npc.HoldTalking(); __result = true; return false; }
        // Downed characters, and busy NPCs that are not talking, are held still.
        __instance.StopMoving();
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class VikingMovementPatch
{
    /// <summary>
    /// Harmony runs this postfix even when the prefix above skipped UpdateAI, and that path sets
    /// __result true, so NPC movement runs then too.
    /// </summary>
    private static void Postfix(Character ___m_character, float dt, bool __result)
    {
        if (__result && VikingNpc.TryGet(___m_character, out VikingNpc npc))
            npc.DriveMovement(dt);
    }
}

[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
internal static class VikingIdleMovementPatch
{
    /// <summary>
    /// Vanilla idle wandering is skipped while the NPC wants to steer itself.
    /// </summary>
    private static bool Prefix(Character ___m_character) =>
        !VikingNpc.TryGet(___m_character, out VikingNpc npc) || !npc.WantsMovementControl();
}

[HarmonyPatch(typeof(BaseAI), "MoveTowards")]
internal static class VikingFireStepPatch
{
    /// <summary>
    /// Running becomes walking for a calm NPC. Each adjustment then works on the direction left by
    /// the one before, so their order matters, and door opening uses the final direction.
    /// </summary>
    private static void Prefix(Character ___m_character, ref Vector3 dir, ref bool run)
    {
        if (!VikingNpc.TryGet(___m_character, out VikingNpc npc)) return;
        if (run && npc.WalksCalmly()) run = false;
        npc.SteerBySenses(ref dir);
        npc.SmoothStep(ref dir);
        npc.Stagger(ref dir);
        npc.SteerAroundFire(ref dir);
        npc.SteerAroundLava(ref dir);
        npc.OpenDoorsOnStep(dir);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.SetMoveDir))]
internal static class VikingLavaFinalStepPatch
{
    /// <summary>
    /// A last check on the direction actually applied, after MoveTowards and any other code that
    /// set it.
    /// </summary>
    private static void Prefix(Character __instance, ref Vector3 dir)
    {
        if (VikingNpc.TryGet(__instance, out VikingNpc npc)) npc.BlockUnsafeLavaStep(ref dir);
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
internal static class VikingSparesBuildingsPatch
{
    /// <summary>
    /// Skips building damage dealt by NPCs; a null hit goes on to the game.
    /// </summary>
    private static bool Prefix(HitData hit) => hit == null || !VikingNpc.IsViking(hit.GetAttacker());
}

[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class FormationPatch
{
    /// <summary>
    /// Returning false replaces vanilla Follow. Door routing is tried only beyond 5 m on the ground
    /// plane, then cart escort, formation and follow distance, and vanilla Follow runs only when
    /// none of them took over.
    /// </summary>
    private static bool Prefix(Character ___m_character, GameObject go, float dt)
    {
        if (!VikingNpc.TryGet(___m_character, out VikingNpc npc)) return true;
        if (npc.WantsMovementControl()) return false;
        if (go != null && Utils.DistanceXZ(go.transform.position, ___m_character.transform.position) > 5f
            && npc.DriveDoorRoute(go.transform.position, dt)) return false;
        if (npc.DriveCartEscort(go, dt)) return false;
        return !npc.DriveFormation(go, dt) && !npc.DriveFollowDistance(go, dt);
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class VikingEnemyPatch
{
    // A downed character on either side is never an enemy. Otherwise NPC rules may add hostility,
    // and boss avoidance, dummies and ignored creatures may then remove it, in that order.
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        if (VikingNpc.IsDownedCharacter(a) || VikingNpc.IsDownedCharacter(b)
            || PlayerDowned.IsDowned(a) || PlayerDowned.IsDowned(b))
            __result = false;
        else if (!__result && VikingNpc.AreEnemies(a, b))
            __result = true;
        if (__result && VikingNpc.AvoidsBoss(a, b)) __result = false;
        if (__result && VikingNpc.IgnoresDummy(a, b)) __result = false;
        if (__result && IgnoredCreatures.Between(a, b)) __result = false;
    }
}
