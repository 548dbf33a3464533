/*
 * Handles three kinds of NPC behaviour: crossing doors when the pathfinder finds no full route,
 * reacting to a player's emotes and speaking queued lines, and faction, settlement feud and outlaw
 * state. Door routing is a staged state machine in DriveDoorRoute: stage 0 searches through
 * FindDoorRoute, stage 1 walks to the door's near side and opens it, and stage 2 steers through to
 * the far side; DoorCenter and IsWindow serve it from per-prefab static caches. An emote goes from
 * OnPlayerEmote through an RPC to the owning client, which stores it as pending; UpdateEmotes
 * plays it after a short delay and may broadcast a line that RPC_Say adds to a shared static
 * queue, and UpdateSpeechQueue shows that queue one line at a time. Faction, role, feud and
 * surrender state live in the networked ZDO. SetupNpcResident writes that state first, and the
 * Update methods and feud RPCs keep each NPC in step with its settlement banner.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Leads the NPC through a door when no full path reaches the goal: walk to the door's near
        /// side, open it if shut, then cross to the far side.
        /// Returns true when this tick's movement is owned by the route.
        /// </summary>
        internal bool DriveDoorRoute(Vector3 goal, float dt)
        {
            // If the goal has drifted more than 10 m from the one this route was planned for, the
            // route is dropped with a zero pause, so the stage 0 search below may run in this same
            // call.
            if (m_routeDoor != null && Utils.DistanceXZ(goal, m_routeGoal) > 10f)
            {
                ResetDoorRoute(0f);
            }
            if (m_routeStage == 0)
            {
                // Stage 0 means no route; searches are rate limited by m_nextRouteCheck and need
                // the pathfinder, and returning false leaves this tick's movement to the caller.
                if (Time.time < m_nextRouteCheck || Pathfinding.instance == null) return false;
                // Only looks for a door when the goal is not close and cannot be reached by a full path.
                m_nextRouteCheck = Time.time + DoorRouteCheckSeconds;
                if (Utils.DistanceXZ(goal, transform.position) < 1.5f || HasFullPath(transform.position, goal)) return false;
                if (!FindDoorRoute(goal))
                {
                    // A failed search waits 6 s before the next one.
                    m_nextRouteCheck = Time.time + 6f;
                    return false;
                }
                // Kept for the drift check at the top of later ticks.
                m_routeGoal = goal;
                m_routeStage = 1;
                m_routeStageSince = Time.time;
            }
            // A destroyed door reads as null through Unity's equality, and a stage older than 20 s
            // is abandoned; both reset with a 10 s pause before another search.
            if (m_routeDoor == null || Time.time - m_routeStageSince > 20f)
            {
                ResetDoorRoute(10f);
                return false;
            }

            ZNetView doorNet = m_routeDoor.GetComponent<ZNetView>();
            // Only a valid network view is read, and any nonzero state counts as open, whichever
            // way the door swung.
            bool doorOpen = doorNet != null && doorNet.IsValid() && doorNet.GetZDO().GetInt(ZDOVars.s_state) != 0;
            if (m_routeStage == 1)
            {
                if (Utils.DistanceXZ(m_routeNear, transform.position) > 0.8f)
                {
                    // The final flag is set only while the NPC is more than 6 m from the near
                    // point.
                    MoveToFn(m_ai, dt, m_routeNear, 0.2f, Utils.DistanceXZ(m_routeNear, transform.position) > 6f);
                    return true;
                }
                // At the near side: open a shut door away from the NPC and remember it as opened by us.
                if (!doorOpen && doorNet != null && doorNet.IsValid() && !NpcDoorLocks.Blocks(m_routeDoor))
                {
                    // Points from the door's collider centre to the NPC. When the NPC stands
                    // behind the door's forward face the dot product is negative and true is
                    // passed to UseDoor; with the NPC at centre minus forward, fromNpc is -forward
                    // and the dot is -1.
                    Vector3 fromNpc = (transform.position - DoorCenter(m_routeDoor)).normalized;
                    doorNet.InvokeRPC("UseDoor", Vector3.Dot(m_routeDoor.transform.forward, fromNpc) < 0f);
                    // Earlier entries for this door are dropped first, so each door appears once
                    // in m_openedDoors with its latest open time.
                    m_openedDoors.RemoveAll(entry => entry.Item1 == m_routeDoor);
                    m_openedDoors.Add((m_routeDoor, Time.time));
                }
                // The stage advances even when the door was locked or had no valid view, so the
                // crossing is tried anyway and ends under the 5 s limit below.
                m_routeStage = 2;
                m_routeStageSince = Time.time;
            }

            // Stage 2 ends on reaching within 0.7 m of the far point or after 5 s. Either way the
            // route is cleared with a 2 s pause and control goes back to the caller.
            if (Utils.DistanceXZ(m_routeFar, transform.position) < 0.7f || Time.time - m_routeStageSince > 5f)
            {
                ResetDoorRoute(2f);
                return false;
            }
            // Steers on the bearing to the far-side point instead of path-moving to it.
            Vector3 step = m_routeFar - transform.position;
            // Flattened so the steering stays horizontal.
            step.y = 0f;
            // doorOpen was sampled before UseDoor was invoked, so on the tick that opens the door
            // the NPC usually waits here.
            if (!doorOpen && Time.time - m_routeStageSince < DoorRouteCheckSeconds)
            {
                // Door still shut: face it and wait one check span before pushing through.
                m_ai.StopMoving();
                m_ai.LookTowards(step.normalized);
                return true;
            }
            // Once the wait span has passed it pushes on even if the door still reads shut; the 5
            // s stage limit bounds this.
            m_ai.MoveTowards(step, false);
            return true;
        }

        /// <summary>
        /// A piece reads as a window by its prefab name and otherwise by geometry: when the lowest
        /// solid collider sits more than 0.6 m above the piece's origin, it is an
        /// opening set above the floor. Results are cached per prefab.
        /// </summary>
        internal static bool IsWindow(Door door)
        {
            // The cache key is the prefab name, so every instance of a prefab shares one answer.
            string name = Utils.GetPrefabName(door.gameObject);
            bool window;
            if (s_windows.TryGetValue(name, out window)) return window;
            window = name.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("shutter", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!window)
            {
                // float.MaxValue marks that no solid collider was found; such a piece is not
                // treated as a window by geometry.
                float lowest = float.MaxValue;
                foreach (Collider leaf in door.GetComponentsInChildren<Collider>())
                {
                    if (!leaf.isTrigger) lowest = Mathf.Min(lowest, leaf.bounds.min.y);
                }
                // A solid collider whose bottom is 1.0 m above the door's origin gives 1.0 > 0.6,
                // so a window; a leaf starting 0.05 m up does not.
                window = lowest != float.MaxValue && lowest - door.transform.position.y > 0.6f;
            }
            // Both outcomes are cached, so the collider scan runs once per prefab.
            s_windows[name] = window;
            return window;
        }

        /// <summary>
        /// Where the door's solid colliders sit, in world space: measured once per prefab from an
        /// uninitialised copy spawned high above the world, flattened to the door's ground plane.
        /// A prefab without solid colliders falls back to its origin.
        /// </summary>
        internal static Vector3 DoorCenter(Door door)
        {
            string name = Utils.GetPrefabName(door.gameObject);
            Vector3 leaf;
            // The cached value is an offset in the door's local space, applied to each instance's
            // own transform on return.
            if (!s_doorCenters.TryGetValue(name, out leaf))
            {
                leaf = Vector3.zero;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab != null)
                {
                    // The flag is raised only around Instantiate, so the temporary copy skips
                    // network initialisation while later spawns stay normal; placing it 9000 m up
                    // keeps it clear of the world.
                    ZNetView.m_forceDisableInit = true;
                    GameObject dummy = Instantiate(prefab, new Vector3(0f, 9000f, 0f), Quaternion.identity);
                    ZNetView.m_forceDisableInit = false;
                    // Makes the colliders' bounds follow the new copy's position before they are
                    // read.
                    Physics.SyncTransforms();
                    bool any = false;
                    Bounds bounds = new Bounds();
                    foreach (Collider leafCollider in dummy.GetComponentsInChildren<Collider>())
                    {
                        if (leafCollider == null || leafCollider.isTrigger || !leafCollider.enabled) continue;
                        // The first collider seeds the bounds, because a default Bounds is a
                        // zero-size box at the world origin and Encapsulate would stretch it to
                        // include that point.
                        if (any) bounds.Encapsulate(leafCollider.bounds); else { bounds = leafCollider.bounds; any = true; }
                    }
                    if (any)
                    {
                        // The copy has identity rotation, so bounds centred at (0.8, 9001.1, 0)
                        // become local (0.8, 1.1, 0) and then (0.8, 0, 0) once y is zeroed, which
                        // keeps the result at the door's origin height.
                        leaf = dummy.transform.InverseTransformPoint(bounds.center);
                        leaf.y = 0f;
                    }
                    // DestroyImmediate removes the copy within this call, so it never lives into a
                    // later frame.
                    DestroyImmediate(dummy);
                }
                // The zero offset is cached too when no prefab or no solid collider was found, so
                // that name resolves to the door's origin from then on.
                s_doorCenters[name] = leaf;
            }
            return door.transform.TransformPoint(leaf);
        }

        /// <summary>
        /// m_routeNear and m_routeFar are left as they are; FindDoorRoute overwrites them before
        /// they are used again.
        /// </summary>
        private void ResetDoorRoute(float pause)
        {
            m_routeDoor = null;
            m_routeStage = 0;
            // The pause is the number of seconds before stage 0 may search again; zero allows a
            // search at once.
            m_nextRouteCheck = Time.time + pause;
        }

        private static bool UnderRoof(Vector3 point)
        {
            // The mask is resolved on first use and kept in a static field.
            if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("piece");
            // Casts straight up from half a metre above the point for 20 m; any building piece hit
            // counts as a roof.
            return Physics.Raycast(point + Vector3.up * 0.5f, Vector3.up, 20f, s_roofMask);
        }

        /// <summary>
        /// True when the pathfinder finds a complete route between the two points for this NPC's
        /// agent type.
        /// </summary>
        private bool HasFullPath(Vector3 from, Vector3 to)
        {
            return Pathfinding.instance.GetPath(from, to, null, m_ai.m_pathAgentType, true, true, false);
        }

        /// <summary>
        /// Picks a door near the goal whose one side the NPC can reach and whose other side leads on
        /// to the goal (or the goal is under a roof), preferring the cheapest total walk. Only the
        /// nearest few usable doors are tried.
        /// </summary>
        private bool FindDoorRoute(Vector3 goal)
        {
            // s_nearPieces is a shared static buffer, emptied before each use.
            s_nearPieces.Clear();
            Piece.GetAllPiecesInRadius(goal, DoorSearchRadius, s_nearPieces);
            Vector3 at = transform.position;
            Door best = null;
            float bestCost = float.MaxValue;
            int tried = 0;
            bool roofed = UnderRoof(goal);
            // Sorting by distance to the goal means the six-door cap below applies to the doors
            // closest to the goal.
            s_nearPieces.Sort((a, b) => Vector3.Distance(a.transform.position, goal).CompareTo(Vector3.Distance(b.transform.position, goal)));
            foreach (Piece candidate in s_nearPieces)
            {
                Door door = candidate.GetComponent<Door>();
                if (door == null || NpcDoorLocks.Blocks(door) || IsWindow(door)
                    || Vector3.Distance(door.transform.position, at) > 40f) continue;
                // Doors under a ward this NPC has no access to are skipped.
                if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) continue;
                // Only doors that passed every filter count; the seventh such door ends the
                // search, so at most six are scored.
                if (++tried > 6) break;
                Vector3 outward = door.transform.forward;
                outward.y = 0f;
                // A door whose forward axis points almost straight up or down has no usable
                // horizontal side and is skipped.
                if (outward.sqrMagnitude < 0.01f) continue;
                outward.Normalize();
                Vector3 center = DoorCenter(door);
                // Probe points sit DoorSideOffset in front of and behind the collider centre.
                Vector3 outside = center + outward * DoorSideOffset;
                Vector3 inside = center - outward * DoorSideOffset;
                bool outsideReachable = HasFullPath(at, outside);
                bool insideReachable = HasFullPath(at, inside);
                // When both sides are reachable the door is not needed, and when neither is the
                // NPC cannot get to it; only a door reachable from exactly one side qualifies.
                if (outsideReachable == insideReachable) continue;
                Vector3 near = outsideReachable ? outside : inside;
                Vector3 far = outsideReachable ? inside : outside;
                // Under a roof the far side need not have a full path on to the goal.
                if (!HasFullPath(far, goal) && !roofed) continue;
                // A near side 12 m from the NPC and a far side 8 m from the goal cost 20. Because
                // the comparison is strict, a later door that also costs 20 loses to the earlier
                // one, which is closer to the goal.
                float cost = Vector3.Distance(at, near) + Vector3.Distance(far, goal);
                if (cost >= bestCost) continue;
                bestCost = cost;
                best = door;
                // The near and far points are written only on an improvement, so they always
                // belong to the best door.
                m_routeNear = near;
                m_routeFar = far;
            }
            // Set to null when nothing qualified, which keeps stage 0 idle.
            m_routeDoor = best;
            return best != null;
        }

        private bool IsEmoting()
        {
            // True during a timed emote pause or while a sit is still running.
            return Time.time < m_emotePauseUntil || (m_sitUntil > 0f && Time.time < m_sitUntil);
        }

        /// <summary>
        /// A player's emote reaches each of their NPCs within 20 m; only the first one answers aloud.
        /// </summary>
        public static void OnPlayerEmote(Player player, string emote)
        {
            // Emotes with no entry in the reaction table are ignored.
            if (!s_emoteReactions.ContainsKey(emote)) return;
            bool speak = true;
            foreach (VikingNpc npc in All)
            {
                // Only the player's own NPCs within range that are not downed or asleep react.
                if (!npc.IsOwnedBy(player) || npc.IsDowned() || npc.IsSleeping() || Vector3.Distance(npc.transform.position, player.transform.position) > EmoteReactRadius) continue;
                // A come-here emote also turns each nearby companion into a follower of the
                // player.
                if (emote == "comehere" && npc.IsCompanion()) npc.IssueOrder(player, VikingOrder.Follow, player.transform.position, ZDOID.None, true);
                npc.m_nview.InvokeRPC("VNPC_ReactEmote", emote, player.GetZDOID(), speak);
                if (emote == "toast" && npc.IsWorker()) npc.m_nview.InvokeRPC("VNPC_Feast", player.GetPlayerID());
                // After the first NPC that reacts, the rest react silently; the order of All
                // decides which NPC speaks.
                speak = false;
            }
        }

        private void RPC_ReactEmote(long sender, string emote, ZDOID from, bool speak)
        {
            // Only the owning client schedules the reaction; a "~" prefix marks a silent one, and
            // a newer emote replaces one still pending.
            if (!m_nview.IsOwner()) return;
            m_pendingEmote = speak ? emote : "~" + emote;
            // Each NPC draws its own delay between 0.3 and 1.1 s.
            m_pendingEmoteAt = Time.time + UnityEngine.Random.Range(0.3f, 1.1f);
            m_emoteFrom = from;
        }

        /// <summary>
        /// Ends a looping emote animation, but only while the animator is in or entering an emote state.
        /// </summary>
        private void StopEmoteAnimation()
        {
            // Cleared first so UpdateEmotes does not call this again for the same emote.
            m_emoteStopAt = 0f;
            // The animator is looked up once and kept in m_bedAnimator.
            if (m_bedAnimator == null) m_bedAnimator = GetComponentInChildren<Animator>();
            if (m_bedAnimator == null) return;
            // The stop trigger is sent only while an emote-tagged state is playing or next, so no
            // stray trigger is left waiting in other states.
            if (m_bedAnimator.GetCurrentAnimatorStateInfo(0).tagHash == s_emoteTag
                || (m_bedAnimator.IsInTransition(0) && m_bedAnimator.GetNextAnimatorStateInfo(0).tagHash == s_emoteTag))
            {
                m_zanim.SetTrigger("emote_stop");
            }
        }

        /// <summary>
        /// Drops any pending emote, lifts the pause and the lazy break flag, then ends a timed
        /// emote and any sit that is still running.
        /// </summary>
        private void CancelEmote()
        {
            m_pendingEmote = null;
            m_emotePauseUntil = 0f;
            m_lazyBreak = false;
            if (m_emoteStopAt > 0f) StopEmoteAnimation();
            if (m_sitUntil > 0f)
            {
                m_sitUntil = 0f;
                m_zanim.SetBool("emote_sit", false);
                m_zanim.SetTrigger("emote_stop");
            }
        }

        private void UpdateEmotes()
        {
            // A sit ends by its own timer because it is held by a bool, not played out by a
            // trigger.
            if (m_sitUntil > 0f && Time.time > m_sitUntil)
            {
                m_sitUntil = 0f;
                m_zanim.SetBool("emote_sit", false);
                m_zanim.SetTrigger("emote_stop");
            }
            // A timed emote ends at its stop time, or at once when the AI has a target.
            if (m_emoteStopAt > 0f && (Time.time >= m_emoteStopAt || m_ai.GetTargetCreature() != null)) StopEmoteAnimation();
            if (m_pendingEmote == null || Time.time < m_pendingEmoteAt) return;

            // Reads the "~" prefix set by RPC_ReactEmote for silent reactions.
            bool speak = !m_pendingEmote.StartsWith("~");
            string emote = m_pendingEmote.TrimStart('~');
            // Cleared before the checks below, so an emote that meets a target is dropped, not
            // retried.
            m_pendingEmote = null;
            if (!s_emoteReactions.TryGetValue(emote, out (string Anim, string Line) reaction) || m_ai.GetTargetCreature() != null) return;
            GameObject from = ZNetScene.instance.FindInstance(m_emoteFrom);
            if (from != null) m_ai.LookTowards(from.transform.position - transform.position);
            m_ai.StopMoving();

            // Sitting lasts 12 s. Other reactions last 5 s if their animation loops and 3 s
            // otherwise; the pause end matches, so IsEmoting stays true for the whole reaction.
            if (reaction.Anim == "sit")
            {
                m_zanim.SetBool("emote_sit", true);
                m_sitUntil = Time.time + 12f;
                m_emotePauseUntil = m_sitUntil;
            }
            else
            {
                // Clear a stale stop trigger so it does not cut the new emote short.
                if (m_bedAnimator != null) m_bedAnimator.ResetTrigger(s_emoteStopHash);
                m_zanim.SetTrigger("emote_" + reaction.Anim);
                float hold = s_loopingEmotes.Contains(reaction.Anim) ? 5f : 3f;
                m_emoteStopAt = Time.time + hold;
                m_emotePauseUntil = m_emoteStopAt;
            }
            // The line goes to every client, and each one decides in RPC_Say whether to queue it.
            if (speak) m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", reaction.Line);
        }

        private void RPC_Say(long sender, string line)
        {
            Player local = Player.m_localPlayer;
            // Lines are queued only when OwnerCanHear passes for the local player and the line is
            // not empty.
            if (local == null || !OwnerCanHear(local, false) || string.IsNullOrEmpty(line)) return;
            for (int i = 0; i < s_globalSpeech.Count; i++)
            {
                // The same line from the same NPC is queued only once.
                if (s_globalSpeech[i].Npc == this && s_globalSpeech[i].Line == line) return;
            }
            // The queue holds at most 32 lines; the oldest is dropped to make room.
            if (s_globalSpeech.Count >= 32) s_globalSpeech.RemoveAt(0);
            s_globalSpeech.Add(new QueuedSpeech { Npc = this, Line = line });
        }

        internal static void UpdateSpeechQueue()
        {
            Player local = Player.m_localPlayer;
            // With no local player the queue is flushed and the timer reset, so nothing is left
            // over.
            if (local == null)
            {
                s_globalSpeech.Clear();
                s_nextSpeechAt = 0f;
                return;
            }
            if (Chat.instance == null || Time.time < s_nextSpeechAt) return;
            // Stale entries, such as a destroyed NPC or one no longer heard, are discarded until
            // one line can be shown; at most one line is shown per call.
            while (s_globalSpeech.Count > 0)
            {
                QueuedSpeech line = s_globalSpeech[0];
                s_globalSpeech.RemoveAt(0);
                VikingNpc npc = line.Npc;
                if (npc == null || npc.m_nview == null || !npc.m_nview.IsValid() || !npc.OwnerCanHear(local, false)) continue;
                string text = npc.WithNick(Localization.instance.Localize(line.Line));
                // 44 characters give 4.5 + 2 = 6.5 s, 11 characters give 5.0 and are raised to 5.5
                // s, and 200 characters give about 13.6 and are cut to 10 s.
                float duration = Mathf.Clamp(4.5f + text.Length / 22f, 5.5f, 10f);
                Chat.instance.SetNpcText(npc.gameObject, Vector3.up * 2.3f, 20f, duration, npc.GetDisplayName(), text, false);
                npc.PlayVoice();
                // The next line waits for this one to finish, plus a 0.35 s gap.
                s_nextSpeechAt = Time.time + duration + 0.35f;
                return;
            }
        }

        internal VikingFaction Faction()
        {
            // An NPC with no valid network view reports no faction.
            if (m_nview == null || !m_nview.IsValid()) return VikingFaction.None;
            return (VikingFaction)Zdo.GetInt(FactionKey);
        }

        internal bool IsNpcResident()
        {
            // A resident needs both a faction and the hired state.
            return Faction() != VikingFaction.None && IsHired();
        }

        internal bool IsOutlaw()
        {
            return Faction() == VikingFaction.Outlaws;
        }

        /// <summary>
        /// Configured health scaling for outlaw-faction members; everyone else stays at full.
        /// </summary>
        private float OutlawHealthFactor()
        {
            if (!IsOutlaw()) return 1f;
            // A setting of 150 gives a factor of 1.5.
            return Plugin.OutlawHealthPercent.Value / 100f;
        }

        private float OutlawDamageFactor()
        {
            if (!IsOutlaw()) return 1f;
            return Plugin.OutlawDamagePercent.Value / 100f;
        }

        internal bool IsFreeholderResident()
        {
            return Faction() == VikingFaction.Freeholders && IsNpcResident();
        }

        internal bool IsSurrendered()
        {
            return m_nview != null && m_nview.IsValid() && Zdo.GetBool(SurrenderedKey);
        }

        internal NpcRole NpcRoleOf()
        {
            if (!m_nview.IsValid()) return NpcRole.Worker;
            return (NpcRole)Zdo.GetInt(NpcRoleKey);
        }

        internal static string FactionToken(VikingFaction faction)
        {
            // Outlaws gives "$vnpc_faction_outlaws".
            return "$vnpc_faction_" + faction.ToString().ToLowerInvariant();
        }

        internal static string NpcRoleToken(NpcRole role)
        {
            return "$vnpc_npcrole_" + role.ToString().ToLowerInvariant();
        }

        private static bool IsActiveOutlaw(Character character)
        {
            // Surrendered or downed outlaws no longer count as active.
            return TryGet(character, out VikingNpc npc) && npc.IsOutlaw() && !npc.IsSurrendered() && !npc.IsDowned();
        }

        internal static bool FactionEnemies(Character a, Character b)
        {
            if (a == null || b == null) return false;
            bool aOutlaw = IsActiveOutlaw(a);
            bool bOutlaw = IsActiveOutlaw(b);
            // Exactly one side must be an active outlaw; two outlaws, or two non-outlaws, are not
            // enemies here.
            if (aOutlaw == bOutlaw) return false;
            Character other = aOutlaw ? b : a;
            // The other side must be a player or a Viking that is not an outlaw at all, so an
            // active outlaw and a surrendered outlaw are not enemies.
            return other is Player || (IsViking(other) && (!TryGet(other, out VikingNpc npc) || !npc.IsOutlaw()));
        }

        internal static bool IsPlayerLedAttack(Character attacker)
        {
            if (attacker is Player) return true;
            // Hired NPCs that are not settlement residents act for a player.
            return TryGet(attacker, out VikingNpc npc) && npc.IsHired() && !npc.IsNpcResident();
        }

        internal static bool IsUnorderedCompanionAttack(Character attacker)
        {
            return TryGet(attacker, out VikingNpc npc) && npc.IsHired() && !npc.IsNpcResident() && !npc.IsAssaulting();
        }

        internal static bool IsFreeholderHostileAt(Vector3 point, long playerId)
        {
            // Reads the cached hostility id, not the ZDO, and looks only within 100 m of the
            // point.
            return All.Any(npc => npc != null && npc.IsFreeholderResident()
                && npc.m_hostileToCache == playerId && Vector3.Distance(npc.transform.position, point) < 100f);
        }

        internal static bool ProvokeFreeholderSettlement(Character attacker, VikingNpc struck = null, Vector3? point = null, int seriousCost = 0)
        {
            long playerId;
            string playerName;
            bool inert = false;
            // Blame goes to the player directly, or to the owner id and stored owner name of a
            // hired non-resident companion; any other attacker does not provoke a settlement.
            if (attacker is Player player)
            {
                playerId = player.GetPlayerID();
                playerName = player.GetPlayerName();
            }
            else if (TryGet(attacker, out VikingNpc companion) && companion.IsHired() && !companion.IsNpcResident())
            {
                playerId = companion.GetOwnerId();
                playerName = companion.Zdo.GetString(OwnerNameKey);
                // Marks a companion that struck without an assault order.
                inert = IsUnorderedCompanionAttack(attacker);
            }
            else return false;
            if (struck == null || !struck.IsFreeholderResident())
            {
                Vector3 center = point ?? attacker.transform.position;
                // No freeholder struck directly: take the nearest one within the settlement radius.
                struck = All.Where(npc => npc != null && npc.m_nview.IsValid() && npc.IsFreeholderResident())
                    .OrderBy(npc => Vector3.Distance(npc.transform.position, center))
                    .FirstOrDefault(npc => Vector3.Distance(npc.transform.position, center) <= 100f);
            }
            // No freeholder resident within reach means there is no settlement to provoke.
            if (struck == null) return false;
            // A resident's owner id is its settlement uid, written by SetupNpcResident, which is
            // how its banner is found.
            SettlementBanner banner = SettlementBanner.FindNpcSettlement(struck.GetOwnerId());
            if (banner != null && banner.NetView != null && banner.NetView.IsValid())
            {
                // When a banner exists it handles the hit and receives the inert flag and the
                // cost.
                banner.NetView.InvokeRPC("VNPC_FreeholderHit", playerId, playerName, inert, seriousCost);
                return true;
            }
            if (inert && seriousCost == 0)
            {
                // Without a banner, an unordered companion's harmless swing only warns the player.
                NpcSettlements.Notice("$vnpc_feud_warning");
                return true;
            }
            // With no banner, each resident of the same settlement is provoked directly; ToList
            // takes a snapshot of All before the RPCs go out.
            foreach (VikingNpc npc in All.Where(npc => npc != null && npc.m_nview.IsValid()
                && npc.IsFreeholderResident() && npc.GetOwnerId() == struck.GetOwnerId()).ToList())
            {
                npc.m_nview.InvokeRPC("VNPC_ProvokeSettlement", playerId, playerName);
            }
            return true;
        }

        private void RPC_ProvokeSettlement(long sender, long playerId, string playerName)
        {
            // Only the owner acts, and a zero id is ignored because zero in HostileToKey means no
            // feud.
            if (!m_nview.IsOwner() || !IsFreeholderResident() || playerId == 0L) return;
            Zdo.Set(HostileToKey, playerId);
            Zdo.Set(HostileNameKey, playerName ?? "");
            // The resident becomes untamed and able to target others, hunts players, and stops
            // working; RefreshCache updates the cached hostility that IsFreeholderHostileAt reads.
            m_character.m_aiCannotTargetOthers = false;
            m_character.SetTamed(false);
            m_ai.SetHuntPlayer(true);
            RefreshCache();
            StopWork();
        }

        private void RPC_CalmSettlement(long sender, long playerId)
        {
            // A calm only applies when the feud is against the same player.
            if (!m_nview.IsOwner() || !IsFreeholderResident() || Zdo.GetLong(HostileToKey) != playerId) return;
            Zdo.Set(HostileToKey, 0L);
            Zdo.Set(HostileNameKey, "");
            m_ai.SetHuntPlayer(false);
            // The target is dropped before the NPC is tamed again.
            DropTarget();
            m_character.SetTamed(true);
            RefreshCache();
        }

        private void UpdateFreeholderFeud()
        {
            // Runs every 3 s, for freeholder residents only.
            if (!IsFreeholderResident() || Time.time < m_feudSyncAt) return;
            m_feudSyncAt = Time.time + 3f;
            SettlementBanner banner = SettlementBanner.FindNpcSettlement(GetOwnerId());
            if (banner == null || banner.NetView == null || !banner.NetView.IsValid()) return;
            ZDO at = banner.NetView.GetZDO();
            // The banner's feud id is the settlement-wide value that each resident copies.
            long settlementFeud = at.GetLong(HostileToKey);
            long localFeud = Zdo.GetLong(HostileToKey);
            if (settlementFeud == localFeud) return;
            // Resynchronise through the feud's own handlers so target hunting and tameability flip in one
            // step either way.
            if (settlementFeud == 0L) RPC_CalmSettlement(0L, localFeud);
            else RPC_ProvokeSettlement(0L, settlementFeud, at.GetString(HostileNameKey));
        }

        private float NpcWorkRadius
        {
            get
            {
                if (!m_nview.IsValid()) return 25f;
                // Defaults to 25 m, with a floor of 12; a stored radius of 8 reads as 12.
                return Mathf.Max(12f, Zdo.GetFloat(NpcRadiusKey, 25f));
            }
        }

        internal void SetupNpcResident(ZDO banner, VikingFaction faction, NpcRole role, VikingJob job, long settlementUid, float radius)
        {
            ZDO zdo = Zdo;
            zdo.Set(FactionKey, (int)faction);
            zdo.Set(NpcRoleKey, (int)role);
            zdo.Set(NpcRadiusKey, radius);
            // The owner id becomes the settlement uid, which groups residents by settlement for
            // the banner lookup and feud handling.
            zdo.Set(OwnerIdKey, settlementUid);
            zdo.Set(OwnerNameKey, Settlements.NameOf(banner));
            zdo.Set(FollowKey, "");
            zdo.Set(TraderKey, role == NpcRole.Trader);
            zdo.Set(WorkerKey, role != NpcRole.Trader);
            Vector3 stand = Settlements.StandPoint(banner);
            zdo.Set(BaseKey, stand);
            zdo.Set(HasBaseKey, true);
            // The base is tied to the banner's ZDO id, split into its user and id parts.
            zdo.Set(BaseUserKey, banner.m_uid.UserID);
            zdo.Set(BaseIdKey, (long)banner.m_uid.ID);
            zdo.Set(BaseNameKey, Settlements.NameOf(banner));
            zdo.Set(ModeKey, 3);

            string jobs;
            // Guards and chiefs get the Guard job, a worker gets its given job, and everyone else
            // gets none; the string holds at most one job id.
            if (role == NpcRole.Guard || role == NpcRole.Chief) jobs = ((int)VikingJob.Guard).ToString();
            else if (role == NpcRole.Worker && job != VikingJob.None) jobs = ((int)job).ToString();
            else jobs = "";
            zdo.Set(JobsKey, jobs);
            // The single id is parsed back out, or 0 when there is none.
            zdo.Set(JobKey, jobs.Length > 0 ? int.Parse(jobs) : 0);
            // Loyalty starts at 60, the same value UpdateNpcResident restores.
            zdo.Set(LoyaltyKey, 60);
            zdo.Set(LastMeadKey, Now);

            // A new freeholder inherits any feud already stored on the banner.
            long hostileTo = faction == VikingFaction.Freeholders ? banner.GetLong(HostileToKey) : 0L;
            if (hostileTo != 0L)
            {
                zdo.Set(HostileToKey, hostileTo);
                zdo.Set(HostileNameKey, banner.GetString(HostileNameKey));
            }
            if (faction == VikingFaction.Outlaws)
            {
                int defeated = BossesDefeated();
                // With 3 bosses defeated the tier is capped at 3 and the level cap is 1 + 3/2 = 2;
                // a chief gets 2 and others get 1 or 2, since Random.Range excludes its upper int
                // bound.
                zdo.Set(TierKey, Mathf.Min(zdo.GetInt(TierKey), defeated));
                int maxLevel = Mathf.Clamp(1 + defeated / 2, 1, 6);
                zdo.Set(LevelKey, role == NpcRole.Chief ? maxLevel : UnityEngine.Random.Range(1, maxLevel + 1));
            }
            else if (role == NpcRole.Chief)
            {
                // A non-outlaw chief gets a level from 5 to 8.
                zdo.Set(LevelKey, UnityEngine.Random.Range(5, 9));
            }
            // Clearing the gear signature makes UpdateGear refit the outlaw.
            if (faction == VikingFaction.Outlaws) m_gearSignature = null;
            UpdateMaxHealth();
            // Full health is set after the maximum is recomputed for the new level and faction.
            m_character.SetHealth(m_character.GetMaxHealth());
            if (faction == VikingFaction.Outlaws) UpdateGear();
            // The NPC stays untamed and hunting only when it joined during a feud.
            m_character.SetTamed(hostileTo == 0L);
            if (hostileTo != 0L) m_ai.SetHuntPlayer(true);
            GiveNpcTools(job);
            RefreshCache();
        }

        /// <summary>
        /// Hands a resident the first available tool for its job, plus arrows for hunters.
        /// </summary>
        private void GiveNpcTools(VikingJob job)
        {
            Inventory inventory = m_backpack != null ? m_backpack.GetInventory() : null;
            if (inventory == null) return;
            string[] tools;
            switch (job)
            {
                case VikingJob.Woodcutter:
                    tools = new[] { "AxeBronze", "AxeFlint" };
                    break;
                case VikingJob.Miner:
                    tools = new[] { "PickaxeBronze", "PickaxeAntler" };
                    break;
                case VikingJob.Repairer:
                    tools = new[] { "Hammer" };
                    break;
                case VikingJob.Hunter:
                    tools = new[] { "BowFineWood", "Bow" };
                    break;
                default:
                    tools = new string[0];
                    break;
            }
            foreach (string tool in tools)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(tool) : null;
                // Stops at the first tool whose prefab exists and that fits in the inventory.
                if (prefab != null && inventory.AddItem(tool, 1, 1, 0, 0L, "", false, false) != null) break;
            }
            // Arrows are added whether or not a bow was given.
            if (job == VikingJob.Hunter) inventory.AddItem("ArrowFlint", 40, 1, 0, 0L, "", false, false);
        }

        private void UpdateNpcResident()
        {
            // Former outlaws are updated even when they are not residents.
            if (Zdo.GetBool(FormerOutlawKey)) UpdateFormerOutlaw();
            if (!IsNpcResident()) return;
            if (Time.time >= m_npcCareAt)
            {
                // Every 30 s the mead timestamp is refreshed and loyalty below 50 is raised back
                // to 60.
                m_npcCareAt = Time.time + 30f;
                Zdo.Set(LastMeadKey, Now);
                if (Zdo.GetInt(LoyaltyKey, 60) < 50) Zdo.Set(LoyaltyKey, 60);
            }
            if (IsOutlaw())
            {
                BalanceOutlawProgression();
                UpdateOutlawSurrender();
            }
        }

        /// <summary>
        /// Caps an outlaw's tier and level once by the number of bosses defeated, and refits its
        /// health and gear when either changes.
        /// </summary>
        private void BalanceOutlawProgression()
        {
            if (!m_nview.IsOwner() || !IsOutlaw() || Zdo.GetBool(FormerOutlawKey)) return;
            // The flag is stored in the ZDO, so the cap is applied once per NPC and lasts across
            // reloads.
            if (Zdo.GetInt(OutlawProgressionKey) >= 1) return;
            int defeated = BossesDefeated();
            int tier = Mathf.Min(Zdo.GetInt(TierKey), defeated);
            int maxLevel = Mathf.Clamp(1 + defeated / 2, 1, 6);
            int level = Mathf.Min(GetLevel(), maxLevel);
            // Compared against the stored values before they are overwritten.
            bool changed = tier != Zdo.GetInt(TierKey) || level != GetLevel();
            Zdo.Set(TierKey, tier);
            Zdo.Set(LevelKey, level);
            Zdo.Set(OutlawProgressionKey, 1);
            if (!changed) return;
            // The health fraction is kept: at 40% with a new maximum of 300, health becomes 120,
            // never below 1.
            float percent = m_character.GetHealthPercentage();
            m_gearSignature = null;
            UpdateMaxHealth();
            m_character.SetHealth(Mathf.Max(1f, m_character.GetMaxHealth() * percent));
            UpdateGear();
        }

        /// <summary>
        /// An outlaw other than a chief gets one chance to surrender the first time its health drops to
        /// a quarter or below; a surrendered outlaw keeps holding its surrender.
        /// </summary>
        private void UpdateOutlawSurrender()
        {
            if (IsSurrendered())
            {
                HoldSurrender();
                return;
            }
            // m_surrenderRolled is an instance field, not ZDO data, and once set it blocks further
            // rolls on this component.
            if (NpcRoleOf() == NpcRole.Chief || m_surrenderRolled || m_character.GetHealthPercentage() > 0.25f) return;
            m_surrenderRolled = true;
            // The single roll succeeds 45% of the time.
            if (UnityEngine.Random.value < 0.45f) Surrender();
        }

        private void Surrender()
        {
            // Stored in the ZDO, so IsActiveOutlaw and FactionEnemies stop counting this NPC as a
            // hostile outlaw.
            Zdo.Set(SurrenderedKey, true);
            Zdo.Set(SurrenderedAtKey, Now);
            DropTarget();
            // Stops fighting and stays where it kneels.
            m_character.m_aiCannotTargetOthers = true;
            SetAnchor(transform.position);
            m_zanim.SetTrigger("emote_kneel");
            m_kneelAt = Time.time + 8f;
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", string.Format("$vnpc_say_surrender_{0}", UnityEngine.Random.Range(1, 4)));
        }
    }
}
