/*
 * Runs a worker NPC's daily jobs and its escort requests. DriveWork is called with the frame time:
 * it walks the NPC to the current WorkTask's point, handles being stuck, aims melee swings, and
 * when the shared m_actionCooldown runs out hands the task to PerformTask, which acts and usually
 * clears m_task. UpdateWorkShield and HideWeaponsNow decide what the hands hold while working,
 * idling or sleeping. The escort part keeps its state in the networked ZDO: dialog options start,
 * cancel or claim an escort, and RPC_Escort and RPC_EscortPaid write or clear those keys only on
 * the owning peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc {
    public partial class VikingNpc {
        // ---- equipment ----

        // Put the weapon away (or pull out the shield) when no work or
        // fight action needs the hands.
        private void UpdateWorkShield() {
            // Since && binds tighter than ||, this leaves early when the NPC is neither a worker
            // nor sleeping, or whenever an attack is running. A non-worker that still has
            // m_weaponsHidden set gets it reset, and its gear signature cleared, so weapons may
            // come back.
            if (!IsWorker() && !IsSleeping() || m_character.InAttack()) {
                if (m_weaponsHidden && !IsWorker()) {
                    m_weaponsHidden = false;
                    m_gearSignature = null;
                }
                return;
            }
            // Carrying means actively working with no defence and no creature targeted; in that
            // state only the shield is taken off, so the hands stay free.
            bool carrying = IsWorking() && !IsDefending()
                && m_ai.GetTargetCreature() == null;
            ItemDrop.ItemData leftItem = s_leftItem.Invoke(m_character);
            // Hidden weapons win over both the carrying and the defending branch. Leaving the
            // hidden state clears the gear signature, the same as the early return above.
            bool hidden = HideWeaponsNow();
            if (!hidden && m_weaponsHidden) {
                m_weaponsHidden = false;
                m_gearSignature = null;
            }
            if (hidden) {
                m_weaponsHidden = true;
                ItemDrop.ItemData rightItem = s_rightItem.Invoke(m_character);
                // The work tool is spared in both hands. A right-hand item that counts as bare
                // hands is not a real weapon, so it stays equipped.
                if (leftItem != null && leftItem != m_workTool) {
                    m_character.UnequipItem(leftItem, false);
                }
                if (rightItem != null && rightItem != m_workTool
                                      && rightItem.IsWeapon()
                                      && !IsBareHands(m_character, rightItem)) {
                    m_character.UnequipItem(rightItem, false);
                }
                return;
            }
            if (carrying) {
                if (leftItem != null && leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
                    m_character.UnequipItem(leftItem, false);
                }
                return;
            }
            // Guards and sleepers defend — but never next to a
            // two-handed weapon.
            ItemDrop.ItemData rightHand = s_rightItem.Invoke(m_character);
            // A shield is only added when the left hand is empty and the right hand holds nothing
            // two-handed. The best shield is then picked by block power.
            if (leftItem != null
                || rightHand != null && rightHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) {
                return;
            }
            ItemDrop.ItemData shield = BestOf(
                m_character.GetInventory(), ItemDrop.ItemData.ItemType.Shield,
                item => item.m_shared.m_blockPower);
            if (shield != null) {
                m_character.EquipItem(shield, false);
            }
        }

        private bool HideWeaponsNow() {
            // Weapons stay out whenever there is any sign of danger: defending, hunting m_prey, or
            // a targeted creature. Awake guards, and NPCs not in Home mode, also keep them out.
            if (!Plugin.HideWeaponsOutOfCombat.Value || IsDefending()
                || m_prey != null || m_ai.GetTargetCreature() != null) {
                return false;
            }
            if (!IsSleeping() && (GetJob() == VikingJob.Guard || m_modeCache != VikingMode.Home)) {
                return false;
            }
            // The enemy scan, a 20 m radius around the NPC, is throttled to once every 2 seconds.
            // Between scans the cached m_calm answer is returned.
            if (Time.time >= m_calmCheckAt) {
                m_calmCheckAt = Time.time + 2f;
                m_calm = !BaseAI.HaveEnemyInRange(m_character, transform.position, 20f);
            }
            return m_calm;
        }

        /// <summary>
        /// Unequips the work tool and also deletes it from the inventory, so the tool never stays
        /// behind as loot. Passing restoreGear = false keeps the gear signature as it is.
        /// </summary>
        private void RemoveWorkTool(bool restoreGear = true) {
            if (m_workTool == null) {
                return;
            }
            m_character.UnequipItem(m_workTool, false);
            m_character.GetInventory().RemoveItem(m_workTool);
            m_workTool = null;
            if (restoreGear) {
                m_gearSignature = null;
            }
        }

        // ---- carrying out the task ----

        public bool DriveWork(float dt) {
            // Returns false when nothing was driven this frame, and true when the NPC was moved,
            // turned or acted for its task. A targeted creature always takes priority over work.
            if (m_task == null || IsBusy() || IsDowned()
                || m_ai.GetTargetCreature() != null) {
                return false;
            }
            WorkTask task = m_task;
            // Plant and Walk tasks, and any task marked NoTarget, work from a point alone. For
            // every other kind a null Target means the object is gone, and the task is dropped.
            if (task.Target == null && task.Kind != TaskKind.Plant && task.Kind != TaskKind.Walk
                && !task.NoTarget) {
                NoteFelled(task);
                m_task = null;
                return false;
            }
            // A hit task whose target is the log or destructible under the NPC's feet cannot be
            // swung at. The NPC first steps away from the target's collider centre.
            if (task.Kind == TaskKind.Hit && StandingOn(task.Target)) {
                StepOff(task.Collider != null ? task.Collider.bounds.center
                    : task.Target.transform.position);
                return true;
            }
            Vector3 point = TaskPoint(task);
            // When outside is false the NPC is still approaching. A task with a fixed Stand is
            // walked to within 0.8 m; otherwise the reach-up variant is used, with a separate
            // upward allowance for repairs.
            bool outside = task.HasStand
                ? Approach(task.Stand, task.Stand, 0.8f, dt, task, 1.8f)
                : task.Kind == TaskKind.Repair
                    ? ApproachReachUp(task, point, dt, RepairReachUp)
                    : ApproachReachUp(task, point, dt, InteractReachUp);
            // Chests count as reached within 1.8 m horizontally and 2.5 m vertically, even when
            // Approach has not finished.
            if (!outside && IsChestTask(task.Kind)
                && Utils.DistanceXZ(point, transform.position) < 1.8f
                && Mathf.Abs(point.y - transform.position.y) < 2.5f) {
                outside = true;
            }
            if (!outside) {
                if (IsStuck()) {
                    // A stuck NPC may still act if it is close enough: within 5 m of a chest, or
                    // within Reach + 2.5 m of a station (Reach 2 gives 4.5 m).
                    if (IsChestTask(task.Kind)
                        && Utils.DistanceXZ(point, transform.position) < 5f
                        || IsStationTask(task.Kind)
                        && Utils.DistanceXZ(point, transform.position) < task.Reach + 2.5f) {
                        m_ai.StopMoving();
                        PerformTask(task, point);
                        return true;
                    }
                    if (IsGuardPatrolTask()) {
                        NextPatrolPoint();
                        return true;
                    }
                    // The teleport radius is Reach × 0.6 but at least 0.9 m; for example, Reach 2
                    // gives 1.2 m. When the teleport fails, the task is counted as given up and
                    // its target is blacklisted.
                    if (TeleportNear(point, Mathf.Max(0.9f, task.Reach * 0.6f),
                            task.Target ?? (object)task)) {
                        return true;
                    }
                    NoteGaveUp(task);
                    CountGiveUp();
                    Blacklist(task.Target);
                    m_task = null;
                }
                return true;
            }
            // Trees skip this step. For other hit targets, while the swing cannot yet connect, the
            // NPC walks closer instead of turning and attacking.
            if (task.Kind == TaskKind.Hit && StepIntoReach(task, point)) {
                return true;
            }
            m_ai.StopMoving();
            Vector3 toPoint = point - transform.position;
            toPoint.y = 0f;
            // When the task point is within 0.5 m horizontally (0.25 squared), the direction is
            // too unstable. The collider's centre is used instead.
            if (toPoint.sqrMagnitude < 0.25f && task.Collider != null) {
                toPoint = task.Collider.bounds.center - transform.position;
                toPoint.y = 0f;
            }
            if (task.Kind == TaskKind.Hit) {
                toPoint = HitAim(task, point, toPoint);
                // The flattened swing direction is stored so that PerformTask can test the facing
                // against it, rather than against the raw point.
                task.AimFacing = new Vector3(toPoint.x, 0f, toPoint.z);
            }
            m_ai.LookTowards(toPoint);
            // The cooldown only counts down while the NPC is in position. Walking does not use it
            // up.
            m_actionCooldown -= dt;
            if (m_actionCooldown > 0f) {
                return true;
            }
            PerformTask(task, point);
            NoteWorkAction(task);
            // PerformTask sets the base cooldown for most kinds, and WorkPace then scales it. For
            // example, Pick sets 1 s, and a pace factor of 0.8 would leave 0.8 s.
            m_actionCooldown *= WorkPace();
            return true;
        }

        // Approach with a capped upward allowance: a point that lies only a
        // little above the worker is walked to at the worker's own height.
        private bool ApproachReachUp(WorkTask task, Vector3 point, float dt, float reachUp) {
            // The walk target is ApproachPoint at 60% of the task reach, and Approach still checks
            // arrival against the full Reach.
            Vector3 walkPoint = ApproachPoint(point, task.Reach * 0.6f);
            float gain = point.y - transform.position.y;
            // Example: a point 1.2 m above the NPC with a reachUp of 1.5 is walked to at the NPC's
            // own height. A point 2 m up, or any point below, keeps its real height.
            if (gain > 0f && gain < reachUp) {
                walkPoint.y = transform.position.y;
            }
            return Approach(walkPoint, point, task.Reach, dt, task, reachUp);
        }

        private Attack CurrentAttack() {
            return m_character.GetCurrentWeapon()?.m_shared.m_attack;
        }

        private Vector3 SwingOrigin() {
            Attack attack = CurrentAttack();
            if (attack == null) {
                return transform.position + Vector3.up;
            }
            // The swing starts at the attack's origin joint on the visual model when it has one,
            // otherwise at the root. In both cases it is raised by m_attackHeight. With no weapon,
            // the origin is 1 m above the feet.
            Transform joint = string.IsNullOrEmpty(attack.m_attackOriginJoint)
                ? null : Utils.FindChild(m_character.GetVisual().transform,
                    attack.m_attackOriginJoint);
            return (joint != null ? joint.position : transform.position)
                + Vector3.up * attack.m_attackHeight;
        }

        // Nearest point on a collider's actual surface. Convex colliders use
        // ClosestPoint; non-convex meshes are raycast towards their centre,
        // then from above, and fall back to the bounds.
        private static Vector3 SurfacePoint(Collider collider, Vector3 from) {
            if (!(collider is MeshCollider mesh) || mesh.convex) {
                return collider.ClosestPoint(from);
            }
            // Non-convex MeshColliders cannot use ClosestPoint. The first try is a ray straight at
            // the bounds' centre, skipped when the start is within 0.01 m of that centre.
            Bounds b = collider.bounds;
            Vector3 toward = b.center - from;
            float dist = toward.magnitude;
            if (dist > 0.01f && collider.Raycast(
                    new Ray(from, toward / dist), out RaycastHit hit, dist)) {
                return hit.point;
            }
            // The downward rays start 1 m above the bounds' top and run for the height plus 2 m,
            // so they cross the whole collider. The first one tries above the start, the second
            // above the centre.
            Vector3[] downs = {
                new Vector3(from.x, b.max.y + 1f, from.z),
                new Vector3(b.center.x, b.max.y + 1f, b.center.z)
            };
            foreach (Vector3 over in downs) {
                if (collider.Raycast(new Ray(over, Vector3.down), out hit,
                        b.size.y + 2f)) {
                    return hit.point;
                }
            }
            return collider.ClosestPointOnBounds(from);
        }

        // The point a swing must aim at: trees are aimed at horizontally
        // from the swing origin, everything else at its nearest surface.
        private Vector3 HitAimTarget(WorkTask task, Vector3 point) {
            Vector3 origin = SwingOrigin();
            // Trees keep their own x and z, but the height is taken from the swing origin, which
            // makes the aim level.
            if (task.Target is TreeBase) {
                return new Vector3(point.x, origin.y, point.z);
            }
            if (task.Collider != null) {
                return SurfacePoint(task.Collider, origin);
            }
            return point;
        }

        // Melee contact range, with a safety margin.
        private float SwingReach() {
            Attack attack = CurrentAttack();
            // The weapon range is clamped to 1–3 m, then reduced by 15%. Example: a range of 2.2
            // gives 1.87 m, and no weapon (1.5) gives 1.275 m.
            return Mathf.Clamp(attack != null ? attack.m_attackRange : 1.5f, 1f, 3f) * 0.85f;
        }

        // True while the worker still needs to get closer to land the hit
        // (and walks there). Trees are handled elsewhere.
        private bool StepIntoReach(WorkTask task, Vector3 point) {
            if (task.Target is TreeBase) {
                return false;
            }
            Vector3 aim = HitAimTarget(task, point);
            // Reaching the aim point resets the out-of-reach timer, so later failures get a fresh
            // 3 seconds.
            if (Vector3.Distance(SwingOrigin(), aim) <= SwingReach()) {
                m_outOfReachSince = -1f;
                return false;
            }
            if (m_outOfReachSince < 0f) {
                m_outOfReachSince = Time.time;
            }
            // The 3 seconds count from the first frame out of reach. After a teleport the timer
            // starts again. If the teleport fails, the target is blacklisted and the task dropped.
            if (Time.time - m_outOfReachSince > 3f) {
                // Walking did not reach it: try a teleport, else give up.
                m_outOfReachSince = -1f;
                if (!TeleportNear(aim, 0.9f, task)) {
                    Blacklist(task.Target);
                    m_task = null;
                }
                return true;
            }
            Vector3 toAim = aim - transform.position;
            toAim.y = 0f;
            // Less than 0.2 m horizontally (0.04 squared) means the target is straight above or
            // below, out of reach. Walking cannot close that gap.
            if (toAim.sqrMagnitude < 0.04f) {
                // Right under the aim point yet out of reach: no step helps.
                Blacklist(task.Target);
                m_task = null;
                return true;
            }
            m_ai.MoveTowards(toAim.normalized, false);
            return true;
        }

        // Swing aim: the horizontal direction to the target, tilted by its
        // height relative to the swing origin.
        private Vector3 HitAim(WorkTask task, Vector3 point, Vector3 flat) {
            Vector3 origin = SwingOrigin();
            Vector3 toPoint = HitAimTarget(task, point) - origin;
            Vector3 plane = new Vector3(toPoint.x, 0f, toPoint.z);
            float reach = plane.magnitude;
            // Below 0.2 m of horizontal distance the angles become unstable, and the caller's flat
            // direction is kept.
            if (reach < 0.2f) {
                return flat;
            }
            Vector3 hit = plane / reach;
            // An offset weapon strikes beside its own ray: turn against the
            // weapon's lateral offset so the swing meets the aimed face.
            float offset = CurrentAttack()?.m_attackOffset ?? 0f;
            // Example: an offset of 0.3 at a reach of 1.0 turns the swing by asin(0.3) ≈ 17.5°,
            // opposite to the offset. The turn is only used when the reach is larger than the
            // offset plus 0.05, which keeps Asin's argument below 1.
            if (Mathf.Abs(offset) > 0.01f && reach > Mathf.Abs(offset) + 0.05f) {
                float turn = Mathf.Asin(offset / reach) * Mathf.Rad2Deg;
                hit = Quaternion.Euler(0f, -turn, 0f) * hit;
            }
            // Returns a unit vector. With toPoint.y = 0.5 and reach 1, vertical is 0.5 and the
            // horizontal part is scaled by √0.75 ≈ 0.87. The ±0.95 clamp keeps the swing from
            // pointing straight up or down.
            float vertical = Mathf.Clamp(toPoint.y / reach, -0.95f, 0.95f);
            return hit * Mathf.Sqrt(1f - vertical * vertical)
                + Vector3.up * vertical;
        }

        // Checks that swings change the target's data revision. On the
        // first stall the worker moves closer; on the second the target
        // is blacklisted.
        private bool NoteHitProgress(WorkTask task) {
            // A target without a valid ZNetView cannot be checked, so every swing is allowed.
            ZNetView znv = task.Target != null
                ? task.Target.GetComponent<ZNetView>() : null;
            if (znv == null || !znv.IsValid()) {
                return true;
            }
            uint revision = znv.GetZDO().DataRevision;
            // The first swing, and the first swing after moving closer, only record the revision.
            // Trace: swing 1 records it; swing 2 finds no change, so Reach is halved (2 to 1,
            // never below 0.9), HasStand is cleared and false is returned; swing 3 is graced
            // again; a fourth swing with no change blacklists the target.
            bool graceOver = !task.Swung || task.Repositioned;
            task.Swung = true;
            task.Repositioned = false;
            if (graceOver || revision != task.LastRevision) {
                task.LastRevision = revision;
                return true;
            }
            if (!task.CameCloser) {
                task.CameCloser = true;
                task.Repositioned = true;
                task.HasStand = false;
                task.Reach = Mathf.Max(0.9f, task.Reach * 0.5f);
                return false;
            }
            Blacklist(task.Target);
            m_task = null;
            return false;
        }

        private bool StandingOn(Component target) {
            // Only logs and destructibles can be stood on; trees are excluded even though they may
            // also match. The ray starts 0.6 m up and runs 1.6 m down, so it reaches 1 m below the
            // feet.
            if (target == null || target is TreeBase
                || !(target is TreeLog || target is Destructible)) {
                return false;
            }
            foreach (RaycastHit hit in Physics.RaycastAll(
                    transform.position + Vector3.up * 0.6f, Vector3.down,
                    1.6f, WorkMask)) {
                // Hits count only when the nearest IDestructible above the hit collider is the
                // target itself. Triggers are ignored.
                if (!hit.collider.isTrigger && (hit.collider.GetComponentInParent
                        <IDestructible>() as Component) == target) {
                    return true;
                }
            }
            return false;
        }

        private void StepOff(Vector3 center) {
            Vector3 away = transform.position - center;
            away.y = 0f;
            // When the NPC stands right on the centre, there is no direction away from it. It
            // backs off opposite to where it faces.
            if (away.sqrMagnitude < 0.01f) {
                away = -transform.forward;
            }
            m_ai.MoveTowards(away.normalized, false);
        }

        private Vector3 TaskPoint(WorkTask task) {
            // Trees are aimed at through their root position. Other hit targets use the collider
            // surface nearest a point 1 m above the feet. Targetless tasks fall back to
            // task.Point.
            if (task.Kind == TaskKind.Hit && task.Target is TreeBase tree) {
                return tree.transform.position;
            }
            return task.Kind == TaskKind.Hit && task.Collider != null
                ? SurfacePoint(task.Collider, transform.position + Vector3.up)
                : task.Target != null ? task.Target.transform.position
                                      : task.Point;
        }

        private void PerformTask(WorkTask task, Vector3 point) {
            switch (task.Kind) {
            default:
                break;

            case TaskKind.Hit:
                // A stored aim direction must be matched within 12°. Without one, looking at the
                // point within 25° is enough. While not aimed, or mid-attack, nothing happens and
                // the cooldown is not reset.
                bool aimed = task.AimFacing.sqrMagnitude > 0.01f
                    ? m_ai.IsLookingTowards(task.AimFacing, 12f)
                    : m_ai.IsLookingAt(point, 25f, false);
                if (!m_character.InAttack() && aimed) {
                    // A stalled swing is not started. The short 0.3 s cooldown lets the NPC retry
                    // soon with the reduced reach that NoteHitProgress set.
                    if (!NoteHitProgress(task)) {
                        m_actionCooldown = 0.3f;
                        break;
                    }
                    m_character.StartAttack(null, false);
                    m_actionCooldown = 0.6f;
                    task.StartedAt = Time.time;
                }
                break;

            case TaskKind.Pick:
                Pickable patch = (Pickable)task.Target;
                string crop = Utils.GetPrefabName(patch.gameObject);
                // Only a successful pick of a known crop leaves a pending replant entry at the
                // same spot. The entry lasts 1800 seconds.
                if (patch.Interact(m_character, false, false) && Crops.ContainsKey(crop)) {
                    m_pendingPlants.Add(new PendingPlant {
                        Position = patch.transform.position, Crop = crop,
                        Until = Time.time + 1800f
                    });
                }
                m_zanim.SetTrigger("interact");
                m_actionCooldown = 1f;
                m_task = null;
                break;

            case TaskKind.Honey:
                ZNetView hive = task.Target.GetComponent<ZNetView>();
                // Honey is only extracted when the hive reports some, but the interact animation
                // plays and the task ends either way.
                if (hive != null && hive.IsValid() && HoneyLevel((Beehive)task.Target) > 0) {
                    hive.InvokeRPC("RPC_Extract");
                }
                m_zanim.SetTrigger("interact");
                m_actionCooldown = 1f;
                m_task = null;
                break;

            case TaskKind.Plant:
                PlantCrop(task);
                m_actionCooldown = 1f;
                m_task = null;
                break;

            // The Feed, cook, sit, animal-feeding and brew cases do not clear m_task here.
            // FeedStation ends its task itself when Count or supplies run out.
            case TaskKind.Feed:
                FeedStation(task);
                m_actionCooldown = 0.5f;
                break;

            case TaskKind.Withdraw:
                TakeFromChest((Container)task.Target, task.Item, task.Count);
                // Sorters are exempt. Other jobs mark the withdrawn item as reserved until
                // ReservedSupplySeconds from now.
                if (m_activeJob != VikingJob.Sorter && task.Item != null) {
                    m_reservedSupply[task.Item] = Time.time + ReservedSupplySeconds;
                }
                m_actionCooldown = 0.8f;
                m_task = null;
                break;

            case TaskKind.Deposit:
                PutIntoChest((Container)task.Target);
                m_actionCooldown = 0.8f;
                m_task = null;
                break;

            case TaskKind.CookTake:
                TakeCooked(task);
                m_actionCooldown = 1f;
                break;

            case TaskKind.CookAdd:
                AddToStation(task);
                m_actionCooldown = 0.8f;
                break;

            case TaskKind.CookWatch:
                task.StartedAt = Time.time;
                m_actionCooldown = 0.5f;
                break;

            case TaskKind.Sit:
                SitDown((Chair)task.Target);
                task.StartedAt = Time.time;
                m_actionCooldown = 1f;
                break;

            case TaskKind.Walk:
                if (IsGuardPatrolTask()) {
                    NextPatrolPoint();
                } else {
                    m_task = null;
                }
                break;

            case TaskKind.Ask:
                AskAboutPrey(task);
                m_actionCooldown = 1.5f;
                m_task = null;
                break;

            case TaskKind.PutItem:
                PutItemIntoChest((Container)task.Target, task.Item);
                m_actionCooldown = 0.8f;
                m_task = null;
                break;

            case TaskKind.FeedAnimal:
                FeedAnimal(task);
                m_actionCooldown = 1f;
                break;

            case TaskKind.Drink:
                ConsumeNeed((Container)task.Target, task.Item);
                m_actionCooldown = 2.5f;
                m_task = null;
                break;

            case TaskKind.BrewTap:
                TapFermenter(task);
                m_actionCooldown = 1.5f;
                break;

            case TaskKind.BrewAdd:
                AddToFermenter(task);
                m_actionCooldown = 1f;
                break;

            case TaskKind.Custom:
                // A Custom task with no Act counts as done. The m_task == task check keeps a new
                // task that Act set from being cleared.
                bool done = task.Act == null || task.Act(task);
                m_actionCooldown = task.Cooldown;
                if (done && m_task == task) {
                    m_task = null;
                }
                break;

            case TaskKind.Repair:
                // The work tool's own attack animation is used when it has one; otherwise a fixed
                // hammer trigger is used.
                string repairAnim = m_workTool?.m_shared.m_attack?.m_attackAnimation;
                m_zanim.SetTrigger(string.IsNullOrEmpty(repairAnim) ? "swing_hammer" : repairAnim);
                ((WearNTear)task.Target).Repair();
                m_actionCooldown = 1.5f;
                m_task = null;
                break;
            }
        }

        private void PlantCrop(WorkTask task) {
            // Pending replant entries within 0.5 m of this spot are dropped first, even when
            // sowing then fails.
            m_pendingPlants.RemoveAll(plant => plant.Crop == task.Item
                && Vector3.Distance(plant.Position, task.Point) < 0.5f);
            // The item is looked up as a crop first, then as a tree. When neither matches, the ||
            // short-circuits and crop.Seed is never read.
            if (!Crops.TryGetValue(task.Item, out Crop crop)
                && !Trees.TryGetValue(task.Item, out crop)
                || BackpackCount(crop.Seed) <= 0) {
                return;
            }
            // Only crops are checked against the sowing rules and the zone's crop. Tree saplings
            // skip these checks.
            if (Crops.ContainsKey(task.Item)) {
                // A spot that can no longer be sown, or that belongs to
                // another crop, is forgotten instead.
                if (!CanSowAt(task.Point, GrowRadius(task.Item))
                    || (SettlementZones.CropSeedAt(task.Point) is string mixed
                        && mixed != crop.Seed)) {
                    ForgetSowSpot(task.Point);
                    return;
                }
            }
            m_backpack.GetInventory().RemoveItem(crop.Seed, 1);
            Instantiate(crop.Sapling, task.Point,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            m_zanim.SetTrigger("interact");
        }

        private void FeedStation(WorkTask task) {
            ZNetView station = task.Target.GetComponent<ZNetView>();
            // A lost station, a used-up Count or an empty bag ends the task. That is how a Feed
            // task finishes.
            if (station == null || !station.IsValid() || task.Count <= 0
                || BackpackCount(task.Item) <= 0) {
                m_task = null;
                return;
            }
            // No ore goes in while the smelter's output is at the
            // settlement's limit.
            if (!task.IsFuel
                && task.Target.GetComponent<Smelter>() is Smelter smelter
                && smelter.m_conversion.Any(conversion =>
                    conversion.m_from != null
                    && conversion.m_from.gameObject.name == task.PrefabName
                    && conversion.m_to != null
                    && SettlementResourceLimits.IsAtLimit(
                        this, conversion.m_to,
                        smelter.transform.position))) {
                m_task = null;
                return;
            }
            m_backpack.GetInventory().RemoveItem(task.Item, 1);
            if (task.IsFuel) {
                station.InvokeRPC("RPC_AddFuel");
            } else {
                station.InvokeRPC("RPC_AddOre", task.PrefabName, false);
            }
            m_zanim.SetTrigger("interact");
            // Count goes down by one per item fed, so a Feed task with Count 5 takes five separate
            // actions.
            task.Count--;
        }

        private void TakeFromChest(Container chest, string item, int count) {
            Inventory source = chest.GetInventory();
            Inventory target = m_backpack.GetInventory();
            // Claims the chest's network ownership before its inventory is changed.
            chest.GetComponent<ZNetView>().ClaimOwnership();
            int moved = 0;
            // The matching stacks are copied to a list first, because items are removed from the
            // source while looping. Example: count 30 with two stacks of 20 moves 20, then 10.
            foreach (ItemDrop.ItemData stack in source.GetAllItems()
                         .Where(i => i.m_shared.m_name == item).ToList()) {
                int amount = Mathf.Min(stack.m_stack, count - moved);
                if (amount <= 0) {
                    break;
                }
                // A stack that would push the bag over BackpackMaxWeight stops the whole transfer.
                // Nothing is split to fit the remaining weight.
                if (target.GetTotalWeight() + stack.m_shared.m_weight * amount
                    > Plugin.BackpackMaxWeight.Value) {
                    break; // the backpack is full
                }
                ItemDrop.ItemData move = stack.Clone();
                move.m_stack = amount;
                if (!target.AddItem(move)) {
                    break;
                }
                // The source is only reduced after the clone has been added, so a failed add loses
                // nothing.
                source.RemoveItem(stack, amount);
                moved += amount;
            }
            m_zanim.SetTrigger("interact");
        }

        private void PutIntoChest(Container chest) {
            Inventory source = chest.GetInventory();
            Inventory target = m_backpack.GetInventory();
            chest.GetComponent<ZNetView>().ClaimOwnership();
            // Kept items and supplies the job still needs stay in the bag.
            foreach (ItemDrop.ItemData stack in target.GetAllItems().Where(
                         i => !IsKeptItem(i) && !IsNeededSupply(i)).ToList()) {
                // Each stack gives only what is over the keep amount. If BackpackCount reports the
                // bag's live total, stacks of 50 and 30 with a keep of 20 move 50 (min(50, 60))
                // and then 10 (min(30, 10)).
                int amount = Mathf.Min(stack.m_stack,
                    BackpackCount(stack.m_shared.m_name)
                    - KeepInBag(stack.m_shared.m_name));
                if (amount > 0) {
                    ItemDrop.ItemData move = stack.Clone();
                    move.m_stack = amount;
                    // The bag's stack is only removed when the chest accepted the clone.
                    if (source.CanAddItem(move) && source.AddItem(move)) {
                        target.RemoveItem(stack, amount);
                    }
                }
            }
            m_zanim.SetTrigger("interact");
        }


        // ---- escort requests (wanderers) -------------------
        //
        // A wanderer can ask a player to escort them to a destination
        // within a day. On arrival the player claims a coin reward;
        // cancelling clears the escort and its map pin.

        // True while a claimed escort still stands.
        internal bool IsEscorted() {
            // The escort state lives in the ZDO, so every peer sees it. A hired NPC never counts
            // as escorted, even if the key is still set.
            return m_nview.IsValid() && !IsHired()
                && Zdo.GetLong(EscortPlayerKey) != 0L;
        }

        private bool IsEscortedBy(Player player) {
            return player != null && IsEscorted()
                && Zdo.GetLong(EscortPlayerKey) == player.GetPlayerID();
        }

        // Only some plain wanderers ask.
        private bool WantsEscort() {
            if (!m_nview.IsValid() || IsHired() || IsTrader() || IsNewcomer()
                || IsHermit() || IsHostile()) {
                return false;
            }
            // The choice depends only on Uid, so each wanderer always answers the same way. The
            // low 8 bits of h ^ (h >> 17) are below 90 for 90 of their 256 possible values.
            long h = Uid;
            return ((h ^ (h >> 17)) & 0xff) < 90;  // ~a third
        }

        // Dry land at some distance, in a biome and tier no harder than
        // the current one.
        private Vector3? PickEscortDestination() {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) {
                return null;
            }
            Vector3 here = transform.position;
            int sphere = Tiers.AtPosition(here);
            // Up to 40 random tries, each 150–260 m away in a random direction. A candidate is
            // rejected if its ground lies less than 1 m above the water level, if it matches the
            // excluded biome value, or if its tier is above the current one. After 40 misses the
            // result is null.
            for (int i = 0; i < 40; i++) {
                Vector3 dir = Quaternion.Euler(
                    0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 p = here + dir * UnityEngine.Random.Range(
                    150f, 260f);
                float ground = WorldGenerator.instance.GetHeight(p.x, p.z);
                if (ground < ZoneSystem.instance.m_waterLevel + 1f
                    || WorldGenerator.instance.GetBiome(p) == (Heightmap.Biome)256
                    || Tiers.AtPosition(p) > sphere) {
                    continue;
                }
                p.y = ground;
                return p;
            }
            return null;
        }

        // Coins the escort pays on arrival.
        private int EscortReward() {
            // Example: tier 2 pays 20 + 30 = 50 coins.
            return 20 + 15 * GetTier();
        }

        // One line on the wanderer's talk screen while an escort is out.
        private string EscortLine(Player player) {
            if (!IsEscortedBy(player)) {
                return "";
            }
            if (Zdo.GetBool(EscortArrivedKey)) {
                return "\n<color=#90ff90>$vnpc_escort_arrived</color>";
            }
            Vector3 dest = Zdo.GetVec3(EscortDestKey, transform.position);
            // The stored deadline is in ticks. The remaining time is clamped at zero, converted to
            // seconds and divided by the day length, so half a day left prints 0.5.
            double left = TimeSpan.FromTicks(Math.Max(0L,
                Zdo.GetLong(EscortUntilKey) - Now)).TotalSeconds / DayLengthSeconds;
            return $"\n<color=#ffd070>$vnpc_escort_line: "
                + $"{Mathf.RoundToInt(Utils.DistanceXZ(dest, transform.position))} $vnpc_meters · "
                + $"$vnpc_escort_time {left:0.0} $vnpc_unit_day</color>";
        }

        // The escort and duel entries of the wanderer's dialog.
        private void AddWandererExtras(Player player, List<VikingDialog.Option> options) {
            AddSmithOptions(player, options);
            if (IsEscortedBy(player)) {
                if (Zdo.GetBool(EscortArrivedKey)) {
                    // The stored reward is the one promised at the start. Recomputing from the
                    // current tier is only the fallback.
                    int reward = Zdo.GetInt(EscortRewardKey, EscortReward());
                    // Inserted at index 0, so the claim shows as the first option.
                    options.Insert(0, new VikingDialog.Option(
                        $"$vnpc_escort_claim — {reward} $vnpc_coins",
                        true, () => ClaimEscortReward(player)).WithIcon("Coins"));
                } else {
                    options.Add(new VikingDialog.Option(
                        "$vnpc_escort_cancel", true,
                        () => {
                            // Cancelling runs on all peers through the RPC, but the map pin is
                            // removed only on the peer that clicks.
                            m_nview.InvokeRPC("VNPC_EscortPaid",
                                player.GetPlayerID());
                            EscortPins.Remove(Zdo.m_uid);
                        }));
                }
            } else if (WantsEscort() && !IsEscorted()
                       && !IsGiverOf(Quests.Get(player))) {
                int reward = EscortReward();
                options.Add(new VikingDialog.Option(
                    $"$vnpc_escort_offer — {reward} $vnpc_coins",
                    true, () => StartEscort(player, reward)).WithIcon("Feathers"));
            }
            if (!IsTrader() && !IsEscorted() && !IsDueling()) {
                // The duel option is still listed but disabled when either side is below 60%
                // health, or when this player has already won. The label then says why.
                bool hurt = m_character.GetHealthPercentage() < 0.6f
                            || player.GetHealthPercentage() < 0.6f;
                bool beaten = Zdo.GetLong(DuelWonByKey) == player.GetPlayerID();
                string label = "$vnpc_opt_duel_wanderer"
                               + (beaten ? " ($vnpc_duel_already_won)"
                                    : hurt ? " ($vnpc_reason_duel_hurt)" : "");
                options.Add(new VikingDialog.Option(label, !hurt && !beaten,
                    () => m_nview.InvokeRPC("VNPC_Duel", player.GetPlayerID(), true))
                    .WithIcon("KnifeFlint|SwordBronze"));
            }
        }

        private void StartEscort(Player player, int reward) {
            Vector3? dest = PickEscortDestination();
            if (dest == null) {
                player.Message(MessageHud.MessageType.Center, "$vnpc_escort_no_place");
                return;
            }
            // The escort state is written by the owner through RPC_Escort. The pin is added
            // locally and expires one day from now.
            m_nview.InvokeRPC("VNPC_Escort", player.GetPlayerID(), dest.Value, reward);
            EscortPins.Add(Zdo.m_uid, dest.Value, GetNameToken(),
                Now + TimeSpan.FromSeconds(DayLengthSeconds).Ticks);
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_escort_start");
        }

        private void RPC_Escort(long sender, long playerId, Vector3 dest, int reward) {
            // Only the owner writes the keys. A second request while an escort stands is ignored,
            // so the first player keeps it.
            if (!m_nview.IsOwner() || IsHired() || IsEscorted()) {
                return;
            }
            Zdo.Set(EscortPlayerKey, playerId);
            Zdo.Set(EscortDestKey, dest);
            Zdo.Set(EscortUntilKey, Now + TimeSpan.FromSeconds(DayLengthSeconds).Ticks);
            Zdo.Set(EscortRewardKey, reward);
            Zdo.Set(EscortArrivedKey, false);
            // Random.Range with int arguments excludes the maximum, so the line picks variant 1 or
            // 2.
            Say($"$vnpc_say_escort_start_{UnityEngine.Random.Range(1, 3)}");
        }

        // The escorting player collects: coins, reputation, pin removed.
        private void ClaimEscortReward(Player player) {
            // Rewards are only paid to the escorting player, and only after arrival.
            if (!IsEscortedBy(player) || !Zdo.GetBool(EscortArrivedKey)) {
                return;
            }
            int reward = Zdo.GetInt(EscortRewardKey, EscortReward());
            // The RPC clears the escort before the coins are given. That check only passes for the
            // same player.
            m_nview.InvokeRPC("VNPC_EscortPaid", player.GetPlayerID());
            GiveItem(player, "Coins", reward);
            Reputation.Change(player, 2, "$vnpc_reason_escort");
            EscortPins.Remove(Zdo.m_uid);
            player.Message(MessageHud.MessageType.Center,
                $"$vnpc_msg_escort_done (+{reward} $vnpc_coins)");
        }

        // Cancelled or paid: the escort is cleared.
        private void RPC_EscortPaid(long sender, long playerId) {
            // Any peer may send this, but only the owner acts, and only for the player who holds
            // the escort. It reads the arrived flag before clearing, to choose between thanks and
            // cancel lines.
            if (m_nview.IsOwner() && Zdo.GetLong(EscortPlayerKey) == playerId) {
                bool arrived = Zdo.GetBool(EscortArrivedKey);
                ClearEscort();
                Say(arrived ? $"$vnpc_say_escort_thanks_{UnityEngine.Random.Range(1, 3)}"
                            : "$vnpc_say_escort_cancel");
            }
        }


        /// <summary>
        /// Resets the player and arrived keys, and also sets BornKey to the current time.
        /// </summary>
        private void ClearEscort() {
            Zdo.Set(EscortPlayerKey, 0L);
            Zdo.Set(EscortArrivedKey, false);
            Zdo.Set(BornKey, Now);
        }
    }
}
