/*
 * Manages a hired viking's dealings with its surroundings: pulling single items out of zone
 * chests, reading what each chest is meant for from chest tag rules and nearby sign text, and
 * choosing the chest that should receive an item. Chest labels are cached per chest instance for
 * 20 seconds and shared by all NPCs. Timers in UpdateSettlementLife drive comfort mood,
 * apprenticeship XP and homesickness, alongside one-off social acts such as raid recovery,
 * farewells and reconciliation. It also runs archery practice and shield-staff casting. UpdateShip
 * boards companions onto their leader's ship, pins them to a ship-local seat each tick and
 * restores physics when they leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Walks the zone's chests in enumeration order and removes one unit of the first matching
        /// item from the first chest that has one. Network ownership of that chest is claimed
        /// before the removal. Returns false when no chest holds a match.
        /// </summary>
        private bool TakeFromChests(Func<ItemDrop.ItemData, bool> match)
        {
            foreach (var chest in FindInZone<Container>().Where(IsChest))
            {
                var v = chest.GetInventory().GetAllItems().Where(match).FirstOrDefault();
                if (v != null)
                {
                    chest.GetComponent<ZNetView>().ClaimOwnership();
                    chest.GetInventory().RemoveItem(v, 1);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Null-safe; true only when a label exists and is flagged private.
        /// </summary>
        internal static bool IsPrivateChest(Container chest) => chest != null && LabelOf(chest)?.Private == true;

        // the jobs a chest is earmarked to supply; null when untagged
        private static HashSet<VikingJob> ChestJobs(Container chest)
        {
            var label = chest != null ? LabelOf(chest) : null;
            // Returns the cached label's own set, so changing the result changes the cached label.
            return label != null && label.Jobs.Count > 0 ? label.Jobs : null;
        }

        /// <summary>
        /// Clearing the cache makes the next LabelOf call rescan signs and tag rules instead of
        /// waiting out the 20 second lifetime.
        /// </summary>
        internal static void ForgetChestLabels() => s_chestLabels.Clear();

        /// <summary>
        /// The cache is keyed by the chest's Unity instance ID, and an entry is reused while less
        /// than 20 seconds of Time.time have passed. For example, a label computed at t=100 serves
        /// lookups until t=119.9 and is rebuilt at t=120.
        /// </summary>
        private static ChestLabel LabelOf(Container chest)
        {
            int prefab = chest.GetInstanceID();
            if (s_chestLabels.TryGetValue(prefab, out var cached) && Time.time - cached.At < 20f)
                return ReferenceEquals(cached, NoLabel) || cached.Empty ? null : cached;
            // Zero means the mask has not been built yet, so it is computed on first use and kept
            // in the static field.
            if (s_signMask == 0)
                s_signMask = LayerMask.GetMask("piece", "piece_nonsolid");
            // Looks for the nearest Sign within 2 units of the chest on piece layers, trigger
            // colliders included. GetComponentInParent lets a sign's child collider count.
            var sign = Physics.OverlapSphere(chest.transform.position, 2f, s_signMask, QueryTriggerInteraction.Collide)
                .Select(collider => collider.GetComponentInParent<Sign>()).Where(found => found != null)
                .OrderBy(found => Vector3.Distance(found.transform.position, chest.transform.position)).FirstOrDefault();
            // Falls back to an empty string when there is no sign, no network view or no ZDO, so
            // the parsing below still runs.
            string text = sign?.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_text, "") ?? "";
            var label = new ChestLabel { At = Time.time };
            // The chest's tag rule wins over the sign. DoNotTouch and Treasury mark the chest
            // private and return at once, with no jobs, kinds or words, and the label is cached.
            var rule = ChestTags.RuleZdo(chest);
            if (ChestTags.ModeOf(rule) == ChestTags.Mode.DoNotTouch || ChestTags.ModeOf(rule) == ChestTags.Mode.Treasury)
            {
                label.Private = true;
                s_chestLabels[prefab] = label;
                return label;
            }
            // Jobs mode only adds jobs and parsing continues, so one chest can carry jobs and item
            // kinds together.
            if (ChestTags.ModeOf(rule) == ChestTags.Mode.Jobs)
                label.Jobs.UnionWith(ChestTags.JobsOf(rule));
            // Rich text is replaced with spaces, the text is lowercased and curly quotes become
            // straight apostrophes before the substring test against PrivateWords.
            string plain = s_richText.Replace(text, " ").ToLowerInvariant().Replace('’', '\'').Replace('‘', '\'');
            if (PrivateWords.Any(word => plain.Contains(word)))
            {
                label.Private = true;
                s_chestLabels[prefab] = label;
                return label;
            }
            // Tokenizing uses the lowercased, tag-stripped text without the quote normalization.
            // Tokens under 3 characters are dropped. For sign text "Iron bars; xx" the tokens are
            // "iron" and "bars", while "xx" is dropped. Each kept token becomes a kind when a
            // LabelWords stem occurs anywhere in it; otherwise it is stored as a free word.
            foreach (string piece in s_richText.Replace(text, " ").ToLowerInvariant()
                    .Split(new[] { ' ', ',', ';', '/', '\n', '.', '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string word = piece.Trim();
                if (word.Length < 3)
                    continue;
                var kind = LabelWords.FirstOrDefault(entry => entry.Item2.Any(w => word.StartsWith(w) || word.Contains(w)));
                // A null Item1 is the default tuple that FirstOrDefault returns when no LabelWords
                // entry matched.
                if (kind.Item1 != null)
                    label.Kinds.Add(kind.Item1);
                else
                    label.Words.Add(word);
            }
            // Empty labels are cached too, so unlabeled chests are not rescanned for 20 seconds,
            // but callers get null.
            s_chestLabels[prefab] = label;
            return label.Empty ? null : label;
        }
        /// <summary>
        /// A label carrying only jobs accepts every item. Otherwise the item matches by its kind,
        /// or as mead under a "mead" kind. Failing that, any free word must occur in the item's
        /// lowercased localized name or its drop prefab name.
        /// </summary>
        private static bool LabelAccepts(ChestLabel label, ItemDrop.ItemData item)
        {
            if (label.Kinds.Count == 0 && label.Words.Count == 0)
                return label.Jobs.Count > 0;
            if (label.Kinds.Contains(ItemKind(item)) || (label.Kinds.Contains("mead") && IsMeadItem(item)))
                return true;
            string localized = Localization.instance.Localize(item.m_shared.m_name).ToLowerInvariant();
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name.ToLowerInvariant() : "";
            return label.Words.Any(word => localized.Contains(word) || prefab.Contains(word));
        }
        /// <summary>
        /// Splits the candidate chests: chests with no label go to unlabeled, and labeled chests
        /// that accept the item are ranked. Labeled chests that reject it land in neither list. The
        /// winner holds the most of this item by shared name, with ties going to the chest nearest
        /// this NPC. Returns null when no labeled chest accepts the item.
        /// </summary>
        private Container LabeledChestFor(ItemDrop.ItemData item, List<Container> fits, out List<Container> unlabeled)
        {
            unlabeled = new List<Container>();
            var labeled = new List<Container>();
            foreach (var chest in fits)
            {
                var label = LabelOf(chest);
                if (label == null)
                    unlabeled.Add(chest);
                else if (LabelAccepts(label, item))
                    labeled.Add(chest);
            }
            string name = item.m_shared.m_name;
            return labeled.OrderByDescending(chest => chest.GetInventory().CountItems(name))
                .ThenBy(chest => Vector3.Distance(chest.transform.position, transform.position)).FirstOrDefault();
        }
        /// <summary>
        /// A smelter with no fuel item is treated as a mill.
        /// </summary>
        private static bool IsMill(Smelter smelter) => smelter != null && smelter.m_fuelItem == null;
        private void OnRaidEnded()
        {
            if (!IsWorker() || !HasBase())
                return;
            m_postRaidRepairUntil = Time.time + 180f;
            if (UnityEngine.Random.value < 0.3f)
                Say($"$vnpc_say_after_raid_{UnityEngine.Random.Range(1, 4)}");
        }
        /// <summary>
        /// Gives a repair task only while the window set in OnRaidEnded is open.
        /// </summary>
        private WorkTask PostRaidRepairTask() => Time.time < m_postRaidRepairUntil ? FindRepairTask(true) : null;
        /// <summary>
        /// Comfort mood minus a homesickness penalty: 20 for Homebody, which is checked first, 0
        /// for Rover and 10 otherwise. For example, mood 12 while homesick with neither trait gives
        /// 2.
        /// </summary>
        private float HomeMood() => m_comfortMood - (m_homesick ? HasTrait(VikingTrait.Homebody) ? 20f : HasTrait(VikingTrait.Rover) ? 0f : 10f : 0f);
        private float ApprenticePace() => m_apprentice ? 0.85f : 1f;
        /// <summary>
        /// Each check runs on its own timer: comfort every 60 seconds, the master search every 15,
        /// apprentice XP at most every 60 while working, and homesickness every 20.
        /// </summary>
        private void UpdateSettlementLife()
        {
            if (Time.time >= m_comfortAt)
            {
                m_comfortAt = UnityEngine.Time.time + 60f;
                // Comfort is scaled by 1.5 and capped at 12, so comfort 6 gives 9 and comfort 10
                // gives 12. Mood is 0 for anyone who is not a worker with a home.
                m_comfortMood = IsWorker() && HasHome() ? Mathf.Min(12f, ComfortAround(HomePosition) * 1.5f) : 0f;
            }
            if (Time.time >= m_apprenticeAt)
            {
                m_apprenticeAt = UnityEngine.Time.time + 15f;
                m_apprentice = FindMaster() != null;
            }
            if (m_apprentice && Time.time >= m_apprenticeXpAt && IsWorking())
            {
                m_apprenticeXpAt = UnityEngine.Time.time + 60f;
                // XP is granted through the network view's RPC rather than changed locally.
                m_nview.InvokeRPC("VNPC_AddXp", 1);
            }
            if (Time.time >= m_homesickAt)
            {
                m_homesickAt = UnityEngine.Time.time + 20f;
                UpdateHomesick();
            }
        }
        /// <summary>
        /// Sums comfort from pieces within 10 units. Each Piece counts once even when it has
        /// several colliders. Ungrouped pieces add up, but each comfort group adds only its highest
        /// member. For example, two beds of one group worth 1 and 2 plus an ungrouped piece worth 1
        /// give 3.
        /// </summary>
        private float ComfortAround(Vector3 point)
        {
            if (s_pieceMask == 0)
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            var seen = new HashSet<Piece>();
            var groups = new Dictionary<Piece.ComfortGroup, int>();
            int total = 0;
            foreach (var collider in Physics.OverlapSphere(point, 10f, s_pieceMask))
            {
                var piece = collider.GetComponentInParent<Piece>();
                if (piece == null || !seen.Add(piece) || piece.m_comfort <= 0)
                    continue;
                if (piece.m_comfortGroup == Piece.ComfortGroup.None)
                    total += piece.m_comfort;
                else
                    groups[piece.m_comfortGroup] = Mathf.Max(groups.TryGetValue(piece.m_comfortGroup, out var v) ? v : 0, piece.m_comfort);
            }
            return total + groups.Values.Sum();
        }
        /// <summary>
        /// Only workers below level 10 that have a job can be apprentices. A master is another
        /// valid NPC with the same owner and job, at level 10 or above or a master of that job,
        /// within 20 units.
        /// </summary>
        private VikingNpc FindMaster()
        {
            if (!IsWorker() || GetLevel() >= 10 || GetJob() == VikingJob.None)
                return null;
            var job = GetJob();
            long owner = GetOwnerId();
            return All.FirstOrDefault(npc => !ReferenceEquals(npc, this) && npc.m_nview.IsValid() && npc.GetOwnerId() == owner
                && npc.GetJob() == job && (npc.GetLevel() >= 10 || npc.IsMasterOf(job))
                && Vector3.Distance(npc.transform.position, transform.position) < 20f);
        }
        /// <summary>
        /// Non-companions and NPCs without a destination are never homesick. Away means more than
        /// 300 units from the destination.
        /// </summary>
        private void UpdateHomesick()
        {
            if (!IsCompanion() || !HasDestination())
            {
                m_homesick = false;
                return;
            }
            bool away = Vector3.Distance(transform.position, DestinationPosition) > 300f;
            // The away timestamp lives on the ZDO rather than in a field. Returning within range
            // clears it.
            long since = Zdo.GetLong(AwaySinceKey, 0L);
            if (!away)
            {
                if (since != 0L)
                    Zdo.Set(AwaySinceKey, 0L);
                m_homesick = false;
                return;
            }
            // The first tick away only records the time, so homesickness cannot start on the same
            // tick.
            if (since == 0L)
            {
                Zdo.Set(AwaySinceKey, Now);
                return;
            }
            // Homesick after more than twice DayLengthSeconds away, except for Rover. Now is read
            // as ticks by TimeSpan.FromTicks.
            m_homesick = TimeSpan.FromTicks(Now - since).TotalSeconds > 2d * DayLengthSeconds && !HasTrait(VikingTrait.Rover);
            if (m_homesick && Time.time >= m_homesickSayAt)
            {
                m_homesickSayAt = UnityEngine.Time.time + UnityEngine.Random.Range(300f, 600f);
                Say($"$vnpc_say_homesick_{UnityEngine.Random.Range(1, 5)}");
            }
        }
        /// <summary>
        /// At most 5 other residents within 30 units toast and answer. Their lines are staggered at
        /// 1.5, 3.5, 5.5 seconds and so on, after the leaver's own wave.
        /// </summary>
        private void FarewellFeast()
        {
            if (!IsWorker() || !HasBase())
                return;
            Say($"$vnpc_say_farewell_self_{UnityEngine.Random.Range(1, 3)}");
            m_zanim.SetTrigger("emote_wave");
            float wait = 1.5f;
            foreach (var other in LocalResidents().Where(npc => !ReferenceEquals(npc, this)
                    && Vector3.Distance(npc.transform.position, transform.position) < 30f).Take(5))
            {
                other.m_zanim.SetTrigger("emote_toast");
                other.SayLater($"$vnpc_say_farewell_{UnityEngine.Random.Range(1, 5)}", wait);
                wait += 2f;
            }
        }
        /// <summary>
        /// The flag is set before the search, so this runs once even when no feud partner is found.
        /// </summary>
        private void TryReconcile()
        {
            if (m_reconciled || !Plugin.RelationsEnabled.Value)
                return;
            m_reconciled = true;
            // A feud partner is a feasting NPC within 10 units whose relation from this NPC is -50
            // or lower.
            var feud = All.FirstOrDefault(npc => !ReferenceEquals(npc, this) && npc.m_nview.IsValid() && npc.IsFeasting()
                && RelationTo(npc.NetView.GetZDO().m_uid) <= -50f && Vector3.Distance(npc.transform.position, transform.position) < 10f);
            if (feud == null)
                return;
            // Both sides gain 30: this NPC locally and the other through RPC. For example, -60
            // becomes -30.
            AdjustRelation(feud.NetView.GetZDO().m_uid, 30f);
            feud.NetView.InvokeRPC("VNPC_Relate", Zdo.m_uid, 30f);
            m_zanim.SetTrigger("emote_toast");
            Say($"$vnpc_say_reconcile_{UnityEngine.Random.Range(1, 4)}");
        }
        /// <summary>
        /// Scans every ArcheryTarget in the scene on each call and keeps the nearest one within the
        /// radius.
        /// </summary>
        private static ArcheryTarget NearestArchery(Vector3 point, float radius) => UnityEngine.Object.FindObjectsByType<ArcheryTarget>(FindObjectsSortMode.None)
            .Where(target => target != null && Vector3.Distance(target.transform.position, point) <= radius)
            .OrderBy(target => Vector3.Distance(target.transform.position, point)).FirstOrDefault();
        /// <summary>
        /// Returns false and drops the target when there is none or this NPC is not ranged.
        /// Otherwise any dummy training is stopped first.
        /// </summary>
        private bool PracticeShooting(ArcheryTarget target)
        {
            if (target == null || !IsRanged())
            {
                m_practiceTarget = null;
                return false;
            }
            if (m_trainingDummy != null)
                StopTraining();
            m_practiceTarget = target;
            var offset = target.transform.position - transform.position;
            offset.y = 0f;
            float distance = offset.magnitude;
            var targetForward = target.transform.forward;
            targetForward.y = 0f;
            targetForward.Normalize();
            // The firing lane is 12 units in front of the target along its flattened forward. The
            // sideways shift ((Uid&3)-1.5)*0.7 gives -1.05, -0.35, 0.35 or 1.05, so up to four
            // archers stand apart.
            var lane = target.transform.position + targetForward * 12f;
            lane += target.transform.right * (((Uid & 3L) - 1.5f) * 0.7f);
            // The NPC must be 10 to 14 units away, in front of the target within about 16 degrees
            // (dot 0.96), and within 2 units of its lane. Otherwise it walks to the lane.
            if (distance < 10f || distance > 14f || Vector3.Dot(-offset.normalized, targetForward) < 0.96f || Utils.DistanceXZ(transform.position, lane) > 2f)
            {
                SetAnchor(lane);
                return true;
            }
            m_ai.StopMoving();
            m_ai.LookTowards(offset.normalized);
            // Fires at most every 3 seconds, and only when not mid-attack and facing within 10
            // degrees. XP has its own 5 second cooldown, so with shots at 0, 3 and 6 seconds XP
            // lands at 0 and 6.
            if (Time.time >= m_practiceAt && !m_character.InAttack() && m_ai.IsLookingTowards(offset.normalized, 10f))
            {
                m_practiceAt = UnityEngine.Time.time + 3f;
                m_character.StartAttack(null, false);
                if (Time.time >= m_trainXpAt && GetLevel() < TrainingMaxLevel)
                {
                    m_trainXpAt = UnityEngine.Time.time + 5f;
                    m_nview.InvokeRPC("VNPC_AddXp", 1);
                }
            }
            return true;
        }

        // the shield status effect a weapon's projectile or triggered spawn applies, if any
        internal static int ShieldEffectOf(ItemDrop.ItemData item)
        {
            // Returns 0 without caching while ObjectDB is missing. Results, including 0, are
            // cached by drop prefab name.
            if (item?.m_dropPrefab == null || item.m_shared.m_attack == null || ObjectDB.instance == null)
                return 0;
            string key = item.m_dropPrefab.name;
            if (s_shieldEffects.TryGetValue(key, out int cached))
                return cached;
            int found = 0;
            // The projectile is checked before the trigger spawn, and the player-specific effect
            // before the general one. The first effect that resolves to an SE_Shield wins and is
            // returned as its stable hash.
            foreach (var shot in new[] { item.m_shared.m_attack.m_attackProjectile, item.m_shared.m_attack.m_spawnOnTrigger })
            {
                var aoe = shot != null ? shot.GetComponentInChildren<Aoe>(true) : null;
                if (aoe == null)
                    continue;
                foreach (string effect in new[] { aoe.m_statusEffectIfPlayer, aoe.m_statusEffect })
                {
                    if (string.IsNullOrEmpty(effect) || ObjectDB.instance.GetStatusEffect(effect.GetStableHashCode()) is not SE_Shield)
                        continue;
                    found = effect.GetStableHashCode();
                    break;
                }
                if (found != 0)
                    break;
            }
            s_shieldEffects[key] = found;
            return found;
        }
        internal static bool IsShieldStaff(ItemDrop.ItemData item) => ShieldEffectOf(item) != 0;
        private void UpdateShieldStaff()
        {
            var role = GetCombatRole();
            // Only healers and mages with a backpack cast, after the cooldown, using the first
            // shield staff in the backpack, and only when an enemy is within 15 units.
            if ((role != CombatRole.Healer && role != CombatRole.Mage) || Time.time < m_shieldCastAt || m_backpack == null)
                return;
            var staff = m_backpack.GetInventory().GetAllItems().FirstOrDefault(IsShieldStaff);
            if (staff == null || !BaseAI.HaveEnemyInRange(m_character, transform.position, 15f))
                return;
            // The cooldown starts before targets are checked, so a cast that protects nobody still
            // waits out the interval.
            m_shieldCastAt = UnityEngine.Time.time + ShieldCastInterval;
            int effect = ShieldEffectOf(staff);
            long owner = GetOwnerId();
            int protectedCount = 0;
            foreach (var character in global::Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || Vector3.Distance(character.transform.position, transform.position) > ShieldCastRange)
                    continue;
                // Players count as kin when they are the owner or not enemies. Other characters
                // count when they resolve to hired, non-hostile, non-outlaw NPCs.
                bool kin = character is Player player
                    ? player.GetPlayerID() == owner || !AreEnemies(character, m_character)
                    : TryGet(character, out var other) && other.IsHired() && !other.IsHostile() && !other.IsOutlaw();
                if (!kin)
                    continue;
                // Applies the effect using the staff's quality and a fixed 50.
                character.GetSEMan().AddStatusEffect(effect, true, staff.m_quality, 50f, -1);
                protectedCount++;
            }
            // The animation and the speech line play only when at least one character received the
            // effect.
            if (protectedCount > 0)
            {
                string anim = staff.m_shared.m_attack.m_attackAnimation;
                if (!string.IsNullOrEmpty(anim))
                    m_zanim.SetTrigger(anim);
                Say("$vnpc_say_shield");
            }
        }
        public bool IsAboard() => m_aboard;
        /// <summary>
        /// For the local player the ship from GetLocalShip is tried first; otherwise the ship the
        /// player stands on is used.
        /// </summary>
        private static Ship ShipOf(Player player)
        {
            if (player == Player.m_localPlayer)
            {
                var ship = Ship.GetLocalShip();
                if (ship != null)
                    return ship;
            }
            return player.GetStandingOnShip();
        }
        private Player Leader()
        {
            var follow = m_ai.GetFollowTarget();
            return follow != null ? follow.GetComponent<Player>() : null;
        }
        /// <summary>
        /// With no ship reference while aboard, typically because the ship was destroyed, the NPC
        /// disembarks in place.
        /// </summary>
        private void UpdateShip()
        {
            var leader = Leader();
            if (m_aboard && m_ship == null)
            {
                Disembark(null);
                return;
            }
            if (!m_aboard)
            {
                if (leader == null || IsDowned() || !IsCompanion())
                    return;
                var ship = ShipOf(leader);
                // Boards when the leader is attached to their ship or it moves faster than 0.5,
                // and it is within BoardRange.
                if (ship != null && (leader.IsAttachedToShip() || Mathf.Abs(ship.GetSpeed()) > 0.5f)
                    && Vector3.Distance(ship.transform.position, transform.position) < BoardRange)
                    Board(ship);
                return;
            }
            if (leader == null || leader.IsDead() || !IsCompanion())
            {
                Disembark(null);
                return;
            }
            if (ShipOf(leader) == m_ship)
            {
                m_offShipTime = 0f;
                return;
            }
            // Off-ship time grows by TickSeconds per call. After more than 1.5 seconds with the
            // leader on solid ground, not swimming and off any ship, the NPC disembarks beside
            // them.
            m_offShipTime += TickSeconds;
            if (m_offShipTime > 1.5f && leader.IsOnGround() && !leader.IsSwimming() && leader.GetStandingOnShip() == null)
                Disembark(leader);
        }
        private void Board(Ship ship)
        {
            if (m_aboard || ship == null)
                return;
            StandUp();
            WakeUp();
            // The seat index is the number of other NPCs already aboard this ship, so each boarder
            // takes the next chair or deck spot.
            int seat = All.Count(npc => !ReferenceEquals(npc, this) && npc.m_aboard && npc.m_ship == ship);
            m_ship = ship;
            m_aboard = true;
            m_offShipTime = 0f;
            var chair = ShipSeat(ship, seat);
            if (chair != null)
            {
                // The slot is stored in ship-local space so HoldAboard can follow the ship's
                // motion.
                m_shipSlot = ship.transform.InverseTransformPoint(chair.m_attachPoint.position);
                m_shipSlotRot = Quaternion.Inverse(ship.transform.rotation) * chair.m_attachPoint.rotation;
                m_shipSeatAnim = string.IsNullOrEmpty(chair.m_attachAnimation) ? null : chair.m_attachAnimation;
            }
            else
            {
                m_shipSlot = ship.transform.InverseTransformPoint(DeckPoint(ship, seat));
                m_shipSlotRot = Quaternion.identity;
                m_shipSeatAnim = null;
            }
            m_ai.StopMoving();
            StopBody();
            m_body.angularVelocity = Vector3.zero;
            // Collisions with the ship are switched off before the body turns kinematic, so it
            // does not fight the hull.
            IgnoreShipCollisions(ship);
            m_body.isKinematic = true;
            m_zanim.SetFloat("forward_speed", 0f);
            m_zanim.SetFloat("sideway_speed", 0f);
            m_zanim.SetFloat("turn_speed", 0f);
            m_zanim.SetBool("inWater", false);
            m_zanim.SetBool("onGround", true);
            m_zanim.SetBool(m_shipSeatAnim ?? "emote_sit", true);
            // m_ship and m_aboard must already be set here, because HoldAboard disembarks when the
            // ship is missing.
            HoldAboard();
        }
        /// <summary>
        /// Pairs only non-trigger colliders on this body with non-trigger ship colliders that do
        /// not belong to characters. Pairs that were already ignored are neither touched nor
        /// recorded, so restoring leaves them as they were.
        /// </summary>
        private void IgnoreShipCollisions(Ship ship)
        {
            var shipColliders = ship.GetComponentsInChildren<Collider>();
            foreach (var mine in GetComponentsInChildren<Collider>())
            {
                if (mine.isTrigger || mine.attachedRigidbody != m_body)
                    continue;
                foreach (var theirs in shipColliders)
                {
                    if (theirs.isTrigger || theirs.GetComponentInParent<Character>() != null || Physics.GetIgnoreCollision(mine, theirs))
                        continue;
                    Physics.IgnoreCollision(mine, theirs, true);
                    m_shipCollisions.Add((mine, theirs));
                }
            }
        }
        /// <summary>
        /// Skips pairs where either collider has been destroyed.
        /// </summary>
        private void RestoreShipCollisions()
        {
            foreach (var pair in m_shipCollisions)
                if (pair.Item1 != null && pair.Item2 != null)
                    Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
            m_shipCollisions.Clear();
        }
        /// <summary>
        /// Free in-ship chairs with attach points, ordered by lowest local z first. Returns null
        /// when the index runs past the seat count.
        /// </summary>
        private static Chair ShipSeat(Ship ship, int index)
        {
            var seats = ship.GetComponentsInChildren<Chair>().Where(chair => chair != null && chair.m_attachPoint != null
                && chair.m_inShip && !PlayerOnChair(chair)).OrderBy(chair => ship.transform.InverseTransformPoint(chair.m_attachPoint.position).z).ToList();
            return index < seats.Count ? seats[index] : null;
        }
        /// <summary>
        /// Uses the float collider box, or a 2x1x6 fallback. Even indices sit left and odd indices
        /// right, 0.22 of the width from centre. Rows start a quarter of the length forward and
        /// step back 1.6 per pair, clamped to ±0.4 of the length. For length 6, index 0 gives
        /// z=1.5, index 2 gives -0.1 and index 6 clamps to -2.4.
        /// </summary>
        private static Vector3 DeckPoint(Ship ship, int index)
        {
            var floor = ship.m_floatCollider;
            var transform = floor != null ? floor.transform : ship.transform;
            var size = floor != null ? floor.size : new Vector3(2f, 1f, 6f);
            var center = floor != null ? floor.center : Vector3.zero;
            float side = index % 2 == 0 ? -1f : 1f;
            float z = Mathf.Clamp(center.z + size.z * 0.25f - (index / 2) * 1.6f, center.z - size.z * 0.4f, center.z + size.z * 0.4f);
            var top = transform.TransformPoint(new Vector3(center.x + side * size.x * 0.22f, center.y + size.y * 0.5f + 3f, z));
            float best = float.MinValue;
            var spot = top - Vector3.up * 3f;
            float ceiling = transform.TransformPoint(new Vector3(center.x, center.y + size.y * 0.5f, center.z)).y + 2f;
            // Keeps the highest flat hit on this ship (normal.y above 0.7) that is no more than 2
            // above the deck top, skipping characters and chairs. With no hit, the spot stays at
            // the deck top.
            foreach (var hit in Physics.RaycastAll(top, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<Ship>() != ship || hit.collider.GetComponentInParent<Character>() != null || hit.point.y <= best || hit.normal.y <= 0.7f || hit.point.y > ceiling)
                    continue;
                if (hit.collider.GetComponentInParent<Chair>() != null)
                    continue;
                best = hit.point.y;
                spot = hit.point + Vector3.up * 0.05f;
            }
            return spot;
        }
        /// <summary>
        /// Re-pins the NPC to its ship-local slot on each call. It disembarks when the ship is gone
        /// or it is no longer a hired companion.
        /// </summary>
        private void HoldAboard()
        {
            if (m_ship == null || !IsHired() || !IsCompanion())
            {
                Disembark(null);
                return;
            }
            transform.SetPositionAndRotation(m_ship.transform.TransformPoint(m_shipSlot), m_ship.transform.rotation * m_shipSlotRot);
            StopBody();
        }
        private void Disembark(Player leader)
        {
            m_aboard = false;
            m_ship = null;
            m_zanim.SetBool("emote_sit", false);
            if (m_shipSeatAnim != null)
            {
                m_zanim.SetBool(m_shipSeatAnim, false);
                m_shipSeatAnim = null;
            }
            m_zanim.SetTrigger("emote_stop");
            if (leader != null)
            {
                // With a leader, the NPC is placed beside them and lifted 0.3 above the solid
                // ground height.
                var spot = PointNear(leader.transform.position, leader.transform.rotation, UnityEngine.Random.Range(-1.5f, 1.5f), -1.5f);
                spot.y = ZoneSystem.instance.GetSolidHeight(spot) + 0.3f;
                MoveTo(spot);
            }
            // Pitch and roll picked up from the ship are cleared before physics is re-enabled,
            // then the ship collisions are restored.
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            m_body.isKinematic = false;
            StopBody();
            m_body.angularVelocity = Vector3.zero;
            RestoreShipCollisions();
        }
        public int MissedNights()
        {
            if (!m_nview.IsValid())
                return 0;
            return Zdo.GetInt(MissedNightsKey, 0);
        }
        public bool IsSleepDeprived() => MissedNights() > 0;
        public bool IsExhausted() => MissedNights() >= ExhaustedNights;
        /// <summary>
        /// Halves per missed night, capped at three: 1, 0.5, 0.25, then 0.125.
        /// </summary>
        public float SleepFactor() => Mathf.Pow(0.5f, Mathf.Min(MissedNights(), 3));
        public bool IsResting() => m_nview.IsValid() && Zdo.GetLong(RestUntilKey, 0L) > Now;
        /// <summary>
        /// Zero means no rest was set. A nonzero time at or before Now means the rest has finished.
        /// </summary>
        private bool RestDone() => Zdo.GetLong(RestUntilKey, 0L) != 0L && Zdo.GetLong(RestUntilKey, 0L) <= Now;
        /// <summary>
        /// True when a join-after-rest time is stored and the NPC is not resting now.
        /// </summary>
        public bool IsWaitingToJoin() => m_nview.IsValid() && Zdo.GetLong(JoinAfterRestKey, 0L) != 0L && !IsResting();
    }
}
