/*
 * Builds the guard-post menu for a Viking and decides which shift each guard works. Menu choices
 * travel as the VNPC_GuardShift and VNPC_GuardAssign RPCs. The network owner applies them only
 * when the sending player ID matches GetOwnerId, stores them in the ZDO and zeroes the matching
 * cache timer so the next read recomputes. CurrentGuardShift caches its result for ten seconds. A
 * stored player preference wins; otherwise guards sharing a post split into night-shift and
 * day-shift halves. GuardSleepTime, the shift lines and the lone-guard grumbling all read that
 * cached shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        internal VikingDialog.Option GuardPostOption(Player player)
            => new VikingDialog.Option("$vnpc_opt_guard_post: " + GuardAssignmentLabel(), true, () =>
                    OpenGuardPostDialog(player))
                .WithIcon("vnpc_guard_post|Lantern|piece_groundtorch_wood");

        private void OpenGuardPostDialog(Player player)
        {
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            // The stored preference is 0 for automatic, 1 for day shift and 2 for night shift,
            // matching the labels and icons chosen below.
            int shift = Zdo.GetInt(GuardShiftPrefKey, 0);
            // Each click moves one step through 0→1→2→0; for example, shift 2 gives nextShift 0.
            int nextShift = (shift + 1) % 3;
            string shiftLabel = shift == 2 ? "$vnpc_guard_shift_pick_night"
                : shift == 1 ? "$vnpc_guard_shift_pick_day" : "$vnpc_guard_shift_pick_auto";
            options.Add(new VikingDialog.Option(
                    "$vnpc_guard_shift_pick: " + shiftLabel, true, () =>
                    {
                        m_nview.InvokeRPC("VNPC_GuardShift", player.GetPlayerID(), nextShift);
                        // The value is also written locally so that the menu reopened on the next
                        // line already shows the new choice.
                        Zdo.Set(GuardShiftPrefKey, nextShift);
                        OpenGuardPostDialog(player);
                    })
                .WithIcon(shift == 2 ? "Torch" : shift == 1 ? "Sunstone|Dandelion" : "Rested"));
            // Mode 0 means the ring patrol, a negative value means a single marker post, and a
            // positive value is a route number.
            int mode = GuardAssignment();
            Vector3 chosen = Zdo.GetVec3(GuardPostKey, Vector3.zero);
            Vector3 near = WorkCenter;
            float reach = MyRadius + 40f;
            options.Add(new VikingDialog.Option(
                    "$vnpc_guard_mode_ring" + (mode == 0 ? " ($vnpc_current)" : ""), mode != 0, () =>
                    {
                        m_nview.InvokeRPC("VNPC_GuardAssign", player.GetPlayerID(), 0, Vector3.zero);
                    })
                .WithIcon("piece_banner01"));
            int shown = 0;
            foreach (GuardMarker post in GuardPosts.Posts(near, reach))
            {
                // Post-increment lets six posts through, and the seventh iteration breaks, so at
                // most six posts are listed.
                if (shown++ >= 6) break;
                // A post counts as the current one only in post mode, and only when the stored
                // position is within 1 m of the marker.
                bool isChosen = mode < 0 && Vector3.Distance(chosen, post.transform.position) < 1f;
                string held = GuardAtPost(post.transform.position);
                // Being the current post takes priority over showing the name of whichever guard
                // GuardAtPost finds holding it.
                string suffix = isChosen ? " ($vnpc_current)" : held != null ? " ($vnpc_guard_post_held: " + held + ")" : "";
                int distance = Mathf.RoundToInt(Utils.DistanceXZ(post.transform.position, transform.position));
                options.Add(new VikingDialog.Option(
                        string.Format("$vnpc_guard_mode_post · {0} $vnpc_m{1}", distance, suffix),
                        !isChosen, () =>
                        {
                            // Only the marker's position is sent; AssignedGuardPoints later
                            // resolves it back to a marker through GuardPosts.PostAt.
                            m_nview.InvokeRPC("VNPC_GuardAssign", player.GetPlayerID(), -1,
                                post.transform.position);
                        })
                    .WithIcon("vnpc_guard_post|piece_groundtorch_wood"));
            }
            foreach (int route in GuardPosts.Routes(near, reach))
            {
                int stops = GuardPosts.Route(near, reach, route).Count;
                int chosen2 = route;
                options.Add(new VikingDialog.Option(
                        string.Format("$vnpc_guard_mode_route {0} · $vnpc_guard_route_points: {1}", route, stops) +
                            (mode == route ? " ($vnpc_current)" : ""), mode != route, () =>
                        {
                            m_nview.InvokeRPC("VNPC_GuardAssign", player.GetPlayerID(), chosen2, Vector3.zero);
                        })
                    .WithIcon("vnpc_guard_route|piece_groundtorch_wood"));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true,
                () => OpenCompanionDialog(player)));
            bool hasMarkers = options.Count > 2;
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_opt_guard_post",
                hasMarkers ? "$vnpc_guard_dialog_hint" : "$vnpc_guard_no_markers", options);
        }

        private void RPC_GuardShift(long sender, long playerId, int pref)
        {
            // Only the owning peer writes the ZDO, and only for a request carrying the owner's
            // player ID.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) return;
            // The clamp keeps the preference within 0..2, and zeroing the timer makes the next
            // CurrentGuardShift call recompute instead of returning its cached shift.
            Zdo.Set(GuardShiftPrefKey, Mathf.Clamp(pref, 0, 2));
            m_guardShiftAt = 0f;
        }

        private void RPC_GuardAssign(long sender, long playerId, int mode, Vector3 post)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) return;
            // Modes are clamped to -1..9, so a route number above 9 is stored as 9.
            Zdo.Set(GuardAssignKey, Mathf.Clamp(mode, -1, 9));
            Zdo.Set(GuardPostKey, post);
            // Zeroing the timer forces AssignedGuardPoints to reload the points. Index -1 makes
            // the patrol code pick the nearest point, and step 1 starts a route walking forward.
            m_guardPointsAt = 0f;
            m_patrolIndex = -1;
            m_routeStep = 1;
            // Dropping a running guard walk stops the NPC from finishing a trip to a point from
            // the old assignment.
            if (IsGuardPatrolTask()) m_task = null;
            m_guardAlert = -10f;
            MessageOwner(mode < 0 ? "$vnpc_reply_guard_post"
                : mode > 0 ? "$vnpc_reply_guard_route" : "$vnpc_reply_guard_ring",
                false, false);
        }

        /// <summary>
        /// Day-shift guards sleep at night and night-shift guards sleep by day; a guard on
        /// GuardShift.Always never gets sleep time from here.
        /// </summary>
        private bool GuardSleepTime()
        {
            switch (CurrentGuardShift())
            {
                case GuardShift.SleepsAtNight: return EnvMan.IsNight();
                case GuardShift.SleepsByDay: return !EnvMan.IsNight();
                default: return false;
            }
        }

        private bool IsNightShiftGuard()
            => GetJob() == VikingJob.Guard && CurrentGuardShift() == GuardShift.SleepsByDay;

        private string GuardShiftLine()
        {
            // Only guards with a destination get a shift line; the automatic shift yields null.
            if (GetJob() != VikingJob.Guard || !HasDestination()) return null;
            switch (CurrentGuardShift())
            {
                case GuardShift.SleepsAtNight: return "$vnpc_guard_shift_day";
                case GuardShift.SleepsByDay: return "$vnpc_guard_shift_night";
                default: return null;
            }
        }

        private bool IsLoneGuard()
            => GetJob() == VikingJob.Guard && HasDestination() && CurrentGuardShift() == GuardShift.Always;

        private void UpdateLoneGuard()
        {
            // Grumbling is throttled by m_loneGuardGrumbleAt. It is also skipped while disabled in
            // config, while downed, or while the AI has a target creature.
            if (Time.time < m_loneGuardGrumbleAt || !Plugin.Grumbling.Value || IsDowned() ||
                m_ai.GetTargetCreature() != null)
                return;
            // A guard that is not alone checks again in 10 s.
            if (!IsLoneGuard()) { m_loneGuardGrumbleAt = Time.time + 10f; return; }
            bool night = EnvMan.IsNight();
            // Lone guards grumble more often at night (every 45–120 s) than by day (every 100–200
            // s).
            m_loneGuardGrumbleAt = Time.time + (night ? UnityEngine.Random.Range(45f, 120f) : UnityEngine.Random.Range(100f, 200f));
            Player p = Player.GetPlayer(GetOwnerId());
            if (p == null || Vector3.Distance(p.transform.position, transform.position) > GrumbleRange) return;
            // The integer Random.Range excludes its upper bound, so the line suffix is 1 to 6; the
            // RPC goes to every peer.
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                string.Format("$vnpc_say_lone_guard_{0}", UnityEngine.Random.Range(1, 7)));
        }

        private string LoneGuardLine()
        {
            if (!IsLoneGuard()) return GuardShiftLine();
            return "<color=#ffd080>$vnpc_lone_guard_hint</color>";
        }

        private bool IsFellowGuard(VikingNpc npc)
        {
            // A fellow guard must be a valid, hired guard with a destination. It must also share
            // this NPC's owner, or else both NPCs must have a base.
            if (npc == null || !npc.m_nview.IsValid() || !npc.IsHired() ||
                npc.GetJob() != VikingJob.Guard || !npc.HasDestination()) return false;
            if (npc.GetOwnerId() != GetOwnerId() && !(HasBase() && npc.HasBase())) return false;
            return SameGuardPost(npc);
        }

        private bool SameGuardPost(VikingNpc other)
        {
            // This NPC always matches itself, which puts it into its own crew list in
            // CurrentGuardShift.
            if (other == this) return true;
            if (HasBase() && other.HasBase())
                return Utils.DistanceXZ(BasePosition, other.BasePosition) < 4f;
            if (HasBase() != other.HasBase())
            {
                Vector3 based = HasBase() ? BasePosition : other.BasePosition;
                Vector3 roaming = HasBase() ? other.WorkCenter : WorkCenter;
                // When only one has a base, it is compared with the other's work center using this
                // NPC's MyRadius, whichever side is based.
                return Utils.DistanceXZ(based, roaming) < MyRadius;
            }
            // When neither has a base, the check uses full 3D distance between work centers
            // against at least 20 m.
            return Vector3.Distance(WorkCenter, other.WorkCenter) < Mathf.Max(20f, WorkRadius);
        }

        private GuardShift CurrentGuardShift()
        {
            if (Time.time < m_guardShiftAt) return m_guardShift;
            m_guardShiftAt = Time.time + 10f;
            int prefSet = Zdo.GetInt(GuardShiftPrefKey, 0);
            if (prefSet != 0 && GetJob() == VikingJob.Guard)
            {
                GuardShift pick = prefSet == 1 ? GuardShift.SleepsAtNight : GuardShift.SleepsByDay;
                if (pick != m_guardShift)
                    Plugin.Log.LogInfo(string.Format("Стражник {0}: смена {1} (выбрал игрок)", GetDisplayName(), pick));
                m_guardShift = pick;
                return m_guardShift;
            }
            // Sorting NightOwl guards first, then by Uid, gives every guard at the post the same
            // order, so their shift splits agree.
            List<VikingNpc> crew = All.Where(IsFellowGuard)
                .OrderBy(npc => npc.HasTrait(VikingTrait.NightOwl) ? 0 : 1)
                .ThenBy(npc => npc.Uid).ToList();
            GuardShift next;
            if (crew.Count < 2) next = GuardShift.Always;
            else
            {
                // Integer halving sends the first half to the night shift; for example, with 3
                // guards, half is 1, slot 0 works nights and slots 1 and 2 work days. An NPC
                // missing from the crew (slot -1) works days.
                int half = crew.Count / 2;
                int slot = crew.IndexOf(this);
                next = slot >= 0 && slot < half ? GuardShift.SleepsByDay : GuardShift.SleepsAtNight;
            }
            // Logs only when the shift actually changes.
            if (next != m_guardShift)
                Plugin.Log.LogInfo(string.Format("Стражник {0}: смена {1} (на посту {2})",
                    GetDisplayName(), next, crew.Count));
            m_guardShift = next;
            return m_guardShift;
        }
    }
}
