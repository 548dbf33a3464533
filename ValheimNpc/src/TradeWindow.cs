/*
 * Builds and runs the trade panel for one NPC trader. Open checks CloseReason, then lays out the
 * buy list, the source buttons and the sell list, and calls Refresh to fill them. Update runs the
 * same check every frame and shuts the panel when trading becomes impossible or Escape is pressed.
 * Every buy, sell or source click acts through the trader and then calls Refresh, which rebuilds
 * both lists from current stock and inventory. Shared static state (panel, trader, source flag,
 * coin timer) is valid only between Open and Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    /// <summary>
    /// Лавка торговца: слева его товары (цена, сколько за раз, кнопка «Купить»), справа то, что он
    /// купит — из сумки игрока или, у своего поселенного торговца, из сундуков поселения.
    /// Деньги и товар переходят через VikingNpc.Buy, Sell и SellFromSettlementChest.
    /// </summary>
    internal static class TradeWindow
    {
        private const float Width = 1040f;
        private const float Height = 680f;
        private const float ListWidth = 480f;
        private const float RowHeight = 54f;
        /// <summary>
        /// CloseReason closes the shop once player and trader are farther apart than this distance.
        /// </summary>
        private const float MaxTradeDistance = 8f;
        private const float BuyX = -252f;
        private const float SellX = 252f;

        private static GameObject s_panel;
        /// <summary>
        /// Set only by Open and cleared by Close, so it is meaningful only while s_panel exists.
        /// </summary>
        private static VikingNpc s_trader;
        private static RectTransform s_buyList, s_sellList, s_sources;
        private static Text s_coins;
        /// <summary>
        /// True when the sell list shows the settlement's chests instead of the player's bag; Open
        /// resets it, and Refresh forces it off when chest trading is not allowed.
        /// </summary>
        private static bool s_fromChests;
        /// <summary>
        /// Time.time at which the coin label is next redrawn; ShowCoins pushes it one second ahead.
        /// </summary>
        private static float s_coinsAt;

        /// <summary>Открыта ли лавка.</summary>
        public static bool IsOpen => s_panel != null;

        /// <summary>Торговец, чья лавка открыта, если открыта.</summary>
        public static VikingNpc Current => IsOpen ? s_trader : null;

        /// <summary>Открыть лавку торговца; если торговать сейчас нельзя — сказать почему.</summary>
        public static void Open(VikingNpc trader)
        {
            // Close runs first, so any earlier panel is destroyed and its input block released
            // before a new one is built, and an early return leaves no panel open.
            Close();
            Player player = Player.m_localPlayer;
            if (GUIManager.CustomGUIFront == null || trader == null || player == null) return;
            string reason = CloseReason(trader);
            if (reason != null)
            {
                TellClosed("торговля", trader, reason);
                return;
            }
            // Any dialog with the NPC is closed before the shop panel replaces it.
            VikingDialog.Close();
            s_trader = trader;
            s_fromChests = false;

            s_panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Width, Height, false);
            Transform p = s_panel.transform;
            VikingUi.ApplyScale(p, Height);
            VikingUi.Label(p, trader.GetNameToken() + " — $vnpc_trade_title", new Vector2(0f, -22f), new Vector2(960f, 36f), 26, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            VikingUi.Label(p, "$vnpc_trade_pick", new Vector2(0f, -56f), new Vector2(960f, 22f), 15, VikingUi.Beige, TextAnchor.MiddleCenter, false);
            s_coins = VikingUi.Label(p, "", new Vector2(370f, -22f), new Vector2(220f, 36f), 17, Color.white, TextAnchor.MiddleRight, false);

            VikingUi.Label(p, "$vnpc_trade_buy_list", new Vector2(BuyX, -84f), new Vector2(ListWidth, 30f), 20, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            VikingUi.Label(p, "$vnpc_trade_sell_list", new Vector2(SellX, -84f), new Vector2(ListWidth, 30f), 20, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            s_buyList = List(p, new Vector2(BuyX, -120f), 490f);
            s_sources = VikingUi.Rect(p, "Sources", new Vector2(SellX, -118f), new Vector2(ListWidth, 40f));
            s_sellList = List(p, new Vector2(SellX, -164f), 446f);
            VikingUi.WideButton(p, "$vnpc_trade_close", new Vector2(0f, -624f), 200f, 42f, true, Close);

            // Refresh needs s_trader and every list container to exist, so it runs only after the
            // whole layout is built.
            Refresh();
            // Paired with BlockInput(false) in Close, which runs only when a panel existed.
            GUIManager.BlockInput(true);
        }

        /// <summary>Закрыть лавку.</summary>
        public static void Close()
        {
            if (s_panel != null)
            {
                UnityEngine.Object.Destroy(s_panel);
                s_panel = null;
                GUIManager.BlockInput(false);
            }
            s_trader = null;
        }

        /// <summary>
        /// Почему с торговцем сейчас нельзя торговать (токен для игрока), или null, если можно:
        /// игрок погиб или отошёл, торговца нет, он повален или враждебен, спит, или у него нет лавки.
        /// </summary>
        internal static string CloseReason(VikingNpc trader)
        {
            Player player = Player.m_localPlayer;
            // Null, dead or distant player, and a missing or invalid trader, all give the "too
            // far" token; this check also keeps the later trader calls from running on null.
            if (player == null || player.IsDead() || trader == null || !trader.NetView.IsValid()
                || Vector3.Distance(player.transform.position, trader.transform.position) > MaxTradeDistance)
                return "$vnpc_trade_too_far";
            if (trader.IsDowned() || trader.IsHostile()) return "$vnpc_trade_closed";
            // The "no shop" token is used only when the trader is hired and has no base; any other
            // refusal reads as plain "closed".
            if (!trader.CanTradeNow()) return trader.IsHired() && !trader.HasBase() ? "$vnpc_trade_no_shop" : "$vnpc_trade_closed";
            return null;
        }

        /// <summary>Сказать игроку, что окно (лавка или заказ) закрылось и почему.</summary>
        internal static void TellClosed(string what, VikingNpc trader, string reason)
        {
            bool known = trader != null && trader.NetView.IsValid();
            // The trader's name is added only when the trader still has a valid network view.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, known ? trader.GetNameToken() + ": " + reason : reason);
            // The reason is localized for the log only; the player message passes the raw token
            // on.
            Plugin.Log.LogInfo($"Окно «{what}» закрыто: {Localization.instance.Localize(reason)}");
        }

        /// <summary>Закрыться, когда торговать больше нельзя, или по Escape; держать свежим счёт монет.</summary>
        public static void Update()
        {
            if (!IsOpen) return;
            // This is checked before Escape, so the player is told why the shop closed whenever
            // that happens.
            string reason = CloseReason(s_trader);
            if (reason != null)
            {
                TellClosed("торговля", s_trader, reason);
                Close();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // The coin count is refreshed at most once per second between Refresh calls, which
            // also update it.
            if (Time.time >= s_coinsAt) ShowCoins();
        }

        // Прокручиваемый список строк: возвращает Content, куда кладутся строки.
        private static RectTransform List(Transform panel, Vector2 pos, float height)
        {
            RectTransform view = VikingUi.Rect(panel, "List", pos, new Vector2(ListWidth, height));
            // The mask clips rows that scroll outside the fixed-size view.
            view.gameObject.AddComponent<RectMask2D>();
            Image background = view.gameObject.AddComponent<Image>();
            background.sprite = VikingUi.Rounded();
            background.type = Image.Type.Sliced;
            background.color = VikingUi.CardColor;
            RectTransform content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(view, false);
            // Content is anchored across the top edge with its pivot at the top, so Fit's height
            // grows it downward from the list's top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            // Clamped movement stops scrolling at the ends of the content instead of letting it
            // bounce past them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        /// <summary>
        /// Counts coins across the player's whole inventory; with no local player it returns 0.
        /// </summary>
        private static int Coins() => Player.m_localPlayer != null
            ? Player.m_localPlayer.GetInventory().CountItems("$item_coins", -1)
            : 0;

        private static void ShowCoins()
        {
            s_coinsAt = Time.time + 1f;
            s_coins.text = Localization.instance.Localize($"$vnpc_trade_coins: {Coins()}");
        }

        // Перестроить оба списка после покупки, продажи или смены источника.
        private static void Refresh()
        {
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            // Coins are read once per rebuild; every buy button is enabled or disabled from this
            // value.
            int coins = Coins();
            ShowCoins();

            VikingUi.Clear(s_buyList);
            List<Trader.TradeItem> stock = s_trader.TradeStock();
            for (int i = 0; i < stock.Count; i++)
            {
                Trader.TradeItem item = stock[i];
                ItemDrop.ItemData data = item.m_prefab.m_itemData;
                string name = data.m_shared.m_name + (item.m_stack > 1 ? $" ×{item.m_stack}" : "");
                // A rare-of-the-week item gets a gold name and a second smaller line under it.
                if (s_trader.IsRareOfWeek(item)) name = $"<color=#ffd070>{name}</color>\n<size=12>$vnpc_rare_week</size>";
                // For example, with 50 coins, an item priced 60 shows its price in the "bad"
                // colour and a disabled buy button.
                bool affordable = coins >= item.m_price;
                Row(s_buyList, i, data.GetIcon(), name, $"{item.m_price} $vnpc_coins", affordable ? VikingUi.Orange : VikingUi.Bad,
                    "$vnpc_trade_buy", affordable, () => { s_trader.Buy(player, item); Refresh(); });
            }
            // Fits the content height to the rows just added, so scrolling covers exactly the
            // list.
            Fit(s_buyList, stock.Count);

            bool chests = s_trader.CanTradeFromSettlementChests(player);
            // If chest trading became unavailable, for example after moving away, the list falls
            // back to the bag.
            if (!chests) s_fromChests = false;
            VikingUi.Clear(s_sources);
            // With chests available, the bag button sits at x -120 and the chests button at 120;
            // otherwise the bag button is centred alone.
            Source("$vnpc_trade_source_bag", false, chests ? -120f : 0f);
            if (chests) Source("$vnpc_trade_source_chests", true, 120f);

            VikingUi.Clear(s_sellList);
            int rows = 0;
            if (s_fromChests)
            {
                foreach (Container chest in s_trader.SettlementTradeChests(player))
                {
                    // Rows list each chest item with a positive sale total; ToList takes a
                    // snapshot of the items at this moment.
                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToList())
                    {
                        if (s_trader.SaleTotal(item) <= 0) continue;
                        // The callback captures this chest, so selling later draws from the chest
                        // the row was built for.
                        Container from = chest;
                        SellRow(rows++, item, () =>
                        {
                            // A failed sale, for example when the chest is no longer available, is
                            // reported to the player; the list is rebuilt either way.
                            if (!s_trader.SellFromSettlementChest(player, from, item))
                                player.Message(MessageHud.MessageType.Center, "$vnpc_trade_chest_unavailable");
                            Refresh();
                        });
                    }
                }
            }
            else
            {
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                {
                    // Equipped items and items the trader would pay nothing for are not offered.
                    if (item.m_equipped || s_trader.SaleTotal(item) <= 0) continue;
                    SellRow(rows++, item, () => { s_trader.Sell(player, item); Refresh(); });
                }
            }
            // With no rows, a hint explains whether the chests or the bag had nothing to sell.
            if (rows == 0)
                VikingUi.Label(s_sellList, s_fromChests ? "$vnpc_trade_chests_empty" : "$vnpc_trade_nothing_to_sell",
                    new Vector2(0f, -20f), new Vector2(ListWidth - 30f, 40f), 16, VikingUi.Muted, TextAnchor.MiddleCenter, false);
            Fit(s_sellList, rows);
        }

        // Кнопка источника продажи: сумка или сундуки поселения; выбранная подсвечена.
        private static void Source(string label, bool chests, float x)
        {
            // The button for the current source is highlighted and disabled; only the other one
            // can be clicked.
            bool active = s_fromChests == chests;
            VikingUi.WideButton(s_sources, active ? $"<color=#ffb040>{label}</color>" : label, new Vector2(x, 0f), 220f, 36f, !active,
                () => { s_fromChests = chests; Refresh(); });
        }

        private static void SellRow(int index, ItemDrop.ItemData item, Action sell)
        {
            string name = item.m_shared.m_name + (item.m_stack > 1 ? $" ×{item.m_stack}" : "");
            // A positive market drop adds a smaller discount line under the price and turns it to
            // the warning colour.
            int drop = s_trader.MarketDropPercent(item);
            string price = $"+{s_trader.SaleTotal(item)} $vnpc_coins" + (drop > 0 ? $"\n<size=12>-{drop}% $vnpc_discount</size>" : "");
            Row(s_sellList, index, item.GetIcon(), name, price, drop > 0 ? VikingUi.Warn : VikingUi.Good, "$vnpc_trade_sell", true, sell);
        }

        // Строка списка: значок, имя, цена и кнопка действия.
        private static void Row(RectTransform list, int index, Sprite icon, string name, string price, Color priceColor,
            string action, bool enabled, Action onClick)
        {
            float width = ListWidth - 16f;
            // Rows stack downward 54 units apart starting 6 below the top; for example, index 2
            // sits at -6 - 108 = -114, and each box is 48 high, leaving a 6-unit gap.
            Image box = VikingUi.Box(list, new Vector2(0f, -6f - index * RowHeight), new Vector2(width, RowHeight - 6f), new Color(0f, 0f, 0f, 0.35f));
            Transform row = box.transform;
            // Positions are measured from the row centre in a 464-wide row: the icon at -206, the
            // name at -90, the price at 57 and the button at 172.
            VikingUi.IconImage(row, icon, new Vector2(-width / 2f + 26f, -4f), 40f);
            VikingUi.Label(row, name, new Vector2(-width / 2f + 52f + 90f, -4f), new Vector2(180f, RowHeight - 14f), 15, Color.white, TextAnchor.MiddleLeft, false);
            VikingUi.Label(row, price, new Vector2(width / 2f - 175f, -4f), new Vector2(100f, RowHeight - 14f), 15, priceColor, TextAnchor.MiddleRight, true);
            VikingUi.WideButton(row, action, new Vector2(width / 2f - 60f, -7f), 100f, 34f, enabled, onClick);
        }

        private static void Fit(RectTransform list, int rows)
        {
            // Height is the rows plus a 12-unit margin; for example, 3 rows give 3 * 54 + 12 =
            // 174.
            list.sizeDelta = new Vector2(0f, rows * RowHeight + 12f);
        }
    }
}
