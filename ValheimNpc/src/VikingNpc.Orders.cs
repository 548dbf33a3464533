/*
 * Turns player orders into mode, follow, passive and loot keys stored on the NPC's ZDO, and drives
 * the per-tick behaviour that reads them: formation slots, a custom follow distance and picking
 * items up into the backpack. ApplyOrder writes the shared keys and returns a localization token
 * for the reply. UpdateOrders then recomputes the targeting restriction and calls UpdateLoot,
 * whose chosen m_lootTarget DriveLoot walks to and collects. The ownership part builds dialog
 * options that invoke lend, return and transfer RPCs; their handlers run on the network owner and
 * rewrite owner keys through HandTo, while loan deadlines are checked on loaded NPCs every 5
 * seconds and on raw ZDO data by ReturnOverdueZdo. AllHomeServer sends GoHome to loaded NPCs and
 * moves unloaded ones by editing their ZDOs, and NoteMove and NoteGaveUp record path notes only
 * while an overlay is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Returns a localization token for the NPC's reply, or null when nothing should be said:
        /// for follow-type orders without a player, for SetHome, and for any order the switch does
        /// not list. point and target are used only by Guard, Attack, Chop and Break; the other
        /// cases act on the current position or on flags in the ZDO.
        /// </summary>
        private string ApplyOrder(VikingOrder order, Player player, Vector3 point, ZDOID target)
        {
            switch (order)
            {
                case VikingOrder.Follow:
                case VikingOrder.Formation:
                case VikingOrder.Retreat:
                case VikingOrder.FormationWedge:
                case VikingOrder.FormationRing:
                    // Every follow-type order needs a player to attach to, so a null player leaves
                    // the NPC unchanged.
                    if (player == null)
                        return null;
                    bool formation = order == VikingOrder.Formation || order == VikingOrder.FormationWedge
                        || order == VikingOrder.FormationRing;
                    // The shape is stored as a number: 0 for the plain formation, 1 for wedge, 2
                    // for ring. Only formation orders write it, so Follow and Retreat leave the
                    // previous shape in place.
                    if (formation)
                        Zdo.Set(FormationShapeKey, order == VikingOrder.FormationRing ? 2
                            : order == VikingOrder.FormationWedge ? 1 : 0);
                    // Retreat is stored as plain follow mode; what sets it apart is the timed
                    // passive window below.
                    Zdo.Set(ModeKey, (int)(formation ? VikingMode.Formation : VikingMode.Follow));
                    Zdo.Set(FollowKey, player.GetPlayerName());
                    // Sets a 120-second block on base rest, counted from now, and then ends the
                    // current base rest for this player.
                    m_baseRestBlockedUntil = Time.time + 120f;
                    EndBaseRest(player);
                    m_ai.ResetPatrolPoint();
                    m_ai.SetFollowTarget(player.gameObject);
                    if (order == VikingOrder.Retreat)
                    {
                        // PassiveUntilKey holds an absolute deadline in ticks, here Now plus 15
                        // seconds. UpdateOrders treats the NPC as pacifist while Now is below it,
                        // and DropTarget clears the target it already has.
                        Zdo.Set(PassiveUntilKey, Now + TimeSpan.FromSeconds(15.0).Ticks);
                        DropTarget();
                        return "$vnpc_reply_retreat";
                    }
                    return order == VikingOrder.FormationRing ? "$vnpc_reply_ring"
                        : order == VikingOrder.FormationWedge ? "$vnpc_reply_wedge"
                        : formation ? "$vnpc_reply_formation" : "$vnpc_msg_follow";

                case VikingOrder.Stay:
                    HoldAt(VikingMode.Stay, transform.position);
                    return "$vnpc_msg_stay";

                case VikingOrder.Relax:
                    BeginRelax(transform.position);
                    return "$vnpc_reply_relax";

                case VikingOrder.Guard:
                    // Guard is Stay mode anchored at the ordered point instead of the NPC's
                    // current position.
                    HoldAt(VikingMode.Stay, point);
                    return "$vnpc_reply_guard";

                case VikingOrder.Patrol:
                    HoldAt(VikingMode.Patrol, transform.position);
                    return "$vnpc_reply_patrol";

                case VikingOrder.SetHome:
                    return null;

                case VikingOrder.GoHome:
                    return OrderGoHome(player);

                case VikingOrder.Attack:
                    return StartAssault(point, target);

                case VikingOrder.Passive:
                    // Passive is a lasting flag, unlike the timed PassiveUntilKey window that
                    // Retreat sets.
                    Zdo.Set(PassiveKey, true);
                    DropTarget();
                    return "$vnpc_reply_passive";

                case VikingOrder.Aggressive:
                    Zdo.Set(PassiveKey, false);
                    // Aggressive clears both the lasting flag and any remaining retreat window, so
                    // only the worker rule in UpdateOrders can still stop it from targeting.
                    Zdo.Set(PassiveUntilKey, 0L);
                    return "$vnpc_reply_aggressive";

                case VikingOrder.LootOn:
                case VikingOrder.LootOff:
                    Zdo.Set(LootKey, order == VikingOrder.LootOn);
                    // The current loot target is dropped either way; if looting is on, UpdateLoot
                    // picks a fresh one on its next call.
                    m_lootTarget = null;
                    return order == VikingOrder.LootOn ? "$vnpc_reply_loot_on" : "$vnpc_reply_loot_off";

                case VikingOrder.Chop:
                    return StartField(FieldKind.Chop, point, target);

                case VikingOrder.Break:
                    return StartField(FieldKind.Break, point, target);

                case VikingOrder.MimicOn:
                case VikingOrder.MimicOff:
                    Zdo.Set(MimicKey, order == VikingOrder.MimicOn);
                    // Turning mimic off also ends a mimic field already in progress; other field
                    // kinds keep running.
                    if (order == VikingOrder.MimicOff && CurrentField == FieldKind.Mimic)
                        ClearField();
                    return order == VikingOrder.MimicOn ? "$vnpc_reply_mimic_on" : "$vnpc_reply_mimic_off";
            }
            return null;
        }

        /// <summary>Один стабильный формат для всех сообщений, чтобы строка объясняла, над чем варг думает сейчас.</summary>
        private static string DescribeKey(object key)
        {
            // Matches on the runtime type of the key. The explicit null checks rely on Unity's
            // overloaded equality: a destroyed component still passes the type pattern but
            // compares equal to null. A destroyed ItemDrop therefore falls to the bare loot token,
            // and a destroyed Character falls to the empty string.
            switch (key)
            {
                case WorkTask task:
                    // A task without a target still yields its kind followed by a trailing space.
                    return $"{task.Kind} {(task.Target != null ? Utils.GetPrefabName(task.Target.gameObject) : "")}";
                case ItemDrop drop when drop != null && drop.m_itemData != null:
                    return $"$vnpc_dbg_loot {drop.m_itemData.m_shared.m_name}";
                case ItemDrop _:
                    return "$vnpc_dbg_loot";
                case VikingNpc _:
                    return "$vnpc_dbg_spot";
                case Character ch when ch != null:
                    return ch.GetHoverName();
                case string w:
                    return w;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Writes the mode, clears both the stored follower name and the live follow target, then
        /// sets the AI's patrol point to the given point and resets its random-move timer to zero.
        /// </summary>
        private void HoldAt(VikingMode mode, Vector3 point)
        {
            Zdo.Set(ModeKey, (int)mode);
            Zdo.Set(FollowKey, "");
            m_ai.SetFollowTarget(null);
            s_setPatrolPoint(m_ai, point);
            s_randomMoveTimer(m_ai) = 0f;
        }

        /// <summary>
        /// Clears both kinds of AI target, creature and static, along with the alerted state; no
        /// order flag changes.
        /// </summary>
        private void DropTarget()
        {
            s_targetCreature(m_ai) = null;
            s_targetStatic(m_ai) = null;
            s_setAlerted(m_ai, false);
        }

        /// <summary>Перед тиком ИИ: у постоянного стоянца и патрульного — свой радиус прогулки.</summary>
        private void UpdateOrders()
        {
            // Patrolling NPCs get a random move range of 15; every other mode gets 2.5.
            m_ai.m_randomMoveRange = m_modeCache == VikingMode.Patrol ? 15f : 2.5f;

            // Рабочий без своих войн намеренно миролюбив, но не слеп к угрозе: защищаясь или в дуэли, он бьётся.
            bool holdFire = IsWorker() && !HasJob(VikingJob.Guard) && !HasJob(VikingJob.Hunter)
                            && !HasTrait(VikingTrait.Brave);
            // The NPC stays out of fights when any of three conditions holds: the lasting passive
            // flag, an unexpired retreat window, or the worker rule above. Defending and dueling
            // override all three.
            bool pacifist = (Zdo.GetBool(PassiveKey, false) || Now < Zdo.GetLong(PassiveUntilKey, 0L)
                             || holdFire) && !IsDefending() && !IsDueling();
            // Targets are dropped only on the call where the restriction switches on, while
            // m_aiCannotTargetOthers is still false. Later calls find it true and skip the clear.
            if (pacifist && !m_character.m_aiCannotTargetOthers)
                DropTarget();
            m_character.m_aiCannotTargetOthers = pacifist;

            // Runs after DropTarget, so a freshly pacified NPC can choose loot in the same call.
            // UpdateLoot bails out while a creature target is set.
            UpdateLoot();
        }

        private void ClearOrders()
        {
            // Resets every order-related key to its default and also clears jobs, worker status,
            // base, sleep, work and home. The random move range of 5 lasts only until UpdateOrders
            // next overwrites it with 15 or 2.5.
            Zdo.Set(ModeKey, 0);
            Zdo.Set(PassiveKey, false);
            Zdo.Set(PassiveUntilKey, 0L);
            Zdo.Set(LootKey, false);
            Zdo.Set(HasHomeKey, false);
            m_character.m_aiCannotTargetOthers = false;
            m_ai.m_randomMoveRange = 5f;
            m_lootTarget = null;
            ClearJobs();
            Zdo.Set(WorkerKey, false);
            Zdo.Set(HasBaseKey, false);
            ClearSleep();
            StopWork();
            ClearHome();
        }

        /// <summary>Ведёт варга к его месту в строю. Вне строя решает другая ветка ИИ.</summary>
        public bool DriveFormation(GameObject leader, float dt)
        {
            if (m_modeCache != VikingMode.Formation || leader == null)
                return false;
            // The slot is recomputed on every call from the leader's current transform and this
            // NPC's rank among count members.
            int index = FormationIndex(out int count);
            Transform t = leader.transform;
            Vector3 slot = FormationSlot(t, index, count, out Vector3 facing);
            float gap = Utils.DistanceXZ(slot, transform.position);
            // Three distance bands. Under 0.6 the NPC stops and turns to the slot's facing. Under
            // 7 it steers straight at the slot, running when more than 2.5 away. Farther out, the
            // move goes to MoveToFn. For example, a gap of 4 gives a direct run, and a gap of 1
            // gives a direct walk.
            if (gap < 0.6f)
            {
                m_ai.StopMoving();
                m_ai.LookTowards(facing);
            }
            else if (gap < 7f)
            {
                Vector3 direction = slot - transform.position;
                // Flattening y keeps the direct steer horizontal, matching the XZ distance used
                // for the bands.
                direction.y = 0f;
                m_ai.MoveTowards(direction, gap > 2.5f);
            }
            else
                MoveToFn(m_ai, dt, slot, 0.3f, true);
            return true;
        }

        /// <summary>Дистанция следования ≠ 3: иначе варга ведёт стандартное ветвление FollowTarget.
        /// Возвращает true, когда подвинул варга сам, вместо стандартного ветвления FollowTarget.</summary>
        public bool DriveFollowDistance(GameObject leader, float dt)
        {
            float target = Plugin.FollowDistance == null ? 3f : Plugin.FollowDistance.Value;
            // A configured distance of 3, give or take 0.05, returns false so the standard
            // FollowTarget branch runs. A missing config entry counts as 3.
            if (leader == null || Mathf.Abs(target - 3f) < 0.05f)
                return false;
            float dist = Vector3.Distance(leader.transform.position, transform.position);
            // Uses full 3D distance, unlike DriveFormation. With a target of 6, the NPC stops at 5
            // and moves toward the leader at 10. It passes true as the last MoveToFn argument only
            // beyond 13, for example at 14.
            if (dist < target)
                m_ai.StopMoving();
            else
                MoveToFn(m_ai, dt, leader.transform.position, 0f, dist > target + 7f);
            return true;
        }

        /// <summary>Порядковый номер варга в строю того же хозяина — по ZDOID, без локальной гонки порядка.</summary>
        private int FormationIndex(out int count)
        {
            // Collects every loaded NPC in formation mode under the same owner whose network view
            // is valid; this NPC is included.
            List<VikingNpc> senior = new List<VikingNpc>();
            foreach (VikingNpc other in All)
                if (other.m_ownerIdCache == m_ownerIdCache && other.m_modeCache == VikingMode.Formation
                    && other.m_nview.IsValid())
                    senior.Add(other);
            // Sorting by ZDOID, UserID first and then ID, gives every client the same order
            // regardless of how All is ordered. For ids (5,10), (5,3) and (2,7) the order is
            // (2,7), (5,3), (5,10), so the NPC with (5,3) gets index 1 of 3.
            senior.Sort((a, b) =>
            {
                ZDOID ida = a.Zdo.m_uid;
                ZDOID idb = b.Zdo.m_uid;
                return ida.UserID == idb.UserID ? ida.ID.CompareTo(idb.ID) : ida.UserID.CompareTo(idb.UserID);
            });
            count = senior.Count;
            // IndexOf returns -1 when this NPC is missing from the list, for example when its own
            // view is invalid. The clamp maps that to slot 0.
            return Mathf.Max(0, senior.IndexOf(this));
        }

        private void UpdateLoot()
        {
            // Looting is on when the loot order is set, while the NPC is working, or when
            // BerryLooting reports true.
            bool looting = Zdo.GetBool(LootKey, false) || IsWorking() || BerryLooting();
            // Лут занимает голову только когда у варга нет цели: бой важнее.
            if (!looting || m_backpack == null || m_backpack.GetInventory() == null
                || m_ai.GetTargetCreature() != null)
            {
                m_lootTarget = null;
                return;
            }
            // An existing target is kept until it stops being lootable or gets blacklisted.
            // m_lootSince restarts with every new search, and DriveLoot measures its 15-second
            // timeouts from it.
            if (m_lootTarget == null || !IsLootable(m_lootTarget) || IsBlacklisted(m_lootTarget))
            {
                m_lootTarget = FindLoot();
                m_lootSince = Time.time;
            }
        }

        private ItemDrop FindLoot()
        {
            // The item layer mask is looked up once and cached in a static field; 0 marks it as
            // not yet resolved.
            if (s_itemMask == 0)
                s_itemMask = LayerMask.GetMask("item");
            // When the NPC has a follow target, drops more than 20 units from that target are
            // skipped.
            GameObject anchor = m_ai.GetFollowTarget();
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            bool nearKill = RecentKillSite(out Vector3 kill);
            // У места недавнего убийства ищем и там: добыча у туши берётся даже вне рабочей зоны.
            IEnumerable<Collider> search = Physics.OverlapSphere(transform.position, 10f, s_itemMask);
            if (nearKill)
                search = search.Concat(Physics.OverlapSphere(kill, 4f, s_itemMask));
            foreach (Collider c in search)
            {
                ItemDrop drop = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (drop == null || IsBlacklisted(drop) || !IsLootable(drop))
                    continue;
                if (anchor != null && Vector3.Distance(drop.transform.position, anchor.transform.position) > 20f)
                    continue;
                // Working NPCs are held to their work area, except for drops within 4.5 of a
                // recent kill site.
                bool beside = nearKill && Vector3.Distance(drop.transform.position, kill) < 4.5f;
                if (IsWorking() && !beside && !InWorkArea(drop.transform.position))
                    continue;
                float dist = Vector3.Distance(drop.transform.position, transform.position);
                // Keeps the nearest candidate by 3D distance. The result is null when nothing
                // passes the filters.
                if (dist < bestDist)
                {
                    best = drop;
                    bestDist = dist;
                }
            }
            return best;
        }

        private bool IsLootable(ItemDrop drop)
        {
            // Only auto-pickup drops that are not build pieces and have a valid network view
            // qualify.
            if (drop == null || !drop.m_autoPickup || drop.IsPiece())
                return false;
            ZNetView nview = drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return false;
            // Reloads the drop's item data before it is read below.
            drop.Load();
            ItemDrop.ItemData item = drop.m_itemData;
            Inventory backpack = m_backpack.GetInventory();
            // The item must fit in the backpack and keep it within BackpackMaxWeight. With a limit
            // of 300 and 280 already carried, a 25-weight item is refused and a 20-weight one is
            // accepted.
            return item != null && !item.m_pickedUp && backpack.CanAddItem(item)
                && backpack.GetTotalWeight() + item.GetWeight() <= Plugin.BackpackMaxWeight.Value;
        }

        /// <summary>Идёт к цели лута и подбирает всё, что лежит рядом с ней.</summary>
        public bool DriveLoot(float dt)
        {
            ItemDrop target = m_lootTarget;
            // Returns false, leaving the tick to other behaviour, when there is no loot target,
            // the AI has a creature target, or the NPC is busy or downed. Otherwise this method
            // takes the tick and returns true.
            if (target == null || m_ai.GetTargetCreature() != null || IsBusy() || IsDowned())
                return false;
            Vector3 pos = target.transform.position;
            // Until the NPC is within 1.8 of the drop it keeps approaching. The give-up path below
            // runs only when it is stuck or 15 seconds have passed since m_lootSince.
            if (!Approach(pos, pos, 1.8f, dt, target, ArriveHeight))
            {
                if (IsStuck() || Time.time - m_lootSince > 15f)
                {
                    // A successful teleport next to the drop restarts the 15-second clock instead
                    // of giving up.
                    if (TeleportNear(pos, 1f, target))
                    {
                        m_lootSince = Time.time;
                        return true;
                    }
                    NoteGaveUp(target);
                    CountGiveUp();
                    // Giving up blacklists the target and every drop within 2.5 of it, the same
                    // radius used for pickup, so FindLoot skips that whole spot next time.
                    foreach (Collider c in Physics.OverlapSphere(pos, 2.5f, s_itemMask))
                    {
                        ItemDrop d = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                        if (d != null)
                            Blacklist(d);
                    }
                    Blacklist(target);
                    m_lootTarget = null;
                }
                return true;
            }
            bool wantsToOwn = false;
            // On arrival, everything lootable within 2.5 of the target is collected, not only the
            // target itself.
            foreach (Collider c in Physics.OverlapSphere(pos, 2.5f, s_itemMask))
            {
                ItemDrop d = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (d == null || IsBlacklisted(d) || !IsLootable(d))
                    continue;
                // When CanPickup(false) fails, the loop asks for ownership and moves on.
                // wantsToOwn keeps the NPC here for another attempt on a later tick.
                if (!d.CanPickup(false))
                {
                    // Чужой предмет нельзя вырывать: просим владельца отдать его.
                    d.RequestOwn();
                    wantsToOwn = true;
                    continue;
                }
                // A clone goes into the backpack, and the world drop is destroyed only when
                // AddItem succeeds, so a refused item stays on the ground.
                if (m_backpack.GetInventory().AddItem(d.m_itemData.Clone()))
                    ZNetScene.instance.Destroy(d.gameObject);
            }
            // While ownership is pending, the NPC stays on this spot until 15 seconds after
            // m_lootSince. After that, or when nothing was pending, it searches for the next drop.
            if (wantsToOwn && Time.time - m_lootSince < 15f)
                return true;
            m_lootTarget = FindLoot();
            m_lootSince = Time.time;
            return true;
        }

        /// <summary>
        /// Регистрирует RPC торговца, одолжения, передачи, дуэли, сопровождения и прочих поручений.
        /// </summary>
        private void RegisterBacklogRpcs()
        {
            // Lend, LendReturn, Transfer, Poach, TakeOutlaw, ReleaseOutlaw and ExecuteOutlaw go
            // through RpcAuth.Own; the rest are bound to their handlers directly.
            m_nview.Register<long, string, int>("VNPC_TraderOrder",
                (sender, pid, prefab, qty) => RPC_TraderOrder(sender, pid, prefab, qty));
            m_nview.Register<long, int>("VNPC_TraderCollect",
                (sender, pid, quantity) => RPC_TraderCollect(sender, pid, quantity));
            m_nview.Register<long, long, string>("VNPC_Lend",
                RpcAuth.Own<long, string>(RPC_Lend));
            m_nview.Register<long>("VNPC_LendReturn", RpcAuth.Own(RPC_LendReturn));
            m_nview.Register<long, long, string>("VNPC_Transfer",
                RpcAuth.Own<long, string>(RPC_Transfer));
            m_nview.Register<long, bool>("VNPC_Duel",
                (sender, pid, start) => RPC_Duel(sender, pid, start));
            m_nview.Register<long, Vector3, int>("VNPC_Escort",
                (sender, pid, point, barrels) => RPC_Escort(sender, pid, point, barrels));
            m_nview.Register<long>("VNPC_EscortPaid", (sender, pid) => RPC_EscortPaid(sender, pid));
            m_nview.Register<long, int>("VNPC_HermitAsked",
                (sender, pid, option) => RPC_HermitAsked(sender, pid, option));
            m_nview.Register<long, int>("VNPC_PoachTried",
                (sender, pid, choice) => RPC_PoachTried(sender, pid, choice));
            m_nview.Register<long, string>("VNPC_Poach",
                RpcAuth.Own<string>(RPC_Poach));
            m_nview.Register<long, string>("VNPC_TakeOutlaw",
                RpcAuth.Own<string>(RPC_TakeOutlaw));
            m_nview.Register<long>("VNPC_ReleaseOutlaw", RpcAuth.Own(RPC_ReleaseOutlaw));
            m_nview.Register<long>("VNPC_ExecuteOutlaw", RpcAuth.Own(RPC_ExecuteOutlaw));
            m_nview.Register<long, int>("VNPC_TraderPrepay",
                (sender, pid, prepay) => RPC_TraderPrepay(sender, pid, prepay));
            m_nview.Register<string>("VNPC_Demand", RPC_Demand);
            m_nview.Register<string, float>("VNPC_Supply", RPC_Supply);
            m_nview.Register<long>("VNPC_Sharpen", RPC_Sharpen);
            m_nview.Register<bool>("VNPC_AddKill", (sender, hurtAndDowned) => RPC_AddKill(sender, hurtAndDowned));
            m_nview.Register<long>("VNPC_Prestige",
                (sender, pid) => RPC_Prestige(sender, pid));
        }

        // ----- передача и одолжение -----

        internal bool IsLent()
        {
            // A nonzero lender id is the only marker of an active loan. An invalid network view
            // counts as not lent.
            return m_nview.IsValid() && Zdo.GetLong(LentFromKey, 0L) != 0L;
        }

        internal string LentLine()
        {
            if (!IsLent())
                return null;
            // Remaining ticks are converted to seconds and divided by DayLengthSeconds, so half a
            // day left prints as 0.5. The Max clamp shows 0.0 rather than a negative value once
            // the deadline has passed but UpdateLending has not yet returned the NPC.
            double days = TimeSpan.FromTicks(Math.Max(0L, Zdo.GetLong(LentUntilKey, 0L) - Now)).TotalSeconds
                          / DayLengthSeconds;
            return $"<color=#a0d0ff>$vnpc_lent_line {Zdo.GetString(LentFromNameKey, "")}"
                   + $" · $vnpc_lent_back_in {days:0.0} $vnpc_unit_day</color>";
        }

        private void AddOwnershipOptions(Player player, List<VikingDialog.Option> options)
        {
            // Only the owner sees these options, and traders get none.
            if (!IsOwnedBy(player) || IsTrader())
                return;
            // Candidate recipients are other living players within HandOverRange of the owner, not
            // of the NPC.
            List<Player> near = Player.GetAllPlayers()
                .Where(other => other != null && other != player && !other.IsDead()
                                && Vector3.Distance(other.transform.position, player.transform.position) <= HandOverRange)
                .ToList();
            // Debt disables lending and transferring and takes precedence over the nobody-near
            // reason. An empty reason string is what enables each option.
            bool blocked = GetDebt() > 0;
            // A lent NPC offers only the return option here, because lend and transfer are both
            // guarded by IsLent.
            if (IsLent())
                options.Add(new VikingDialog.Option(
                        $"$vnpc_opt_lend_return {Zdo.GetString(LentFromNameKey, "")}", true,
                        () => m_nview.InvokeRPC("VNPC_LendReturn", player.GetPlayerID()))
                    .WithIcon("LeatherScraps"));
            else if (IsCompanion())
            {
                string reason = blocked ? " ($vnpc_reason_debt)" : near.Count == 0 ? " ($vnpc_reason_nobody_near)" : "";
                options.Add(new VikingDialog.Option(
                        $"$vnpc_opt_lend ({Plugin.LendDays.Value} $vnpc_unit_day){reason}",
                        reason.Length == 0, () => OpenHandOverDialog(player, near, true))
                    .WithIcon("LeatherScraps"));
            }
            if (!IsLent())
            {
                string reason = blocked ? " ($vnpc_reason_debt)" : near.Count == 0 ? " ($vnpc_reason_nobody_near)" : "";
                options.Add(new VikingDialog.Option("$vnpc_opt_transfer" + reason, reason.Length == 0,
                        () => OpenHandOverDialog(player, near, false))
                    .WithIcon("BeltStrength|SilverNecklace"));
            }
            if (VikingModules.World && IsCompanion() && !IsDowned())
            {
                // The duel option is disabled when either the NPC or the player is below 60%
                // health, or a duel is already running.
                bool hurt = m_character.GetHealthPercentage() < 0.6f
                            || player.GetHealthPercentage() < 0.6f;
                options.Add(new VikingDialog.Option("$vnpc_opt_duel" + (hurt ? " ($vnpc_reason_duel_hurt)" : ""),
                        !hurt && !IsDueling(),
                        () => m_nview.InvokeRPC("VNPC_Duel", player.GetPlayerID(), true))
                    .WithIcon("KnifeFlint|SwordBronze"));
            }
        }

        private void OpenHandOverDialog(Player player, List<Player> near, bool lend)
        {
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            foreach (Player target in near)
            {
                // A recipient is disabled once their companion count reaches CompanionLimit,
                // unless this NPC is a worker, which skips the count.
                bool fits = IsWorker() || CountCompanions(target) < CompanionLimit();
                string label = target.GetPlayerName() + (fits ? "" : " ($vnpc_squad_full)");
                options.Add(new VikingDialog.Option(label, fits, () =>
                {
                    // Sends the acting player's id first, then the recipient's id and name. The
                    // handlers repeat the ownership, loan and debt checks where the NPC's view is
                    // owned.
                    m_nview.InvokeRPC(lend ? "VNPC_Lend" : "VNPC_Transfer",
                        player.GetPlayerID(), target.GetPlayerID(), target.GetPlayerName());
                    player.Message(MessageHud.MessageType.Center, GetNameToken() + ": "
                        + (lend ? "$vnpc_msg_lent" : "$vnpc_msg_transferred") + " " + target.GetPlayerName());
                }));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenCompanionDialog(player)));
            VikingDialog.Open(this, GetNameToken() + " — " + (lend ? "$vnpc_opt_lend" : "$vnpc_opt_transfer"),
                lend ? $"$vnpc_lend_hint {Plugin.LendDays.Value} $vnpc_unit_day" : "$vnpc_transfer_hint",
                options);
        }

        private void RPC_Lend(long sender, long playerId, long toId, string toName)
        {
            // Runs only on the network owner and only for the current owner. It refuses a second
            // loan, non-companions, debt, a zero recipient, and a recipient equal to the owner.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || IsLent() || !IsCompanion()
                || GetDebt() > 0 || toId == 0L || toId == playerId)
                return;
            Zdo.Set(LentFromKey, playerId);
            // The lender's name is copied from OwnerNameKey before HandTo overwrites it, so
            // ReturnFromLend can restore it.
            Zdo.Set(LentFromNameKey, Zdo.GetString(OwnerNameKey, ""));
            // The deadline is Now plus LendDays game days, each DayLengthSeconds long, stored in
            // ticks. A LendDays of 2 sets it two day-lengths ahead.
            Zdo.Set(LentUntilKey, Now + TimeSpan.FromSeconds(Plugin.LendDays.Value * DayLengthSeconds).Ticks);
            HandTo(toId, toName);
            // Integer Random.Range excludes the upper bound, so the line picks variant 1 or 2.
            Say($"$vnpc_say_lent_{UnityEngine.Random.Range(1, 3)}");
        }

        private void RPC_LendReturn(long sender, long playerId)
        {
            // Either the borrower, who is the current owner, or the original lender may end the
            // loan early.
            if (m_nview.IsOwner() && IsLent()
                && (GetOwnerId() == playerId || Zdo.GetLong(LentFromKey, 0L) == playerId))
                ReturnFromLend();
        }

        private void ReturnFromLend()
        {
            // Reads the lender before clearing the loan keys, then hands the NPC back through
            // HandTo.
            long original = Zdo.GetLong(LentFromKey, 0L);
            string originalName = Zdo.GetString(LentFromNameKey, "");
            Zdo.Set(LentFromKey, 0L);
            Zdo.Set(LentFromNameKey, "");
            Zdo.Set(LentUntilKey, 0L);
            HandTo(original, originalName);
            Say($"$vnpc_say_lend_back_{UnityEngine.Random.Range(1, 3)}");
        }

        private void RPC_Transfer(long sender, long playerId, long toId, string toName)
        {
            // A transfer writes no loan keys, so the change of owner is permanent. It is refused
            // for lent NPCs, traders and NPCs with debt.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || IsLent() || IsTrader() || GetDebt() > 0
                || toId == 0L || toId == playerId)
                return;
            HandTo(toId, toName);
            StartLoyalty();
            Say($"$vnpc_say_transferred_{UnityEngine.Random.Range(1, 3)}");
        }

        /// <summary>
        /// Ends any duel and rewrites owner id and name. Non-workers are reset to mode 0, with
        /// FollowKey holding the new owner's name and the live follow target cleared; workers keep
        /// their mode. RefreshCache runs after every key is written.
        /// </summary>
        private void HandTo(long playerId, string playerName)
        {
            StopDuel();
            Zdo.Set(OwnerIdKey, playerId);
            Zdo.Set(OwnerNameKey, playerName);
            if (!IsWorker())
            {
                Zdo.Set(ModeKey, 0);
                Zdo.Set(FollowKey, playerName);
                m_ai.SetFollowTarget(null);
            }
            m_waitingForOwner = false;
            RefreshCache();
        }

        /// <summary>Раз в 5 с проверяет срок одолжения во всех режимах и по истечении возвращает варга.</summary>
        private void UpdateLending()
        {
            // m_lendCheckAt limits the check to once every 5 seconds of game time.
            if (Time.time < m_lendCheckAt)
                return;
            m_lendCheckAt = Time.time + 5f;
            if (IsLent() && Now >= Zdo.GetLong(LentUntilKey, 0L))
                ReturnFromLend();
        }

        /// <summary>Возвращает просроченное одолжение прямо по данным объекта — годится и для выгруженных варгов.</summary>
        internal static bool ReturnOverdueZdo(ZDO zdo, long now)
        {
            // Repeats the effect of ReturnFromLend on raw ZDO data, so no loaded NPC is needed. It
            // returns false when there is no loan or when the deadline, compared with the caller's
            // now, has not passed. Unlike HandTo, it neither stops a duel nor calls RefreshCache.
            long from = zdo.GetLong(LentFromKey, 0L);
            if (from == 0L || now < zdo.GetLong(LentUntilKey, 0L))
                return false;
            string fromName = zdo.GetString(LentFromNameKey, "");
            zdo.Set(OwnerIdKey, from);
            zdo.Set(OwnerNameKey, fromName);
            zdo.Set(LentFromKey, 0L);
            zdo.Set(LentFromNameKey, "");
            zdo.Set(LentUntilKey, 0L);
            // Workers keep their mode; other NPCs go back to mode 0, following the lender by name.
            if (!zdo.GetBool(WorkerKey, false))
            {
                zdo.Set(ModeKey, 0);
                zdo.Set(FollowKey, fromName);
            }
            return true;
        }


        /// <summary>«Всех домой» — по всему миру: загруженным варгам игрока шлёт орден, выгруженных ставит у дома правкой ZDO.</summary>
        internal static void AllHomeServer(long sender, long playerId)
        {
            // Scans every ZDO from WorldScan for this prefab and keeps those owned by playerId
            // that are neither hostile nor traders.
            List<ZDO> zdos = WorldScan.Of("VNPC_Viking");
            int homed = 0, homeless = 0;
            long session = ZDOMan.GetSessionID();
            foreach (ZDO zdo in zdos.Where(zdo =>
                         zdo.GetLong(OwnerIdKey, 0L) == playerId && zdo.GetLong(HostileToKey, 0L) == 0L
                         && !zdo.GetBool(TraderKey, false)))
            {
                bool hasBed = zdo.GetLong(BedIdKey, 0L) != 0L, hasBase = zdo.GetBool(HasBaseKey, false);
                // NPCs with neither a bed nor a base count as homeless and are left where they
                // are.
                if (!hasBed && !hasBase)
                {
                    homeless++;
                    continue;
                }
                long owner = zdo.GetOwner();
                // Decides whether the NPC is loaded. When this session holds the ZDO, that means
                // finding its instance in the scene; when another peer holds it, the position must
                // lie in that peer's active area. A ZDO held by nobody or by an unknown peer
                // counts as unloaded.
                ZNetPeer holder = owner != 0L && owner != session ? ZNet.instance.GetPeer(owner) : null;
                bool loaded = owner == session ? ZNetScene.instance != null
                                                 && ZNetScene.instance.FindInstance(zdo.m_uid) != null
                    : holder != null && ZNetScene.InActiveArea(zdo.GetPosition(), holder.GetRefPos());
                // Both loaded and unloaded NPCs with a bed or base count as homed.
                homed++;
                if (loaded)
                {
                    // Загружен: шлём орден через RPC владельца объекта.
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "VNPC_Order",
                        playerId, (int)VikingOrder.GoHome, zdo.GetPosition(), ZDOID.None);
                    continue;
                }
                // Выгружен: забираем объект себе и ставим варга у дома.
                if (owner != session)
                    zdo.SetOwner(session);
                // A bed takes priority over the base. If the chosen key is missing, the current
                // position is used, and the NPC is set to patrol where it stands, lifted 0.3
                // units.
                Vector3 destination = hasBed ? zdo.GetVec3(HomeKey, zdo.GetPosition()) : zdo.GetVec3(BaseKey, zdo.GetPosition());
                zdo.Set(ModeKey, (int)VikingMode.Patrol);
                zdo.Set(FollowKey, "");
                zdo.Set(GoingHomeKey, false);
                zdo.Set(ZDOVars.s_patrol, true);
                zdo.Set(ZDOVars.s_patrolPoint, destination);
                zdo.SetPosition(destination + Vector3.up * 0.3f);
            }
            // The summary goes only to the sender: for example 3 homed, or 3 homed and 1 homeless
            // when one NPC had no bed or base.
            string text = homeless > 0 ? $"$vnpc_msg_all_home {homed} · $vnpc_msg_all_home_homeless {homeless}"
                : $"$vnpc_msg_all_home {homed}";
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_RosterMessage", text);
        }

        /// <summary>
        /// Запоминает, куда и за чем варг сейчас движется, для оверлеев путей и памяти.
        /// </summary>
        private void NoteMove(MoveNote note, Vector3 goal, object key)
        {
            if (!VikingPathOverlay.Enabled && !MemoryMapOverlay.Enabled)
                return;             // никто не смотрит — не плодим слой
            // Records the goal, key and time of the latest move for the overlays to draw.
            m_moveNote = note;
            m_moveNoteAt = Time.time;
            m_noteGoal = goal;
            m_noteKey = key;
        }

        /// <summary>Помечает, что варг бросил цель, для оверлеев и лога.</summary>
        private void NoteGaveUp(object key)
        {
            if (!VikingPathOverlay.Enabled && !MemoryMapOverlay.Enabled)
                return;
            // Uses the goal from the last NoteMove as the abandoned destination and logs both
            // positions to one decimal place.
            m_gaveUpAt = Time.time;
            m_gaveUpWhat = DescribeKey(key);
            m_gaveUpGoal = m_noteGoal;
            Plugin.Log.LogInfo($"[vnpc_path] {Localization.instance.Localize(GetNameToken())} бросил цель «{Localization.instance.Localize(m_gaveUpWhat)}»: "
                               + $"стоял {transform.position:F1}, цель {m_gaveUpGoal:F1}");
        }
    }
}
