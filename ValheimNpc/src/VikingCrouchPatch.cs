/*
 * A Harmony postfix makes IsCrouching report true for a sneaking viking and leaves every result
 * that is already true unchanged.
 */
namespace ValheimNpc;

using HarmonyLib;

// Крадущийся викинг считается присевшим.
[HarmonyPatch(typeof(Character), nameof(Character.IsCrouching))]
internal static class VikingCrouchPatch
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        if (!__result && VikingNpc.IsSneakingViking(__instance)) __result = true;
    }
}
