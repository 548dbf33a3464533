using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// При установке знака схемы место его постройки перенаправляется на чертёж-заглушку
/// той же схемы: берётся позиция призрака установки, а без него — позиция игрока.
/// </summary>
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class SchematicPlacePatch
{
    private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    /// <summary>
    /// Runs before TryPlacePiece. Because piece is passed by ref, Redirect can swap the piece that
    /// gets placed.
    /// </summary>
    private static void Prefix(Player __instance, ref Piece piece)
    {
        // Without a placement ghost, the player's own position is used.
        GameObject ghost = s_ghost(__instance);
        BlueprintItems.Redirect(ref piece, ghost != null ? ghost.transform.position : __instance.transform.position);
    }
}
