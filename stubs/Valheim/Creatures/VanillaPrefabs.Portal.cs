// Stand-in for the game itself: the vanilla wooden portal "portal_wood", a hammer piece built at the workbench. Two portals with one
// tag (typed when the player uses one) are linked: TeleportWorld.Teleport sends the player to the other one.
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void BuildPortal()
    {
        GameObject portal = NewPiece("portal_wood", "$piece_portal", Piece.PieceCategory.Misc, 1000f, ("FineWood", 20), ("GreydwarfEye", 10));
        portal.AddComponent<TeleportWorld>();
        portal.GetComponent<Piece>().m_craftingStation = s_scene.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        s_db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(portal);
    }
}
