/*
 * Adds a schematic hammer whose build menu lists one proxy piece per house template, each carrying
 * the template's serialized text. RegisterItem clones the vanilla hammer's piece table once
 * vanilla prefabs exist. Refresh rebuilds the proxy list, keyed by the text's stable hash. Update,
 * while that hammer is in the right hand, renders one preview per call and rechecks templates
 * every three seconds. When a proxy is placed, Redirect swaps in the real blueprint piece and
 * stashes the text, position, cost flag and ghost offset, which TakePending later returns once.
 * The SetupPlacementGhost postfix hangs a full house ghost under the placement ghost. Its
 * SchematicGhostAnchor shifts the ghost beside the cursor and publishes the offset through
 * CurrentOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    internal static class BlueprintItems
    {
        internal const string ItemName = "vnpc_schematic_hammer";

        /// <summary>
        /// Reads Humanoid's non-public m_rightItem field directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        /// <summary>
        /// Proxy objects by text hash. They are reused across refreshes so an existing proxy keeps
        /// its icon and identity.
        /// </summary>
        private static readonly Dictionary<int, GameObject> s_proxies = new Dictionary<int, GameObject>();
        /// <summary>
        /// Hashes already warned about, so each missing-pieces warning is logged once.
        /// </summary>
        private static readonly HashSet<int> s_warnedMissing = new HashSet<int>();
        /// <summary>
        /// Preview sprites by hash. A null entry marks a failed render, which RenderNextPreview
        /// then does not retry.
        /// </summary>
        private static readonly Dictionary<int, Sprite> s_previews = new Dictionary<int, Sprite>();
        /// <summary>
        /// Parsed build orders and footprints by text hash, filled on first use and never evicted.
        /// </summary>
        private static readonly Dictionary<int, List<HouseTemplates.Part>> s_orders = new Dictionary<int, List<HouseTemplates.Part>>();
        private static readonly Dictionary<int, Rect> s_footprints = new Dictionary<int, Rect>();

        private static GameObject s_item;
        private static PieceTable s_table;
        /// <summary>
        /// Kept inactive and across scene loads, so proxies instantiated under it never run as live
        /// scene objects.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// The folder signature plus "#" plus the template count at the last rebuild. It stays null
        /// until the first Refresh.
        /// </summary>
        private static string s_signature;
        private static float s_checkAt;
        private static string s_pendingText;
        private static Vector3 s_pendingAt;
        /// <summary>
        /// Starts far in the past, so TakePending treats the initial state as expired.
        /// </summary>
        private static float s_pendingTime = -100f;
        private static bool s_pendingFree;
        private static Vector3 s_pendingOffset;
        /// <summary>
        /// Written every frame by SchematicGhostAnchor and copied into the pending state by
        /// Redirect.
        /// </summary>
        internal static Vector3 CurrentOffset;

        internal static ItemDrop.ItemData RightItem(Humanoid humanoid) =>
            humanoid == null ? null : s_rightItem(humanoid);

        internal static void RegisterItem()
        {
            // Unsubscribes itself so the vanilla-prefab event registers the item only once. The
            // s_item check also guards direct calls.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            if (s_item != null)
                return;
            PieceTable hammerTable = PrefabManager.Instance.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (hammerTable == null || PrefabManager.Instance.GetPrefab("vnpc_blueprint") == null)
            {
                Plugin.Log.LogWarning("Не удалось создать молот схематиков");
                return;
            }
            s_holder = new GameObject("VNPC_Schematics");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
            // A copy of the hammer table, emptied of pieces and categories and with piece removal
            // turned off, so only schematic proxies appear.
            s_table = UnityEngine.Object.Instantiate(hammerTable.gameObject, s_holder.transform).GetComponent<PieceTable>();
            s_table.name = "_VNPC_SchematicPieceTable";
            s_table.m_pieces = new List<GameObject>();
            s_table.m_canRemovePieces = false;
            s_table.m_categories = new List<Piece.PieceCategory>();
            s_table.m_categoryLabels = new List<string>();

            var config = new ItemConfig
            {
                Name = "$vnpc_schematic_hammer",
                Description = "$vnpc_schematic_hammer_desc",
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 5, 0, true),
                    new RequirementConfig("Stone", 2, 0, true)
                }
            };
            // Cloned from the vanilla Hammer and crafted at a workbench from 5 Wood and 2 Stone.
            var customItem = new CustomItem(ItemName, "Hammer", config);
            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            // Pointing the item at the private table is what makes its build menu show the
            // proxies.
            shared.m_buildPieces = s_table;
            Sprite icon = PrefabManager.Instance.GetPrefab("piece_cartographytable")?.GetComponent<Piece>()?.m_icon;
            if (icon != null)
                shared.m_icons = new[] { icon };
            ItemManager.Instance.AddItem(customItem);
            s_item = customItem.ItemPrefab;
            // s_signature is still null here, so this forced build does not log the count.
            Refresh(true);
            Plugin.Log.LogInfo("Молот схематиков создан");
        }

        internal static void Refresh(bool force = false)
        {
            if (s_table == null)
                return;
            string folder = HouseTemplates.FolderSignature();
            // If the template folder changed since the last build, templates are reloaded before
            // counting. For example, a stored "A#3" with the folder now "B" triggers a reload.
            if (s_signature != null && !s_signature.StartsWith(folder + "#"))
                HouseTemplates.Reload();
            string signature = folder + "#" + HouseTemplates.All.Count;
            // Without force, nothing is rebuilt unless the folder or the template count changed.
            if (!force && signature == s_signature)
                return;
            bool announce = s_signature != null;
            s_signature = signature;

            GameObject blueprint = PrefabManager.Instance.GetPrefab("vnpc_blueprint");
            Piece blueprintPiece = blueprint != null ? blueprint.GetComponent<Piece>() : null;
            if (blueprintPiece == null)
                return;
            Sprite defaultIcon = PrefabManager.Instance.GetPrefab("piece_cartographytable")?.GetComponent<Piece>()?.m_icon ?? blueprintPiece.m_icon;

            var pieces = new List<GameObject>();
            var used = new HashSet<int>();
            foreach (HouseTemplates.Template template in HouseTemplates.All.OrderBy(t => t.Name))
            {
                string text = HouseTemplates.Serialize(template, false);
                int hash = text.GetStableHashCode();
                // Templates that serialize to identical text share one proxy; later duplicates are
                // skipped.
                if (!used.Add(hash))
                    continue;
                GameObject proxy;
                if (!s_proxies.TryGetValue(hash, out proxy) || proxy == null)
                {
                    proxy = UnityEngine.Object.Instantiate(blueprint, s_holder.transform);
                    // Masking off the sign bit keeps the name free of a minus sign.
                    proxy.name = "vnpc_schematic_" + (hash & int.MaxValue);
                    proxy.AddComponent<SchematicProxy>().Text = text;
                    s_proxies[hash] = proxy;
                }
                Piece piece = proxy.GetComponent<Piece>();
                piece.m_name = template.Name;
                piece.m_category = (Piece.PieceCategory)100;
                List<string> missing = template.MissingPieces();
                // Shows the part count from the build order and up to six missing piece names. If
                // Localization is not ready yet, the description is just the template name.
                piece.m_description = Localization.instance != null
                    ? Localization.instance.Localize(
                        string.Format("$vnpc_bp_proxy_desc ({0})", Blueprints.BuildOrder(template).Count)
                        + (missing.Count > 0 ? "\n<color=#ff9060>$vnpc_bp_missing: " + string.Join(", ", missing.Take(6)) + "</color>" : ""))
                    : template.Name;
                if (missing.Count > 0 && s_warnedMissing.Add(hash))
                    Plugin.Log.LogWarning("Схематик «" + template.Name + "»: нет построек " + string.Join(", ", missing) + " — мод с ними не установлен? Эти части пропустятся");
                Sprite preview;
                piece.m_icon = s_previews.TryGetValue(hash, out preview) && preview != null ? preview : defaultIcon;
                // Whether placing a schematic needs a workbench follows the config, copying the
                // blueprint piece's station or clearing it.
                piece.m_craftingStation = Plugin.SchematicsNeedWorkbench.Value ? blueprintPiece.m_craftingStation : null;
                pieces.Add(proxy);
            }

            // Unused proxies are destroyed, except the one the player currently has selected. That
            // one stays in s_proxies, so a later refresh removes it once it is no longer selected.
            GameObject selected = Player.m_localPlayer != null ? Player.m_localPlayer.GetSelectedPiece()?.gameObject : null;
            foreach (KeyValuePair<int, GameObject> pair in s_proxies.Where(p => !used.Contains(p.Key)).ToList())
            {
                if (pair.Value != null && pair.Value == selected)
                    continue;
                if (pair.Value != null)
                    UnityEngine.Object.Destroy(pair.Value);
                s_proxies.Remove(pair.Key);
            }

            s_table.m_pieces.Clear();
            s_table.m_pieces.AddRange(pieces);
            // Invoked by reflection so the player's build menu picks up the new piece list.
            if (Player.m_localPlayer != null)
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList")?.Invoke(Player.m_localPlayer, null);
            if (announce)
                Plugin.Log.LogInfo(string.Format("Схематики: {0} в меню молота", s_table.m_pieces.Count));
        }

        internal static void Update()
        {
            // Does nothing unless the right-hand item uses this table, i.e. the schematic hammer
            // is equipped.
            if (s_item == null)
                return;
            ItemDrop.ItemData item = RightItem(Player.m_localPlayer);
            if (item == null || item.m_shared.m_buildPieces != s_table)
                return;
            RenderNextPreview();
            if (Time.time < s_checkAt)
                return;
            s_checkAt = Time.time + 3f;
            Refresh(false);
        }

        /// <summary>
        /// Renders at most one missing preview per call to spread the cost. The ghost is built
        /// under a temporary anchor 5000 units below the origin, detached, shot as a 128x128
        /// isometric image, and destroyed in finally. The result is cached even when null, so a
        /// failing template is not rendered again.
        /// </summary>
        private static void RenderNextPreview()
        {
            foreach (GameObject proxyObject in s_table.m_pieces)
            {
                SchematicProxy proxy = proxyObject.GetComponent<SchematicProxy>();
                int hash = proxy.Text.GetStableHashCode();
                if (s_previews.ContainsKey(hash))
                    continue;
                Sprite sprite = null;
                GameObject ghost = null;
                try
                {
                    var anchor = new GameObject("vnpc_schematic_preview");
                    anchor.transform.position = new Vector3(0f, -5000f, 0f);
                    ghost = BlueprintSite.MakeGhost(OrderOf(proxy.Text), anchor.transform, Quaternion.identity, null, false);
                    ghost.transform.SetParent(null, true);
                    UnityEngine.Object.Destroy(anchor);
                    sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(ghost)
                    {
                        Width = 128,
                        Height = 128,
                        Rotation = RenderManager.IsometricRotation,
                        ParticleSimulationTime = -1f,
                        UseCache = false
                    });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Превью схематика не снялось: " + e.Message);
                }
                finally
                {
                    if (ghost != null)
                        UnityEngine.Object.Destroy(ghost);
                }
                s_previews[hash] = sprite;
                if (sprite != null)
                    proxyObject.GetComponent<Piece>().m_icon = sprite;
                return;
            }
        }

        internal static void ApplyWorkbenchRule()
        {
            // A forced refresh follows so proxies pick up the new crafting-station rule.
            Blueprints.ApplyWorkbenchRule();
            Refresh(true);
        }

        /// <summary>
        /// The out values are always set, even when null is returned. The text is handed out once,
        /// and only within 5 seconds and 1 unit of the placement. For example, a placement at
        /// (10,0,10) queried at (10.5,0,10) two seconds later returns the text; a second query
        /// returns null.
        /// </summary>
        internal static string TakePending(Vector3 position, out bool free, out Vector3 offset)
        {
            free = s_pendingFree;
            offset = s_pendingOffset;
            if (s_pendingText == null || Time.time - s_pendingTime > 5f || Vector3.Distance(position, s_pendingAt) > 1f)
                return null;
            string text = s_pendingText;
            s_pendingText = null;
            return text;
        }

        /// <summary>
        /// Changes the piece only when it carries a SchematicProxy and the blueprint prefab exists;
        /// any other piece passes through untouched.
        /// </summary>
        internal static void Redirect(ref Piece piece, Vector3 pos)
        {
            SchematicProxy proxy = piece != null ? piece.GetComponent<SchematicProxy>() : null;
            Piece blueprint = proxy != null ? PrefabManager.Instance.GetPrefab("vnpc_blueprint")?.GetComponent<Piece>() : null;
            if (blueprint == null)
                return;
            s_pendingText = proxy.Text;
            // Records whether the player has placement cost disabled at the moment of placing.
            s_pendingFree = Player.m_localPlayer != null && Player.m_localPlayer.PlacementCostDisabled;
            s_pendingAt = pos;
            s_pendingTime = Time.time;
            s_pendingOffset = CurrentOffset;
            piece = blueprint;
        }

        /// <summary>
        /// The parts' XZ bounding box padded by 1 on every side, with z stored in the Rect's y.
        /// Parts with x from 0 to 4 and z from -2 to 2 give xMin -1, yMin -3, width 6, height 6. No
        /// parts gives a 2x2 square centred on the origin.
        /// </summary>
        internal static Rect FootprintOf(string text)
        {
            int hash = text.GetStableHashCode();
            Rect footprint;
            if (!s_footprints.TryGetValue(hash, out footprint))
            {
                List<HouseTemplates.Part> parts = OrderOf(text);
                footprint = parts.Count == 0
                    ? new Rect(-1f, -1f, 2f, 2f)
                    : Rect.MinMaxRect(
                        parts.Min(p => p.Position.x) - 1f,
                        parts.Min(p => p.Position.z) - 1f,
                        parts.Max(p => p.Position.x) + 1f,
                        parts.Max(p => p.Position.z) + 1f);
                s_footprints[hash] = footprint;
            }
            return footprint;
        }

        /// <summary>
        /// Parses and normalizes the text, then orders the parts for building. A null parse yields
        /// an empty list, and the result is cached by hash.
        /// </summary>
        internal static List<HouseTemplates.Part> OrderOf(string text)
        {
            int hash = text.GetStableHashCode();
            List<HouseTemplates.Part> order;
            if (!s_orders.TryGetValue(hash, out order))
            {
                HouseTemplates.Template template = HouseTemplates.Parse(text);
                HouseTemplates.Normalize(template);
                order = template != null ? Blueprints.BuildOrder(template) : new List<HouseTemplates.Part>();
                s_orders[hash] = order;
            }
            return order;
        }
    }

    /// <summary>
    /// Keeps the house ghost beside the placement point on the side away from the player and lifts
    /// it onto the ground.
    /// </summary>
    public sealed class SchematicGhostAnchor : MonoBehaviour
    {
        private const float Gap = 0.3f;
        private const float MaxLift = 4f;

        private Rect m_footprint;

        internal void Init(Rect footprint)
        {
            m_footprint = footprint;
        }

        private void LateUpdate()
        {
            Transform parent = transform.parent;
            Player player = Player.m_localPlayer;
            if (parent == null || player == null)
                return;
            // The player's position in the placement ghost's local frame.
            Vector3 local = Quaternion.Inverse(parent.rotation) * (player.transform.position - parent.position);
            Vector3 offset = Vector3.zero;
            // Shifts along whichever local axis the player is farther along, so the whole
            // footprint lies past the cursor plus Gap. With xMin -1 and the player at local x -3,
            // offset.x is 1.3 and the house spans x 0.3 to 6.3.
            if (Mathf.Abs(local.x) > Mathf.Abs(local.z))
                offset.x = local.x < 0f ? -m_footprint.xMin + Gap : -m_footprint.xMax - Gap;
            else
                offset.z = local.z < 0f ? -m_footprint.yMin + Gap : -m_footprint.yMax - Gap;
            if (ZoneSystem.instance != null)
            {
                float highest = float.MinValue;
                // Samples ground height at the four corners and the centre of the shifted
                // footprint.
                foreach (Vector2 corner in new[]
                {
                    new Vector2(m_footprint.xMin, m_footprint.yMin),
                    new Vector2(m_footprint.xMin, m_footprint.yMax),
                    new Vector2(m_footprint.xMax, m_footprint.yMin),
                    new Vector2(m_footprint.xMax, m_footprint.yMax),
                    m_footprint.center
                })
                {
                    Vector3 world = parent.TransformPoint(new Vector3(corner.x + offset.x, 0f, corner.y + offset.z));
                    highest = Mathf.Max(highest, ZoneSystem.instance.GetGroundHeight(world));
                }
                // Raises the ghost to the highest sample, clamped to between 0 and MaxLift above
                // the placement point; it never lowers the ghost.
                offset.y = Mathf.Clamp(highest - parent.position.y, 0f, MaxLift);
            }
            transform.localPosition = offset;
            // Published so Redirect can store the same offset the player saw.
            BlueprintItems.CurrentOffset = offset;
        }
    }

    /// <summary>
    /// Holds the serialized template text. Its stable hash is the key for every cache above.
    /// </summary>
    public sealed class SchematicProxy : MonoBehaviour
    {
        public string Text;
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class SchematicPlacementGhostPatch
    {
        /// <summary>
        /// Ghosts are cut to the first 600 parts of the build order.
        /// </summary>
        private const int MaxGhostParts = 600;

        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Hashes whose ghost threw once are not attempted again.
        /// </summary>
        private static readonly HashSet<int> s_failed = new HashSet<int>();

        private static void Postfix(Player __instance)
        {
            GameObject ghost = null;
            int hash = 0;
            try
            {
                GameObject placement = s_ghost(__instance);
                SchematicProxy proxy = placement != null ? placement.GetComponent<SchematicProxy>() : null;
                if (proxy == null || string.IsNullOrEmpty(proxy.Text))
                    return;
                hash = proxy.Text.GetStableHashCode();
                if (s_failed.Contains(hash))
                    return;
                List<HouseTemplates.Part> parts = BlueprintItems.OrderOf(proxy.Text);
                if (parts.Count > MaxGhostParts)
                    parts = parts.Take(MaxGhostParts).ToList();
                ghost = BlueprintSite.MakeGhost(parts, placement.transform, Quaternion.identity, null, true);
                // The anchor needs the footprint to choose its side and measure ground height.
                ghost.AddComponent<SchematicGhostAnchor>().Init(BlueprintItems.FootprintOf(proxy.Text));
            }
            catch (Exception e)
            {
                // On failure the partial ghost is destroyed and a warning is logged once per hash.
                // The placement ghost remains, just without the house preview.
                if (ghost != null)
                    UnityEngine.Object.Destroy(ghost);
                if (hash != 0 && s_failed.Add(hash))
                    Plugin.Log.LogWarning("Схематик: призрак дома не собрался — показываю без него. " + e?.ToString());
            }
        }
    }
}
