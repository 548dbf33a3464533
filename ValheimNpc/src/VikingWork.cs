/*
 * Handles a hired NPC's sleep tally, rest orders and rejoining after rest, rebinding to a new
 * banner, smoothing of walking turns and crouching behind a crouching player. UpdateSleep is the
 * per-tick driver. It follows night changes and calls OnDawn once after each seen dusk, which
 * updates the missed-night count in the ZDO. It then runs banner restore, ends or starts rest, and
 * sits an exhausted worker down. Rest is a tick deadline in RestUntilKey, and JoinAfterRestKey can
 * name a player the NPC rejoins when rest ends. Sneaking state is shared through the static
 * s_sneaking set that IsSneakingViking reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// A rest lasts half a game day, or 600 seconds when EnvMan is not available.
        /// </summary>
        public static float RestSeconds => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec * 0.5f : 600f;

        private bool BedLost()
        {
            // Both lost flags come from the caches that CheckHomeLost fills.
            CheckHomeLost();
            return m_bedLostCache;
        }

        private bool BannerLost()
        {
            CheckHomeLost();
            return m_bannerLostCache;
        }

        private bool BedUsable()
        {
            return HasHome() && !BedLost();
        }

        public bool NeedsRestore()
        {
            return IsWorker() && (BedLost() || BannerLost());
        }

        private string RestoreLine()
        {
            List<string> lines = new List<string>();
            if (BannerLost()) lines.Add("$vnpc_restore_banner");
            if (BedLost()) lines.Add("$vnpc_restore_bed");
            // Gives one line per lost item, or an empty string when neither is lost.
            return string.Join("\n", lines);
        }

        // Потерявший знамя привязывается к новому в радиусе 10 м от прежней точки жилья.
        private void UpdateRestore()
        {
            // The timer counts down by TickSeconds on each call, so the banner search runs at most
            // once per 5 seconds.
            m_restoreTimer -= TickSeconds;
            if (m_restoreTimer > 0f) return;
            m_restoreTimer = 5f;
            if (!BannerLost()) return;
            // The search centres on the old BasePosition, which is still stored after the banner
            // is lost.
            SettlementBanner banner = SettlementBanner.FindNear(BasePosition, 10f);
            if (banner == null) return;
            ZDO zdo = banner.GetComponent<ZNetView>().GetZDO();
            // The base keys are rewritten from the new banner's ZDO: stand point, the uid split
            // into user id and id, and the name.
            Zdo.Set(BaseKey, Settlements.StandPoint(zdo));
            Zdo.Set(BaseUserKey, zdo.m_uid.UserID);
            Zdo.Set(BaseIdKey, (long)zdo.m_uid.ID);
            Zdo.Set(BaseNameKey, Settlements.NameOf(zdo));
            MessageOwner("$vnpc_reply_banner_restored", false);
        }

        // --- Сон и отдых ---

        private void UpdateSleep()
        {
            if (!IsWorker() && MissedNights() > 0) // компаньон или стражник не копит дни
            {
                Zdo.Set(MissedNightsKey, 0);
                UpdateMaxHealth();
            }
            // Being asleep at any moment marks the night as slept.
            if (IsSleeping() && !Zdo.GetBool(SleptKey, false)) Zdo.Set(SleptKey, true);
            bool night = EnvMan.IsNight();
            // The first call only records whether it is night, so loading in mid-night does not
            // count as a change.
            if (!m_nightStateKnown)
            {
                m_nightStateKnown = true;
                m_wasNight = night;
            }
            else if (night != m_wasNight)
            {
                m_wasNight = night;
                // At dusk the slept flag is reset to the current sleep state. At dawn, OnDawn runs
                // only if this session saw the dusk.
                if (night) { m_sawDusk = true; Zdo.Set(SleptKey, IsSleeping()); }
                else if (m_sawDusk) { m_sawDusk = false; OnDawn(); }
            }
            UpdateRestore();
            // Order matters: an expired rest ends before the rejoin check, and resting or
            // non-worker NPCs return before any rest is started.
            if (RestDone()) FinishRest();
            if (IsWaitingToJoin()) { TryJoinAfterRest(); return; } // ждёт, пока хозяин примет в отряд
            if (!IsWorker() || IsResting()) { StopSitting(); return; }
            if (IsExhausted() && BedUsable()) { StartRest(Now + TimeSpan.FromSeconds(RestSeconds).Ticks, 0L); return; }
            if (IsExhausted() && m_modeCache != VikingMode.Home) UpdateExhausted();
            else if (!IsExhausted()) StopSitting();
        }

        private void OnDawn()
        {
            if (!IsWorker()) return;
            // A bed that is usable at dawn counts as a slept night even without sleeping.
            bool slept = Zdo.GetBool(SleptKey, false) || BedUsable();
            Zdo.Set(SleptKey, false);
            int before = MissedNights();
            // Example: 0 missed nights and no sleep gives 1, unless EnduresSleeplessNight lets the
            // first night pass; the count is capped at ExhaustedNights.
            int after = slept ? 0 : Mathf.Min(before + 1, ExhaustedNights);
            if (!slept && before == 0 && EnduresSleeplessNight()) after = 0;
            // No change means no health update and no message.
            if (after == before) return;
            Zdo.Set(MissedNightsKey, after);
            UpdateMaxHealth();
            // Loyalty drops only when the count goes up.
            if (after > before) ChangeLoyalty(-3); // выспавшийся не думает об уходе
            if (after == 0) MessageOwner("$vnpc_reply_rested", false);
            else MessageOwner(after >= ExhaustedNights ? "$vnpc_reply_exhausted" : "$vnpc_reply_no_sleep", false);
        }

        private void UpdateExhausted()
        {
            StopWork();
            // The NPC sits near its base, or its home if it has no base, or else where it stands.
            Vector3 place = HasBase() ? BasePosition : HasHome() ? HomePosition : transform.position;
            if (IsDefending() || BaseAI.HaveEnemyInRange(m_character, transform.position, 12f))
            {
                StopSitting(); // враг полез под нос — снова в строй, без пауз на сон
                m_sitBlockedUntil = Time.time + 10f;
                return;
            }
            // It sits only when within 6 units on the horizontal plane and once m_sitBlockedUntil
            // has passed.
            if (!m_exhaustedSitting && Time.time > m_sitBlockedUntil && Utils.DistanceXZ(transform.position, place) < 6f)
            {
                m_exhaustedSitting = true;
                m_ai.StopMoving();
                m_zanim.SetBool("emote_sit", true);
            }
        }

        private bool IsSittingExhausted()
        {
            return m_exhaustedSitting;
        }

        private void StopSitting()
        {
            // The guard keeps the stop animations from being sent again when the NPC is not
            // sitting.
            if (!m_exhaustedSitting) return;
            m_exhaustedSitting = false;
            m_zanim.SetBool("emote_sit", false);
            m_zanim.SetTrigger("emote_stop");
        }

        public void OrderRest(Player player)
        {
            // The deadline is computed on the caller; RestSummons records it locally even if the
            // owner later rejects the RPC.
            long until = Now + TimeSpan.FromSeconds(RestSeconds).Ticks;
            m_nview.InvokeRPC("VNPC_Rest", player.GetPlayerID(), until);
            RestSummons.Add(player, Zdo.m_uid, until);
        }

        private void RPC_Rest(long sender, long playerId, long until)
        {
            // Only the ZDO owner acts, only for the NPC's own owner, and only if it has a usable
            // bed.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || !BedUsable()) return;
            StartRest(until, playerId);
        }

        private void StartRest(long until, long joinPlayerId)
        {
            // Setting JoinAfterRestKey to 0 means the NPC goes home with no rejoin afterwards.
            Zdo.Set(RestUntilKey, until);
            ResetOvertime(); // свежий отдых — сверхурочные заново
            Zdo.Set(JoinAfterRestKey, joinPlayerId);
            StopSitting();
            StopWork();
            OrderGoHome(Player.GetPlayer(GetOwnerId()));
            RefreshCache();
            MessageOwner(joinPlayerId != 0L ? "$vnpc_reply_rest_join" : "$vnpc_reply_rest", false);
        }

        private void FinishRest()
        {
            Zdo.Set(RestUntilKey, 0L);
            Zdo.Set(MissedNightsKey, 0);
            Zdo.Set(SleptKey, true); // на эту ночь в глазах штрафа он уже выспался
            UpdateMaxHealth();
            WakeUp();
            // With a rejoin pending, TryJoinAfterRest sends its own message instead.
            if (Zdo.GetLong(JoinAfterRestKey, 0L) == 0L) MessageOwner("$vnpc_reply_rested", false);
        }

        // Проснувшийся хочет обратно в отряд; нет свободного места — идёт домой.
        // Хозяина нет в мире — стоит на месте и ждёт.
        private void TryJoinAfterRest()
        {
            Player player = Player.GetPlayer(Zdo.GetLong(JoinAfterRestKey, 0L));
            // The key is kept while the player is missing, so the NPC tries again on later ticks.
            if (player == null)
            {
                if (m_modeCache != VikingMode.Stay) { HoldAt(VikingMode.Stay, transform.position); RefreshCache(); }
                return;
            }
            // The key is cleared before the slot check, so each rest gives a single rejoin
            // attempt.
            Zdo.Set(JoinAfterRestKey, 0L);
            if (!HasCompanionSlot(player))
            {
                MessageOwner("$vnpc_reply_rest_squad_full", false);
                OrderGoHome(player);
                RefreshCache();
                return;
            }
            BecomeCompanion(player);
            // Teleports only when more than 30 units away and CanTeleportTo allows it.
            if (Vector3.Distance(player.transform.position, transform.position) > 30f && CanTeleportTo(player))
                MoveTo(PointNear(player.transform.position, player.transform.rotation, UnityEngine.Random.Range(-1.5f, 1.5f), -1.5f));
            MessageOwner("$vnpc_reply_joined", false);
        }

        // Зов хозяина будит отдыхающего и ведёт его к указанной точке.
        private void RPC_Summon(long sender, long playerId, Vector3 position)
        {
            // Only the owner that is waiting to be rejoined after rest can summon the NPC.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || Zdo.GetLong(JoinAfterRestKey, 0L) != playerId) return;
            WakeUp();
            Zdo.Set(GoingHomeKey, false);
            Zdo.Set(PortalPendingKey, true);
            Zdo.Set(PortalPosKey, position);
            m_portalHoldTime = 0f;
            MoveTo(position);
        }

        public void DebugSetSleepless(Player player, int nights)
        {
            m_nview.InvokeRPC("VNPC_SetSleepless", player.GetPlayerID(), nights);
        }

        private void RPC_SetSleepless(long sender, long playerId, int nights)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) return;
            // Debug input is clamped to the range 0 to ExhaustedNights.
            Zdo.Set(MissedNightsKey, Mathf.Clamp(nights, 0, ExhaustedNights));
            UpdateMaxHealth();
            RefreshCache();
        }

        private void ClearSleep()
        {
            Zdo.Set(MissedNightsKey, 0);
            Zdo.Set(RestUntilKey, 0L);
            Zdo.Set(JoinAfterRestKey, 0L);
            Zdo.Set(SleptKey, false);
            StopSitting();
        }

        private string SleepLine()
        {
            int nights = MissedNights();
            if (nights == 0) return null;
            // Invariant culture keeps the decimal point the same in every locale.
            string power = SleepFactor().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return $"<color=orange>{"$vnpc_sleepless"}: {nights} ({"$vnpc_power"} ×{power})</color>";
        }

        // --- Плавный разворот шага ---

        internal void SmoothStep(ref Vector3 dir)
        {
            Vector3 want = new Vector3(dir.x, 0f, dir.z);
            // A near-zero horizontal direction is left unchanged.
            if (want.sqrMagnitude < 0.0001f) return;
            want.Normalize();
            float dt = Time.time - m_smoothAt;
            m_smoothAt = Time.time;
            if (m_ai.GetTargetCreature() != null || dt > 0.3f || m_smoothDir.sqrMagnitude < 0.5f ||
                m_character.IsSwimming() == true)
            {
                m_smoothDir = want; // бой, разрыв истории, старт или вода — без плавности
                return;
            }
            Vector3 vel = m_character.GetVelocity();
            vel.y = 0f;
            // The turn rate in radians per second is at least 2π; at a speed of 7 it is 7 / 0.35 =
            // 20.
            float rate = Mathf.Max((float)(2.0 * Math.PI), vel.magnitude / 0.35f); // на бегу поворачивает быстрее
            // The turn step uses the longer of the real gap and the frame time; the vertical part
            // of dir is kept.
            m_smoothDir = Vector3.RotateTowards(m_smoothDir, want, rate * Mathf.Max(dt, Time.deltaTime), 0f);
            dir = new Vector3(m_smoothDir.x, dir.y, m_smoothDir.z);
        }

        // --- Крадётся за крадущимся игроком ---

        internal static bool IsSneakingViking(Character character) => s_sneaking.Contains(character);

        private void UpdateSneak()
        {
            bool busy = m_ai.GetTargetCreature() != null || IsDowned() || IsFleeing();
            bool wants = !busy && WantsToSneak();
            if (wants != m_sneakWanted)
            {
                m_sneakWanted = wants;
                // A random delay of 0.15 to 0.8 seconds keeps NPCs from all crouching or standing
                // in the same frame.
                m_sneakSwitchAt = Time.time + UnityEngine.Random.Range(0.15f, 0.8f);
            }
            // When busy, the switch happens at once without waiting for the delay.
            if (m_sneaking != m_sneakWanted && (Time.time >= m_sneakSwitchAt || busy)) SetSneaking(m_sneakWanted);
        }

        private bool WantsToSneak()
        {
            if (!IsHired() || IsTrader() || m_assault || IsBusy() || IsWorking() || IsFieldWorking() || m_character.IsSwimming() == true)
                return false;
            switch (GetMode())
            {
                case VikingMode.Follow:
                case VikingMode.Formation:
                    GameObject target = m_ai.GetFollowTarget();
                    Player player = target != null ? target.GetComponent<Player>() : null;
                    // The NPC sneaks only behind a crouching, non-downed player who is closer than
                    // 40 units.
                    return player != null && player.IsCrouching() == true && !PlayerDowned.IsDowned(player)
                        && Vector3.Distance(player.transform.position, transform.position) < 40f;
                default:
                    return false;
            }
        }

        private void SetSneaking(bool on)
        {
            m_sneaking = on;
            // The shared set is what IsSneakingViking checks.
            if (on) s_sneaking.Add(m_character);
            else s_sneaking.Remove(m_character);
            m_zanim.SetBool("crouching", on);
        }
    }
}
