using HarmonyLib;

namespace ValheimNpc;

// Мирный викинг, не нанятый или торговец, не слабеет от жары из-за своего снаряжения.
[HarmonyPatch(typeof(Character), "GetEquipmentHeatResistanceModifier")]
internal static class VikingHeatResistPatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        // Only a penalty below 1 is lifted; a value above 1 is left as the game computed it.
        if (__result < 1f && VikingNpc.TryGet(__instance, out VikingNpc npc) && !npc.IsHostile() && (!npc.IsHired() || npc.IsTrader())) __result = 1f;
    }
}
