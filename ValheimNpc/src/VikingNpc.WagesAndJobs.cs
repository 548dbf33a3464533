/*
 * Adds five strands of behaviour to the partial VikingNpc component: trait-driven chatter and
 * finds, daily wages paid from treasury chests or the owner's purse, the lifecycle of unhired
 * wanderers (threats, fleeing, leaving the world), cosmetic war paint, and the list of assigned
 * jobs. Persistent state lives in the network object's ZDO under keys such as PaidDayKey, BornKey,
 * LeaveNowKey, JobKey and JobsKey, while cooldowns like m_wageAt, m_bullyAt or m_warPaintAt are
 * per-instance fields compared with Time.time. Player requests travel as RPCs (VNPC_PayWage,
 * VNPC_SetJobs) whose handlers act only on the ZDO owner and only when the requesting player id
 * matches the viking's owner id. The Drive* methods steer movement while fleeing or leaving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using LocalizationManager = Jotunn.Managers.LocalizationManager;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        #region Personality

        /// <summary>Выходки черт характера: любопытный находит безделицы, задира цепляется к соседям,
        /// мерзляк жалуется на холод, боящийся воды — на воду.</summary>
        private void UpdateTraitAntics()
        {
            // No antics while downed, asleep or while the AI has a creature target, so combat and
            // sleep are never interrupted by chatter.
            if (IsDowned() || IsSleeping() || m_ai.GetTargetCreature() != null)
            {
                return;
            }

            // Curious fires at most once per game day, and only after 45% of the day has passed;
            // m_curiousDay records the day so later ticks that day skip it even when CuriousFind
            // rolls nothing.
            if (HasTrait(VikingTrait.Curious) && m_curiousDay != GameDay(Now) && EnvMan.instance != null
                && EnvMan.instance.GetDayFraction() > 0.45f)
            {
                m_curiousDay = GameDay(Now);
                CuriousFind();
            }

            // The cooldown is reset before the neighbour search, so a bully with nobody nearby
            // still waits another 180–360 seconds before trying again.
            if (HasTrait(VikingTrait.Bully) && Time.time >= m_bullyAt)
            {
                m_bullyAt = Time.time + UnityEngine.Random.Range(180f, 360f);
                // Picks the first viking in All that has the same owner and stands within 6 m; the
                // break means only one neighbour is taunted per cooldown.
                foreach (VikingNpc other in All)
                {
                    if (other != this && other.m_nview.IsValid() && other.GetOwnerId() == GetOwnerId()
                        && Vector3.Distance(other.transform.position, transform.position) < 6f)
                    {
                        m_ai.LookTowards(other.transform.position - transform.position);
                        Say(string.Format("$vnpc_say_bully_{0}", UnityEngine.Random.Range(1, 5)));
                        break;
                    }
                }
            }

            if (HasTrait(VikingTrait.Chilly))
            {
                // Cold means a cold biome at any hour, or night without warmth; the complaint only
                // repeats once the 120–240 second cooldown has elapsed.
                bool cold = InColdBiome() || (EnvMan.IsNight() && !HasWarmth());
                if (cold && Time.time >= m_chillyAt)
                {
                    m_chillyAt = Time.time + UnityEngine.Random.Range(120f, 240f);
                    Say(string.Format("$vnpc_say_chilly_{0}", UnityEngine.Random.Range(1, 4)));
                }
            }

            // Water complaints use their own timer, so a viking that is both chilly and afraid of
            // water can voice both.
            if (HasTrait(VikingTrait.AfraidOfWater) && InWater() && Time.time >= m_waterSayAt)
            {
                m_waterSayAt = Time.time + UnityEngine.Random.Range(60f, 120f);
                Say(string.Format("$vnpc_say_water_{0}", UnityEngine.Random.Range(1, 4)));
            }
        }

        /// <summary>Любопытный иногда находит безделицу и кладёт её в заплечный мешок.</summary>
        private void CuriousFind()
        {
            Inventory inv = m_backpack != null ? m_backpack.GetInventory() : null;
            // Without a backpack inventory nothing happens; otherwise the find only goes ahead
            // when Random.value is at most 0.4, roughly a 40% chance per daily attempt.
            if (inv == null || UnityEngine.Random.value > 0.4f)
            {
                return;
            }

            float roll = UnityEngine.Random.value;
            // The roll splits into tiers: below 0.05 Amber (5%), below 0.15 Coins (10%), below 0.4
            // Feathers (25%), below 0.7 Flint (30%), the rest Resin (30%).
            string item = roll < 0.05f ? "Amber" : roll < 0.15f ? "Coins" : roll < 0.4f ? "Feathers"
                : roll < 0.7f ? "Flint" : "Resin";
            // Coins come in 3 to 8, Amber always as one piece, the other items in 2 to 5.
            int amount = item == "Coins" ? UnityEngine.Random.Range(3, 9) : item == "Amber" ? 1
                : UnityEngine.Random.Range(2, 6);
            // The viking only speaks when the prefab exists and AddItem returned an item, so a
            // full backpack produces a silent failure.
            if (ObjectDB.instance.GetItemPrefab(item) != null
                && inv.AddItem(item, amount, 1, 0, 0, "", false, false) != null)
            {
                Say(string.Format("$vnpc_say_curious_{0}", UnityEngine.Random.Range(1, 4)));
            }
        }

        #endregion

        #region Wages

        // ----- Жалованье (UI + сервер) -----

        /// <summary>Жалованье включено и не нулевое.</summary>
        private static bool WagesOn
        {
            // A zero or negative coin price disables wages even when the toggle is on, which also
            // keeps the divisions by WageCoins in UpdateWages and TakeWage away from zero.
            get { return Plugin.Wages.Value && Plugin.WageCoins.Value > 0; }
        }

        /// <summary>Жалованье положено только наёмникам: торговцы и враждебные не в счёт.</summary>
        private bool PaysWage()
        {
            // Every wage path starts here, so traders, hostile vikings, unhired ones and invalid
            // network views never owe or collect anything.
            return WagesOn && m_nview.IsValid() && IsHired() && !IsTrader() && !IsHostile();
        }

        /// <summary>Сколько дней жалованья не выплачено (0: расплатились или не наёмник), не больше семи.
        /// Отсчитывается от последней получки.</summary>
        internal int WageOwedDays()
        {
            // A PaidDayKey of zero or below means the wage clock has not started yet (UpdateWages
            // sets it on first run), so nothing is owed.
            if (!PaysWage() || m_nview.GetZDO().GetInt(PaidDayKey, 0) <= 0)
            {
                return 0;
            }
            // Owed days are today minus the last paid day, clamped into 0..MaxWageArrears; for
            // example paid day 10 and today 13 gives 3, and a gap larger than the cap reports only
            // the cap.
            return Mathf.Clamp(Today() - m_nview.GetZDO().GetInt(PaidDayKey), 0, MaxWageArrears);
        }

        /// <summary>Забастовка: наёмник бастует с первого дня долга, компаньон — с третьего;
        /// под отсрочкой управителя не бастуют.</summary>
        internal bool OnStrike()
        {
            // Hired workers strike from the first owed day, companions only from
            // CompanionStrikeDays; steward grace overrides both.
            return WageOwedDays() >= (IsCompanion() ? CompanionStrikeDays : 1) && !StewardGrace();
        }

        /// <summary>Отсрочка наёмнику при управителе поселения: до полудня, если долг не больше дня.</summary>
        private bool StewardGrace()
        {
            // Grace applies only to non-companions before midday with a raw, unclamped debt of at
            // most one day and a steward present; from noon on, or with two days owed, the strike
            // can start.
            return !IsCompanion() && EnvMan.instance != null && EnvMan.instance.GetDayFraction() < 0.5f
                && Today() - m_nview.GetZDO().GetInt(PaidDayKey, 0) <= 1 && HasStewardHere();
        }

        /// <summary>Сколько полных дней с невыплаты жалованья.</summary>
        internal int WageArrears()
        {
            // Same value as WageOwedDays, so the amount demanded never exceeds MaxWageArrears days
            // of pay.
            return WageOwedDays();
        }

        /// <summary>Раз в десять секунд наёмник пробует взять долг из казны поселения (компаньон — ещё и из
        /// кармана хозяина рядом). Не вышло — забастовка с вестью хозяину и ворчанием; после расплаты —
        /// благодарность.</summary>
        private void UpdateWages()
        {
            // Runs every tick, but leaves immediately for anyone who is not paid a wage.
            if (!PaysWage())
            {
                return;
            }

            int now = Today();
            // On the first tick with wages active the clock starts at today, so a freshly hired
            // viking owes nothing for earlier days.
            if (m_nview.GetZDO().GetInt(PaidDayKey, 0) <= 0)
            {
                // Отсчёт ведётся с сегодняшнего дня, без долга за прошлое.
                m_nview.GetZDO().Set(PaidDayKey, now);
                return;
            }
            int owedDays = WageOwedDays();
            // The 10 second throttle only starts once something is owed, so a paid-up viking
            // checks the debt every tick without touching chests.
            if (owedDays <= 0 || Time.time < m_wageAt)
            {
                return;
            }
            m_wageAt = Time.time + 10f;

            // Demand is owed days times the daily price; with 3 days at 5 coins, need is 15.
            int need = WageArrears() * Plugin.WageCoins.Value;
            // Под отсрочкой управителя наёмник ничего не берёт.
            int got = !IsCompanion() && HasStewardHere() && StewardGrace() ? 0 : TakeWage(need);
            // TakeWage only returns whole-day multiples, so the division is exact; 10 coins at 5
            // per day pays 2 days.
            int paidDays = got / Plugin.WageCoins.Value;
            if (paidDays > 0)
            {
                // Advancing from max(paid day, today minus owed days) forgives arrears beyond the
                // cap: paid day 3, today 12, cap 7 gives max(3,5)=5, then +2 days sets 7, leaving
                // 5 days owed.
                m_nview.GetZDO().Set(PaidDayKey, Mathf.Max(m_nview.GetZDO().GetInt(PaidDayKey, 0), now - owedDays)
                    + paidDays);
            }

            // m_strikeAnnounced remembers that the strike was declared, so thanks and the owner
            // message come once, on the first tick after the debt falls below the strike
            // threshold.
            if (!OnStrike())
            {
                if (m_strikeAnnounced)
                {
                    m_strikeAnnounced = false;
                    Say(string.Format("$vnpc_say_paid_{0}", UnityEngine.Random.Range(1, 3)));
                    MessageOwner("$vnpc_msg_wage_paid");
                }
                return;
            }

            // Declaring a strike happens once: work stops, the owner is told, and the first
            // grumble is delayed 5 seconds.
            if (!m_strikeAnnounced)
            {
                m_strikeAnnounced = true;
                StopWork();
                MessageOwner("$vnpc_msg_wage_unpaid");
                m_strikeSayAt = Time.time + 5f;
            }
            // Later grumbles repeat every 90–180 seconds for as long as the strike lasts.
            if (Time.time >= m_strikeSayAt)
            {
                m_strikeSayAt = Time.time + UnityEngine.Random.Range(90f, 180f);
                Say(string.Format("$vnpc_say_unpaid_{0}", UnityEngine.Random.Range(1, 5)));
            }
        }

        /// <summary>Пункт разговора о жалованье: монетами по цене за день.</summary>
        internal VikingDialog.Option PayWageOption(Player player)
        {
            // Days and price are computed when the dialog opens and captured by the action, so a
            // click pays exactly the amount shown in the label.
            int days = WageOwedDays();
            int price = days * Plugin.WageCoins.Value;
            // The option is disabled when the player carries too few coins; the label then gets
            // the no-coins reason appended.
            bool canPay = CountCoins(player) >= price;
            return new VikingDialog.Option(
                string.Format("$vnpc_opt_pay_wage — {0} $vnpc_coins ({1} $vnpc_unit_day)", price, days)
                + (canPay ? "" : " ($vnpc_reason_no_coins)"),
                canPay,
                () =>
                {
                    // Rechecks at click time, since the player may have spent coins or the debt
                    // may have been settled while the dialog was open.
                    if (CountCoins(player) < price || WageOwedDays() <= 0)
                    {
                        return;
                    }
                    // Coins are removed from the player's inventory locally before the RPC; the
                    // owner of the viking's ZDO then moves the paid day forward.
                    player.GetInventory().RemoveItem("$item_coins", price, -1, true);
                    m_nview.InvokeRPC("VNPC_PayWage", player.GetPlayerID(), days);
                    VikingDialog.Close();
                }).WithIcon("Coins");
        }

        private void RPC_PayWage(long sender, long playerId, int days)
        {
            // Only the ZDO owner applies the payment, only for the viking's own owner, and only
            // for a positive number of days.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || days <= 0)
            {
                return;
            }
            // Uses the same max(paid day, today minus owed) base as UpdateWages, so days beyond
            // the arrears cap are dropped rather than paid for.
            m_nview.GetZDO().Set(PaidDayKey, Mathf.Max(m_nview.GetZDO().GetInt(PaidDayKey, 0),
                Today() - WageOwedDays()) + days);
            // Zeroing m_wageAt lets the next UpdateWages run without waiting for the throttle and
            // settle the strike state.
            m_wageAt = 0f;
            Say(string.Format("$vnpc_say_paid_{0}", UnityEngine.Random.Range(1, 3)));
        }

        /// <summary>Забирает до want монет: сначала из казённых сундуков у базы или дома, затем, для компаньона,
        /// из кармана хозяина, если тот рядом.</summary>
        private int TakeWage(int want)
        {
            // Works in two passes: the first only counts available coins, the second removes them,
            // so no coins are taken unless they cover whole days.
            int got = 0;
            Player player = Player.m_localPlayer;

            // Берутся только монеты на целые дни жалованья.
            int have = 0;
            // Chests are searched around the base with MyRadius when a base exists, otherwise
            // within 30 m of home.
            if (HasDestination())
            {
                foreach (Container chest in TreasuryChests(HasBase() ? BasePosition : HomePosition,
                    HasBase() ? MyRadius : 30f))
                {
                    ZNetView chestView = chest.GetComponent<ZNetView>();
                    if (chestView != null && chestView.IsValid())
                    {
                        have += chest.GetInventory().CountItems("$item_coins");
                    }
                }
            }
            // The owner's purse counts only for companions, only when the local player is the
            // owner, and only within CompanionPayRange.
            if (IsCompanion() && player != null && player.GetPlayerID() == GetOwnerId()
                && Vector3.Distance(player.transform.position, transform.position) <= CompanionPayRange)
            {
                have += player.GetInventory().CountItems("$item_coins");
            }
            // Rounds the available total down to whole days: need 15, 12 coins on hand and 5 per
            // day gives want 10.
            want = Mathf.Min(want, have / Plugin.WageCoins.Value * Plugin.WageCoins.Value);

            if (HasDestination())
            {
                Vector3 center = HasBase() ? BasePosition : HomePosition;
                float radius = HasBase() ? MyRadius : 30f;
                foreach (Container chest in TreasuryChests(center, radius))
                {
                    // Chests are emptied in scan order until the target is reached; later chests
                    // are left untouched.
                    if (got >= want)
                    {
                        break;
                    }
                    Inventory inv = chest.GetInventory();
                    int pull = Mathf.Min(want - got, inv.CountItems("$item_coins"));
                    if (pull <= 0)
                    {
                        continue;
                    }
                    // Ownership of the chest's network object is claimed before removing coins, so
                    // the change is made by the owner of that object.
                    ZNetView view = chest.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }
                    view.ClaimOwnership();
                    inv.RemoveItem("$item_coins", pull);
                    got += pull;
                }
            }

            // The purse is charged only for what the chests could not cover, with the same
            // companion, owner and range checks as the counting pass.
            player = Player.m_localPlayer;
            if (got < want && IsCompanion() && player != null && player.GetPlayerID() == GetOwnerId()
                && Vector3.Distance(player.transform.position, transform.position) <= CompanionPayRange)
            {
                int pull = Mathf.Min(want - got, player.GetInventory().CountItems("$item_coins"));
                if (pull > 0)
                {
                    player.GetInventory().RemoveItem("$item_coins", pull);
                    got += pull;
                }
            }

            return got;
        }

        /// <summary>Сундуки-постройки в радиусе, помеченные как казна: не занятые и не на месте чертежа.</summary>
        internal static List<Container> TreasuryChests(Vector3 center, float radius)
        {
            // The layer mask is built once on first use and then kept in the static field.
            if (s_tagMask == 0)
            {
                s_tagMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // Keeps only placed pieces (those with a Piece component) that are not in use, not
            // blueprint sites and whose chest-tag mode is Treasury; Distinct drops a container
            // returned more than once by the scan.
            return AreaScan.Components<Container>(center, radius, s_tagMask, QueryTriggerInteraction.Collide)
                .Where(chest => chest != null && chest.GetComponent<Piece>() != null && !chest.IsInUse()
                    && !Blueprints.IsSite(chest)
                    && ChestTags.ModeOf(ChestTags.RuleZdo(chest)) == ChestTags.Mode.Treasury)
                .Distinct().ToList();
        }

        #endregion

        #region Wanderers

        /// <summary>Бежит ли сейчас от угрозы.</summary>
        public bool IsFleeing()
        {
            // m_fleeUntil is set by UpdateWanderer and zeroed when the viking chooses to fight
            // instead.
            return Time.time < m_fleeUntil;
        }

        /// <summary>Ненанятый викинг уходит из мира.</summary>
        public bool IsWalkingAway()
        {
            // m_leavingSince is -1 until UpdateWanderer starts a departure; hiring cancels the
            // walk-away regardless of the timer.
            return m_leavingSince >= 0f && !IsHired();
        }

        /// <summary>Тик бродяги: поединок, бой или бегство от угрозы, затем ожидание задания и уход из мира,
        /// когда срок вышел. Во время поединка остальное не делается.</summary>
        private void UpdateWanderer()
        {
            // Targeting others is denied by default each tick and only re-enabled for a duel or a
            // threat the viking can fight.
            m_character.m_aiCannotTargetOthers = true;
            // BornKey is written once, on the first tick, and later drives the lifespan check in
            // ShouldLeaveWorld.
            if (m_nview.GetZDO().GetLong(BornKey, 0) == 0)
            {
                m_nview.GetZDO().Set(BornKey, Now);
            }
            // When UpdateOutlawWanderer returns true the rest of the tick is skipped.
            if (UpdateOutlawWanderer())
            {
                return;
            }

            bool duel = IsDueling();
            if (duel)
            {
                m_character.m_aiCannotTargetOthers = false;
                UpdateDuel();
                return;
            }
            else
            {
                // A threat that can be fought becomes the AI target and ends any flight; any other
                // threat starts or extends a flight of FleeSeconds.
                Character threat = FindThreat();
                if (threat != null && CanFightThreat(threat))
                {
                    m_character.m_aiCannotTargetOthers = false;
                    m_fleeUntil = 0f;
                    AimAiAt(threat);
                }
                else if (threat != null)
                {
                    m_fleeFrom = threat.transform.position;
                    m_fleeUntil = Time.time + FleeSeconds;
                    // Both AI targets are cleared through the s_target accessors so the AI does
                    // not keep attacking while running away.
                    s_targetCreature(m_ai) = null;
                    s_targetStatic(m_ai) = null;
                    m_refuge = RefugePlayer(threat);
                }
            }
            UpdateQuestWait();
            UpdateWandererExtras();

            if (ShouldLeaveWorld())
            {
                // When no player is within WandererLeaveDistance the viking is removed at once, so
                // nobody sees it vanish.
                if (!Player.IsPlayerInRange(transform.position, WandererLeaveDistance))
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                else if (m_leavingSince < 0f)
                {
                    m_leavingSince = Time.time;
                    Plugin.Log.LogInfo(GetDisplayName() + ": уходит своей дорогой");
                }
                else if (Time.time - m_leavingSince > 120f
                    && !Player.IsPlayerInRange(transform.position, 20f))
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
            }
            else
            {
                // Resetting to -1 cancels a departure in progress, for example when the viking
                // starts waiting for a quest or fleeing.
                m_leavingSince = -1f;
            }
        }

        /// <summary>Драться можно только с не-игроком и не-боссом, с оружием в руках, при здоровье от 40%
        /// и если враг не крепче.</summary>
        private bool CanFightThreat(Character threat)
        {
            // Players, bosses and any fight below 40% health are refused outright.
            if (threat == null || threat.IsPlayer() || threat.IsBoss()
                || m_character.GetHealthPercentage() < 0.4f)
            {
                return false;
            }
            if (IsBareHands(m_character, m_character.GetCurrentWeapon()))
            {
                return false;
            }
            // Compares maximum health only: a threat with 200 max health is refused by a viking
            // with 150.
            return threat.GetMaxHealth() <= m_character.GetMaxHealth();
        }

        /// <summary>Ближайший живой игрок в 30 м, у которого можно укрыться, если путь к нему не лежит
        /// через угрозу.</summary>
        private Player RefugePlayer(Character threat)
        {
            // Only the closest living player within 30 m is considered; no other player is tried.
            Player player = Player.GetClosestPlayer(transform.position, 30f);
            if (player == null || player.IsDead())
            {
                return null;
            }
            Vector3 toPlayer = player.transform.position - transform.position;
            Vector3 toThreat = threat.transform.position - transform.position;
            // The player is refused as refuge when the threat is closer than the player and lies
            // within 30 degrees of the direction to the player, since running there would mean
            // running past the threat.
            return toThreat.magnitude < toPlayer.magnitude && Vector3.Angle(toPlayer, toThreat) < 30f
                ? null : player;
        }

        /// <summary>Угроза: текущая цель ИИ, иначе враждебный монстр в 14 м, который целится в викинга
        /// или насторожен ближе 8 м.</summary>
        private Character FindThreat()
        {
            // An existing living AI target always counts as the threat, before any scan.
            Character target = m_ai.GetTargetCreature();
            if (target != null && !target.IsDead())
            {
                return target;
            }
            Vector3 center = transform.position;
            // Scans every living non-player character within TroubleRange; the first match wins,
            // not the nearest.
            foreach (Character c in global::Character.GetAllCharacters())
            {
                if (c == null || c == m_character || c.IsDead() || c.IsPlayer())
                {
                    continue;
                }
                float dist = Vector3.Distance(c.transform.position, center);
                if (dist > TroubleRange)
                {
                    continue;
                }
                MonsterAI pursuer = c.GetBaseAI() as MonsterAI;
                // A candidate must be a MonsterAI hostile to this viking and either targeting it
                // already or alerted while closer than AlertedTroubleRange.
                if (pursuer != null && BaseAI.IsEnemy(c, m_character)
                    && (pursuer.GetTargetCreature() == m_character || (dist < AlertedTroubleRange && pursuer.IsAlerted())))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>Игрок просит бродягу уйти. Нанятых не выгоняют.</summary>
        private void RPC_SendAway(long sender, long playerId)
        {
            // Only the ZDO owner acts, hired vikings are ignored, and a second request is dropped
            // once LeaveNowKey is set, so the farewell line is said only once.
            if (!m_nview.IsOwner() || IsHired() || m_nview.GetZDO().GetBool(LeaveNowKey))
            {
                return;
            }
            m_nview.GetZDO().Set(LeaveNowKey, true);
            Say(string.Format("$vnpc_say_send_away_{0}", UnityEngine.Random.Range(1, 4)));
        }

        /// <summary>Уходящий идёт прочь от ближайшего игрока.</summary>
        internal void DriveLeave(float dt)
        {
            // Heads away from the nearest player within 120 m; with none, or when standing on top
            // of them horizontally, it keeps walking forward.
            Player near = Player.GetClosestPlayer(transform.position, 120f);
            Vector3 away = near != null ? transform.position - near.transform.position : transform.forward;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = transform.forward;
            }
            away.Normalize();
            // Aims for a point 12 m further along the escape direction; when MoveToFn returns true
            // the viking is steered straight along that direction instead.
            if (MoveToFn(m_ai, dt, transform.position + away * 12f, 0.5f, false))
            {
                m_ai.MoveTowards(away, false);
            }
        }

        /// <summary>Бегство: ненанятый бежит к игроку-укрытию; работник с базой — к базе, если путь не лежит
        /// через угрозу; иначе прочь от угрозы.</summary>
        internal void DriveFlee(float dt)
        {
            // Unhired vikings run to their refuge player while that player is alive and within 40
            // m.
            if (!IsHired() && m_refuge != null && !m_refuge.IsDead()
                && Vector3.Distance(m_refuge.transform.position, transform.position) < 40f)
            {
                Vector3 toPlayer = m_refuge.transform.position - transform.position;
                toPlayer.y = 0f;
                // Within 2.5 m of the refuge the viking stops and faces the player instead of
                // pushing into them.
                if (toPlayer.magnitude <= 2.5f)
                {
                    m_ai.StopMoving();
                    m_ai.LookTowards(toPlayer);
                }
                else if (MoveToFn(m_ai, dt, m_refuge.transform.position, 2f, true))
                {
                    m_ai.MoveTowards(toPlayer.normalized, true);
                }
                return;
            }
            // The flight direction is away from where the threat stood when flight began; if the
            // viking stands on that spot it runs backwards.
            Vector3 from = transform.position - m_fleeFrom;
            from.y = 0f;
            if (from.sqrMagnitude < 0.01f)
            {
                from = -transform.forward;
            }
            from.Normalize();
            if (IsWorker() && HasBase())
            {
                Vector3 toBase = BasePosition - transform.position;
                toBase.y = 0f;
                Vector3 toThreat = m_fleeFrom - transform.position;
                toThreat.y = 0f;
                // The base counts as lying toward the threat when the threat is closer than the
                // base and within 35 degrees of the direction to it.
                bool towardBase = toThreat.magnitude < toBase.magnitude
                    && Vector3.Angle(toBase, toThreat) < 35f;
                // Workers run home only while more than 8 m away and not toward the threat; near
                // the base or with the threat in the way they fall back to plain flight.
                if (toBase.magnitude > 8f && !towardBase)
                {
                    if (MoveToFn(m_ai, dt, BasePosition, 3f, true))
                    {
                        m_ai.MoveTowards(toBase.normalized, true);
                    }
                    return;
                }
            }
            // Plain flight aims FleeStep metres along the escape direction, with the same
            // direct-steering fallback as the other moves.
            if (MoveToFn(m_ai, dt, transform.position + from * FleeStep, 0.5f, true))
            {
                m_ai.MoveTowards(from, true);
            }
        }

        /// <summary>Пора ли бродяге уйти: выгнан или прожил отпущенные дни (отшельник — втрое дольше).
        /// Не уходит, пока ждёт задания, бежит, сопровождается или спит в гостях.</summary>
        private bool ShouldLeaveWorld()
        {
            // These guards come before the LeaveNowKey check, so even a viking that was sent away
            // stays while waiting for a quest, fleeing, escorted or sleeping as a guest.
            if (m_nview.GetZDO().GetLong(QuestWaitUntilKey, 0) > Now || IsFleeing()
                || IsEscorted() || IsGuestSleeping())
            {
                return false;
            }
            // Day length comes from EnvMan, or 1800 seconds without it, converted to ticks to
            // match Now and BornKey.
            double dayTicks = TimeSpan.FromSeconds(EnvMan.instance != null
                ? EnvMan.instance.m_dayLengthSec : 1800L).Ticks;
            if (m_nview.GetZDO().GetBool(LeaveNowKey))
            {
                return true;
            }
            // Lifespan is WandererDays game days, tripled for hermits; with 2 days of 1800 seconds
            // that is 3600 seconds, or 10800 for a hermit.
            double lifespan = Plugin.WandererDays.Value * dayTicks * (IsHermit() ? 3 : 1);
            // У своего знамени поселения срок вдвое короче.
            if (SettlementBanner.FindOwnNear(transform.position, Settlements.SearchRadius) != null)
            {
                lifespan *= 0.5;
            }
            // Age is Now minus BornKey; a missing BornKey defaults to Now, giving age zero.
            return Now - m_nview.GetZDO().GetLong(BornKey, Now) >= lifespan;
        }

        #endregion

        #region War paint

        /// <summary>Цвет росписи по боевой роли.</summary>
        private static Color PaintColor(CombatRole role)
        {
            // Each combat role maps to a fixed colour; any role not listed, including Auto, gets
            // the default.
            switch (role)
            {
                case CombatRole.Tank:
                    return new Color(0.45f, 0.04f, 0.04f);
                case CombatRole.Berserker:
                    return new Color(0.85f, 0.06f, 0.05f);
                case CombatRole.Archer:
                    return new Color(0.18f, 0.45f, 0.16f);
                case CombatRole.Mage:
                    return new Color(0.16f, 0.3f, 0.85f);
                case CombatRole.Healer:
                    return new Color(0.92f, 0.92f, 0.88f);
                case CombatRole.Melee:
                    return new Color(0.8f, 0.45f, 0.12f);
                default:
                    return new Color(0.07f, 0.07f, 0.08f);
            }
        }

        /// <summary>Раз в две секунды (не на выделенном сервере) надевает или снимает роспись: разбойникам
        /// всегда, наёмникам от десятого уровня или ветеранам, кроме спящих; при смене роли роспись
        /// пересоздаётся.</summary>
        private void UpdateWarPaint()
        {
            // Paint is purely visual, so a dedicated server skips it; otherwise the check runs
            // every 2 seconds.
            if (Time.time < m_warPaintAt || ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            m_warPaintAt = Time.time + 2f;
            bool outlaw = Faction() == VikingFaction.Outlaws;
            // Outlaws always want paint; hired vikings need level 10 or the Veteran trait and must
            // not be traders or hostile; sleeping vikings and a disabled config option remove it.
            bool want = Plugin.WarPaint.Value && !IsSleeping() && (outlaw
                || IsHired() && !IsTrader() && !IsHostile() && (GetLevel() >= 10 || HasTrait(VikingTrait.Veteran)));
            // Outlaws always use the Auto role colour, so changes to their combat role never
            // rebuild the paint.
            CombatRole wantedRole = outlaw ? CombatRole.Auto : GetCombatRole();
            // Paint is destroyed when it is no longer wanted or the role changed; the next step
            // rebuilds it in the new colour.
            if (m_warPaint != null && (!want || wantedRole != m_warPaintRole))
            {
                Destroy(m_warPaint);
                m_warPaint = null;
            }
            // If CreateWarPaint returns null, m_warPaint stays null and creation is retried on the
            // next 2 second check.
            if (want && m_warPaint == null)
            {
                m_warPaint = CreateWarPaint(wantedRole);
                m_warPaintRole = wantedRole;
            }
        }

        /// <summary>
        /// Builds the paint in world space at the head point, nudged 0.115 forward and 0.02 up
        /// scaled by the viking's height scale, facing the viking's forward direction; it returns
        /// null without a helmet attach transform or a material.
        /// </summary>
        private GameObject CreateWarPaint(CombatRole role)
        {
            Transform helmet = m_visEquipment != null ? m_visEquipment.m_helmet : null;
            if (helmet == null)
            {
                return null;
            }
            Material material = PaintMaterial(role);
            if (material == null)
            {
                return null;
            }
            float scale = transform.lossyScale.y;
            Vector3 normal = transform.forward;
            GameObject root = new GameObject("vnpc_war_paint");
            root.transform.SetPositionAndRotation(m_character.GetHeadPoint() + (normal * 0.115f + Vector3.up * 0.02f) * scale,
                Quaternion.LookRotation(normal, Vector3.up));
            root.transform.localScale = Vector3.one * scale;
            // Полосы на скулах и на переносице.
            AddStripe(root.transform, material, new Vector3(-0.036f, -0.006f, 0f), -14f,
                new Vector3(0.05f, 0.011f, 1f));
            AddStripe(root.transform, material, new Vector3(0.036f, -0.006f, 0f), 14f,
                new Vector3(0.05f, 0.011f, 1f));
            AddStripe(root.transform, material, new Vector3(0f, 0.018f, 0.004f), 0f,
                new Vector3(0.011f, 0.03f, 1f));
            // Parenting to the helmet transform with worldPositionStays true keeps the placement
            // just computed while making the paint follow head movement.
            root.transform.SetParent(helmet, true);
            return root;
        }

        /// <summary>Полоска росписи: квад без коллайдера и теней.</summary>
        private static void AddStripe(Transform root, Material material, Vector3 position, float angle,
            Vector3 size)
        {
            // The quad's collider is destroyed so the paint cannot block hits or movement.
            GameObject stripe = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(stripe.GetComponent<Collider>());
            stripe.name = "stripe";
            stripe.transform.SetParent(root, false);
            stripe.transform.localPosition = position;
            stripe.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            stripe.transform.localScale = size;
            Renderer renderer = stripe.GetComponent<MeshRenderer>();
            // sharedMaterial assigns the cached material without making a per-renderer copy, so
            // all stripes of a role share one material.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private static Material PaintMaterial(CombatRole role)
        {
            // Materials are cached per role in a static dictionary shared by all vikings; the
            // cached != null test rebuilds an entry whose material was destroyed.
            if (s_paintMaterials.TryGetValue(role, out Material cached) && cached != null)
            {
                return cached;
            }
            // Falls back to a second built-in shader; when neither is found no paint is drawn.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                return null;
            }
            Material material = new Material(shader)
            {
                color = PaintColor(role),
                name = "vnpc_war_paint_" + role
            };
            s_paintMaterials[role] = material;
            return material;
        }

        #endregion

        #region Jobs

        // ----- Работа -----

        private int JobLimit
        {
            // Три задачи, мастеру на все руки — четыре.
            get { return MaxJobs + (HasTrait(VikingTrait.JackOfAllTrades) ? 1 : 0); }
        }

        public VikingJob GetJob()
        {
            if (!m_nview.IsValid())
            {
                return VikingJob.None;
            }
            // The primary job is stored separately in JobKey; RPC_SetJobs keeps it equal to the
            // first entry of the list.
            return (VikingJob)m_nview.GetZDO().GetInt(JobKey);
        }

        /// <summary>Все задачи викинга. Пустой список: только жить на стоянке. Первая в списке — главная задача.</summary>
        public List<VikingJob> GetJobs()
        {
            // Without a valid view both values fall back to empty and zero, giving an empty list.
            string raw = m_nview.IsValid() ? m_nview.GetZDO().GetString(JobsKey, "") : "";
            int primary = m_nview.IsValid() ? m_nview.GetZDO().GetInt(JobKey, 0) : 0;
            // The parsed list is cached and rebuilt only when the raw string or primary id
            // changes; callers receive the same list instance each time, so OpenJobDialog copies
            // it before editing.
            if (raw != m_jobsRaw || primary != m_jobsPrimary)
            {
                m_jobsRaw = raw;
                m_jobsPrimary = primary;
                m_jobs.Clear();
                m_jobs.AddRange(ParseJobs(raw, primary));
            }
            return m_jobs;
        }

        public bool HasJob(VikingJob job)
        {
            return GetJobs().Contains(job);
        }

        internal static List<VikingJob> ParseJobs(string raw, int primary)
        {
            List<VikingJob> jobs = new List<VikingJob>();
            // Keeps the string's order and skips entries that do not parse, are zero or negative,
            // are not defined in VikingJob, or repeat: "3,x,3,0" yields just job 3.
            foreach (string part in (raw ?? "").Split(','))
            {
                if (int.TryParse(part, out int id) && id > 0 && Enum.IsDefined(typeof(VikingJob), id)
                    && !jobs.Contains((VikingJob)id))
                {
                    jobs.Add((VikingJob)id);
                }
            }
            // An empty list falls back to the primary job alone, so a ZDO holding only JobKey
            // still reports that one job.
            if (jobs.Count == 0 && primary > 0)
            {
                jobs.Add((VikingJob)primary);
            }
            return jobs;
        }

        internal static string JobsLabel(List<VikingJob> jobs, bool compact)
        {
            if (jobs.Count == 0)
            {
                return JobToken(VikingJob.None);
            }
            if (compact)
            {
                // Compact form shows the first job plus a count, such as three jobs giving the
                // first job's token followed by "+2".
                return jobs.Count <= 1 ? JobToken(jobs[0]) : string.Format("{0} +{1}", JobToken(jobs[0]), jobs.Count - 1);
            }
            return string.Join(", ", jobs.Select(JobToken));
        }

        private void ClearJobs()
        {
            // Both keys are cleared together so ParseJobs cannot fall back to an old primary job.
            m_nview.GetZDO().Set(JobKey, 0);
            m_nview.GetZDO().Set(JobsKey, "");
        }

        public static string JobToken(VikingJob job)
        {
            // The enum name in lower case builds the localization token, so renaming an enum
            // member changes its token.
            return "$vnpc_job_" + job.ToString().ToLowerInvariant();
        }

        /// <summary>True, если главная задача (не стража) сейчас в деле: дома, без боя, отдыха и забастовки.</summary>
        public bool IsWorking()
        {
            VikingJob job = GetJob();
            // Having no job or guarding never counts as working.
            if (job == VikingJob.None || job == VikingJob.Guard)
            {
                return false;
            }
            // Working needs home mode with a destination, settlement support or residency, and
            // none of the blockers such as rest, sleep, strike, feasts, the tavern or medical
            // needs; bedtime blocks work unless the viking is watching the cook or a medic on
            // night duty.
            return m_modeCache == VikingMode.Home && HasDestination()
                && !IsDefending() && (VikingModules.Settlement || IsNpcResident()) && !IsResting()
                && !IsExhausted()
                && !IsWaitingToJoin() && !IsGoingHome() && !IsSleeping() && (!IsBedTime() || IsWatchingCook()
                    || IsMedicOnNightDuty()) && !StormScared() && !IsMoping() && !OnStrike() && !IsFeasting()
                && !IsTaverning() && !HasMedicalNeed() && !ShouldShelterForMedicine();
        }

        private static float WorkRadius
        {
            // Reads the config value on every access, so changes take effect without a restart.
            get { return Plugin.WorkRadius.Value; }
        }

        /// <summary>Диалог выбора задач: до JobLimit обычных задач или одна одиночная служба.</summary>
        internal void OpenJobDialog(Player player, List<VikingJob> shown = null)
        {
            // shown lets ChooseJobs redraw the dialog with the list just chosen, before the RPC
            // has updated the ZDO.
            List<VikingJob> current = shown ?? new List<VikingJob>(GetJobs());
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            foreach (VikingJob job in Jobs)
            {
                string label = JobToken(job) + " — $vnpc_jobdesc_" + job.ToString().ToLowerInvariant();
                VikingJob chosen = job;
                if (job == VikingJob.None)
                {
                    if (current.Count == 0)
                    {
                        label += " ($vnpc_current)";
                    }
                    // The "none" row is enabled only when jobs are assigned and clears them all.
                    options.Add(new VikingDialog.Option(label, current.Count > 0, () => ChooseJobs(player, new List<VikingJob>()))
                        .WithIcon(VikingUi.JobIcon(VikingJob.None)));
                    continue;
                }
                int slot = current.IndexOf(job);
                // For an animal lover, Hunter is shown disabled unless it is already assigned, so
                // an existing Hunter entry can still be removed.
                if (job == VikingJob.Hunter && HasTrait(VikingTrait.AnimalLover) && slot < 0)
                {
                    options.Add(new VikingDialog.Option(label + " ($vnpc_reason_animal_lover)", false, null)
                        .WithIcon(VikingUi.JobIcon(job)));
                    continue;
                }
                // Only an unassigned ordinary job can be full, counted against ordinary jobs only;
                // solo jobs and already assigned jobs stay selectable.
                bool full = slot < 0 && !IsSoloJob(job) && current.Count(j => !IsSoloJob(j)) >= JobLimit;
                if (slot >= 0)
                {
                    // Assigned jobs are numbered by their position, so "1." marks the primary job.
                    label = string.Format("{0}. {1}", slot + 1, label);
                }
                if (IsSoloJob(job))
                {
                    label += " ($vnpc_job_alone)";
                }
                else if (full)
                {
                    label += " ($vnpc_reason_jobs_full)";
                }
                // Each row toggles its job; chosen is a per-iteration copy so every lambda
                // captures its own job.
                options.Add(new VikingDialog.Option(label, !full, () => ChooseJobs(player, ToggleJob(current, chosen, JobLimit)))
                    .WithIcon(VikingUi.JobIcon(job)));
            }
            // The back row returns to the companion dialog.
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenCompanionDialog(player)));

            VikingDialog.Open(this, GetNameToken() + " — $vnpc_opt_job",
                "$vnpc_job_hint\n$vnpc_jobs_multi_hint", options);
        }

        /// <summary>Страж и управитель несут службу в одиночку, а не подспорьем к чему-то ещё.</summary>
        internal static bool IsSoloJob(VikingJob job)
        {
            return job == VikingJob.Guard || job == VikingJob.Steward;
        }

        private static List<VikingJob> ToggleJob(List<VikingJob> current, VikingJob job, int limit)
        {
            // Toggling an assigned job removes it; a solo job replaces the whole list; an ordinary
            // job first drops any solo job, then is added only below the limit, otherwise the list
            // is returned unchanged.
            List<VikingJob> next = new List<VikingJob>(current);
            if (next.Remove(job))
            {
                return next;
            }
            if (IsSoloJob(job))
            {
                return new List<VikingJob> { job };
            }
            next.RemoveAll(IsSoloJob);
            if (next.Count < limit)
            {
                next.Add(job);
            }
            return next;
        }

        private void ChooseJobs(Player player, List<VikingJob> jobs)
        {
            // Checked before the RPC so this decides whether the viking had any jobs until now.
            bool hadJobs = GetJobs().Count > 0;
            SetJobs(player, jobs);
            // Первая задача без места жительства: сперва выбрать поселение.
            if (jobs.Count > 0 && !hadJobs && !HasDestination())
            {
                OpenSettlementDialog(player);
            }
            else
            {
                OpenJobDialog(player, jobs);
            }
        }

        public void SetJobs(Player player, List<VikingJob> jobs)
        {
            // Jobs are sent as a comma-separated list of enum ids, the same format ParseJobs reads
            // and RPC_SetJobs stores.
            m_nview.InvokeRPC("VNPC_SetJobs", player.GetPlayerID(),
                string.Join(",", jobs.Select(job => ((int)job).ToString())));
        }

        private void RPC_SetJobs(long sender, long playerId, string raw)
        {
            // Only the ZDO owner applies the change, and only for the viking's owner.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
            {
                return;
            }
            // A primary of 0 means an empty string stays empty instead of falling back to an old
            // job.
            List<VikingJob> jobs = ParseJobs(raw, 0);
            // Любитель животных не охотится.
            if (HasTrait(VikingTrait.AnimalLover))
            {
                jobs.Remove(VikingJob.Hunter);
            }
            // Any solo job in the list replaces everything else, since FirstOrDefault returns None
            // when there is none.
            VikingJob solo = jobs.FirstOrDefault(IsSoloJob);
            if (solo != VikingJob.None)
            {
                jobs = new List<VikingJob> { solo };
            }
            // Jobs beyond JobLimit are cut from the end, keeping the first ones in order.
            if (jobs.Count > JobLimit)
            {
                jobs.RemoveRange(JobLimit, jobs.Count - JobLimit);
            }
            // Read before the ZDO writes so the reply below can tell a first assignment from a
            // change.
            bool hadJobs = GetJobs().Count > 0;
            // Задачи сменились: выбрать работу заново сразу.
            m_selectWorkAt = 0f;
            m_nview.GetZDO().Set(JobsKey, string.Join(",", jobs.Select(job => ((int)job).ToString())));
            // JobKey always mirrors the first entry, or 0 when the list is empty.
            m_nview.GetZDO().Set(JobKey, jobs.Count > 0 ? (int)jobs[0] : 0);
            if (jobs.Count > 0)
            {
                // WorkerKey is set when jobs are assigned and is not cleared here when they are
                // removed.
                m_nview.GetZDO().Set(WorkerKey, true);
            }
            // Current work is stopped and m_gearSignature reset after every change, even when the
            // list is the same.
            StopWork();
            m_gearSignature = null;
            GrumbleAtOrder(false);

            Player orderer = Player.GetPlayer(playerId);
            // С задачей, но не дома: отправить домой.
            if (jobs.Count > 0 && m_modeCache != VikingMode.Home && HasDestination())
            {
                OrderGoHome(orderer);
                RefreshCache();
            }
            if (jobs.Count == 0)
            {
                MessageOwner("$vnpc_reply_job_none");
                return;
            }
            // Only a first assignment gets the reply; changes to an existing list are silent.
            if (!hadJobs)
            {
                MessageOwner("$vnpc_reply_job");
            }
        }

        #endregion
    }
}
