/*
 * Lets vikings claim, sit on and leave chairs, and runs the timed personality traits that change
 * their pace and chatter. Chair searches sweep a physics sphere and skip chairs on ships or carts,
 * blacklisted chairs, chairs held by a player or another viking, and seats kept for traders. The
 * static s_chairTakers dictionary, shared by every viking, maps each chair to the viking that
 * claimed it; FindSeatTask and UpdateTraderSeat add claims, and StandUp and ReleaseChairClaim
 * remove them. UpdateCharacter runs every half second and drives the trait updates. Those updates
 * keep per-day state in the ZDO (overtime, burnout, sulking, bonus asks), keyed by GameDay(Now).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Spawns a single Coins stack 0.8 units above the viking with a random yaw. It does
        /// nothing if ObjectDB is not ready or has no Coins prefab. Any amount above the prefab's
        /// max stack size is not dropped.
        /// </summary>
        private void DropCoins(int amount)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab == null)
                return;
            Vector3 at = transform.position + Vector3.up * 0.8f;
            ItemDrop drop = Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f))
                .GetComponent<ItemDrop>();
            if (drop != null)
                drop.SetStack(Mathf.Min(amount, drop.m_itemData.m_shared.m_maxStackSize));
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so a seat whose chair has been destroyed counts as
        /// not seated.
        /// </summary>
        internal bool IsSeated()
        {
            return m_seat != null;
        }

        /// <summary>
        /// A chair counts as a throne if it uses the throne attach animation or if its prefab name
        /// contains "throne" in any letter case.
        /// </summary>
        private static bool IsThrone(Chair chair)
        {
            return chair.m_attachAnimation == "attach_throne" ||
                   Utils.GetPrefabName(chair.gameObject).ToLowerInvariant().Contains("throne");
        }

        /// <summary>
        /// Checks every player who is attached to anything and stands within 0.6 units of this
        /// chair's attach point. It does not check which object the player is attached to.
        /// </summary>
        private static bool PlayerOnChair(Chair chair)
        {
            Vector3 seat = chair.m_attachPoint.position;
            return Player.GetAllPlayers().Any(player =>
                player != null && player.IsAttached() && Vector3.Distance(player.transform.position, seat) < 0.6f);
        }

        /// <summary>
        /// A claim in s_chairTakers only blocks this viking while the claimant is alive, is a
        /// different viking, and still has a task aimed at this chair. Stale claims therefore fall
        /// through to the position check.
        /// </summary>
        private bool ChairTakenByOther(Chair chair)
        {
            if (s_chairTakers.TryGetValue(chair, out VikingNpc taker) && taker != null && taker != this &&
                taker.m_task != null && taker.m_task.Target == chair)
                return true;
            return OtherVikingOnChair(chair);
        }

        /// <summary>
        /// Vikings owned on this machine only count if their m_seat is this chair. Vikings owned
        /// elsewhere are judged by position alone. Either kind blocks the chair when it stands
        /// within 0.6 units of the attach point.
        /// </summary>
        private bool OtherVikingOnChair(Chair chair)
        {
            Vector3 seat = chair.m_attachPoint.position;
            foreach (VikingNpc npc in All)
            {
                if (npc == null || npc == this || npc.m_nview == null || !npc.m_nview.IsValid())
                    continue;
                if (npc.m_seat != chair && npc.m_nview.IsOwner())
                    continue;
                if (Vector3.Distance(npc.transform.position, seat) < 0.6f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the claiming viking is actually seated on the chair, not merely walking
        /// toward it.
        /// </summary>
        internal static bool ChairOccupiedByViking(Chair chair)
        {
            return chair != null && s_chairTakers.TryGetValue(chair, out VikingNpc taker) && taker != null &&
                   taker.m_seat == chair;
        }

        private Chair FindFreeChair()
        {
            return FindFreeChair(WorkCenter, ZoneRadius);
        }

        // Reserved for traders - vikings do not take these seats
        private bool ReservedForTraders(Chair chair)
        {
            // Traders are exempt, so they may take any seat, including shop seats.
            if (IsTrader())
                return false;
            // Chairs classed as shop furniture are always kept for traders.
            SettlementRoomType type = SettlementRooms.FurnitureType(chair);
            if (type == SettlementRoomType.Shop)
                return true;
            // Any chair within 0.8 units of another live trader's assigned seat is also kept for
            // that trader.
            Vector3 at = chair.m_attachPoint.position;
            foreach (VikingNpc npc in All)
                if (npc != this && npc.m_nview != null && npc.m_nview.IsValid() && npc.IsTrader() &&
                    npc.HasTraderSeat() && Vector3.Distance(npc.TraderSeatPosition(), at) < 0.8f)
                    return true;
            return false;
        }

        /// <summary>
        /// Picks the chair whose attach point is nearest to the viking's own position, not to the
        /// search center. The layer mask is built lazily, once, and shared.
        /// </summary>
        private Chair FindFreeChair(Vector3 center, float radius)
        {
            if (s_chairMask == 0)
                s_chairMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
            HashSet<Chair> seen = new HashSet<Chair>();
            Chair best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider collider in Physics.OverlapSphere(center, radius, s_chairMask))
            {
                Chair chair = collider.GetComponentInParent<Chair>();
                // A chair made of several colliders is returned by the sphere more than once, so
                // seen keeps each chair to a single evaluation.
                if (chair == null || !seen.Add(chair) || chair.m_attachPoint == null || chair.m_inShip)
                    continue;
                if (chair.GetComponentInParent<Ship>() != null || chair.GetComponentInParent<Vagon>() != null || IsBlacklisted(chair) ||
                    ChairTakenByOther(chair) || PlayerOnChair(chair) || ReservedForTraders(chair))
                    continue;
                // After a viking leaves a throne, UpdateSeat bans thrones for 300 seconds, and
                // this check enforces that ban.
                if (IsThrone(chair) && Time.time < m_throneBanUntil)
                    continue;
                float distance = Vector3.Distance(chair.m_attachPoint.position, transform.position);
                if (distance < bestDistance)
                {
                    best = chair;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private WorkTask FindSeatTask()
        {
            return FindSeatTask(WorkCenter, ZoneRadius);
        }

        /// <summary>
        /// Searches are throttled to one every 10 seconds, and a failed search waits the same 10
        /// seconds. It returns null while throttled or when no chair is free.
        /// </summary>
        private WorkTask FindSeatTask(Vector3 center, float radius)
        {
            if (Time.time < m_seatSearchAt)
                return null;
            m_seatSearchAt = Time.time + 10f;
            Chair chair = FindFreeChair(center, radius);
            if (chair == null)
                return null;
            // The claim is recorded before the viking walks over, so other vikings'
            // ChairTakenByOther already treats the chair as taken.
            s_chairTakers[chair] = this;
            return new WorkTask
            {
                Kind = TaskKind.Sit,
                Target = chair,
                Point = chair.m_attachPoint.position,
                Reach = 1.2f,
                StartedAt = Time.time
            };
        }

        /// <summary>
        /// A player sitting nearby only blocks a chair the viking has not yet sat on. Once m_seat
        /// is this chair, that check is skipped.
        /// </summary>
        private bool SeatStillValid(Chair chair)
        {
            return chair != null && chair.m_attachPoint != null && !ChairTakenByOther(chair) &&
                   (m_seat == chair || !PlayerOnChair(chair));
        }

        private void SitDown(Chair chair)
        {
            // This is a no-op when already seated, so an earlier seat is never silently
            // overwritten.
            if (chair == null || m_seat != null)
                return;
            m_seat = chair;
            s_chairTakers[chair] = this;
            m_ai.StopMoving();
            // The body is made kinematic so physics does not push the viking off the attach point
            // while seated.
            m_body.isKinematic = true;
            transform.SetPositionAndRotation(chair.m_attachPoint.position, chair.m_attachPoint.rotation);
            m_zanim.SetBool(chair.m_attachAnimation, true);
        }

        private void StandUp()
        {
            // ReferenceEquals lets a seat whose chair was destroyed, and so compares equal to null
            // under Unity rules, still clear the animation and restore physics.
            if (ReferenceEquals(m_seat, null))
                return;
            Chair chair = m_seat;
            m_seat = null;
            m_zanim.SetBool(chair.m_attachAnimation, false);
            m_body.isKinematic = false;
            // The step-off move and claim removal need a live chair. The viking is moved 0.7 units
            // in front of the seat and 0.3 units up, and only a claim held by this viking is
            // removed.
            if (chair != null && chair.m_attachPoint != null)
            {
                MoveTo(chair.m_attachPoint.position + chair.m_attachPoint.forward * 0.7f + Vector3.up * 0.3f);
                if (s_chairTakers.TryGetValue(chair, out VikingNpc taker) && taker == this)
                    s_chairTakers.Remove(chair);
            }
        }

        private void ResetSeatAnimation()
        {
            // Clears both seat animation bools no matter which chair was used.
            m_zanim.SetBool("attach_chair", false);
            m_zanim.SetBool("attach_throne", false);
        }

        private void HoldSeat()
        {
            // If the seat or its attach point is gone, the viking stands up instead of snapping to
            // a missing transform.
            if (m_seat == null || m_seat.m_attachPoint == null)
            {
                StandUp();
                return;
            }
            transform.SetPositionAndRotation(m_seat.m_attachPoint.position, m_seat.m_attachPoint.rotation);
            StopBody();
        }

        private void UpdateSeat()
        {
            if (m_seat == null)
                return;
            // Any danger ends the sit task at once: defending, an enemy within 12 units, or a
            // combat target.
            if (IsDefending() || BaseAI.HaveEnemyInRange(m_character, transform.position, 12f) || m_ai.GetTargetCreature() != null)
            {
                StopWork();
                return;
            }
            // Traders stay seated and skip the throne behavior below.
            if (IsTrader())
                return;
            // Once the 1.5-second throne leave delay runs out, the viking stands and is banned
            // from thrones for 300 seconds.
            if (m_throneLeaveAt > 0f && Time.time >= m_throneLeaveAt)
            {
                m_throneLeaveAt = 0f;
                m_throneBanUntil = Time.time + 300f;
                StopWork();
                return;
            }
            // The player scan runs only while sitting on a throne with no leave already scheduled,
            // so one catch cannot trigger twice.
            if (!IsThrone(m_seat) || m_throneLeaveAt > 0f)
                return;
            foreach (Player player in Player.GetAllPlayers())
            {
                // A player is caught only within 1.5 units vertically and ThroneCatchRange
                // horizontally.
                if (player == null || player.IsDead() || Mathf.Abs(player.transform.position.y - transform.position.y) > 1.5f ||
                    Utils.DistanceXZ(player.transform.position, transform.position) > ThroneCatchRange)
                    continue;
                long id = player.GetPlayerID();
                // Each player can catch this viking at most once per 60 seconds, tracked by player
                // ID.
                if (m_caughtBy.TryGetValue(id, out float until) && Time.time < until)
                    continue;
                m_caughtBy[id] = Time.time + 60f;
                m_ai.LookTowards(player.transform.position - transform.position);
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    "$vnpc_say_throne_" + UnityEngine.Random.Range(1, 6));
                m_throneLeaveAt = Time.time + 1.5f;
                return;
            }
        }

        private void UpdateJoblessSeat()
        {
            // A sit task that is no longer valid is dropped, and m_townActivityUntil is zeroed
            // before UpdateTownsfolk runs.
            if (m_task != null && m_task.Kind == TaskKind.Sit && !TaskStillValid(m_task))
            {
                StopWork();
                m_townActivityUntil = 0f;
            }

            UpdateTownsfolk();
        }

        /// <summary>
        /// Returns true while the trader is handling its assigned seat: sitting there, heading
        /// there, or waiting at the anchor. It returns false, and drops any sit task, when there is
        /// no assigned seat, there is danger, or the trader is fleeing or feasting.
        /// </summary>
        private bool UpdateTraderSeat(bool danger)
        {
            if (!HasTraderSeat() || danger || IsFleeing() || IsFeasting())
            {
                if (m_task != null && m_task.Kind == TaskKind.Sit)
                    StopWork();
                return false;
            }

            Vector3 assigned = TraderSeatPosition();
            // The current sit task is kept only if its chair is still valid and lies within 0.8
            // units of the assigned seat position.
            if (m_task != null && m_task.Kind == TaskKind.Sit && m_task.Target is Chair current && SeatStillValid(current) &&
                Vector3.Distance(current.m_attachPoint.position, assigned) <= 0.8f)
                return true;
            if (m_task != null && m_task.Kind == TaskKind.Sit)
                StopWork();
            // While a search is throttled (every 3 seconds), the trader waits at the assigned
            // point and reports success.
            if (Time.time < m_seatSearchAt)
            {
                SetAnchor(assigned);
                return true;
            }
            m_seatSearchAt = Time.time + 3f;

            if (s_chairMask == 0)
                s_chairMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
            HashSet<Chair> seen = new HashSet<Chair>();
            // Looks for chairs within 2.5 units of the assigned point whose attach point is within
            // 0.8 units of it, and takes the closest. Unlike FindFreeChair, this skips the
            // blacklist and throne checks.
            Chair best = Physics.OverlapSphere(assigned, 2.5f, s_chairMask)
                .Select(collider => collider.GetComponentInParent<Chair>())
                .Where(candidate => candidate != null && seen.Add(candidate) &&
                                    candidate.m_attachPoint != null && !candidate.m_inShip &&
                                    candidate.GetComponentInParent<Ship>() == null &&
                                    candidate.GetComponentInParent<Vagon>() == null &&
                                    Vector3.Distance(candidate.m_attachPoint.position, assigned) <= 0.8f)
                .OrderBy(candidate => Vector3.Distance(candidate.m_attachPoint.position, assigned))
                .FirstOrDefault();
            // If the matching chair is occupied, the trader still waits at its assigned spot. It
            // returns false only when no matching chair exists at all.
            if (best == null || ChairTakenByOther(best) || PlayerOnChair(best))
            {
                if (best != null)
                {
                    SetAnchor(assigned);
                    return true;
                }
                return false;
            }
            s_chairTakers[best] = this;
            m_task = new WorkTask
            {
                Kind = TaskKind.Sit,
                Target = best,
                Point = best.m_attachPoint.position,
                Reach = 1.2f,
                StartedAt = Time.time
            };
            return true;
        }

        private void ReleaseChairClaim()
        {
            // The matching keys are copied to a list first, because removing entries while
            // enumerating the dictionary would throw.
            foreach (Chair chair in s_chairTakers.Where(entry => entry.Value == this).Select(entry => entry.Key).ToList())
                s_chairTakers.Remove(chair);
        }

        private bool OwnerWatching()
        {
            // Distance to the owner is rechecked at most once per second, and the cached result is
            // returned in between.
            if (Time.time >= m_watchCheckAt)
            {
                m_watchCheckAt = Time.time + 1f;
                Player owner = Player.GetPlayer(GetOwnerId());
                m_ownerWatching = owner != null && Vector3.Distance(owner.transform.position, transform.position) <= WatchDistance;
            }
            return m_ownerWatching;
        }

        // Ambling lazies idle ~40% slower while their owner is not around
        private float LazyPace()
        {
            // A viking that has been shamed is not slowed until m_shamedUntil passes.
            return HasTrait(VikingTrait.Lazy) && !OwnerWatching() && Time.time >= m_shamedUntil ? 1.4f : 1f;
        }

        private bool BurnedOutToday()
        {
            // The ZDO stores the day the burnout applies to. The default of -1 means never burned
            // out.
            return m_nview.IsValid() && Zdo.GetInt(BurnoutDayKey, -1) == GameDay(Now);
        }

        private bool SulkingToday()
        {
            return m_nview.IsValid() && Zdo.GetInt(SulkDayKey, -1) == GameDay(Now);
        }

        private bool IsDrunk()
        {
            return Time.time < m_drunkUntil;
        }

        /// <summary>
        /// The pace factors multiply together. For example, a burned-out (1.6) drunk (1.2) viking
        /// near a cheerful coworker (0.9) gets 0.9 × 1.6 × 1.2 = 1.728 before the mood, duet,
        /// settlement and trait factors are applied.
        /// </summary>
        private float CharacterPace()
        {
            float cheerful = m_cheerNear ? 0.9f : 1f;
            float burnout = BurnedOutToday() ? 1.6f : 1f;
            float sulk = SulkingToday() ? 1.3f : 1f;
            float drunk = IsDrunk() ? 1.2f : 1f;
            return cheerful * burnout * sulk * drunk * MoodPace() * DuetPace() * SettlementPace() * NewTraitsPace() * MoreTraitsPace();
        }

        private bool WorksLate()
        {
            if (!HasTrait(VikingTrait.HardWorker) || EnvMan.instance == null || BurnedOutToday())
                return false;
            float dayFraction = EnvMan.instance.GetDayFraction();
            // Only hard workers who are not burned out count, and only in the day-fraction window
            // from 0.75 up to, but not including, 0.8.
            return dayFraction >= 0.75f && dayFraction < 0.8f;
        }

        private void UpdateCharacter()
        {
            // The character tick is skipped while downed and runs at most every 0.5 seconds.
            if (IsDowned() || Time.time < m_characterAt)
                return;
            m_characterAt = Time.time + 0.5f;
            UpdateSayQueue();
            UpdateAtmosphere();
            UpdateFeastSchedule();
            if (VikingModules.Companions) { UpdateCompanionLife(); UpdateCrew(); UpdateCombatTactics(); UpdateSea(); }
            if (IsWorker())
                UpdatePendingPlantsStore();
            UpdateGuardDuty();
            if (VikingModules.Settlement || IsNpcResident())
                UpdateSettlementDuties();
            UpdateLending();
            UpdateDuel();
            UpdateNpcResident();
            if (VikingModules.World) UpdateAuroraCheer();
            UpdateIdleChatter();
            // The general routines above run even with traits disabled. Everything after this
            // return is trait behavior.
            if (!Plugin.TraitsEnabled.Value)
                return;
            UpdateLazy();
            UpdateHardWorker();
            UpdateCheerful();
            UpdateDrunk();
            UpdateSleepyhead();
            UpdateGreedy();
            UpdateCowardDark();
            UpdateNewTraits();
            UpdateTraitAntics();
            UpdateMood();
        }

        // Close-range bark
        private void Say(string token)
        {
            // The line is sent only when KeepLoaded.SomeoneNear reports someone within 40 units,
            // and the RPC then goes to every peer.
            if (KeepLoaded.SomeoneNear(transform.position, 40f))
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", token);
        }

        private void UpdateLazy()
        {
            if (!m_lazyBreak)
                return;
            // If the sit timer was cleared elsewhere, the break flag is dropped silently.
            if (m_sitUntil <= 0f)
            {
                m_lazyBreak = false;
                return;
            }
            // When the owner walks into watch range mid-break, the break ends and the viking
            // voices a caught line (1 to 4).
            if (OwnerWatching())
            {
                EndLazyBreak();
                Say("$vnpc_say_lazy_caught_" + UnityEngine.Random.Range(1, 5));
            }
        }

        private void EndLazyBreak()
        {
            m_lazyBreak = false;
            // m_sitUntil is set just before the current time, so the break counts as already
            // expired, and the emote pause is lifted.
            m_sitUntil = Time.time - 0.01f;
            m_emotePauseUntil = 0f;
        }

        private string ExcuseLine()
        {
            // Rain gives a 60% chance of a rain excuse. Otherwise, from day fraction 0.6 onward,
            // there is a 50% chance of an evening excuse. Failing both, there is a 30% chance of a
            // break line (1 to 3), else a generic excuse (1 to 6).
            if (EnvMan.IsWet() && UnityEngine.Random.value < 0.6f)
                return "$vnpc_say_excuse_rain_" + UnityEngine.Random.Range(1, 3);
            if (EnvMan.instance != null && EnvMan.instance.GetDayFraction() >= 0.6f && UnityEngine.Random.value < 0.5f)
                return "$vnpc_say_excuse_evening_" + UnityEngine.Random.Range(1, 3);
            return UnityEngine.Random.value < 0.3f
                ? "$vnpc_say_break_" + UnityEngine.Random.Range(1, 4)
                : "$vnpc_say_excuse_" + UnityEngine.Random.Range(1, 7);
        }

        private bool TryLazyBreak()
        {
            // A break is refused while the owner is watching or while the viking is shamed.
            if (OwnerWatching() || Time.time < m_shamedUntil)
                return false;
            m_ai.StopMoving();
            m_zanim.SetBool("emote_sit", true);
            // The break lasts 25 seconds, and emotes pause for the same span.
            m_sitUntil = Time.time + 25f;
            m_emotePauseUntil = m_sitUntil;
            m_lazyBreak = true;
            Say(ExcuseLine());
            return true;
        }

        private void UpdateHardWorker()
        {
            if (!HasTrait(VikingTrait.HardWorker) || !IsWorker())
                return;
            // Every 15 seconds while working, the first owned viking on a lazy break within 12
            // units is shamed.
            if (IsWorking() && Time.time >= m_shameCheckAt)
            {
                m_shameCheckAt = Time.time + 15f;
                VikingNpc slacker = All.FirstOrDefault(npc =>
                    npc != this && npc.m_nview.IsValid() && npc.m_nview.IsOwner() && npc.m_lazyBreak &&
                    Vector3.Distance(npc.transform.position, transform.position) < 12f);
                if (slacker != null)
                {
                    Say("$vnpc_say_shame_" + UnityEngine.Random.Range(1, 5));
                    slacker.GetShamed();
                }
            }
            int day = GameDay(Now);
            // Overtime is recorded at most once per game day, when the viking is working at night.
            if (IsWorking() && EnvMan.IsNight() && Zdo.GetInt(OvertimeDayKey, -1) != day)
            {
                // Consecutive nights build the count. Overtime on days 5 and 6 gives a count of 2,
                // but skipping day 7 and working on day 8 restarts it at 1.
                int count = Zdo.GetInt(OvertimeDayKey, -1) == day - 1 ? Zdo.GetInt(OvertimeKey) + 1 : 1;
                Zdo.Set(OvertimeDayKey, day);
                if (count >= OvertimeToBurnout)
                {
                    Zdo.Set(OvertimeKey, 0);
                    // Reaching OvertimeToBurnout resets the count and schedules burnout for the
                    // next day, not the current one.
                    Zdo.Set(BurnoutDayKey, day + 1);
                    Say("$vnpc_say_overtime_last_" + UnityEngine.Random.Range(1, 3));
                }
                else
                {
                    Zdo.Set(OvertimeKey, count);
                    Say("$vnpc_say_overtime_" + UnityEngine.Random.Range(1, 4));
                }
            }
            if (BurnedOutToday() && IsWorking() && Time.time >= m_cheerSayAt)
            {
                // Burnout complaints share the m_cheerSayAt timer with cheer lines, so a line of
                // either kind delays the next by 120 to 300 seconds.
                m_cheerSayAt = Time.time + UnityEngine.Random.Range(120f, 240f);
                Say("$vnpc_say_burnout_" + UnityEngine.Random.Range(1, 4));
            }
        }

        private void GetShamed()
        {
            EndLazyBreak();
            // Shaming ends the break, blocks new lazy breaks and lazy slowing for 180 seconds, and
            // lowers mood by 5.
            m_shamedUntil = Time.time + 180f;
            ChangeMood(-5f);
            Say("$vnpc_say_shamed_" + UnityEngine.Random.Range(1, 4));
        }

        private void ResetOvertime()
        {
            // Only the owner writes the ZDO, so other peers never change the overtime count.
            if (m_nview.IsOwner())
                Zdo.Set(OvertimeKey, 0);
        }

        private void UpdateCheerful()
        {
            if (Time.time < m_cheerCheckAt || !IsWorker())
                return;
            // Rechecked every 3 seconds, and only for workers.
            m_cheerCheckAt = Time.time + 3f;
            Vector3 pos = transform.position;
            // m_cheerNear, which gives the 0.9 pace factor, needs another live, non-downed
            // cheerful worker within 10 units.
            m_cheerNear = All.Any(npc =>
                npc != this && npc.m_nview.IsValid() && npc.IsWorker() && !npc.IsDowned() &&
                npc.HasTrait(VikingTrait.Cheerful) && Vector3.Distance(npc.transform.position, pos) < 10f);
            // A cheerful worker cheers only when some other worker is within 10 units, at most
            // once every 150 to 300 seconds.
            if (HasTrait(VikingTrait.Cheerful) && IsWorking() && Time.time >= m_cheerSayAt &&
                All.Any(npc => npc != this && npc.m_nview.IsValid() && npc.IsWorker() &&
                    Vector3.Distance(npc.transform.position, pos) < 10f))
            {
                m_cheerSayAt = Time.time + UnityEngine.Random.Range(150f, 300f);
                Say("$vnpc_say_cheer_" + UnityEngine.Random.Range(1, 6));
            }
        }

        private void UpdateDrunk()
        {
            if (!IsDrunk() || IsSleeping())
                return;
            // While drunk, the viking sings a line (1 to 6) every 14 to 24 seconds.
            if (Time.time >= m_songAt)
            {
                m_songAt = Time.time + UnityEngine.Random.Range(14f, 24f);
                Say("$vnpc_say_song_" + UnityEngine.Random.Range(1, 7));
            }
            // Emotes fire only when idle, unseated and untargeted, every 20 to 40 seconds, and
            // pause other emotes for 3 seconds.
            if (Time.time >= m_drunkEmoteAt && m_task == null && !IsSeated() && m_ai.GetTargetCreature() == null)
            {
                m_drunkEmoteAt = Time.time + UnityEngine.Random.Range(20f, 40f);
                string[] emotes = { "dance", "laugh", "headbang" };
                m_zanim.SetTrigger("emote_" + emotes[UnityEngine.Random.Range(0, emotes.Length)]);
                m_emotePauseUntil = Time.time + 3f;
            }
        }

        private void GetDrunk()
        {
            // Only the Drunkard trait gets drunk: for 120 seconds, with the first song after 6
            // seconds and the first emote after 10 seconds.
            if (HasTrait(VikingTrait.Drunkard))
            {
                m_drunkUntil = Time.time + 120f;
                m_songAt = Time.time + 6f;
                m_drunkEmoteAt = Time.time + 10f;
            }
        }

        // Drifting sway when a drunk walks
        internal void Stagger(ref Vector3 dir)
        {
            // Direction vectors that are nearly zero are left alone, so a standing drunk does not
            // turn on the spot.
            if (!IsDrunk() || dir.sqrMagnitude < 0.01f)
                return;
            // A negative seed counts as unset, so each viking draws its own phase once and drunk
            // vikings do not sway in step.
            if (m_staggerSeed < 0f)
                m_staggerSeed = UnityEngine.Random.Range(0f, 100f);
            // Two sine waves add to a yaw offset of up to ±34 degrees, which turns the walk
            // direction around the vertical axis.
            float sway = 24f * Mathf.Sin(Time.time * 1.7f + m_staggerSeed) + 10f * Mathf.Sin(Time.time * 4.3f + m_staggerSeed * 2f);
            dir = Quaternion.Euler(0f, sway, 0f) * dir;
        }

        private void UpdateSleepyhead()
        {
            // Standing up resets the seated timer and all dozing state.
            if (!IsSeated())
            {
                m_seatedSince = -1f;
                m_dozing = false;
                m_dozeWakeAt = 0f;
                return;
            }
            if (m_seatedSince < 0f)
                m_seatedSince = Time.time;
            // Only sleepyheads doze, and only in daytime, after more than 20 seconds seated. The
            // first snore comes 2 seconds in, then one every 12 to 20 seconds.
            if (!HasTrait(VikingTrait.Sleepyhead) || EnvMan.IsNight())
                return;
            if (!m_dozing && Time.time - m_seatedSince > 20f)
            {
                m_dozing = true;
                m_snoreAt = Time.time + 2f;
            }
            if (m_dozing && Time.time >= m_snoreAt)
            {
                m_snoreAt = Time.time + UnityEngine.Random.Range(12f, 20f);
                Say("$vnpc_say_snore_" + UnityEngine.Random.Range(1, 4));
            }
        }

        /// <summary>
        /// The first call while dozing sets a wake time 6 to 14 seconds ahead. It returns true
        /// until then, then wakes the viking with a line and returns false.
        /// </summary>
        private bool SleepyheadStillDozing()
        {
            if (!m_dozing)
                return false;
            if (m_dozeWakeAt <= 0f)
                m_dozeWakeAt = Time.time + UnityEngine.Random.Range(6f, 14f);
            if (Time.time < m_dozeWakeAt)
                return true;
            m_dozing = false;
            m_dozeWakeAt = 0f;
            Say("$vnpc_say_wake_" + UnityEngine.Random.Range(1, 4));
            return false;
        }

        // Shared bookkeeping for every completed chore (greedy bonus threshold + lucky finds)
        private void NoteWorkAction(WorkTask task)
        {
            CountWork();
            NoteMastery();
            int day = GameDay(Now);
            // The action count restarts when the game day changes, and UpdateGreedy reads that
            // count.
            if (m_actionsDay != day)
            {
                m_actionsDay = day;
                m_actionsToday = 0;
            }
            m_actionsToday++;
            // Lucky finds are only rolled for mining and picking.
            if (HasTrait(VikingTrait.Lucky) && (task.Kind == TaskKind.Mine || task.Kind == TaskKind.Pick))
                TryLuckyFind(day);
        }

        private void TryLuckyFind(int today)
        {
            if (m_luckyDay != today)
            {
                m_luckyDay = today;
                m_luckyToday = 0;
            }
            // There are at most 2 finds per day, each qualifying action has a 0.6% chance, and a
            // backpack is needed.
            if (m_luckyToday >= 2 || m_backpack == null || UnityEngine.Random.value > 0.006f)
                return;
            // Weighted pick: with weights 5, 3 and 2, a roll of 7 passes the first (7 ≥ 5, leaving
            // 2) and picks the second (2 < 3). The last item is a fallback.
            int roll = UnityEngine.Random.Range(0, LuckyFinds.Sum(find => find.Weight));
            string item = LuckyFinds[LuckyFinds.Length - 1].Item;
            foreach ((string find, int weight) in LuckyFinds)
            {
                if (roll < weight)
                {
                    item = find;
                    break;
                }
                roll -= weight;
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab == null)
                return;
            // Works on a clone of the prefab's item data. Coins come as a stack of 15 to 40, and
            // other items come singly.
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = item == "Coins" ? UnityEngine.Random.Range(15, 41) : 1;
            data.m_dropPrefab = prefab;
            // Mood rises by 8, the line plays and the daily count increases only if the backpack
            // accepted the item.
            if (m_backpack.GetInventory().AddItem(data))
            {
                m_luckyToday++;
                ChangeMood(8f);
                Say("$vnpc_say_lucky_find " + data.m_shared.m_name + "!");
            }
        }

        private int BonusAmount()
        {
            // Tier 0 asks 10 coins, and tier 2 asks 30.
            return 10 * (GetTier() + 1);
        }

        private bool WantsBonus()
        {
            if (!m_nview.IsValid() || !HasTrait(VikingTrait.Greedy))
                return false;
            int asked = Zdo.GetInt(BonusAskDayKey, -1);
            // A bonus is wanted only if it was asked for today or yesterday and no payment has
            // been recorded since that ask.
            return asked >= 0 && GameDay(Now) - asked <= 1 && Zdo.GetInt(BonusPaidDayKey, -1) < asked;
        }

        private void UpdateGreedy()
        {
            if (!HasTrait(VikingTrait.Greedy) || !IsWorker())
                return;
            int day = GameDay(Now);
            int asked = Zdo.GetInt(BonusAskDayKey, -1);
            // An unpaid ask from yesterday makes a working greedy viking sulk once today, losing
            // 15 mood.
            if (asked == day - 1 && Zdo.GetInt(BonusPaidDayKey, -1) < asked && Zdo.GetInt(SulkDayKey, -1) < day && IsWorking())
            {
                Zdo.Set(SulkDayKey, day);
                ChangeMood(-15f);
                Say("$vnpc_say_sulk_" + UnityEngine.Random.Range(1, 4));
            }
            else if (asked != day && m_actionsDay == day && m_actionsToday >= BonusAfterActions &&
                EnvMan.instance != null && EnvMan.instance.GetDayFraction() >= EveningStart)
            {
                Zdo.Set(BonusAskDayKey, day);
                Say("$vnpc_say_bonus_ask_" + UnityEngine.Random.Range(1, 4));
            }
        }

        private VikingDialog.Option BonusOption(Player player)
        {
            int amount = BonusAmount();
            // The option is disabled, and shows a no-coins reason, when the player holds fewer
            // coins than the bonus.
            bool enough = CountCoins(player) >= amount;
            return new VikingDialog.Option("$vnpc_opt_bonus — " + amount + " $vnpc_coins" + (enough ? "" : " ($vnpc_reason_no_coins)"), enough,
                () => PayBonus(player));
        }
    }
}
