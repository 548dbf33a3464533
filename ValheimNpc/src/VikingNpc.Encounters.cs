/*
 * Runs the optional encounters and services of a viking NPC: escorts, hermits and their daily
 * riddle, player duels, caravan prepayment, market demand pricing, smith sharpening, the aurora
 * night, road bandits, refugees and calling a worker to the player. Nearly all state lives in the
 * NPC's networked ZDO under the various keys, so every peer reads the same values. Writes that
 * must come from the owner go through RPC handlers that return early unless this peer owns the
 * view. Per-frame Update and Drive methods read that ZDO state and either steer the AI or end the
 * encounter once its conditions lapse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        private void UpdateEscortWanderer()
        {
            // Each step returns after acting, so at most one of these outcomes happens per call:
            // arrived, timed out, just arrived, or road chatter.
            if (!IsEscorted()) { return; }
            // Once arrival has been recorded, the anchor stays pinned to the stored destination.
            // The current position is only the fallback when no destination was stored.
            if (Zdo.GetBool(EscortArrivedKey, false))
            {
                SetAnchor(Zdo.GetVec3(EscortDestKey, transform.position));
                return;
            }
            // The deadline in EscortUntilKey is compared with Now. With the default of 0, any
            // escort that has no deadline is cleared on its first check.
            if (Now > Zdo.GetLong(EscortUntilKey, 0L))
            {
                ClearEscort();
                Say("$vnpc_say_escort_late");
                return;
            }
            // Arrival is measured on the ground plane only, so a height difference at the
            // destination does not keep the escort going.
            if (Utils.DistanceXZ(Zdo.GetVec3(EscortDestKey, transform.position), transform.position) < EscortArriveRange)
            {
                Zdo.Set(EscortArrivedKey, true);
                SetAnchor(transform.position);
                Say("$vnpc_say_escort_arrived_" + UnityEngine.Random.Range(1, 3));
                return;
            }
            // m_escortSayAt is local, not networked, so each peer spaces its own chatter 60 to 120
            // seconds apart. Road lines are picked from 1 to 4.
            if (Time.time >= m_escortSayAt)
            {
                m_escortSayAt = Time.time + UnityEngine.Random.Range(60f, 120f);
                Say("$vnpc_say_escort_road_" + UnityEngine.Random.Range(1, 5));
            }
        }

        private bool EscortTravel(out Vector3 anchor, out float arrive)
        {
            // The out values are set before any early return, so callers always receive defined
            // values even when this returns false.
            anchor = Vector3.zero; arrive = 3f;
            // Returns true only while the escort is still travelling and the escorting player is
            // alive, loaded, and between 4 and 80 metres away on the ground plane. Closer than 4
            // metres the viking needs no anchor; farther than 80 metres it stops following.
            if (!IsEscorted() || Zdo.GetBool(EscortArrivedKey, false)) { return false; }
            Player source = Player.GetPlayer(Zdo.GetLong(EscortPlayerKey, 0L));
            if (source == null || source.IsDead()) { return false; }
            float dist = Utils.DistanceXZ(source.transform.position, transform.position);
            if (dist > 80f || dist < 4f) { return false; }
            anchor = source.transform.position; return true;
        }

        // ---------- Hermit (rare wandering storyteller) ----------

        internal bool IsHermit()
        {
            // A hermit flag on a viking that has since been hired, turned hostile or made a trader
            // no longer counts.
            return m_nview.IsValid() && !IsHired() && !IsHostile() && !IsTrader()
                   && Zdo.GetBool(HermitKey, false);
        }

        /// <summary>A new citizen far from any settlement may become a hermit.</summary>
        private void MaybeMakeHermit(bool female)
        {
            // Only about one new non-trader citizen in twenty that spawns with no settlement
            // banner within 250 metres passes this check.
            if (Zdo.GetBool(TraderKey, false) || UnityEngine.Random.value > 0.05f
                || SettlementBanner.FindNear(transform.position, 250f) != null)
            {
                return;
            }
            Zdo.Set(HermitKey, true);
            // The spawn point is saved so UpdateHermit can keep the hermit anchored there for
            // good.
            Zdo.Set(HermitPosKey, transform.position);
            // An old man: white hair.
            m_visEquipment.SetHairColor(new Vector3(0.78f, 0.78f, 0.76f));
            // The final false argument is passed through to the ZDO setter alongside the age value
            // 2.
            Zdo.Set(AgeKey, 2, false);
            // CountVariants caches the number of Beard variants in s_beardCount. A beard is only
            // added for male hermits and only if at least one variant exists, picking from Beard1
            // to BeardN.
            int beards = CountVariants("Beard", ref s_beardCount);
            if (female == false && beards > 0)
            {
                m_visEquipment.SetBeardItem(("Beard" + UnityEngine.Random.Range(1, beards + 1)).GetStableHashCode());
            }
        }

        /// <summary>A hermit stays at his spot and only wanders a little around it.</summary>
        private void UpdateHermit()
        {
            if (!IsHermit()) { return; }
            SetAnchor(Zdo.GetVec3(HermitPosKey, transform.position));
            // The small random move range keeps his wandering within about four metres of the
            // anchor.
            m_ai.m_randomMoveRange = 4f;
        }

        private bool AskedHermitToday(Player player)
        {
            // Entries have the form playerId:day, for example 1234:57. The check is a plain
            // membership test on the comma-separated list in the ZDO.
            string stamp = player.GetPlayerID() + ":" + Today();
            return Zdo.GetString(HermitAskedKey, "").Split(',').Contains(stamp);
        }

        private void RPC_HermitAsked(long sender, long playerId, int day)
        {
            // Only the owner rewrites the list, so concurrent requests from several players are
            // applied in order on one peer.
            if (!m_nview.IsOwner()) { return; }
            // Keep only the current day's entries (bounded in size).
            string today = ":" + day;
            // Any entry whose suffix is not the given day is dropped. This prunes yesterday's
            // players, so the list only ever holds the current day's entries.
            List<string> keep = Zdo.GetString(HermitAskedKey, "").Split(',').Where(entry => entry.EndsWith(today)).ToList();
            keep.Add(playerId + today);
            Zdo.Set(HermitAskedKey, string.Join(",", keep));
        }

        private void OpenHermitDialog(Player player)
        {
            m_ai.LookTowards(player.transform.position - transform.position);
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            // A player who already answered today still sees the riddle option, marked with the
            // tomorrow note and disabled.
            bool asked = AskedHermitToday(player);
            options.Add(new VikingDialog.Option("$vnpc_hermit_riddle" + (asked ? " ($vnpc_hermit_tomorrow)" : ""), !asked, () => OpenRiddle(player))
                .WithIcon("Thunderstone|YmirRemains"));
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));

            // A random wisdom line from 1 to 6 is picked on every opening, so the greeting text
            // changes between visits.
            string wisdom = "<i>$vnpc_hermit_wisdom_" + UnityEngine.Random.Range(1, 7) + "</i>";
            string text = "$vnpc_hermit_greeting\n\n" + wisdom + "\n\n" + TrustLine(player);
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_hermit_title", text, options);
            Say("$vnpc_say_hermit_" + UnityEngine.Random.Range(1, 4));
        }

        private void OpenRiddle(Player player)
        {
            // The riddle is derived from the NPC's Uid and the day, so every player talking to the
            // same hermit on the same day gets the same riddle. For example, if the masked hash is
            // 10, Today() is 5 and there are 4 answers, (10 + 5) % 4 = 3, which selects the riddle
            // 4 tokens.
            long h = Uid;
            int riddle = (int)(((h ^ (h >> 32)) & 0x7fffffff) + Today()) % RiddleAnswers.Length;
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            // Three answer options are shown, and each option captures whether its index matches
            // the stored correct answer.
            for (int a = 1; a <= 3; ++a)
            {
                bool right = a == RiddleAnswers[riddle];
                options.Add(new VikingDialog.Option("$vnpc_riddle_" + (riddle + 1) + "_" + a, true,
                    () => AnswerRiddle(player, right)));
            }
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_hermit_riddle",
                "$vnpc_riddle_" + (riddle + 1), options);
        }

        private void AnswerRiddle(Player player, bool right)
        {
            // This second check covers a dialog opened before the answer was recorded. The RPC
            // below is sent before the result is shown, so a wrong answer also uses up the day.
            if (AskedHermitToday(player)) { return; }
            m_nview.InvokeRPC("VNPC_HermitAsked", player.GetPlayerID(), Today());
            if (!right)
            {
                Say("$vnpc_say_hermit_wrong_" + UnityEngine.Random.Range(1, 3));
                player.Message(MessageHud.MessageType.Center, "$vnpc_hermit_wrong");
                return;
            }
            // For example, a tier 2 hermit pays 30 + 10 * 2 = 50 coins.
            int reward = 30 + 10 * GetTier();
            GiveItem(player, "Coins", reward);
            Reputation.Change(player, +2, "$vnpc_reason_riddle");
            // His wisdom strengthens the player's companions nearby.
            int blessed = 0;
            // Every companion the player owns within 30 metres of the player gets 20 XP through
            // its own view's RPC, and the count is shown in the message.
            foreach (VikingNpc other in All.Where(npc => npc.m_nview.IsValid() && npc.IsOwnedBy(player)
                                                         && npc.IsCompanion()
                                                         && Vector3.Distance(npc.transform.position, player.transform.position) < 30f))
            {
                other.NetView.InvokeRPC("VNPC_AddXp", 20);
                blessed++;
            }
            Say("$vnpc_say_hermit_right_" + UnityEngine.Random.Range(1, 3));
            player.Message(MessageHud.MessageType.Center, "$vnpc_hermit_right (+" + reward + " $vnpc_coins"
                + (blessed > 0 ? ", $vnpc_hermit_blessed " + blessed + ")" : ")"));
        }

        /// <summary>The opponent id, or 0 when not in a duel.</summary>
        internal long DuelWith()
        {
            // This is safe to call before the view exists and reports no duel in that case.
            if (m_nview == null || !m_nview.IsValid()) { return 0L; }
            return Zdo.GetLong(DuelWithKey, 0L);
        }

        internal bool IsDueling()
        {
            return DuelWith() != 0L;
        }

        /// <summary>For a short while after a duel ends, the player who fought the viking
        /// does not hurt it.</summary>
        internal static bool InDuelGrace(Character attacker, Character victim)
        {
            // Grace applies only when a player is the attacker and the victim is a viking whose
            // grace entry names that exact player. The grace window is set to 15 seconds by
            // StopDuel.
            Player player = attacker as Player;
            if (player == null || !TryGet(victim, out VikingNpc viking) || !viking.m_nview.IsValid())
            {
                return false;
            }
            return viking.Zdo.GetLong(DuelGraceWithKey, 0L) == player.GetPlayerID()
                   && Now < viking.Zdo.GetLong(DuelGraceUntilKey, 0L);
        }

        /// <summary>True when the pair is a player and a viking currently challenging them.</summary>
        internal static bool IsDuelPair(Character a, Character b)
        {
            // The pair is checked in both orders, because the caller may pass the viking as
            // attacker or as victim.
            Player player = b as Player;
            if (player != null && TryGet(a, out VikingNpc viking) && viking.DuelWith() == player.GetPlayerID())
            {
                return true;
            }
            player = a as Player;
            return player != null && TryGet(b, out viking) && viking.DuelWith() == player.GetPlayerID();
        }

        private void RPC_Duel(long sender, long playerId, bool start)
        {
            // Ending a duel needs no permission check, but starting one is gated below.
            if (!m_nview.IsOwner()) { return; }
            if (!start)
            {
                StopDuel();
                return;
            }
            // A hired viking duels only its own owner and only as a companion. An unhired one
            // duels anyone, unless it is a trader or hostile.
            bool allowed = IsHired() ? GetOwnerId() == playerId && IsCompanion()
                                     : (!IsTrader() && !IsHostile());
            Player player = Player.GetPlayer(playerId);
            // A viking that is already dueling, is downed, or whose challenger is not loaded
            // refuses without any reply.
            if (!allowed || IsDueling() || IsDowned() || player == null) { return; }

            Zdo.Set(DuelWithKey, playerId);
            // The duel lasts at most 120 seconds. Deadlines are stored as Now plus a TimeSpan tick
            // count, so Now is read in the same tick units.
            Zdo.Set(DuelUntilKey, Now + TimeSpan.FromSeconds(120d).Ticks);
            // The duel overrides loyalty: the viking really wants to hurt this player.
            m_character.m_aiCannotTargetOthers = false;
            m_fleeUntil = 0f;
            AimAiAt(player);
            m_zanim.SetTrigger("emote_challenge");
            Say("$vnpc_say_duel_start_" + UnityEngine.Random.Range(1, 4));
        }

        private void UpdateDuel()
        {
            long opponent = DuelWith();
            if (opponent == 0L) { return; }
            Player player = Player.GetPlayer(opponent);
            // If the opponent is missing, dead, out of time or more than 30 metres away, the duel
            // ends with no winner. That skips the reactions and only starts the grace period.
            if (player == null || player.IsDead() || Now > Zdo.GetLong(DuelUntilKey, 0L)
                || Vector3.Distance(player.transform.position, transform.position) > 30f)
            {
                EndDuel(null);
                return;
            }
            // The player's health is checked first, so if both sides drop to DuelEndHealth in the
            // same frame, the viking wins.
            if (player.GetHealthPercentage() <= DuelEndHealth) { EndDuel(true); return; }
            if (m_character.GetHealthPercentage() <= DuelEndHealth || IsDowned()) { EndDuel(false); return; }
            m_character.m_aiCannotTargetOthers = false;
            // Fleeing is suppressed during a duel. StopDuel restores the default afterwards.
            m_ai.m_fleeIfLowHealth = 0f;
            if (m_ai.GetTargetCreature() != player) { AimAiAt(player); }
        }

        private void EndDuel(bool? vikingWon)
        {
            // The opponent is read before StopDuel clears DuelWithKey, because losing records who
            // won.
            long opponent = DuelWith();
            StopDuel();
            if (vikingWon == true)
            {
                m_zanim.SetTrigger("emote_cheer");
                Say("$vnpc_say_duel_win_" + UnityEngine.Random.Range(1, 4));
                if (IsHired())
                {
                    ChangeMood(10f);
                    m_nview.InvokeRPC("VNPC_AddXp", 10);
                }
            }
            else if (vikingWon == false)
            {
                m_zanim.SetTrigger("emote_bow");
                Say("$vnpc_say_duel_lose_" + UnityEngine.Random.Range(1, 4));
                if (IsHired())
                {
                    ChangeLoyalty(3); // a proud defeat deepens respect for the winner
                }
                else
                {
                    // DuelWonByKey is written only for unhired vikings. A hired one instead gains
                    // loyalty toward its owner.
                    Zdo.Set(DuelWonByKey, opponent); // an unhired viking remembers who beat them
                }
            }
        }

        private void StopDuel()
        {
            if (!IsDueling()) { return; }
            // The grace entry starts as soon as the duel ends, whatever the outcome, so the last
            // blows in flight do not hurt the viking for 15 seconds.
            long opponent = Zdo.GetLong(DuelWithKey, 0L);
            Zdo.Set(DuelWithKey, 0L);
            Zdo.Set(DuelGraceWithKey, opponent);
            Zdo.Set(DuelGraceUntilKey, Now + TimeSpan.FromSeconds(15d).Ticks);
            // This restores the normal flee setting: 0.35 for cowards and 0 otherwise.
            m_ai.m_fleeIfLowHealth = HasTrait(VikingTrait.Coward) ? 0.35f : 0f;
            if (m_ai.GetTargetCreature() is Player)
            {
                // A player target is cleared through an accessor on the AI, and the alert state is
                // dropped, so the viking does not keep fighting after the duel.
                s_targetCreature(m_ai) = null;
            }
            s_setAlerted(m_ai, false);
        }

        // ---------- Merchant caravan ----------

        private int TraderPrepaid()
        {
            if (!m_nview.IsValid()) { return 0; }
            return Zdo.GetInt(TraderPrepaidKey, 0);
        }

        private void AddPrepayOptions(Player player, List<VikingDialog.Option> options, int coins)
        {
            // The 7-day price uses integer division: 50 / 8 is 6, so a daily rate of 10 costs 60
            // coins. The 30-day price is 25 * 10 = 250 coins, a discount on both.
            int rate = TraderDailyRate();
            foreach ((int paidDays, int cost) in new[] { (7, 50 / 8 * rate), (30, 25 * rate) })
            {
                string label = "$vnpc_trader_prepay " + paidDays + " $vnpc_unit_day — " + cost + " $vnpc_coins" + (coins >= cost ? "" : " ($vnpc_reason_no_coins)");
                // An option the player cannot afford is shown but disabled. The callback checks
                // coins again, because the inventory may have changed while the dialog was open.
                options.Add(new VikingDialog.Option(label, coins >= cost, () =>
                {
                    if (CountCoins(player) < cost) { return; }
                    // Coins are taken on the clicking peer before the RPC is sent, and the owner
                    // may still refuse the prepayment.
                    player.GetInventory().RemoveItem("$item_coins", cost);
                    m_nview.InvokeRPC("VNPC_TraderPrepay", (long)player.GetPlayerID(), paidDays);
                    player.Message(MessageHud.MessageType.Center, "$vnpc_msg_prepaid " + paidDays + " $vnpc_unit_day");
                }).WithIcon("Coins"));
            }
        }

        private void RPC_TraderPrepay(long sender, long playerId, int days)
        {
            // Only the owner peer applies prepayment, and only for a trader whose owner is the
            // paying player.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || !IsTrader()) { return; }
            // Negative day counts add nothing, and the total is capped at 365 days.
            Zdo.Set(TraderPrepaidKey, Mathf.Min(365, TraderPrepaid() + Mathf.Max(0, days)));
        }

        // ---------- Market demand ----------

        /// <summary>Accumulated demand per item prefab (+10% price each, decays 1/day).</summary>
        private Dictionary<string, int> ReadDemand()
        {
            Dictionary<string, int> demand = new Dictionary<string, int>();
            // The stored text has the form prefab=count;prefab=count. Parts without an '=' after
            // the first character, or without an integer count, are skipped.
            string raw = m_nview.IsValid() ? Zdo.GetString(DemandKey, "") : "";
            foreach (string part in raw.Split(';'))
            {
                // LastIndexOf is used so the count is always taken after the final '=' of a part.
                int cut = part.LastIndexOf('=');
                if (cut <= 0 || !int.TryParse(part.Substring(cut + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) { continue; }
                demand[part.Substring(0, cut)] = count;
            }
            // Natural decay for time that passed without buyers (also after reboot).
            int elapsed = Today() - (m_nview.IsValid() ? Zdo.GetInt(DemandDayKey, Today()) : Today());
            if (elapsed > 0)
            {
                foreach (string key in demand.Keys.ToList()) { demand[key] = Mathf.Max(0, demand[key] - elapsed); }
            }
            return demand;
        }

        private float DemandFactor(Dictionary<string, int> demand, string prefab)
        {
            // Each demand point adds 10 percent, capped at five points. For example, count 3 gives
            // 1.3 and count 9 gives 1.5.
            return 1f + Mathf.Min(5, demand.TryGetValue(prefab, out int count) ? count : 0) * 0.1f;
        }

        /// <summary>Applies the demand surcharge to the stock; the rare item of the week
        /// keeps its price.</summary>
        private List<Trader.TradeItem> WithDemand(List<Trader.TradeItem> stock)
        {
            Dictionary<string, int> demand = ReadDemand();
            // With no demand recorded, prices are left untouched.
            if (demand.Count == 0) { return stock; }
            Trader.TradeItem hidden = RareOfWeek();
            foreach (Trader.TradeItem item in stock)
            {
                if (item == hidden || item.m_prefab == null) { continue; }
                // Prices are rewritten on the passed TradeItem objects themselves, and the same
                // list is returned. A price of 20 at factor 1.3 becomes 26.
                item.m_price = Mathf.RoundToInt(item.m_price * DemandFactor(demand, item.m_prefab.gameObject.name));
            }
            return stock;
        }

        private void RPC_Demand(long sender, string prefab)
        {
            // Only the owner peer counts purchases. Empty prefab names are ignored.
            if (!m_nview.IsOwner() || string.IsNullOrEmpty(prefab)) { return; }
            Dictionary<string, int> demand = ReadDemand();
            // The count is read after decay, so a purchase adds one to the already-decayed value.
            demand[prefab] = (demand.TryGetValue(prefab, out int count) ? count : 0) + 1;
            // Entries that have decayed to 0 are dropped, and the day stamp is reset, so the decay
            // already applied is not counted again on the next read.
            Zdo.Set(DemandKey, string.Join(";", demand.Where(e => e.Value > 0)
                                                       .Select(e => e.Key + "=" + e.Value.ToString(CultureInfo.InvariantCulture))));
            Zdo.Set(DemandDayKey, Today());
        }

        // ---------- Smith sharpening ----------

        internal bool IsSmith()
        {
            // A trader never acts as a smith, even if the smith flag is set.
            return m_nview.IsValid() && !IsTrader() && Zdo.GetBool(SmithKey, false);
        }

        private int Sharpened()
        {
            if (!m_nview.IsValid()) { return 0; }
            return Zdo.GetInt(SharpenKey, 0);
        }

        private float SharpenFactor()
        {
            // The bonus is 10 percent per sharpening level, clamped to 0..3, so the factor runs
            // from 1.0 to 1.3.
            return 1f + 0.1f * Mathf.Clamp(Sharpened(), 0, 3);
        }

        /// <summary>A new citizen that is neither a trader nor a hermit may become a smith
        /// who sharpens the weapons of the player's vikings.</summary>
        private void MaybeMakeSmith()
        {
            // MaybeMakeSmith only decides correctly if it runs after the trader and hermit rolls,
            // because it reads their flags.
            if (!Zdo.GetBool(TraderKey, false) && !Zdo.GetBool(HermitKey, false)
                && UnityEngine.Random.value < 0.05f)
            {
                Zdo.Set(SmithKey, true);
            }
        }

        private void AddSmithOptions(Player player, List<VikingDialog.Option> options)
        {
            if (!IsSmith()) { return; }
            int coins = CountCoins(player);
            // At most eight non-trader vikings owned by the player and within 20 metres of the
            // smith are offered.
            foreach (VikingNpc apprentice in All.Where(npc => npc.m_nview.IsValid() && npc.IsOwnedBy(player)
                                                             && !npc.IsTrader()
                                                             && Vector3.Distance(npc.transform.position, transform.position) < 20f).Take(8))
            {
                int sharp = apprentice.Sharpened();
                // The cost grows with both level and tier. A viking at sharp 1 and tier 2 costs 60
                // * 2 * 3 = 360 coins.
                int cost = 60 * (sharp + 1) * (apprentice.GetTier() + 1);
                // The option is enabled only when the reason text is empty, which means the viking
                // is below level 3 and the player has enough coins.
                string reason = sharp >= 3 ? " ($vnpc_reason_sharp_max)" : (coins < cost ? " ($vnpc_reason_no_coins)" : "");
                // The loop variable is copied into a local so each callback sharpens its own
                // viking.
                VikingNpc target = apprentice;
                options.Add(new VikingDialog.Option(
                    "$vnpc_smith_sharpen " + apprentice.GetDisplayName() + " (" + sharp + "/3) — " + cost + " $vnpc_coins" + reason,
                    reason.Length == 0,
                    () =>
                    {
                        if (CountCoins(player) < cost) { return; }
                        player.GetInventory().RemoveItem("$item_coins", cost);
                        // Coins are removed locally before the target's owner applies the level.
                        // That owner ignores the request unless the paying player owns the viking.
                        target.NetView.InvokeRPC("VNPC_Sharpen", (long)player.GetPlayerID());
                        m_zanim.SetTrigger("interact");
                        // The smith's chatter is sent to every peer, so everyone nearby sees the
                        // line.
                        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_say_smith_" + UnityEngine.Random.Range(1, 4));
                    }).WithIcon("Hammer"));
            }
        }

        private void RPC_Sharpen(long sender, long playerId)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) { return; }
            // The level is capped at 3, matching the clamp in SharpenFactor.
            Zdo.Set(SharpenKey, Mathf.Min(3, Sharpened() + 1));
            MessageOwner("$vnpc_msg_sharpened (" + Sharpened() + "/3)");
        }

        /// <summary>
        /// An aurora counts only during the night of the day it was rolled for.
        /// </summary>
        private static bool AuroraTonight() { return s_auroraDay == Today() && EnvMan.IsNight(); }

        private float AuroraMood()
        {
            // Only hired vikings gain the 10 mood points.
            return AuroraTonight() && IsHired() ? 10f : 0f;
        }

        internal static void UpdateAurora()
        {
            // Runs on the local client only, and only at night, when it rolls once per day.
            if (EnvMan.instance == null || Player.m_localPlayer == null || !EnvMan.IsNight()) { return; }
            int today = Today();
            if (s_auroraRolledDay == today) { return; }
            // The rolled day is recorded before the weather and chance checks, so a failed roll is
            // not retried that night.
            s_auroraRolledDay = today;
            // About a 15 percent chance on dry nights. The announcement goes only to the local
            // player.
            if (EnvMan.IsWet() || UnityEngine.Random.value > 0.15f) { return; }
            s_auroraDay = today;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$vnpc_msg_aurora");
        }

        private void UpdateAuroraCheer()
        {
            // Each NPC cheers at most once per aurora day, and not while asleep or engaged with a
            // target.
            if (!AuroraTonight() || m_auroraCheeredDay == Today() || IsSleeping()
                || m_ai.GetTargetCreature() != null) { return; }
            m_auroraCheeredDay = Today();
            m_zanim.SetTrigger(UnityEngine.Random.value < 0.5f ? "emote_cheer" : "emote_point");
            // The spoken line is delayed 0.5 to 6 seconds, so a group of vikings does not speak in
            // unison.
            SayLater("$vnpc_say_aurora_" + UnityEngine.Random.Range(1, 5), UnityEngine.Random.Range(0.5f, 6f));
        }

        // ---------- Road bandits ----------

        /// <summary>Now and then, by day, a small band of hostile outcasts appears on the open
        /// road behind a travelling player; its size and level grow with defeated bosses and
        /// its gear follows the area's tier.</summary>
        internal static void UpdateBandits()
        {
            // The check runs at most every 180 seconds of game time and only while settlements are
            // enabled.
            if (Time.time < s_banditCheckAt || !Plugin.NpcSettlementsEnabled.Value) { return; }
            s_banditCheckAt = Time.time + 180f;
            Player player = Player.m_localPlayer;
            // About a 6 percent chance per check, by day only. The player must be on the ground,
            // not swimming, not on a ship, and not within 150 metres of a banner. The height limit
            // excludes players far above the world.
            if (player == null || player.IsDead() || player.transform.position.y > 3000f
                || NpcPrefab.Prefab == null || UnityEngine.Random.value > 0.06f || EnvMan.IsNight()
                || SettlementBanner.FindNear(player.transform.position, 150f) != null
                || player.GetStandingOnShip() != null || player.IsSwimming()) { return; }
            // The band spawns 45 to 60 metres behind the player, measured flat on the ground
            // plane, out of sight.
            Vector3 behind = -player.transform.forward; behind.y = 0f;
            Vector3 at = player.transform.position + behind.normalized * UnityEngine.Random.Range(45f, 60f);
            float ground = ZoneSystem.instance.GetGroundHeight(at);
            // The spot must be loaded and at least one metre above water level.
            if (!ZNetScene.instance.IsAreaReady(at) || ground < ZoneSystem.instance.m_waterLevel + 1f) { return; }
            int bosses = BossesDefeated();
            // No bandits appear until at least one boss has been defeated.
            if (bosses == 0) { return; }
            // For example, one boss gives 1 bandit at level 1, three bosses give 2 at level 2, and
            // six bosses give 4 at level 4.
            int count = Mathf.Min(4, 1 + bosses / 2);
            // The gear tier follows the area but never exceeds the number of bosses beaten.
            int bandTier = Mathf.Min(Tiers.AtPosition(at), bosses);
            int level = Mathf.Clamp(1 + bosses / 2, 1, 5);
            for (int k = 0; k < count; ++k)
            {
                // Each member is scattered up to three metres around the spot, placed just above
                // the ground and turned toward the player.
                Vector3 spot = at + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
                spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
                GameObject clone = UnityEngine.Object.Instantiate(NpcPrefab.Prefab, spot,
                    Quaternion.LookRotation(player.transform.position - spot));
                ZNetView view = clone.GetComponent<ZNetView>();
                // Only clones whose network view is valid are set up as bandits. Others stay as
                // plain NPC prefab instances.
                if (view != null && view.IsValid()) { ConfigureRoadBandit(clone, bandTier, level); }
            }
            Plugin.Log.LogInfo($"Разбойники: шайка из {count} изгоев у {at}");
        }

        // ---------- Refugees ----------

        /// <summary>Occasionally a few refugees appear near a settlement that has free beds.</summary>
        internal static void MaybeRefugees(ZDO banner, Vector3 stand)
        {
            // Needs the world module, at least one free bed near the stand, and a 6 percent roll.
            if (!VikingModules.World || UnityEngine.Random.value > 0.06f || Settlements.CountFreeBeds(stand) == 0) { return; }
            // Integer Random.Range excludes the upper bound, so 1 to 3 refugees arrive.
            int count = UnityEngine.Random.Range(1, 4);
            for (int k = 0; k < count; ++k)
            {
                // Each refugee appears on a ring 5 to 8 metres from the stand at a random angle,
                // facing the stand.
                Vector3 spot = stand + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                    * Vector3.forward * UnityEngine.Random.Range(5f, 8f);
                spot.y = ZoneSystem.instance.GetSolidHeight(spot) + 0.3f;
                ZNetView view = UnityEngine.Object.Instantiate(NpcPrefab.Prefab, spot,
                    Quaternion.LookRotation(stand - spot)).GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // The new ZDO has its trader, hermit and smith flags cleared, and is marked as
                    // a newcomer tied to the stand and as a refugee.
                    view.GetZDO().Set(TraderKey, false);
                    view.GetZDO().Set(HermitKey, false);
                    view.GetZDO().Set(SmithKey, false);
                    view.GetZDO().Set(NewcomerKey, 50);
                    view.GetZDO().Set(NewcomerPosKey, stand);
                    view.GetZDO().Set(RefugeeKey, true);
                }
            }
            Plugin.Log.LogInfo($"Беженцы: {count} у поселения «{Settlements.NameOf(banner)}»");
        }

        private bool IsRefugee()
        {
            return m_nview.IsValid() && Zdo.GetBool(RefugeeKey, false);
        }

        // ---------- Calling a worker to the player ----------

        private bool WorkerCallActive => m_nview != null && m_nview.IsValid() && IsWorker()
                                         && Zdo.GetLong(WorkerCallUntilKey, 0L) > Now;

        private void CancelWorkerCall()
        {
            // Clearing the player, deadline and waiting flag together ends the call, because
            // WorkerCallActive requires a future deadline.
            if (!m_nview.IsValid() || !m_nview.IsOwner()) { return; }
            Zdo.Set(WorkerCallPlayerKey, 0L);
            Zdo.Set(WorkerCallUntilKey, 0L);
            Zdo.Set(WorkerCallWaitingKey, false);
        }

        /// <summary>Dialog call: an idle worker at home walks to the player and waits there for
        /// a short while.</summary>
        private void RPC_CallWorker(long sender, long playerId, long replyPeer)
        {
            // The player is looked up before the ownership check, because IsOwnedBy is given that
            // lookup result.
            Player player = Player.GetPlayer(playerId);
            if (!m_nview.IsOwner() || !IsOwnedBy(player) || !IsWorker() || IsTrader() || IsHostile()
                || m_modeCache != VikingMode.Home || !HasBase() || IsDowned() || IsSleeping()
                || IsResting() || IsWaitingToJoin() || IsGoingHome() || HasMedicalNeed()
                || m_medicalPatient != null || IsDefending()
                || player == null || Vector3.Distance(player.transform.position, BasePosition) > MyRadius + 2f)
            {
                // Every refusal is reported back to the requesting peer through a routed roster
                // message.
                ZRoutedRpc.instance?.InvokeRoutedRPC(replyPeer, "VNPC_RosterMessage", "$vnpc_roster_call_unavailable");
                return;
            }
            // Work, sitting and emotes are stopped and the patrol point is reset, so the worker
            // leaves at once.
            StopWork(); StopSitting(); CancelEmote();
            Zdo.Set(WorkerCallPlayerKey, playerId);
            // The worker gets 60 seconds to reach the player. Arriving replaces this with a
            // 30-second wait.
            Zdo.Set(WorkerCallUntilKey, Now + TimeSpan.FromSeconds(60d).Ticks);
            Zdo.Set(WorkerCallWaitingKey, false);
            m_ai.ResetPatrolPoint();
            ZRoutedRpc.instance?.InvokeRoutedRPC(replyPeer, "VNPC_RosterMessage", GetNameToken() + ": $vnpc_roster_call_coming");
        }

        private bool DriveWorkerCall(float dt)
        {
            if (!WorkerCallActive) { return false; }
            Player player = Player.GetPlayer(Zdo.GetLong(WorkerCallPlayerKey, 0L));
            // The call is dropped as soon as the worker needs care or leaves home mode, or when
            // the player moves beyond the base radius plus two metres.
            if (player == null || IsDowned() || IsSleeping() || HasMedicalNeed() || !HasBase()
                || m_modeCache != VikingMode.Home
                || Vector3.Distance(player.transform.position, BasePosition) > MyRadius + 2f)
            {
                CancelWorkerCall(); return false;
            }
            Vector3 spot = player.transform.position;
            // Arrival needs both flat distance within reach and a height difference under two
            // metres, so a player on a floor above does not count.
            if (Utils.DistanceXZ(spot, transform.position) <= WorkerCallReach && Mathf.Abs(spot.y - transform.position.y) < 2f)
            {
                // The waiting deadline is set only once, on first arrival, so standing next to the
                // player does not keep extending it.
                if (!Zdo.GetBool(WorkerCallWaitingKey, false))
                {
                    Zdo.Set(WorkerCallWaitingKey, true);
                    Zdo.Set(WorkerCallUntilKey, Now + TimeSpan.FromSeconds(30d).Ticks);
                }
                m_ai.StopMoving(); return true;
            }
            // Returning true tells the caller this method controlled movement this frame, either
            // by waiting or by approaching the player.
            Approach(spot, spot, WorkerCallReach, dt, "worker-call", ArriveHeight); return true;
        }
    }
}
