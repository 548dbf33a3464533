/*
 * Covers several NPC behaviours: medic sleep shifts and emergency wake-ups, coin-paid upgrades to
 * a miner's search radius, the mood model, and movement toward goals with layered navigation
 * fallbacks. Many checks keep a result in a field with a Time.time deadline, so repeated calls in
 * between return the cached value. UpdateMood runs every 6 s for hired non-traders. It moves the
 * ZDO mood one step toward MoodTarget, then runs moping, duets and wages on the same cadence.
 * DriveMovement hands control to the first active driver; otherwise it travels through Approach,
 * which tries a door route, unsticking, path memory, stairs, the nav map, the AI's own MoveTo and
 * finally a direct walk.
 */
using System;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        /// <summary>
        /// Returns true when the interaction was used up. A bandage attempt on the player comes
        /// first. Only if that does nothing and this NPC is itself bleeding does it stop its own
        /// bleeding and show the center message. False means nothing was done.
        /// </summary>
        internal bool TryMedicalInteract(Player player)
        {
            if (!Plugin.MedicalSystem.Value || !IsWorker() || player == null) return false;
            if (TryPlayerBandage(player)) return true;
            if (!IsBleeding()) return false;
            StopBleeding();
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_bleeding_stopped " + GetNameToken());
            return true;
        }

        // «Свой» среди знахарей: та же компания (или у обоих есть база)
        // и тот же пост.
        private bool IsFellowMedic(VikingNpc npc) =>
            (npc != null && npc.m_nview.IsValid() && npc.IsHired() && npc.HasJob(VikingJob.Medic) &&
             npc.GetJob() != VikingJob.Guard && npc.HasDestination() &&
             (npc.GetOwnerId() == GetOwnerId() || (HasBase() && npc.HasBase())) &&
             SameGuardPost(npc));

        // Один знахарь отдыхает в обычное время сна. Двое и больше делят
        // сутки: дневная смена спит ночью, ночная — днём. Срочный пациент
        // или враг в поселении поднимают всех.
        private bool MedicSleepTime()
        {
            // Refreshed before the emergency checks, so shift assignment stays current even while
            // an urgent patient or enemy overrides sleep.
            UpdateMedicShift();
            if (UrgentPatient() || EnemyInSettlement()) return false;
            // A count of 0 or 1 (including when this NPC did not qualify for the list) falls back
            // to the normal bed time.
            if (m_medicCount < 2) return IsBedTime();
            // With 3 medics, the night-shift one sleeps whenever EnvMan says it is not night,
            // while the two day-shift ones follow IsBedTime.
            return m_medicNightShift ? !EnvMan.IsNight() : IsBedTime();
        }

        /// <summary>
        /// True for any medic whose active job isn't Guard and who is neither resting nor inside
        /// its sleep window, so a day-shift medic in daylight also returns true.
        /// </summary>
        private bool IsMedicOnNightDuty() =>
            HasJob(VikingJob.Medic) && GetJob() != VikingJob.Guard &&
            !IsResting() && !MedicSleepTime();

        // Враждебный монстр в поселении (радиус базы, без базы — 30 м от
        // центра работ). Проверка раз в 3 с.
        private bool EnemyInSettlement()
        {
            // Between refreshes the previous flag is returned unchanged.
            if (Time.time < m_enemyInSettlementAt) return m_enemyInSettlement;
            m_enemyInSettlementAt = Time.time + 3f;
            Vector3 center = WorkCenter;
            // With a base the radius is MyRadius; without one it is a fixed 30 m around
            // WorkCenter.
            float radius = HasBase() ? MyRadius : 30f;
            // Counts a living, untamed non-player non-viking with MonsterAI that is hostile to
            // this NPC's character and not ignored. Distance is measured on XZ only, so height
            // differences don't matter.
            m_enemyInSettlement = global::Character.GetAllCharacters().Any(c =>
                c != null && !c.IsDead() && !c.IsPlayer() && !IsViking(c) && !c.IsTamed() &&
                c.GetBaseAI() is MonsterAI && BaseAI.IsEnemy(m_character, c) &&
                !IgnoredCreatures.IsIgnored(c) &&
                Utils.DistanceXZ(c.transform.position, center) < radius);
            return m_enemyInSettlement;
        }

        // Знахари с общим постом: совы впереди, затем по Uid. При двоих и
        // больше первая половина состава — ночная смена. Пересчёт раз в 10 с.
        private void UpdateMedicShift()
        {
            if (Time.time < m_medicShiftAt) return;
            m_medicShiftAt = Time.time + 10f;
            // The list can include this NPC itself when it passes IsFellowMedic. If it doesn't,
            // IndexOf gives -1 and the NPC lands on day shift.
            var medics = All.Where(IsFellowMedic).OrderBy(npc => npc.HasTrait(VikingTrait.NightOwl) ? 0 : 1).ThenBy(npc => npc.Uid).ToList();
            int index = medics.IndexOf(this);
            // Integer halving decides the night shift. 5 medics give 5/2 = 2, so indices 0 and 1
            // work nights and 2..4 work days. 2 or 3 medics give only index 0 on nights.
            bool night = medics.Count >= 2 && index >= 0 && index < medics.Count / 2;
            // Logs only when the shift or the headcount changed since the last recount.
            if (night != m_medicNightShift || medics.Count != m_medicCount)
                Plugin.Log.LogInfo($"Знахарь {GetDisplayName()}: {(medics.Count < 2 ? "один, встаёт к срочным" : night ? "ночная смена" : "дневная смена")} (знахарей {medics.Count})");
            // Read by MedicSleepTime until the next recount, 10 s later.
            m_medicCount = medics.Count;
            m_medicNightShift = night;
        }

        // Срочный вызов: кто-то из нанятых на том же посту истекает кровью
        // или лежит без сознания. Кеш на 3 с.
        private bool UrgentPatient()
        {
            if (Time.time < m_urgentPatientAt) return m_urgentPatient;
            m_urgentPatientAt = Time.time + 3f;
            // Excludes this NPC, so a medic's own bleeding doesn't count as an urgent call for it.
            m_urgentPatient = All.Any(npc =>
                npc != this && npc != null && npc.m_nview.IsValid() && npc.IsHired() &&
                (npc.IsBleeding() || npc.IsDowned()) && SameGuardPost(npc));
            return m_urgentPatient;
        }

        // Бонус радиуса поиска Копателя: прокачивается за монеты
        // (вложения переживают смену работы).
        private int SearchBonus => HasJob(VikingJob.Miner) ? StoredSearchBonus : 0;
        /// <summary>
        /// The bonus stays stored in the ZDO regardless of job. SearchBonus counts it only while
        /// the NPC is a Miner.
        /// </summary>
        private int StoredSearchBonus => m_nview.IsValid() ? Zdo.GetInt(SearchBonusKey, 0) : 0;
        /// <summary>
        /// Uses the stored bonus even outside the Miner job. Example: ZoneRadius 20, FarWorkRadius
        /// 40 and a bonus of 10 give max(20, 40) + 10 = 50 m.
        /// </summary>
        internal float MinerSearchRadius() => Mathf.Max(ZoneRadius, Plugin.FarWorkRadius.Value) + StoredSearchBonus;

        /// <summary>
        /// Reads the shared ZDO flag written by UpdateMinerIdle rather than the local timer, so
        /// every peer sees the same state.
        /// </summary>
        private bool MinerIdle() => m_nview.IsValid() && HasJob(VikingJob.Miner) && Zdo.GetBool(MinerIdleKey, false);

        // «Без работы» = Копатель работает, но без добычи и без задачи
        // (кроме сидения), кирка при нём — подряд 10 с.
        private void UpdateMinerIdle()
        {
            // The missing-pickaxe problem is excluded, so a miner held up by a missing pickaxe is
            // not treated as idle.
            bool idle = IsWorking() && HasJob(VikingJob.Miner) && m_prey == null &&
                (m_task == null || m_task.Kind == TaskKind.Sit) && m_workProblem != "$vnpc_problem_no_pickaxe";
            // -1 marks "not idle". The first idle call stamps the start time and any non-idle call
            // clears it.
            if (!idle)
                m_minerIdleSince = -1f;
            else if (m_minerIdleSince < 0f)
                m_minerIdleSince = Time.time;
            // Example: idle continuously from t = 100 makes the flag true from t = 110. A single
            // non-idle update restarts the 10 s count.
            bool value = idle && Time.time - m_minerIdleSince >= 10f;
            // Written only when it differs from the stored flag, so a steady state causes no ZDO
            // writes.
            if (value != Zdo.GetBool(MinerIdleKey, false))
                Zdo.Set(MinerIdleKey, value);
        }

        // Пункт диалога: расширить радиус поиска за монеты
        private VikingDialog.Option ExpandSearchOption(Player player)
        {
            // Cost, step and cap all come from plugin config values each time the dialog is built.
            int cost = Plugin.MinerSearchCost.Value;
            int step = Plugin.MinerSearchStep.Value;
            // Disabled once another step would pass the cap. Example: bonus 20, step 10, max 30
            // still allows one step; bonus 30 would reach 40 > 30 and is refused.
            if (StoredSearchBonus + step > Plugin.MinerSearchMax.Value)
                return new VikingDialog.Option("$vnpc_opt_expand_search ($vnpc_reason_search_max)", false, null);
            // When the player can't afford it, the option is shown disabled but still carries the
            // ExpandSearch callback.
            bool affordable = CountCoins(player) >= cost;
            return new VikingDialog.Option($"$vnpc_opt_expand_search — +{step} $vnpc_m, {cost} $vnpc_coins" + (affordable ? "" : " ($vnpc_reason_no_coins)"),
                affordable, () => ExpandSearch(player));
        }

        private string MinerIdleLine()
        {
            // FarRadius rounded to whole meters. Random.Range with ints excludes the upper bound,
            // so the bored line index is 1..4.
            int search = Mathf.RoundToInt(FarRadius);
            return $"<color=#ffd080>«$vnpc_miner_bored_{UnityEngine.Random.Range(1, 5)}»</color>\n$vnpc_search_radius: {search} $vnpc_m";
        }

        private void ExpandSearch(Player player)
        {
            int cost = Plugin.MinerSearchCost.Value;
            // Ownership, idle state and the cap are checked again at click time, because they may
            // have changed since the option was built.
            if (!IsOwnedBy(player) || !MinerIdle() || StoredSearchBonus + Plugin.MinerSearchStep.Value > Plugin.MinerSearchMax.Value) return;
            if (CountCoins(player) < cost)
            {
                player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$vnpc_msg_need_coins"), cost));
                return;
            }
            // Coins are taken from the clicking player's inventory before the RPC. A cost of 0
            // skips removal entirely.
            if (cost > 0) ((Humanoid)player).GetInventory().RemoveItem("$item_coins", cost);
            // Passes the payer's id so the handler can compare it with the NPC's owner.
            m_nview.InvokeRPC("VNPC_ExpandSearch", new object[] { player.GetPlayerID() });
        }

        private void RPC_ExpandSearch(long sender, long playerId)
        {
            // Applies only on the network owner of the NPC, and only if the paying player is the
            // NPC's owner.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) return;
            // Clamped to the configured maximum, so a repeated request cannot pass it.
            int bonus = Mathf.Min(StoredSearchBonus + Plugin.MinerSearchStep.Value, Plugin.MinerSearchMax.Value);
            Zdo.Set(SearchBonusKey, bonus, false);
            // Clears the idle flag and timer so the miner must be idle for 10 s again before the
            // upgrade is offered anew.
            Zdo.Set(MinerIdleKey, false);
            m_minerIdleSince = -1f;
            // Zeroing these timestamps lets the checks they gate run on the next update with the
            // larger radius.
            m_farSearchAt = 0f;
            m_seatWorkCheckAt = 0f;
            // Sent to every peer. The integer range gives phrase index 1..5.
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_say_expand_{UnityEngine.Random.Range(1, 6)}" });
        }

        // --- Настроения ---

        // Настроение 0..100 (по умолчанию 60): раз в 6 с у владельца
        // сдвигается не больше чем на 1 к целевому значению.
        public float Mood() =>
            m_nview == null || !m_nview.IsValid() ? MoodStart : Zdo.GetFloat(MoodKey, MoodStart);
        /// <summary>
        /// Both thresholds are off when traits are disabled, so the pace and damage factors then
        /// stay neutral.
        /// </summary>
        private bool InGoodMood() => Plugin.TraitsEnabled.Value && Mood() >= MoodGood;
        private bool InBadMood() => Plugin.TraitsEnabled.Value && Mood() <= MoodBad;
        /// <summary>
        /// The deadline is stored in DateTime ticks and compared with Now. A stored 0 means no
        /// mope.
        /// </summary>
        private bool IsMoping() => m_nview != null && m_nview.IsValid() && Now < Zdo.GetLong(MopeUntilKey, 0);

        /// <summary>
        /// Ignored unless this peer owns the NPC, traits are enabled and the NPC is hired. The
        /// result is clamped, so 97 + 5 stores 100.
        /// </summary>
        private void ChangeMood(float delta)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !Plugin.TraitsEnabled.Value || !IsHired())
                return;
            Zdo.Set(MoodKey, Mathf.Clamp(Mood() + delta, 0f, 100f));
        }

        // Темп работы (множитель времени): в хорошем настроении быстрее,
        // в плохом медленнее. Урон меняется только у спутников.
        private float MoodPace() => IsMoping() ? 1f : InGoodMood() ? 0.87f : InBadMood() ? 1.25f : 1f;
        /// <summary>
        /// Only companions are affected: 1.05 in a good mood, 0.9 in a bad one, otherwise 1.
        /// </summary>
        internal float MoodDamageFactor() => IsCompanion() ? InGoodMood() ? 1.05f : InBadMood() ? 0.9f : 1f : 1f;

        /// <summary>
        /// SayLater keeps entries in ascending time order. Each call speaks at most one line, the
        /// head, and only once its time has come.
        /// </summary>
        private void UpdateSayQueue()
        {
            if (m_sayQueue.Count == 0 || Time.time < m_sayQueue[0].Item2) return;
            Say(m_sayQueue[0].Item1);
            m_sayQueue.RemoveAt(0);
        }

        private void UpdateMood()
        {
            // The 6 s throttle starts counting only after the hired and non-trader checks pass.
            if (!IsHired() || IsTrader() || Time.time < m_moodAt) return;
            m_moodAt = Time.time + 6f;
            m_moodTarget = MoodTarget();
            float mood = Mood();
            // At most one point per 6 s step. Example: mood 60 with target 75 becomes 61, so
            // reaching 75 takes 15 steps, about 90 s. Differences of 0.01 or less are not written.
            float delta = Mathf.Clamp(m_moodTarget - mood, -1f, 1f);
            if (Mathf.Abs(delta) > 0.01f)
                Zdo.Set(MoodKey, Mathf.Clamp(mood + delta, 0f, 100f));
            // Moping, duets and wages share this 6 s cadence and run only when the throttle lets
            // the mood update through.
            UpdateMope();
            UpdateDuets();
            UpdateWages();
        }

        /// <summary>
        /// Builds an additive score from a base of 60 and clamps it to 0..100. Example: a Cheerful
        /// worker with a usable bed, in daytime, who drank today, with food needs off: 60 + 10 + 5
        /// + 10 = 85.
        /// </summary>
        private float MoodTarget()
        {
            float target = 60f;
            if (HasTrait(VikingTrait.Cheerful)) target += 10f;
            if (HasTrait(VikingTrait.Grumpy)) target -= 5f;
            // Bed, warmth, mead and food count only for workers.
            if (IsWorker())
            {
                // без пригодной кровати — ворчит
                target += BedUsable() ? 5f : -10f;
                // Only at night: +5 with warmth, -10 without.
                if (EnvMan.IsNight()) target += HasWarmth() ? 5f : -10f;
                // Drinking today gives +10. Otherwise -15 applies once the dry days reach this
                // NPC's limit from MeadDryDaysFor.
                if (DrankToday()) target += 10f;
                else if (DaysWithoutMead() >= MeadDryDaysFor()) target -= 15f;
                if (Plugin.FoodNeeds.Value)
                {
                    if (AteToday()) target += 5f; // поели — спокойнее
                    else if (DaysWithoutFood() >= 1) target -= 15f; // день без еды
                }
            }
            // The remaining modifiers apply to every hired non-trader, worker or not.
            if (IsSleepDeprived()) target -= 15f;
            if (m_cheerNear) target += 10f;
            if (m_friendNear) target += 5f;
            if (m_rivalNear) target -= 5f;
            // A loner pace below 1 adds 5, above 1 subtracts 10, and exactly 1 adds nothing.
            if (HasTrait(VikingTrait.Loner)) // одиночке настроение следует за его темпом
                target += m_lonerPace < 1f ? 5f : m_lonerPace > 1f ? -10f : 0f;
            // Wet weather costs 5 only when no piece is overhead.
            if (EnvMan.IsWet() && !InShelter()) target -= 5f;
            target += RainPolicyMood();
            if (StormScared()) target -= 15f;
            if (BurnedOutToday()) target -= 15f;
            if (SulkingToday()) target -= 15f;
            if (Time.time < m_inspiredUntil) target += 10f;
            if (IsDrunk()) target += 15f;
            if (IsUnhappy()) target -= 10f;
            if (OnStrike()) target -= 25f;
            if (IsDevoted()) target += 10f;
            // Companions below 30% health lose 10.
            if (IsCompanion() && m_character.GetHealthPercentage() < 0.3f) target -= 10f;
            target += FatigueMoodPenalty();
            target += SettlementMood();
            if (AfterFeast()) target += 10f;
            target += MoreTraitsMood();
            // The clamp keeps stacked bonuses or penalties inside the 0..100 mood range.
            return Mathf.Clamp(target, 0f, 100f);
        }

        // Крыша над головой: луч вверх до 30 м упирается в постройку.
        private bool InShelter()
        {
            // The static mask is built once. 0 means "not built yet", since a mask for real layers
            // is nonzero.
            if (s_pieceMaskWork == 0)
                s_pieceMaskWork = LayerMask.GetMask("piece", "piece_nonsolid");
            // The ray starts 2 m above the NPC's position and tests only piece layers up to 30 m,
            // ignoring triggers.
            return Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, 30f, s_pieceMaskWork, QueryTriggerInteraction.Ignore);
        }

        // Хандра: при настроении ниже 10 работник бросает работу на полдня
        // и время от времени жалуется; по окончании настроение не ниже 25.
        private void UpdateMope()
        {
            // Only workers mope.
            if (!IsWorker()) return;
            if (IsMoping())
            {
                // While moping, a complaint is spoken every 90–180 s at random.
                if (Time.time >= m_mopeSayAt)
                {
                    m_mopeSayAt = Time.time + UnityEngine.Random.Range(90f, 180f);
                    Say($"$vnpc_say_mope_{UnityEngine.Random.Range(1, 5)}");
                }
                return;
            }
            // срок хандры вышел: сбросить отметку и приободриться
            if (Zdo.GetLong(MopeUntilKey, 0) != 0)
            {
                Zdo.Set(MopeUntilKey, 0L);
                Zdo.Set(MoodKey, Mathf.Max(Mood(), 25f));
                Say($"$vnpc_say_mope_end_{UnityEngine.Random.Range(1, 3)}");
            }
            else if (Mood() < MoodMope && IsWorking())
            {
                // Half the day length in real seconds, or 900 s when EnvMan is missing. Converted
                // to ticks so it can be compared with Now in IsMoping.
                float halfDay = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec / 2f : 900f;
                Zdo.Set(MopeUntilKey, Now + TimeSpan.FromSeconds(halfDay).Ticks);
                // Work stops immediately, and the first complaint is delayed 60 s after the start
                // line.
                StopWork();
                m_mopeSayAt = Time.time + 60f;
                Say($"$vnpc_say_mope_start_{UnityEngine.Random.Range(1, 3)}");
            }
        }

        // Горе заразно: свои в радиусе 20 м теряют 8 очков настроения.
        private void SaddenComrades()
        {
            // Affects only NPCs this peer owns that share this NPC's owner id and are within 20 m
            // (3D distance). ChangeMood applies its own guards as well.
            foreach (var npc in All)
                if (npc != this && npc.m_nview.IsValid() && npc.m_nview.IsOwner() && npc.GetOwnerId() == GetOwnerId() &&
                    Vector3.Distance(npc.transform.position, transform.position) < 20f)
                    npc.ChangeMood(-8f);
        }

        // Фраза напарнику вдогонку, не раньше чем на 1,5 с позже
        // предыдущей в его очереди — в конец, если там уже что-то ждёт.
        private void SayLater(string token, float delay)
        {
            // Example: the queue's last line is due at 10.0, now is 9.0 and the delay is 2. The
            // time becomes max(11, 11.5) = 11.5.
            float at = Time.time + delay;
            if (m_sayQueue.Count > 0) at = Mathf.Max(at, m_sayQueue[m_sayQueue.Count - 1].Item2 + 1.5f);
            m_sayQueue.Add((token, at));
        }

        // Два НПС с одной чертой в пределах 10 м перекинутся репликой и
        // ответом; следующая попытка не раньше чем через минуту.
        private void UpdateDuets()
        {
            // Skipped while asleep, downed, fighting or with lines still queued. The timer is
            // pushed 60–120 s ahead whether or not a duet happens.
            if (Time.time < m_duetAt || IsSleeping() || IsDowned() || m_ai.GetTargetCreature() != null || m_sayQueue.Count > 0) return;
            m_duetAt = Time.time + UnityEngine.Random.Range(60f, 120f);
            // Traits are tried in this fixed order, filtered to the ones this NPC has. The first
            // trait that finds a partner and passes PlayDuet wins.
            foreach (var trait in new[] { VikingTrait.Grumpy, VikingTrait.Drunkard, VikingTrait.Lazy, VikingTrait.HardWorker, VikingTrait.Chatterbox, VikingTrait.Cheerful }.Where(HasTrait))
            {
                // The first match in All order: owned by this peer, same owner id, awake, not
                // downed, nothing queued, within 10 m.
                var partner = All.FirstOrDefault(npc => npc != this && npc.m_nview.IsValid() && npc.m_nview.IsOwner() && npc.HasTrait(trait) &&
                    npc.GetOwnerId() == GetOwnerId() && !npc.IsSleeping() && !npc.IsDowned() && npc.m_sayQueue.Count == 0 &&
                    Vector3.Distance(npc.transform.position, transform.position) < 10f);
                if (partner != null && PlayDuet(trait, partner))
                {
                    // The partner's timer is pushed too, so it won't immediately start a duet of
                    // its own.
                    partner.m_duetAt = Time.time + UnityEngine.Random.Range(60f, 120f);
                    ChangeMood(5f); // беседа радует обоих
                    partner.ChangeMood(5f);
                    break;
                }
            }
        }

        // Дуэт по черте: одна из трёх реплик и ответ на неё через 2 с.
        private bool PlayDuet(VikingTrait trait, VikingNpc partner)
        {
            // The token uses the lowercased enum name, e.g. HardWorker becomes "hardworker".
            string t = trait.ToString().ToLowerInvariant();
            switch (trait)
            {
                case VikingTrait.Drunkard: // кто-то уже пьян или наступил вечер
                    // Allowed when either NPC is drunk or the day fraction has reached
                    // EveningStart.
                    if (!IsDrunk() && !partner.IsDrunk() && !(EnvMan.instance != null && EnvMan.instance.GetDayFraction() >= EveningStart)) return false;
                    break;
                case VikingTrait.Lazy: // лентяй на перерыве сманивает работающего
                    // Needs this NPC on a lazy break and the partner working, not on a break and
                    // unwatched by its owner. The partner's own break attempt follows, and its
                    // outcome doesn't stop the duet.
                    if (!m_lazyBreak || partner.m_lazyBreak || !partner.IsWorking() || partner.OwnerWatching()) return false;
                    partner.TryLazyBreak();
                    break;
                case VikingTrait.HardWorker: // оба работают — соревнуются
                    if (!IsWorking() || !partner.IsWorking()) return false;
                    // Both get a 120 s competition window, during which DuetPace returns 0.9.
                    m_competeUntil = partner.m_competeUntil = Time.time + 120f;
                    break;
                default:
                    // Other traits need only this NPC to be working or a companion.
                    if (!IsWorking() && !IsCompanion()) return false;
                    break;
            }
            // The index is 1..3. The partner replies with the same index through its own queue, at
            // least 2 s later.
            int n = UnityEngine.Random.Range(1, 4);
            Say($"$vnpc_duet_{t}_{n}");
            partner.SayLater($"$vnpc_duet_{t}_{n}_reply", 2f);
            return true;
        }

        // В споре работники жмут чуть быстрее
        private float DuetPace() => Time.time < m_competeUntil ? 0.9f : 1f;

        // Токен настроения для подписи над головой.
        private string MoodToken()
        {
            // Strike outranks moping, and both outrank the numeric thresholds.
            if (OnStrike()) return "$vnpc_mood_strike";
            if (IsMoping()) return "$vnpc_mood_mope";
            float mood = Mood();
            return mood >= MoodGood ? "$vnpc_mood_good" : mood <= MoodBad ? "$vnpc_mood_bad" : "$vnpc_mood_ok";
        }

        private string MoodLine()
        {
            // null means no mood line is shown.
            if (!Plugin.TraitsEnabled.Value || !IsHired() || IsTrader()) return null;
            float mood = Mood();
            // Orange for moping, strike or bad mood, green for good mood, white otherwise.
            string color = IsMoping() || OnStrike() || mood <= MoodBad ? "#ff9060" : mood >= MoodGood ? "#90ff90" : "#ffffff";
            return $"<color={color}>$vnpc_mood: {Mathf.RoundToInt(mood)} — {MoodToken()}</color>";
        }

        private string TraitName(VikingTrait trait)
        {
            // A Native NPC shows its recorded biome. 0 means none recorded yet and falls back to
            // the plain trait token.
            if (trait == VikingTrait.Native && m_nview != null && m_nview.IsValid())
            {
                int biomeValue = Zdo.GetInt(NativeBiomeKey, 0);
                if (biomeValue != 0) return TraitToken(trait) + ": $biome_" + ((Heightmap.Biome)biomeValue).ToString().ToLowerInvariant();
            }
            return TraitToken(trait);
        }

        // Родной биом запоминается владельцем при первой проверке;
        // проверка раз в 5 с.
        private bool InNativeBiome()
        {
            // Without a WorldGenerator the check returns false and nothing is recorded.
            if (!HasTrait(VikingTrait.Native) || WorldGenerator.instance == null) return false;
            if (Time.time >= m_biomeCheckAt)
            {
                m_biomeCheckAt = Time.time + 5f;
                int homeValue = Zdo.GetInt(NativeBiomeKey, 0);
                // Only the owner records the home biome, at the first check. Other peers keep
                // getting false until the value appears in the ZDO.
                if (homeValue == 0 && m_nview.IsOwner())
                {
                    homeValue = (int)WorldGenerator.instance.GetBiome(transform.position);
                    Zdo.Set(NativeBiomeKey, homeValue, false);
                }
                // The result is cached for 5 s.
                m_inNativeBiome = homeValue != 0 && (int)WorldGenerator.instance.GetBiome(transform.position) == homeValue;
            }
            return m_inNativeBiome;
        }

        private bool AnimalsNear()
        {
            // Only AnimalLovers check. It looks for a living, tamed non-player non-viking within
            // 12 m (3D), cached for 6 s.
            if (!HasTrait(VikingTrait.AnimalLover)) return false;
            if (Time.time >= m_animalsCheckAt)
            {
                m_animalsCheckAt = Time.time + 6f;
                Vector3 pos = transform.position;
                m_animalsNear = global::Character.GetAllCharacters().Any(other =>
                    other != null && other.IsTamed() && !other.IsPlayer() && !other.IsDead() && !IsViking(other) && Vector3.Distance(other.transform.position, pos) < 12f);
            }
            return m_animalsNear;
        }

        private float MoreTraitsPace()
        {
            // Factors multiply. Example: native biome plus JackOfAllTrades with two jobs gives
            // 0.87 × 0.9 = 0.783 before the other pace terms.
            float factor = 1f;
            if (InNativeBiome()) factor *= 0.87f;
            if (HasTrait(VikingTrait.JackOfAllTrades) && GetJobs().Count >= 2) factor *= 0.9f;
            if (HasTrait(VikingTrait.AnimalLover) && m_activeJob == VikingJob.Keeper) factor *= 0.75f;
            return factor * TraitsPace() * ApprenticePace() * MasteryPace() * PrestigePace();
        }

        /// <summary>
        /// Being in the native biome raises damage by 15% on top of the other damage factors.
        /// </summary>
        private float MoreTraitsDamage() => (InNativeBiome() ? 1.15f : 1f) * TraitsDamage() * CombatTacticsDamage() * SharpenFactor() * PrestigeFactor();

        /// <summary>
        /// Native biome and nearby animals each add 5 to the other mood terms.
        /// </summary>
        private float MoreTraitsMood() => (InNativeBiome() ? 5f : 0f) + (AnimalsNear() ? 5f : 0f) + TraitsMood() + HomeMood() + SeaMood() + AuroraMood();
        /// <summary>
        /// No control while targeting a creature, busy or downed. Otherwise true if any driver or
        /// travel need is active; NeedsTravel's outputs are discarded here.
        /// </summary>
        public bool WantsMovementControl()
        {
            if (m_ai.GetTargetCreature() != null || IsBusy() || IsDowned()) return false;
            return WantsAssaultMovement() || WantsHealerMovement() || WorkerCallActive ||
                   m_lootTarget != null || m_task != null ||
                   NeedsTravel(out _, out _);
        }

        /// <summary>
        /// Path tracking and door closing come before the early return, so they also happen during
        /// combat or while busy.
        /// </summary>
        public void DriveMovement(float dt)
        {
            // запоминать пройденный путь
            if (SmartNavigation.Enabled && IsHired()) NavMemory.Track(m_character);
            // двери за собой закрываются при любом занятии
            CloseDoorsBehind();
            // Fleeing also blocks driving here, although WantsMovementControl doesn't check it.
            if (m_ai.GetTargetCreature() != null || IsBusy() || IsDowned() || IsFleeing()) return;
            // Short-circuit priority: assault, healer, worker call, loot, then work. The first
            // that acts ends the frame.
            if (DriveAssault(dt) || DriveHealer(dt) || DriveWorkerCall(dt) || DriveLoot(dt) || DriveWork(dt)) return;
            if (NeedsTravel(out var goal, out var reach))
            {
                // The key is this NPC itself, so Approach keeps its progress and stuck state
                // across travel frames.
                Approach(goal, goal, reach, dt, this, ArriveHeight);
                // застрял: телепорт к цели, если разрешён, иначе сброс счёта
                if (IsStuck())
                {
                    // If teleport is disallowed or fails within min(reach, 1.5) m, the stuck
                    // counter is reset and walking resumes.
                    if (!AnchorTeleportAllowed(goal) ||
                        !TeleportNear(goal, Mathf.Min(reach, 1.5f)))
                        m_approachStuck = 0f;
                }
            }
        }

        // Сближение с точкой surface на дистанцию reach по XZ (по высоте —
        // до reachUp вверх и 1.8 м вниз). Перебирает дверной маршрут, память
        // пути, лестницы, карту и прямой ход; true — уже на месте.
        private bool Approach(Vector3 goal, Vector3 surface, float reach, float dt, object key, float reachUp = ArriveHeight)
        {
            // новая цель: сбросить прогресс и застревание
            if (!object.Equals(key, m_approachKey))
            {
                // Keys are compared with object.Equals, so passing the same key keeps the earlier
                // progress.
                m_approachKey = key;
                m_approachBest = float.MaxValue;
                m_approachStuck = 0f;
                m_approachBestPos = transform.position;
            }
            // Arrival needs XZ distance within reach and a height gap below reachUp upward and
            // below ArriveHeight downward.
            float dist = Utils.DistanceXZ(surface, transform.position);
            float dy = surface.y - transform.position.y;
            if (dist <= reach && dy < reachUp && dy > -ArriveHeight)
            {
                m_approachStuck = 0f;
                NoteMove(MoveNote.Arrived, goal, key);
                return true;
            }
            m_moveGoal = goal;
            m_moveGoalAt = Time.time;
            // The door route is tried only when NavMap has no map for this position and goal.
            if (NavMap.For(transform.position, goal) == null && DriveDoorRoute(goal, dt))
            {
                // проход через дверь не считается застреванием
                m_approachBest = dist;
                m_approachStuck = 0f;
                NoteMove(MoveNote.Door, goal, key);
                return false;
            }
            // Progress must beat the best distance by 0.3 m. Example: best 10, now 9.8 adds dt to
            // the stuck time, while 9.6 resets it.
            if (dist < m_approachBest - 0.3f)
            {
                // продвинулись — счёт застревания заново
                m_approachBest = dist;
                m_approachStuck = 0f;
                m_approachBestPos = transform.position;
            }
            else m_approachStuck += dt;
            OpenDoorsTowards(goal);
            // Runs when more than 6 m away on XZ.
            bool run = dist > 6f;
            Vector3 toGoal = goal - transform.position;
            toGoal.y = 0f;
            // When unsticking moves the NPC this frame, no other method runs.
            if (Unstick(toGoal))
            {
                NoteMove(m_steppingBack ? MoveNote.StepBack : MoveNote.Scrape, goal, key);
                return false;
            }
            // цель примерно на той же высоте
            bool sameColumn = Mathf.Abs(goal.y - transform.position.y) < 1.2f;
            // LineClear is re-evaluated every 0.75 s or when the key changes.
            if (Time.time >= m_modeCheckAt || !object.Equals(key, m_modeKey))
            {
                m_modeCheckAt = Time.time + 0.75f;
                m_modeKey = key;
                m_modeDirect = LineClear(goal, key);
            }
            // A direct walk needs a similar height, a distance under NearDistance, and either a
            // clear line or an open 1.5 s window from a recent AI move.
            bool direct = sameColumn && toGoal.magnitude < NearDistance &&
                          (Time.time < m_directUntil || m_modeDirect);
            // на той же высоте, но не напрямую — сначала память пути
            if (SmartNavigation.Enabled && !direct && sameColumn &&
                FollowMemory(goal, run))
            {
                NoteMove(Time.time < m_jumpedAt + 1f ? MoveNote.Jump : MoveNote.Memory, goal, key);
                return false;
            }
            // цель выше или ниже — запомненные лестницы
            if (SmartNavigation.Enabled && Mathf.Abs(goal.y - transform.position.y) >= 1.8f &&
                FollowStairs(goal, run))
            {
                NoteMove(MoveNote.Stairs, goal, key);
                return false;
            }
            // другая высота без лестниц — память пути
            if (SmartNavigation.Enabled && !direct && !sameColumn &&
                FollowMemory(goal, run))
            {
                NoteMove(Time.time < m_jumpedAt + 1f ? MoveNote.Jump : MoveNote.Memory, goal, key);
                return false;
            }
            // карта проходимости
            if (!direct && FollowNavMap(goal, surface, reach, reachUp, run))
            {
                NoteMove(MoveNote.Path, goal, key);
                return false;
            }
            // штатное движение ИИ; удачное на той же высоте включает прямой ход
            if (!direct && MoveToFn(m_ai, dt, goal, 0.2f, run) && sameColumn)
            {
                direct = true;
                m_directUntil = Time.time + 1.5f;
            }
            // Very short vectors are skipped, to avoid moving toward a zero direction.
            if (direct && toGoal.sqrMagnitude > 0.01f)
                 m_ai.MoveTowards(toGoal, run);
            // The note prefers Jump within 1 s of a jump, then Stuck past StuckSeconds, then
            // Direct or Bypass.
            NoteMove(Time.time < m_jumpedAt + 1f ? MoveNote.Jump : m_approachStuck > StuckSeconds ? MoveNote.Stuck : direct ? MoveNote.Direct : MoveNote.Bypass, goal, key);
            return false;
        }

        // Путь по памяти пройденных мест: план не чаще раза в секунду,
        // после неудачи к той же цели — пауза 3 с.
        private bool FollowMemory(Vector3 goal, bool run)
        {
            // A goal counts as new when it is more than 1 m on XZ from the last planned one.
            Vector3 pos = transform.position;
            bool newGoal = Utils.DistanceXZ(goal, m_memoryGoal) > 1f;
            // After a failure the same goal is refused for 3 s. A new goal skips that wait.
            if (!newGoal && Time.time < m_memoryFailUntil) return false;
            // Replans when there is no path, the replan time has passed, or the goal changed.
            if (m_memoryPath.Count == 0 || Time.time >= m_memoryPlanAt || newGoal)
            {
                if (NavMemory.PlanBusy)
                {
                    // планировщик занят: ждать, если идти пока некуда
                    if (m_memoryPath.Count == 0 || newGoal) return true;
                }
                else
                {
                    m_memoryPlanAt = Time.time + MemoryReplanSeconds;
                    m_memoryGoal = goal;
                    m_memoryIndex = 0;
                    // FindPath fills m_memoryPath. On failure the path is cleared so the index
                    // can't point into stale data.
                    if (!NavMemory.FindPath(pos, goal, pos.y, m_memoryPath))
                    {
                        m_memoryPath.Clear();
                        m_memoryFailUntil = Time.time + 3f;
                        return false;
                    }
                }
            }
            // Skips waypoints within 0.6 m but never goes past the last one.
            while (m_memoryIndex < m_memoryPath.Count - 1 && Utils.DistanceXZ(pos, m_memoryPath[m_memoryIndex]) < 0.6f)
                m_memoryIndex++;
            Vector3 dir = m_memoryPath[m_memoryIndex] - pos;
            dir.y = 0f;
            // Returning false at the final waypoint lets the caller fall through to the next
            // method.
            if (dir.sqrMagnitude < 0.01f) return false;
            // Runs when the final goal is more than 6 m away, even if the caller asked to walk.
            m_ai.MoveTowards(dir.normalized, Utils.DistanceXZ(goal, pos) > 6f || run);
            return true;
        }

        // Маршрут по запомненным переходам между уровнями: план раз в 5 с;
        // дольше 40 с в пути — бросить и 20 с не пытаться.
        private bool FollowStairs(Vector3 goal, bool run)
        {
            Vector3 pos = transform.position;
            // Blocks new attempts while an abandoned route is in its 20 s cooldown. m_stairSince
            // is still old then, so the elapsed time exceeds 40 s.
            if (Time.time - m_stairSince > 40f && Time.time < m_stairPlanAt) return false;
            if (m_stairRoute.Count == 0 || Time.time >= m_stairPlanAt)
            {
                m_stairPlanAt = Time.time + 5f;
                m_stairIndex = 0;
                // The start time resets only when beginning a fresh route, so 5 s replans don't
                // extend the 40 s limit.
                if (m_stairRoute.Count == 0) m_stairSince = Time.time;
                if (!NavMemory.FindLinkRoute(pos, goal, m_stairRoute)) { m_stairRoute.Clear(); return false; }
            }
            // слишком долго в пути — прервать
            if (Time.time - m_stairSince > 40f) { m_stairRoute.Clear(); m_stairPlanAt = Time.time + 20f; return false; }
            Vector3 first = m_stairRoute[0];
            Vector3 last = m_stairRoute[m_stairRoute.Count - 1];
            // уже у конца маршрута
            if (Mathf.Abs(pos.y - last.y) < 0.8f && Utils.DistanceXZ(pos, last) < 3f)
            {
                m_stairRoute.Clear();
                return false;
            }
            // Index 0 means the route's first point hasn't been reached. It is approached through
            // memory, or in a straight line if memory fails.
            if (m_stairIndex == 0)
            {
                // сначала дойти до начала маршрута
                if (Utils.DistanceXZ(pos, first) > 0.8f || Mathf.Abs(pos.y - first.y) > 1.2f)
                {
                    if (!FollowMemory(first, run))
                    {
                        Vector3 d = first - pos; d.y = 0f;
                         m_ai.MoveTowards(d.normalized, run);
                    }
                    return true;
                }
                // The start has been reached, so following continues from the second point.
                m_stairIndex = 1;
            }
            // Skips route points within 0.7 m, stopping at the last one.
            while (m_stairIndex < m_stairRoute.Count - 1 && Utils.DistanceXZ(pos, m_stairRoute[m_stairIndex]) < 0.7f)
                m_stairIndex++;
            // Walks, never runs, between route points.
            if (!FollowMemory(m_stairRoute[m_stairIndex], false)) // по ступеням — шагом
            {
                Vector3 d = m_stairRoute[m_stairIndex] - pos; d.y = 0f;
                if (d.sqrMagnitude > 0.01f)  m_ai.MoveTowards(d.normalized, false);
            }
            return true;
        }
    }
}
