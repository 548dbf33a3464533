using HarmonyLib;

namespace ValheimNpc
{
    // Чужое поселение (вольные бонды, изгои) не для игрока: его сундук не открыть, на кровать не лечь,
    // постройку не разобрать молотом. Только для своего игрока на этом клиенте.
    internal static class ForeignSettlementPatches
    {
        /// <summary>Постройка NPC-поселения, а это свой игрок: сказать ему token и не пускать.</summary>
        internal static bool Refuse(UnityEngine.Component piece, Humanoid user, string token)
        {
            // Returns false to let the original run. A null user, any user other than the local
            // player, or a piece with no faction is never refused.
            if (user == null || user != Player.m_localPlayer || NpcSettlements.PieceFaction(piece) == VikingFaction.None) return false;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, token);
            return true;
        }
    }

    /// <summary>
    /// Priority.First puts this refusal ahead of other prefixes on Interact.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    [HarmonyPriority(Priority.First)]
    internal static class ForeignChestPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Hold interactions pass through untouched. On refusal, __result = true reports the
            // interaction as handled while the original is skipped.
            if (hold || !ForeignSettlementPatches.Refuse(__instance, character, "$vnpc_npc_chest_locked")) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    [HarmonyPriority(Priority.First)]
    internal static class ForeignBedPatch
    {
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            // Repeat interactions pass through untouched.
            if (repeat || !ForeignSettlementPatches.Refuse(__instance, human, "$vnpc_npc_bed_locked")) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    internal static class ForeignPieceRemovePatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (!ForeignSettlementPatches.Refuse(piece, __instance, "$vnpc_npc_protected")) return true;
            // Here false is the refusal, because the caller reads __result as "may remove".
            __result = false;
            return false;
        }
    }
}
