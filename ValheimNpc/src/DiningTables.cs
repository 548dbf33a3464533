/*
 * Builds a buildable dining table by cloning the first vanilla table prefab that exists. It then
 * adds a public 4×2 Container that borrows its background and effects from the wooden chest, plus
 * a DiningTable marker component. The result is registered with Jotunn's PrefabManager and added
 * to the hammer's build list. The clone is stored in s_prefab, so later calls to RegisterPiece
 * only make sure the hammer still lists it. IsTable lets other code tell these containers apart
 * from ordinary ones by that marker.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// Crafting a table of our own instead of reusing the vanilla ones.
    internal static class DiningTables
    {
        internal const string PrefabName = "vnpc_dining_table";
        static readonly string[] Bases = { "piece_table", "piece_table_round", "piece_table_oak" };
        static GameObject s_prefab;

        internal static void RegisterPiece()
        {
            // Detaches itself from the event so that handler fires once; removing a handler that
            // was never added does nothing, so direct calls are also fine.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            // Already built: only make sure the hammer still lists it.
            if (s_prefab != null)
            {
                AddToHammer(ObjectDB.instance);
                return;
            }
            // Bases are tried in order, so if piece_table is missing the round table is used, and
            // so on; a null result means none exists.
            string source = Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
            var chest = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
            var woodPrefab = PrefabManager.Instance.GetPrefab("Wood");
            // All three inputs are required, and the method returns before any clone is made if
            // one is missing, leaving s_prefab null.
            if (source == null || chest == null || woodPrefab == null)
            {
                Plugin.Log.LogWarning("Не удалось создать обеденный стол");
                return;
            }
            var sourcePiece = PrefabManager.Instance.GetPrefab(source).GetComponent<Piece>();
            var table = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            if (table == null || sourcePiece == null) return;
            var container = table.AddComponent<Container>();
            container.m_name = "$vnpc_dining_table";
            // Gives eight slots in total.
            container.m_width = 4;
            container.m_height = 2;
            container.m_bkg = chest.m_bkg;
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = chest.m_checkGuardStone;
            container.m_openEffects = chest.m_openEffects;
            container.m_closeEffects = chest.m_closeEffects;
            container.m_destroyedLootPrefab = chest.m_destroyedLootPrefab;
            table.AddComponent<DiningTable>();
            var piece = table.GetComponent<Piece>();
            piece.m_name = "$vnpc_dining_table";
            piece.m_description = "$vnpc_dining_table_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_craftingStation = sourcePiece.m_craftingStation;
            // Copies the source table's recipe, skipping empty entries and raising any amount
            // below 1 up to 1, with every ingredient marked as recovered when the piece is taken
            // down.
            var requirements = sourcePiece.m_resources?
                .Where(r => r != null && r.m_resItem != null)
                .Select(r => new Piece.Requirement
                {
                    m_resItem = r.m_resItem,
                    m_amount = Mathf.Max(1, r.m_amount),
                    m_recover = true
                }).ToArray();
            // Covers both a null recipe and one with no usable entries, in which case the table
            // costs 6 Wood.
            piece.m_resources = requirements is { Length: > 0 } ? requirements
                : new[] { new Piece.Requirement { m_resItem = woodPrefab.GetComponent<ItemDrop>(), m_amount = 6, m_recover = true } };
            PrefabManager.Instance.AddPrefab(table);
            // Set only once a clone has been made and registered, so an earlier return leaves it
            // null and the next call tries the full build again.
            s_prefab = table;
            Plugin.Log.LogInfo($"«Обеденный стол» сделан на основе {source}");
            AddToHammer(ObjectDB.instance);
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Does nothing until the prefab exists and the Settlement module is on, so the piece
            // only appears in the hammer when that module is enabled.
            if (s_prefab == null || db == null || !VikingModules.Settlement) return;
            var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The Contains check keeps repeated calls, one per ObjectDB, from listing the table
            // twice.
            if (table != null && !table.m_pieces.Contains(s_prefab))
            {
                table.m_pieces.Add(s_prefab);
            }
        }

        internal static bool IsTable(Container container)
        {
            // A null container counts as not a table.
            return container != null && container.GetComponent<DiningTable>() != null;
        }
    }

    /// Marks a container as a dining table. Carries no logic of its own.
    public sealed class DiningTable : MonoBehaviour { }
}
