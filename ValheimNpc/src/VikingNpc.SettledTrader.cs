/*
 * Runs several behaviours of a hireable Viking NPC on the instance that owns its network object.
 * These are: fetching blueprint materials from chests, throttled logging of worker bags, debug ray
 * drawing, and a recall RPC. It also builds overhead status icons, runs the settled trader's
 * banner and debt-collection loop, and prices sales against a decaying market-supply table kept as
 * a string in the ZDO. Workers flee from threats and alert guards, and a debug command resets
 * aggression. Persistent state lives in ZDO keys; timers such as m_debtTickAt, m_nagAt and
 * m_helpCallAt are local fields that throttle per-frame work.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Takes the first usable blueprint site in the zone, then walks its missing materials in
        /// order. It returns a fetch task for the first material that some same-faction, idle,
        /// non-blacklisted chest holds, picking the nearest such chest. If no site is found it
        /// returns null without setting a problem. If a site exists but no chest holds any missing
        /// item, it records the supplies problem instead.
        /// </summary>
        private WorkTask FindBlueprintSupplyTask()
        {
            var site = FindInZone<Container>().Select(c => c.GetComponent<BlueprintSite>())
                .FirstOrDefault(s => s != null && s.Valid && s.Next != null && !IsBlacklisted(s));
            if (site == null)
                return null;
            foreach (var need in site.Missing(false))
            {
                string name = need.Key;
                var chest = Nearest(FindInZone<Container>().Where(c => IsChest(c) && NpcSettlements.PieceFaction(c) == Faction()
                    && !c.IsInUse() && c.GetInventory().CountItems(name) > 0 && !IsBlacklisted(c)));
                if (chest == null)
                    continue;
                // Captured per task, so the amount fetched is what was missing when the task was
                // built, not when it runs.
                int want = need.Value;
                return new WorkTask
                {
                    Kind = TaskKind.Custom,
                    Target = chest,
                    Point = chest.transform.position,
                    Reach = ChestReach,
                    Cooldown = 2f,
                    Valid = () => chest != null && chest.GetInventory().CountItems(name) > 0,
                    Act = task =>
                    {
                        var prefab = BlueprintSite.ItemPrefabFor(name);
                        // Takes the smallest of the missing amount, the chest's count and 100;
                        // e.g. 30 missing with 12 in the chest gives 12.
                        int got = Mathf.Min(want, Mathf.Min(chest.GetInventory().CountItems(name), 100));
                        if (prefab == null || got <= 0)
                            return true;
                        // Ownership is claimed before the inventory is changed, so the removal
                        // below is made by the chest's owner.
                        chest.GetComponent<ZNetView>().ClaimOwnership();
                        // Items are removed from the chest only after the carry bag accepts them.
                        // A rejected add blacklists the chest so it is not chosen again. Either
                        // way the task reports itself finished.
                        if (CarryBag.AddItem(prefab.name, got, 1, 0, 0L, "", false, false) != null)
                        {
                            chest.GetInventory().RemoveItem(name, got);
                            m_bpCarrySite = site;
                        }
                        else
                            Blacklist(chest);
                        return true;
                    }
                };
            }
            m_workProblem = "$vnpc_problem_bp_supplies";
            return null;
        }

        /// <summary>
        /// Writes one info line per owned worker with a backpack, listing weight, free slots and
        /// each item prefab's total, stack count and max stack. For capped prefabs it also adds the
        /// settlement limit and current stock. The config flag gates it, and s_bagLogAt limits it
        /// to once every 60 seconds.
        /// </summary>
        internal static void LogWorkerBags()
        {
            if (Plugin.LogWorkerBags == null || !Plugin.LogWorkerBags.Value || Time.time < s_bagLogAt)
                return;
            s_bagLogAt = Time.time + 60f;
            // ToList snapshots the set so the loop walks a fixed copy.
            foreach (var v in All.ToList())
            {
                if (v == null || !v.m_nview.IsValid() || !v.m_nview.IsOwner() || !v.IsWorker() || v.m_backpack == null)
                    continue;
                var inv = v.m_backpack.GetInventory();
                var sid = v.GetSettlementId();
                // No settlement or no ZDO manager leaves zdo null, and it is still passed to the
                // limit and stock lookups.
                var zdo = sid.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(sid);
                var sb = new StringBuilder();
                sb.Append("Сумка ").Append(Localization.instance.Localize(v.GetNameToken()))
                    .Append(" [").Append(string.Join(",", v.GetJobs()))
                    .Append("] ").Append(inv.GetTotalWeight().ToString("0")).Append(" кг, ячеек свободно ")
                    .Append(inv.GetEmptySlots()).Append(": ");
                foreach (var g in inv.GetAllItems().GroupBy(SettlementResourceLimits.ItemPrefab))
                {
                    int sum = g.Sum(item => item.m_stack);
                    sb.Append(g.Key).Append(" ").Append(sum).Append(" (стопок ").Append(g.Count())
                        .Append(", макс. стопка ").Append(g.First().m_shared.m_maxStackSize).Append(")");
                    int cap = SettlementResourceLimits.Limit(zdo, g.Key);
                    if (cap > 0)
                        sb.Append(" лимит ").Append(cap).Append(", в поселении ")
                            .Append(SettlementResourceLimits.Stock(zdo, g.Key));
                    sb.Append("; ");
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        /// <summary>
        /// Draws the last sensing ray fan only if it was sampled within the past 0.6 seconds. Rays
        /// start one unit above the stored origin.
        /// </summary>
        internal void DrawSenses(LinePool pool)
        {
            if (Time.time - m_rayAt > 0.6f)
                return;
            var eye = m_rayOrigin + Vector3.up;
            for (int i = 0; i < SenseAngles.Length; i++)
            {
                // A floor of 0.05 keeps fully blocked rays visible.
                float free = Mathf.Max(0.05f, m_rayFree[i]);
                bool chosen = i == m_rayChosen;
                // Holes win over distance. Otherwise 2 or more units free is clear, 0.8 to 2 is
                // near, and less is blocked.
                var color = m_rayHole[i] ? RayHole
                    : free >= 2f ? RayFree : free >= 0.8f ? RayNear : RayBlocked;
                // The chosen ray is drawn white, thicker, and at least 1 unit long; e.g. free 0.5
                // draws a 1-unit line.
                pool.Line(eye, eye + m_rayDirs[i] * (chosen ? Mathf.Max(free, 1f) : free),
                    chosen ? Color.white : color, chosen ? 0.05f : 0.02f);
            }
        }

        internal void CollectRoute(List<Vector3> route)
        {
            // Fills the caller's list through GetDebugView and discards the second output.
            GetDebugView(route, out _);
        }

        /// <summary>
        /// Returns null when Epic Loot support is inactive; otherwise it refreshes the cached stats
        /// by passing the previous instance back to Collect.
        /// </summary>
        internal EpicLootCompat.Stats EpicStats()
        {
            if (!EpicLootCompat.Active)
                return null;
            m_epicStats = EpicLootCompat.Collect(m_character, m_epicStats);
            return m_epicStats;
        }

        private float EpicHealthBonus()
        {
            // No Epic Loot stats means no bonus.
            return EpicStats()?.Health ?? 0f;
        }

        /// <summary>
        /// Owner-side only, and only for the hiring player's id and a non-hostile NPC. It clears
        /// combat, sleep, sitting, emotes and boarding. It then points following at the owner's
        /// stored name and keeps Formation mode if active. Finally it marks a pending portal move
        /// to the given position and starts walking there.
        /// </summary>
        private void RPC_Recall(long sender, long playerId, Vector3 position)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || IsHostile())
                return;
            EndAssault();
            WakeUp();
            StandUp();
            StopSitting();
            CancelEmote();
            if (m_aboard)
                Disembark(null);
            Zdo.Set(GoingHomeKey, false);
            if (m_modeCache != VikingMode.Formation)
                Zdo.Set(ModeKey, 0);
            Zdo.Set(FollowKey, Zdo.GetString(OwnerNameKey, ""));
            m_ai.ResetPatrolPoint();
            // Refreshes the cached mode and follow data after the ZDO writes above.
            RefreshCache();
            Zdo.Set(PortalPendingKey, true);
            Zdo.Set(PortalPosKey, position);
            // Restarts the portal wait timer for this new recall.
            m_portalHoldTime = 0f;
            MoveTo(position);
        }

        /// <summary>
        /// Rebuilds the icon list from scratch. Unhired NPCs show role markers. Hired traders show
        /// one state chosen by priority: downed, collecting from this player, asleep, or open for
        /// trade. Other hired NPCs show icons only to their owner and may stack several.
        /// </summary>
        internal void CollectStatusIcons(List<StatusIcon> icons, Player local)
        {
            icons.Clear();
            if (!m_nview.IsValid() || local == null)
                return;
            if (!IsHired())
            {
                if (IsQuestGiverFor(local))
                    icons.Add(StatusIcons.Glyph("!", new Color(1f, 0.82f, 0.3f)));
                if (IsTrader())
                    icons.Add(StatusIcons.Item("Coins", Color.white));
                if (IsSmith())
                    icons.Add(StatusIcons.Item("Hammer", Color.white));
                if (IsOutlaw() && !IsSurrendered())
                    icons.Add(StatusIcons.Item("TrophySkeleton", new Color(1f, 0.4f, 0.35f)));
                return;
            }
            if (IsTrader())
            {
                bool mine = IsOwnedBy(local);
                if (IsDowned())
                    icons.Add(StatusIcons.Item("TrophySkeleton", new Color(1f, 0.5f, 0.45f)));
                else if (mine && IsCollectingDebt())
                {
                    icons.Add(StatusIcons.Glyph("!", new Color(1f, 0.35f, 0.3f)));
                    icons.Add(StatusIcons.Item("Coins", new Color(1f, 0.55f, 0.5f)));
                }
                else if (IsSleeping())
                    icons.Add(StatusIcons.Piece("bed", new Color(0.7f, 0.85f, 1f)));
                else if (CanTradeNow())
                {
                    icons.Add(StatusIcons.Item("Coins", Color.white));
                    // Open traders also warn their owner once 20 or more days of debt have built
                    // up.
                    if (mine && TraderDebtDays() >= 20)
                        icons.Add(StatusIcons.Glyph("!", new Color(1f, 0.75f, 0.35f)));
                }
                return;
            }
            if (!IsOwnedBy(local))
                return;
            if (IsDowned())
            {
                icons.Add(StatusIcons.Item("TrophySkeleton", new Color(1f, 0.5f, 0.45f)));
                return;
            }
            if (OnStrike())
                icons.Add(StatusIcons.Item("Coins", new Color(1f, 0.45f, 0.4f)));
            if (IsBleeding())
                icons.Add(StatusIcons.Glyph("!", new Color(1f, 0.1f, 0.1f)));
            else if (IsSick() || IsFakingIllness())
                icons.Add(StatusIcons.Glyph("+", new Color(0.65f, 0.9f, 0.55f)));
            else if (IsRecovering())
                icons.Add(StatusIcons.Piece("bed", new Color(0.65f, 0.85f, 1f)));
            if (IsSleeping() || IsResting())
                icons.Add(StatusIcons.Piece("bed", new Color(0.7f, 0.85f, 1f)));
            else if (IsWorker() && (IsExhausted() || IsSleepDeprived()))
            {
                // Red means exhausted; amber means only sleep-deprived.
                icons.Add(StatusIcons.Piece("bed",
                    IsExhausted() ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.75f, 0.35f)));
                icons.Add(StatusIcons.Glyph("!",
                    IsExhausted() ? new Color(1f, 0.45f, 0.4f) : new Color(1f, 0.75f, 0.35f)));
            }
            if (IsWorker())
            {
                if (EnvMan.IsNight() && !HasWarmth())
                    icons.Add(StatusIcons.Piece("fire_pit", new Color(0.7f, 0.85f, 1f)));
                // MeadDryDaysFor gives the per-NPC threshold of days without mead.
                if (DaysWithoutMead() >= MeadDryDaysFor())
                    icons.Add(StatusIcons.Item("Honey", Color.white));
                if (Plugin.FoodNeeds.Value && DaysWithoutFood() >= FoodHungryDays)
                    icons.Add(StatusIcons.Item("CookedMeat", new Color(1f, 0.75f, 0.45f)));
                if (GetJob() == VikingJob.None && !IsSleeping())
                    icons.Add(StatusIcons.Glyph("?", new Color(0.85f, 0.85f, 0.85f)));
            }
            // Only the owned-NPC path reaches this cap. It keeps the first three in insertion
            // order, so earlier checks (downed, strike, health) win; e.g. five icons drop the last
            // two.
            if (icons.Count > 3)
                icons.RemoveRange(3, icons.Count - 3);
        }

        public bool IsSettledTrader()
        {
            return IsHired() && IsTrader();
        }

        internal int TraderStage()
        {
            // Stage 0 means not collecting. It also reads 0 when the network view is invalid.
            return m_nview.IsValid() ? Zdo.GetInt(TraderStageKey, 0) : 0;
        }

        internal int TraderDebtDays()
        {
            return m_nview.IsValid() ? Zdo.GetInt(TraderDebtDaysKey, 0) : 0;
        }

        public bool IsCollectingDebt()
        {
            return IsSettledTrader() && TraderStage() > 0;
        }

        /// <summary>
        /// Runs each update for a hired trader. It forces the tamed state and a ban on targeting,
        /// and flees from any threat instead of fighting. Every 2 seconds it advances the debt
        /// clock, which may begin collection. It checks the banner base, then picks exactly one
        /// movement mode: collect, follow the owner when baseless, or stay home. UpdateFollow then
        /// runs in every case.
        /// </summary>
        private void UpdateSettledTrader()
        {
            if (!m_character.IsTamed())
                m_character.SetTamed(true);
            m_character.m_aiCannotTargetOthers = true;
            var threat = FindThreat();
            if (threat != null)
            {
                m_fleeFrom = threat.transform.position;
                m_fleeUntil = Time.time + FleeSeconds;
                // Clears both AI targets so fleeing is not overridden by an attack.
                s_targetCreature(m_ai) = null;
                s_targetStatic(m_ai) = null;
            }
            if (Time.time >= m_debtTickAt)
            {
                m_debtTickAt = Time.time + 2f;
                // Advance returning true is the signal to switch into collection.
                if (TraderDebts.Advance(Zdo, Now))
                    StartCollecting();
            }
            // Losing the banner is checked every tick. Looking for it again while baseless is
            // throttled to every 5 seconds.
            if (HasBase() && BannerLost())
                LoseBanner();
            else if (!HasBase() && Time.time >= m_bannerBackAt)
            {
                m_bannerBackAt = Time.time + 5f;
                TryReturnToBanner();
            }
            if (TraderStage() > 0)
                UpdateCollecting();
            else if (!HasBase())
                FollowOwner();
            else
            {
                // Sends the trader home when it is not already in Home mode and has a destination,
                // before the normal home routine runs.
                if (m_modeCache != VikingMode.Home && HasDestination())
                    OrderGoHome(Player.GetPlayer(GetOwnerId()));
                UpdateHome();
            }
            UpdateFollow();
        }

        /// <summary>
        /// Drops the trader's base after its banner disappears. It releases its bed claim, lets
        /// TraderDebts update its ZDO for the loss, and tells the owner.
        /// </summary>
        private void LoseBanner()
        {
            WakeUp();
            ReleaseBedClaim();
            ClearHome();
            TraderDebts.LoseBanner(Zdo);
            m_ai.ResetPatrolPoint();
            RefreshCache();
            MessageOwner("$vnpc_trader_banner_lost");
        }

        private void TryReturnToBanner()
        {
            // A zero vector means no stored base position, so no search is done.
            var basePos = Zdo.GetVec3(BaseKey, Vector3.zero);
            // Looks for a banner within 4 units of the old base position.
            var banner = basePos != Vector3.zero ? Settlements.FindBannerZdo(basePos, 4f) : null;
            if (banner == null || EnvMan.instance == null)
                return;
            Zdo.Set(HasBaseKey, true);
            Zdo.Set(BaseUserKey, banner.m_uid.UserID);
            Zdo.Set(BaseIdKey, (long)banner.m_uid.ID);
            Zdo.Set(BaseNameKey, Settlements.NameOf(banner));
            // Resets the trader's last-day stamp to today on return; the day comes from EnvMan,
            // which is why its absence aborts.
            Zdo.Set(TraderLastDayKey, EnvMan.instance.GetDay());
            OrderGoHome(Player.GetPlayer(GetOwnerId()));
            RefreshCache();
            MessageOwner("$vnpc_trader_banner_back");
        }

        /// <summary>
        /// Wakes the NPC and makes it follow its owner. ZDO fields are rewritten only when the
        /// cached mode or follow name differ, so repeated calls each tick cost nothing once set.
        /// </summary>
        private void FollowOwner()
        {
            string ownerName = Zdo.GetString(OwnerNameKey, "");
            if (IsSleeping())
                WakeUp();
            if (m_modeCache != VikingMode.Follow || Zdo.GetString(FollowKey, "") != ownerName)
            {
                Zdo.Set(ModeKey, 0);
                Zdo.Set(FollowKey, ownerName);
                Zdo.Set(GoingHomeKey, false);
                m_ai.ResetPatrolPoint();
                RefreshCache();
            }
        }

        /// <summary>
        /// Switches into collection: wakes and stands the trader, lets TraderDebts mark the stage
        /// in the ZDO, and drops any follow target. The first nag is scheduled 5 seconds later.
        /// </summary>
        private void StartCollecting()
        {
            WakeUp();
            StopSitting();
            TraderDebts.StartCollecting(Zdo, Now);
            m_ai.ResetPatrolPoint();
            m_ai.SetFollowTarget(null);
            RefreshCache();
            m_nagAt = Time.time + 5f;
        }

        /// <summary>
        /// Keeps the trader trailing its owner. It does nothing while the owner is missing or dead,
        /// or while a strike is already under way.
        /// </summary>
        private void UpdateCollecting()
        {
            FollowOwner();
            var owner = Player.GetPlayer(GetOwnerId());
            if (owner == null || owner.IsDead() || m_killing)
                return;
            float dist = Vector3.Distance(owner.transform.position, transform.position);
            if (Zdo.GetLong(TraderGraceKey, 0L) <= 0L)
            {
                if (dist < KillReach && !owner.IsTeleporting())
                    StartCoroutine(KillOwner(owner));
                return;
            }
            if (Time.time >= m_nagAt && dist < 15f)
            {
                m_nagAt = Time.time + UnityEngine.Random.Range(45f, 90f);
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    $"$vnpc_trader_nag_{UnityEngine.Random.Range(1, 6)}");
                TraderDebts.Notice(GetOwnerId(), GetNameToken() + ": " + TraderDebtLine());
            }
        }

        /// <summary>
        /// Sends the debug request over the network; the receiving side checks that it runs on the
        /// owner.
        /// </summary>
        internal void DebugTraderDebt(Player player, int addDays, bool expire)
        {
            m_nview.InvokeRPC("VNPC_TraderDebug", player.GetPlayerID(), addDays, expire);
        }

        private void RPC_TraderDebug(long sender, long playerId, int addDays, bool expire)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || !IsTrader())
                return;
            if (addDays > 0)
            {
                // Adds days but caps the total at 30. Zeroing m_debtTickAt makes the next update
                // advance debts at once.
                Zdo.Set(TraderDebtDaysKey, Mathf.Min(30, TraderDebtDays() + addDays));
                m_debtTickAt = 0f;
            }
            // While collecting, shortens the grace to 10 seconds of ticks so it expires almost
            // immediately.
            if (expire && TraderStage() > 0)
                Zdo.Set(TraderGraceKey, TimeSpan.FromSeconds(10).Ticks);
        }

        /// <summary>
        /// Coroutine that turns the trader flat toward the owner, speaks and starts an attack, then
        /// waits 0.5 seconds. m_killing blocks UpdateCollecting from starting a second one
        /// meanwhile.
        /// </summary>
        private System.Collections.IEnumerator KillOwner(Player owner)
        {
            m_killing = true;
            var toOwner = owner.transform.position - transform.position;
            toOwner.y = 0f;
            m_ai.LookTowards(toOwner);
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_trader_kill_say");
            m_character.StartAttack(owner, false);
            yield return new WaitForSeconds(0.5f);
            m_killing = false;
            // Everything is checked again after the wait, since ownership, the owner, the stage or
            // the grace may have changed.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || owner == null || owner.IsDead()
                || TraderStage() == 0 || Zdo.GetLong(TraderGraceKey, 0L) > 0L)
                yield break;
            var hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_point = owner.GetCenterPoint();
            // Falls back to the trader's forward direction when the two are under about 0.1 units
            // apart horizontally.
            hit.m_dir = toOwner.sqrMagnitude > 0.01f ? toOwner.normalized : transform.forward;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            owner.Damage(hit);
            // Each strike raises the kill count, and CycleTicks of that count becomes the next
            // grace period, stamped from now.
            int kills = Zdo.GetInt(TraderKillsKey, 0) + 1;
            Zdo.Set(TraderKillsKey, kills);
            Zdo.Set(TraderGraceKey, TraderDebts.CycleTicks(kills));
            Zdo.Set(TraderTickKey, Now);
            TraderDebts.Notice(GetOwnerId(), GetNameToken() + ": $vnpc_trader_killed_you");
            Plugin.Log.LogInfo(string.Format(
                "Торговец {0}: расправа над должником ({1}-я), следующий срок — через {2:0} мин",
                GetDisplayName(), kills, TimeSpan.FromTicks(TraderDebts.CycleTicks(kills)).TotalMinutes));
        }

        /// <summary>
        /// Supply scale for an item: twice its max stack, at least 20; e.g. max stack 50 gives 100
        /// and max stack 1 gives 20.
        /// </summary>
        private static float MarketSaturation(ItemDrop.ItemData item)
        {
            return Mathf.Max(20f, item.m_shared.m_maxStackSize * 2f);
        }

        private static string MarketKey(ItemDrop.ItemData item)
        {
            // Items without a drop prefab have no market key and take no part in the market.
            return item?.m_dropPrefab == null ? null : item.m_dropPrefab.name;
        }

        /// <summary>
        /// Parses the stored "name=value;..." list in invariant culture. Each value is reduced by
        /// the days elapsed since the last write divided by MarketRecoverDays. Entries at 0.001 or
        /// below are dropped and the rest capped at 1. An invalid view gives an empty map.
        /// </summary>
        private Dictionary<string, float> ReadSupply()
        {
            var result = new Dictionary<string, float>();
            if (!m_nview.IsValid())
                return result;
            float decay = 0f;
            long stamp = Zdo.GetLong(SupplyAtKey, 0L);
            if (stamp > 0L && ZNet.instance != null)
                decay = Mathf.Max(0f, (ZNet.instance.GetTime().Ticks - stamp) / (float)TraderDebts.DayTicks);
            foreach (var part in Zdo.GetString(SupplyKey, "").Split(';'))
            {
                int cut = part.LastIndexOf('=');
                // Skips pieces with no '=' or an empty name.
                if (cut <= 0)
                    continue;
                if (!float.TryParse(part.Substring(cut + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float count))
                    continue;
                count -= decay / MarketRecoverDays;
                if (count > 0.001f)
                    result[part.Substring(0, cut)] = Mathf.Min(1f, count);
            }
            return result;
        }

        /// <summary>
        /// Returns the average price factor while supply rises linearly from `from` to `to` during
        /// the sale. The penalty is the mean of min(supply, 1) over that range. E.g. from 0.2
        /// selling 40 at saturation 100 gives to 0.6 and a loss of 0.4. From 0.5 to 1.5 gives
        /// (0.375 + 0.5) / 1 = 0.875. With the market off, the factor is 1.
        /// </summary>
        private static float MarketShare(float from, float count, float saturation)
        {
            if (!Plugin.TraderMarket.Value)
                return 1f;
            float to = from + count / saturation;
            float lostHappiness;
            if (to <= 1f)
                lostHappiness = (from + to) * 0.5f;
            else if (from >= 1f)
                lostHappiness = 1f;
            else
                lostHappiness = ((1f - from) * (from + 1f) * 0.5f + (to - 1f)) / (to - from);
            return 1f - MarketMaxDrop * Mathf.Clamp01(lostHappiness);
        }

        private float SupplyOf(ItemDrop.ItemData item)
        {
            string key = MarketKey(item);
            return key != null && ReadSupply().TryGetValue(key, out float count) ? count : 0f;
        }

        /// <summary>
        /// Price times stack times market factor, rounded, but never below 1 coin once a positive
        /// price exists; e.g. price 5, stack 40, factor 0.8 gives 160.
        /// </summary>
        internal int SaleTotal(ItemDrop.ItemData item)
        {
            int price = TradePrice(item);
            if (item == null || price <= 0)
                return 0;
            float share = MarketShare(SupplyOf(item), item.m_stack, MarketSaturation(item));
            return Mathf.Max(1, Mathf.RoundToInt(price * item.m_stack * share));
        }

        internal int MarketDropPercent(ItemDrop.ItemData item)
        {
            if (!Plugin.TraderMarket.Value)
                return 0;
            // The shown percent is the drop on the first unit at current supply, without the
            // further drop the sale itself causes.
            return Mathf.RoundToInt(MarketMaxDrop * SupplyOf(item) * 100f);
        }

        private void RecordSale(ItemDrop.ItemData item, int count)
        {
            string key = MarketKey(item);
            if (key == null || count <= 0 || !m_nview.IsValid() || !Plugin.TraderMarket.Value)
                return;
            // Sends the sale as a fraction of saturation; the owner applies it in RPC_Supply.
            m_nview.InvokeRPC("VNPC_Supply", key, count / MarketSaturation(item));
        }

        private void RPC_Supply(long sender, string prefab, float amount)
        {
            // Names containing ';' or '=' are refused so the stored list stays parseable. The
            // negated comparison also rejects NaN.
            if (!m_nview.IsOwner() || string.IsNullOrEmpty(prefab) || prefab.IndexOf(';') >= 0
                || prefab.IndexOf('=') >= 0 || !(amount > 0f))
                return;
            // Reading applies decay first. The new timestamp written below then folds that decay
            // into the stored values.
            var map = ReadSupply();
            // One call adds at most 1, and the total stays capped at 1.
            map[prefab] = Mathf.Min(1f, (map.TryGetValue(prefab, out float count) ? count : 0f)
                + Mathf.Min(amount, 1f));
            // Writes back at most 200 entries.
            Zdo.Set(SupplyKey, string.Join(";", map.Take(200)
                .Select(e => e.Key + "=" + e.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
            Zdo.Set(SupplyAtKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }

        /// <summary>
        /// A target is kept if it is an enemy, the current prey during a hunt that is not ignored,
        /// or the sea target.
        /// </summary>
        private bool KeepsTarget(Character target)
        {
            if (target == null || target.IsDead())
                return false;
            if (BaseAI.IsEnemy(m_character, target))
                return true;
            if (target == m_prey && IsHunting() && IsPrey(target) && !IgnoredCreatures.Between(m_character, target))
                return true;
            if (target == m_seaTarget)
                return true;
            return false;
        }

        /// <summary>
        /// Clears any creature target that KeepsTarget rejects, along with the alerted state. It
        /// also forgets the prey if that was the target.
        /// </summary>
        internal void DropUnwantedTarget()
        {
            var target = m_ai != null ? m_ai.GetTargetCreature() : null;
            if (target == null || KeepsTarget(target))
                return;
            if (target == m_prey)
                m_prey = null;
            s_targetCreature(m_ai) = null;
            s_setAlerted(m_ai, false);
        }

        /// <summary>
        /// Owner-side only. It clears prey, any assault and both AI targets, and drops the alerted
        /// state.
        /// </summary>
        internal void ResetAggression()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || m_ai == null)
                return;
            m_prey = null;
            EndAssault();
            s_targetCreature(m_ai) = null;
            s_targetStatic(m_ai) = null;
            s_setAlerted(m_ai, false);
        }

        private void RPC_ResetAggression(long sender)
        {
            ResetAggression();
        }

        /// <summary>
        /// Broadcasts a reset to every NPC within 100 units of the local player, except hired ones
        /// owned by someone else. Each receiver checks its own ownership in ResetAggression. The
        /// returned text is the localized count message.
        /// </summary>
        internal static string ResetAggressionNear()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return "$vnpc_test_failed";
            int count = 0;
            foreach (var v in All)
            {
                if (v == null || !v.m_nview.IsValid() || Vector3.Distance(v.transform.position, player.transform.position) > 100f)
                    continue;
                if (v.IsHired() && !v.IsOwnedBy(player))
                    continue;
                v.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_ResetAggro");
                count++;
            }
            Plugin.Log.LogInfo($"Отладка: сброс агрессии у {count} викингов рядом");
            return string.Format(Localization.instance.Localize("$vnpc_test_reset_aggro_done"), count);
        }

        /// <summary>
        /// Timid means a worker that is not a guard, not brave and not currently defending.
        /// </summary>
        private bool IsTimidWorker()
        {
            return IsWorker() && !HasJob(VikingJob.Guard) && !HasTrait(VikingTrait.Brave) && !IsDefending();
        }

        /// <summary>
        /// Finds the nearest hostile monster-AI character within WorkerThreatRange, skipping
        /// players, other Vikings and, for hunters, prey. A character counts only if it targets
        /// this NPC or is alerted within WorkerAlertedRange. Shrinking range to each hit keeps the
        /// nearest.
        /// </summary>
        private Character FindWorkerThreat()
        {
            var pos = transform.position;
            Character nearest = null;
            float range = WorkerThreatRange;
            foreach (var other in global::Character.GetAllCharacters())
            {
                if (other == null || other == m_character || other.IsDead() || other.IsPlayer() || IsViking(other))
                    continue;
                var ai = other.GetBaseAI() as MonsterAI;
                if (ai == null || !BaseAI.IsEnemy(other, m_character))
                    continue;
                if (HasJob(VikingJob.Hunter) && IsPrey(other))
                    continue;
                float d = Vector3.Distance(other.transform.position, pos);
                if (d >= range)
                    continue;
                if (ai.GetTargetCreature() == m_character || d < WorkerAlertedRange && ai.IsAlerted())
                {
                    nearest = other;
                    range = d;
                }
            }
            return nearest;
        }

        private void UpdateWorkerAlarm()
        {
            if (!IsTimidWorker() || IsDowned() || IsSleeping())
                return;
            var threat = FindWorkerThreat();
            if (threat == null)
                return;
            // Work is stopped only when flight begins; the flee target and deadline are renewed on
            // every detection.
            if (!IsFleeing())
                StopWork();
            m_fleeFrom = threat.transform.position;
            m_fleeUntil = Time.time + FleeSeconds;
            s_targetCreature(m_ai) = null;
            s_targetStatic(m_ai) = null;
            if (Time.time >= m_helpCallAt)
            {
                m_helpCallAt = Time.time + 10f;
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    $"$vnpc_say_help_{UnityEngine.Random.Range(1, 5)}");
                CallGuards(threat);
            }
        }

        /// <summary>
        /// Alerts this owner's other NPCs that are guards or brave workers, not downed, and within
        /// AlarmRange of the threat. The threat is passed as a ZDOID so each receiver can resolve
        /// it.
        /// </summary>
        private void CallGuards(Character threat)
        {
            var id = threat.GetZDOID();
            long owner = GetOwnerId();
            foreach (var other in All)
            {
                if (other == null || other == this || !other.m_nview.IsValid()
                    || other.GetOwnerId() != owner)
                    continue;
                if (!other.HasJob(VikingJob.Guard) && !(other.HasTrait(VikingTrait.Brave) && other.IsWorker()))
                    continue;
                if (other.IsDowned() || Vector3.Distance(other.transform.position, threat.transform.position) > AlarmRange)
                    continue;
                other.m_nview.InvokeRPC("VNPC_GuardAlarm", id);
            }
        }

        private void RPC_GuardAlarm(long sender, ZDOID threatId)
        {
            // Rechecked on the receiver's owner. The reply line (1–3) is throttled to once every
            // 10 seconds.
            if (!m_nview.IsOwner() || (!HasJob(VikingJob.Guard) && !HasTrait(VikingTrait.Brave)) || IsDowned())
                return;
            // Resolves the threat locally from its network id; a missing or dead one ends the
            // alarm.
            var go = ZNetScene.instance.FindInstance(threatId);
            var threat = go != null ? go.GetComponent<Character>() : null;
            if (threat == null || threat.IsDead())
                return;
            WakeUp();
            StopWork();
            AllowAlarmChase(threat);
            AimAiAt(threat);
            if (Time.time >= m_guardReplyAt)
            {
                m_guardReplyAt = Time.time + 10f;
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    $"$vnpc_say_guard_coming_{UnityEngine.Random.Range(1, 4)}");
            }
        }
    }
}
