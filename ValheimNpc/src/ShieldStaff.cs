using HarmonyLib;

namespace ValheimNpc
{
    /// <summary>
    /// A friendly area effect whose player status effect is a shield gives that shield to hired,
    /// non-hostile, non-outlaw Vikings too, instead of the effect chosen for non-players.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "GetStatusEffect")]
    internal static class ShieldStaffForVikingsPatch
    {
        private static readonly AccessTools.FieldRef<Aoe, int> s_ifPlayer =
            AccessTools.FieldRefAccess<Aoe, int>("m_statusEffectIfPlayerHash");

        private static void Postfix(Aoe __instance, Character character, ref int __result)
        {
            int friendHash = s_ifPlayer(__instance);
            // Nothing to do when the area has no player effect or the stock choice already is that
            // effect.
            if (friendHash == 0 || __result == friendHash) return;
            if (!VikingNpc.TryGet(character, out VikingNpc npc)) return;
            if (!npc.IsHired() || npc.IsHostile() || npc.IsOutlaw()) return;
            // Only a shield is passed on. Other player effects keep the stock choice.
            if (ObjectDB.instance?.GetStatusEffect(friendHash) is SE_Shield)
                __result = friendHash;
        }
    }
}
