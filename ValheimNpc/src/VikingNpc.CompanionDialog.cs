/*
 * Builds the talk menu and hover text for an NPC and handles hiring, debt, vouching, dismissal,
 * renaming and orders. Client-side methods check coins and reputation against the local player,
 * then send "VNPC_*" RPCs. The handlers apply those RPCs to the shared ZDO only on the network
 * view's owner, and most re-check the same conditions there. Dialog options are built from a
 * label, an enabled flag and a callback. A blocked option stays visible but disabled, with a
 * reason token appended. Orders are packed into one int with QuietFlag and unpacked in RPC_Order,
 * which clears sleep, work and field state before applying the order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValheimNpc;

public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
{
    /// <summary>
    /// Assembles the menu in a fixed order: options first, then the extras (bars and stat chips),
    /// then the body text, then opens the dialog. Options that cannot run right now are still
    /// listed, disabled, so the player sees why.
    /// </summary>
    internal void OpenCompanionDialog(Player player)
    {
        // Debt and deadline are read once here and reused by the pay option, the dismiss gate and
        // the debt line in the body; the deadline reads as 0 when unset.
        int debt = GetDebt();
        long deadline = Zdo.GetLong(DebtDeadlineKey, 0L);
        var options = new List<VikingDialog.Option>();

        if (debt > 0)
        {
            // Only full payment is offered. PayDebt checks coins again on click, because the
            // inventory can change while the dialog is open.
            bool canPay = CountCoins(player) >= debt;
            string payLabel = string.Format("$vnpc_opt_pay — {0} $vnpc_coins (+{1} $vnpc_trust_gain)", debt, Plugin.TrustPaid.Value)
                + (canPay ? "" : " ($vnpc_reason_no_coins)");
            options.Add(new VikingDialog.Option(payLabel, canPay, () => PayDebt(player)).WithIcon("Coins"));
        }
        if (WageOwedDays() > 0)
            options.Add(PayWageOption(player));
        AddSmithOptions(player, options);

        // A pending restore disables the squad, rest, settlement and job options. The reason
        // string is empty when no restore is needed, so it can be appended without a check.
        bool restore = NeedsRestore();
        string restoreReason = restore ? " ($vnpc_reason_restore)" : "";
        if (IsWorker())
        {
            bool hasSlot = HasCompanionSlot(player);
            bool tired = IsSleepDeprived();
            // Only one reason is shown, in priority order: restore, then tired, then squad full.
            // The enable flag on the next option still requires all three to be clear.
            string squadReason = restore ? restoreReason : tired ? " ($vnpc_reason_tired)" : hasSlot ? "" : " ($vnpc_squad_full)";
            if (VikingModules.Companions)
            {
                options.Add(new VikingDialog.Option("$vnpc_opt_to_squad" + squadReason, hasSlot && !tired && !restore,
                    () => SetRole(player, false)).WithIcon("SwordBronze|SwordIron"));
            }
            if (tired)
            {
                bool bedOk = BedUsable();
                // Same pattern for resting: restore beats an ongoing rest, which beats a missing
                // usable bed; the option is enabled only with a usable bed, no restore and no rest
                // already underway.
                string restReason = restore ? restoreReason : IsResting() ? " ($vnpc_status_resting)" : bedOk ? "" : " ($vnpc_reason_need_bed)";
                options.Add(new VikingDialog.Option("$vnpc_opt_rest" + restReason, bedOk && !restore && !IsResting(),
                    () => OrderRest(player)).WithIcon("Rested"));
            }
        }
        else if (VikingModules.Companions)
        {
            // Follow and Formation both count as following, so the toggle offers Stay; in any
            // other mode it offers Follow. These orders are issued at the NPC's own position with
            // no target and not quiet.
            bool following = m_modeCache == VikingMode.Follow || m_modeCache == VikingMode.Formation;
            options.Add(following
                ? new VikingDialog.Option("$vnpc_order_stay", true,
                    () => IssueOrder(player, VikingOrder.Stay, transform.position, ZDOID.None, false)).WithIcon("ShieldWood")
                : new VikingDialog.Option("$vnpc_order_follow", true,
                    () => IssueOrder(player, VikingOrder.Follow, transform.position, ZDOID.None, false)).WithIcon("SwordBronze|SwordIron"));
            // Relax is offered unless the cached mode is already Relax.
            if (m_modeCache != VikingMode.Relax)
            {
                options.Add(new VikingDialog.Option("$vnpc_order_relax", true,
                    () => IssueOrder(player, VikingOrder.Relax, transform.position, ZDOID.None, false)).WithIcon("MeadTasty"));
            }
        }

        if (HasDestination())
        {
            options.Add(new VikingDialog.Option("$vnpc_order_gohome", true,
                () => IssueOrder(player, VikingOrder.GoHome, transform.position, ZDOID.None, false)).WithIcon("piece_bed02|bed"));
        }

        if (IsWorker() && VikingModules.Settlement)
        {
            string settlementLabel = HasBase()
                ? "$vnpc_opt_settlement_pick ($vnpc_current: " + SettlementName() + ")"
                : "$vnpc_opt_settlement_pick";
            options.Add(new VikingDialog.Option(settlementLabel + restoreReason, !restore,
                () => OpenSettlementDialog(player)).WithIcon("piece_banner01"));
            if (MinerIdle())
                options.Add(ExpandSearchOption(player).WithIcon("PickaxeAntler"));
            if (WantsBonus())
                options.Add(BonusOption(player).WithIcon("Coins"));
        }

        // The label switches between claiming and changing a bed depending on whether a bed id is
        // stored; both run ClaimNearestBed.
        options.Add(new VikingDialog.Option(HasHome() ? "$vnpc_opt_bed_change" : "$vnpc_opt_bed_claim", true,
            () => ClaimNearestBed(player)).WithIcon("bed"));
        options.Add(new VikingDialog.Option("$vnpc_opt_bed_pick", true, () =>
        {
            // The dialog is closed before bed selection begins.
            VikingDialog.Close();
            BeginBedSelection(player);
        }).WithIcon("bed"));

        List<VikingJob> jobs = GetJobs();
        if (VikingModules.Settlement)
        {
            // The label lists the current jobs. The icon comes from the first job only when the
            // list is non-empty and falls back to the hammer otherwise, so an empty list is never
            // indexed.
            options.Add(new VikingDialog.Option("$vnpc_opt_job: " + JobsLabel(jobs, false) + restoreReason, !restore,
                () => OpenJobDialog(player, null)).WithIcon(jobs.Count > 0 ? VikingUi.JobIcon(jobs[0]) : VikingUi.Icon("Hammer")));
            if (HasJob(VikingJob.Guard) && HasDestination())
                options.Add(GuardPostOption(player));
        }

        options.Add(new VikingDialog.Option("$vnpc_opt_crole: " + CombatRoleToken(GetCombatRole()), true,
            () => OpenRoleDialog(player)).WithIcon(VikingUi.RoleIcon(GetCombatRole())));

        if (m_backpack != null)
        {
            options.Add(new VikingDialog.Option("$vnpc_opt_backpack", true,
                () => m_backpack.Interact(player, false, false)).WithIcon("piece_chest_wood"));
        }
        if (CanTellRumor())
            options.Add(RumorOption(player).WithIcon("Feathers"));

        int specLevel = PendingSpecLevel();
        if (specLevel > 0)
            options.Add(SpecOption(player, specLevel).WithIcon("Thunderstone|TrophyEikthyr"));

        options.Add(RepairOption(player).WithIcon("piece_workbench"));
        // Prestige stays available once any prestige has been earned, not only while the NPC sits
        // at the level cap.
        if (GetLevel() >= Plugin.MaxLevel.Value || Prestige() > 0)
            options.Add(PrestigeOption(player));

        AddOwnershipOptions(player, options);

        options.Add(new VikingDialog.Option("$vnpc_opt_look", true, () => LookWindow.Open(this)).WithIcon("HelmetHat5|ArmorTunic1"));
        // The rename request targets this object as the TextReceiver with a 20-character limit;
        // the result comes back through SetText.
        options.Add(new VikingDialog.Option("$vnpc_opt_rename", true,
            () => TextInput.instance.RequestText(this, "$hud_rename", 20)).WithIcon("sign"));

        // Debt is checked before being lent, so only the debt reason shows when both apply.
        // Dismiss is enabled only when neither applies, and RPC_Dismiss re-checks both on the
        // owner.
        string dismissReason = debt > 0 ? " ($vnpc_reason_debt)" : IsLent() ? " ($vnpc_reason_lent)" : "";
        options.Add(new VikingDialog.Option("$vnpc_opt_dismiss" + dismissReason, dismissReason.Length == 0,
            () => m_nview.InvokeRPC("VNPC_Dismiss", player.GetPlayerID())).WithIcon("ArmorRagsChest|LeatherScraps"));
        // A null callback makes Leave a plain close option.
        options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));

        string roleToken = IsWorker() ? "$vnpc_role_worker" : "$vnpc_role_companion";
        var extras = new VikingDialog.Extras
        {
            Subtitle = roleToken + " · " + SquadLine(player),
            Portrait = VikingPortrait.Capture(this)
        };

        // Prestige is shown beside the level only when it is above zero.
        int level = GetLevel();
        string levelLabel = Prestige() > 0
            ? string.Format("$vnpc_level {0} · $vnpc_prestige {1}", level, Prestige())
            : string.Format("$vnpc_level {0}", level);
        // At or above the level cap the bar is drawn full with a max label instead of XP numbers.
        if (level >= Plugin.MaxLevel.Value)
        {
            extras.Bar(levelLabel, 1f, "$vnpc_level_max", null);
        }
        else
        {
            int xp = Zdo.GetInt(XpKey, 0);
            int needed = XpForNextLevel(level);
            // Mathf.Max(1, needed) guards against dividing by zero. For example, 150 XP toward 300
            // needed gives a bar filled to 0.5.
            extras.Bar(levelLabel, (float)xp / Mathf.Max(1, needed), string.Format("$vnpc_xp {0} / {1}", xp, needed), null);
        }

        float health = m_character.GetHealthPercentage();
        // The health bar turns to the Bad colour below 30%; numbers are rounded for display.
        extras.Bar("$vnpc_health", health,
            string.Format("{0} / {1}", Mathf.RoundToInt(m_character.GetHealth()), Mathf.RoundToInt(m_character.GetMaxHealth())),
            health < 0.3f ? VikingUi.Bad : new Color(0.55f, 0.85f, 0.4f));

        if (Plugin.RelationsEnabled.Value)
        {
            int loyalty = Loyalty();
            // Loyalty is divided by 100, so the bar treats 0–100 as empty to full.
            extras.Bar("$vnpc_loyalty", loyalty / 100f, string.Format("{0} — {1}", loyalty, LoyaltyTitle(loyalty)),
                new Color(0.45f, 0.65f, 1f));
        }

        if (Plugin.TraitsEnabled.Value && !IsTrader())
        {
            float mood = Mood();
            // Moping, or mood at or below MoodBad, shows Bad; mood at or above MoodGood shows
            // Good; anything between shows yellow. Moping overrides even a high mood.
            extras.Bar("$vnpc_mood", mood / 100f, string.Format("{0} — {1}", Mathf.RoundToInt(mood), MoodToken()),
                IsMoping() || mood <= MoodBad ? VikingUi.Bad : mood >= MoodGood ? VikingUi.Good : new Color(0.95f, 0.85f, 0.45f));
        }

        if (IsCompanion())
        {
            float fatigue = Fatigue();
            // Fatigue 70 or more is Bad, 35 to under 70 is orange, below 35 is Good; for example
            // 50 shows orange.
            extras.Bar("$vnpc_fatigue", fatigue / 100f, string.Format("{0} / 100", Mathf.RoundToInt(fatigue)),
                fatigue >= 70f ? VikingUi.Bad : fatigue >= 35f ? new Color(0.95f, 0.75f, 0.3f) : VikingUi.Good);
        }

        if (IsWorker())
        {
            // The bed chip counts as yes only when a bed id is stored and the bed is not reported
            // lost.
            bool bedOk = HasHome() && !BedLost();
            // Each chip shows yes or a day count; the day count turns Bad once it reaches the
            // threshold (MeadDryDaysFor for mead, FoodHungryDays for food) and stays white before
            // that.
            extras.Stat("bed", bedOk ? "$vnpc_yes" : "$vnpc_no", "$vnpc_chip_bed", bedOk ? VikingUi.Good : VikingUi.Bad)
                .Stat("fire_pit", HasWarmth() ? "$vnpc_yes" : "$vnpc_no", "$vnpc_chip_warm", HasWarmth() ? VikingUi.Good : VikingUi.Bad)
                .Stat("Honey",
                    DrankToday() ? "$vnpc_yes" : string.Format("{0} $vnpc_unit_day", DaysWithoutMead()),
                    DrankToday() ? "$vnpc_chip_mead" : "$vnpc_chip_no_mead",
                    DrankToday() ? VikingUi.Good : DaysWithoutMead() >= MeadDryDaysFor() ? VikingUi.Bad : Color.white);
            // The food chip appears only when food needs are enabled.
            if (Plugin.FoodNeeds.Value)
            {
                extras.Stat("CookedMeat",
                    AteToday() ? "$vnpc_yes" : string.Format("{0} $vnpc_unit_day", DaysWithoutFood()),
                    AteToday() ? "$vnpc_chip_food" : "$vnpc_chip_no_food",
                    AteToday() ? VikingUi.Good : DaysWithoutFood() >= FoodHungryDays ? VikingUi.Bad : Color.white);
            }
        }

        AddDeedStats(extras);

        // Body text: an optional italic greeting, the home line, a debt warning, then helper
        // lines.
        var lines = new List<string>();
        string greeting = GreetingLine(player);
        if (greeting != null)
            lines.Add("<i>" + greeting + "</i>");
        lines.Add(HomeLine());
        if (debt > 0)
        {
            lines.Add(string.Format("<color=#ff9060>$vnpc_dialog_debt: {0} $vnpc_coins, $vnpc_dialog_deadline {1}</color>",
                debt, Reputation.FormatTimeLeft(deadline)));
        }
        // Helpers return null or empty when they have nothing to say. This loop drops those lines,
        // so the body has no blank rows.
        foreach (string line in new[]
                 {
                     TraitsLine(true), MasteryLine(), RelationsLine(), MinerIdle() ? MinerIdleLine() : null,
                     SpecsLine(), CharacterLine(), LoneGuardLine(), RequestLine(), LentLine(), SleepLine(),
                     restore ? "<color=#ff8080>" + RestoreLine() + "</color>" : null
                 })
        {
            if (!string.IsNullOrEmpty(line))
                lines.Add(line);
        }

        // The title pairs the NPC's name token with its tier's biome token, and the lines are
        // joined with newlines.
        VikingDialog.Open(this, GetNameToken() + " — " + Tiers.BiomeToken(GetTier()), string.Join("\n", lines), options, extras);
    }

    /// <summary>
    /// Text form of the level and XP shown in the level bar, with the same cap rule.
    /// </summary>
    private string LevelLine()
    {
        int level = GetLevel();
        if (level >= Plugin.MaxLevel.Value)
            return string.Format("$vnpc_level {0} ($vnpc_level_max)", level);
        return string.Format("$vnpc_level {0} — $vnpc_xp {1}/{2}", level, Zdo.GetInt(XpKey, 0), XpForNextLevel(level));
    }

    /// <summary>
    /// Hires either on a promise, where the cost becomes debt with a deadline, or by paying coins
    /// now. Both paths then cancel any hire quest, may switch the NPC to a worker, and join a
    /// newcomer settlement.
    /// </summary>
    private void Hire(Player player, bool promise)
    {
        // Returns silently when the view is invalid, the NPC is already hired or hostile, or a
        // promise comes from a player it was cheated by.
        if (!m_nview.IsValid() || IsHired() || IsHostile() || (promise && WasCheatedBy(player))) return;
        // Also returns when hiring is off, or when there is no companion slot and no settlement
        // module to take a worker.
        if (!VikingModules.CanHire || (!HasCompanionSlot(player) && !VikingModules.Settlement)) return;

        int trust = Reputation.Get(player);
        // Negative reputation refuses the hire with a message; zero is allowed.
        if (trust < 0)
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_no_trust", 0, null, false);
            return;
        }
        // The per-player cap counts existing hires; reaching the cap blocks the next one.
        if (CountHired(player) >= Plugin.MaxHiredPerPlayer.Value)
        {
            player.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$vnpc_msg_too_many"), CountHired(player)), 0, null, false);
            return;
        }

        // Without a free companion slot the hire lands as a worker. SetRole is skipped for NPCs
        // that came as newcomers.
        bool asWorker = !HasCompanionSlot(player);
        int cost = GetHireCostFor(player);
        // A promise with zero cost falls through to the paid path, which then charges nothing.
        if (promise && cost > 0)
        {
            int days = Reputation.ContractDays(trust);
            // The deadline is Now plus the contract days converted to TimeSpan ticks. For example,
            // 3 days at a 1800-second day is 5400 seconds of ticks ahead.
            long deadline = Now + TimeSpan.FromSeconds(days * DayLengthSeconds).Ticks;
            // The debt is written to the reputation ledger locally, keyed by this ZDO's uid and
            // Uid. The RPC then carries the cost and deadline so the owner stores the same debt on
            // the ZDO.
            Reputation.AddDebt(player, Zdo.m_uid, Uid, deadline, cost);
            m_nview.InvokeRPC("VNPC_Hire", player.GetPlayerID(), player.GetPlayerName(), cost, deadline);
            CancelQuestOnHire(player);
            if (asWorker && !CameAsNewcomer())
                SetRole(player, true);
            JoinNewcomerSettlement(player);
            return;
        }

        // The paid path checks coins before removing anything, and it sends debt 0 and deadline 0
        // so the owner records no debt.
        if (CountCoins(player) < cost)
        {
            player.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$vnpc_msg_need_coins"), cost), 0, null, false);
            return;
        }
        if (cost > 0)
            player.GetInventory().RemoveItem("$item_coins", cost, -1, true);

        m_nview.InvokeRPC("VNPC_Hire", player.GetPlayerID(), player.GetPlayerName(), 0, 0L);
        CancelQuestOnHire(player);
        if (asWorker && !CameAsNewcomer())
            SetRole(player, true);
        JoinNewcomerSettlement(player);
    }

    /// <summary>
    /// Applied only by the view's owner. It re-checks hired and hostile, so if two hire RPCs
    /// arrive, the first one wins.
    /// </summary>
    private void RPC_Hire(long sender, long playerId, string playerName, int debt, long deadline)
    {
        if (!m_nview.IsOwner() || IsHired() || IsHostile()) return;

        Zdo.Set(OwnerIdKey, playerId);
        Zdo.Set(OwnerNameKey, playerName);
        // The follow target is stored as the player's name; ReadMode drops Follow and Formation
        // back to Stay when this key is empty.
        Zdo.Set(FollowKey, playerName);
        Zdo.Set(DebtKey, debt, false);
        Zdo.Set(DebtDeadlineKey, deadline);
        // Any scheduled or immediate leave is cleared so a re-hired NPC does not walk off.
        Zdo.Set(LeaveAtKey, 0L);
        Zdo.Set(LeaveNowKey, false);

        m_character.SetTamed(true);
        StartLoyalty();
        m_updateTimer = 0f;

        RefreshCache();
        // The message depends on the debt: a promise hire gets the accepted-promise text, a paid
        // hire gets the hired text.
        MessageOwner(debt > 0 ? "$vnpc_msg_promise_accepted" : "$vnpc_msg_hired");
        Zdo.Set(HiredAtKey, Now);
        // The paid day is stamped with today at the moment of hire.
        Zdo.Set(PaidDayKey, Today(), false);

        VikingsApi.RaiseHired(m_character, playerId);
    }

    private void OpenSettleDialog(Player player)
    {
        // The settlement price is 1.5 times the larger of the debt and the hire cost, rounded up,
        // and at least 1. For example, debt 40 and hire cost 60 give 90; both at zero give 1.
        int price = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(GetDebt(), Plugin.HireCost.Value) * 1.5f));
        bool canPay = CountCoins(player) >= price;
        var options = new List<VikingDialog.Option>
        {
            new VikingDialog.Option(string.Format("$vnpc_opt_settle — {0} $vnpc_coins", price) + (canPay ? "" : " ($vnpc_reason_no_coins)"),
                canPay, () =>
                {
                    // Re-checked on click so a dialog left open does not charge after coins are
                    // spent or the NPC is no longer hostile.
                    if (CountCoins(player) < price || !IsHostile()) return;
                    player.GetInventory().RemoveItem("$item_coins", price, -1, true);
                    // The ledger debt is removed and trust is applied locally before the owner is
                    // told, through VNPC_Satisfied, to settle.
                    Reputation.RemoveDebt(player, Zdo.m_uid, Uid);
                    Reputation.ApplyLocal(player, Plugin.TrustDebtCollected.Value, "$vnpc_reason_debt_collected");
                    m_nview.InvokeRPC("VNPC_Satisfied", player.GetPlayerID());
                    player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_settled", 0, null, false);
                    VikingDialog.Close();
                }).WithIcon("Coins"),
            new VikingDialog.Option("$vnpc_opt_leave", true, null)
        };
        VikingDialog.Open(this, GetDisplayName() + " — $vnpc_settle_title", "$vnpc_settle_hint", options, null);
    }

    /// <summary>
    /// Pays the whole debt in one step. The ledger is cleared and trust is raised locally, and the
    /// owner then clears the ZDO fields through VNPC_PayDebt.
    /// </summary>
    private void PayDebt(Player player)
    {
        int debt = GetDebt();
        // Refused when there is no debt, the caller is not the owner, or the deadline has passed;
        // Now equal to the deadline already counts as late.
        if (debt <= 0 || !IsOwnedBy(player) || Now >= Zdo.GetLong(DebtDeadlineKey, 0L)) return;
        if (CountCoins(player) < debt)
        {
            player.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$vnpc_msg_need_coins"), debt), 0, null, false);
            return;
        }
        player.GetInventory().RemoveItem("$item_coins", debt, -1, true);
        Reputation.RemoveDebt(player, Zdo.m_uid, Uid);
        Reputation.Change(player, Plugin.TrustPaid.Value, "$vnpc_reason_paid");
        m_nview.InvokeRPC("VNPC_PayDebt", player.GetPlayerID());
    }

    private void RPC_PayDebt(long sender, long playerId)
    {
        // Cleared only by the view's owner, and only when the payer is still the recorded owner.
        if (m_nview.IsOwner() && GetOwnerId() == playerId)
        {
            Zdo.Set(DebtKey, 0, false);
            Zdo.Set(DebtDeadlineKey, 0L);
            MessageOwner("$vnpc_msg_paid");
        }
    }

    /// <summary>
    /// Costs VouchCost coins, skipped entirely if this player already vouched or cannot pay; a zero
    /// cost removes no coins but still grants the trust.
    /// </summary>
    private void Vouch(Player player)
    {
        int cost = Plugin.VouchCost.Value;
        if (HasVouchedFor(player) || CountCoins(player) < cost) return;
        if (cost > 0)
            player.GetInventory().RemoveItem("$item_coins", cost, -1, true);
        Reputation.Change(player, Plugin.TrustVouch.Value, "$vnpc_reason_vouch");
        player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_vouch", 0, null, false);
        m_nview.InvokeRPC("VNPC_Vouch", player.GetPlayerID());
    }

    private void RPC_Vouch(long sender, long playerId)
    {
        if (!m_nview.IsOwner()) return;
        // Vouchers are stored as a comma-separated list of player ids. They are formatted with the
        // invariant culture so the stored text does not depend on locale.
        string id = playerId.ToString(CultureInfo.InvariantCulture);
        string vouched = Zdo.GetString(VouchedKey, "");
        Zdo.Set(VouchedKey, string.IsNullOrEmpty(vouched) ? id : vouched + "," + id);
    }

    /// <summary>
    /// Uses the same rule as the Dismiss option: only the owner, with no debt and not lent out. The
    /// owner is messaged before the feast, backpack drop and departure.
    /// </summary>
    private void RPC_Dismiss(long sender, long playerId)
    {
        if (!m_nview.IsOwner() || GetOwnerId() != playerId || GetDebt() > 0 || IsLent()) return;
        MessageOwner("$vnpc_msg_dismissed");
        FarewellFeast();
        DropBackpack();
        LeaveService();
    }

    /// <summary>
    /// TextReceiver side: the current display name is offered as the starting text for rename.
    /// </summary>
    public string GetText() => GetDisplayName();

    public void SetText(string text)
    {
        // Blank or whitespace input is ignored; otherwise the trimmed name is sent to the owner to
        // store.
        if (!string.IsNullOrWhiteSpace(text) && m_nview.IsValid())
            m_nview.InvokeRPC("VNPC_SetName", text.Trim());
    }

    private void RPC_SetName(long sender, string name)
    {
        if (m_nview.IsOwner())
        {
            Zdo.Set(NameKey, name);
        }
    }

    /// <summary>
    /// Looks the owner up by id and does nothing if that player is not found. always skips the
    /// hearing check, and nearOnly narrows it.
    /// </summary>
    private void MessageOwner(string token, bool always = false, bool nearOnly = false)
    {
        Player p = Player.GetPlayer(GetOwnerId());
        if (p == null) return;
        if (always || OwnerCanHear(p, nearOnly))
            p.Message(MessageHud.MessageType.Center, GetNameToken() + ": " + token, 0, null, false);
    }

    /// <summary>
    /// The owner hears the NPC within HearRange on the horizontal plane. A companion that is
    /// following or in formation is heard at any distance. Otherwise, unless nearOnly is set, the
    /// owner also hears it anywhere within the base radius plus 5.
    /// </summary>
    private bool OwnerCanHear(Player p, bool nearOnly = false)
    {
        if (p == null) return false;
        if (Utils.DistanceXZ(p.transform.position, transform.position) <= HearRange) return true;
        if (IsCompanion() && (m_modeCache == VikingMode.Follow || m_modeCache == VikingMode.Formation))
            return true;
        if (nearOnly || !HasBase()) return false;
        return Utils.DistanceXZ(p.transform.position, BasePosition) <= MyRadius + 5f;
    }

    /// <summary>
    /// Picks one status token; the first match wins, so order sets priority. Bleeding, sickness and
    /// recovery come before rest and sleep, then field and work status (work only in Home mode),
    /// then fallbacks, then the plain mode name, with Follow as the default.
    /// </summary>
    private string ModeStatusToken()
    {
        if (IsBleeding()) return "$vnpc_status_bleeding";
        if (IsSick() || IsFakingIllness()) return "$vnpc_status_sick";
        if (IsRecovering()) return "$vnpc_status_recovering";
        if (IsResting()) return IsSleeping() ? "$vnpc_status_resting" : "$vnpc_status_going_rest";
        if (IsWaitingToJoin()) return "$vnpc_status_waiting_join";
        if (IsWorker() && IsExhausted()) return "$vnpc_status_exhausted";
        if (IsSleeping()) return "$vnpc_status_sleeping";
        if (IsGoingHome()) return "$vnpc_status_going_home";

        string field = FieldStatusToken();
        if (field != null) return field;
        // Work status is asked for only while the cached mode is Home.
        string work = m_modeCache == VikingMode.Home ? WorkStatusToken() : null;
        if (work != null) return work;

        if (IsGoingHome() && !HasHome()) return "$vnpc_status_going_base";
        if (m_modeCache == VikingMode.Home && !HasHome() && HasBase()) return "$vnpc_status_waiting_bed";
        if (IsWorker() && GetJob() == VikingJob.None) return "$vnpc_status_worker";
        if ((m_modeCache == VikingMode.Follow || m_modeCache == VikingMode.Formation) && IsBaseResting())
            return "$vnpc_status_base_rest";

        switch (m_modeCache)
        {
            case VikingMode.Formation: return "$vnpc_status_formation";
            case VikingMode.Stay: return "$vnpc_status_stay";
            case VikingMode.Patrol: return "$vnpc_status_patrol";
            case VikingMode.Home: return "$vnpc_status_home";
            case VikingMode.Relax: return "$vnpc_status_relax";
            default: return "$vnpc_status_follow";
        }
    }

    /// <summary>
    /// Builds the hover text from one branch chosen by state, checked in order: downed, resident or
    /// outlaw, hostile, settled trader, unhired trader, unhired other, someone else's hire, and own
    /// hire. Localization runs once at the end so tokens inside formatted strings are resolved too.
    /// </summary>
    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";

        const string useKey = "[<color=yellow><b>$KEY_Use</b></color>]";
        string head = string.Format("{0} <color=#ffd070>$vnpc_lvl {1}</color>", GetDisplayName(), GetLevel());
        string text;

        if (IsDowned())
        {
            // When revives are medic-only in combat and the local player is in combat, the use
            // prompt is replaced by a warning.
            text = Plugin.ReviveMedicOnlyInCombat.Value && CombatState.LocalInCombat
                ? head + " <color=#ff8080>($vnpc_status_downed)</color>\n<color=#ffb060>$vnpc_revive_in_combat</color>"
                : head + " <color=#ff8080>($vnpc_status_downed)</color>\n" + useKey + " $vnpc_revive";
        }
        else if ((IsNpcResident() && !IsTrader()) || (IsOutlaw() && !IsHired()))
        {
            text = NpcHoverText(head, useKey);
        }
        else if (IsHostile())
        {
            // The cached bounty flag chooses between bounty and hostile wording; the stored
            // hostile name is appended.
            string status = m_bountyCache ? "$vnpc_status_bounty" : "$vnpc_status_hostile";
            text = "<color=#ff5050>" + head + "</color> (" + status + " " + Zdo.GetString(HostileNameKey, "") + ")";
        }
        else if (IsSettledTrader())
        {
            // Settled trader state in priority order: collecting debt, no shop base, asleep, open
            // for trade, closed.
            string state = IsCollectingDebt() ? "<color=#ff8080>$vnpc_status_collecting</color>"
                : !HasBase() ? "<color=orange>$vnpc_trade_no_shop</color>"
                : IsSleeping() ? "$vnpc_status_sleeping"
                : CanTradeNow() ? "$vnpc_status_trading"
                : "$vnpc_trade_sleeping";
            text = head + " ($vnpc_status_trader, " + Tiers.BiomeToken(GetTier()) + ", " + state + ")";
            // The trader's debt line is shown only to its owner, and only while TraderDebtDays is
            // above zero.
            if (IsOwnedBy(Player.m_localPlayer) && TraderDebtDays() > 0)
                text += "\n" + TraderDebtLine();
            text += "\n" + useKey + " $vnpc_trade";
        }
        else if (!IsHired() && IsTrader())
        {
            string traits = TraitsLine(false);
            text = head + " ($vnpc_status_trader, " + Tiers.BiomeToken(GetTier()) + ")"
                + (traits != null ? "\n" + traits : "")
                + "\n" + useKey + " $vnpc_trade";
        }
        else if (!IsHired())
        {
            string kind = IsSmith() ? "$vnpc_status_smith" : IsRefugee() ? "$vnpc_status_refugee" : "$vnpc_status_wanderer";
            string traits = TraitsLine(false);
            text = head + " (" + kind + ", " + Tiers.BiomeToken(GetTier()) + ")"
                + (traits != null ? "\n" + traits : "")
                + (IsQuestGiverFor(Player.m_localPlayer) ? "\n<color=#ffd070>$vnpc_quest_giver_hint</color>" : "")
                + "\n" + useKey + " $vnpc_talk";
        }
        else if (!IsOwnedBy(Player.m_localPlayer))
        {
            text = head + " ($vnpc_status_companion_of " + Zdo.GetString(OwnerNameKey, "") + ")";
        }
        else
        {
            // The owner's own view: status with passive and looting flags, then traits, mood,
            // debt, sleep and restore lines, then the talk key and the squad menu hotkey.
            text = head + " (" + ModeStatusToken()
                + (IsPassive() ? ", $vnpc_status_passive" : "")
                + (IsLooting() ? ", $vnpc_status_looting" : "") + ")";
            string traits = TraitsLine(false);
            if (traits != null)
                text += "\n" + traits;
            if (Plugin.TraitsEnabled.Value)
                text += "\n$vnpc_mood: " + MoodToken();
            int debt = GetDebt();
            if (debt > 0)
            {
                text += string.Format("\n<color=orange>$vnpc_dialog_debt: {0} $vnpc_coins, {1}</color>",
                    debt, Reputation.FormatTimeLeft(Zdo.GetLong(DebtDeadlineKey, 0L)));
            }
            string sleep = SleepLine();
            if (sleep != null)
                text += "\n" + sleep;
            if (NeedsRestore())
                text += "\n<color=#ff8080>" + RestoreLine() + "</color>";
            text += string.Format("\n{0} $vnpc_talk\n[<color=yellow><b>{1}</b></color>] $vnpc_orders_squad",
                useKey, Plugin.SquadMenuHotkey.Value);
        }

        return Localization.instance.Localize(text);
    }

    public VikingMode GetMode() => m_modeCache;

    /// <summary>
    /// These accessors return false when the network view is not valid instead of reading the ZDO.
    /// </summary>
    public bool IsPassive() => m_nview.IsValid() && Zdo.GetBool(PassiveKey, false);

    public bool IsLooting() => m_nview.IsValid() && Zdo.GetBool(LootKey, false);

    public bool HasHome() => m_nview.IsValid() && Zdo.GetLong(BedIdKey, 0L) != 0L;

    /// <summary>
    /// Mode 0 is the default when unset. Follow or Formation without a stored follow target falls
    /// back to Stay, so the NPC never follows nobody.
    /// </summary>
    private VikingMode ReadMode()
    {
        var mode = (VikingMode)Zdo.GetInt(ModeKey, 0);
        if ((mode == VikingMode.Follow || mode == VikingMode.Formation)
            && string.IsNullOrEmpty(Zdo.GetString(FollowKey, "")))
            return VikingMode.Stay;
        return mode;
    }

    public void IssueOrder(Player player, VikingOrder order, Vector3 point, ZDOID target, bool quiet)
    {
        // The order goes in the low bits and QuietFlag is ORed on top; RPC_Order takes the order
        // back with a 0xFF mask, so order values beyond 255 would be cut.
        if (m_nview.IsValid() && player != null)
            m_nview.InvokeRPC("VNPC_Order", player.GetPlayerID(), (int)order | (quiet ? QuietFlag : 0), point, target);
    }

    private void RPC_Order(long sender, long playerId, int packedOrder, Vector3 point, ZDOID target)
    {
        // Orders are ignored unless from the recorded owner, and never applied while downed or to
        // traders.
        if (!m_nview.IsOwner() || GetOwnerId() != playerId || IsDowned() || IsTrader()) return;

        var order = (VikingOrder)(packedOrder & 0xFF);
        bool quiet = (packedOrder & QuietFlag) != 0;
        Player player = Player.GetPlayer(playerId);

        // Every order except GoHome wakes the NPC, clears the going-home flag and stops work, so
        // GoHome keeps its journey.
        if (order != VikingOrder.GoHome)
        {
            WakeUp();
            Zdo.Set(GoingHomeKey, false);
            StopWork();
        }
        // Any order other than Attack ends an assault in progress.
        if (order != VikingOrder.Attack)
            EndAssault();

        // The toggles (passive, aggressive, loot, mimic) change a setting and leave field state
        // alone; every other order clears it first.
        bool toggle = order == VikingOrder.Passive || order == VikingOrder.Aggressive
            || order == VikingOrder.LootOn || order == VikingOrder.LootOff
            || order == VikingOrder.MimicOn || order == VikingOrder.MimicOff;
        if (!toggle)
            ClearField();

        // The cache is refreshed after applying so GetMode and the hover text see the new mode at
        // once.
        string reply = ApplyOrder(order, player, point, target);
        RefreshCache();
        // A reply is shown only when not quiet, non-null and the player is found; GrumbleAtOrder
        // runs in every case and is passed the quiet flag.
        if (!quiet && reply != null && player != null)
            player.Message(MessageHud.MessageType.Center, GetNameToken() + ": " + reply, 0, null, false);
        GrumbleAtOrder(quiet);
    }
}
