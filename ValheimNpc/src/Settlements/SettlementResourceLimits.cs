/*
 * Keeps per-banner stock targets for settlement resources and measures how much of each resource a
 * settlement already holds, so that workers can stop gathering once a target is met. Limit reads a
 * banner's target from its ZDO, Stock counts matching items across nearby storage, residents,
 * loose drops, smelters and cooking stations, and RemainingFor combines every banner that governs
 * a worker into the smallest room left. ItemPrefab and the token/prefab maps from EnsureMap turn
 * carried items and older name-token keys into the prefab name the targets are stored under. Open
 * and Edit build a paged, searchable dialog at the banner and send a new target to the banner
 * through an RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>Resource targets are owned by the settlement banner: the dialog opens at the banner and the chosen target is sent to the banner's ZDO.</summary>
    internal static class SettlementResourceLimits
    {
        private const int PageSize = 8;
        /// <summary>
        /// Upper bound for both the stored target and the editing slider; with LimitStep the slider
        /// moves in steps of 100.
        /// </summary>
        private const int MaxLimit = 50000;
        private const int LimitStep = 100;
        /// <summary>
        /// How long a counted stock stays valid, so repeated checks within half a second reuse one
        /// scan.
        /// </summary>
        private const float StockCacheSeconds = 0.5f;

        /// <summary>ZDO key of a banner's stock target for the given prefab.</summary>
        internal static int Key(string prefab) { return ("vnpc_resource_limit_" + prefab).GetStableHashCode(); }
        /// <summary>
        /// Returns 0 for a null banner, an empty prefab or an unset target, and 0 means the banner
        /// sets no limit on that prefab.
        /// </summary>
        internal static int Limit(ZDO banner, string prefab)
        {
            if (banner == null || string.IsNullOrEmpty(prefab)) return 0;
            int limit = banner.GetInt(Key(prefab), 0);
            // Settlement targets use the canonical prefab name. Honor an
            // older target stored under the item's name token.
            string legacy = limit <= 0 ? LegacyToken(prefab) : null;
            // Only consulted when the canonical key holds nothing positive, so a target saved
            // under the prefab name always wins over one under the token.
            if (legacy != null) limit = banner.GetInt(Key(legacy), 0);
            // Stored values outside the range are pulled back, e.g. 80000 reads as 50000 and a
            // negative value as 0.
            return Mathf.Clamp(limit, 0, MaxLimit);
        }

        /// <summary>
        /// Layer masks are computed lazily; 0 marks a mask not yet looked up.
        /// </summary>
        private static int s_chestMask, s_itemMask;
        /// <summary>
        /// Keyed by banner id and prefab; the value holds the counted stock and the Time.time at
        /// which it expires.
        /// </summary>
        private static readonly Dictionary<ValueTuple<ZDOID, string>, ValueTuple<int, float>> s_stockCache =
            new Dictionary<ValueTuple<ZDOID, string>, ValueTuple<int, float>>();
        /// <summary>
        /// Token to first prefab carrying it, used to turn a carried item's name back into a
        /// prefab.
        /// </summary>
        private static Dictionary<string, string> s_prefabByToken;
        private static Dictionary<string, string> s_tokenByPrefab;
        /// <summary>
        /// The database instance and item count the maps were built from, checked to decide when to
        /// rebuild.
        /// </summary>
        private static ObjectDB s_mapDb;
        private static int s_mapCount;

        /// <summary>The token/prefab map is invariant for a loaded ObjectDB. Reuse it, rebuilding only when the loaded item set changes.</summary>
        private static void EnsureMap()
        {
            ObjectDB db = ObjectDB.instance;
            // Nothing is built while no ObjectDB exists, so callers must cope with both maps still
            // being null.
            if (db == null || (s_prefabByToken != null && s_mapDb == db && s_mapCount == db.m_items.Count)) return;
            s_mapDb = db; s_mapCount = db.m_items.Count;
            s_prefabByToken = new Dictionary<string, string>(StringComparer.Ordinal);
            s_tokenByPrefab = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                string token = drop?.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(token)) continue;
                // Several prefabs can share a name token; the first one listed keeps the token,
                // while every prefab still records its own token.
                if (!s_prefabByToken.ContainsKey(token)) s_prefabByToken[token] = go.name;
                s_tokenByPrefab[go.name] = token;
            }
        }
        /// <summary>
        /// Gives the older key name for a prefab, or null when the prefab is unknown, its token
        /// equals its name, or it has a separate drop prefab.
        /// </summary>
        internal static string LegacyToken(string prefab)
        {
            EnsureMap();
            if (s_tokenByPrefab == null || !s_tokenByPrefab.TryGetValue(prefab, out string token) || token == prefab)
                return null;
            // Only a known item without a separate drop prefab may use its
            // name token as an alias.
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            if (item == null || item.GetComponent<ItemDrop>()?.m_itemData.m_dropPrefab != null) return null;
            return token;
        }
        /// <summary>
        /// Sums the prefab across several sources and returns 0 for a null banner or empty prefab;
        /// the result is cached per banner and prefab for StockCacheSeconds.
        /// </summary>
        internal static int Stock(ZDO banner, string prefab)
        {
            if (banner == null || string.IsNullOrEmpty(prefab)) return 0;
            // A settlement can contain many inventories and items. The short
            // cache preserves responsiveness while bounding repeated scans.
            ZDOID settlementId = banner.m_uid;
            // A cached count is used only while its expiry time is still ahead of Time.time.
            if (s_stockCache.TryGetValue(new ValueTuple<ZDOID, string>(settlementId, prefab), out ValueTuple<int, float> cached) && cached.Item2 > Time.time) return cached.Item1;
            if (s_chestMask == 0) s_chestMask = LayerMask.GetMask("piece", "piece_nonsolid");
            Vector3 p = banner.GetPosition();
            int stock = 0;
            // Chests and cooking stations are searched 30 beyond the settlement radius, while
            // loose drops and smelters use the plain radius.
            float searchRadius = Settlements.RadiusOf(banner) + 30f;
            // Unclaimed storage containers.
            foreach (Container chest in AreaScan.Components<Container>(p, searchRadius, s_chestMask))
                if (VikingNpc.IsStorageChest(chest) && NpcSettlements.PieceFaction(chest) == VikingFaction.None)
                    stock += CountIn(chest.GetInventory(), prefab);
            Vector3 center = Settlements.StandPoint(banner);
            foreach (VikingNpc npc in VikingNpc.All)
                if (npc != null && npc.IsResidentOf(center))
                    stock += CountIn(npc.BackpackInventory, prefab);
            if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
            foreach (var drop in AreaScan.Components<ItemDrop>(p, Settlements.RadiusOf(banner), s_itemMask))
                if (drop != null && drop.m_itemData != null && ItemPrefab(drop.m_itemData) == prefab) stock += drop.m_itemData.m_stack;
            foreach (Smelter smelter in AreaScan.Components<Smelter>(p, Settlements.RadiusOf(banner), s_chestMask))
            {
                ZNetView view = smelter != null ? smelter.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                // Each queued smelter input counts as one unit of the output it converts to, and
                // at most 100 queue entries are read.
                for (int i = 0; i < queued && i < 100; i++)
                    if (ConvertsTo(smelter, zdo.GetString("item" + i, ""), prefab)) stock++;
                // The smelter's stored finished product and its amount also count toward the
                // output prefab.
                if (ConvertsTo(smelter, zdo.GetString(ZDOVars.s_spawnOre, ""), prefab)) stock += zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            }
            foreach (CookingStation station in AreaScan.Components<CookingStation>(p, searchRadius, s_chestMask))
            {
                ZNetView view = station != null ? station.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || station.m_slots == null) continue;
                for (int slot = 0; slot < station.m_slots.Length; slot++)
                {
                    string name = view.GetZDO().GetString("slot" + slot, "");
                    // A slot counts once if it already holds the prefab or holds an input the
                    // station converts into it, e.g. a slot with raw meat counts toward a
                    // cooked-meat target.
                    if (!string.IsNullOrEmpty(name) && (name == prefab || station.m_conversion.Any(c => c.m_from && c.m_to && c.m_from.gameObject.name == name && c.m_to.gameObject.name == prefab))) stock++;
                }
            }
            // The cache is emptied entirely once it grows past 2048 entries, keeping its size
            // bounded.
            if (s_stockCache.Count > 2048) s_stockCache.Clear();
            s_stockCache[new ValueTuple<ZDOID, string>(settlementId, prefab)] = new ValueTuple<int, float>(stock, Time.time + StockCacheSeconds);
            return stock;
        }
        /// <summary>
        /// Adds up stacks whose ItemPrefab matches; a null inventory counts 0.
        /// </summary>
        private static int CountIn(Inventory inventory, string prefab)
        {
            if (inventory == null) return 0;
            int n = 0;
            foreach (var item in inventory.GetAllItems()) if (ItemPrefab(item) == prefab) n += item.m_stack;
            return n;
        }
        /// <summary>The banners governing a worker: its declared settlement's banner plus every banner near the
        /// given point (or the worker itself). A worker that is not a worker has none.</summary>
        private static List<ZDO> BannersFor(VikingNpc worker, Vector3? at)
        {
            var banners = new List<ZDO>();
            // Returns an empty list, meaning nothing limits, for non-workers or before the ZDO
            // manager exists.
            if (worker == null || !worker.IsWorker() || ZDOMan.instance == null) return banners;
            ZDOID settlementId = worker.GetSettlementId();
            ZDO declared = settlementId.IsNone() ? null : ZDOMan.instance.GetZDO(settlementId);
            if (declared != null) banners.Add(declared);
            // Banners near the given point, or the worker when none is given, are added after the
            // declared one without repeating it.
            foreach (var banner in SettlementBanner.AllNear(at ?? worker.transform.position, Settlements.SearchRadius))
            { var z = banner.GetComponent<ZNetView>().GetZDO(); if (z != null && !banners.Contains(z)) banners.Add(z); }
            return banners;
        }
        /// <summary>The smallest room left below any governing banner's target for the prefab. Banners without a
        /// target (0) don't limit; int.MaxValue means nothing limits.</summary>
        private static int RemainingFor(VikingNpc worker, string prefab, Vector3? at)
        {
            // An empty prefab is never limited.
            if (string.IsNullOrEmpty(prefab)) return int.MaxValue;
            int remaining = int.MaxValue;
            foreach (ZDO banner in BannersFor(worker, at))
            {
                int limit = Limit(banner, prefab);
                // With two banners, one targeting 500 with 620 stocked gives 0 and one targeting
                // 1000 with 300 stocked gives 700, so the result is 0.
                if (limit > 0) remaining = Mathf.Min(remaining, Mathf.Max(0, limit - Stock(banner, prefab)));
            }
            return remaining;
        }
        /// <summary>
        /// True only when some governing banner has no room left; a null drop is never at limit.
        /// </summary>
        internal static bool IsAtLimit(VikingNpc worker, ItemDrop drop, Vector3? at = null)
        { return drop != null && RemainingFor(worker, drop.gameObject.name, at) == 0; }
        /// <summary>
        /// A null drop reports int.MaxValue, the same value as nothing limiting.
        /// </summary>
        internal static int Remaining(VikingNpc worker, ItemDrop drop, Vector3? at = null)
        { return drop == null ? int.MaxValue : RemainingFor(worker, drop.gameObject.name, at); }

        /// <summary>
        /// The first conversion route whose input matches decides; a later route with the same
        /// input is never checked.
        /// </summary>
        private static bool ConvertsTo(Smelter smelter, string input, string output)
        {
            if (string.IsNullOrEmpty(input)) return false;
            foreach (var route in smelter.m_conversion)
                if (route != null && route.m_from != null && route.m_to != null && route.m_from.gameObject.name == input) return route.m_to.gameObject.name == output;
            return false;
        }

        /// <summary>
        /// Works on carried item data, resolving its stock prefab through ItemPrefab before
        /// checking.
        /// </summary>
        internal static bool IsAtLimit(VikingNpc worker, ItemDrop.ItemData item)
        { return item != null && RemainingFor(worker, ItemPrefab(item), null) == 0; }

        /// <summary>The prefab a carried resource will become in the settlement stock. Use the drop prefab when
        /// present and otherwise map a known name token back to its prefab.</summary>
        internal static string ItemPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            // The drop prefab takes priority; otherwise the name token is mapped back, and an
            // unknown token is returned unchanged.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            string name = item.m_shared?.m_name ?? "";
            EnsureMap();
            return s_prefabByToken != null && s_prefabByToken.TryGetValue(name, out string prefab) ? prefab : name;
        }
        /// <summary>
        /// Lists material and consumable items once per stock prefab, grouped the same way
        /// ItemPrefab resolves them, sorted by localized name.
        /// </summary>
        private static List<GameObject> Resources()
        {
            if (ObjectDB.instance == null) return new List<GameObject>();
            return ObjectDB.instance.m_items.Where(go => go != null)
                .Select(go => (go, drop: go.GetComponent<ItemDrop>()))
                .Where(pair => pair.drop != null && (pair.drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material || pair.drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
                .GroupBy(pair => pair.drop.m_itemData.m_dropPrefab != null ? pair.drop.m_itemData.m_dropPrefab.name : pair.go.name, StringComparer.Ordinal)
                .Select(group => group.First().go)
                .OrderBy(go => Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        internal static void Open(SettlementBanner banner, Player player, int page = 0, string query = "")
        {
            if (!CanOpen(banner, player)) return;
            ZDO zdo = banner.NetView.GetZDO();
            // A null query becomes empty, and surrounding spaces are trimmed before filtering.
            query = (query ?? "").Trim();
            var resources = Resources();
            // The search matches the localized display name in the current culture, or the prefab
            // name ignoring case.
            if (query.Length > 0)
                resources = resources.Where(go => Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    go.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // For example, 17 matches give ceil(17/8) = 3 pages, and no matches still give one
            // page.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(resources.Count / (float)PageSize));
            // A page left over from an earlier, wider search is clamped into the new range.
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var options = new List<VikingDialog.Option>();
            foreach (GameObject go in resources.Skip(page * PageSize).Take(PageSize))
            {
                var item = go.GetComponent<ItemDrop>().m_itemData;
                // The key is picked the same way as in Resources, so a target is stored under the
                // same prefab the stock is counted by.
                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : go.name;
                int stock = Stock(zdo, prefab), limit = Limit(zdo, prefab);
                string label = Localization.instance.Localize(item.m_shared.m_name) + " — " + stock + "/" + (limit > 0 ? limit.ToString() : Localization.instance.Localize("$vnpc_resource_unlimited"));
                // Every option shows stock against target, but only players with access can open
                // the editor from it.
                options.Add(new VikingDialog.Option(label, HasAccess(banner, player), () => Edit(banner, player, prefab, item.m_shared.m_name, page, query)));
            }
            // Previous, next and clear-search entries appear only when they have somewhere to go;
            // clearing returns to page 0 with no query.
            if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true, () => Open(banner, player, page - 1, query)));
            if (page + 1 < pageCount) options.Add(new VikingDialog.Option("$vnpc_resource_next", true, () => Open(banner, player, page + 1, query)));
            if (query.Length > 0) options.Add(new VikingDialog.Option("$vnpc_resource_clear_search", true, () => Open(banner, player)));
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => SettlementKeepDialog.Open(banner, player)));
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
            // Submitting a search always restarts at the first page.
            VikingDialog.Open(banner.transform, "$vnpc_resource_limits_title",
                resources.Count == 0 ? "$vnpc_resource_none" : string.Format("$vnpc_resource_limits_hint ({0}/{1})", page + 1, pageCount),
                options, new VikingDialog.Extras { Search = new VikingDialog.SearchSpec { Value = query, Placeholder = "$vnpc_resource_search_hint", SubmitLabel = "$vnpc_resource_search", Submit = value => Open(banner, player, 0, value) } });
        }
        private static void Edit(SettlementBanner banner, Player player, string prefab, string token, int page, string query)
        {
            if (!CanOpen(banner, player)) return;
            ZDO zdo = banner.NetView.GetZDO();
            // Edit re-checks distance, so a dialog opened from afar does nothing.
            int limit = Limit(zdo, prefab), stock = Stock(zdo, prefab);
            bool editable = HasAccess(banner, player);
            var extras = new VikingDialog.Extras
            {
                Subtitle = token,
                Slider = new VikingDialog.SliderSpec
                {
                    Caption = "$vnpc_resource_limit_caption", Min = 0f, Max = MaxLimit, Step = LimitStep, Value = limit, Enabled = editable, ApplyLabel = "$vnpc_resource_limit_save",
                    Describe = v => v <= 0f ? "$vnpc_resource_unlimited" : string.Format("{0:0}", v),
                    Apply = value =>
                    {
                        // The rounded value goes to the banner's network view as an RPC instead of
                        // being written into the ZDO here, and 0 clears the target.
                        banner.NetView.InvokeRPC("VNPC_ResourceLimit", prefab, Mathf.RoundToInt(value));
                        // After saving, the list reopens on the same page and query, showing the
                        // updated stock and target.
                        Open(banner, player, page, query);
                    }
                }
            };
            var options = new List<VikingDialog.Option> { new VikingDialog.Option("$vnpc_opt_back", true, () => Open(banner, player, page, query)) };
            VikingDialog.Open(banner.transform, "$vnpc_resource_limit_title", string.Format("$vnpc_resource_stock: {0}", stock),
                options, extras);
        }
        private static bool CanOpen(SettlementBanner banner, Player player)
        {
            // Both dialogs require a valid banner and a player within 6 units of it.
            return banner != null && banner.NetView != null && banner.NetView.IsValid() && player != null && Vector3.Distance(player.transform.position, banner.transform.position) <= 6f;
        }
        /// <summary>Settlement keepers may set their own resource-stock targets; anyone else can still read them.</summary>
        private static bool HasAccess(SettlementBanner banner, Player player)
        {
            // Editing additionally needs the ward access check at the banner's position to pass;
            // without it the list is read-only.
            return CanOpen(banner, player) && PrivateArea.CheckAccess(banner.NetView.GetZDO().GetPosition(), 0f, false, false);
        }
    }
}
