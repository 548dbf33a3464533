/*
 * Builds and runs a modal order panel for one trader. Open stores the trader and a catalog built
 * for the local player, then creates a wood panel with a tab row, a scrolling item grid, a details
 * card and a row of the player's orders. Refresh then rebuilds all four sections from the static
 * fields. Clicking a tab or a cell only changes s_category or s_selected and redraws, while
 * placing or collecting an order goes through the trader and then refreshes. Update must run every
 * frame while the window is open, to close it when the trader can no longer trade, redraw the
 * orders row every 1.5 seconds and drive wheel scrolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    /// <summary>
    /// The factor's shop: placing an order only takes the silver, and the item comes back tomorrow.
    /// What can be ordered is built from the player's catalog.
    /// </summary>
    internal static class OrderWindow
    {
        /// <summary>
        /// Panel size in UI units; Height is also passed to VikingUi.ApplyScale.
        /// </summary>
        private const float Width = 1040f;
        private const float Height = 680f;
        /// <summary>
        /// GridWidth is also the width of the tab row, so the tabs and the grid line up.
        /// </summary>
        private const float GridWidth = 620f;
        private const float GridHeight = 400f;
        /// <summary>
        /// With a 620-wide grid and 10 padding on each side, 600 is usable: six cells need 6×84 +
        /// 5×6 = 534, while seven would need 624, so each row holds six cells.
        /// </summary>
        private const float CellWidth = 84f;
        private const float CellHeight = 100f;

        /// <summary>
        /// Non-null exactly while the window is open; IsOpen and Current both key off it.
        /// </summary>
        private static GameObject s_panel;
        /// <summary>
        /// Pairs each drawn cell's background with its entry, so UpdateSelection can recolor cells
        /// without rebuilding the grid; cleared on every Refresh and on Close.
        /// </summary>
        private static readonly List<(Image, OrderCatalog.Entry)> s_cells = new();
        private static VikingNpc s_trader;
        /// <summary>
        /// Assigned only in Open, so items the player learns while the window is open appear only
        /// after it is reopened.
        /// </summary>
        private static List<OrderCatalog.Entry> s_catalog;
        private static OrderCatalog.Category s_category;
        private static OrderCatalog.Entry s_selected;
        private static RectTransform s_grid;
        private static ScrollRect s_scroll;
        private static RectTransform s_tabs, s_details, s_orders;
        private static Text s_coins;
        /// <summary>
        /// Time.time after which Update next redraws the orders row.
        /// </summary>
        private static float s_ordersAt;

        /// <summary>Whether the order window is open.</summary>
        public static bool IsOpen => s_panel != null;

        /// <summary>The factor whose shop is open, if any.</summary>
        public static VikingNpc Current => IsOpen ? s_trader : null;

        /// <summary>Open the shop for a factor; silver only changes hands when an order is taken.</summary>
        public static void Open(VikingNpc trader)
        {
            // Tears down any previous window first, so a new trader never leaves a second panel or
            // a stale input block; if the checks below fail, the result is simply a closed window.
            Close();
            Player player = Player.m_localPlayer;
            if (GUIManager.CustomGUIFront == null || trader == null || player == null) return;
            VikingDialog.Close();
            s_trader = trader;
            s_catalog = OrderCatalog.Build(player);
            // The default tab is the category with the most entries, but any Weapons entry
            // overrides it. With an empty catalog the enum default is kept and the grid shows the
            // nothing-known label instead.
            s_category = s_catalog.Count > 0
                ? s_catalog.GroupBy(e => e.Category).OrderByDescending(g => g.Count()).First().Key
                : default;
            s_category = s_catalog.Any(e => e.Category == OrderCatalog.Category.Weapons)
                ? OrderCatalog.Category.Weapons
                : s_category;
            s_selected = null;

            s_panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Width, Height, false);
            Transform p = s_panel.transform;
            VikingUi.ApplyScale(p, Height);
            VikingUi.Label(p, trader.GetNameToken() + " — $vnpc_order_open", new Vector2(0f, -22f), new Vector2(960f, 36f), 26, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            VikingUi.Label(p, "$vnpc_order_hint", new Vector2(0f, -56f), new Vector2(960f, 22f), 15, VikingUi.Beige, TextAnchor.MiddleCenter, false);
            // Starts empty because Refresh fills in the coin count.
            s_coins = VikingUi.Label(p, "", new Vector2(370f, -22f), new Vector2(220f, 36f), 17, Color.white, TextAnchor.MiddleRight, false);

            s_tabs = VikingUi.Rect(p, "Tabs", new Vector2(-190f, -86f), new Vector2(GridWidth, 96f));
            CreateGrid(p);
            s_details = VikingUi.Rect(p, "Details", new Vector2(330f, -86f), new Vector2(340f, 496f));
            // Moving the card background to first sibling makes it draw behind everything else on
            // the panel, including the details rect created just before it.
            VikingUi.Box(p, new Vector2(330f, -86f), new Vector2(340f, 496f), VikingUi.CardColor).transform.SetAsFirstSibling();
            s_orders = VikingUi.Rect(p, "Orders", new Vector2(0f, -530f), new Vector2(960f, 80f));
            VikingUi.WideButton(p, "$vnpc_trade_close", new Vector2(0f, -618f), 200f, 42f, true, Close);

            // Refresh needs every rect above to exist. Input is blocked only once the panel is
            // built, and Close unblocks it only when a panel exists, which keeps the two calls
            // paired.
            Refresh();
            GUIManager.BlockInput(true);
        }

        /// <summary>Close the shop.</summary>
        public static void Close()
        {
            if (s_panel != null)
            {
                UnityEngine.Object.Destroy(s_panel);
                s_panel = null;
                GUIManager.BlockInput(false);
            }
            // Trader and cells are reset even when no panel existed, so Current stays null.
            s_trader = null;
            s_cells.Clear();
        }

        /// <summary>Close with a word when the factor can no longer trade; keep the order list fresh and scroll the grid.</summary>
        public static void Update()
        {
            if (!IsOpen) return;
            // A non-null reason means the trader can no longer trade; it is reported before Close
            // because Close clears s_trader.
            string reason = TradeWindow.CloseReason(s_trader);
            if (reason != null)
            {
                TradeWindow.TellClosed("заказ", s_trader, reason);
                Close();
                return;
            }
            // This timed redraw lets an order turn ready while the window stays open.
            if (Time.time >= s_ordersAt) { s_ordersAt = Time.time + 1.5f; ShowOrders(); }
            // The ScrollRect's own sensitivity is zero, so wheel scrolling happens only here. Each
            // tick moves a fixed 150 units whatever the wheel magnitude, and the step is divided
            // by the overflow height to get a normalized step. For example, content 1000 tall in
            // the 400-tall view gives a range of 600, so one tick shifts the position by 0.25.
            // With no overflow nothing moves.
            float wheel = ZInput.GetMouseScrollWheel();
            if (s_scroll != null && !Mathf.Approximately(wheel, 0f))
            {
                float range = s_scroll.content.rect.height - ((RectTransform)s_scroll.transform).rect.height;
                if (range > 0f) s_scroll.verticalNormalizedPosition =
                    Mathf.Clamp01(s_scroll.verticalNormalizedPosition + Mathf.Sign(wheel) * 150f / range);
            }
        }

        private static void CreateGrid(Transform panel)
        {
            RectTransform view = VikingUi.Rect(panel, "Grid", new Vector2(-190f, -186f), new Vector2(GridWidth, GridHeight));
            // RectMask2D clips cells scrolled outside the viewport.
            view.gameObject.AddComponent<RectMask2D>();
            Image background = view.gameObject.AddComponent<Image>();
            background.sprite = VikingUi.Rounded();
            background.type = Image.Type.Sliced;
            background.color = VikingUi.CardColor;
            // The content stretches across the view's width and is anchored and pivoted at the
            // top. ContentSizeFitter grows its height with the number of rows, so the scroll range
            // in Update matches the real grid height.
            RectTransform content = new GameObject("Content", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter)).GetComponent<RectTransform>();
            content.SetParent(view, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            GridLayoutGroup grid = content.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(CellWidth, CellHeight);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(10, 10, 10, 10);
            grid.childAlignment = TextAnchor.UpperLeft;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            s_scroll = view.gameObject.AddComponent<ScrollRect>();
            s_scroll.content = content;
            s_scroll.viewport = view;
            s_scroll.horizontal = false;
            s_scroll.movementType = ScrollRect.MovementType.Clamped;
            // Zero sensitivity disables the built-in wheel scroll, which leaves Update's
            // fixed-step scrolling.
            s_scroll.scrollSensitivity = 0f;
            s_grid = content;
        }

        /// <summary>
        /// Counts coins in the local player's inventory; without a local player the count is 0.
        /// </summary>
        private static int Coins() => Player.m_localPlayer != null
            ? Player.m_localPlayer.GetInventory().CountItems("$item_coins", -1)
            : 0;

        /// <summary>
        /// Rebuilds every section from static state; called on open, on a tab change, and after
        /// placing or collecting orders.
        /// </summary>
        private static void Refresh()
        {
            if (!IsOpen) return;
            int coins = Coins();
            s_coins.text = Localization.instance.Localize($"$vnpc_trade_coins: {coins}");

            VikingUi.Clear(s_tabs);
            // Only categories present in the catalog get a tab, in the order
            // OrderCatalog.Categories lists them.
            List<OrderCatalog.Category> categories = OrderCatalog.Categories
                .Where(c => s_catalog.Any(e => e.Category == c)).ToList();
            for (int i = 0; i < categories.Count; i++)
            {
                OrderCatalog.Category category = categories[i];
                bool active = category == s_category;
                string name = Localization.instance.Localize(OrderCatalog.CategoryToken(category));
                // Tabs sit 88 apart, centered on the row: for three tabs the x positions are -88,
                // 0 and 88.
                Button tab = VikingUi.RoundButton(s_tabs, new Vector2(-(categories.Count - 1) * 44f + i * 88f, 0f), 50f,
                    OrderCatalog.CategoryIcon(category), active ? $"<color=#ffb040>{name}</color>" : name, true,
                    () => { s_category = category; s_selected = null; s_scroll.verticalNormalizedPosition = 1f; Refresh(); });
                if (active) tab.GetComponent<Image>().color = new Color(0.45f, 0.28f, 0.08f, 1f);
            }

            VikingUi.Clear(s_grid);
            s_cells.Clear();
            if (s_catalog.Count == 0)
                VikingUi.Label(s_grid, "$vnpc_order_nothing_known", Vector2.zero, new Vector2(580f, 60f), 16, VikingUi.Muted, TextAnchor.MiddleCenter, false);
            // Cells are recreated on every call, and their price colors use the coin count read at
            // the start of this call.
            foreach (OrderCatalog.Entry entry in s_catalog.Where(e => e.Category == s_category))
                s_cells.Add((Cell(entry, coins), entry));
            // s_selected survives a refresh, so the highlight is reapplied once the new cells
            // exist, for example after placing an order.
            UpdateSelection();
            ShowDetails(coins);
            ShowOrders();
        }

        private static Image Cell(OrderCatalog.Entry entry, int coins)
        {
            RectTransform cell = new GameObject("Cell", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
            cell.SetParent(s_grid, false);
            Image image = cell.GetComponent<Image>();
            image.sprite = VikingUi.Rounded();
            image.type = Image.Type.Sliced;
            image.color = new Color(0f, 0f, 0f, 0.5f);
            Button button = cell.GetComponent<Button>();
            button.targetGraphic = image;
            // The click stores the captured entry and updates only the highlight and the details,
            // recounting coins; the grid itself is not rebuilt.
            OrderCatalog.Entry chosen = entry;
            button.onClick.AddListener(() => { s_selected = chosen; UpdateSelection(); ShowDetails(Coins()); });

            VikingUi.IconImage(cell, entry.Item.GetIcon(), new Vector2(0f, -8f), 56f);
            if (entry.Stack > 1)
                VikingUi.Label(cell, $"×{entry.Stack}", new Vector2(22f, -4f), new Vector2(40f, 18f), 12, Color.white, TextAnchor.MiddleRight, false);
            // The price turns the bad color when the player has fewer coins than the price, for
            // example 40 coins against a price of 50.
            bool affordable = coins >= entry.Price;
            VikingUi.Label(cell, entry.Price.ToString(), new Vector2(0f, -70f), new Vector2(78f, 22f), 15,
                affordable ? VikingUi.Orange : VikingUi.Bad, TextAnchor.MiddleCenter, true);
            return image;
        }

        private static void UpdateSelection()
        {
            // Compares entries by reference, so only the selected entry's cell is highlighted and
            // every other cell returns to the dark tint.
            foreach ((Image cell, OrderCatalog.Entry entry) in s_cells)
                cell.color = entry == s_selected ? new Color(1f, 0.63f, 0.24f, 0.45f) : new Color(0f, 0f, 0f, 0.5f);
        }

        private static void ShowDetails(int coins)
        {
            VikingUi.Clear(s_details);
            float width = s_details.sizeDelta.x;
            // With nothing selected, the card shows only a prompt.
            if (s_selected == null)
            {
                VikingUi.Label(s_details, "$vnpc_order_pick", new Vector2(0f, -40f), new Vector2(width - 30f, 60f), 16, VikingUi.Muted, TextAnchor.MiddleCenter, false);
                return;
            }
            ItemDrop.ItemData item = s_selected.Item;
            VikingUi.IconImage(s_details, item.GetIcon(), new Vector2(0f, -16f), 96f);
            VikingUi.Label(s_details, item.m_shared.m_name + (s_selected.Stack > 1 ? $" ×{s_selected.Stack}" : ""),
                new Vector2(0f, -118f), new Vector2(width - 30f, 30f), 20, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            string stats = Stats(item);
            // y tracks the next free line; a stats block pushes the description down by its
            // measured height plus 8.
            float y = -150f;
            if (!string.IsNullOrEmpty(stats))
            {
                Text statsText = VikingUi.Label(s_details, stats, new Vector2(0f, y), new Vector2(width - 30f, 22f), 15, VikingUi.Good, TextAnchor.MiddleCenter, false);
                statsText.rectTransform.sizeDelta = new Vector2(width - 30f, Mathf.Max(22f, statsText.preferredHeight));
                y -= statsText.preferredHeight + 8f;
            }
            string description = Localization.instance.Localize(item.m_shared.m_description ?? "");
            // Descriptions longer than 260 characters are cut to 257 plus an ellipsis, so at most
            // 258 are shown, and the text box is capped at 150 units tall.
            if (description.Length > 260) description = description.Substring(0, 257) + "…";
            Text body = VikingUi.Label(s_details, description, new Vector2(0f, y), new Vector2(width - 34f, 20f), 14, Color.white, TextAnchor.UpperCenter, false);
            body.rectTransform.sizeDelta = new Vector2(width - 34f, Mathf.Min(150f, body.preferredHeight));

            bool affordable = coins >= s_selected.Price;
            // The place button is disabled when the player already has eight or more orders with
            // this trader, or lacks the coins; in the label, the full-orders reason takes
            // precedence.
            bool full = s_trader.OrdersOf(Player.m_localPlayer).Count >= 8;
            VikingUi.Label(s_details, $"$vnpc_order_price: {s_selected.Price} $vnpc_coins · $vnpc_order_tomorrow",
                new Vector2(0f, -404f), new Vector2(width - 30f, 24f), 16, affordable ? Color.white : VikingUi.Bad, TextAnchor.MiddleCenter, true);
            string label = full ? "$vnpc_order_place ($vnpc_reason_orders_full)" : affordable ? "$vnpc_order_place" : "$vnpc_order_place ($vnpc_reason_no_coins)";
            // Capturing the entry makes the button place the order that was shown, even if the
            // selection changes later.
            OrderCatalog.Entry chosen = s_selected;
            VikingUi.WideButton(s_details, label, new Vector2(0f, -434f), width - 60f, 44f, affordable && !full, () =>
            {
                // Places the order through the trader with the entry's prefab, stack and price,
                // then Refresh redraws the coins, price colors and orders row.
                s_trader.PlaceOrder(Player.m_localPlayer, chosen.Prefab, chosen.Stack, chosen.Price);
                Refresh();
            });
        }

        /// <summary>
        /// Adds only stats with positive values, and damage only for weapons, joined with a middle
        /// dot. An item with none of them yields an empty string, which ShowDetails skips.
        /// </summary>
        private static string Stats(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            List<string> stats = new();
            float damage = shared.m_damages.GetTotalDamage();
            if (item.IsWeapon() && damage > 0f) stats.Add($"$vnpc_stat_damage {damage:0}");
            if (shared.m_armor > 0f) stats.Add($"$vnpc_stat_armor {shared.m_armor:0}");
            if (shared.m_blockPower > 0f) stats.Add($"$vnpc_stat_block {shared.m_blockPower:0}");
            if (shared.m_food > 0f) stats.Add($"$vnpc_stat_food +{shared.m_food:0} / +{shared.m_foodStamina:0}");
            if (shared.m_toolTier > 0) stats.Add($"$vnpc_stat_tier {shared.m_toolTier}");
            return string.Join(" · ", stats);
        }

        /// <summary>
        /// Redraws the orders row from the trader's list for the local player; Update also calls
        /// this on a timer.
        /// </summary>
        private static void ShowOrders()
        {
            VikingUi.Clear(s_orders);
            Player player = Player.m_localPlayer;
            List<(string Prefab, int Stack, int Day)> orders = s_trader.OrdersOf(player);
            float width = s_orders.sizeDelta.x;
            VikingUi.Label(s_orders, "$vnpc_order_yours", new Vector2(-width / 2f + 90f, -24f), new Vector2(170f, 30f), 16, VikingUi.Beige, TextAnchor.MiddleLeft, false);
            if (orders.Count == 0)
            {
                VikingUi.Label(s_orders, "$vnpc_order_none", new Vector2(-width / 2f + 330f, -24f), new Vector2(300f, 30f), 15, VikingUi.Muted, TextAnchor.MiddleLeft, false);
                return;
            }
            // An order is ready once its day is today or earlier, so one due tomorrow turns ready
            // when the day advances and the timed redraw picks it up.
            int today = VikingNpc.Today();
            for (int i = 0; i < orders.Count; i++)
            {
                (string prefab, int stack, int day) = orders[i];
                bool ready = day <= today;
                // Boxes step 62 units from the left edge; with a width of 960 the first sits at x
                // -280 and the second at -218.
                float x = -width / 2f + 200f + i * 62f;
                Image box = VikingUi.Box(s_orders, new Vector2(x, -2f), new Vector2(56f, 56f),
                    ready ? new Color(0.2f, 0.45f, 0.15f, 0.7f) : new Color(0f, 0f, 0f, 0.5f));
                VikingUi.IconImage(box.transform, VikingUi.Icon(prefab), new Vector2(0f, -5f), 40f);
                VikingUi.Label(box.transform, ready ? "$vnpc_order_ready" : "$vnpc_order_tomorrow_short",
                    new Vector2(0f, -56f), new Vector2(70f, 18f), 11, ready ? VikingUi.Good : VikingUi.Muted, TextAnchor.MiddleCenter, false);
                if (stack > 1)
                    VikingUi.Label(box.transform, $"×{stack}", new Vector2(14f, -2f), new Vector2(34f, 16f), 11, Color.white, TextAnchor.MiddleRight, false);
            }
            // The collect button appears only when at least one order is ready, and shows how many
            // are.
            int ready2 = orders.Count(order => order.Day <= today);
            if (ready2 > 0)
                VikingUi.WideButton(s_orders, $"$vnpc_order_collect ({ready2})", new Vector2(width / 2f - 130f, -8f), 240f, 42f, true,
                    () => { s_trader.CollectOrders(player); Refresh(); });
        }
    }
}
