/*
 * Handles a hired NPC's social, rest, squad and shipboard behaviour. NPCs trade chatter, retorts
 * and drinking bonds through RPCs, and the stored relations feed combat and work multipliers and
 * info-panel lines. UpdateCompanionRest runs each tick in a fixed order: it accrues fatigue,
 * follows a sleeping owner to bed, then tries base rest, then relaxing at an anchor, and returns
 * true whenever it has taken over the NPC's behaviour. Fatigue, relax point and rest flags live on
 * the ZDO, while the local Time.time fields only throttle how often checks and speech run. While
 * aboard, UpdateSeaCombat picks the target that DriveSeaCombat shoots at, and one crew member
 * calls out serpents, shallows and ambient remarks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        void Chatter(VikingNpc friend, VikingNpc rival)
        {
            Player owner = Player.GetPlayer(GetOwnerId());
            if (owner == null || Vector3.Distance(owner.transform.position, transform.position) > 25f ||
                IsSleeping() || IsBusy())
                return;
            if (rival != null && Time.time > m_nextScuffle && UnityEngine.Random.value < 0.2f)
            {
                m_nextScuffle = Time.time + 600f;
                m_ai.LookTowards(rival.transform.position - transform.position);
                m_zanim.SetTrigger("emote_flex");
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    $"$vnpc_say_rival_{UnityEngine.Random.Range(1, 4)}");
                // Passes this NPC's ZDO id to the rival so that its RPC_Retort can turn toward the
                // speaker.
                rival.NetView.InvokeRPC("VNPC_Retort", Zdo.m_uid);
            }
            else if (friend != null && UnityEngine.Random.value < 0.12f)
            {
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    $"$vnpc_say_friend_{UnityEngine.Random.Range(1, 5)}");
            }
        }

        /// <summary>
        /// Only the owning instance reacts. If the speaker's instance isn't loaded, FindInstance
        /// gives null and the NPC still emotes and speaks, just without turning. The emote pause
        /// holds it for 2.5 s.
        /// </summary>
        void RPC_Retort(long sender, ZDOID from)
        {
            if (!m_nview.IsOwner() || IsSleeping() || IsDowned())
                return;
            var go = ZNetScene.instance.FindInstance(from);
            if (go != null)
                m_ai.LookTowards(go.transform.position - transform.position);
            m_zanim.SetTrigger("emote_challenge");
            m_emotePauseUntil = Time.time + 2.5f;
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                $"$vnpc_say_retort_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// The timestamp is written even when relations are off. Only NPCs whose own drink was
        /// under 90 s ago take part, each gaining 3 points per drink. For example, two quick rounds
        /// add 6.
        /// </summary>
        void DrinkTogether()
        {
            m_lastDrinkTime = Time.time;
            if (!Plugin.RelationsEnabled.Value)
                return;
            // Each drink forges a little bond with whoever else drank in the last ninety
            // seconds (both directions, so each NPC keeps its own entry).
            foreach (VikingNpc mate in Companions(10f).Where(npc => Time.time - npc.m_lastDrinkTime < 90f))
            {
                AdjustRelation(mate.NetView.GetZDO().m_uid, 3f);
                mate.NetView.InvokeRPC("VNPC_Relate", Zdo.m_uid, 3f);
            }
        }

        // Relation-gated extras (skipped entirely when the module is off, keeping stock tuning).

        /// Damage factor applied while a friend is near.
        internal float RelationDamageFactor() => Plugin.RelationsEnabled.Value && m_friendNear ? 1.1f : 1f;

        /// Work pace factor: friends, rivals and an unhappy mood each change it.
        internal float RelationWorkPace() =>
            Plugin.RelationsEnabled.Value ? (m_friendNear ? 0.9f : 1f) * (m_rivalNear ? 1.1f : 1f) * (IsUnhappy() ? 1.25f : 1f) : 1f;

        /// <summary>
        /// Returns null when the relations module is off so callers can leave the line out.
        /// </summary>
        string LoyaltyLine()
        {
            if (!Plugin.RelationsEnabled.Value)
                return null;
            int loyalty = Loyalty();
            return $"$vnpc_loyalty: {loyalty} ({LoyaltyTitle(loyalty)})";
        }

        /// "Friends: A, B · Rivals: C" from this NPC's stored relations.
        string RelationsLine()
        {
            if (!Plugin.RelationsEnabled.Value)
                return null;
            var friends = new List<string>();
            var rivals = new List<string>();
            foreach (var pair in LoadRelations())
            {
                // Only bonds of magnitude 50 or more are listed: +62 counts as a friend, -50 as a
                // rival, and 49.9 is skipped.
                if (Mathf.Abs(pair.Value) < 50f)
                    continue;
                // Each relation key is stored as "uuid:id" and rebuilt into a ZDOID. Keys that
                // fail to parse are skipped rather than thrown on.
                string[] parts = pair.Key.Split(':');
                if (parts.Length != 2 || !long.TryParse(parts[0], out long uuid) || !uint.TryParse(parts[1], out uint id))
                    continue;
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(uuid, id));
                // An unknown ZDO or an empty name drops the entry, so the line lists only NPCs
                // whose names can be read.
                string name = zdo?.GetString(NameKey, "");
                if (!string.IsNullOrEmpty(name))
                    (pair.Value >= 50f ? friends : rivals).Add(name);
            }
            if (friends.Count == 0 && rivals.Count == 0)
                return null;
            // With friends Ana and Bo and rival Cy, this builds "$vnpc_friends: Ana, Bo ·
            // $vnpc_rivals: Cy". The separator is added only when a friends part exists.
            string line = friends.Count > 0 ? "$vnpc_friends: " + string.Join(", ", friends) : "";
            if (rivals.Count > 0)
                line += (line.Length > 0 ? " · " : "") + "$vnpc_rivals: " + string.Join(", ", rivals);
            return line;
        }
        /// <summary>
        /// Reads the stored fatigue clamped to 0–100, and gives 0 when the net view is missing or
        /// invalid.
        /// </summary>
        public float Fatigue()
        {
            if (m_nview == null || !m_nview.IsValid()) return 0f;
            return Mathf.Clamp(Zdo.GetFloat(FatigueKey, 0f), 0f, 100f);
        }
        // ---- Relax ---------------------------------------------------------------

        internal bool IsRelaxing() => m_modeCache == VikingMode.Relax;

        /// <summary>
        /// Resetting FatigueAtKey to Now makes the next fatigue update measure elapsed time from
        /// the start of the relax.
        /// </summary>
        void BeginRelax(Vector3 point)
        {
            Zdo.Set(RelaxPointKey, point);
            Zdo.Set(FatigueAtKey, Now);
            HoldAt(VikingMode.Relax, point);
        }

        /// <summary>
        /// Returns true when rest logic drives the NPC this tick, and false to let normal companion
        /// behaviour run. Fatigue is updated first, then bed sleep, then base rest, then relax.
        /// </summary>
        bool UpdateCompanionRest()
        {
            if (!IsCompanion())
                return false;
            UpdateCompanionFatigue();
            Player owner = Player.GetPlayer(GetOwnerId());
            bool ownerSleeping = owner != null && owner.IsSleeping();
            bool wasSleeping = Zdo.GetBool(CompanionSleepKey, false);
            if (ownerSleeping && !IsDowned())
            {
                // A home bed counts only if it lies within 30 m of the sleeping owner. Otherwise a
                // bed within 25 m of the owner is claimed, with a retry at most every 2 s.
                bool hasBed = BedUsable() && Vector3.Distance(HomePosition, owner.transform.position) <= 30f;
                if (!hasBed && Time.time >= m_companionBedAt)
                {
                    m_companionBedAt = Time.time + 2f;
                    if (TryClaimBedNear(owner.transform.position, 25f, false))
                        hasBed = true;
                }
                // Requires the area around HomePosition to be loaded before dropping work, leaving
                // a ship and falling asleep.
                if (hasBed && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(HomePosition))
                {
                    // The sleep setup runs once. Later ticks only return true while the owner
                    // keeps sleeping.
                    if (!IsSleeping())
                    {
                        StopWork();
                        DropTarget();
                        if (m_aboard)
                            Disembark(null);
                        m_ai.SetFollowTarget(null);
                        Zdo.Set(CompanionSleepKey, true);
                        FallAsleep();
                    }
                    return true;
                }
            }
            // On waking with the owner, fatigue is cleared, its baseline reset, and mood raised to
            // at least 80.
            if (wasSleeping && !ownerSleeping)
            {
                Zdo.Set(CompanionSleepKey, false);
                WakeUp();
                Zdo.Set(FatigueKey, 0f);
                Zdo.Set(FatigueAtKey, Now);
                Zdo.Set(SleptKey, false);
                Zdo.Set(MoodKey, Mathf.Max(Mood(), 80f));
            }
            else if (!ownerSleeping && IsSleeping())
                WakeUp();
            // Base rest is tried before relax, so resting at a base overrides an ordered relax.
            if (UpdateBaseRest(owner))
                return true;
            if (m_modeCache != VikingMode.Relax)
                return false;
            UpdateRelax();
            return true;
        }

        /// <summary>
        /// Runs at most every 5 s. Elapsed time comes from the tick baseline, is capped at one day
        /// length, and is scaled by the day length. With a 1800 s day and a 5 s step, following
        /// adds 5·50/1800 ≈ 0.14, Stay or Formation adds ≈ 0.28, and seated rest removes ≈ 0.83.
        /// Following therefore fills 0 to 100 in two days, and Stay in one.
        /// </summary>
        void UpdateCompanionFatigue()
        {
            if (Time.time < m_fatigueUpdateAt)
                return;
            m_fatigueUpdateAt = Time.time + 5f;
            long now = Now;
            long stored = Zdo.GetLong(FatigueAtKey, 0);
            // The baseline is rewritten before the early returns, so time spent downed or without
            // an owner is never charged later.
            Zdo.Set(FatigueAtKey, now);
            Player owner = Player.GetPlayer(GetOwnerId());
            // A stored value of 0 means there is no baseline yet, so the first call only records
            // one.
            if (stored == 0 || owner == null || IsDowned()) return;
            // The lower bound of 0 absorbs a clock that went backwards. The day-length cap keeps a
            // long absence from counting as more than one day.
            double elapsed = Math.Max(0d, Math.Min(TimeSpan.FromTicks(now - stored).TotalSeconds,
                EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f));
            // The floor of 300 s keeps a very short configured day from making the rates extreme.
            float dayLength = EnvMan.instance != null ? Mathf.Max(300f, EnvMan.instance.m_dayLengthSec) : 1800f;
            float value = Fatigue();
            // Branch order matters. Sleeping clears fatigue, a sleeping owner recovers resting
            // companions at 100 per day and tires the others at 50, and awake resting, Home mode
            // and active duty follow in that order.
            if (IsSleeping()) value = 0f;
            else if (owner.IsSleeping()) value += (float)elapsed * (IsRestingCompanion() ? -100f : 50f) / dayLength;
            else if (IsRestingCompanion()) value -= (float)elapsed * (IsSeated() ? 300f : 200f) / dayLength;
            else if (m_modeCache == VikingMode.Home) value -= (float)elapsed * 100f / dayLength;
            else
            {
                bool selectedCamp = m_modeCache == VikingMode.Stay || m_modeCache == VikingMode.Formation;
                value += (float)elapsed * (selectedCamp ? 100f : 50f) / dayLength;
            }
            Zdo.Set(FatigueKey, Mathf.Clamp(value, 0f, 100f));
            // The comparison uses the unclamped value. Grumbling starts at 40 fatigue and repeats
            // every 90–180 s while the conditions hold.
            if (value >= 40f && !IsRestingCompanion() && m_modeCache != VikingMode.Home &&
                !IsSleeping() && !IsTalking() && Plugin.Grumbling.Value && Time.time >= m_fatigueSayAt)
            {
                m_fatigueSayAt = Time.time + UnityEngine.Random.Range(90f, 180f);
                Say("$vnpc_say_tired_" + UnityEngine.Random.Range(1, 5));
            }
        }

        void UpdateRelax()
        {
            // Falls back to the current position when no relax point has been stored.
            UpdateRelaxAt(Zdo.GetVec3(RelaxPointKey, transform.position));
        }

        void UpdateRelaxAt(Vector3 anchor)
        {
            if (IsDowned() || IsSleeping())
                return;
            var owner = Player.GetPlayer(GetOwnerId());
            // A threat interrupts sitting and sends the NPC to fight instead of relaxing.
            if (CompanionThreat(owner))
            {
                if (m_task != null && m_task.Kind == TaskKind.Sit)
                    StopWork();
                EngageNearestThreat(owner);
                return;
            }
            m_ai.SetFollowTarget(null);
            // Clearing the follow target and setting a 5 m random-move range keep the NPC milling
            // near the anchor.
            m_ai.m_randomMoveRange = 5f;
            SetAnchor(anchor);
            // A sit task that is still valid is kept, so the seat is not searched for again every
            // tick.
            if (m_task != null && m_task.Kind == TaskKind.Sit)
            {
                if (!TaskStillValid(m_task))
                    StopWork();
                return;
            }
            if (m_task != null)
                StopWork();
            // Any other task is stopped first, and a new seat is sought within 18 m of the anchor.
            m_task = FindSeatTask(anchor, 18f);
        }

        /// <summary>
        /// Only companions are penalised: 50 fatigue gives −15 mood, and 100 gives −30.
        /// </summary>
        float FatigueMoodPenalty()
        {
            if (!IsCompanion())
                return 0f;
            return -30f * Fatigue() / 100f;
        }

        bool IsRestingCompanion() => m_modeCache == VikingMode.Relax || m_baseRest;
        internal bool IsBaseResting() => m_nview != null && m_nview.IsValid() && Zdo.GetBool(BaseRestKey, false);

        /// <summary>
        /// Base rest applies only in Stay or Formation, and only when auto-rest is on and no
        /// assault, boarding, downing, field work, errand, portal or block timer is active.
        /// Otherwise any ongoing rest is ended.
        /// </summary>
        bool UpdateBaseRest(Player owner)
        {
            if ((m_modeCache != VikingMode.Stay && m_modeCache != VikingMode.Formation) ||
                owner == null || !Plugin.AutoRestAtBase.Value || m_assault || m_aboard || IsDowned() ||
                IsFieldWorking() || IsCompanionErrand() || IsPortalPending() || Time.time < m_baseRestBlockedUntil)
            {
                EndBaseRest(owner);
                return false;
            }
            // The base check is cached and refreshed at most once per second.
            if (Time.time >= m_baseCheckAt)
            {
                m_baseCheckAt = Time.time + 1f;
                m_ownerAtBase = OwnerAtBase(owner);
            }
            // Each tick a threat exists pushes the calm window 12 s further out, so rest resumes
            // only after 12 s without a threat.
            if (CompanionThreat(owner))
            {
                m_calmAfter = Time.time + 12f;
                EngageNearestThreat(owner);
            }
            if (!m_ownerAtBase || Time.time < m_calmAfter)
            {
                EndBaseRest(owner);
                return false;
            }
            // On first entry the anchor is the NPC's own spot. If the owner later moves more than
            // 35 m on the XZ plane from the anchor, the anchor jumps to the owner and the current
            // seat is dropped.
            if (!m_baseRest || Utils.DistanceXZ(owner.transform.position, m_baseRestAnchor) > 35f)
            {
                bool move = m_baseRest;
                m_baseRest = true;
                m_baseRestAnchor = move ? owner.transform.position : transform.position;
                if (move && m_task != null && m_task.Kind == TaskKind.Sit)
                    StopWork();
                m_ai.SetFollowTarget(null);
                Zdo.Set(BaseRestKey, true);
            }
            UpdateRelaxAt(m_baseRestAnchor);
            return true;
        }

        /// <summary>
        /// Does nothing when not resting, so it can be called every tick. It re-attaches the follow
        /// target to the owner in Stay or Formation.
        /// </summary>
        void EndBaseRest(Player owner)
        {
            if (!m_baseRest) return;
            m_baseRest = false;
            Zdo.Set(BaseRestKey, false);
            if (m_task != null && m_task.Kind == TaskKind.Sit)
                StopWork();
            if (owner != null && (m_modeCache == VikingMode.Stay || m_modeCache == VikingMode.Formation))
            {
                m_ai.ResetPatrolPoint();
                m_ai.SetFollowTarget(owner.gameObject);
            }
        }

        /// <summary>
        /// The owner counts as at base near one of their own settlement banners, or within 30 m of
        /// this NPC's usable home bed.
        /// </summary>
        bool OwnerAtBase(Player owner)
        {
            Vector3 ownerPos = owner.transform.position;
            if (SettlementBanner.FindOwnNear(ownerPos, Settlements.SearchRadius) != null)
                return true;
            return BedUsable() && Vector3.Distance(HomePosition, ownerPos) <= 30f;
        }

        /// <summary>
        /// Skipped when a target is already set, or the NPC is passive or a healer. It picks the
        /// enemy nearest the owner within ThreatRadius and writes it straight into the AI, marking
        /// it alerted.
        /// </summary>
        void EngageNearestThreat(Player owner)
        {
            if (owner == null || m_ai.GetTargetCreature() != null || IsPassive() || GetCombatRole() == CombatRole.Healer)
                return;
            Vector3 center = owner.transform.position;
            Character target = global::Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !IsPractice(c) && BaseAI.IsEnemy(m_character, c) &&
                    Vector3.Distance(c.transform.position, center) < ThreatRadius)
                .OrderBy(c => Vector3.Distance(c.transform.position, center))
                .FirstOrDefault();
            if (target != null)
            {
                s_targetCreature(m_ai) = target;
                s_setAlerted(m_ai, true);
            }
        }

        /// <summary>
        /// A defend order or a current non-dummy target counts as a threat at once. Otherwise any
        /// live enemy within ThreatRadius of either the NPC or the owner does.
        /// </summary>
        bool CompanionThreat(Player owner)
        {
            Character target = m_ai.GetTargetCreature();
            if (IsDefending() || (target != null && !IsPractice(target))) return true;
            Vector3 npcPos = transform.position;
            foreach (Character c in global::Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || IsPractice(c) || !BaseAI.IsEnemy(m_character, c))
                    continue;
                Vector3 pos = c.transform.position;
                if (Vector3.Distance(pos, npcPos) < ThreatRadius || (owner != null && Vector3.Distance(pos, owner.transform.position) < ThreatRadius))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Training dummies are excluded everywhere so practice fights never trigger threat
        /// handling.
        /// </summary>
        static bool IsPractice(Character c) => c.GetFaction() == global::Character.Faction.TrainingDummy;

        // ----- squad -----
        public bool IsWorker() => m_nview.IsValid() && !IsTrader() && (Zdo.GetBool(WorkerKey, false) || GetJob() != 0);

        /// <summary>
        /// A hired NPC that is neither a worker nor a trader is a companion. Setting a job also
        /// makes it a worker.
        /// </summary>
        public bool IsCompanion() => IsHired() && !IsWorker() && !IsTrader();

        /// <summary>
        /// A boss counts as defeated when its global key is set. Without a zone system the list is
        /// empty.
        /// </summary>
        public static string[] DefeatedBosses() => ZoneSystem.instance == null
            ? Array.Empty<string>()
            : Bosses.Where(boss => ZoneSystem.instance.GetGlobalKey(boss.Key)).Select(boss => boss.Name).ToArray();

        public static int BossesDefeated() => DefeatedBosses().Length;

        /// <summary>
        /// With BaseCompanions 3 and CompanionsPerBoss 1, two defeated bosses allow 5 companions.
        /// </summary>
        public static int CompanionLimit() => Plugin.BaseCompanions.Value + BossesDefeated() * Plugin.CompanionsPerBoss.Value;

        /// <summary>
        /// Counts workers and companions alike, excluding only traders.
        /// </summary>
        public static int CountHired(Player player) => All.Count(npc => npc.IsOwnedBy(player) && !npc.IsTrader());
        public static int CountCompanions(Player player) => All.Count(npc => npc.IsOwnedBy(player) && npc.IsCompanion());
        public static bool HasCompanionSlot(Player player) => VikingModules.Companions && CountCompanions(player) < CompanionLimit();

        /// <summary>
        /// Builds text such as "$vnpc_squad_line: 3/5 ($vnpc_bosses: …)" from the live count and
        /// cap.
        /// </summary>
        public static string SquadLine(Player player)
        {
            var bosses = DefeatedBosses();
            string bossText = bosses.Length > 0 ? string.Join(", ", bosses) : "$vnpc_bosses_none";
            return $"$vnpc_squad_line: {CountCompanions(player)}/{CompanionLimit()} ($vnpc_bosses: {bossText})";
        }

        /// <summary>
        /// The role change goes through the RPC to the owning instance. The settlement dialog opens
        /// locally right away when a new worker has no destination.
        /// </summary>
        public void SetRole(Player player, bool worker)
        {
            m_nview.InvokeRPC("VNPC_SetRole", player.GetPlayerID(), worker);
            if (worker && !HasDestination())
                OpenSettlementDialog(player);
        }

        /// <summary>
        /// Acts only on the owning instance and only for the NPC's owner. Becoming a companion is
        /// refused while sleep-deprived or needing restore, and the owner is told why.
        /// </summary>
        void RPC_SetRole(long sender, long playerId, bool worker)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
                return;
            if (!worker && (IsSleepDeprived() || NeedsRestore()))
            {
                MessageOwner(IsSleepDeprived() ? "$vnpc_reason_tired" : "$vnpc_reason_restore", false, false);
                return;
            }
            Zdo.Set(WorkerKey, worker);
            Player owner = Player.GetPlayer(playerId);
            if (worker)
            {
                if (HasDestination())
                    OrderGoHome(owner);
                else
                    HoldAt(VikingMode.Stay, transform.position);
                RefreshCache();
                MessageOwner("$vnpc_msg_now_worker", false, false);
            }
            else
            {
                BecomeCompanion(owner);
                MessageOwner("$vnpc_msg_now_companion", false, false);
            }
        }

        /// <summary>
        /// Clears the worker flag, jobs and base, stops sitting and work, then orders it to follow
        /// the player when one is given.
        /// </summary>
        private void BecomeCompanion(Player player)
        {
            Zdo.Set(WorkerKey, false);
            ClearJobs();
            Zdo.Set(HasBaseKey, false);  // companions keep no base
            StopSitting();
            StopWork();
            if (player != null)
                ApplyOrder(VikingOrder.Follow, player, player.transform.position, ZDOID.None);
            RefreshCache();
        }

        /// <summary>
        /// The setting is the shared config entry. The player argument is only checked for null.
        /// </summary>
        internal static bool WaterRescueEnabled(Player player)
            => player != null && Plugin.WaterRescue.Value;

        internal static void ToggleWaterRescue(Player player)
        {
            if (player == null)
                return;
            bool on = !WaterRescueEnabled(player);
            Plugin.WaterRescue.Value = on;
            player.Message(MessageHud.MessageType.Center,
                on ? "$vnpc_water_rescue_on" : "$vnpc_water_rescue_off");
        }

        /// <summary>
        /// Exposes the sea target only while aboard and only if it is still alive.
        /// </summary>
        internal Character SeaAimTarget =>
            m_aboard && m_seaTarget != null && !m_seaTarget.IsDead() ? m_seaTarget : null;

        // ----- sea conduct -----
        bool IsLandlubber() => !HasTrait(VikingTrait.Veteran) && !HasTrait(VikingTrait.Northerner) &&
                               ((Uid ^ (Uid >> 24)) % 4 == 0 || HasTrait(VikingTrait.AfraidOfWater));

        static bool InStorm()
        {
            if (EnvMan.instance == null)
                return false;
            string env = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
            return env.ToLowerInvariant().Contains("storm") || EnvMan.instance.GetWindIntensity() > 0.8f;
        }

        /// <summary>
        /// Seasickness needs all three: being aboard, a storm, and a landlubber.
        /// </summary>
        bool IsSeasick() => m_aboard && InStorm() && IsLandlubber();

        /// <summary>
        /// A seasick NPC takes −12 mood, otherwise 0.
        /// </summary>
        float SeaMood() => IsSeasick() ? -12f : 0f;

        /// <summary>
        /// Aboard, it runs combat scanning, lookout and seasick complaints every 90–180 s. Ashore,
        /// it clears the sea target and handles squad meetings.
        /// </summary>
        void UpdateSea()
        {
            if (IsDowned() || !IsHired())
                return;
            if (m_aboard)
            {
                UpdateSeaCombat();
                UpdateLookout();
                if (IsSeasick() && Time.time >= m_seasickSayAt)
                {
                    m_seasickSayAt = Time.time + UnityEngine.Random.Range(90f, 180f);
                    Say("$vnpc_say_seasick_" + UnityEngine.Random.Range(1, 4));
                }
            }
            else
            {
                m_seaTarget = null;
                UpdateSquadMeeting();
            }
        }

        /// <summary>
        /// Only ranged NPCs scan, once per second, for the nearest live non-player, non-Viking
        /// enemy within 45 m. A null result clears the target.
        /// </summary>
        void UpdateSeaCombat()
        {
            if (!IsRanged() || Time.time < m_seaScanAt)
                return;
            m_seaScanAt = Time.time + 1f;
            Vector3 center = transform.position;
            m_seaTarget = global::Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && !c.IsPlayer() && !IsViking(c) && BaseAI.IsEnemy(m_character, c) &&
                            Vector3.Distance(c.transform.position, center) < 45f)
                .OrderBy(c => Vector3.Distance(c.transform.position, center))
                .FirstOrDefault();
        }

        /// <summary>
        /// The body turns only around the vertical axis, while the look direction keeps the full 3D
        /// aim. A shot is fired every 2–3 s when not already attacking.
        /// </summary>
        void DriveSeaCombat()
        {
            if (m_seaTarget == null || m_seaTarget.IsDead())
                return;
            Vector3 toEye = m_seaTarget.GetCenterPoint() - m_character.GetEyePoint();
            Vector3 flat = new Vector3(toEye.x, 0f, toEye.z);
            // A target almost straight above or below gives a near-zero flat vector, which cannot
            // define a rotation.
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(flat);
            m_character.SetLookDir(toEye.normalized);
            if (m_ai.GetTargetCreature() != m_seaTarget)
                s_targetCreature(m_ai) = m_seaTarget;
            if (Time.time >= m_seaShotAt && !m_character.InAttack())
            {
                m_seaShotAt = Time.time + UnityEngine.Random.Range(2f, 3f);
                m_character.StartAttack(m_seaTarget, false);
            }
        }

        /// <summary>
        /// Every 2 s, only the lowest-Uid active crew member on this ship speaks, so lines are not
        /// duplicated. A serpent or shallows warning delays the next call by 25 s.
        /// </summary>
        void UpdateLookout()
        {
            if (Time.time < m_lookoutAt || m_ship == null || ZoneSystem.instance == null)
                return;
            m_lookoutAt = Time.time + 2f;
            var watch = All.Where(npc => npc.m_aboard && npc.m_ship == m_ship && !npc.IsDowned())
                .OrderBy(npc => npc.Uid).FirstOrDefault();
            if (watch != this)
                return;
            Vector3 fwd = m_ship.transform.forward;
            Vector3 shipPos = m_ship.transform.position;
            float speed = m_ship.GetComponent<Rigidbody>()?.linearVelocity.magnitude ?? 0f;
            string line = null;
            Character beast = global::Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() &&
                c.IsSwimming() && BaseAI.IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, shipPos) < 60f);
            if (beast != null)
            {
                Vector3 toBeast = beast.transform.position - shipPos;
                toBeast.y = 0f;
                // A signed angle of 30° reads as ahead, −90° as left, and 170° as behind.
                float angle = Vector3.SignedAngle(new Vector3(fwd.x, 0f, fwd.z), toBeast, Vector3.up);
                string dir = Mathf.Abs(angle) < 45f ? "ahead" : Mathf.Abs(angle) > 135f ? "behind" :
                    angle < 0f ? "left" : "right";
                m_lookoutAt = Time.time + 25f;
                Say($"$vnpc_say_serpent_{UnityEngine.Random.Range(1, 4)} $vnpc_sea_dir_{dir}");
                return;
            }

            if (speed > 2f)
            {
                // Above 2 m/s it probes 12, 18, 24 and 30 m ahead. Ground within 1.5 m of the
                // water surface means shallows.
                for (float dist = 12f; dist <= 30f; dist += 6f)
                {
                    Vector3 probe = shipPos + fwd * dist;
                    if (ZoneSystem.instance.GetGroundHeight(probe) > ZoneSystem.instance.m_waterLevel - 1.5f)
                    {
                        line = "$vnpc_say_lookout_shallows";
                        break;
                    }
                }
            }
            if (line != null)
            {
                m_lookoutAt = Time.time + 25f;
                Say($"{line}_{UnityEngine.Random.Range(1, 5)}");
                return;
            }

            UpdateSeaChatter(shipPos, fwd, speed);
        }

        /// <summary>
        /// The first call only schedules chatter 40–80 s out. After that, a line comes every 70–150
        /// s.
        /// </summary>
        void UpdateSeaChatter(Vector3 shipPos, Vector3 forward, float speed)
        {
            if (m_seaChatterAt <= 0f)
            {
                m_seaChatterAt = Time.time + UnityEngine.Random.Range(40f, 80f);
                return;
            }
            if (Time.time < m_seaChatterAt || WorldGenerator.instance == null || EnvMan.instance == null)
                return;
            m_seaChatterAt = Time.time + UnityEngine.Random.Range(70f, 150f);

            string chosen = null;
            Vector3 ahead = shipPos + forward * 120f;
            // Land more than 1 m above water 120 m ahead triggers a landfall line, but only when
            // its biome differs from the last one announced and is not Ocean.
            if (ZoneSystem.instance.GetGroundHeight(ahead) > ZoneSystem.instance.m_waterLevel + 1f)
            {
                var biome = WorldGenerator.instance.GetBiome(ahead);
                if (biome != m_lastLandBiome && biome != Heightmap.Biome.Ocean)
                {
                    m_lastLandBiome = biome;
                    chosen = $"$vnpc_say_land_{UnityEngine.Random.Range(1, 3)} $biome_{biome.ToString().ToLowerInvariant()}!";
                }
            }

            string env = EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "";
            var mode = m_ship.GetSpeedSetting();
            if (chosen == null)
            {
                if (InStorm())
                    chosen = $"$vnpc_say_sea_storm_{UnityEngine.Random.Range(1, 4)}";
                else if (env.Contains("Mist") || env.Contains("Fog"))
                    chosen = $"$vnpc_say_sea_fog_{UnityEngine.Random.Range(1, 3)}";
                else if (EnvMan.IsNight())
                    chosen = $"$vnpc_say_sea_night_{UnityEngine.Random.Range(1, 3)}";
                else if (speed > 7f)
                    chosen = $"$vnpc_say_sea_fast_{UnityEngine.Random.Range(1, 3)}";
                else if ((mode == Ship.Speed.Full || mode == Ship.Speed.Half) && speed < 2.5f)
                    chosen = $"$vnpc_say_sea_headwind_{UnityEngine.Random.Range(1, 3)}";
                else if (WorldGenerator.instance.GetBiome(shipPos) == Heightmap.Biome.Ocean && UnityEngine.Random.value < 0.35f)
                    chosen = $"$vnpc_say_sea_deep_{UnityEngine.Random.Range(1, 3)}";
                else
                    chosen = $"$vnpc_say_sea_idle_{UnityEngine.Random.Range(1, 9)}";
            }
            Say(chosen);
        }
    }
}
