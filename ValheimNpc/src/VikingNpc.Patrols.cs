/*
 * Moves guard Vikings along patrol paths. Unassigned guards walk a ring of ground points around
 * nearby build pieces. The ring is cached per 4 m cell of the work center for five minutes, the
 * guards are spread around it, and alternate guards walk it in opposite directions. Assigned
 * guards use the ZDO mode: negative for a single marker post, positive for a route number.
 * AssignedGuardPoints resolves the markers' stand points every two seconds, and
 * UpdateAssignedPatrol holds the post or walks the route, wrapping around a loop or reversing at a
 * route's ends. Unassigned guards alternate 120 s training turns with 240 s patrol turns, and
 * static helpers report which guards hold a post or route.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        private List<Vector3> PatrolRing()
        {
            Vector3 c = WorkCenter;
            // Rounding to a 4 m grid lets nearby work centers share one cached ring; for example,
            // x = 13 gives key 3.
            Vector3Int key = new Vector3Int(Mathf.RoundToInt(c.x / 4f), 0, Mathf.RoundToInt(c.z / 4f));
            if (s_patrolRings.TryGetValue(key, out (List<Vector3> Posts, float At) cached) &&
                Time.time - cached.At < 300f) return cached.Posts;
            // The piece layer mask is looked up once and kept in a static field.
            if (s_pieceMaskWork == 0) s_pieceMaskWork = LayerMask.GetMask("piece", "piece_nonsolid");
            HashSet<WearNTear> pieces = new HashSet<WearNTear>();
            foreach (Collider col in Physics.OverlapSphere(c, MyRadius, s_pieceMaskWork, QueryTriggerInteraction.Ignore))
            {
                WearNTear piece = col.GetComponentInParent<WearNTear>();
                if (piece != null) pieces.Add(piece);
            }
            Vector3 middle = c;
            float radius = 8f;
            // With fewer than three pieces, the ring is 8 m around the work center. Otherwise it
            // is centred on the pieces' XZ average, with a radius 4 m beyond the farthest piece,
            // clamped to 6..MyRadius+4.
            if (pieces.Count >= 3)
            {
                middle = new Vector3(pieces.Average(p => p.transform.position.x), c.y,
                    pieces.Average(p => p.transform.position.z));
                radius = Mathf.Clamp(pieces.Max(p => Utils.DistanceXZ(p.transform.position, middle)) + 4f,
                    6f, MyRadius + 4f);
            }
            // A water level of 30 is used when no ZoneSystem exists.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Aims for about one post per 6 m of circumference, clamped to 8..32; for example,
            // radius 20 gives 2π·20/6 ≈ 20.9, so 21 posts.
            int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2f * radius / 6f), 8, 32);
            List<Vector3> posts = new List<Vector3>();
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, 360f / count * i, 0f) * Vector3.forward;
                // Each direction tries 0, 2 and then 4 m further out. A point is skipped if it
                // lies at or below sea level plus 0.8, or if NearBuildings rejects it. When all
                // three are skipped, that direction adds no post, so the ring can hold fewer than
                // count points.
                foreach (float step in new[] { 0f, 2f, 4f })
                {
                    Vector3 post = middle + dir * (radius + step);
                    if (ZoneSystem.instance != null) post.y = ZoneSystem.instance.GetGroundHeight(post);
                    if (post.y <= sea + 0.8f || NearBuildings(post, 16f)) continue;
                    posts.Add(post);
                    break;
                }
            }
            s_patrolRings[key] = (posts, Time.time);
            return posts;
        }

        private void UpdateGuardPatrol()
        {
            // A training turn takes over only for unassigned guards with a training target, and it
            // drops any running patrol walk.
            if (AssignedGuardPoints() == null && GuardTrainingTurn() && CanTrainAtPlacedTargets())
            {
                if (IsGuardPatrolTask()) m_task = null;
                return;
            }
            StopTraining();
            List<Vector3> assigned = AssignedGuardPoints();
            if (assigned != null)
            {
                UpdateAssignedPatrol(assigned);
                return;
            }
            List<Vector3> posts = PatrolRing();
            // A ring of fewer than three posts leaves the guard without patrol orders.
            if (posts.Count < 3) return;
            List<VikingNpc> guards = SettlementGuards();
            int my = Mathf.Max(0, guards.IndexOf(this));
            // A guard missing from SettlementGuards is treated as index 0. Even indices step
            // forward around the ring and odd ones step backward.
            int step = my % 2 == 0 ? 1 : -1;
            if (m_patrolIndex < 0 || m_patrolIndex >= posts.Count)
            {
                // Spreads starting points evenly; for example, 24 posts and 3 guards put guard 1's
                // start at post 8. That post gets a 5 m bonus when the nearest post is picked.
                int start = posts.Count * my / Mathf.Max(1, guards.Count);
                m_patrolIndex = Enumerable.Range(0, posts.Count)
                    .OrderBy(i => Vector3.Distance(posts[i], transform.position) + (i == start ? -5f : 0f))
                    .First();
            }
            // Work tasks other than walking are never interrupted by patrolling.
            if (m_task != null && m_task.Kind != TaskKind.Walk) return;
            bool standing = m_task != null && m_task.Kind == TaskKind.Walk;
            // A walk younger than 30 s keeps going; an older one is replaced by a walk to the next
            // post.
            if (standing && Time.time - m_task.StartedAt < 30f) return;
            if (standing) m_task = null;
            // Adding posts.Count keeps the modulo non-negative when stepping back from index 0.
            m_patrolIndex = (m_patrolIndex + step + posts.Count) % posts.Count;
            m_task = new WorkTask { Kind = TaskKind.Walk, Point = posts[m_patrolIndex], Reach = 2f,
                StartedAt = Time.time };
        }

        private bool GuardTrainingTurn()
        {
            if (Time.time >= m_guardTurnUntil)
            {
                // Flips between a 120 s training turn and a 240 s patrol turn each time the timer
                // runs out.
                m_guardTraining = !m_guardTraining;
                m_guardTurnUntil = Time.time + (m_guardTraining ? 120f : 240f);
            }
            return m_guardTraining;
        }

        private bool CanTrainAtPlacedTargets()
        {
            // Training is refused above the level cap, while tired or busy, at half health or
            // less, or while defending.
            if (!IsHired() || GetJob() != VikingJob.Guard || GetLevel() >= TrainingMaxLevel ||
                IsSleeping() || IsDowned() || IsResting() || IsExhausted() ||
                m_character.GetHealthPercentage() <= 0.5f || IsDefending())
                return false;
            Vector3 center = HasBase() ? BasePosition : transform.position;
            // Ranged guards try an archery target first and fall back to a dummy within 30 m of
            // the base, or of themselves when they have no base.
            if (IsRanged() && PracticeShooting(NearestArchery(center, 30f))) return true;
            Character dummy = NearestDummy(center, 30f);
            if (dummy == null) return false;
            PracticeDummy(dummy);
            return true;
        }

        private void NextPatrolPoint()
        {
            m_task = null;
            List<Vector3> assigned = AssignedGuardPoints();
            if (assigned != null)
            {
                // A single assigned post has no next point, so the task stays cleared.
                if (assigned.Count > 1 && m_patrolIndex >= 0)
                {
                    AdvanceRoute(assigned);
                    m_task = new WorkTask { Kind = TaskKind.Walk, Point = assigned[m_patrolIndex],
                        Reach = 0.8f, StartedAt = Time.time };
                }
                return;
            }
            List<Vector3> posts = PatrolRing();
            if (posts.Count < 3 || m_patrolIndex < 0) return;
            List<VikingNpc> guards = SettlementGuards();
            int step = Mathf.Max(0, guards.IndexOf(this)) % 2 == 0 ? 1 : -1;
            m_patrolIndex = (m_patrolIndex + step + posts.Count) % posts.Count;
            m_task = new WorkTask { Kind = TaskKind.Walk, Point = posts[m_patrolIndex], Reach = 2f,
                StartedAt = Time.time };
        }

        private float PatrolReach()
        {
            // Returns the farthest XZ distance from HomePosition to a ring post. It is 0 when
            // assigned points exist or the ring is empty.
            if (AssignedGuardPoints() != null) return 0f;
            float reach = 0f;
            foreach (Vector3 post in PatrolRing())
                reach = Mathf.Max(reach, Utils.DistanceXZ(post, HomePosition));
            return reach;
        }

        private bool IsGuardPatrolTask()
            => m_task != null && m_task.Kind == TaskKind.Walk && GetJob() == VikingJob.Guard;

        private int GuardAssignment()
        {
            // Non-guards always read as ring mode, whatever is stored.
            if (!HasJob(VikingJob.Guard)) return 0;
            return Zdo.GetInt(GuardAssignKey, 0);
        }

        private List<Vector3> AssignedGuardPoints()
        {
            // Cached for 2 s; a null result means the guard falls back to the ring patrol.
            if (Time.time < m_guardPointsAt) return m_guardPoints;
            m_guardPointsAt = Time.time + 2f;
            m_guardPoints = null;
            int mode = GuardAssignment();
            if (mode < 0)
            {
                GuardMarker post = GuardPosts.PostAt(Zdo.GetVec3(GuardPostKey, Vector3.zero));
                // If no marker is found at the stored position, the points stay null and the guard
                // patrols the ring.
                if (post != null) m_guardPoints = new List<Vector3> { post.StandPoint };
            }
            else if (mode > 0)
            {
                // Uses the same MyRadius+40 reach around WorkCenter as the route list in the guard
                // menu.
                List<GuardMarker> route = GuardPosts.Route(WorkCenter, MyRadius + 40f, mode);
                if (route.Count > 0) m_guardPoints = route.Select(m => m.StandPoint).ToList();
            }
            return m_guardPoints;
        }

        private bool GuardLeashed()
            => IsOnGuardDuty() && m_modeCache == VikingMode.Home && AssignedGuardPoints() != null;

        private static float GuardLeash
            => Plugin.GuardLeash.Value;

        private float DistanceToGuardLine(Vector3 point)
        {
            List<Vector3> line = AssignedGuardPoints();
            // Returns the shortest XZ distance from the point to the assigned path, with a closing
            // segment added for loops. For example, with a = (0,0), b = (10,0) and point (4,3), t
            // = 0.4 and the distance is 3. Segments shorter than 0.1 m measure from a.
            if (line == null || line.Count == 0) return 0f;
            float best = Utils.DistanceXZ(point, line[0]);
            int segments = GuardPosts.IsLoop(line) ? line.Count : line.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector3 a = line[i], b = line[(i + 1) % line.Count];
                Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
                Vector2 ap = new Vector2(point.x - a.x, point.z - a.z);
                float t = ab.sqrMagnitude > 0.01f
                    ? Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (ap - ab * t).magnitude);
            }
            return best;
        }

        private bool GuardAnchor(out Vector3 anchor)
        {
            anchor = Vector3.zero;
            List<Vector3> line = HasJob(VikingJob.Guard) ? AssignedGuardPoints() : null;
            if (line == null) return false;
            // The clamp maps an unset index of -1 to the first point.
            anchor = line[Mathf.Clamp(m_patrolIndex, 0, line.Count - 1)];
            return true;
        }

        private float LeashedAlertRange()
        {
            List<Vector3> line = AssignedGuardPoints();
            float longest = 0f;
            for (int i = 0; line != null && i + 1 < line.Count; i++)
                longest = Mathf.Max(longest, Utils.DistanceXZ(line[i], line[i + 1]));
            // Extends the leash by half the longest consecutive segment; for example, leash 10 and
            // segment 30 give 25. A loop's closing segment is not measured.
            return GuardLeash + longest * 0.5f;
        }

        private void UpdateAssignedPatrol(List<Vector3> points)
        {
            if (m_task != null && m_task.Kind != TaskKind.Walk) return;
            // An unset or out-of-range index restarts at the nearest point.
            if (m_patrolIndex < 0 || m_patrolIndex >= points.Count)
                m_patrolIndex = Enumerable.Range(0, points.Count)
                    .OrderBy(i => Utils.DistanceXZ(points[i], transform.position)).First();
            Vector3 target = points[m_patrolIndex];
            bool wayPoint = Utils.DistanceXZ(target, transform.position) < 0.8f &&
                Mathf.Abs(target.y - transform.position.y) < 0.8f;
            // A single post is held once the guard is within 2 m in XZ and 0.8 m in height. Until
            // then it is walked to, with the walk re-issued after 30 s. Once there, the guard
            // stops and looks around.
            if (points.Count == 1)
            {
                if (!(Utils.DistanceXZ(target, transform.position) < 2f &&
                    Mathf.Abs(target.y - transform.position.y) < 0.8f))
                {
                    if (m_task == null || Time.time - m_task.StartedAt > 30f)
                        m_task = new WorkTask { Kind = TaskKind.Walk, Point = target, Reach = 0.8f,
                            StartedAt = Time.time };
                    return;
                }
                m_task = null;
                m_ai.StopMoving();
                LookAroundAtPost(target);
                return;
            }
            bool standing = m_task != null && m_task.Kind == TaskKind.Walk;
            if (standing && Time.time - m_task.StartedAt < 30f) return;
            // The non-short-circuit | evaluates both flags; the route advances when a walk has
            // gone stale or the current point has been reached, and otherwise the current point is
            // walked to again.
            if (standing | wayPoint) AdvanceRoute(points);
            m_task = new WorkTask { Kind = TaskKind.Walk, Point = points[m_patrolIndex], Reach = 0.8f,
                StartedAt = Time.time };
        }

        private void AdvanceRoute(List<Vector3> points)
        {
            if (points.Count < 2) return;
            // Loops wrap around. Open routes reverse at their ends; for example, 3 points at index
            // 2 with step 1 flip to step -1 and move to index 1.
            if (GuardPosts.IsLoop(points)) { m_patrolIndex = (m_patrolIndex + 1) % points.Count; return; }
            if (m_patrolIndex + m_routeStep < 0 || m_patrolIndex + m_routeStep >= points.Count)
                m_routeStep = -m_routeStep;
            m_patrolIndex = Mathf.Clamp(m_patrolIndex + m_routeStep, 0, points.Count - 1);
        }

        private void LookAroundAtPost(Vector3 post)
        {
            if (Time.time < m_postLookAt) return;
            // Every 3–6 s the guard faces outward from the work center, turned by up to ±50°. A
            // post within 1 m of the center uses the current facing instead.
            m_postLookAt = Time.time + Random.Range(3f, 6f);
            Vector3 outward = post - WorkCenter;
            outward.y = 0f;
            if (outward.sqrMagnitude < 1f) outward = transform.forward;
            Vector3 watch = Quaternion.Euler(0f, Random.Range(-50f, 50f), 0f) * outward.normalized;
            m_ai.StopMoving();
            m_ai.LookTowards(watch);
        }

        internal static string GuardAtPost(Vector3 post)
        {
            // Finds the first guard in post mode whose stored post lies within 1 m; it returns
            // that guard's name, or null when no guard holds the post.
            VikingNpc claimed = All.FirstOrDefault(npc => npc != null && npc.m_nview.IsValid() &&
                npc.Zdo.GetInt(GuardAssignKey, 0) < 0 && npc.HasJob(VikingJob.Guard) &&
                Vector3.Distance(npc.Zdo.GetVec3(GuardPostKey, Vector3.zero), post) < 1f);
            return claimed != null ? claimed.GetDisplayName() : null;
        }

        /// <summary>
        /// Counts guards set to this route number whose work center lies within their own
        /// MyRadius+60 of near in XZ.
        /// </summary>
        internal static int GuardsOnRoute(Vector3 near, int route)
            => All.Count(npc => npc != null && npc.m_nview.IsValid() && npc.HasJob(VikingJob.Guard) &&
                npc.Zdo.GetInt(GuardAssignKey, 0) == route &&
                Utils.DistanceXZ(npc.WorkCenter, near) < npc.MyRadius + 60f);

        private string GuardAssignmentLabel()
        {
            int mode = GuardAssignment();
            if (mode < 0) return "$vnpc_guard_mode_post";
            return mode > 0 ? string.Format("$vnpc_guard_mode_route {0}", mode) : "$vnpc_guard_mode_ring";
        }
    }
}
