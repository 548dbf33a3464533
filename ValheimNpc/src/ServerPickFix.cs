/*
 * Harmony patches on Pickable and Humanoid. A transpiler rewrites Pickable.RPC_Pick so that it
 * gets the local player's ZDOID through a helper that copes with there being no local player.
 * Three prefix/postfix pairs each swap an effect list for an empty one while the patched method
 * runs, then put it back. Harmony's __state passes the original list from each prefix to its
 * postfix.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Pickable.RPC_Pick (IT, 86) вызывает Player.m_localPlayer.GetZDOID(), а локального игрока
/// может не быть (выделенный сервер). Заменяем эту пару инструкций вызовом, который
/// без локального игрока даёт ZDOID.None.
/// </summary>
[HarmonyPatch(typeof(Pickable), "RPC_Pick")]
internal static class ServerPickFix
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo localPlayer = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
        MethodInfo getZdoId = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
        MethodInfo localId = AccessTools.Method(typeof(ServerPickFix), nameof(LocalPlayerId));
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        // The loop stops one short of the end because each step looks at instruction i and the one
        // after it.
        for (int i = 0; i < code.Count - 1; i++)
        {
            // The pair that matches is the load of the static m_localPlayer field followed
            // directly by the GetZDOID call on it.
            if (code[i].LoadsField(localPlayer) && code[i + 1].Calls(getZdoId))
            {
                // The field load pushed a Player and GetZDOID popped it and pushed a ZDOID. One
                // call that pushes a ZDOID, plus a Nop, leaves the stack the same. Moving the
                // labels keeps any branch that targeted these instructions valid.
                code[i] = new CodeInstruction(OpCodes.Call, localId).MoveLabelsFrom(code[i]);
                code[i + 1] = new CodeInstruction(OpCodes.Nop).MoveLabelsFrom(code[i + 1]);
            }
        }
        return code;
    }

    private static ZDOID LocalPlayerId() => Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
}

/// <summary>
/// Сбор викингом — без эффектов пикабли (IT, 86).
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class VikingPickableEffectsPatch
{
    /// <summary>
    /// For any character that isn't a viking, __state stays null, so the postfix leaves the effects
    /// alone.
    /// </summary>
    private static void Prefix(Pickable __instance, Humanoid character, ref EffectList __state)
    {
        if (__instance != null && VikingNpc.IsViking(character))
        {
            __state = __instance.m_pickEffector;
            __instance.m_pickEffector = new EffectList();
        }
    }

    private static void Postfix(Pickable __instance, EffectList __state)
    {
        if (__instance != null && __state != null)
        {
            __instance.m_pickEffector = __state;
        }
    }
}

/// <summary>
/// Сбор дальше 30 м от локального игрока (или без него) — без эффектов пикабли.
/// </summary>
[HarmonyPatch(typeof(Pickable), "RPC_Pick")]
internal static class DistantPickableEffectsPatch
{
    private const float AudibleDistance = 30f;

    private static void Prefix(Pickable __instance, ref EffectList __state)
    {
        Player player = Player.m_localPlayer;
        // A pick 31 m from the player is muted, and one 30 m away is not. With no local player at
        // all, every pick is muted.
        if (__instance != null && (player == null || Vector3.Distance(player.transform.position, __instance.transform.position) > AudibleDistance))
        {
            __state = __instance.m_pickEffector;
            __instance.m_pickEffector = new EffectList();
        }
    }

    private static void Postfix(Pickable __instance, EffectList __state)
    {
        // A null __state means the prefix swapped nothing, so nothing is restored.
        if (__instance != null && __state != null)
        {
            __instance.m_pickEffector = __state;
        }
    }
}

/// <summary>
/// Подбор дропа викингом — без эффектов подбора; сам подбор остаётся (IT, 86).
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class VikingPickupEffectsPatch
{
    private static void Prefix(Humanoid __instance, ref EffectList __state)
    {
        if (__instance != null && VikingNpc.IsViking(__instance))
        {
            __state = __instance.m_pickupEffects;
            __instance.m_pickupEffects = new EffectList();
        }
    }

    private static void Postfix(Humanoid __instance, EffectList __state)
    {
        if (__instance != null && __state != null)
        {
            __instance.m_pickupEffects = __state;
        }
    }
}
