/*
 * Debug readout, visual detail throttling, animation-pose recovery, quests, raid defence, loyalty
 * and companion relations for one villager. Most state lives in the villager's ZDO (quest wait
 * deadline and post, loyalty and its day stamp, the relations string, the uid), so methods that
 * write it first check that this client owns the view. The periodic methods (EnsureCanWalk,
 * UpdateVisualLod, UpdateQuestWait, UpdateRaid, UpdateRelations) each throttle themselves with
 * their own timers. Quest acceptance and turn-in run on the talking player's client and reach the
 * owner through the VNPC_QuestWait and VNPC_QuestDone RPCs, which set the wait post and the
 * grateful-player id that halves the hire price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        // === Панель самодиагностики: куда я иду и что думаю ===
        internal string GetDebugView(List<Vector3> points, out Color color)
        {
            // Fills the caller's polyline and colour and returns a localization token. The checks
            // go in priority order: no data, a recent give-up, combat, a stale move note (state
            // word only, no line), then the current move note. Points are lifted 0.25 above the
            // ground so the line is not hidden in terrain.
            points.Clear();
            color = Color.white;
            if (!m_nview.IsValid() || !m_nview.IsOwner())
                return "$vnpc_dbg_nodata";

            Vector3 lift = Vector3.up * 0.25f;
            Vector3 from = transform.position + lift;
            var fighting = m_ai.GetTargetCreature();

            // Только что бросил попытку дойти — красная линия к месту, до которого он не дошёл.
            if (Time.time - m_gaveUpAt < 4f)
            {
                color = new Color(1f, 0.25f, 0.2f);
                points.Add(from);
                points.Add(m_gaveUpGoal + lift);
                return "$vnpc_dbg_gaveup: " + m_gaveUpWhat;
            }
            if (fighting != null)
            {
                color = new Color(1f, 0.35f, 0.35f);
                points.Add(from);
                points.Add(fighting.transform.position + lift);
                return "$vnpc_dbg_fight: " + fighting.GetHoverName();
            }
            // A move note older than half a second is treated as stale, so only a state word is
            // returned and points stays empty.
            if (Time.time - m_moveNoteAt > 0.5f)
                return IsSleeping() ? "$vnpc_dbg_sleep"
                     : IsTalking() ? "$vnpc_dbg_talk"
                     : m_task != null ? "$vnpc_dbg_working" : "$vnpc_dbg_idle";

            // From here the polyline starts at the villager. The branches append route points, and
            // the final goal is added only if any points remain.
            string core = DescribeKey(m_noteKey);
            points.Add(from);

            string label;
            switch (m_moveNote)
            {
                case MoveNote.Arrived:
                    // Arrived clears the start point too, so the goal is not appended below and no
                    // line is drawn.
                    points.Clear();
                    label = "$vnpc_dbg_arrived";
                    break;
                case MoveNote.Direct:
                    color = new Color(0.4f, 1f, 0.4f);
                    label = "$vnpc_dbg_direct";
                    break;
                case MoveNote.Door:
                    color = new Color(1f, 0.9f, 0.3f);
                    points.Add(m_routeNear + lift);
                    points.Add(m_routeFar + lift);
                    label = "$vnpc_dbg_door";
                    break;
                case MoveNote.Sidestep:
                case MoveNote.Back:
                    color = new Color(1f, 0.6f, 0.2f);
                    // Sidestep and Back return early, so the line is a single 1.5 m stub in the
                    // sidestep direction, without the goal point.
                    points.Add(from + m_sidestepDir * 1.5f);
                    return (m_moveNote == MoveNote.Back ? "$vnpc_dbg_back" : "$vnpc_dbg_sidestep")
                        + (core.Length > 0 ? " → " + core : "");
                case MoveNote.Jump:
                    color = new Color(1f, 0.6f, 0.2f);
                    label = "$vnpc_dbg_jump";
                    break;
                case MoveNote.Stairs:
                    color = new Color(0.3f, 1f, 0.9f);
                    // Only the stairs and memory waypoints not yet reached are drawn, starting at
                    // the current index.
                    for (int s = m_stairIndex; s < m_stairRoute.Count; s++)
                        points.Add(m_stairRoute[s] + lift);
                    label = "$vnpc_dbg_stairs";
                    break;
                case MoveNote.Memory:
                    color = new Color(0.75f, 1f, 0.75f);
                    for (int k = m_memoryIndex; k < m_memoryPath.Count; k++)
                        points.Add(m_memoryPath[k] + lift);
                    label = "$vnpc_dbg_memory";
                    break;
                default:
                    bool detour = m_moveNote == MoveNote.Detour;
                    color = detour ? new Color(0.85f, 0.45f, 1f) : new Color(0.35f, 0.85f, 1f);
                    foreach (var p in s_aiPath(m_ai))
                        points.Add(p + lift);
                    label = detour ? "$vnpc_dbg_detour" : "$vnpc_dbg_path";
                    break;
            }
            // Skipped only for Arrived, whose cleared list would otherwise become a one-point
            // line.
            if (points.Count > 0)
                points.Add(m_noteGoal + lift);
            return label + (core.Length > 0 ? " → " + core : "");
        }

        // === Визуальный LOD: тканевая юбка и тени рассчитываются только там, где их видно игроку ===
        // Низкие режимы всегда выключают эффект; средний делает это только для удалённых жителей.
        private void UpdateVisualLod()
        {
            if (Time.time < m_visualLodAt) return;
            // The next check comes 2 to 2.5 s later. The random part keeps many villagers from
            // doing their component scans on the same frame.
            m_visualLodAt = Time.time + 2f + UnityEngine.Random.value * 0.5f;

            // A dedicated server renders nothing, so there is nothing to throttle.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            Performance.Mode mode = Performance.Current;
            // Quality always keeps cloth on, Balanced keeps it only closer than ClothRange to the
            // camera, and every other mode turns it off.
            bool clothOn = mode == Performance.Mode.Quality
                || (mode == Performance.Mode.Balanced && Vector3.Distance(cam.transform.position, transform.position) < ClothRange);

            // The list overload refills the shared static buffer on each call instead of
            // allocating a new array. Inactive children are included, so hidden cloth is set too.
            GetComponentsInChildren(true, s_cloths);
            for (int i = 0; i < s_cloths.Count; i++)
            {
                var cloth = s_cloths[i];
                if (cloth != null && cloth.enabled != clothOn) cloth.enabled = clothOn;
            }

            // This method only ever switches shadows off. In Quality mode it leaves lights as they
            // are.
            if (mode != Performance.Mode.Quality)
            {
                GetComponentsInChildren(true, s_lights);
                for (int i = 0; i < s_lights.Count; i++)
                {
                    var light = s_lights[i];
                    if (light != null && light.shadows != LightShadows.None) light.shadows = LightShadows.None;
                }
            }
        }

        // === Страховка движения ===
        private void EnsureCanWalk()
        {
            // Runs at most every 0.5 s, so the thresholds below are counts of consecutive checks:
            // 4 emote checks take about 2 s and 3 stuck checks about 1.5 s.
            if (Time.time < m_poseCheckAt) return;
            m_poseCheckAt = Time.time + 0.5f;

            // Poses that have a reason (downed, seated, aboard, exhausted, emoting, asleep, or
            // lying near its assigned patient bed within 1.5 m) reset both counters and are left
            // alone.
            bool hasLegitPose = IsDowned() || IsSeated() || m_aboard || m_exhaustedSitting || IsEmoting()
                || IsSleeping() || IsGuestSleeping()
                || (HasMedicalNeed() && AssignedPatientBed() is Bed patientBed
                    && Utils.DistanceXZ(transform.position, patientBed.m_spawnPoint != null
                        ? patientBed.m_spawnPoint.position : patientBed.transform.position) < 1.5f);
            if (hasLegitPose)
            {
                m_stuckChecks = 0;
                m_emoteChecks = 0;
                return;
            }
            if (m_bedAnimator == null)
                m_bedAnimator = GetComponentInChildren<Animator>();
            if (m_bedAnimator == null) return;

            // Затянувшаяся эмоция без причины (не сдача в плен) — останавливается.
            bool emoting = m_bedAnimator.GetCurrentAnimatorStateInfo(0).tagHash == s_emoteTag;
            // The counter only grows while the emote-tagged state persists across checks, and it
            // restarts at zero otherwise. A surrender emote never counts.
            m_emoteChecks = emoting && !IsSurrendered() ? m_emoteChecks + 1 : 0;
            if (m_emoteChecks >= 4)
            {
                m_emoteChecks = 0;
                m_zanim.SetTrigger("emote_stop");
            }

            string found = null;
            // Clears a pose bool if either the live animator has it set or the ZDO still records
            // it. Both are reset so the pose does not come back when the ZDO state is reapplied.
            // Each cleared pose's name is added to the found list for the log.
            void Clear(int hash, string name)
            {
                bool onNow = m_bedAnimator.GetBool(hash);
                bool recorded = Zdo.GetInt(AnimBoolKey + hash, 0) != 0;
                if (!onNow && !recorded) return;
                m_zanim.SetBool(hash, false);
                Zdo.Set(AnimBoolKey + hash, 0);
                found = found == null ? name : found + ", " + name;
            }

            Clear(s_sitHash, "сидит");
            Clear(s_chairHash, "на стуле");
            Clear(s_throneHash, "на троне");
            Clear(s_bedHash, "лежит");
            // Crouch is kept while sneaking, because that pose is intended.
            if (!m_sneaking) Clear(s_crouchHash, "пригнулся");
            if (m_body.isKinematic)
            {
                m_body.isKinematic = false;
                found = found == null ? "тело заморожено" : found + ", тело заморожено";
            }
            // No stray pose was found, so this checks for being stuck instead. The villager should
            // be moving if it got a move goal within the last second or its follow target is over
            // 4 m away. It counts as blocked if it is sitting, or if it should move but cannot
            // while not attacking or staggering.
            if (found == null)
            {
                var target = m_ai.GetFollowTarget();
                bool shouldMove = Time.time - m_moveGoalAt < 1f
                    || (target != null && Vector3.Distance(target.transform.position, transform.position) > 4f);
                bool blocked = m_character.IsSitting() || (shouldMove && !m_character.CanMove()
                    && !m_character.InAttack() && !m_character.IsStaggering());
                m_stuckChecks = blocked ? m_stuckChecks + 1 : 0;
                if (m_stuckChecks < 3) return;
                m_stuckChecks = 0;
                var state = m_bedAnimator.GetCurrentAnimatorStateInfo(0);
                found = (m_character.IsSitting() ? "сидит" : "не может идти")
                    + $" по аниматору, состояние {state.shortNameHash}/{state.tagHash} — аниматор сброшен";
                // After three blocked checks in a row, the animator is rebound, which resets it to
                // its default state.
                m_bedAnimator.Rebind();
            }
            else
                m_stuckChecks = 0;

            m_zanim.SetTrigger("emote_stop");
            // Recovery runs every time, but the log line appears at most once a minute per
            // villager.
            if (Time.time >= m_poseLogAt)
            {
                m_poseLogAt = Time.time + 60f;
                Plugin.Log.LogInfo(GetDisplayName() + ": собрался идти, а поза без причины (" + found + ") — встаёт");
            }
        }

        // === Поручения ===
        // Цена найма: тому, кто выполнил его поручение, он служит за полцены.
        public int GetHireCostFor(Player player)
        {
            // The discount is applied and rounded first, then the halving for the grateful player
            // uses integer division. For example, a cost of 75 becomes 37.
            int cost = Mathf.RoundToInt(GetHireCost() * HireDiscountFactor(player));
            return player != null && Zdo.GetLong(QuestGratefulKey, 0L) == player.GetPlayerID() ? cost / 2 : cost;
        }

        private bool IsQuestGiverFor(Player player) => IsGiverOf(Quests.Get(player));

        internal bool IsActiveQuestGiver()
        {
            // The villager waits for a quest as long as the stored deadline lies in the future. A
            // value of 0 means no wait.
            return m_nview.IsValid() && Zdo.GetLong(QuestWaitUntilKey, 0L) > Now;
        }

        // Собственный идентификатор жителя, хранится в его ZDO: квест привязывается к нему, а не к id ZDO.
        internal long Uid
        {
            get
            {
                // Returns 0 when the view is invalid as well as when no uid has been stored yet.
                if (m_nview == null || !m_nview.IsValid())
                    return 0L;
                return Zdo.GetLong(UidKey, 0L);
            }
        }

        private void EnsureUid()
        {
            if (Zdo.GetLong(UidKey, 0L) != 0L)
                return;
            // The high 32 bits come from 1..int.MaxValue-1, so the uid is always positive and
            // never 0. This keeps it apart from the 0 meaning "none". The low 32 bits take any int
            // through a uint cast, so no sign bits spill into the high half.
            long uid = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 32)
                     | (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            Zdo.Set(UidKey, uid);
        }

        internal bool IsGiverOf(Quest quest)
        {
            if (quest == null || !m_nview.IsValid())
                return false;
            // Запасной вариант для записей, сделанных до переноса квеста на uid жителя.
            if (quest.GiverUid == 0L)
                return quest.Giver == Zdo.m_uid;
            return Uid == quest.GiverUid;
        }

        /// <summary>
        /// One of three cases applies: this villager gave the player's quest (turn in and abandon),
        /// another villager gave it (disabled ask), or there is no quest (ask).
        /// </summary>
        private void AddQuestOptions(Player player, List<VikingDialog.Option> options)
        {
            Quest quest = Quests.Get(player);
            if (IsGiverOf(quest))
            {
                // Сдаётся только ВЫПОЛНЕННОЕ.
                bool done = Quests.IsDone(player, quest);
                // The turn-in option is always shown, but it is enabled only when the quest is
                // done, and the label says why it is not.
                options.Add(new VikingDialog.Option(done
                    ? "$vnpc_opt_quest_turnin (+" + quest.Reward + " $vnpc_coins)"
                    : "$vnpc_opt_quest_turnin ($vnpc_reason_quest_not_done)",
                    done, () => TurnInQuest(player)));
                // Отказ стоит доверия.
                options.Add(new VikingDialog.Option("$vnpc_opt_quest_abandon ($vnpc_trust "
                    + Plugin.TrustQuestAbandon.Value + ")", true, () => AbandonQuest(player)));
            }
            else if (quest != null)
            {
                // Поручение другого жителя уже на руках — новое не выдаётся.
                options.Add(new VikingDialog.Option("$vnpc_opt_quest_ask ($vnpc_reason_quest_active)", false, null));
            }
            else
            {
                options.Add(new VikingDialog.Option("$vnpc_opt_quest_ask", true, () => OfferQuest(player)));
            }
        }

        private void OfferQuest(Player player)
        {
            Quest quest = Quests.Generate(this);
            if (quest == null)
            {
                player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_no_quest");
                return;
            }
            string text = "«" + Localization.instance.Localize(quest.Description()) + "»\n"
                + "$vnpc_quest_reward: " + quest.Reward + " $vnpc_coins"
                + " · $vnpc_quest_deadline: " + Quests.TimeLeft(quest) + "\n"
                + "$vnpc_quest_bonus";
            // Declining goes back to the villager's main dialog rather than just closing.
            var options = new List<VikingDialog.Option>
            {
                new VikingDialog.Option("$vnpc_opt_quest_accept", true,
                    () => AcceptQuest(player, quest)),
                new VikingDialog.Option("$vnpc_opt_quest_decline", true,
                    () => OpenWandererDialog(player))
            };
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_quest_title", text, options);
        }

        private void AcceptQuest(Player player, Quest quest)
        {
            // The check is repeated here because the offer dialog can stay open while the player
            // takes a quest elsewhere. Only one quest per player is kept.
            if (Quests.Get(player) != null)
                return;
            Quests.Save(player, quest);
            // Ждёт на месте, как по команде «Ждать здесь», пока поручение не сдано или не истёк срок.
            m_nview.InvokeRPC("VNPC_QuestWait", player.GetPlayerID(), quest.Deadline);
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$vnpc_msg_quest_taken: " + quest.Description()));
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                "$vnpc_say_quest_" + UnityEngine.Random.Range(1, 4));
        }

        private void TurnInQuest(Player player)
        {
            Quest quest = Quests.Get(player);
            // The check is repeated because the dialog option was built earlier and the inventory
            // or quest may have changed since.
            if (!IsGiverOf(quest) || !Quests.IsDone(player, quest))
                return;
            var inv = player.GetInventory();
            // Hunt quests have no items to hand over. All other kinds take the counted items out
            // of the inventory.
            if (quest.Kind != QuestKind.Hunt)
                inv.RemoveItem(quest.TargetToken(), quest.Count);
            // A null result means the coins did not fit, so they are dropped as a stack just above
            // the player instead of being lost.
            if (inv.AddItem("Coins", quest.Reward, 1, 0, 0L, "", false) == null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("Coins");
                if (prefab != null)
                {
                    var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    ItemDrop.DropItem(data, quest.Reward, player.transform.position + Vector3.up, Quaternion.identity);
                }
            }
            // The quest is cleared before the done RPC, and completed=true makes the owner record
            // this player as grateful.
            Quests.Save(player, null);
            m_nview.InvokeRPC("VNPC_QuestDone", player.GetPlayerID(), true);
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_quest_done: +" + quest.Reward + " $vnpc_coins");
        }

        private void CancelQuestOnHire(Player player)
        {
            // Uses Save with null rather than Quests.Abandon, so hiring simply drops this
            // villager's quest.
            if (IsQuestGiverFor(player))
                Quests.Save(player, null);
        }

        // Отказаться можно только от поручения этого жителя.
        private void AbandonQuest(Player player)
        {
            if (IsQuestGiverFor(player))
                Quests.Abandon(player);
        }

        // === Ожидание поручения ===
        private void RPC_QuestWait(long sender, long playerId, long until)
        {
            // Only the owner writes the ZDO. The post position is saved so UpdateQuestWait can
            // re-anchor to it later.
            if (!m_nview.IsOwner()) return;
            Zdo.Set(QuestWaitUntilKey, until);
            Zdo.Set(QuestWaitPosKey, transform.position);
            s_setPatrolPoint(m_ai, transform.position);
        }

        private void RPC_QuestDone(long sender, long playerId, bool completed)
        {
            if (!m_nview.IsOwner()) return;
            Zdo.Set(QuestWaitUntilKey, 0L);
            m_ai.ResetPatrolPoint();
            // Запоминает, кому благодарен: этому игроку найм обойдётся дешевле.
            if (completed)
            {
                Zdo.Set(QuestGratefulKey, playerId);
                // Range(1, 3) gives 1 or 2.
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    "$vnpc_say_quest_thanks_" + UnityEngine.Random.Range(1, 3));
            }
        }

        private void UpdateQuestWait()
        {
            long until = Zdo.GetLong(QuestWaitUntilKey, 0L);
            // A value of 0 means no quest wait is active, and the villager behaves normally.
            if (until == 0L)
                return;
            // Once the deadline passes, the wait ends by itself the same way a turn-in would, but
            // without marking the player as grateful.
            if (Now > until)
            {
                Zdo.Set(QuestWaitUntilKey, 0L);
                m_ai.ResetPatrolPoint();
                return;
            }
            m_ai.m_randomMoveRange = 3f;
            Vector3 post = Zdo.GetVec3(QuestWaitPosKey, transform.position);
            // The patrol point is reapplied if patrol mode was switched off or the point drifted
            // more than 0.5 m from the saved post. This keeps the villager near the place where
            // the quest was given.
            bool anchored = Zdo.GetBool(ZDOVars.s_patrol, false)
                && Vector3.Distance(Zdo.GetVec3(ZDOVars.s_patrolPoint, post), post) <= 0.5f;
            if (!anchored)
                s_setPatrolPoint(m_ai, post);
        }

        // === Реакция на случайное событие (набег) ===
        // Житель в зоне события защищается: ищет ближайшего врага из набега,
        // а когда событие уходит — возвращается к своим делам.
        public bool IsDefending() => m_defending;

        // Дальность слуха и зрения: при штурме и обороне от набега — шире, у стражи — по тревожному
        // радиусу поста; черты характера масштабируют итог.
        private void ApplySenseRanges()
        {
            // Each override only widens the base ranges. For example, a base hearing of 20 with a
            // raid range of 60 gives 60, and traits then scale the result.
            float hear = BaseAlertRange;
            float view = BaseViewRange;
            if (m_assault)
            {
                hear = Mathf.Max(hear, AssaultAlertRange);
                view = Mathf.Max(view, AssaultViewRange);
            }
            if (m_defending)
            {
                // Во время набега слышит всё в пределах события.
                hear = Mathf.Max(hear, m_raidRange);
                view = Mathf.Max(view, RaidViewRange);
            }
            hear = Mathf.Max(hear, GuardAlertRange());
            // Outside assault and raid defence, a leashed guard hears exactly its alert radius.
            // This can be less than the base range.
            if (!m_assault && !m_defending && m_guardAlert > 0f && GuardLeashed())
                hear = m_guardAlert;
            hear *= TraitsAlertFactor();
            view *= TraitsViewFactor();
            m_ai.m_alertRange = hear;
            m_ai.m_viewRange = view;
        }

        // Если поселение задало правило на набег, рабочие защищаются только на должности стражи,
        // остальные — если не отмечены мирными. Без поселения или правила — всегда.
        private bool JoinsRaidDefense()
        {
            // The settlement ZDO holds the raid policy. A missing base, a missing ZDO or a policy
            // of 0 means everyone defends.
            ZDO baseZdo = HasBase() && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(GetSettlementId()) : null;
            if (baseZdo == null || baseZdo.GetInt(RaidPolicyKey, 0) == 0)
                return true;
            if (IsWorker())
                return HasJob(VikingJob.Guard);
            // Non-workers join unless they are marked passive.
            return !Zdo.GetBool(PassiveKey, false);
        }

        private void UpdateRaid()
        {
            RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // The villager joins only while within the event range plus 20 m of the event centre
            // (horizontal distance) and at a height below 3000. It must also not be downed, aboard
            // or waiting on a portal.
            bool onRaid = ev != null && !IsDowned() && !m_aboard && !IsPortalPending() && transform.position.y < 3000f
                && Utils.DistanceXZ(transform.position, ev.m_pos) < ev.m_eventRange + 20f && JoinsRaidDefense();
            // The switch happens only on a change, so StartDefending and OnRaidEnded run once per
            // raid and not on every call.
            if (onRaid && !m_defending)
                StartDefending(ev);
            else if (!onRaid && m_defending)
            {
                m_defending = false;
                ApplySenseRanges();
                OnRaidEnded();
            }
            // Target scans are limited to one a second. A living current target is kept, so the
            // villager does not jump between raiders.
            if (!m_defending || Time.time < m_nextRaidScan) return;
            m_nextRaidScan = Time.time + 1f;

            m_character.m_aiCannotTargetOthers = false; // во время набега сам выбирает цели
            Character current = m_ai.GetTargetCreature();
            if (current != null && !current.IsDead()) return;
            Character raider = NearestRaider(ev);
            if (raider != null)
                AimAiAt(raider);
        }

        private void StartDefending(RandomEvent raid)
        {
            m_defending = true;
            // The hearing radius is the join radius (event range plus 20), so any raider in the
            // event zone can be heard.
            m_raidRange = raid.m_eventRange + 20f;
            ApplySenseRanges();
            WakeUp();
            StopSitting();
            StopWork();
            if (m_sitUntil > 0f)
                m_sitUntil = Time.time - 0.01f;
            m_emotePauseUntil = 0f;
            // Первый поиск врага — сразу, без ожидания таймера.
            m_nextRaidScan = 0f;
            // RaidBeacon.TakeShout decides which worker at this base gives the signal. That worker
            // sends the signal line and no battle cry.
            if (IsWorker() && HasBase() && RaidBeacon.TakeShout(BasePosition))
            {
                // Первый из рабочих поселения подаёт сигнал.
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_say_signal_" + UnityEngine.Random.Range(1, 4));
                return;
            }
            // Иногда — боевой клич.
            if (UnityEngine.Random.value < 0.35f)
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_say_raid_" + UnityEngine.Random.Range(1, 4));
        }

        private Character NearestRaider(RandomEvent raid)
        {
            Character best = null;
            // Starts at RaidChaseRange, so raiders farther away are never picked.
            float bestDist = RaidChaseRange;
            foreach (var ch in global::Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead() || ch.IsPlayer() || ch.IsTamed() || !BaseAI.IsEnemy(m_character, ch))
                    continue;
                // Raiders must be within the event range plus 10 m of the event centre. This is
                // narrower than the plus-20 radius for joining, so the villager does not chase
                // creatures that are only at the edge of the event.
                if (Utils.DistanceXZ(ch.transform.position, raid.m_pos) > raid.m_eventRange + 10f)
                    continue;
                float d = Vector3.Distance(ch.transform.position, transform.position);
                if (d < bestDist) { best = ch; bestDist = d; }
            }
            return best;
        }

        // === Верность хозяину: растёт со временем службы, падает без мёда ===
        public int Loyalty()
        {
            // Without a valid view, or before any value is stored, loyalty reads as the neutral
            // 50.
            if (!m_nview.IsValid())
                return 50;
            return Mathf.Clamp(Zdo.GetInt(LoyaltyKey, 50), 0, 100);
        }

        public static string LoyaltyTitle(int loyalty)
        {
            // Bands: 0..20 unhappy, 21..59 serving, 60..79 loyal, 80..100 devoted.
            if (loyalty <= 20)
                return "$vnpc_loyal_unhappy";
            if (loyalty < 60)
                return "$vnpc_loyal_serving";
            if (loyalty >= 80)
                return "$vnpc_loyal_devoted";
            return "$vnpc_loyal_loyal";
        }

        private bool IsDevoted()
        {
            return Plugin.RelationsEnabled.Value && IsHired() && Loyalty() >= 80;
        }

        // Недоволен службой: верность на нижней ступени.
        private bool IsUnhappy()
        {
            return Plugin.RelationsEnabled.Value && IsHired() && Loyalty() <= 20;
        }

        private void ChangeLoyalty(int delta)
        {
            if (!Plugin.RelationsEnabled.Value || !IsHired() || delta == 0 || !m_nview.IsOwner())
                return;
            int old = Loyalty();
            // For the Loyal trait, a loss is halved using integer division, but it still costs at
            // least 1. For example, -5 becomes -2 and -1 stays -1.
            if (delta < 0 && HasTrait(VikingTrait.Loyal))
                delta = Mathf.Min(-1, delta / 2);
            // A Loyal villager never goes lower than its current value or 40, whichever is
            // smaller. From 70 it can fall to 40. From 30, any loss is clamped back to 30, so it
            // never reaches 0 and never leaves.
            int floor = HasTrait(VikingTrait.Loyal) ? Mathf.Min(old, 40) : 0;
            int loyalty = Mathf.Clamp(old + delta, floor, 100);
            if (loyalty == old)
                return;

            Zdo.Set(LoyaltyKey, loyalty);
            // The owner is told, and max health is recalculated, only when the change crosses a
            // band edge, since some stats depend on the band.
            if (LoyaltyTitle(loyalty) != LoyaltyTitle(old))
            {
                MessageOwner("$vnpc_loyalty: " + LoyaltyTitle(loyalty), false, true);
                UpdateMaxHealth();
            }
            // The warning is sent once each time loyalty falls below the threshold. Rising back to
            // the threshold or above resets it so it can fire again.
            if (loyalty >= LoyaltyWarningThreshold)
                Zdo.Set(LoyaltyWarnedKey, false);
            else if (loyalty > 0 && !Zdo.GetBool(LoyaltyWarnedKey, false))
            {
                Zdo.Set(LoyaltyWarnedKey, true);
                MessageOwner("$vnpc_msg_loyalty_warning", true, false);
            }
            // At 0 the villager says goodbye, holds a farewell feast, drops its backpack and
            // leaves service, in that order.
            if (loyalty == 0)
            {
                MessageOwner("$vnpc_msg_loyalty_left", true, false);
                Say("$vnpc_say_loyalty_left");
                FarewellFeast();
                DropBackpack();
                LeaveService();
            }
        }

        private void StartLoyalty()
        {
            // A new hire starts at 50 with today's day stamp, so the first daily gain comes the
            // next game day.
            Zdo.Set(LoyaltyKey, 50);
            Zdo.Set(LoyaltyDayKey, GameDay(Now));
            Zdo.Set(LoyaltyWarnedKey, false);
        }

        // Раз в игровые сутки: +2 за каждый прошедший день (не больше 10 дней за раз),
        // рабочему, давно оставшемуся без мёда, — вдвое меньше.
        private void UpdateLoyaltyDaily()
        {
            int today = GameDay(Now);
            int day = Zdo.GetInt(LoyaltyDayKey, -1);
            // A missing stamp (-1) only records today and grants nothing.
            if (day < 0)
                Zdo.Set(LoyaltyDayKey, today);
            else if (day < today)
            {
                // Days missed are capped at 10. For example, 3 days give +6, or +3 for a worker
                // past its mead-dry limit. The stamp is updated whether or not ChangeLoyalty
                // applies the change.
                int days = Mathf.Min(today - day, 10);
                Zdo.Set(LoyaltyDayKey, today);
                int loyalty = 2 * days;
                if (IsWorker() && DaysWithoutMead() >= MeadDryDaysFor())
                    loyalty -= days;
                ChangeLoyalty(loyalty);
            }
        }

        internal float LoyaltyFactor()
        {
            return IsDevoted() ? 1.1f : 1f;
        }

        // === Отношения между спутниками одного хозяина ===
        private static string RelationKey(ZDOID id) =>
            id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
            id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);

        private Dictionary<string, float> LoadRelations()
        {
            var result = new Dictionary<string, float>();
            // The format is "key=value;key=value". Entries that are empty, have no key, or fail to
            // parse are skipped. Using LastIndexOf keeps the value as the text after the last '='.
            string raw = Zdo.GetString(RelationsKey, "");
            foreach (string part in raw.Split(';'))
            {
                int i = part.LastIndexOf('=');
                if (i > 0 && float.TryParse(part.Substring(i + 1), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v))
                    result[part.Substring(0, i)] = v;
            }
            return result;
        }

        private void SaveRelations(Dictionary<string, float> relations)
        {
            var parts = new List<string>();
            // Zero relations are left out, so neutral companions take no space. The "R" format
            // round-trips floats exactly between saves.
            foreach (var kv in relations)
                if (kv.Value != 0f)
                    parts.Add(kv.Key + "=" + kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            Zdo.Set(RelationsKey, string.Join(";", parts));
        }

        public float RelationTo(ZDOID other)
        {
            return LoadRelations().TryGetValue(RelationKey(other), out float v) ? v : 0f;
        }

        // Сдвиг отношения к другому жителю в пределах -100..100.
        private void AdjustRelation(ZDOID other, float delta)
        {
            // Only the owner writes the relations, and the value is clamped to -100..100, as in
            // UpdateRelations.
            if (!m_nview.IsOwner() || other == ZDOID.None || delta == 0f)
                return;
            var relations = LoadRelations();
            string key = RelationKey(other);
            float v = relations.TryGetValue(key, out float cur) ? cur : 0f;
            relations[key] = Mathf.Clamp(v + delta, -100f, 100f);
            SaveRelations(relations);
        }

        private void RPC_Relate(long sender, ZDOID other, float delta)
        {
            AdjustRelation(other, delta);
        }

        // === Совместимость характеров: кто находит общий язык легко, а кто портит настроение ===
        private static float Affinity(IReadOnlyList<VikingTrait> a, IReadOnlyList<VikingTrait> b)
        {
            bool Has(IReadOnlyList<VikingTrait> traits, VikingTrait trait) => traits.Contains(trait);
            bool Both(VikingTrait trait) => Has(a, trait) && Has(b, trait);
            // Pair checks both orders, and all the other terms are symmetric too, so Affinity(a,
            // b) equals Affinity(b, a).
            bool Pair(VikingTrait x, VikingTrait y) => (Has(a, x) && Has(b, y)) || (Has(a, y) && Has(b, x));

            // Worked example: HardWorker and Cheerful against Lazy and Grumpy gives 3 + 1
            // (cheerful) - 6 - 4 - 1 (lone grumpy) = -7. Two Drunkards with no other traits give 3
            // + 4 = 7.
            float total = 3f; // базовое взаимное уважение: всегда сходятся немного
            if (Both(VikingTrait.Drunkard)) total += 4f; // нашли друг друга: за кружкой браги
            if (Both(VikingTrait.HardWorker)) total += 2f; // оба горят работой
            if (Both(VikingTrait.Lazy)) total += 2f; // оба не спешат
            if (Both(VikingTrait.Berserker)) total += 2f; // ищут драку вместе
            if (Both(VikingTrait.Grumpy)) total += 1f; // буркуны терпят то, что раздражает других
            if (Has(a, VikingTrait.Cheerful) || Has(b, VikingTrait.Cheerful)) total += 1f; // весёлость заразна
            if (Pair(VikingTrait.HardWorker, VikingTrait.Lazy)) total -= 6f; // из-за любой пустяковины
            if (Pair(VikingTrait.Cheerful, VikingTrait.Grumpy)) total -= 4f;
            if (Pair(VikingTrait.Berserker, VikingTrait.Coward)) total -= 5f; // геройство вслух и трусость втихомолку
            if (Pair(VikingTrait.Greedy, VikingTrait.Modest)) total -= 2f;
            if (Both(VikingTrait.Greedy)) total -= 2f; // делят добычу
            if (Has(a, VikingTrait.Grumpy) != Has(b, VikingTrait.Grumpy)) total -= 1f; // буркун, которого никто не понимает
            return total;
        }

        private IEnumerable<VikingNpc> Companions(float range)
        {
            long owner = GetOwnerId();
            // Companions share this villager's owner id and are alive and valid within the given
            // range. This villager is excluded.
            return All.Where(npc => npc != this && npc != null && npc.NetView.IsValid()
                && npc.GetOwnerId() == owner && !npc.IsDowned()
                && Vector3.Distance(npc.transform.position, transform.position) <= range);
        }

        private void UpdateRelations()
        {
            // Relations are only tracked for hired villagers. The nearby friend and rival flags
            // are cleared so stale flags do not linger.
            if (!Plugin.RelationsEnabled.Value || !IsHired())
            {
                m_friendNear = m_rivalNear = false;
                return;
            }
            // The daily loyalty update runs on every call, ahead of the relation timer below.
            UpdateLoyaltyDaily();
            m_relationTimer -= TickSeconds;
            if (m_relationTimer > 0f) return;
            m_relationTimer = RelationTickSeconds;

            // За игровые сутки рядом отношение сдвигается на величину совместимости; общий бой — +1 в минуту.
            float dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;
            // Each tick adds the affinity scaled by 60 / day length. For example, with a 1200 s
            // day (the fallback), affinity 7 adds 0.35 per tick. With one tick per minute, that
            // totals 7 over a game day.
            float perMinute = 60f / dayLength;
            bool inFight = m_ai.GetTargetCreature() != null;
            var relations = LoadRelations();
            bool companionFriend = false, companionRival = false;
            VikingNpc friendPeer = null, rivalPeer = null;
            foreach (var other in Companions(RelationRange))
            {
                // Only this villager's view of each companion changes here. Each companion updates
                // its own side on its own tick.
                string key = RelationKey(other.NetView.GetZDO().m_uid);
                float delta = Affinity(Traits, other.Traits) * perMinute;
                // The shared-fight bonus applies when both this villager and the companion have a
                // combat target.
                if (inFight && other.m_ai.GetTargetCreature() != null) delta += 1f; // дрались вместе
                float v = relations.TryGetValue(key, out float cur) ? cur : 0f;
                float nv = Mathf.Clamp(v + delta, -100f, 100f);
                relations[key] = nv;
                // Scores of 50 and above count as a friend, and -50 and below as a rival. When
                // several qualify, the last companion in the loop is the one passed to Chatter.
                if (nv >= 50f) { companionFriend = true; friendPeer = other; }
                else if (nv <= -50f) { companionRival = true; rivalPeer = other; }
            }
            SaveRelations(relations);
            m_friendNear = companionFriend;
            m_rivalNear = companionRival;
            Chatter(friendPeer, rivalPeer);
        }
    }
}
