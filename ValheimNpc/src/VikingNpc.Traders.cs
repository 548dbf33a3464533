/*
 * Lets a hired VikingNpc knock off creatures latched onto itself, its owner or a fellow hired NPC.
 * It also fills idle time at home with sitting, strolling and chatting, and runs the trader role:
 * stock, prices, seat choice, upkeep debt, settlement invites, dismissal and chest trading. Trader
 * state is kept in the ZDO and written only by RPC handlers that first check m_nview.IsOwner(),
 * while the dialog code builds options that call those RPCs. Town activity lives in instance
 * fields that UpdateTownsfolk advances and EndTownActivity resets. Trader seat picking uses static
 * fields, so one client picks a seat for at most one trader at a time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace ValheimNpc;

public partial class VikingNpc
{
    // --- Leeches: knocking off creatures that latched onto the owner or a comrade ---

    private Character FindLeech(out Character host)
    {
        // host is an out parameter and must be set on every path; it stays null when no leech is
        // found.
        host = null;
        Character closest = null;
        // Starting at SwatRange means only characters strictly closer than SwatRange can win.
        float closestDistance = SwatRange;
        foreach (Character character in global::Character.GetAllCharacters())
        {
            // Only a Humanoid carries an attack to inspect; the NPC itself and dead characters are
            // skipped.
            if (!(character is Humanoid humanoid) || character == m_character || character.IsDead())
            {
                continue;
            }
            // A creature counts as a leech only while its current attack reports IsAttached.
            Attack attack = s_currentAttack(humanoid);
            if (attack == null || !attack.IsAttached())
            {
                continue;
            }
            Transform target = s_attachTarget(attack);
            // The attach target must carry a Character, and that character must be one this NPC
            // protects.
            Character victim = target != null ? target.GetComponent<Character>() : null;
            if (victim == null || !Protects(victim))
            {
                continue;
            }
            // Distance is measured from the leech to this NPC, not to the host. With SwatRange 5
            // and leeches at 4 and 3, the second replaces the first, and its host is the one
            // returned.
            float distance = Vector3.Distance(character.transform.position, transform.position);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = character;
                host = victim;
            }
        }
        return closest;
    }

    /// <summary>
    /// True for the NPC itself, for the player whose ID equals this NPC's owner ID, or for another
    /// VikingNpc that is hired and has the same owner ID.
    /// </summary>
    private bool Protects(Character victim)
    {
        if (victim == m_character)
        {
            return true;
        }
        if (victim is Player player)
        {
            return GetOwnerId() == player.GetPlayerID();
        }
        VikingNpc comrade;
        return TryGet(victim, out comrade) && comrade.IsHired() && comrade.GetOwnerId() == GetOwnerId();
    }

    /// <summary>
    /// Turns toward the leech, plays the interact animation and applies one direct hit whose raw
    /// total is raised to at least 60% of the leech's max health.
    /// </summary>
    private void Swat(Character leech, Character host)
    {
        m_ai.LookTowards(leech.transform.position - transform.position);
        m_zanim.SetTrigger("interact");
        ItemDrop.ItemData weapon = m_character.GetCurrentWeapon();
        HitData hit = new HitData();
        // Without a weapon the base damage is 10 blunt.
        hit.m_damage = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 10f };
        // The multiplier is applied before the floor check, so the floor compares against the
        // multiplied damage.
        hit.m_damage.Modify(GetDamageMultiplier());
        // Example: leech max health 100 and a multiplied total of 25 give a minimum of 60, so 35
        // slash is added and the raw total becomes 60.
        float minimum = leech.GetMaxHealth() * 0.6f;
        float total = hit.m_damage.GetTotalDamage();
        if (total < minimum)
        {
            hit.m_damage.m_slash += minimum - total;
        }
        hit.m_point = leech.GetCenterPoint();
        hit.m_dir = (leech.transform.position - transform.position).normalized;
        hit.SetAttacker(m_character);
        leech.Damage(hit);
        // Logging is throttled to once per 60 seconds per NPC through m_swatLogAt.
        if (Time.time >= m_swatLogAt)
        {
            m_swatLogAt = Time.time + 60f;
            // The phrase depends on the host: the NPC itself, any Player, or otherwise a comrade.
            string from = host == m_character ? "с себя" : host is Player ? "с хозяина" : "с товарища";
            Plugin.Log.LogInfo(GetDisplayName() + ": сбивает прицепившегося " + Utils.GetPrefabName(leech.gameObject) + " " + from);
        }
    }

    // --- Townsfolk: sitting, strolling and chatting while idle at home ---

    private bool TownAnchor(out Vector3 point)
    {
        // point is always filled with m_strollPoint, but the result is true only while strolling
        // and before the activity's end time.
        point = m_strollPoint;
        return m_strolling && Time.time < m_townActivityUntil;
    }

    private void UpdateTownsfolk()
    {
        // Any current target or an enemy within 12 m cancels the town activity at once, and no new
        // one starts this tick.
        if (m_ai.GetTargetCreature() != null || BaseAI.HaveEnemyInRange(m_character, transform.position, 12f))
        {
            EndTownActivity();
            return;
        }
        // Chat is updated every tick before the expiry check, so the NPC keeps tracking its
        // partner while the chat lasts.
        if (m_townActivity == TownActivity.Chat)
        {
            UpdateChat();
        }
        if (Time.time < m_townActivityUntil)
        {
            return;
        }
        EndTownActivity();
        // New activities last 60–180 seconds; StartChat replaces this with its own shorter end
        // time.
        m_townActivityUntil = Time.time + Random.Range(60f, 180f);
        // One roll drives a cascade in which a failed start falls through to the next option. Roll
        // 0.3 tries seat, then chat, then a fireside stroll. Roll 0.6 skips seat and chat and
        // tries a fireside stroll. Roll 0.8 goes straight to a general stroll, and sitting is the
        // last resort.
        float roll = Random.value;
        if (roll < 0.35f && StartSeat())
        {
            return;
        }
        if (roll < 0.55f && StartChat())
        {
            return;
        }
        if (roll < 0.7f && StartStroll(true))
        {
            return;
        }
        // The general stroll also includes fireplaces, so it fails only when the zone has no
        // fireplace, crafting station or beehive.
        if (!StartStroll(false))
        {
            StartSeat();
        }
    }

    private void EndTownActivity()
    {
        // Returning early when idle keeps repeated calls from stopping unrelated work.
        if (m_townActivity == TownActivity.None)
        {
            return;
        }
        // Only tasks of kind Sit or Walk are stopped; any other task kind stays in place.
        if (m_task != null && (m_task.Kind == TaskKind.Sit || m_task.Kind == TaskKind.Walk))
        {
            StopWork();
        }
        m_townActivity = TownActivity.None;
        m_strolling = false;
        m_chatPartner = null;
    }

    private bool StartSeat()
    {
        // A random point in a random horizontal direction, up to 60% of the zone radius from
        // WorkCenter.
        Vector3 around = WorkCenter + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward
            * Random.Range(0f, ZoneRadius * 0.6f);
        m_seatSearchAt = 0f;
        // Searches first within 15 m of that point, then falls back to the whole zone around
        // WorkCenter.
        m_task = FindSeatTask(around, 15f) ?? FindSeatTask(WorkCenter, ZoneRadius);
        if (m_task == null)
        {
            return false;
        }
        m_townActivity = TownActivity.Seat;
        return true;
    }

    private bool StartStroll(bool fire)
    {
        // The layer mask is static and built lazily; zero means it has not been computed yet.
        if (s_townMask == 0)
        {
            s_townMask = LayerMask.GetMask("piece", "piece_nonsolid");
        }
        List<Vector3> spots = new List<Vector3>();
        // Fireplaces are candidates in both modes; crafting stations and beehives are added only
        // for the general stroll.
        foreach (Fireplace fireplace in AreaScan.Components<Fireplace>(WorkCenter, ZoneRadius, s_townMask, QueryTriggerInteraction.UseGlobal))
        {
            if (fireplace != null)
            {
                spots.Add(fireplace.transform.position);
            }
        }
        if (!fire)
        {
            foreach (CraftingStation station in AreaScan.Components<CraftingStation>(WorkCenter, ZoneRadius, s_townMask, QueryTriggerInteraction.UseGlobal))
            {
                if (station != null)
                {
                    spots.Add(station.transform.position);
                }
            }
            foreach (Beehive hive in AreaScan.Components<Beehive>(WorkCenter, ZoneRadius, s_townMask, QueryTriggerInteraction.UseGlobal))
            {
                if (hive != null)
                {
                    spots.Add(hive.transform.position);
                }
            }
        }
        if (spots.Count == 0)
        {
            return false;
        }
        // Random.Range with ints excludes the upper bound, so every index in the list can be
        // picked.
        Vector3 point = spots[Random.Range(0, spots.Count)];
        // An offset of 1.6–2.8 m in a random direction places the NPC beside the piece rather than
        // on it.
        point += Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(1.6f, 2.8f);
        m_strollPoint = point;
        m_strolling = true;
        m_townActivity = fire ? TownActivity.Fireside : TownActivity.Stroll;
        m_task = new WorkTask { Kind = TaskKind.Walk, Point = point, Reach = 1.5f, StartedAt = Time.time };
        SetAnchor(point);
        return true;
    }

    private bool StartChat()
    {
        // A partner is another valid worker with the default job whose base lies within 4 m
        // horizontally of this one's. It must be awake, not downed, not already chatting and
        // within 40 m. Ordering by Random.value picks one of the matches at random.
        VikingNpc partner = All
            .Where(npc => npc != null && npc != this && npc.m_nview.IsValid() && npc.IsWorker() && npc.GetJob() == default
                && npc.HasBase() && HasBase() && Utils.DistanceXZ(npc.BasePosition, BasePosition) < 4f
                && !npc.IsSleeping() && !npc.IsDowned() && npc.m_townActivity != TownActivity.Chat
                && Vector3.Distance(npc.transform.position, transform.position) < 40f)
            .OrderBy(npc => Random.value)
            .FirstOrDefault();
        if (partner == null)
        {
            return false;
        }
        // Only this NPC's fields change; the partner's own activity is left as it is.
        m_chatPartner = partner;
        m_townActivity = TownActivity.Chat;
        // Chats last 25–45 seconds, overriding the 60–180 second span set by UpdateTownsfolk.
        m_townActivityUntil = Time.time + Random.Range(25f, 45f);
        m_strollPoint = partner.transform.position;
        m_strolling = true;
        m_task = new WorkTask { Kind = TaskKind.Walk, Point = partner.transform.position, Reach = 1.8f, StartedAt = Time.time };
        return true;
    }

    private void UpdateChat()
    {
        // A partner that is gone, invalid or asleep zeroes the end time, so the next
        // UpdateTownsfolk pass ends the chat and rolls a new activity.
        if (m_chatPartner == null || !m_chatPartner.m_nview.IsValid() || m_chatPartner.IsSleeping())
        {
            m_townActivityUntil = 0f;
            return;
        }
        Vector3 toPartner = m_chatPartner.transform.position - transform.position;
        // Height is ignored so that standing on a slope or step does not count as distance.
        toPartner.y = 0f;
        // Beyond 2.5 m the NPC keeps approaching: m_strollPoint follows the partner, and a walk
        // task is created only when none exists.
        if (toPartner.magnitude > 2.5f)
        {
            m_strollPoint = m_chatPartner.transform.position;
            if (m_task == null)
            {
                m_task = new WorkTask { Kind = TaskKind.Walk, Point = m_strollPoint, Reach = 1.8f, StartedAt = Time.time };
            }
            return;
        }
        m_ai.StopMoving();
        m_ai.LookTowards(toPartner);
        // Emotes fire every 6–12 seconds and never over an emote already playing.
        // m_emotePauseUntil reserves 2 seconds for the emote.
        if (Time.time >= m_chatEmoteAt && !IsEmoting())
        {
            m_chatEmoteAt = Time.time + Random.Range(6f, 12f);
            m_zanim.SetTrigger(ChatEmotes[Random.Range(0, ChatEmotes.Length)]);
            m_emotePauseUntil = Time.time + 2f;
        }
    }

    // --- Trader ---

    internal static (string, int, int)[][] StockTiers
    {
        get { return Stock; }
    }

    public bool IsTrader()
    {
        // Reading the ZDO needs a valid view, so an invalid one reports false.
        return m_nview.IsValid() && Zdo.GetBool(TraderKey, false);
    }

    public void MakeTrader()
    {
        Zdo.Set(TraderKey, true);
    }

    private bool HasTraderSeat()
    {
        return m_nview.IsValid() && Zdo.GetBool(TraderSeatSetKey, false);
    }

    private Vector3 TraderSeatPosition()
    {
        // With no stored seat the default is the base position, or the NPC's own position when it
        // has no base.
        return Zdo.GetVec3(TraderSeatKey, HasBase() ? BasePosition : transform.position);
    }

    private void BeginTraderSeatSelection(Player player)
    {
        // Only the owner of a settled trader that has a base can start picking a seat.
        if (!IsSettledTrader() || !IsOwnedBy(player) || !HasBase())
        {
            return;
        }
        // These fields are static, so a new call replaces any earlier picker. The window lasts 60
        // seconds.
        s_traderSeatPicker = this;
        s_traderSeatPlayer = player.GetPlayerID();
        s_traderSeatPickUntil = Time.time + 60f;
        player.Message(MessageHud.MessageType.Center, "$vnpc_trader_seat_pick");
    }

    internal static void UpdateTraderSeatSelection()
    {
        if (s_traderSeatPicker == null)
        {
            return;
        }
        // Selection is cancelled on timeout, on an invalid view, with no local player, or when the
        // local player is not the one who started it.
        if (Time.time >= s_traderSeatPickUntil || !s_traderSeatPicker.m_nview.IsValid() || Player.m_localPlayer == null
            || Player.m_localPlayer.GetPlayerID() != s_traderSeatPlayer)
        {
            s_traderSeatPicker = null;
            s_traderSeatPlayer = 0L;
        }
    }

    internal static bool TryChooseTraderSeat(Chair chair, Player player)
    {
        // Stale selections expire first, so a chair used after the window behaves normally.
        UpdateTraderSeatSelection();
        VikingNpc trader = s_traderSeatPicker;
        // False means no selection is active for this player. Every later outcome, including a
        // rejection, returns true.
        if (trader == null || player == null || player.GetPlayerID() != s_traderSeatPlayer)
        {
            return false;
        }
        // Rejected when: the attach point is missing, the player stands farther than the use
        // distance plus 0.5 m, the chair is on a ship or cart, or the chair lies outside the
        // trader's radius from its base.
        if (chair == null || chair.m_attachPoint == null
            || Vector3.Distance(player.transform.position, chair.m_attachPoint.position) > chair.m_useDistance + 0.5f
            || chair.m_inShip || chair.GetComponentInParent<Ship>() != null || chair.GetComponentInParent<Vagon>() != null
            || Utils.DistanceXZ(chair.m_attachPoint.position, trader.BasePosition) > trader.MyRadius)
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_trader_seat_wrong");
            return true;
        }
        if (trader.ChairTakenByOther(chair) || PlayerOnChair(chair))
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_trader_seat_busy");
            return true;
        }
        // Selection is cleared only on success, so within the window the player can retry after a
        // wrong or busy chair. The owner-side handler checks the conditions again.
        trader.m_nview.InvokeRPC("VNPC_SetTraderSeat", player.GetPlayerID(), chair.m_attachPoint.position);
        player.Message(MessageHud.MessageType.Center, "$vnpc_trader_seat_done");
        s_traderSeatPicker = null;
        s_traderSeatPlayer = 0L;
        return true;
    }

    private void RPC_SetTraderSeat(long sender, long playerId, Vector3 position)
    {
        // Checked again on the owner: the sender's player ID must match the trader's owner, and
        // the position must lie within MyRadius of the base.
        if (!m_nview.IsOwner() || !IsSettledTrader() || GetOwnerId() != playerId || !HasBase()
            || Utils.DistanceXZ(position, BasePosition) > MyRadius)
        {
            return;
        }
        Zdo.Set(TraderSeatKey, position);
        Zdo.Set(TraderSeatSetKey, true);
        // Dropping the current task lets the trader pick up the new seat.
        StopWork();
    }

    private static List<Trader.TradeItem> BuildStock(int tier)
    {
        List<Trader.TradeItem> stock = new List<Trader.TradeItem>();
        // Tiers are cumulative and clamped. Tier 1 lists Stock[0] and Stock[1]; a tier beyond the
        // table uses every level, and a negative tier uses only level 0.
        int topTier = Mathf.Clamp(tier, 0, Stock.Length - 1);
        for (int level = 0; level <= topTier; level++)
        {
            foreach ((string prefabName, int stack, int price) in Stock[level])
            {
                // Names with no matching item prefab are skipped.
                ItemDrop prefab = ObjectDB.instance.GetItemPrefab(prefabName)?.GetComponent<ItemDrop>();
                if (prefab != null)
                {
                    stock.Add(new Trader.TradeItem { m_prefab = prefab, m_stack = stack, m_price = price });
                }
            }
        }
        return stock;
    }

    internal void SayTrade(bool bought)
    {
        // Random.Range(1, 3) with ints yields 1 or 2.
        string line = bought
            ? string.Format("$vnpc_say_trade_buy_{0}", Random.Range(1, 3))
            : string.Format("$vnpc_say_trade_sell_{0}", Random.Range(1, 3));
        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", line);
    }

    internal int TraderDailyRate()
    {
        // One coin per day for each tier step: tier 0 costs 1, tier 2 costs 3.
        return GetTier() + 1;
    }

    internal static int TraderDailyRate(ZDO zdo)
    {
        // Same rate read straight from a ZDO; a missing tier counts as 0.
        return zdo.GetInt(TierKey, 0) + 1;
    }

    internal bool CanTradeNow()
    {
        if (!IsTrader())
        {
            return false;
        }
        // An unhired trader always trades. A hired one trades only when it is not collecting debt,
        // has a base, is awake and it is not bedtime.
        if (!IsHired())
        {
            return true;
        }
        return TraderStage() == 0 && HasBase() && !IsSleeping() && !IsBedTime();
    }

    internal List<Trader.TradeItem> TradeStock()
    {
        // Layers are applied inside out: tier stock, then rare-of-week, demand and settlement
        // goods, and TraderProgress.Filter runs last over the full list.
        return TraderProgress.Filter(WithSettlementGoods(WithDemand(WithRareOfWeek(BuildStock(GetTier())))));
    }

    private List<Trader.TradeItem> WithSettlementGoods(List<Trader.TradeItem> stock)
    {
        if (!IsNpcResident() || ObjectDB.instance == null)
        {
            return stock;
        }
        ZDO settlement = ZDOMan.instance.GetZDO(GetSettlementId());
        // s_goodsRows maps each added row object to its prefab name and is emptied once it exceeds
        // 256 entries.
        if (s_goodsRows.Count > 256)
        {
            s_goodsRows.Clear();
        }
        foreach (KeyValuePair<string, int> goods in NpcUpkeep.ReadGoods(settlement))
        {
            ItemDrop prefab = ObjectDB.instance.GetItemPrefab(goods.Key)?.GetComponent<ItemDrop>();
            if (prefab == null)
            {
                continue;
            }
            // The stack is capped by the stored amount and by the max stack clamped to 1–20, at 2
            // coins per unit. Example: 50 stored with max stack 50 gives 20 units for 40 coins.
            int stack = Mathf.Min(goods.Value, Mathf.Clamp(prefab.m_itemData.m_shared.m_maxStackSize, 1, 20));
            Trader.TradeItem row = new Trader.TradeItem { m_prefab = prefab, m_stack = stack, m_price = stack * 2 };
            s_goodsRows[row] = goods.Key;
            stock.Add(row);
        }
        return stock;
    }

    internal int TradePrice(ItemDrop.ItemData item)
    {
        int price = SellPrice(item, GetTier());
        if (price <= 0)
        {
            return 0;
        }
        // The sell percentage is applied with a floor of 1 coin. 10 at 5% gives 0.5, which rounds
        // to 0 and is raised to 1; a base price of 0 or less stays 0.
        return Mathf.Max(1, Mathf.RoundToInt(price * Plugin.SellPricePercent.Value / 100f));
    }

    private void OpenTraderDialog(Player player)
    {
        m_ai.LookTowards(player.transform.position - transform.position);
        int coins = CountCoins(player);
        int rate = TraderDailyRate();
        List<VikingDialog.Option> options = new List<VikingDialog.Option>();
        string body;
        // While collecting debt, the owner sees the debt and pay options; any other player sees
        // only a notice.
        if (IsHired() && TraderStage() > 0)
        {
            body = IsOwnedBy(player)
                ? string.Format("$vnpc_trader_collect_body\n{0}\n$vnpc_trade_coins: {1}", TraderDebtLine(), coins)
                : "$vnpc_trader_collect_other";
            if (IsOwnedBy(player))
            {
                AddPayOptions(player, options, coins);
            }
        }
        else
        {
            bool homeless = IsHired() && !HasBase();
            string reason = homeless ? "$vnpc_trade_no_shop" : "$vnpc_trade_sleeping";
            // When trading is unavailable, the label gives one of two reasons: no shop for a
            // homeless hired trader, otherwise sleeping.
            string openLabel = CanTradeNow() ? "$vnpc_trade_open" : "$vnpc_trade_open (" + reason + ")";
            options.Add(new VikingDialog.Option(openLabel, CanTradeNow(), () => TradeWindow.Open(this)).WithIcon("Coins"));
            AddOrderOptions(player, options);
            // Inviting is offered to anyone while unhired, or to the owner while homeless.
            // Otherwise the owner gets the move option.
            if (VikingModules.Settlement && (!IsHired() || homeless && IsOwnedBy(player)))
            {
                options.Add(new VikingDialog.Option(string.Format("$vnpc_trader_invite — {0} $vnpc_coins $vnpc_trader_per_day", rate), true,
                    () => OpenInviteDialog(player)).WithIcon("piece_banner01"));
            }
            else if (VikingModules.Settlement && IsOwnedBy(player))
            {
                options.Add(new VikingDialog.Option("$vnpc_trader_move ($vnpc_current: " + SettlementName() + ")", true,
                    () => OpenInviteDialog(player)).WithIcon("piece_banner01"));
            }
            if (VikingModules.Settlement && IsOwnedBy(player) && IsHired() && HasBase())
            {
                string seatLabel = HasTraderSeat() ? "$vnpc_trader_seat_change" : "$vnpc_trader_seat_set";
                options.Add(new VikingDialog.Option(seatLabel, true, () => BeginTraderSeatSelection(player)).WithIcon("piece_chair"));
            }
            if (!IsHired())
            {
                body = "$vnpc_trade_greeting";
                if (!IsNpcResident())
                {
                    options.Add(new VikingDialog.Option("$vnpc_opt_send_away", true,
                        () => m_nview.InvokeRPC("VNPC_SendAway", player.GetPlayerID())).WithIcon("CapeDeerHide|ArmorRagsChest"));
                }
            }
            else
            {
                body = homeless
                    ? "$vnpc_trader_homeless\n" + TraderDebtLine()
                    : string.Format("$vnpc_trader_lives: {0} · $vnpc_trader_rate: {1} $vnpc_coins $vnpc_trader_per_day\n{2}",
                        SettlementName(), rate, TraderDebtLine());
                if (IsOwnedBy(player))
                {
                    AddPayOptions(player, options, coins);
                    int debtDays = TraderDebtDays();
                    // Dismissal stays disabled while any debt days remain, matching the check in
                    // RPC_TraderDismiss.
                    options.Add(new VikingDialog.Option(debtDays > 0 ? "$vnpc_opt_dismiss ($vnpc_trader_pay_first)" : "$vnpc_opt_dismiss",
                        debtDays == 0, () => m_nview.InvokeRPC("VNPC_TraderDismiss", player.GetPlayerID())).WithIcon("ArmorRagsChest|LeatherScraps"));
                }
            }
        }
        // Extra lines are appended in every branch.
        body += TraderExtraLines(player);
        options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
        VikingDialog.Open(this, GetNameToken() + " — $vnpc_trade_title", body, options, null);
        // The spoken greeting is broadcast only when trading is available right now.
        if (CanTradeNow())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", string.Format("$vnpc_say_trade_hello_{0}", Random.Range(1, 4)));
        }
    }

    private void AddPayOptions(Player player, List<VikingDialog.Option> options, int coins)
    {
        // With no debt, the owner is offered prepayment instead.
        int debt = TraderDebtDays();
        if (debt <= 0)
        {
            AddPrepayOptions(player, options, coins);
            return;
        }
        int rate = TraderDailyRate();
        // Offers 1 day, 5 days and the full debt, dropping anything above the debt and any
        // duplicates. Debt 3 gives {1, 3}, debt 5 gives {1, 5}, and debt 12 gives {1, 5, 12}.
        foreach (int days in new[] { 1, 5, debt }.Where(d => d <= debt).Distinct())
        {
            int cost = days * rate;
            int paid = days;
            string label = days == debt
                ? string.Format("$vnpc_trader_pay_all — {0} $vnpc_coins", cost)
                : string.Format("$vnpc_trader_pay_days {0} $vnpc_unit_day — {1} $vnpc_coins", days, cost);
            options.Add(new VikingDialog.Option(coins >= cost ? label : label + " ($vnpc_reason_no_coins)", coins >= cost, () =>
            {
                // Coins are counted again at click time because the inventory may have changed
                // since the dialog opened. They are removed locally before the RPC is sent.
                if (CountCoins(player) < paid * rate)
                {
                    return;
                }
                player.GetInventory().RemoveItem("$item_coins", paid * rate);
                m_nview.InvokeRPC("VNPC_TraderPay", player.GetPlayerID(), paid);
            }).WithIcon("Coins"));
        }
    }

    private string TraderDebtLine()
    {
        int debtDays = TraderDebtDays();
        if (debtDays <= 0)
        {
            if (TraderPrepaid() <= 0)
            {
                return "$vnpc_trader_no_debt";
            }
            // With no debt, the line shows prepaid days in green, or a no-debt notice when none
            // are prepaid.
            return string.Format("<color=#90ff90>$vnpc_trader_prepaid: {0} $vnpc_unit_day</color>", TraderPrepaid());
        }
        string debt = string.Format("$vnpc_trader_debt: {0} $vnpc_unit_day ({1} $vnpc_coins)", debtDays, debtDays * TraderDailyRate());
        if (TraderStage() > 0)
        {
            // During collection, the line shows in days how much grace remains, taken from
            // TraderGraceKey.
            return string.Format("<color=#ff8080>{0} · $vnpc_trader_kill_in {1:0.0} $vnpc_unit_day</color>",
                debt, TraderDebts.Days(Zdo.GetLong(TraderGraceKey, 0L)));
        }
        // The deadline is 30 minus the debt days, shown orange from 20 days on. For example, 22
        // days owed shows 8 days left in orange.
        string line = string.Format("{0} · $vnpc_trader_deadline {1} $vnpc_unit_day", debt, 30 - debtDays);
        if (debtDays < 20)
        {
            return line;
        }
        return "<color=orange>" + line + "</color>";
    }

    private void OpenInviteDialog(Player player)
    {
        Settlements.Request(list =>
        {
            // The callback runs later, so it first checks that the Unity object still exists, its
            // view is valid and the player is present.
            if (!this || !m_nview.IsValid() || player == null)
            {
                return;
            }
            if (list.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$vnpc_msg_no_settlements");
                return;
            }
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            foreach (Settlements.Info info in list)
            {
                // A settlement within 4 m of the current base is marked current and disabled.
                bool current = IsHired() && HasBase() && Vector3.Distance(info.Position, BasePosition) < 4f;
                // A per-iteration copy keeps each option's closure bound to its own settlement.
                Settlements.Info chosen = info;
                options.Add(new VikingDialog.Option(
                    string.Format("{0} — {1} $vnpc_meters", info.Name, Meters(info.Position)) + (current ? " ($vnpc_current)" : ""),
                    !current, () => Invite(player, chosen)));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenTraderDialog(player)));
            bool moving = IsHired() && HasBase();
            VikingDialog.Open(this, GetNameToken() + " — " + (moving ? "$vnpc_trader_move" : "$vnpc_trader_invite"),
                string.Format("{0}\n$vnpc_trader_rate: {1} $vnpc_coins $vnpc_trader_per_day",
                    moving ? "$vnpc_trader_move_hint" : "$vnpc_trader_invite_hint", TraderDailyRate()),
                options, null);
        }, 10, false);
    }

    private void Invite(Player player, Settlements.Info settlement)
    {
        // When the banner is loaded locally and no free bed is found within the settlement radius,
        // the invite is refused. When it is not loaded, the bed check is skipped.
        if (ZNetScene.instance.FindInstance(settlement.Id) != null && FindFreeBed(settlement.Position, Settlements.Radius) == null)
        {
            player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_trader_need_bed");
            return;
        }
        // A hired trader is moved through the base RPC; an unhired one is invited, which also
        // hires it.
        if (IsHired())
        {
            m_nview.InvokeRPC("VNPC_SetBase", player.GetPlayerID(), settlement.Id, settlement.Position, settlement.Name);
            return;
        }
        m_nview.InvokeRPC("VNPC_TraderInvite", player.GetPlayerID(), player.GetPlayerName(), settlement.Id, settlement.Position, settlement.Name);
    }

    private void RPC_TraderInvite(long sender, long playerId, string playerName, ZDOID bannerId, Vector3 position, string name)
    {
        // Applies only on the owner, and only to a trader that is not hired and not hostile.
        if (!m_nview.IsOwner() || IsHired() || IsHostile() || !IsTrader())
        {
            return;
        }
        // Sets owner and name, clears follow, quest and leave state, resets all debt fields, and
        // starts the debt day count at the current day.
        Zdo.Set(OwnerIdKey, playerId);
        Zdo.Set(OwnerNameKey, playerName);
        Zdo.Set(FollowKey, "");
        Zdo.Set(QuestWaitUntilKey, 0L);
        Zdo.Set(LeaveAtKey, 0L);
        Zdo.Set(TraderDebtDaysKey, 0, false);
        Zdo.Set(TraderStageKey, 0, false);
        Zdo.Set(TraderGraceKey, 0L);
        Zdo.Set(TraderKillsKey, 0, false);
        Zdo.Set(TraderLastDayKey, EnvMan.instance.GetDay(), false);
        m_character.SetTamed(true);
        RefreshCache();
        // The base is then set through the same handler used for moves.
        RPC_SetBase(sender, playerId, bannerId, position, name);
        MessageOwner("$vnpc_trader_invited", false, false);
    }

    private void RPC_TraderPay(long sender, long playerId, int days)
    {
        if (!m_nview.IsOwner() || GetOwnerId() != playerId || days <= 0)
        {
            return;
        }
        // Debt is reduced but never below zero: 3 days owed with 5 paid leaves 0.
        int remaining = Mathf.Max(0, TraderDebtDays() - days);
        Zdo.Set(TraderDebtDaysKey, remaining, false);
        bool collecting = TraderStage() > 0;
        long grace = Zdo.GetLong(TraderGraceKey, 0L);
        // Paying in full clears the grace timer and the kills counter.
        if (remaining == 0)
        {
            Zdo.Set(TraderGraceKey, 0L);
            Zdo.Set(TraderKillsKey, 0, false);
        }
        else if (grace > 0L || collecting)
        {
            // A partial payment during grace or collection adds the paid days to the grace, capped
            // at the cycle length for the current kill count.
            long cycle = TraderDebts.CycleTicks(Zdo.GetInt(TraderKillsKey, 0));
            Zdo.Set(TraderGraceKey, System.Math.Min(cycle, grace + days * TraderDebts.DayTicks));
        }
        // Outside collection, the owner only gets a message and the stage is left as it is.
        if (!collecting)
        {
            MessageOwner(remaining == 0 ? "$vnpc_trader_paid_all" : "$vnpc_trader_paid_part", false, false);
            return;
        }
        // Collection ends on any payment: the stage returns to 0, following stops, and the trader
        // is ordered home.
        Zdo.Set(TraderStageKey, 0, false);
        Zdo.Set(FollowKey, "");
        m_ai.SetFollowTarget(null);
        OrderGoHome(Player.GetPlayer(playerId));
        RefreshCache();
        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", remaining == 0 ? "$vnpc_trader_say_paid_all" : "$vnpc_trader_say_paid_part");
        MessageOwner(remaining == 0 ? "$vnpc_trader_paid_home" : "$vnpc_trader_paid_part_home", false, false);
    }

    private void RPC_TraderDismiss(long sender, long playerId)
    {
        // Refused while any debt remains or while collecting.
        if (!m_nview.IsOwner() || GetOwnerId() != playerId || TraderDebtDays() > 0 || TraderStage() > 0)
        {
            return;
        }
        MessageOwner("$vnpc_msg_dismissed", false, false);
        ReleaseBedClaim();
        ClearHome();
        Zdo.Set(HasBaseKey, false);
        Zdo.Set(WorkerKey, false);
        Zdo.Set(TraderGraceKey, 0L);
        Zdo.Set(TraderKillsKey, 0, false);
        LeaveService();
    }

    internal bool CanTradeFromSettlementChests(Player player)
    {
        // Requires this player's own banner within 4 m of the trader's base.
        return player != null && IsSettledTrader() && IsOwnedBy(player) && CanTradeNow() && HasBase()
            && SettlementBanner.FindOwnNear(BasePosition, 4f) != null;
    }

    private bool CanTradeFromChest(Player player, Container chest, SettlementBanner banner)
    {
        // The chest must be a settlement chest that is not in use and has the default faction. It
        // must lie within TraderChestRadius of the banner, and the banner nearest to it must be
        // this same one.
        if (banner == null || !CanTradeFromSettlementChests(player) || !IsSettlementChest(chest) || chest.IsInUse()
            || NpcSettlements.PieceFaction(chest) != default
            || Vector3.Distance(banner.transform.position, chest.transform.position) > TraderChestRadius
            || SettlementBanner.FindNear(chest.transform.position, TraderChestRadius) != banner)
        {
            return false;
        }
        Piece piece = chest.GetComponent<Piece>();
        ZNetView view = chest.GetComponent<ZNetView>();
        // Group-privacy chests are refused; private chests are allowed only when this player built
        // them.
        if (piece == null || view == null || !view.IsValid() || chest.m_privacy == Container.PrivacySetting.Group
            || chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != player.GetPlayerID())
        {
            return false;
        }
        // Chests that check guard stones also require access under any ward at their position.
        return !chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
    }
}
