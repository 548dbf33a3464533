/*
 * Moves a viking NPC around the world and looks after its daily needs. Approaches are watched for
 * lack of progress. A stuck viking hops a low obstacle, sidesteps, backs away, teleports beside
 * its target, or after repeated give-ups is sent home. Line-of-travel checks use collision masks
 * built once from the physics layer matrix. Doors ahead are opened and later closed behind. Anchor
 * checks decide, with hysteresis, whether the viking must walk to its patrol point. Mead and food
 * timestamps stored in the ZDO drive eating and drinking tasks and grumbling near the owner.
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
        /// Counts give-ups that happen at nearly the same place (within 3 m across, 2 m up or down,
        /// and TrappedWindow seconds of the first one). When TrappedGiveUps is reached in Home
        /// mode, and a destination lies 4 m or more away, work stops and the viking teleports home.
        /// </summary>
        private void CountGiveUp()
        {
            Vector3 now = transform.position;
            // A zero count means no streak is running yet, so the first give-up always starts a
            // new one.
            bool stayed = m_giveUpCount != 0 && Utils.DistanceXZ(now, m_giveUpSpot) <= 3f
                && Mathf.Abs(now.y - m_giveUpSpot.y) <= 2f
                && Time.time - m_giveUpSince <= TrappedWindow;
            // Moving away or letting the window expire restarts the streak at the current spot and
            // time; the increment below then makes this give-up the first of it.
            if (!stayed) { m_giveUpSpot = now; m_giveUpCount = 0; m_giveUpSince = Time.time; }
            m_giveUpCount++;
            if (m_giveUpCount < TrappedGiveUps || m_modeCache != VikingMode.Home
                || !HasDestination() || Vector3.Distance(DestinationPosition, now) < 4f) { return; }
            // Reset before teleporting so the next streak starts from nothing at the new position.
            m_giveUpCount = 0;
            Plugin.Log.LogInfo($"{Localization.instance.Localize(GetNameToken())} застрял в {now:F1} — перенесён домой");
            StopWork();
            TeleportHome();
        }

        /// <summary>
        /// Allows a jump to an anchor unless the viking is already there (under 2.5 m across and
        /// 1.2 m vertically). It allows at most three jumps to the same anchor (within 1 m) in 120
        /// s. Example: a fourth request for one anchor 60 s after the first is refused, while an
        /// anchor 5 m away resets the count.
        /// </summary>
        private bool AnchorTeleportAllowed(Vector3 anchor)
        {
            Vector3 now = transform.position;
            if (Utils.DistanceXZ(anchor, now) < 2.5f
                && Mathf.Abs(anchor.y - now.y) < 1.2f) { return false; }
            if (Vector3.Distance(anchor, m_anchorJumpPoint) > 1f
                || Time.time - m_anchorJumpSince > 120f)
            {
                // A different anchor, or an old streak, starts a fresh count.
                m_anchorJumpPoint = anchor; m_anchorJumps = 0; m_anchorJumpSince = Time.time;
            }
            if (m_anchorJumps >= 3) { return false; }
            m_anchorJumps++;
            return true;
        }

        /// <summary>
        /// Arrives beside the target, or does nothing.
        /// </summary>
        private bool TeleportNear(Vector3 target, float distance, object key = null)
        {
            // One teleport per key: a second call for the same target is refused until a teleport
            // for another key replaces m_teleportedFor. A null key skips this check.
            if (key != null && object.Equals(key, m_teleportedFor)) { return false; }
            // The horizontal direction from the target back toward the viking, so candidate spots
            // are tried first on the side the viking came from.
            Vector3 away = transform.position - target;
            away.y = 0f;
            // Standing right on the target gives no direction, so world forward is used instead.
            if (away.sqrMagnitude < 0.01f) { away = Vector3.forward; }
            away.Normalize();

            // Two rings: first at the requested distance, then 0.8 m farther out.
            for (int circle = 0; circle < 2; circle++)
            {
                for (int side = 0; side < 8; side++)
                {
                    // Angles alternate outward from straight back. Sides 0..7 give 0, -45, 45,
                    // -90, 90, -135, 135 and -180 degrees, so the spots nearest the viking are
                    // tried first.
                    float angle = (side % 2 == 0 ? 1 : -1) * ((side + 1) / 2) * 45f;
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * away;
                    // The probe starts 2 m above the ring point so the ray can find ground up to 3
                    // m below the ring's base.
                    Vector3 from = target + dir * (distance + circle * 0.8f) + Vector3.up * 2f;

                    // GroundMask includes terrain, so the ray can land on both terrain and built
                    // pieces.
                    if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 5f,
                        GroundMask, QueryTriggerInteraction.Ignore)) { continue; }
                    // Ledges more than 2 m above or below the target are skipped, so the viking
                    // stays on the target's level.
                    if (Mathf.Abs(hit.point.y - target.y) > 2f) { continue; }
                    Vector3 drop = hit.point;
                    // The standing space from 0.5 to 1.5 m above the drop, with a 0.35 m radius,
                    // must hold no obstacle. ObstacleMask leaves out terrain, so the ground itself
                    // does not block it.
                    if (Physics.CheckCapsule(drop + Vector3.up * 0.5f,
                        drop + Vector3.up * 1.5f,
                        0.35f, ObstacleMask, QueryTriggerInteraction.Ignore)) { continue; }

                    // Adds to the log whether the viking was sitting or had a kinematic body when
                    // it had to be moved.
                    string sitting = m_character.IsSitting() ? ", сидел"
                        : m_body.isKinematic ? ", тело заморожено" : "";
                    Plugin.Log.LogInfo($"{GetDisplayName()}: не пройти — перенёсся " +
                        $"из ({transform.position.x:0}, {transform.position.y:0.0}, {transform.position.z:0}) " +
                        $"к ({target.x:0}, {target.y:0.0}, {target.z:0}), по высоте " +
                        $"{target.y - transform.position.y:+0.0;-0.0} м{sitting}");
                    // Record the key before moving so a repeat call for this target is refused at
                    // the top.
                    m_teleportedFor = key;
                    // Placed 5 cm above the hit point so the body does not start inside the
                    // ground.
                    MoveTo(drop + Vector3.up * 0.05f);
                    // Clears approach tracking so stuck detection starts over from the new
                    // position.
                    m_approachKey = null;
                    m_approachStuck = 0f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The approach has achieved nothing for a while: stuck on foliage, a rock, anything.
        /// </summary>
        private bool IsStuck()
        {
            // Stuck once m_approachStuck passes StuckSeconds while the viking is still within 2.5
            // m of its best position, or once it passes DetourSeconds wherever it is.
            return m_approachStuck > StuckSeconds
                && (Utils.DistanceXZ(transform.position, m_approachBestPos) < 2.5f
                    || m_approachStuck > DetourSeconds);
        }

        /// <summary>
        /// Computed lazily; a zero cached mask is treated as not yet computed.
        /// </summary>
        private static int ObstacleMask
        {
            get
            {
                if (s_obstacleMask == 0) { ComputeCollisionMasks(); }
                return s_obstacleMask;
            }
        }

        // Characters and their children are in none of these masks, so anything solid counts.
        private static void ComputeCollisionMasks()
        {
            // Uses the NPC prefab's layer when the prefab exists, otherwise the "character" layer.
            int ownLayer = NpcPrefab.Prefab != null ? NpcPrefab.Prefab.layer
                : LayerMask.NameToLayer("character");
            int ground = 0;
            // Every named layer that the physics matrix lets the NPC's layer collide with counts
            // as ground.
            for (int layer = 0; layer < 32; layer++)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) { continue; }
                if (Physics.GetIgnoreLayerCollision(ownLayer, layer)) { continue; }
                ground |= 1 << layer;
            }
            // Layers for characters, water, effects, items, UI and similar are removed so only
            // solid world geometry remains.
            int ignored = LayerMask.GetMask(
                "character", "character_net", "character_ghost", "character_noenv",
                "character_trigger", "ragdoll", "hitbox", "item", "Water", "WaterVolume", "weapon",
                "InstanceRenderer", "effect", "smoke", "UI", "skybox", "viewblock", "pathblocker");
            s_groundMask = ground & ~ignored;
            // Obstacles are ground minus terrain: rising terrain is walked over, not treated as a
            // wall, while ground raycasts still hit it.
            int temporary = LayerMask.GetMask("terrain");
            s_obstacleMask = s_groundMask & ~temporary;
            // Logs the names of the resulting obstacle layers once, when the masks are built.
            List<string> names = new List<string>();
            for (int layer = 0; layer < 32; layer++)
            {
                if ((s_obstacleMask & (1 << layer)) != 0) { names.Add(LayerMask.LayerToName(layer)); }
            }
            Plugin.Log.LogInfo("Викинги видят препятствиями слои: " + string.Join(", ", names));
        }

        /// <summary>
        /// Whether the straight line to the goal is free of obstacles other than the target
        /// itself and other characters. The result is cached for a short while.
        /// </summary>
        private bool LineClear(Vector3 goal, object key)
        {
            // The cached answer is returned for 0.25 s whatever goal or key is passed. Unstick
            // zeroes m_lineCheckAt to force a fresh check.
            if (Time.time < m_lineCheckAt) { return m_lineClear; }
            m_lineCheckAt = Time.time + 0.25f;
            Vector3 towards = goal - transform.position;
            towards.y = 0f;
            // The cast stops 0.5 m short of the goal so the target's own surface is not hit.
            float far = towards.magnitude - 0.5f;
            // Within 0.6 m horizontally there is nothing left to check, so the line counts as
            // clear.
            if (far <= 0.1f) { return m_lineClear = true; }
            Vector3 dir = towards.normalized;
            // The root of the task target, or of a component key, is the one object whose
            // colliders may be hit without blocking.
            Transform own = key is WorkTask task && task.Target != null
                ? task.Target.transform.root
                : ((key as Component) is Component holding && holding != null ? holding.transform.root : null);
            // A capsule slightly thinner than the body, from just above the feet (0.35 m plus its
            // radius) up to 1.4 m.
            float half = VikingPathAgent.BodyRadius * 0.9f;
            Vector3 lower = transform.position + Vector3.up * (0.35f + half);
            Vector3 upper = transform.position + Vector3.up * 1.4f;
            foreach (RaycastHit hit in Physics.CapsuleCastAll(
                lower, upper, half, dir, far, ObstacleMask, QueryTriggerInteraction.Ignore))
            {
                // Colliders on a rigidbody carrying a Character are ignored, so people never block
                // the line.
                if (hit.collider.attachedRigidbody != null
                    && hit.collider.attachedRigidbody.GetComponent<Character>() != null) { continue; }
                // Any other hit blocks unless it belongs to the target's own hierarchy.
                if (own == null || hit.collider.transform.root != own)
                {
                    return m_lineClear = false;
                }
            }
            return m_lineClear = true;
        }

        /// <summary>
        /// Called every frame the NPC is told to go somewhere. If its position hasn't moved for a
        /// while it is stuck: it hops over a low obstacle or gets nudged sideways until it gets free.
        /// </summary>
        private bool Unstick(Vector3 wanted)
        {
            // While a sidestep is running it keeps steering at walking pace and reports that it
            // has taken over movement.
            if (Time.time < m_sidestepUntil)
            {
                m_character.SetMoveDir(m_sidestepDir);
                m_character.SetRun(false);
                return true;
            }

            // A gap of more than 0.3 s since the last call, an attack, or no wanted direction
            // restarts the progress window from here.
            if (Time.time - m_lastApproachAt > 0.3f
                || m_character.InAttack() || wanted.sqrMagnitude < 0.01f)
            {
                m_progressPos = transform.position;
                m_progressSince = Time.time;
            }
            m_lastApproachAt = Time.time;
            // Progress is judged only once per ProgressWindow.
            if (Time.time - m_progressSince < ProgressWindow) { return false; }

            // Less than 0.3 m of horizontal progress in the window counts as stuck, unless a
            // recent hop or sidestep is still in its cooldown.
            bool stuck = Utils.DistanceXZ(transform.position, m_progressPos) < 0.3f
                && Time.time >= m_unstickReadyAt;
            // A new window starts whatever the outcome.
            m_progressPos = transform.position;
            m_progressSince = Time.time;
            if (!stuck) { return false; }

            Vector3 toward = wanted.normalized;
            Vector3 from = transform.position;
            // When smart navigation is on and PersonAhead returns more than 1.2, a 2 m area 0.6 m
            // ahead is marked blocked in NavMemory and m_memoryPlanAt is zeroed.
            if (SmartNavigation.Enabled && PersonAhead(from, toward, false) > 1.2f)
            {
                NavMemory.MarkBlocked(from + toward * 0.6f, from.y, 2f);
                m_memoryPlanAt = 0f;
            }
            // A waist-high obstacle with nothing above it is hopped over rather than walked into.
            bool waissteHit = Physics.Raycast(from + Vector3.up * 0.4f, toward,
                1.2f, ObstacleMask, QueryTriggerInteraction.Ignore);
            // Both rays reach 1.2 m ahead, one at 0.4 m and one at 1.4 m height.
            bool torsoHit = Physics.Raycast(from + Vector3.up * 1.4f,
                toward, 1.2f, ObstacleMask, QueryTriggerInteraction.Ignore);
            if (waissteHit && !torsoHit && m_character.IsOnGround())
            {
                // Returns false so the caller keeps steering toward the goal during the hop.
                m_character.Jump(false);
                m_jumpedAt = Time.time;
                m_unstickReadyAt = Time.time + 1f;   // give the hop time to clear it
                return false;
            }

            // A horizontal perpendicular to the heading; m_sidestepSide picks which of the two it
            // is.
            Vector3 side = Vector3.Cross(Vector3.up, toward) * m_sidestepSide;
            bool leftBlocked = Physics.Raycast(from + Vector3.up * 0.8f, side, 0.9f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            bool rightBlocked = Physics.Raycast(from + Vector3.up * 0.8f, -side, 0.9f,
                ObstacleMask, QueryTriggerInteraction.Ignore);
            m_sidestepSide = -m_sidestepSide;   // alternate so it keeps circling an obstacle
            // Exposes the back-away case through m_steppingBack.
            m_steppingBack = leftBlocked && rightBlocked;
            if (leftBlocked && rightBlocked)
            {
                m_sidestepDir = -toward;   // hemmed in on both sides: back away, don't twirl on the spot
            }
            else
            {
                // The probed side is blocked, so step to the other side.
                if (leftBlocked) { side = -side; }
                // Slightly backward as well as sideways. For example side (1,0,0) and toward
                // (0,0,1) give about (0.96, 0, -0.29).
                m_sidestepDir = (side - toward * 0.3f).normalized;
            }
            m_sidestepUntil = Time.time + SidestepSeconds;
            m_unstickReadyAt = m_sidestepUntil + 1f;   // give the sidestep time to work
            // Clears the direct-walk timer and forces LineClear to re-check after the sidestep.
            m_directUntil = 0f;
            m_lineCheckAt = 0f;
            m_character.SetMoveDir(m_sidestepDir);
            m_character.SetRun(false);
            return true;
        }

        /// <summary>
        /// Opens every door the viking is currently heading into. Throttled, because
        /// OverlapSphere every frame is wasteful and 0.4 s is plenty fast to walk in.
        /// </summary>
        private void OpenDoorsTowards(Vector3 goal)
        {
            // Throttled to one scan every 0.4 s per viking.
            if (Time.time < m_nextDoorCheck) { return; }
            m_nextDoorCheck = Time.time + 0.4f;
            // Door layers are looked up once and cached in a static.
            if (s_doorMask == 0) { s_doorMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid"); }

            // direction of travel — a door straight behind the viking isn't what they walked into
            Vector3 towards = goal - transform.position;
            towards.y = 0f;
            Vector3 moving = m_character.GetMoveDir();
            moving.y = 0f;

            // Scans within 2.5 m of a point 1 m above the feet.
            Collider[] hits = Physics.OverlapSphere(transform.position + Vector3.up,
                2.5f, s_doorMask);
            foreach (Collider col in hits)
            {
                Door door = col.GetComponentInParent<Door>();
                ZNetView nv = door != null ? door.GetComponent<ZNetView>() : null;
                // Skips doors without a valid network view, doors NpcDoorLocks blocks, doors that
                // cannot close, windows, and doors whose state is not 0.
                if (nv == null || !nv.IsValid() || NpcDoorLocks.Blocks(door)
                    || door.m_canNotBeClosed
                    || IsWindow(door) || nv.GetZDO().GetInt(ZDOVars.s_state) != 0) { continue; }  // windows are never opened

                Vector3 toDoor = DoorCenter(door) - transform.position; toDoor.y = 0f;
                // A door counts when it lies in the goal's direction, or within roughly 72 degrees
                // (cosine above 0.3) of the current move direction.
                bool ahead = Vector3.Dot(toDoor, towards) > 0f;
                bool inPath = moving.sqrMagnitude > 0.01f && Vector3.Dot(toDoor.normalized, moving.normalized) > 0.3f;
                if (!ahead && !inPath) { continue; }

                // A door behind a ward the viking has no access to stays shut.
                if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) { continue; }
                // The flag passed to UseDoor depends on which face of the door the viking is on.
                Vector3 outside = (transform.position - DoorCenter(door)).normalized;
                bool start = Vector3.Dot(door.transform.forward, outside) < 0f;
                nv.InvokeRPC("UseDoor", start);
                // Replaces any earlier entry for this door, so the list has one entry per door
                // with the newest open time.
                m_openedDoors.RemoveAll(entry => entry.Item1 == door);
                m_openedDoors.Add((door, Time.time));
            }
        }

        internal void OpenDoorsOnStep(Vector3 dir)
        {
            // Acts only on the owning instance of a hired viking that is not hostile or outlaw,
            // and only when there is a real step direction.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsHired() || IsHostile() || IsOutlaw()
                || dir.sqrMagnitude < 0.01f) { return; }
            // Treats a point 3 m along the step as the goal.
            OpenDoorsTowards(transform.position + dir.normalized * 3f);
        }

        /// <summary>
        /// Shuts the doors this viking opened once it has passed through and moved away, unless
        /// somebody stands in the doorway. Doors that are gone or already shut are forgotten.
        /// </summary>
        private void CloseDoorsBehind()
        {
            // Walks the list backwards so RemoveAt does not skip entries.
            for (int i = m_openedDoors.Count - 1; i >= 0; i--)
            {
                var (door, since) = m_openedDoors[i];
                // Entries older than 300 s are dropped even if the door is still open.
                if (door == null || Time.time - since > 300f) { m_openedDoors.RemoveAt(i); continue; }
                if (Time.time - since < 2f) { continue; }   // mid swing — leave it be
                // Waits until the viking is at least 2.5 m from the door.
                if (Vector3.Distance(door.transform.position, transform.position) < 2.5f) { continue; }

                ZNetView nv = door.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt(ZDOVars.s_state) == 0)
                { m_openedDoors.RemoveAt(i); continue; }   // gone or already shut

                Vector3 point = DoorCenter(door);
                // A player within 2 m, or another viking within 1.5 m, of the door centre keeps it
                // open.
                bool somebody = Player.GetAllPlayers().Any(player =>
                    Vector3.Distance(player.transform.position, point) < 2f);
                if (somebody || All.Any(npc =>
                    npc != this && npc != null && Vector3.Distance(npc.transform.position, point) < 1.5f))
                { continue; }   // somebody is still in the doorway

                // The entry is removed before closing, so each door is shut once per opening.
                m_openedDoors.RemoveAt(i);
                nv.InvokeRPC("UseDoor", false);
            }
        }

        /// <summary>
        /// A point just in front of a surface, on the viking's side.
        /// </summary>
        private Vector3 ApproachPoint(Vector3 surface, float offset)
        {
            // Example: surface at (0,0,0), viking at (3,0,4) and offset 1 give (0.6, 0, 0.8).
            Vector3 outward = transform.position - surface;
            outward.y = 0f;
            // When the viking stands on the surface there is no side to choose, so the surface
            // itself is returned.
            if (outward.sqrMagnitude < 0.01f) { return surface; }
            return surface + outward.normalized * offset;
        }

        /// <summary>
        /// Whether the viking still has to walk to its anchor, and how close counts as
        /// arrived for the current mode.
        /// </summary>
        private bool NeedsTravel(out Vector3 anchor, out float arrive)
        {
            // Outputs are zeroed so every early return leaves them defined.
            anchor = Vector3.zero; arrive = 0f;
            if (WandererTravel(out anchor, out arrive)) { return true; }   // leaving the duty zone
            // Only a hired viking with patrol turned on travels to an anchor; otherwise any travel
            // state is cleared.
            if (!IsHired() || !Zdo.GetBool(ZDOVars.s_patrol)) { m_traveling = false; return false; }
            bool mustReachHome = false;
            // The arrival radius depends on the mode; any other mode means no travel.
            switch (m_modeCache)
            {
                case VikingMode.Stay:
                case VikingMode.Relax:
                    arrive = 4f; break;
                case VikingMode.Patrol:
                    arrive = 17f; break;
                case VikingMode.Home:
                    if (HasMedicalNeed())
                    {
                        arrive = 1f; mustReachHome = true;
                    }
                    else if (IsFeasting() || m_trainingDummy != null || m_practiceTarget != null)
                    {
                        arrive = m_trainingDummy != null ? 0.8f : 1.5f;
                        mustReachHome = true;
                    }
                    else if (IsGoingHome())
                    {
                        arrive = 3f;
                    }
                    else if (!BedUsable())
                    {
                        arrive = 5f;
                    }
                    else
                    {
                        // During rest or sleep time (the guard schedule for guards, the medic
                        // schedule for medics, bedtime for others) the viking must reach its bed
                        // within 1 m. Otherwise guards roam within the larger of 22 m and
                        // PatrolReach()+6 (PatrolReach 20 gives 26 m), and others within 8 m.
                        arrive = ((IsResting() || (GetJob() == VikingJob.Guard ? GuardSleepTime() : HasJob(VikingJob.Medic) ? MedicSleepTime() : IsBedTime()))
                            ? 1f
                            : (GetJob() == VikingJob.Guard
                                ? Mathf.Max(22f, PatrolReach() + 6f)
                                : 8f));
                    }
                    break;
                default:
                    m_traveling = false; return false;
            }

            // A missing stored anchor defaults to the current position, giving zero distance and
            // no travel.
            anchor = Zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position);
            float distance = Utils.DistanceXZ(anchor, transform.position);
            // A close anchor far above or below is not reached yet.
            if (arrive <= 1f && Mathf.Abs(anchor.y - transform.position.y) > 1.5f)
            {
                // A close target more than 1.5 m above or below counts as at least arrive+3 away.
                // Example: with arrive 1 it becomes at least 4 m, so travel goes on.
                distance = Mathf.Max(distance, arrive + 3f);
            }
            // Hysteresis: travel starts only beyond arrive+2 and continues until within arrive.
            // Example: Patrol starts past 19 m and stops at 17 m. Must-reach targets use arrive
            // both ways.
            m_traveling = mustReachHome ? distance > arrive
                : (m_traveling ? distance > arrive : distance > arrive + 2f);
            return m_traveling;
        }

        /// <summary>
        /// Moves the anchor only when patrolling is off or the point has actually changed.
        /// </summary>
        private void SetAnchor(Vector3 point)
        {
            // Leaves an identical point alone while patrolling; otherwise it writes through
            // s_setPatrolPoint.
            if (!Zdo.GetBool(ZDOVars.s_patrol) || Vector3.Distance(Zdo.GetVec3(ZDOVars.s_patrolPoint, point), point) > 0.1f)
            {
                s_setPatrolPoint(m_ai, point);
            }
        }

        private static int GameDay(long ticks)
        {
            // Ticks are turned into seconds for EnvMan's day count; without EnvMan every time is
            // day 0.
            return EnvMan.instance != null
                ? EnvMan.instance.GetDay(TimeSpan.FromTicks(ticks).TotalSeconds) : 0;
        }

        private bool DrankToday()
        {
            // Compares game day numbers, so drinking late one day and checking after midnight
            // gives false.
            return GameDay(Zdo.GetLong(LastMeadKey)) == GameDay(Now);
        }

        /// <summary>Whole days since the last mead.</summary>
        private int DaysWithoutMead()
        {
            // A missing key defaults to Now, giving zero days; the result is clamped at 0.
            return Mathf.Max(0, GameDay(Now) - GameDay(Zdo.GetLong(LastMeadKey, Now)));
        }

        private bool AteToday() { return GameDay(Zdo.GetLong(LastFoodKey)) == GameDay(Now); }

        /// <summary>Whole day lengths since the last meal.</summary>
        private int DaysWithoutFood()
        {
            // Food counts elapsed time, not calendar days. Example: with a 1200 s day, a 3000 s
            // gap gives 2.
            long gap = Math.Max(0L, Now - Zdo.GetLong(LastFoodKey, Now));
            // The day length is at least 1 s, which keeps the division safe; 1200 s is used
            // without EnvMan.
            float dayLength = EnvMan.instance != null ? Mathf.Max(1f, EnvMan.instance.m_dayLengthSec) : 1200f;
            return Mathf.Max(0, Mathf.FloorToInt((float)TimeSpan.FromTicks(gap).TotalSeconds / dayLength));
        }

        /// <summary>
        /// The configured gluttony is held between 1 and 10 portions.
        /// </summary>
        internal static int FoodPortionsPerDay() { return Mathf.Clamp(Plugin.FoodGluttony.Value, 1, 10); }

        private bool HasWarmth()
        {
            // Warmth is checked at the home position when the bed is usable, otherwise where the
            // viking stands.
            return EffectArea.IsPointInsideArea(BedUsable() ? HomePosition : transform.position, EffectArea.Type.Heat, 0.5f) != null;
        }

        private static bool IsHoney(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == "Honey";
        }

        /// <summary>
        /// Builds a status line from localization tokens; the food part appears only when food
        /// needs are enabled.
        /// </summary>
        private string NeedsLine()
        {
            string bed = !HasHome() ? "$vnpc_need_bed_none"
                : (BedLost() ? "$vnpc_home_bed_lost" : "$vnpc_need_bed_ok");
            string heat = HasWarmth() ? "$vnpc_need_warm" : "$vnpc_need_cold";
            // Mead counts per game day, food per real gap.
            string mead = DrankToday() ? "$vnpc_need_mead_today" : $"$vnpc_need_mead_days {DaysWithoutMead()}";
            string food = Plugin.FoodNeeds.Value
                ? " · " + (AteToday() ? "$vnpc_need_food_today" : $"$vnpc_need_food_days {DaysWithoutFood()}")
                : "";
            return "$vnpc_needs: " + bed + " · " + heat + " · " + mead + food;
        }

        private void UpdateNeeds()
        {
            // Nothing recorded yet: the last mead counts as a day ago, the last meal as now.
            if (Zdo.GetLong(LastMeadKey) == 0L)
            {
                // Backdated by one day length so the first check finds no drink today.
                long day = TimeSpan.FromSeconds(EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L).Ticks;
                Zdo.Set(LastMeadKey, Now - day);
            }
            if (Plugin.FoodNeeds.Value && Zdo.GetLong(LastFoodKey) == 0L)
            {
                Zdo.Set(LastFoodKey, Now);
            }

            // Timestamps are seeded above for every viking; the rest applies only to awake,
            // standing workers.
            if (!IsWorker() || IsDowned() || IsSleeping())
            {
                return;
            }

            float hour = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;
            // Night-shift guards eat at night once the day fraction reaches 0.5; everyone else
            // eats during the day from EveningStart on.
            bool time = IsNightShiftGuard() ? EnvMan.IsNight() && hour >= 0.5f
                : !EnvMan.IsNight() && hour >= EveningStart;
            // Outside mealtime, hunger (food mode) or a day without mead (mead mode) can also
            // start eating.
            bool need = Plugin.FoodNeeds.Value ? DaysWithoutFood() >= FoodHungryDays && !AteToday() : DaysWithoutMead() >= 1;
            bool canEat = m_modeCache == VikingMode.Home && HasDestination()
                && !IsGoingHome() && !IsResting() && !IsExhausted() && !IsFeasting() && (time || need)
                && EnvMan.instance != null;

            CatchUpAwayMeals();

            // Meals and mead share TaskKind.Drink; a meal is told apart by FoodTaskMarker in Item.
            bool eating = m_task != null && m_task.Kind == TaskKind.Drink;
            if (Plugin.FoodNeeds.Value && !eating && !AteToday() && Time.time >= m_foodRetryAt && canEat)
            {
                StartEating();
                // Re-read after StartEating so mead is not started on top of a new meal.
                eating = m_task != null && m_task.Kind == TaskKind.Drink;
            }
            if (!eating && !DrankToday() && Time.time >= m_meadRetryAt && canEat)
            {
                StartDrinking();
            }

            // Grumbling needs the owner nearby; every attempt restarts the interval.
            m_grumbleTimer -= TickSeconds;
            // The timer falls by TickSeconds on each call; cheerful vikings and a disabled
            // Grumbling setting skip all complaints.
            if (m_grumbleTimer > 0f || !Plugin.Grumbling.Value || HasTrait(VikingTrait.Cheerful)) { return; }

            bool bitter = HasTrait(VikingTrait.Grumpy) || IsUnhappy() || InBadMood();
            // Bitter vikings grumble every 75 to 150 s, others every 150 to 300 s.
            m_grumbleTimer = bitter ? UnityEngine.Random.Range(75f, 150f)
                : UnityEngine.Random.Range(150f, 300f);
            Player player = Player.GetPlayer(GetOwnerId());
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > GrumbleRange)
            { return; }

            // Collects every current complaint; one is picked at random below.
            List<string> why = new List<string>();
            if (!BedUsable()) { why.Add("bed"); }
            if (EnvMan.IsNight() && !HasWarmth()) { why.Add("cold"); }
            if (DaysWithoutMead() >= MeadDryDaysFor()) { why.Add("mead"); }
            if (Plugin.FoodNeeds.Value && DaysWithoutFood() >= FoodHungryDays) { why.Add("food"); }
            if (IsSleepDeprived()) { why.Add("tired"); }
            if (IsUnhappy()) { why.Add("unhappy"); }

            // A grumpy viking may complain about a real work problem instead.
            string work = HasTrait(VikingTrait.Grumpy) ? RealWorkProblem() : null;
            if (work != null)
            {
                // The integer Random.Range excludes its maximum, so the line variant is 1, 2 or 3.
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_grumble_work_{UnityEngine.Random.Range(1, 4)} {work}." });
                return;
            }

            if (HasTrait(VikingTrait.Grumpy))
            {
                if (EnvMan.IsWet()) { why.Add("rain"); }
                if (m_workProblem == "$vnpc_problem_idle") { why.Add("idle"); }
                // Counts another owned viking within 15 m that is on a lazy break.
                if (All.Any(npc => npc != this && npc.m_nview.IsValid() && npc.m_nview.IsOwner()
                    && npc.m_lazyBreak && Vector3.Distance(npc.transform.position, transform.position) < 15f))
                { why.Add("slacker"); }
            }
            if (why.Count == 0)
            {
                if (!bitter) { return; }   // nothing to complain about right now
                why.Add("grumpy");          // a bad mood is reason enough
            }

            // Each reason is equally likely; its token gets a variant suffix of 1 to 3.
            string reason = why[UnityEngine.Random.Range(0, why.Count)];
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_grumble_{reason}_{UnityEngine.Random.Range(1, 4)}" });
        }

        /// <summary>
        /// The current problem when it's a real one the player can fix something about (left-overs
        /// like "waiting for the news" don't count) and the grump happens to go for it this time.
        /// </summary>
        private string RealWorkProblem()
        {
            // Only fixable problems qualify; idle, patrol, waiting for news and no prey are
            // filtered out.
            string problem = m_workProblem;
            if (string.IsNullOrEmpty(problem) || problem == "$vnpc_problem_idle" || problem == "$vnpc_problem_patrol"
                || problem == "$vnpc_problem_wait_news" || problem == "$vnpc_problem_no_prey") { return null; }
            // Even a real problem is raised only half the time.
            return UnityEngine.Random.value < 0.5f ? problem : null;
        }

        private bool StartDrinking()
        {
            // The retry time is set first, so a failed search also waits 45 s before the next try.
            m_meadRetryAt = Time.time + 45f;
            // Only chests in the zone that belong to the viking's faction and hold honey.
            List<Container> chests = FindInZone<Container>().Where(c => IsChest(c)
                && NpcSettlements.PieceFaction(c) == Faction()
                && c.GetInventory().GetAllItems().Any(IsHoney)).ToList();
            Container chest = Nearest(chests);
            if (chest == null) { return false; }

            // Drops the work tool and prey before the drink task replaces the current task.
            RemoveWorkTool(true);
            m_prey = null;
            m_task = new WorkTask { Kind = TaskKind.Drink, Target = chest,
                Point = chest.transform.position, Reach = ChestReach, StartedAt = Time.time };
            return true;
        }

        /// <summary>
        /// A meal from the viking's food sources, a dining table first. Waits until the sources
        /// together hold every portion the day asks for.
        /// </summary>
        private bool StartEating()
        {
            // Meals are retried no sooner than every 30 s.
            m_foodRetryAt = Time.time + 30f;
            int needed = FoodPortionsPerDay();

            List<Container> sources = FoodSources().Where(c => c.GetInventory().GetAllItems().Any(IsFoodItem)).ToList();
            // Waits until all sources together hold a full day's portions. Example: needing 3 with
            // stacks of 1 and 1 starts nothing.
            if (sources.Sum(c => c.GetInventory().GetAllItems().Where(IsFoodItem).Sum(i => i.m_stack)) < needed)
            {
                return false;
            }

            // The nearest dining table is preferred; otherwise the nearest source of any kind.
            Container chest = Nearest(sources.Where(DiningTables.IsTable)) ?? Nearest(sources);
            if (chest == null) { return false; }

            RemoveWorkTool(true);
            m_prey = null;
            m_task = new WorkTask { Kind = TaskKind.Drink, Target = chest,
                Point = chest.transform.position, Reach = ChestReach,
                Item = FoodTaskMarker, StartedAt = Time.time };
            return true;
        }

        /// <summary>
        /// Eats the honey, then applies drunkenness, then DrinkTogether, in that order.
        /// </summary>
        private void DrinkMead(Container chest) { EatHoney(chest); GetDrunk(); DrinkTogether(); }

        /// <summary>
        /// Unless the viking drank today, it eats a honey from the nearest chest of its own faction.
        /// </summary>
        private void HoneyAtSupper()
        {
            // Skipped when the viking drank today; otherwise it eats from the nearest faction
            // chest that holds honey.
            if (DrankToday()) { return; }
            Container own = Nearest(FindInZone<Container>().Where(c => IsChest(c)
                && NpcSettlements.PieceFaction(c) == Faction()
                && c.GetInventory().GetAllItems().Any(IsHoney)));
            if (own != null) { EatHoney(own); }
        }

        /// <summary>Eats whatever the task was for: a meal marked by the food item, otherwise honey.</summary>
        private void ConsumeNeed(Container chest, string marker)
        {
            // The task's Item marker alone decides between a meal and mead.
            if (marker == FoodTaskMarker) { EatMeal(true); }
            else { DrinkMead(chest); }
        }

        /// <summary>
        /// Everything a viking of this faction may eat from: dining tables first, then chests.
        /// With meals at tables only, just the tables whenever there are any.
        /// </summary>
        private List<Container> FoodSources()
        {
            // Every container in the zone that belongs to this viking's faction.
            List<Container> own = FindInZone<Container>().Where(c => NpcSettlements.PieceFaction(c) == Faction())
                .ToList();
            // A table counts only if it also passes IsChestPiece.
            List<Container> tables = own.Where(c => DiningTables.IsTable(c) && IsChestPiece(c)).ToList();
            // With the tables-only setting, tables are the sole sources while any exist; with none
            // it falls back to chests.
            if (tables.Count > 0 && Plugin.MealsAtTablesOnly.Value) { return tables; }
            return tables.Concat(own.Where(IsChest)).ToList();
        }
    }
}
