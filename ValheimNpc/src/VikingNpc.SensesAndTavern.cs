/*
 * Runs a hired Viking's perception and social routines: greeting other owners' companions, pulling
 * the local player back onto a crewed ship, steering by physics probes, toggling player
 * collisions, brewing at fermenters, selling repairs, and an evening tavern gathering.
 * SteerBySenses re-scores a fan of directions through Sense, which calls Probe, GroundAt and
 * PersonAhead and records each ray in the m_ray fields; Probe also writes blocked and free spots
 * into NavMemory. Many routines throttle themselves with a next-run timestamp field and cache
 * results between runs. Probe and PersonAhead share the static s_senseHits buffer. Tavern and
 * newcomer state lives in the ZDO, so it is shared over the network.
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
        /// Runs at most every 5 s and only for companions, greeting the first companion within 10 m
        /// that has a different owner and is not a resident.
        /// </summary>
        private void UpdateSquadMeeting()
        {
            if (!IsCompanion() || Time.time < m_meetScanAt) return;
            m_meetScanAt = Time.time + 5f;

            long mine = GetOwnerId();
            VikingNpc other = All.FirstOrDefault(npc => npc.m_nview.IsValid() && npc.IsCompanion() &&
                npc.GetOwnerId() != mine && !npc.IsNpcResident() &&
                Vector3.Distance(npc.transform.position, transform.position) < 10f);
            if (other == null) return;

            long theirs = other.GetOwnerId();
            // Ordering the owner ids gives one key for both sides: owners 7 and 3 become (3, 7)
            // whichever squad scans first, so both squads share a single cooldown entry.
            var pair = mine < theirs ? (mine, theirs) : (theirs, mine);
            // The 600 s cooldown is kept in the static s_squadsMet map, so it covers every
            // companion of the two owners rather than one NPC.
            if (s_squadsMet.TryGetValue(pair, out float metAt) && Time.time - metAt < 600f) return;
            s_squadsMet[pair] = Time.time;

            m_ai.LookTowards(other.transform.position - transform.position);
            m_zanim.SetTrigger("emote_wave");
            Say($"$vnpc_say_squad_meet_{UnityEngine.Random.Range(1, 5)}");
            // The reply goes through the VNPC_Say RPC on the other NPC's view to every peer, so
            // that NPC speaks it.
            other.NetView.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                $"$vnpc_say_squad_reply_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// s_overboardSince below zero means no rescue is pending. While the player is on a ship,
        /// that ship and the time are remembered; once they swim off it, the first tick starts the
        /// timer and has a crew member shout, and a later tick moves them back on deck.
        /// </summary>
        internal static void UpdateOverboard()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !WaterRescueEnabled(player))
            {
                s_overboardSince = -1f;
                return;
            }

            Ship ship = Ship.GetLocalShip();
            if (ship != null)
            {
                s_lastShip = ship;
                s_lastAboardAt = Time.time;
                s_overboardSince = -1f;
                return;
            }

            // Every rescue condition must hold on every tick: swimming, left the ship at most 20 s
            // ago, within 15 m of it, and the ship still has crew. Failing any of them cancels the
            // pending rescue.
            if (s_lastShip == null || !player.IsSwimming() || Time.time - s_lastAboardAt > 20f ||
                Vector3.Distance(player.transform.position, s_lastShip.transform.position) > 15f ||
                CrewOf(s_lastShip) == 0)
            {
                s_overboardSince = -1f;
                return;
            }

            // The first overboard tick only starts the timer and lets one standing crew member of
            // that ship shout; if none is aboard the ?. skips the shout.
            if (s_overboardSince < 0f)
            {
                s_overboardSince = Time.time;
                All.FirstOrDefault(npc => npc.m_aboard && npc.m_ship == s_lastShip && !npc.IsDowned())
                    ?.NetView.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                        $"$vnpc_say_overboard_{UnityEngine.Random.Range(1, 4)}");
                return;
            }

            // The rescue waits 2.5 s from the first tick: a fall seen at t = 100 is rescued on the
            // first tick after 102.5.
            if (Time.time - s_overboardSince < 2.5f) return;

            // The target is 1.6 m above the ship's origin.
            Vector3 deck = s_lastShip.transform.position + Vector3.up * 1.6f;
            player.transform.position = deck;
            // The rigidbody is moved and stopped as well, so the next physics step does not carry
            // on from the old swimming position and velocity.
            var body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = deck;
                body.linearVelocity = Vector3.zero;
            }
            s_overboardSince = -1f;
            // Resetting the aboard time restarts the 20 s window, so falling again right after the
            // rescue still counts.
            s_lastAboardAt = Time.time;
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_pulled_aboard", 0, null, false);
        }

        /// <summary>
        /// A zero mask means not computed yet; ComputeCollisionMasks fills it on first use.
        /// </summary>
        private static int         GroundMask
        {
            get { if (s_groundMask == 0) ComputeCollisionMasks(); return s_groundMask; }
        }

        /// <summary>
        /// Rewrites dir in place; it steers only an owned hired NPC that is walking on land, has no
        /// target creature, and either got a move goal in the last 0.3 s or is following someone.
        /// </summary>
        internal void SteerBySenses(ref Vector3 dir)
        {
            if (!SmartNavigation.Enabled) return;
            if (!IsHired() || !m_nview.IsOwner()) return;
            if (m_ai.GetTargetCreature() != null) return;
            if (m_aboard) return;
            if (m_character.IsSwimming()) return;
            if (Time.time - m_moveGoalAt > 0.3f && m_ai.GetFollowTarget() == null) return;

            Vector3 dir2 = new Vector3(dir.x, 0f, dir.z);
            if (dir2.sqrMagnitude < 0.0001f) return;
            dir2.Normalize();

            // A new sense runs when its timer expires or when the wanted heading has turned more
            // than 15° since the last one; otherwise the cached choice is reused.
            if (Time.time >= m_senseAt || Vector3.Angle(dir2, m_senseDesired) > 15f)
                Sense(dir2);

            // Only the horizontal part is replaced, and the caller's vertical component is kept.
            dir = new Vector3(m_senseChoice.x, dir.y, m_senseChoice.z);

            // A jump suggested by the probe fires at most once per 0.8 s and is consumed once it
            // fires.
            if (m_senseJump && Time.time > m_jumpedAt + 0.8f)
            {
                m_character.Jump(false);
                m_jumpedAt = Time.time;
                m_senseJump = false;
            }
        }

        /// <summary>
        /// Scores each offset in SenseAngles around the desired heading and keeps the best one,
        /// together with its jump flag. Straight ahead with 3 m free scores 1.5 + 1 = 2.5, and 30°
        /// off with 3 m free scores about 1.30 + 1 = 2.30. If straight ahead is a hole, its free
        /// distance is 0.8, giving 1.5 + 0.27 − 3 ≈ −1.23, so a side angle wins.
        /// </summary>
        private void Sense(Vector3 desired)
        {
            m_senseAt = Time.time + SenseSeconds;
            m_senseDesired = desired;

            Vector3 feet = transform.position;
            // The headroom is 0.5 m plus the upward hit distance, or 3.5 m when nothing is within
            // 3 m above the cast origin.
            float ceiling = Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.up, out var up,
                3f, ObstacleMask, QueryTriggerInteraction.Ignore)
                ? 0.5f + up.distance : 3.5f;

            // Only while the move is still in progress: once the destination is gone, standing
            // on a ledge with the goal one floor down is not an emergency.
            bool climbing = Time.time - m_moveGoalAt < 0.5f &&
                            m_moveGoal.y < feet.y - HoleDepth;

            // MinValue guarantees the first angle wins the first comparison; if SenseAngles is
            // empty the desired heading stays.
            float best = float.MinValue;
            Vector3 choice = desired;
            bool jump = false;
            int chosen = 0;

            m_rayOrigin = feet;
            m_rayAt = Time.time;

            int i = 0;
            foreach (float offset in SenseAngles)
            {
                Vector3 direction = Quaternion.Euler(0f, offset, 0f) * desired;
                Probe(feet, direction, ceiling, out float free, out bool hole, out bool onTop);

                m_rayDirs[i] = direction;
                m_rayFree[i] = free;
                m_rayHole[i] = hole;

                float score = Vector3.Dot(direction, desired) * 1.5f + free / 3f;
                if (free < 0.8f) score -= 2f;
                // While descending toward a goal lower than HoleDepth, drop-offs are not
                // penalised, because the way down may be a drop.
                if (hole && !climbing) score -= 3f;

                // Called after Probe because both fill s_senseHits; each reads its hits before the
                // next cast overwrites them.
                float person = PersonAhead(feet, direction, true);
                if (person < PersonRange)
                {
                    score -= person < 1.2f ? 1.5f : 0.5f;
                    // With a person in the way, positive-yaw offsets get a small bonus, so the NPC
                    // tends to pass on that same side.
                    if (offset > 0f) score += 0.2f;
                }

                // A winning angle replacing itself one sample later shows as a head twitch,
                // so the previous choice keeps a small bonus.
                if (m_senseChoice.sqrMagnitude > 0.5f && Vector3.Angle(direction, m_senseChoice) < 25f)
                    score += 0.35f;

                // A strict comparison means a tie keeps the earlier angle in SenseAngles order.
                if (score > best)
                {
                    best = score;
                    choice = direction;
                    jump = onTop;
                    chosen = i;
                }
                i++;
            }

            m_senseChoice = choice;
            m_senseJump = jump;
            m_rayChosen = chosen;
        }

        /// <summary>
        /// Samples the ground 0.8 m and 1.8 m out, capsule-casts along the slope toward the farther
        /// sample, and reports the free distance, whether the near step is a hole, and whether it
        /// is a low ledge worth jumping.
        /// </summary>
        private void Probe(Vector3 feet, Vector3 direction, float ceiling,
            out float free, out bool hole, out bool jump)
        {
            free = SenseRange;
            hole = false;
            jump = false;

            // Ground rays start just below the ceiling but no higher than 2.4 m above the feet, so
            // they do not begin inside a roof.
            float top = feet.y + Mathf.Min(ceiling - 0.1f, 2.4f);

            // The drop variable holds the ground height found, not a distance.
            bool noGround = !GroundAt(feet + direction * 0.8f, top, feet.y, out float drop);
            bool downStep = GroundAt(feet + direction * 1.8f, top, feet.y, out float aheadDrop);

            if (noGround)
            {
                hole = true;
                free = 0.8f;
            }
            else
            {
                float rise = drop - feet.y;
                // A rise over 1.1 m counts as a wall with 0.6 m free, below the 0.8 m threshold
                // that Sense penalises; a rise of 0.35–1.1 m is jumpable.
                if (rise > 1.1f) free = 0.6f;
                else if (rise > 0.35f) jump = true;
            }

            // The tilt follows the ground 1.8 m ahead: ground 0.9 m lower gives −0.5, so the cast
            // angles downward along the slope instead of into it.
            float aheadDy = downStep ? Mathf.Clamp((aheadDrop - feet.y) / 1.8f, -1f, 1f) : 0f;
            Vector3 travel = (direction + Vector3.up * aheadDy).normalized;

            float bottom = 0.88f;
            // The capsule spans from 0.88 m up to 1.7 m or just under the ceiling, minus the
            // radius, and never ends below its start.
            float capsuleTop = Mathf.Max(bottom, Mathf.Min(1.7f, ceiling - 0.05f) - SenseRadius);
            int count = Physics.CapsuleCastNonAlloc(feet + Vector3.up * bottom, feet + Vector3.up * capsuleTop,
                SenseRadius, travel, s_senseHits, SenseRange, ObstacleMask, QueryTriggerInteraction.Ignore);

            float ahead = SenseRange;
            Vector3 blockedAt = Vector3.zero;
            for (int k = 0; k < count; k++)
            {
                RaycastHit hit = s_senseHits[k];
                // Zero-distance hits are colliders already overlapping the start of the cast and
                // are skipped.
                if (hit.distance <= 0f) continue;
                Rigidbody body = hit.collider.attachedRigidbody;
                // Characters are left out here; PersonAhead accounts for them separately.
                if (body != null && body.GetComponent<Character>() != null) continue;
                if (hit.distance < ahead)
                {
                    ahead = hit.distance;
                    blockedAt = hit.point;
                }
            }

            // Converts the slanted distance to a horizontal one: travel.y ≈ −0.447 gives a factor
            // of about 0.894, so 2 m becomes 1.79 m. The 0.99 cap keeps the factor at least 0.1.
            float flat = ahead * Mathf.Sqrt(1f - Mathf.Min(0.99f, travel.y * travel.y));
            if (ahead < SenseRange)
            {
                free = Mathf.Min(free, flat);
                NavMemory.MarkBlocked(blockedAt, feet.y, 1f);
            }

            // Free cells are marked every 0.5 m, stopping 0.6 m short of the obstacle: 3 m free
            // marks 0.5, 1.0, 1.5 and 2.0, and 0.8 m free marks none.
            for (float along = 0.5f; along < free - 0.6f; along += 0.5f)
                NavMemory.MarkFree(feet + direction * along, feet.y, 0.15f);
        }

        /// <summary>
        /// Computed lazily, with zero meaning not yet looked up.
        /// </summary>
        private static int CharacterMask
        {
            get
            {
                if (s_characterMask == 0)
                    s_characterMask = LayerMask.GetMask("character", "character_net", "character_noenv");
                return s_characterMask;
            }
        }

        /// <summary>
        /// Sphere-casts at chest height and returns the distance to the nearest other character, or
        /// PersonRange if none. With skipTargets, the follow target and the current task's target
        /// are not counted as obstacles.
        /// </summary>
        private float PersonAhead(Vector3 feet, Vector3 direction, bool skipTargets = true)
        {
            int count = Physics.SphereCastNonAlloc(feet + Vector3.up * 1f, 0.35f, direction,
                s_senseHits, PersonRange, CharacterMask, QueryTriggerInteraction.Ignore);
            float nearest = PersonRange;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_senseHits[i];
                Rigidbody body = hit.collider.attachedRigidbody;
                if (body == null || body == m_body || hit.distance <= 0f || hit.distance >= nearest) continue;
                if (skipTargets && (body.gameObject == m_ai.GetFollowTarget() ||
                    m_task != null && m_task.Target != null && body.gameObject == m_task.Target.gameObject))
                {
                    continue;
                }
                nearest = hit.distance;
            }
            return nearest;
        }

        /// <summary>
        /// Turns off physical collision between this NPC's capsule and every current player and
        /// every other NPC, so they can walk through each other; UpdateFightCollisions later makes
        /// some players solid again.
        /// </summary>
        private void IgnorePlayers()
        {
            Collider own = GetComponent<CapsuleCollider>();
            if (own == null) return;

            foreach (Player player in Player.GetAllPlayers())
            {
                Collider theirs = player != null ? player.GetComponent<CapsuleCollider>() : null;
                if (theirs != null) Physics.IgnoreCollision(own, theirs, true);
            }

            foreach (VikingNpc npc in All)
            {
                Collider theirs = npc != null && npc != this ? npc.GetComponent<CapsuleCollider>() : null;
                if (theirs != null) Physics.IgnoreCollision(own, theirs, true);
            }
        }

        internal float MyRadius
        {
            get
            {
                // A negative radius means never computed; after that it is refreshed at most every
                // 5 s from the settlement ZDO, and a null ZDO goes to Settlements.RadiusOf.
                if (m_myRadius < 0f || Time.time >= m_myRadiusAt)
                {
                    m_myRadiusAt = Time.time + 5f;
                    ZDOID id = HasBase() ? GetSettlementId() : ZDOID.None;
                    ZDO z = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                    m_myRadius = Settlements.RadiusOf(z);
                }
                return m_myRadius;
            }
        }

        /// <summary>
        /// The cheap state checks run on every call; the distance and enemy scan is cached for 2 s.
        /// </summary>
        internal bool WalksCalmly()
        {
            if (!Plugin.WalkInSettlement.Value || !IsHired() || m_modeCache != VikingMode.Home || IsFleeing() || IsDefending() ||
                m_ai.GetTargetCreature() != null || IsDowned())
            {
                return false;
            }

            if (UnityEngine.Time.time >= m_calmWalkAt)
            {
                m_calmWalkAt = UnityEngine.Time.time + 2f;
                m_calmWalk = HasBase() && Utils.DistanceXZ(transform.position, BasePosition) <= MyRadius &&
                    !BaseAI.HaveEnemyInRange(m_character, transform.position, 25f);
            }
            return m_calmWalk;
        }

        /// <summary>
        /// Once per second it makes a player solid while this NPC is dueling or hostile to them,
        /// and passable otherwise. m_solidFor lists the players currently solid, so IgnoreCollision
        /// is called only when a player's state changes.
        /// </summary>
        private void UpdateFightCollisions()
        {
            if (Time.time < m_fightCollideAt) return;
            m_fightCollideAt = Time.time + 1f;

            var own = GetComponent<CapsuleCollider>();
            if (own == null) return;

            foreach (var player in Player.GetAllPlayers())
            {
                var theirs = player != null ? player.GetComponent<CapsuleCollider>() : null;
                if (theirs == null) continue;

                bool fighting = IsDuelPair(m_character, player) || AreEnemies(m_character, player);
                if (fighting != m_solidFor.Contains(player))
                {
                    Physics.IgnoreCollision(own, theirs, !fighting);
                    if (fighting) m_solidFor.Add(player);
                    else m_solidFor.Remove(player);
                }
            }
        }

        /// <summary>
        /// Casts down from top to 3 m below the feet and reports the hit height, or feetY when
        /// nothing is hit. It returns true when the ground is no deeper than HoleDepth below the
        /// feet. Ground under water also counts when the feet are at most 1 m below the water
        /// surface, so shallow water is not treated as a hole.
        /// </summary>
        private static bool GroundAt(Vector3 point, float top, float feetY, out float ground)
        {
            ground = feetY;
            if (!Physics.Raycast(new Vector3(point.x, top, point.z), Vector3.down, out var hit,
                top - feetY + 3f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            ground = hit.point.y;
            // 30 is used as the water level when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (ground < water && feetY >= water - 1f) return true;

            return ground >= feetY - HoleDepth;
        }

        private static ZDO FermenterZdo(Fermenter fermenter)
        {
            ZNetView view = fermenter.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            return view.GetZDO();
        }

        private static bool FermenterEmpty(Fermenter fermenter)
        {
            // A missing ZDO compares null to 0, which is false, so an unreadable fermenter is
            // never empty.
            return FermenterZdo(fermenter)?.GetInt(ZDOVars.s_content, 0) == 0;
        }

        private static bool FermenterReady(Fermenter fermenter)
        {
            ZDO zdo = FermenterZdo(fermenter);
            long startTime = zdo != null ? zdo.GetLong(ZDOVars.s_startTime, 0L) : 0L;
            if (zdo == null || zdo.GetInt(ZDOVars.s_content, 0) == 0 || startTime == 0L) return false;
            // The start time is stored as DateTime ticks, and the fermenter is ready once the
            // elapsed network time exceeds m_fermentationDuration.
            return (ZNet.instance.GetTime() - new DateTime(startTime)).TotalSeconds > fermenter.m_fermentationDuration;
        }

        /// <summary>
        /// Tries, in order: tapping the nearest ready fermenter, filling the closest empty, roofed,
        /// unexposed one from the backpack, then fetching an input for the closest one. Each
        /// failure leaves a reason in m_workProblem.
        /// </summary>
        private WorkTask FindBrewTask()
        {
            List<Fermenter> fermenters = this.FindInZone<Fermenter>().Where(f => FermenterZdo(f) != null).ToList();
            if (fermenters.Count == 0)
            {
                m_workProblem = "$vnpc_problem_no_fermenter";
                return null;
            }

            // m_supplies collects every input item name across all fermenters, including busy
            // ones.
            m_supplies.Clear();
            foreach (Fermenter fermenter in fermenters)
            {
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion.Where(c => c.m_from != null))
                    m_supplies.Add(conversion.m_from.m_itemData.m_shared.m_name);
            }

            Fermenter ready = this.Nearest<Fermenter>(fermenters.Where(FermenterReady));
            if (ready != null)
            {
                return new WorkTask
                {
                    Kind = TaskKind.BrewTap, Target = ready, Point = ready.transform.position, Reach = 2.2f
                };
            }

            List<Fermenter> empty = fermenters.Where(FermenterEmpty).ToList();
            List<Fermenter> usable = empty
                .Where(f => s_fermenterHasRoof.Invoke(f) && !s_fermenterExposed.Invoke(f))
                .OrderBy(f => Vector3.Distance(f.transform.position, transform.position))
                .ToList();
            if (usable.Count == 0)
            {
                // With no empty fermenter at all there is no problem to report, because they are
                // all busy.
                m_workProblem = empty.Count > 0 ? "$vnpc_problem_fermenter_roof" : null;
                return null;
            }

            foreach (Fermenter fermenter in usable)
            {
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion.Where(c => c.m_from != null))
                {
                    string item = conversion.m_from.m_itemData.m_shared.m_name;
                    if (BackpackCount(item) > 0)
                    {
                        return new WorkTask
                        {
                            Kind = TaskKind.BrewAdd, Target = fermenter, Point = fermenter.transform.position, Reach = 2.2f,
                            Item = item, PrefabName = conversion.m_from.gameObject.name
                        };
                    }
                }
            }

            // Only the nearest usable fermenter's inputs are looked up in storage, and the count
            // of usable fermenters is passed along.
            foreach (Fermenter.ItemConversion conversion in usable[0].m_conversion.Where(c => c.m_from != null))
            {
                WorkTask withdraw = FindWithdrawTask(conversion.m_from.m_itemData.m_shared.m_name, usable.Count);
                if (withdraw != null) return withdraw;
            }

            m_workProblem = "$vnpc_problem_no_meadbase";
            return null;
        }

        /// <summary>
        /// Readiness is checked again on arrival, since the state may have changed while walking.
        /// The animation plays and the task is cleared even when nothing is tapped.
        /// </summary>
        private void TapFermenter(WorkTask task)
        {
            ZNetView view = task.Target.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && FermenterReady((Fermenter)task.Target))
            {
                view.ClaimOwnership();
                view.InvokeRPC("RPC_Tap");
            }
            m_zanim.SetTrigger("interact");
            m_task = null;
        }

        /// <summary>
        /// One input is taken from the backpack and sent by the stable hash of its prefab name,
        /// only if the fermenter is still empty and the item is still there.
        /// </summary>
        private void AddToFermenter(WorkTask task)
        {
            Fermenter fermenter = (Fermenter)task.Target;
            ZNetView view = fermenter.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && FermenterEmpty(fermenter) && BackpackCount(task.Item) > 0)
            {
                view.ClaimOwnership();
                m_backpack.GetInventory().RemoveItem(task.Item, 1, -1, true);
                view.InvokeRPC("RPC_AddItem", task.PrefabName.GetStableHashCode(), false);
            }
            m_zanim.SetTrigger("interact");
            m_task = null;
        }

        /// <summary>
        /// damaged counts every worn repairable item, while the returned list holds only those with
        /// a matching station in range; RepairOption uses the difference to pick its reason.
        /// </summary>
        private List<ItemDrop.ItemData> RepairableItems(Player player, out int damaged)
        {
            var items = new List<ItemDrop.ItemData>();
            damaged = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_canBeReparied || item.m_durability >= item.GetMaxDurability()) continue;
                damaged++;
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe == null) continue;
                if (StationNear(recipe.m_repairStation, recipe.m_minStationLevel) ||
                    StationNear(recipe.m_craftingStation, recipe.m_minStationLevel))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        private bool StationNear(CraftingStation needed, int minLevel)
        {
            if (needed == null) return false;
            var stations = new List<CraftingStation>();
            CraftingStation.FindStationsInRange(needed.m_name, transform.position, RepairStationRange, stations);
            // Station level is capped at 4 before it is compared with the recipe's minimum.
            return stations.Any(station => Mathf.Min(station.GetLevel(true), 4) >= minLevel);
        }

        private VikingDialog.Option RepairOption(Player player)
        {
            List<ItemDrop.ItemData> items = RepairableItems(player, out int damaged);
            // The cost is per item: 3 items at a RepairCost of 5 cost 15 coins.
            int cost = items.Count * Plugin.RepairCost.Value;
            if (damaged == 0)
                return new VikingDialog.Option("$vnpc_opt_repair ($vnpc_reason_all_intact)", false, null);
            if (items.Count == 0)
                return new VikingDialog.Option("$vnpc_opt_repair ($vnpc_reason_no_station)", false, null);

            bool affordable = CountCoins(player) >= cost;
            return new VikingDialog.Option(
                $"$vnpc_opt_repair — {items.Count} $vnpc_items, {cost} $vnpc_coins" + (affordable ? "" : " ($vnpc_reason_no_coins)"),
                affordable, () => RepairFor(player));
        }

        /// <summary>
        /// Recomputes the items and cost at the moment of choosing, so the charge and the repairs
        /// match the inventory at that time, and stops if coins fall short.
        /// </summary>
        private void RepairFor(Player player)
        {
            List<ItemDrop.ItemData> items = RepairableItems(player, out int damaged);
            int cost = items.Count * Plugin.RepairCost.Value;
            if (items.Count == 0 || CountCoins(player) < cost) return;

            if (cost > 0) player.GetInventory().RemoveItem("$item_coins", cost, -1, true);
            foreach (ItemDrop.ItemData item in items)
                item.m_durability = item.GetMaxDurability();

            player.Message(MessageHud.MessageType.Center, $"$vnpc_msg_repaired: {items.Count}", 0, null, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_repair_{UnityEngine.Random.Range(1, 4)}");
        }

        private bool IsTaverning()
        {
            return Time.time < m_tavernUntil;
        }

        /// <summary>
        /// Starts the evening gathering at most once per game day, when the day fraction is between
        /// 0.7 and 0.75. The day is stored in the ZDO, so a reload does not repeat it. The
        /// gathering lasts 90–130 s at the kitchen room, else at the first fireplace found, else at
        /// the base.
        /// </summary>
        private void UpdateTavernSchedule()
        {
            if (!IsWorker() || !HasBase() || IsDowned() || IsSleeping() || IsDefending() || IsFeasting() ||
                IsNightShiftGuard() || GuardAssignment() != 0 || EnvMan.instance == null)
            {
                return;
            }

            float dayFraction = EnvMan.instance.GetDayFraction();
            int day = GameDay(Now);
            // The window is 5% of a day wide and UpdateSettlementDuties calls this once per
            // second, so the window is reached on real play days.
            if (dayFraction < 0.7f || dayFraction > 0.75f || Zdo.GetInt(TavernDayKey, -1) == day) return;
            if (BaseAI.HaveEnemyInRange(m_character, transform.position, 18f)) return;

            // The day is recorded before the spot is chosen, so later failures still count as
            // today's gathering.
            Zdo.Set(TavernDayKey, day, false);

            SettlementRoomMarker kitchen = SettlementRooms.FindRoom(BasePosition, SettlementRoomType.Kitchen, MyRadius);
            m_tavernKitchen = kitchen != null;
            if (kitchen != null)
            {
                m_tavernSpot = kitchen.transform.position;
            }
            else
            {
                Fireplace fire = this.FindInZone<Fireplace>().FirstOrDefault();
                m_tavernSpot = fire is null ? BasePosition : fire.transform.position;
            }

            m_tavernUntil = Time.time + UnityEngine.Random.Range(90f, 130f);
            m_tavernActAt = Time.time + UnityEngine.Random.Range(4f, 10f);
            StopWork();
            if (Plugin.FoodNeeds.Value && !AteToday()) EatMeal(true);
            HoneyAtSupper();

            // In a kitchen the NPC looks for a seat within 8 m; without a seat it stands at a
            // random point 1.5–3 m around the spot.
            m_task = m_tavernKitchen ? FindSeatTask(m_tavernSpot, 8f) : null;
            if (m_task == null)
            {
                float angle = UnityEngine.Random.Range(0f, 360f);
                m_tavernSpot += Quaternion.Euler(0f, angle, 0f) * Vector3.forward *
                                UnityEngine.Random.Range(1.5f, 3f);
            }
            SetAnchor(m_tavernSpot);
            Say(m_tavernKitchen ? "$vnpc_say_tavern_start" : "$vnpc_say_fire_meal");
        }

        /// <summary>
        /// The anchor is set again on every call; emotes only happen within 5 m of the spot, every
        /// 12–24 s. Kitchen talk raises mood by 1 and a fireside meal lowers it by 0.5.
        /// </summary>
        private void UpdateTavernBehaviour()
        {
            if (!IsTaverning()) return;
            SetAnchor(m_tavernSpot);
            if (Time.time < m_tavernActAt || Vector3.Distance(transform.position, m_tavernSpot) > 5f) return;

            m_tavernActAt = Time.time + UnityEngine.Random.Range(12f, 24f);
            if (m_seat == null) m_ai.LookTowards(m_tavernSpot - transform.position);

            string[] emotes = { "emote_toast", "emote_cheer", "emote_dance", "emote_laugh" };
            m_zanim.SetTrigger(emotes[UnityEngine.Random.Range(0, emotes.Length)]);
            m_emotePauseUntil = Time.time + 2f;
            Say(m_tavernKitchen ? "$vnpc_say_tavern_talk" : "$vnpc_say_fire_talk");
            ChangeMood(m_tavernKitchen ? 1f : -0.5f);
        }

        /// <summary>
        /// The torch updates on every tick; the other duties run once per second in a fixed order.
        /// </summary>
        private void UpdateSettlementDuties()
        {
            UpdateNightTorch();
            if (Time.time < m_dutiesAt) return;
            m_dutiesAt = Time.time + 1f;

            UpdateBath();
            UpdateTavernSchedule();
            UpdateRequests();
            UpdateTrainee();
            UpdateSettlementLife();
        }

        /// <summary>
        /// Cached for 10 s; only a banner settlement supplies a priority, and otherwise it is None.
        /// </summary>
        private VikingJob SettlementPriority()
        {
            if (Time.time >= m_priorityAt)
            {
                m_priorityAt = Time.time + 10f;
                ZDO settlement = HasBase() ? ZDOMan.instance.GetZDO(GetSettlementId()) : null;
                m_priorityCache = (VikingJob)(Settlements.IsBanner(settlement) ? settlement.GetInt(PriorityKey, 0) : 0);
            }
            return m_priorityCache;
        }

        /// <summary>
        /// Moves the priority job to the front and keeps the rest in order: [A, B, C] with priority
        /// C becomes [C, A, B]. When nothing changes, the same list instance is returned.
        /// </summary>
        private List<VikingJob> PrioritizedJobs(List<VikingJob> jobs)
        {
            VikingJob priority = SettlementPriority();
            if (priority == VikingJob.None || jobs.Count < 2 || jobs[0] == priority || !jobs.Contains(priority))
                return jobs;

            var ordered = new List<VikingJob>(jobs.Count) { priority };
            ordered.AddRange(jobs.Where(job => job != priority));
            return ordered;
        }

        internal bool IsNewcomer()
        {
            // Unlike CameAsNewcomer, this is false once the NPC is hired.
            return m_nview.IsValid() && !IsHired() && Zdo.GetInt(NewcomerKey, 0) > 0;
        }

        private bool CameAsNewcomer()
        {
            return m_nview.IsValid() && Zdo.GetInt(NewcomerKey, 0) > 0;
        }

        internal bool IsNewcomerAt(Vector3 standPoint)
        {
            // Matches only within 4 m of the position stored when the NPC arrived.
            return IsNewcomer() && Vector3.Distance(Zdo.GetVec3(NewcomerPosKey, Vector3.zero), standPoint) < 4f;
        }

        /// <summary>
        /// NewcomerKey, clamped to 60, is a percentage off, and then a guest and a duel lost to
        /// this player multiply on top: 30 gives 0.7, then × 0.8 × 0.75 = 0.42. Hired NPCs and
        /// invalid views pay full price.
        /// </summary>
        private float HireDiscountFactor(Player player)
        {
            if (!m_nview.IsValid() || IsHired()) return 1f;

            float factor = 1f - Mathf.Clamp(Zdo.GetInt(NewcomerKey, 0), 0, 60) / 100f;
            if (Zdo.GetBool(GuestedKey, false)) factor *= 0.8f;
            if (player != null && Zdo.GetLong(DuelWonByKey, 0L) == player.GetPlayerID()) factor *= 0.75f;
            return factor;
        }
    }
}
