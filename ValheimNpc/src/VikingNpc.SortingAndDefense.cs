using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>Next sorting errand: stow backpack clutter, else merge a stack scattered over several chests.</summary>
        private WorkTask FindSortTask()
        {
            // Only chests with no job list, or with Sorter among their jobs, take part. Sorting by
            // x and then z gives the same scan order on every call, so chest picks don't flip
            // between equal candidates.
            var chests = FindInZone<Container>().Where(chest => IsChest(chest)
                && (ChestJobs(chest) == null || ChestJobs(chest).Contains(VikingJob.Sorter)))
                .OrderBy(chest => chest.transform.position.x)
                .ThenBy(chest => chest.transform.position.z).ToList();
            var backpack = m_backpack.GetInventory();
            // The list is copied before the loop. Kept items and needed supplies never leave the
            // bag. Only the first item that finds a chest becomes an errand, so each call yields
            // at most one put.
            foreach (var item in backpack.GetAllItems().Where(i => !IsKeptItem(i) && !IsNeededSupply(i)).ToList())
            {
                // The chest a stack was just taken from doesn't get it back while the
                // cooldown runs, as long as another chest takes it.
                string key = item.m_shared.m_name;
                // A live carry-move destination wins over a fresh pick, so a stack withdrawn for
                // merging goes where the merge planned it.
                var home = SortDestination(item, chests) ?? ChestFor(item, chests);
                // If the chosen chest is the one the stack was just taken from, every other chest
                // is tried first. The source is used only when none of them accepts.
                if (home != null && m_sortMoves.TryGetValue(key, out var driftMove)
                    && home == driftMove.Source && Time.time < driftMove.Until)
                    home = ChestFor(item, chests.Where(chest => chest != driftMove.Source).ToList()) ?? home;
                if (home != null)
                    return new WorkTask
                    {
                        Kind = TaskKind.PutItem, Target = home, Point = home.transform.position,
                        Reach = ChestReach, Item = key,
                    };
            }
            // No chest accepted the clutter left in the bag — say why instead of standing idle.
            if (backpack.GetAllItems().Any(i => !IsKeptItem(i) && !IsNeededSupply(i)))
            {
                // Merging is skipped while clutter is still stuck in the bag.
                m_workProblem = "$vnpc_problem_no_chest";
                return null;
            }
            // Merging needs at least two chests to hold the same name.
            if (chests.Count < 2) return null;
            // Same stacks scattered over several chests merge into the one that
            // already holds most: fewer stacks, fewer empty slots.
            var any = new Dictionary<string, List<Container>>();
            // Distinct lists a chest once per name, even when it holds that name in several slots.
            foreach (var c in chests)
                foreach (string name in c.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).Distinct())
                {
                    if (!any.TryGetValue(name, out var list)) any[name] = list = new List<Container>();
                    list.Add(c);
                }
            WorkTask best = null;
            SortMove bestMove = default;
            float bestD = float.MaxValue;
            // Only names found in more than one chest can be merged.
            foreach (var entry in any.Where(e => e.Value.Count > 1))
            {
                // First cannot fail: this chest was listed under the name because it holds at
                // least one such item.
                var sample = entry.Value[0].GetInventory().GetAllItems().First(i => i.m_shared.m_name == entry.Key);
                var home = ChestFor(sample, chests); // the one keeping this stack — accepts it by definition
                var homeLabel = home != null ? LabelOf(home) : null;
                // The keeper needs a label that accepts the item; otherwise the unlabelled or
                // accepting chest holding most of it, nearest first, takes over.
                if (home == null || homeLabel == null || !LabelAccepts(homeLabel, sample))
                    home = entry.Value.Where(chest =>
                    {
                        var l = LabelOf(chest);
                        return l == null || LabelAccepts(l, sample);
                    }).OrderByDescending(chest => chest.GetInventory().CountItems(entry.Key))
                        .ThenBy(chest => Vector3.Distance(chest.transform.position, transform.position))
                        .FirstOrDefault();
                // No chest holding the item accepts it, so this name is left alone.
                if (home == null) continue;
                // A chest holding no more than the keeper gives its stack up; with a
                // labelled keeper every other copy moves there.
                int homeCount = home.GetInventory().CountItems(entry.Key);
                foreach (var chest in entry.Value.Where(c => c != home))
                {
                    // A chest whose own label suits the stack isn't clutter; draining it
                    // would only hand the stack back next sweep.
                    if (ChestSuits(chest, sample)) continue;
                    int mine = chest.GetInventory().CountItems(entry.Key);
                    // Example: the keeper holds 20 and this chest holds 30. With an unlabelled
                    // keeper this chest is skipped. With a labelled keeper its 30 are moved
                    // anyway.
                    if (mine > homeCount && LabelOf(home) == null) continue;
                    // The depth is raised only around the probe. The finally lowers it again even
                    // if the probe throws, so the counter stays balanced.
                    SilentChests.Depth++;
                    bool fits;
                    // The probe asks about this chest's whole count, not just the sample's stack.
                    // The withdraw below takes all of it.
                    try { fits = home.GetInventory().CanAddItem(sample, mine); }
                    finally { SilentChests.Depth--; }
                    if (!fits) continue;
                    float d = Vector3.Distance(chest.transform.position, transform.position);
                    // Across all names, the source chest nearest the companion wins. A later chest
                    // at equal distance does not replace an earlier one.
                    if (d >= bestD) continue;
                    bestD = d;
                    // The move's window is ReservedSupplySeconds. Within it, SortDestination
                    // points the put at this keeper and FindSortTask avoids returning the stack to
                    // the source.
                    bestMove = new SortMove
                    {
                        Destination = home, Source = chest,
                        Until = Time.time + ReservedSupplySeconds,
                    };
                    best = new WorkTask
                    {
                        Kind = TaskKind.Withdraw, Target = chest,
                        Point = chest.transform.position,
                        Reach = ChestReach,
                        Item = entry.Key, Count = chest.GetInventory().CountItems(entry.Key),
                    };
                }
            }
            // Only the chosen move is stored. It is keyed by item name and replaces any older move
            // for that name.
            if (best != null) m_sortMoves[best.Item] = bestMove;
            return best;
        }

        /// <summary>The chest a stack's carry-move points at, while it stands: still under the
        /// handover cooldown and still able to take the whole stack.</summary>
        private Container SortDestination(ItemDrop.ItemData item, List<Container> chests)
        {
            // A missing or expired move gives null, and the caller falls back to ChestFor.
            if (!m_sortMoves.TryGetValue(item.m_shared.m_name, out var move)
                || Time.time >= move.Until) return null;
            var home = move.Destination;
            // The Unity null check also covers a destroyed chest. A destination no longer among
            // the sorter chests is dropped.
            if (home == null || !chests.Contains(home)) return null;
            SilentChests.Depth++;
            // The destination must take the whole stack, not part of it.
            try { return home.GetInventory().CanAddItem(item) ? home : null; }
            finally { SilentChests.Depth--; }
        }

        /// <summary>Moves spare copies of a named stack into the open chest.</summary>
        private void PutItemIntoChest(Container chest, string name)
        {
            // The finally restores the depth even if the put throws.
            SilentChests.Depth++;
            try { PutItemIntoChestInner(chest, name); }
            finally { SilentChests.Depth--; }
        }
        private void PutItemIntoChestInner(Container chest, string name)
        {
            var chestInv = chest.GetInventory();
            var backpack = m_backpack.GetInventory();
            // Ownership of the chest's network object is claimed before its inventory is changed.
            chest.GetComponent<ZNetView>().ClaimOwnership();
            // The budget is the count above what the bag keeps. Example: 30 carried, 10 kept, so
            // 20 move. With stacks of 15 and 15, that is 15 and then 5. A budget of zero or less
            // moves nothing.
            int budget = BackpackCount(name) - KeepInBag(name);
            foreach (var stack in backpack.GetAllItems().Where(i => i.m_shared.m_name == name && !IsKeptItem(i)).ToList())
            {
                int take = Mathf.Min(stack.m_stack, budget);
                if (take <= 0) continue;
                budget -= take;
                // The chest gets a clone sized to the take, so the backpack stack is untouched
                // until the add succeeds.
                var single = stack.Clone();
                single.m_stack = take;
                // Items leave the backpack only when the chest both reports room and accepts the
                // add. A refused add leaves them in the bag.
                if (chestInv.CanAddItem(single) && chestInv.AddItem(single))
                    backpack.RemoveItem(stack, take);
            }
            // The animation plays whether or not anything moved.
            m_zanim.SetTrigger("interact");
        }

        // --- PREY: hunt passing wildlife ---
        // The configured prey species by prefab name, parsed once from the config string
        // (and again when it changes) so the scan stays cheap.
        private static bool IsPrey(Character character)
        {
            // Players, the dead, tamed animals, bosses and companions are never prey, whatever the
            // config lists.
            if (character == null || character.IsPlayer() || character.IsDead()
                || character.IsTamed() || character.IsBoss()
                || TryGet(character, out _)) return false;
            string config = Plugin.HuntPrey.Value ?? "";
            // The set is rebuilt only when the config string changes. A null setting counts as
            // empty, which leaves nothing as prey.
            if (s_preyNames == null || s_preyConfig != config)
            {
                s_preyConfig = config;
                // Names are trimmed, empty entries are dropped, and matching ignores case.
                // Example: "Deer, boar,," gives {Deer, boar}.
                s_preyNames = new HashSet<string>(
                    config.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
            }
            // The match uses the prefab name, not the instance's own object name.
            return s_preyNames.Contains(Utils.GetPrefabName(character.gameObject));
        }

        /// <summary>
        /// Hunt upkeep: tracks the prey's last spot, drops prey that is lost or chased too long,
        /// and with no prey in sight falls back to depositing, asking or patrolling.
        /// </summary>
        private void UpdateHunt()
        {
            // The last seen spot and time are taken before the prey may be dropped below, so they
            // keep its final position.
            if (m_prey != null)
            {
                m_huntedPos = m_prey.transform.position;
                m_huntedAt = Time.time;
            }
            // Prey that is no longer this companion's, or that left the hunt range, is let go
            // without a blacklist.
            if (m_prey != null && (!IsMyPrey(m_prey) || !InHuntRange(m_prey.transform.position)))
                m_prey = null;
            // A chase that drags on past a minute gets the prey blacklisted.
            if (m_prey != null && Time.time - m_preySince > PreyGiveUpSeconds)
            {
                Blacklist(m_prey);
                // The AI target is cleared only if it is the prey, so another foe stays targeted.
                if (m_ai.GetTargetCreature() == m_prey) s_targetCreature(m_ai) = null;
                m_prey = null;
            }
            var target = m_ai.GetTargetCreature();
            // While fighting something other than the prey, hunting waits.
            if (target != null && target != m_prey) return;
            if (m_lootTarget != null) return;
            // An ongoing errand that is still valid is kept. Otherwise the task and the problem
            // text start fresh.
            if (m_task != null && TaskStillValid(m_task)) return;
            m_task = null;
            m_workProblem = null;
            // A full pack is emptied before a new prey is looked for, but never in the middle of a
            // chase.
            if (m_prey == null && NeedsDeposit())
            {
                m_task = FindDepositTask();
                return;
            }
            if (m_prey == null) SpotPrey();
            if (m_prey == null)
            {
                m_workProblem = "$vnpc_problem_patrol";
                // The fallback order is deposit (only if something can be deposited), then ask,
                // then patrol. The patrol problem text stays set until a later call clears it.
                m_task = (HasDepositableItems() ? FindDepositTask() : null) ?? FindAskTask() ?? FindPatrolTask();
                if (m_task != null) m_task.StartedAt = Time.time;
                return;
            }
            // The patrol point follows the prey only after it has moved more than 3 m from it, so
            // the point isn't rewritten every frame.
            if (Vector3.Distance(Zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position), m_prey.transform.position) > 3f)
                s_setPatrolPoint(m_ai, m_prey.transform.position);
            // An archer holds fire on animals until they come this close.
            float engage = m_prey.GetComponent<AnimalAI>() != null && HasRangedWeapon() ? HuntEngageDistanceShy : HuntEngageDistance;
            // Beyond engage distance the prey is not the AI target, so combat doesn't start early.
            // The patrol point set above still tracks it.
            if (Vector3.Distance(m_prey.transform.position, transform.position) > engage)
            {
                if (target == m_prey) s_targetCreature(m_ai) = null;
                return;
            }
            // The prey is aimed at only when no other creature holds the AI's target.
            if (target == null || target == m_prey) AimAiAt(m_prey);
        }

        /// <summary>Is <paramref name="a"/> a companion hunting <paramref name="b"/>?</summary>
        internal static bool IsHuntingEachOther(Character a, Character b)
            => TryGet(a, out var va) && va.m_prey != null && va.m_prey == b;

        /// <summary>Next keeper errand: feed a hungry tamed animal in the zone, fetching food if none is carried.</summary>
        private WorkTask FindKeeperTask()
        {
            var hungry = new List<(Character, MonsterAI)>();
            foreach (var tamed in global::Character.GetAllCharacters())
            {
                // Only tamed, living, non-player animals that are not companions and stand in the
                // zone are candidates.
                if (tamed == null || tamed.IsPlayer() || !tamed.IsTamed() || tamed.IsDead()
                    || TryGet(tamed, out _) || !InZone(tamed.transform.position)) continue;
                var tame = tamed.GetComponent<Tameable>();
                var ai = tamed.GetComponent<MonsterAI>();
                // An animal needs a food list and must be hungry.
                if (tame == null || ai == null || ai.m_consumeItems == null
                    || ai.m_consumeItems.Count == 0 || !tame.IsHungry()) continue;
                var zdo = tamed.GetComponent<ZNetView>();
                if (zdo == null || !zdo.IsValid()) continue;
                // An animal fed within the last 60 s is skipped. The time is recorded by
                // FeedAnimal under the ZDO uid.
                if (m_fedAt.TryGetValue(zdo.GetZDO().m_uid, out float fed) && Time.time - fed < 60f) continue;
                if (FoodLiesNear(tamed.transform.position, ai)) continue; // already handed over, awaiting the animal's own pickup
                hungry.Add((tamed, ai));
            }
            if (hungry.Count == 0) return null;
            // The supplies set is rebuilt each call from every food any hungry animal eats.
            m_supplies.Clear();
            foreach (var (_, ai) in hungry)
                foreach (var f in ai.m_consumeItems.Where(f => f != null))
                    m_supplies.Add(f.m_itemData.m_shared.m_name);
            // Food in the backpack beats fetching it.
            foreach (var (animal, ai) in hungry.OrderBy(e => Vector3.Distance(e.Item1.transform.position, transform.position)))
            {
                var held = ai.m_consumeItems.FirstOrDefault(f =>
                    f != null && BackpackCount(f.m_itemData.m_shared.m_name) > 0);
                if (held != null)
                    return new WorkTask
                    {
                        Kind = TaskKind.FeedAnimal, Target = animal,
                        Point = animal.transform.position,
                        Reach = 2.5f,
                        Item = held.m_itemData.m_shared.m_name,
                    };
            }
            // Otherwise, the first food any chest can supply is fetched, 10 at a time.
            foreach (var (_, ai) in hungry)
                foreach (var f in ai.m_consumeItems.Where(f => f != null))
                {
                    var task = FindWithdrawTask(f.m_itemData.m_shared.m_name, 10);
                    if (task != null) return task;
                }
            // Nothing carried and nothing to withdraw, so the reason is shown instead.
            m_workProblem = "$vnpc_problem_no_food";
            return null;
        }

        /// <summary>Is food this animal eats already lying next to it, waiting for its own pickup?</summary>
        private static bool FoodLiesNear(Vector3 position, MonsterAI ai)
        {
            // This checks a 3 m sphere on the item layer. Colliders without an attached rigidbody
            // are ignored.
            foreach (var hit in Physics.OverlapSphere(position, 3f, LayerMask.GetMask("item")))
            {
                var drop = hit.attachedRigidbody != null ? hit.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (drop != null && ai.m_consumeItems.Any(f => f != null
                    && f.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drops one food item from the backpack beside the animal, on the side facing
        /// the companion, for the animal to eat.
        /// </summary>
        private void FeedAnimal(WorkTask task)
        {
            var animal = (Character)task.Target;
            var inv = m_backpack.GetInventory();
            var item = inv.GetItem(task.Item);
            // If the animal is gone or the food is no longer carried, the task is dropped without
            // feeding.
            if (animal == null || item == null) { m_task = null; return; }
            var drop = item.Clone();
            drop.m_stack = 1;
            drop.m_pickedUp = true;
            // Exactly one item leaves the backpack per feed.
            inv.RemoveItem(item, 1);
            // Flattened direction from the animal toward the companion. If the two stand almost on
            // the same spot (under 0.1 m apart), forward is used instead of normalizing a
            // near-zero vector.
            Vector3 send = transform.position - animal.transform.position;
            send.y = 0f;
            Vector3 at = animal.transform.position
                + (send.sqrMagnitude > 0.01f ? send.normalized : Vector3.forward) * 0.8f + Vector3.up * 0.3f;
            // The drop lands 0.8 m from the animal and 0.3 m up, with a random yaw.
            ItemDrop.DropItem(drop, 1, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var żnet = animal.GetComponent<ZNetView>();
            // This time starts the 60 s cooldown checked in FindKeeperTask.
            if (żnet != null && żnet.IsValid()) m_fedAt[żnet.GetZDO().m_uid] = Time.time;
            m_zanim.SetTrigger("interact");
            m_task = null;
        }

        /// <summary>
        /// Invulnerability and dodge movement use separate timers, DodgeInvulnerable and
        /// DodgeSeconds, both set in React.
        /// </summary>
        internal bool IsDodging() => Time.time < m_invulnerableUntil;

        internal bool IsDodgeMoving() => Time.time < m_dodgeUntil;
        internal void DriveDodge()
        {
            m_character.SetMoveDir(m_dodgeDir);
            m_character.SetRun(true);
        }

        // --- defense ---

        // Releases an expired block, then spots incoming attacks and schedules a reaction.
        private void UpdateDefense()
        {
            // A value of zero means no block is running. Otherwise the block is released once its
            // time has passed.
            if (m_blockUntil > 0f && Time.time > m_blockUntil)
            {
                s_blockingField(m_character) = false;
                m_blockUntil = 0f;
            }
            // Counter-attacks are updated before the gates below, so they keep running while
            // defense is on cooldown.
            UpdateCounterAttack();
            if (!IsHired() || IsDowned() || IsSleeping() || m_aboard
                || Time.time < m_defenseReadyAt) return;
            if (m_threat != null)
            {
                // Mid-reaction: fire once the wind-up delay has passed.
                if (Time.time < m_reactAt) return;
                React(m_threat);
                m_threat = null;
                return;
            }
            if (Time.time < m_nextThreatScan) return;
            // The threat scan runs at most every 0.1 s.
            m_nextThreatScan = Time.time + 0.1f;

            // Without a target and not alerted, scan only every half second.
            if (m_ai.GetTargetCreature() == null && !m_ai.IsAlerted()) { m_nextThreatScan = Time.time + 0.5f; return; }
            // The attacker, or else a projectile flying at us.
            Character threat = IncomingAttack();
            // A threat found by projectile counts as ranged.
            bool fromRange = false;
            if (threat == null)
            {
                threat = IncomingProjectile();
                fromRange = threat != null;
            }
            if (threat == null) return;
            // A short cooldown follows every spotted threat, answered or not;
            // ranged threats are answered less often.
            m_defenseReadyAt = Time.time + 0.4f;
            // Example: a tank at level 1 answers 85% of melee threats and 0.85 × 0.7 = 59.5% of
            // ranged ones.
            if (UnityEngine.Random.value > ReactChance() * (fromRange ? 0.7f : 1f)) return;
            // Wind-up lag so the reaction doesn't look instant
            m_threat = threat;
            m_reactAt = Time.time + UnityEngine.Random.Range(0.05f, 0.2f);
        }

        /// <summary>An enemy close by, mid-attack and facing us.</summary>
        private Character IncomingAttack()
        {
            Vector3 myPos = transform.position;
            foreach (var other in global::Character.GetAllCharacters())
            {
                // The range is measured to the attacker's centre and widened by its radius, so
                // large creatures are caught at their edge.
                if (other == null || other == m_character || other.IsDead() || !other.InAttack()
                    || Vector3.Distance(other.transform.position, myPos) > ThreatRange + other.GetRadius()
                    || !BaseAI.IsEnemy(m_character, other)) continue;
                var away = myPos - other.transform.position;
                away.y = 0f;
                // The angle is in degrees, between the attacker's facing and the flattened
                // direction to us.
                if (Vector3.Angle(other.transform.forward, away) < ThreatAngle) return other;
            }
            return null;
        }

        // Chance to answer a spotted attack, by combat role.
        private float ReactChance()
        {
            // Roles not listed, including Fighter, Archer, Mage and Healer, use 0.55.
            float baseChance = GetCombatRole() switch
            {
                CombatRole.Tank => 0.85f,
                CombatRole.Berserker => 0.45f,
                _ => 0.55f,
            };
            // Each level above the first adds a little, capped at 95%
            return Mathf.Min(0.95f, baseChance + (GetLevel() - 1) * 0.015f);
        }

        /// <summary>Answers a spotted attack: shield bearers and tanks block it, everyone else
        /// dodges sideways and back.</summary>
        private void React(Character threat)
        {
            // No reaction while swinging or staggered. The cooldown is set only after this check
            // passes.
            if (threat == null || m_character.InAttack() || m_character.IsStaggering()) return;
            // DefenseCooldown replaces the 0.4 s set when the threat was spotted.
            m_defenseReadyAt = Time.time + DefenseCooldown;
            var blocker = s_currentBlocker(m_character);
            bool shield = blocker != null && blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            var role = GetCombatRole();
            bool dodger = role == CombatRole.Archer || role == CombatRole.Mage
                || role == CombatRole.Berserker || role == CombatRole.Healer;
            Vector3 toThreat = threat.transform.position - transform.position;
            toThreat.y = 0f;
            if (toThreat.sqrMagnitude > 0.01f) m_ai.LookTowards(toThreat.normalized);
            // Archers, mages, berserkers and healers always dodge, even with a shield. Tanks block
            // with any blocker, other roles only with a shield.
            if (blocker != null && (shield || role == CombatRole.Tank) && !dodger)
            {
                s_blockingField(m_character) = true;
                m_blockUntil = Time.time + BlockSeconds;
                // The attacker is watched for 1.5 s after the block starts.
                m_counterWatch = threat;
                m_counterWatchUntil = Time.time + 1.5f;
                return;
            }
            // 50/50 either side, with a step back
            Vector3 back = -toThreat.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, back) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            // Example: a unit side step plus 0.6 back, normalized, runs about 31° behind pure
            // sideways.
            m_dodgeDir = (side + back * 0.6f).normalized;
            m_dodgeUntil = Time.time + DodgeSeconds;
            m_invulnerableUntil = Time.time + DodgeInvulnerable;
            m_zanim.SetTrigger("dodge");
        }

        /// <summary>Only a companion that is not on loan and owes nothing can be dismissed.</summary>
        internal static bool CanDismiss(ZDO zdo)
        {
            // A lent companion can never be dismissed.
            if (zdo.GetLong(LentFromKey, 0L) != 0L) return false;
            // Traders need no debt days and trade stage 0. DebtKey is not checked for them.
            if (zdo.GetBool(TraderKey, false))
                return zdo.GetInt(TraderDebtDaysKey, 0) == 0 && zdo.GetInt(TraderStageKey, 0) == 0;
            return zdo.GetInt(DebtKey, 0) == 0;
        }

        /// <summary>Clears every hire, work, home and trader setting and leaves the companion patrolling where it stands.</summary>
        internal static void DismissZdo(ZDO zdo)
        {
            zdo.Set(OwnerIdKey, 0L);
            zdo.Set(OwnerNameKey, "");
            zdo.Set(FollowKey, "");
            zdo.Set(DebtKey, 0);
            zdo.Set(DebtDeadlineKey, 0L);
            zdo.Set(ZDOVars.s_tamed, false);
            zdo.Set(ModeKey, 0);
            zdo.Set(PassiveKey, false);
            zdo.Set(PassiveUntilKey, 0L);
            zdo.Set(LootKey, false);
            zdo.Set(HasHomeKey, false);
            zdo.Set(JobKey, 0);
            zdo.Set(JobsKey, "");
            zdo.Set(WorkerKey, false);
            zdo.Set(HasBaseKey, false);
            zdo.Set(MissedNightsKey, 0);
            zdo.Set(RestUntilKey, 0L);
            zdo.Set(JoinAfterRestKey, 0L);
            zdo.Set(SleptKey, false);
            zdo.Set(BedUserKey, 0L);
            zdo.Set(BedIdKey, 0L);
            zdo.Set(SleepingKey, false);
            zdo.Set(GoingHomeKey, false);
            zdo.Set(TraderStageKey, 0);
            zdo.Set(TraderGraceKey, 0L);
            zdo.Set(TraderKillsKey, 0);
            // The companion patrols around the spot it was standing on at dismissal.
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, zdo.GetPosition());
        }

        /// <summary>Dismissal requested from afar: the backpack goes back to the requester first.</summary>
        private void RPC_DismissFar(long sender, long playerId, long requester)
        {
            // Only the ZDO owner acts, and only for the player who hired this companion.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId || !CanDismiss(Zdo)) return;
            var inv = m_backpack != null ? m_backpack.GetInventory() : null;
            // The inventory is saved to the package before being emptied, so the items go to the
            // requester only through the package.
            if (inv != null && inv.NrOfItems() > 0)
            {
                var pkg = new ZPackage();
                inv.Save(pkg);
                inv.RemoveAll();
                RemoteDismiss.ReturnItems(requester, GetNameToken(), pkg);
            }
            MessageOwner("$vnpc_msg_dismissed", true, false);
            if (IsTrader())
            {
                ReleaseBedClaim();
                ClearHome();
                Zdo.Set(TraderGraceKey, 0L);
                Zdo.Set(TraderKillsKey, 0);
            }
            // LeaveService runs last, after the bag is returned and any trader state is cleared.
            LeaveService();
        }
    }
}
