/*
 * Handles a viking's trading, delayed orders and personality traits, and turns the traits into the
 * factors its other behaviour reads. Buying, selling and collecting change the player's inventory
 * locally, then send RPCs so the owner of the network object updates shared state such as
 * settlement goods, demand and the order list. Orders and traits are both kept as delimited
 * strings in the ZDO and re-parsed on read. Traits are rolled once, when the trait string is first
 * found empty, and are then applied once per instance to speed and AI settings. The modifier
 * methods return multiplying factors, where 1 is neutral, or additive mood points.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Traits are saved as their integer values, so the numeric order of the members must stay fixed or
/// saved vikings change traits; None (0) is never kept as a trait.
/// </summary>
public enum VikingTrait
{
    None,
    Brave,
    Coward,
    Strong,
    Sturdy,
    Lazy,
    HardWorker,
    Greedy,
    Modest,
    Sleepyhead,
    NightOwl,
    Drunkard,
    Thrifty,
    Marksman,
    Berserker,
    Swift,
    Lucky,
    Cautious,
    Bully,
    KeenEyed,
    Enduring,
    Homebody,
    Rover,
    Chilly,
    Northerner,
    AfraidOfWater,
    Grumpy,
    Veteran,
    Cheerful,
    AnimalLover,
    Superstitious,
    Loner,
    Chatterbox,
    Native,
    Loyal,
    JackOfAllTrades,
    Dreamer,
    Curious
}

public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
{
    // --- trading ---

    internal List<Container> SettlementTradeChests(Player player)
    {
        // A banner is only looked up when the player may trade from settlement chests, and only
        // within 4 units of the base; without one the result is an empty list.
        SettlementBanner banner = CanTradeFromSettlementChests(player) ? SettlementBanner.FindOwnNear(BasePosition, 4f) : null;
        if (banner == null) return new List<Container>();
        // Zero marks the layer mask as not yet built, so it is built on the first call and reused
        // afterwards.
        if (s_traderChestMask == 0) s_traderChestMask = LayerMask.GetMask("piece", "piece_nonsolid");
        // Distinct drops repeated hits of the same chest, and the list is ordered nearest to the
        // banner first.
        return AreaScan.Components<Container>(banner.transform.position, TraderChestRadius, s_traderChestMask, QueryTriggerInteraction.UseGlobal)
            .Where(chest => CanTradeFromChest(player, chest, banner))
            .Distinct()
            .OrderBy(chest => Vector3.Distance(chest.transform.position, banner.transform.position))
            .ToList();
    }

    internal bool SellFromSettlementChest(Player player, Container chest, ItemDrop.ItemData item)
    {
        // Permission, banner and chest are checked again here rather than trusting the list shown
        // earlier, since the chest or the item may have changed since then.
        SettlementBanner banner = CanTradeFromSettlementChests(player) ? SettlementBanner.FindOwnNear(BasePosition, 4f) : null;
        if (item == null || !CanTradeFromChest(player, chest, banner) || !chest.GetInventory().ContainsItem(item)) return false;
        int total = SaleTotal(item);
        if (total <= 0) return false;
        // Name, stack and icon are read before the item leaves the chest, so the message reports
        // what was sold.
        string name = item.m_shared.m_name;
        int stack = item.m_stack;
        Sprite icon = item.GetIcon();
        // Taking ownership of the chest's network object makes the inventory change made here the
        // one that is kept and synced.
        chest.GetComponent<ZNetView>().ClaimOwnership();
        // No coins are given unless the item was actually removed.
        if (!chest.GetInventory().RemoveItem(item)) return false;
        GiveItem(player, "Coins", total);
        RecordSale(item, stack);
        player.Message(MessageHud.MessageType.TopLeft, $"$vnpc_trade_sold: {name} ×{stack} (+{total} $vnpc_coins)", 0, icon);
        SayTrade(false);
        return true;
    }

    internal void Buy(Player player, Trader.TradeItem item)
    {
        // The price is checked before anything else; coins are taken only after the goods check
        // below passes.
        if (player == null || CountCoins(player) < item.m_price) return;
        // Items listed in the goods rows come from the settlement's stored goods; on a miss
        // TryGetValue leaves row null, which marks an ordinary stock item further down.
        if (s_goodsRows.TryGetValue(item, out string row))
        {
            ZNetView settlement = ZNetScene.instance.FindInstance(GetSettlementId())?.GetComponent<ZNetView>();
            // The purchase stops without taking coins if the settlement cannot be found or holds
            // less than the stack being bought.
            if (settlement == null || !settlement.IsValid()
                || !NpcUpkeep.ReadGoods(settlement.GetZDO()).TryGetValue(row, out int available) || available < item.m_stack)
                return;
            // The owner of the settlement object removes the goods; this side only sends the
            // request.
            settlement.InvokeRPC("VNPC_TakeGoods", row, item.m_stack);
        }
        player.GetInventory().RemoveItem("$item_coins", item.m_price);
        GiveItem(player, item.m_prefab.gameObject.name, item.m_stack);
        // Only ordinary stock items are reported as demand to this viking's owner.
        if (row == null) m_nview.InvokeRPC("VNPC_Demand", item.m_prefab.gameObject.name);
        player.Message(MessageHud.MessageType.TopLeft,
            $"$vnpc_trade_bought: {item.m_prefab.m_itemData.m_shared.m_name} ×{item.m_stack}", 0, item.m_prefab.m_itemData.GetIcon());
        SayTrade(true);
    }

    internal void Sell(Player player, ItemDrop.ItemData item)
    {
        // Items with no sale value are refused before the inventory is touched.
        int total = SaleTotal(item);
        if (player == null || total <= 0 || !player.GetInventory().ContainsItem(item)) return;
        string name = item.m_shared.m_name;
        int stack = item.m_stack;
        Sprite icon = item.GetIcon();
        player.GetInventory().RemoveItem(item);
        GiveItem(player, "Coins", total);
        RecordSale(item, stack);
        player.Message(MessageHud.MessageType.TopLeft, $"$vnpc_trade_sold: {name} ×{stack} (+{total} $vnpc_coins)", 0, icon);
        SayTrade(false);
    }

    /// <summary>Gives the item in full stacks; whatever does not fit is dropped at the player's feet.</summary>
    private static void GiveItem(Player player, string prefab, int amount)
    {
        GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        if (itemPrefab == null) return;
        Inventory inventory = player.GetInventory();
        int left = amount;
        // The Max(1) keeps the loop finite if an item reports a max stack of zero.
        int maxStack = Mathf.Max(1, itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        // Example: 250 coins with a max stack of 100 are added as 100, 100 and 50.
        while (left > 0)
        {
            int count = Mathf.Min(left, maxStack);
            // AddItem returns null when a chunk does not fit; each chunk is tried on its own, so a
            // smaller last chunk may still fit after a bigger one was dropped.
            if (inventory.AddItem(prefab, count, 1, 0, 0L, "", false, false) == null)
            {
                var drop = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                drop.m_dropPrefab = itemPrefab;
                // The dropped item appears one unit above the player's position.
                ItemDrop.DropItem(drop, count, player.transform.position + Vector3.up, Quaternion.identity);
            }
            left -= count;
        }
    }

    internal static int SellPrice(ItemDrop.ItemData item, int tier)
    {
        // Coins are never sold; after that the item's own value is used first, then the trophy
        // price, then the buyback table.
        if (item == null || item.m_shared.m_name == "$item_coins") return 0;
        if (item.m_shared.m_value > 0) return item.m_shared.m_value;
        int trophyPrice = TrophyPrices.Get(item);
        if (trophyPrice > 0) return trophyPrice;
        if (s_buyback == null)
        {
            // Built once: for each stock tier, prefab maps to the unit price times BuybackShare,
            // at least 1. Example: 20 items for 80 with a share of 0.5 gives 2 per item.
            s_buyback = Stock.Select(table => table.ToDictionary(
                entry => entry.Item1,
                entry => Mathf.Max(1, Mathf.RoundToInt((float)entry.Item3 / entry.Item2 * BuybackShare)))).ToList();
        }
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        // Tiers are searched from 0 up to the viking's tier, clamped to the table, and the lowest
        // tier listing the prefab sets the price; items without a drop prefab get 0.
        for (int i = 0; prefab != null && i <= Mathf.Clamp(tier, 0, s_buyback.Count - 1); i++)
        {
            if (s_buyback[i].TryGetValue(prefab, out int price)) return price;
        }
        return 0;
    }

    /// <summary>
    /// Example: day 15 is week 2, and DaysToNextWeek gives 7 - 1 = 6; it never returns 0, giving 7
    /// on the first day of a week.
    /// </summary>
    private static int Week() => Today() / 7;

    private static int DaysToNextWeek() => 7 - Today() % 7;

    private static ItemDrop ItemPrefab(string prefab) => ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();

    /// <summary>The rare offer of the current week, picked per viking from the rare goods and the next tier's stock.</summary>
    internal Trader.TradeItem RareOfWeek()
    {
        int week = Week();
        // The offer is cached per instance until the week number changes.
        if (week == m_rareWeek && m_rare != null) return m_rare;
        int tier = GetTier();
        // The pool holds rare goods whose minimum tier is at most one above the viking's, plus the
        // next tier's stock at double price when that tier exists.
        List<(string, int, int)> pool = RareGoods
            .Where(entry => entry.Item4 <= tier + 1)
            .Select(entry => (entry.Item1, entry.Item2, entry.Item3))
            .ToList();
        if (tier + 1 < Stock.Length)
            pool.AddRange(Stock[tier + 1].Select(entry => (entry.Item1, entry.Item2, entry.Item3 * 2)));
        // Entries whose prefab is not found in the item database are dropped, so the offer can
        // always be built.
        pool = pool.Where(entry => ItemPrefab(entry.Item1) != null).ToList();
        if (pool.Count == 0) return null;
        long uid = Uid;
        // The upper and lower halves of the Uid are folded together and the sign bit is masked
        // off, giving each viking its own offset.
        int seed = (int)(uid ^ uid >> 32) & int.MaxValue;
        // Adding week * 7919 moves the pick to another entry each week while staying the same all
        // week for this viking.
        var (prefab, stack, price) = pool[(seed + week * 7919) % pool.Count];
        m_rareWeek = week;
        // A new TradeItem is made once per week and reused, so the reference check in IsRareOfWeek
        // holds for the whole week.
        m_rare = new Trader.TradeItem { m_prefab = ItemPrefab(prefab), m_stack = stack, m_price = price };
        return m_rare;
    }

    private List<Trader.TradeItem> WithRareOfWeek(List<Trader.TradeItem> stock)
    {
        Trader.TradeItem rare = RareOfWeek();
        // The offer is put first in the list unless an entry with the same prefab, stack and price
        // is already there; the given list itself is changed.
        if (rare != null && !stock.Any(item => item.m_prefab == rare.m_prefab && item.m_stack == rare.m_stack && item.m_price == rare.m_price))
            stock.Insert(0, rare);
        return stock;
    }

    /// <summary>
    /// This is reference equality, so a separate TradeItem with equal values does not count as the
    /// rare offer.
    /// </summary>
    internal bool IsRareOfWeek(Trader.TradeItem item) => item != null && item == RareOfWeek();

    internal static IEnumerable<(string, int, int)> AllStock() => Stock.SelectMany(table => table);

    // --- orders ---

    internal List<(string, int, int)> OrdersOf(Player player)
    {
        // A null player reads as id 0.
        long id = player != null ? player.GetPlayerID() : 0L;
        return ReadOrders()
            .Where(order => order.Player == id)
            .Select(order => (order.Prefab, order.Stack, order.Day))
            .ToList();
    }

    private List<Order> ReadOrders()
    {
        var orders = new List<Order>();
        // Orders are stored as "player|prefab|stack|day" entries joined by ';'; an invalid view
        // reads as no orders.
        foreach (string entry in (m_nview.IsValid() ? Zdo.GetString(OrdersKey, "") : "").Split(';'))
        {
            string[] parts = entry.Split('|');
            // Entries without four fields or with numbers that do not parse are skipped silently.
            if (parts.Length == 4
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long player)
                && int.TryParse(parts[2], out int stack) && int.TryParse(parts[3], out int day))
            {
                orders.Add(new Order { Player = player, Prefab = parts[1], Stack = stack, Day = day });
            }
        }
        return orders;
    }

    /// <summary>
    /// Writes the same format ReadOrders parses, with the player id formatted in the invariant
    /// culture.
    /// </summary>
    private static string WriteOrders(IEnumerable<Order> orders) =>
        string.Join(";", orders.Select(order => string.Format("{0}|{1}|{2}|{3}",
            order.Player.ToString(CultureInfo.InvariantCulture), order.Prefab, order.Stack, order.Day)));

    private void AddOrderOptions(Player player, List<VikingDialog.Option> options)
    {
        // Order options only show for a hired viking with a base that can trade now.
        if (!CanTradeNow() || !IsHired() || !HasBase()) return;
        int ready = ReadOrders().Count(order => order.Player == player.GetPlayerID() && order.Day <= Today());
        // The collect option stays hidden during the short block after a collection, while the
        // owner's removal may not have reached the ZDO yet.
        if (ready > 0 && Time.time >= m_collectBlockUntil)
        {
            options.Add(new VikingDialog.Option($"$vnpc_order_collect ({ready})", true, () => CollectOrders(player))
                .WithIcon("piece_chest_wood"));
        }
        options.Add(new VikingDialog.Option("$vnpc_order_open", true, () => OrderWindow.Open(this))
            .WithIcon("Cart|piece_chest_wood"));
    }

    internal void PlaceOrder(Player player, string prefab, int stack, int price)
    {
        // Each player may hold at most MaxOrdersPerPlayer open orders, counting both pending and
        // ready ones.
        if (player == null || CountCoins(player) < price || OrdersOf(player).Count >= MaxOrdersPerPlayer) return;
        player.GetInventory().RemoveItem("$item_coins", price);
        m_nview.InvokeRPC("VNPC_TraderOrder", player.GetPlayerID(), prefab, stack);
        player.Message(MessageHud.MessageType.Center, "$vnpc_msg_ordered");
        // Random.Range with integers excludes the upper bound, so the line is variant 1 or 2.
        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_order_{UnityEngine.Random.Range(1, 3)}");
    }

    private void RPC_TraderOrder(long sender, long playerId, string prefab, int stack)
    {
        // Only the owner writes the order list, and unknown prefabs are ignored.
        if (!m_nview.IsOwner() || ItemPrefab(prefab) == null) return;
        List<Order> orders = ReadOrders();
        // The stack is clamped to 1..999 and the order becomes ready on the next day.
        orders.Add(new Order { Player = playerId, Prefab = prefab, Stack = Mathf.Clamp(stack, 1, 999), Day = Today() + 1 });
        Zdo.Set(OrdersKey, WriteOrders(orders));
    }

    internal void CollectOrders(Player player)
    {
        int today = Today();
        List<Order> due = ReadOrders().Where(order => order.Player == player.GetPlayerID() && order.Day <= today).ToList();
        // The 5-second block stops repeated clicks from handing out the same orders again before
        // the owner has removed them.
        if (due.Count == 0 || Time.time < m_collectBlockUntil) return;
        m_collectBlockUntil = Time.time + 5f;
        // Today's day is sent so the owner removes exactly the orders due by the day used here.
        m_nview.InvokeRPC("VNPC_TraderCollect", player.GetPlayerID(), today);
        foreach (Order order in due)
            GiveItem(player, order.Prefab, order.Stack);
        player.Message(MessageHud.MessageType.Center, $"$vnpc_msg_order_collected ({due.Count})");
    }

    /// <summary>
    /// Runs on the owner and removes every order of that player due on or before the given day.
    /// </summary>
    private void RPC_TraderCollect(long sender, long playerId, int day)
    {
        if (!m_nview.IsOwner()) return;
        List<Order> orders = ReadOrders();
        orders.RemoveAll(order => order.Player == playerId && order.Day <= day);
        Zdo.Set(OrdersKey, WriteOrders(orders));
    }

    private string TraderExtraLines(Player player)
    {
        string lines = "";
        Trader.TradeItem rare = CanTradeNow() ? RareOfWeek() : null;
        if (rare != null)
        {
            lines += $"\n<color=#ffd070>$vnpc_rare_week: {rare.m_prefab.m_itemData.m_shared.m_name} ×{rare.m_stack} — {rare.m_price} $vnpc_coins "
                     + $"($vnpc_rare_until {DaysToNextWeek()} $vnpc_unit_day)</color>";
        }
        // Pending orders are those whose day has not yet come.
        int pending = ReadOrders().Count(order => order.Player == player.GetPlayerID() && order.Day > Today());
        if (pending > 0) lines += $"\n$vnpc_order_pending: {pending} ($vnpc_order_tomorrow)";
        return lines;
    }

    // --- accessors ---

    /// <summary>The viking's traits, cached against the synced ZDO string.</summary>
    public IReadOnlyList<VikingTrait> Traits
    {
        get
        {
            // The ZDO string is parsed again only when it differs from the last one read, so
            // repeated HasTrait calls reuse the list.
            string raw = m_nview != null && m_nview.IsValid() ? Zdo.GetString(TraitsKey) : "";
            if (raw != m_traitsRaw)
            {
                m_traitsRaw = raw;
                m_traits.Clear();
                m_traits.AddRange(ParseTraits(raw));
            }
            return m_traits;
        }
    }

    public bool HasTrait(VikingTrait trait) => Traits.Contains(trait);

    internal static IEnumerable<VikingTrait> ParseTraits(string raw)
    {
        // Entries that are not numbers, not defined members or None are skipped, and duplicates
        // are kept. Example: "3,0,99" yields only Strong.
        foreach (string part in (raw ?? "").Split(','))
        {
            if (int.TryParse(part, out int value) && Enum.IsDefined(typeof(VikingTrait), value)
                && value != (int)VikingTrait.None)
            {
                yield return (VikingTrait)value;
            }
        }
    }

    /// <summary>
    /// Example: HardWorker becomes "$vnpc_trait_hardworker".
    /// </summary>
    public static string TraitToken(VikingTrait trait) => "$vnpc_trait_" + trait.ToString().ToLowerInvariant();
    internal static string TraitsTokens(IEnumerable<VikingTrait> traits) => string.Join(", ", traits.Select(TraitToken));

    private string TraitsLine(bool withDescriptions)
    {
        // Returns null rather than an empty line when there are no traits.
        if (Traits.Count == 0) return null;
        IEnumerable<string> names = Traits.Select(trait => withDescriptions
            ? TraitName(trait) + " ($vnpc_traitdesc_" + trait.ToString().ToLowerInvariant() + ")"
            : TraitName(trait));
        return "$vnpc_traits: " + string.Join(", ", names);
    }

    // --- rolling ---

    private void RollTraits()
    {
        var traits = new List<VikingTrait>();
        // A viking gets two traits with 30% chance, otherwise one.
        int count = UnityEngine.Random.value < 0.3f ? 2 : 1;
        // The draw is limited to 20 tries, so a second trait can be missing if repeated picks
        // clash.
        for (int tries = 0; tries < 20 && traits.Count < count; tries++)
        {
            var candidate = AllTraits[UnityEngine.Random.Range(0, AllTraits.Length)];
            if (traits.Contains(candidate)) continue;
            // A candidate is refused if it forms an opposite pair with a trait already picked,
            // checked in either order of the pair.
            if (traits.Any(other => Opposites.Any(pair =>
                    (pair.Item1 == candidate && pair.Item2 == other) ||
                    (pair.Item2 == candidate && pair.Item1 == other))))
                continue;
            traits.Add(candidate);
        }
        // Stored as comma-joined integers, for example "3,5" for Strong and Lazy.
        Zdo.Set(TraitsKey, string.Join(",", traits.Select(trait => ((int)trait).ToString())));
    }

    // --- stat modifiers ---

    /// <summary>Max-HP factor from the Sturdy and Strong traits.</summary>
    internal float TraitHealthFactor() => (HasTrait(VikingTrait.Sturdy) ? 1.2f : 1f) * (HasTrait(VikingTrait.Strong) ? 1.1f : 1f);

    /// <summary>Outgoing damage factor from traits, mood and specialisation.</summary>
    internal float TraitDamageFactor()
    {
        float factor = 1f;
        if (HasTrait(VikingTrait.Strong)) factor *= 1.15f;
        if (HasTrait(VikingTrait.Coward)) factor *= 0.85f;
        // Example: Strong and Berserker below half health give 1.15 * 1.3 = 1.495 before mood and
        // other factors.
        if (HasTrait(VikingTrait.Berserker) && m_character.GetHealthPercentage() < 0.5f) factor *= 1.3f;
        if (HasTrait(VikingTrait.Marksman))
        {
            // Without a weapon the skill is None, so Marksman gives no bonus.
            Skills.SkillType skill = m_character.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.None;
            if (skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows
                or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic)
                factor *= 1.25f;
        }
        return factor * MoodDamageFactor() * SpecDamageFactor() * MoreTraitsDamage();
    }

    /// <summary>Cost factor from greed and modesty.</summary>
    internal float TraitCostFactor() =>
        (HasTrait(VikingTrait.Greedy) ? 1.5f : 1f) * (HasTrait(VikingTrait.Modest) ? 0.75f : 1f);

    /// <summary>
    /// HardWorker's 0.7 is multiplied with the lazy, character and relation pace factors.
    /// </summary>
    internal float WorkPace() =>
        (HasTrait(VikingTrait.HardWorker) ? 0.7f : 1f) * LazyPace() * CharacterPace() * RelationWorkPace();

    // --- per-tick apply ---

    private void UpdateTraits()
    {
        if (Plugin.TraitsEnabled.Value)
        {
            // An empty trait string means traits were never rolled; veteran level and max health
            // are then set once, right after the roll.
            bool firstRoll = string.IsNullOrEmpty(Zdo.GetString(TraitsKey));
            if (firstRoll) RollTraits();
            if (firstRoll)
            {
                ApplyVeteranLevel();
                UpdateMaxHealth();
            }
        }
        // Called every update, but ApplyTraitStats does its work only once per instance.
        ApplyTraitStats();

        // The lazy break and lucky coins below only apply while working.
        if (!IsWorking()) return;
        if (HasTrait(VikingTrait.Lazy) && m_ai.GetTargetCreature() == null)
        {
            // A zero time means no break is scheduled yet: the first is 120 to 300 s away, the
            // next 240 to 420 s after a break, and a failed attempt retries in 20 s.
            if (m_nextBreak == 0f) m_nextBreak = Time.time + UnityEngine.Random.Range(120f, 300f);
            else if (Time.time > m_nextBreak)
                m_nextBreak = TryLazyBreak() ? Time.time + UnityEngine.Random.Range(240f, 420f) : Time.time + 20f;
        }
        // The lucky check runs once per game day; the day is stored before the roll, so a miss is
        // not retried that day.
        if (HasTrait(VikingTrait.Lucky) && m_backpack != null && Zdo.GetInt(LuckyDayKey, -1) != GameDay(Now))
        {
            Zdo.Set(LuckyDayKey, GameDay(Now));
            var coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            // 35% chance of 5 to 20 coins, announced only if they fit in the backpack.
            if (coinPrefab != null && UnityEngine.Random.value < 0.35f)
            {
                var coin = coinPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                coin.m_stack = UnityEngine.Random.Range(5, 21);
                coin.m_dropPrefab = coinPrefab;
                if (m_backpack.GetInventory().AddItem(coin))
                    m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_say_lucky");
            }
        }
    }

    /// <summary>One-time AI tuning per instance, applied once the traits are rolled.</summary>
    private void ApplyTraitStats()
    {
        // The flag lives on this instance only, and stays unset until traits exist; it stops the
        // speed multipliers from compounding on every update.
        if (m_traitStatsApplied || string.IsNullOrEmpty(Zdo.GetString(TraitsKey))) return;
        m_traitStatsApplied = true;
        if (HasTrait(VikingTrait.Swift))
        {
            m_character.m_speed *= 1.2f;
            m_character.m_walkSpeed *= 1.2f;
            m_character.m_runSpeed *= 1.2f;
            m_character.m_swimSpeed *= 1.2f;
        }
        if (HasTrait(VikingTrait.Coward))
        {
            m_ai.m_fleeIfLowHealth = 0.35f;
        }
        // Brave is applied after Coward, so if both were present the flee threshold ends at 0.
        if (HasTrait(VikingTrait.Brave))
        {
            // Brave fights until the body is gone.
            m_ai.m_fleeIfLowHealth = 0f;
        }
        ApplySenseRanges();
    }

    /// <summary>Night, or for a Sleepyhead also the early morning; a NightOwl keeps its own hours.</summary>
    private bool IsBedTime()
    {
        // Working late overrides all bedtimes, and NightOwl replaces the usual night rule.
        if (WorksLate()) return false;
        if (HasTrait(VikingTrait.NightOwl)) return NightOwlBedTime();
        // A Sleepyhead also sleeps while the day fraction is below 0.32.
        return EnvMan.IsNight() || (HasTrait(VikingTrait.Sleepyhead) && EnvMan.instance != null
                                                                     && EnvMan.instance.GetDayFraction() < 0.32f);
    }

    /// <summary>Drunkard 1, Thrifty 5, else 3.</summary>
    private int MeadDryDaysFor()
    {
        // Drunkard is checked first, so it wins over Thrifty.
        return HasTrait(VikingTrait.Drunkard) ? 1 : HasTrait(VikingTrait.Thrifty) ? 5 : MeadDryDays;
    }

    private bool EnduresSleeplessNight() => HasTrait(VikingTrait.Enduring);

    // --- situation ---

    private bool OnTheRoad() => IsCompanion() && (m_modeCache == VikingMode.Follow || m_modeCache == VikingMode.Formation);

    private bool AtHomeWork() => IsWorker() && m_modeCache == VikingMode.Home;

    /// <summary>
    /// Counts as cold only in the Mountain or DeepNorth biome, and never while there is no world
    /// generator.
    /// </summary>
    private bool InColdBiome()
    {
        if (WorldGenerator.instance == null) return false;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(transform.position);
        return biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
    }

    /// <summary>
    /// Being aboard a boat counts as in water, as does swimming.
    /// </summary>
    private bool InWater() => m_aboard || m_character.IsSwimming();

    // --- more modifiers ---

    internal float TraitsDamageTaken() => HasTrait(VikingTrait.Cautious) ? 0.9f : 1f;

    private float RetreatHealth()
    {
        // Cautious is checked first, so it wins over Bully.
        return HasTrait(VikingTrait.Cautious) ? 0.45f : HasTrait(VikingTrait.Bully) ? 0.2f : 0.3f;
    }

    /// <summary>
    /// KeenEyed and Bully together give 1.3 * 1.25 = 1.625.
    /// </summary>
    private float TraitsAlertFactor() =>
        (HasTrait(VikingTrait.KeenEyed) ? 1.3f : 1f) * (HasTrait(VikingTrait.Bully) ? 1.25f : 1f);

    private float TraitsViewFactor() => HasTrait(VikingTrait.KeenEyed) ? 1.5f : 1f;

    private float TraitsPace()
    {
        float pace = 1f;
        // A Homebody at home work gets 0.9; if Rover is also set the two give 0.99.
        if (HasTrait(VikingTrait.Homebody) && AtHomeWork()) pace *= 0.9f;
        if (HasTrait(VikingTrait.Rover) && AtHomeWork()) pace *= 1.1f;
        return pace;
    }

    private float TraitsDamage()
    {
        float factor = HasTrait(VikingTrait.Bully) ? 1.08f : 1f;
        // Road factors apply only in follow or formation mode; Rover is checked before Homebody.
        // Example: Bully and Rover on the road give 1.08 * 1.05 = 1.134.
        if (OnTheRoad())
            factor *= HasTrait(VikingTrait.Rover) ? 1.05f : HasTrait(VikingTrait.Homebody) ? 0.95f : 1f;
        return factor;
    }

    private float TraitsMood()
    {
        // Mood points are added, not multiplied. Example: a Chilly viking in the mountains on a
        // night without warmth gets -20.
        float mood = 0f;
        bool coldNight = EnvMan.IsNight() && !HasWarmth();
        bool coldBiome = InColdBiome();
        if (HasTrait(VikingTrait.Chilly))
            mood -= (coldNight ? 10f : 0f) + (coldBiome ? 10f : 0f);
        // The cold-night bonus for a Northerner counts only for workers, while the cold-biome
        // bonus counts for all.
        if (HasTrait(VikingTrait.Northerner))
            mood += (coldNight && IsWorker() ? 10f : 0f) + (coldBiome ? 5f : 0f);
        if (HasTrait(VikingTrait.AfraidOfWater) && InWater())
            mood -= 15f;
        if (HasTrait(VikingTrait.Homebody))
            mood += OnTheRoad() ? -8f : AtHomeWork() ? 5f : 0f;
        if (HasTrait(VikingTrait.Rover))
            mood += OnTheRoad() ? 10f : AtHomeWork() ? -8f : 0f;
        return mood;
    }
}
