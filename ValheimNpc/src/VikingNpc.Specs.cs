/*
 * Companion behaviour for the VikingNpc class: healer revives, combat-role selection, focus fire
 * on the owner's target, formation and cart-escort positioning, role specializations, ship crew
 * duties, idle errands and ambient chatter. Persistent choices live in the NPC's ZDO (combat role,
 * formation shape and a packed specialization string), and changes reach them only through
 * owner-checked RPCs. Per-tick update methods are throttled by their own time fields, such as
 * m_combatExtrasAt, m_berryAt, m_returnCheckAt and m_crewRepairAt. Several of these methods assign
 * m_task, and a new idle task is only started when m_task is empty. Static hooks driven by the
 * owner's actions pick a nearby companion and broadcast a VNPC_Say line from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Returns true while it is in charge of the NPC's movement this tick and false when there
        /// is nothing to rescue. A rescue of a downed player in m_revivePlayer comes before an NPC
        /// target and needs no particular role. An NPC target is handled only by a Healer; when the
        /// medical system is on and the target is a worker, it goes to the medical rescue path
        /// instead.
        /// </summary>
        internal bool DriveHealer(float dt)
        {
            if ((UnityEngine.Object)m_revivePlayer != (UnityEngine.Object)null)
                return DriveRescueOwner(dt);
            VikingNpc downed = m_reviveTarget;
            if ((UnityEngine.Object)downed == (UnityEngine.Object)null || !downed.IsDowned() || GetCombatRole() != CombatRole.Healer)
                return false;
            if (Plugin.MedicalSystem.Value && downed.IsWorker())
            {
                m_medicalPatient = downed;
                return DriveMedicalRescue(dt);
            }
            // While Approach has not reported arrival, the method still returns true so the healer
            // keeps heading to the target. Arrival within 1.8 m triggers the revive.
            if (Approach(downed.transform.position, downed.transform.position, 1.8f, dt, downed, ArriveHeight))
            {
                m_ai.StopMoving();
                m_zanim.SetTrigger("interact");
                downed.NetView.InvokeRPC("VNPC_Revive", 0L, false);
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", (object)"$vnpc_say_revive");
                // Clearing the target makes the revive RPC and the spoken line go out once per
                // rescue, not on every later tick.
                m_reviveTarget = (VikingNpc)null;
            }
            return true;
        }

        /// <summary>
        /// Uses the same conditions as DriveHealer, so movement logic elsewhere can tell when the
        /// healer path will act. For a player rescue it checks that the player is actually downed.
        /// </summary>
        private bool WantsHealerMovement()
        {
            return ((UnityEngine.Object)m_revivePlayer != (UnityEngine.Object)null && PlayerDowned.IsDowned(m_revivePlayer)) || ((UnityEngine.Object)m_reviveTarget != (UnityEngine.Object)null && m_reviveTarget.IsDowned() && GetCombatRole() == CombatRole.Healer);
        }

        internal bool IsRushingToRevive() { return IsHired() && !IsDowned() && WantsHealerMovement(); }

        /// <summary>
        /// Adds one option per entry in CombatRoles, plus a Back option. A role is selectable only
        /// if it is not the current role and, for Mage, only if MageAvailable holds. Picking a role
        /// sends the requesting player's id with the role as an int, and RPC_SetCombatRole checks
        /// both.
        /// </summary>
        internal void OpenRoleDialog(Player player)
        {
            CombatRole current = GetCombatRole();
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            foreach (CombatRole role in CombatRoles)
            {
                bool available = role != CombatRole.Mage || MageAvailable();
                // The suffix marks the current role first; otherwise an unavailable Mage gets the
                // no-staff reason. For example, a non-current Mage with no staff reads "<role
                // token> — $vnpc_croledesc_mage ($vnpc_reason_no_staff)".
                string title = CombatRoleToken(role) + " — $vnpc_croledesc_" + role.ToString().ToLowerInvariant() + (role == current ? " ($vnpc_current)" : !available ? " ($vnpc_reason_no_staff)" : "");
                CombatRole chosen = role;
                options.Add(new VikingDialog.Option(title, role != current && available, () => m_nview.InvokeRPC("VNPC_SetCombatRole", player.GetPlayerID(), (int)chosen)).WithIcon(VikingUi.RoleIcon(role)));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenCompanionDialog(player)));
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_opt_crole", "$vnpc_crole_hint", options, null);
        }

        /// <summary>
        /// Only the ZDO owner applies the change, and only when playerId matches the NPC's owner,
        /// so other players cannot change a companion's role. UpdateMaxHealth runs after the ZDO
        /// write, so it reads the new role.
        /// </summary>
        private void RPC_SetCombatRole(long sender, long playerId, int role)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
                return;
            Zdo.Set(CombatRoleKey, role, false);
            m_gearSignature = null;
            UpdateMaxHealth();
            MessageOwner("$vnpc_reply_crole: " + CombatRoleToken((CombatRole)role), false, false);
        }

        /// <summary>
        /// Debounced across all NPCs through static fields: the same target hit again within 1 s is
        /// ignored, while a different target is forwarded at once. Each valid companion of this
        /// player that is awake, not downed and within 30 m gets a VNPC_Focus RPC.
        /// </summary>
        internal static void OnOwnerAttacked(Player player, Character target)
        {
            ZDOID targetId = target.GetZDOID();
            if (targetId == s_lastFocus && Time.time - s_lastFocusAt < 1f) return;
            s_lastFocus = targetId;
            s_lastFocusAt = Time.time;
            foreach (VikingNpc npc in All)
            {
                if (npc.m_nview.IsValid() && npc.IsOwnedBy(player) && npc.IsCompanion() && !npc.IsDowned() && !npc.IsSleeping() && Vector3.Distance(npc.transform.position, player.transform.position) < 30f)
                    npc.m_nview.InvokeRPC("VNPC_Focus", targetId);
            }
        }

        /// <summary>
        /// Runs on the ZDO owner. Passive, downed and Healer NPCs ignore focus requests. The target
        /// is resolved from its ZDOID and dropped if it is gone, dead, not an enemy or already the
        /// current target. It is then written into the AI through the s_targetCreature and
        /// s_setAlerted accessors.
        /// </summary>
        private void RPC_Focus(long sender, ZDOID targetId)
        {
            if (!m_nview.IsOwner() || IsPassive() || IsDowned() || GetCombatRole() == CombatRole.Healer)
                return;
            GameObject found = ZNetScene.instance.FindInstance(targetId);
            Character target = (UnityEngine.Object)found != (UnityEngine.Object)null ? found.GetComponent<Character>() : null;
            if ((UnityEngine.Object)target == (UnityEngine.Object)null || target.IsDead() || !BaseAI.IsEnemy(m_character, target) || (UnityEngine.Object)m_ai.GetTargetCreature() == (UnityEngine.Object)target)
                return;
            s_targetCreature(m_ai) = target;
            s_setAlerted(m_ai, true);
        }

        /// <summary>
        /// Falls back to Column when the net view is invalid; otherwise it casts the int stored
        /// under FormationShapeKey.
        /// </summary>
        private VikingNpc.FormationShape CurrentShape()
        {
            if (!m_nview.IsValid())
                return VikingNpc.FormationShape.Column;
            return (VikingNpc.FormationShape)Zdo.GetInt(FormationShapeKey);
        }

        /// <summary>
        /// Returns a world position for member index of count in the leader's local frame; facing
        /// defaults to the leader's forward. Wedge: pairs on alternating sides with rank =
        /// index/2+1, so index 0 is at (-1.6, 0, -1.6) and index 3 at (3.2, 0, -3.2). Ring: radius
        /// 2.4 + 0.2·count, so 5 members give radius 3.4 at 72° steps, each facing outward. Column,
        /// and any other value: rows of three at x = -1.8, 0, 1.8, starting 2.2 behind and 2
        /// further per row, so index 4 is at (0, 0, -4.2).
        /// </summary>
        private Vector3 FormationSlot(Transform leader, int index, int count, out Vector3 facing)
        {
            facing = leader.forward;
            switch (CurrentShape())
            {
                case VikingNpc.FormationShape.Wedge:
                    int rank = index / 2 + 1;
                    float side = (index % 2 == 0 ? -1f : 1f);
                    return leader.position + leader.rotation * new Vector3(side * 1.6f * rank, 0f, -1.6f * (float)rank);
                case VikingNpc.FormationShape.Ring:
                {
                    // Clamping to at least 1 avoids dividing by zero when count is 0.
                    int bands = Mathf.Max(count, 1);
                    float radius = 2.4f + (float)bands * 0.2f;
                    float angle = 360f / (float)bands * (float)index;
                    Vector3 local = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                    facing = leader.rotation * local;
                    return leader.position + leader.rotation * local;
                }
                default:
                    return leader.position + leader.rotation * new Vector3((float)(index % 3 - 1) * 1.8f, 0f, 0f - (2.2f + (float)(index / 3) * 2f));
            }
        }

        /// <summary>
        /// This key is both the SpecTable lookup and the prefix of stored choices. Any role not
        /// listed maps to "fighter".
        /// </summary>
        private string RoleSpecKey()
        {
            switch (GetCombatRole())
            {
                case CombatRole.Tank: return "tank";
                case CombatRole.Archer: return "archer";
                case CombatRole.Healer: return "healer";
                case CombatRole.Mage: return "mage";
                case CombatRole.Berserker: return "berserker";
                default: return "fighter";
            }
        }

        /// <summary>
        /// Parses the packed SpecsKey string of "role:level:choice" entries joined by ';'. For
        /// example, "tank:5:1;archer:5:0" becomes {"tank:5": 1, "archer:5": 0}. Entries without
        /// exactly three parts or with a non-integer choice are skipped. An empty string or an
        /// invalid view gives an empty dictionary, and a repeated key keeps its last value.
        /// </summary>
        private Dictionary<string, int> ChosenSpecs()
        {
            Dictionary<string, int> specs = new Dictionary<string, int>();
            string[] array = (m_nview.IsValid() ? Zdo.GetString(SpecsKey, "") : "").Split(new char[1] { ';' });
            foreach (string entry in array)
            {
                string[] parts = entry.Split(new char[1] { ':' });
                if (parts.Length == 3 && int.TryParse(parts[2], out var choice))
                    specs[parts[0] + ":" + parts[1]] = choice;
            }
            return specs;
        }

        /// <summary>
        /// Lazily yields the chosen Spec for each entry of SpecLevels, using the current role only.
        /// branches is indexed in parallel with SpecLevels. Choices stored for other roles are kept
        /// in the ZDO but ignored, so they apply again when the role is switched back. Missing or
        /// out-of-range choice indices are skipped, and a non-companion yields nothing.
        /// </summary>
        private IEnumerable<Spec> ActiveSpecs()
        {
            if (!IsCompanion())
                yield break;
            if (!SpecTable.TryGetValue(RoleSpecKey(), out var branches))
                yield break;
            Dictionary<string, int> chosen = ChosenSpecs();
            for (int level = 0; level < SpecLevels.Length; level++)
            {
                if (chosen.TryGetValue($"{RoleSpecKey()}:{SpecLevels[level]}", out var idx) && idx >= 0 && idx < branches[level].Length)
                    yield return branches[level][idx];
            }
        }

        /// <summary>
        /// The factor methods multiply the relevant field over all active specs, starting from 1,
        /// so having no specs gives 1. For example, Damage values 1.2 and 1.1 give 1.32. Each call
        /// re-parses the ZDO string.
        /// </summary>
        internal float SpecDamageFactor()
        {
            return ActiveSpecs().Aggregate(1f, (float f, Spec s) => f * s.Damage);
        }

        internal float SpecTakenFactor()
        {
            return ActiveSpecs().Aggregate(1f, (float f, Spec s) => f * s.Taken);
        }

        internal float SpecHealthFactor()
        {
            return ActiveSpecs().Aggregate(1f, (float f, Spec s) => f * s.Health);
        }

        internal float SpecHealFactor()
        {
            return ActiveSpecs().Aggregate(1f, (float f, Spec s) => f * s.Heal);
        }

        internal float SpecTauntFactor()
        {
            return ActiveSpecs().Aggregate(1f, (float f, Spec s) => f * s.Taunt);
        }

        /// <summary>
        /// Unlike the factors, lifesteal adds up, so having no specs gives 0.
        /// </summary>
        internal float SpecLifesteal()
        {
            return ActiveSpecs().Sum((Spec s) => s.Lifesteal);
        }

        /// <summary>
        /// Returns the first level in SpecLevels order that the NPC has reached but has no choice
        /// for under its current role, or 0 when nothing is pending. Earlier levels are always
        /// offered before later ones.
        /// </summary>
        private int PendingSpecLevel()
        {
            if (!IsCompanion())
                return 0;
            Dictionary<string, int> chosen = ChosenSpecs();
            int[] specLevels = SpecLevels;
            foreach (int level in specLevels)
            {
                if (GetLevel() >= level && !chosen.ContainsKey($"{RoleSpecKey()}:{level}"))
                    return level;
            }
            return 0;
        }

        /// <summary>
        /// Returns null when there are no active specs, so callers can leave the line out.
        /// </summary>
        private string SpecsLine()
        {
            List<Spec> active = ActiveSpecs().ToList();
            if (active.Count == 0)
                return null;
            return "$vnpc_specs: " + string.Join(", ", active.Select((Spec s) => "$vnpc_spec_" + s.Id));
        }

        private VikingDialog.Option SpecOption(Player player, int level)
        {
            return new VikingDialog.Option($"$vnpc_opt_spec ({level} $vnpc_level_short)", true, () => OpenSpecDialog(player, level));
        }

        /// <summary>
        /// Expects level to be a value from SpecLevels, such as one returned by PendingSpecLevel,
        /// and uses its position to pick the branch list. Each option sends the key "role:level"
        /// and the option's index. Because RPC_ChooseSpec refuses keys that already have a choice,
        /// a pick is permanent for that role and level.
        /// </summary>
        private void OpenSpecDialog(Player player, int level)
        {
            if (!SpecTable.TryGetValue(RoleSpecKey(), out var branches))
                return;
            int li = Array.IndexOf(SpecLevels, level);
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            for (int i = 0; i < branches[li].Length; i++)
            {
                Spec spec = branches[li][i];
                int choice = i;
                options.Add(new VikingDialog.Option("$vnpc_spec_" + spec.Id + " — $vnpc_specdesc_" + spec.Id, true, () => m_nview.InvokeRPC("VNPC_ChooseSpec", player.GetPlayerID(), $"{RoleSpecKey()}:{level}", choice)));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenCompanionDialog(player)));
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_opt_spec", $"{CombatRoleToken(GetCombatRole())}, {level} $vnpc_level_short\n$vnpc_spec_hint", options, null);
        }

        private void RPC_ChooseSpec(long sender, long playerId, string key, int choice)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
                return;
            Dictionary<string, int> chosen = ChosenSpecs();
            if (chosen.ContainsKey(key))
                return;
            chosen[key] = choice;
            Zdo.Set(SpecsKey, string.Join(";", chosen.Select((KeyValuePair<string, int> entry) => $"{entry.Key}:{entry.Value}")));
            UpdateMaxHealth();
            Say($"$vnpc_say_spec_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// Counts NPCs marked aboard this ship that are not downed; a null ship gives 0.
        /// </summary>
        internal static int CrewOf(Ship ship)
        {
            if ((UnityEngine.Object)ship == (UnityEngine.Object)null)
                return 0;
            return All.Count((VikingNpc npc) => npc.m_aboard && (UnityEngine.Object)npc.m_ship == (UnityEngine.Object)ship && !npc.IsDowned());
        }

        /// <summary>
        /// Only the owner of the ship's net view repairs, and each NPC does so at most every 60 s.
        /// A repair adds 2% of max health, capped at max, so 500 of 1000 becomes 520. Health is
        /// read from the ZDO, defaulting to max, and the new value is broadcast through
        /// RPC_HealthChanged.
        /// </summary>
        private void UpdateCrew()
        {
            if (!m_aboard || (UnityEngine.Object)m_ship == (UnityEngine.Object)null)
                return;
            ZNetView shipView = m_ship.GetComponent<ZNetView>();
            WearNTear wear = m_ship.GetComponent<WearNTear>();
            if (Time.time >= m_crewRepairAt && (UnityEngine.Object)shipView != (UnityEngine.Object)null && shipView.IsValid() && shipView.IsOwner() && (UnityEngine.Object)wear != (UnityEngine.Object)null)
            {
                m_crewRepairAt = Time.time + 60f;
                ZDO zdo = shipView.GetZDO();
                float health = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
                if (health < wear.m_health)
                {
                    float repaired = Mathf.Min(wear.m_health, health + wear.m_health * 0.02f);
                    zdo.Set(ZDOVars.s_health, repaired);
                    shipView.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", repaired);
                    if (UnityEngine.Random.value < 0.3f)
                        Say($"$vnpc_say_crew_repair_{UnityEngine.Random.Range(1, 3)}");
                }
            }
            // Chatter only while the ship moves faster than 3, with a random 150–300 s gap before
            // the next line.
            if (Time.time >= m_crewSayAt && m_ship.GetSpeed() > 3f)
            {
                m_crewSayAt = Time.time + UnityEngine.Random.Range(150f, 300f);
                Say($"$vnpc_say_crew_{UnityEngine.Random.Range(1, 6)}");
            }
        }

        private bool FollowsOwner()
        {
            return m_modeCache == VikingMode.FollowMe || m_modeCache == VikingMode.Formation;
        }

        private bool IsCompanionErrand()
        {
            return IsCompanion() && m_task != null && (m_task.Kind == VikingNpc.TaskKind.Pick || m_task.Kind == VikingNpc.TaskKind.PutItem);
        }

        /// <summary>
        /// Skipped for non-companions and for NPCs that are downed, asleep or busy. The combat
        /// extras run at most once per second. Berry picking and depositing run every call but
        /// throttle themselves, and both need m_task to be empty, so a berry task started here
        /// blocks a deposit on the same tick.
        /// </summary>
        private void UpdateCompanionLife()
        {
            if (!IsCompanion() || IsDowned() || IsSleeping() || IsBusy())
                return;
            if (Time.time >= m_combatExtrasAt)
            {
                m_combatExtrasAt = Time.time + 1f;
                UpdateFlyingPriority();
                GuardCart();
                UpdateWoundedRetreat();
            }
            UpdateBerries();
            UpdateReturnDeposit();
        }

        /// <summary>
        /// The Archer and Mage roles count as ranged regardless of weapon. Otherwise the current
        /// weapon's skill decides, and no weapon gives None, which means melee.
        /// </summary>
        private bool IsRanged()
        {
            CombatRole role = GetCombatRole();
            if (role == CombatRole.Archer || role == CombatRole.Mage)
                return true;
            Skills.SkillType skill = m_character.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.None;
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        /// <summary>
        /// Leaves an existing flying target alone. Otherwise it switches to the nearest flying
        /// enemy within 35 m that is neither a player nor a Viking.
        /// </summary>
        private void UpdateFlyingPriority()
        {
            if (!IsRanged() || IsPassive() || IsFleeing())
                return;
            Character target = m_ai.GetTargetCreature();
            if ((UnityEngine.Object)target != (UnityEngine.Object)null && target.IsFlying())
                return;
            Character flyer = (from c in global::Character.GetAllCharacters()
                               where (UnityEngine.Object)c != (UnityEngine.Object)null && !c.IsDead() && c.IsFlying() && !c.IsPlayer() && !IsViking(c) && BaseAI.IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) < 35f
                               orderby Vector3.Distance(c.transform.position, transform.position)
                               select c).FirstOrDefault();
            if ((UnityEngine.Object)flyer != (UnityEngine.Object)null)
                AimAiAt(flyer);
        }

        /// <summary>
        /// Requires a current target, a free 25 s cooldown and health below RetreatHealth.
        /// Berserkers, Healers, Brave NPCs and defending NPCs never retreat. The NPC flees for 6 s
        /// from the target's current position and drops its target.
        /// </summary>
        private void UpdateWoundedRetreat()
        {
            Character target = m_ai.GetTargetCreature();
            CombatRole role = GetCombatRole();
            if ((UnityEngine.Object)target == (UnityEngine.Object)null || IsFleeing() || Time.time < m_retreatReadyAt || m_character.GetHealthPercentage() >= RetreatHealth() || role == CombatRole.Berserker || role == CombatRole.Healer || HasTrait(VikingTrait.Brave) || IsDefending())
                return;
            m_retreatReadyAt = Time.time + 25f;
            m_fleeFrom = target.transform.position;
            m_fleeUntil = Time.time + 6f;
            s_targetCreature(m_ai) = null;
            Say($"$vnpc_say_retreat_hurt_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// Hits from a Viking on a staggering target are multiplied by 1.5.
        /// </summary>
        internal static void FinishStaggered(Character target, HitData hit)
        {
            if ((UnityEngine.Object)target != (UnityEngine.Object)null && hit != null && target.IsStaggering() && IsViking(hit.GetAttacker()))
                hit.ApplyModifier(1.5f);
        }

        /// <summary>
        /// Reads a static cart list through the s_vagonsField reflection handle and returns the
        /// first cart attached to the leader's Character. A null leader, a non-character leader or
        /// an unavailable list gives null.
        /// </summary>
        internal static Vagon CartOf(GameObject leader)
        {
            Character character = (UnityEngine.Object)leader != (UnityEngine.Object)null ? leader.GetComponent<Character>() : null;
            if ((UnityEngine.Object)character == (UnityEngine.Object)null)
                return null;
            List<Vagon> carts = s_vagonsField?.GetValue(null) as List<Vagon>;
            if (carts == null)
                return null;
            return carts.FirstOrDefault((Vagon cart) => (UnityEngine.Object)cart != (UnityEngine.Object)null && cart.IsAttached(character));
        }

        /// <summary>
        /// Returns false unless the owner pulls a cart and this NPC follows them. Squad members are
        /// sorted by Uid so each gets a stable index. Indices 0–5 take the six cart-relative slots,
        /// and later indices repeat them 2.5 further back, so index 7 lands at (2.3, 0, -2.5). An
        /// NPC missing from the squad list is treated as index 0.
        /// </summary>
        internal bool DriveCartEscort(GameObject leader, float dt)
        {
            Vagon cart = CartOf(leader);
            if ((UnityEngine.Object)cart == (UnityEngine.Object)null || !FollowsOwner())
                return false;
            List<VikingNpc> squad = (from npc in All
                                     where npc.m_nview.IsValid() && npc.GetOwnerId() == GetOwnerId() && npc.FollowsOwner() && npc.IsCompanion()
                                     orderby npc.Uid
                                     select npc).ToList();
            int idx = Mathf.Max(0, squad.IndexOf(this));
            Vector3[] slots = new Vector3[6]
            {
                new Vector3(-2.3f, 0f, 0f),
                new Vector3(2.3f, 0f, 0f),
                new Vector3(0f, 0f, -3.2f),
                new Vector3(-2.3f, 0f, -2.6f),
                new Vector3(2.3f, 0f, -2.6f),
                new Vector3(0f, 0f, -5f)
            };
            Transform cartTf = cart.transform;
            Vector3 slot = cartTf.position + cartTf.rotation * (slots[idx % slots.Length] + new Vector3(0f, 0f, -2.5f * (float)(idx / slots.Length)));
            float d = Utils.DistanceXZ(slot, transform.position);
            // Three tiers: within 0.8 m it stops and faces outward, alternating left and right by
            // index; under 7 m it steers directly and runs beyond 3 m; farther away it pathfinds
            // through MoveToFn.
            if (d < 0.8f)
            {
                m_ai.StopMoving();
                m_ai.LookTowards(cartTf.rotation * ((idx % 2 == 0) ? Vector3.left : Vector3.right));
            }
            else if (d < 7f)
            {
                Vector3 dir = slot - transform.position;
                dir.y = 0f;
                m_ai.MoveTowards(dir, d > 3f);
            }
            else
            {
                MoveToFn.Invoke(m_ai, dt, slot, 0.5f, true);
            }
            return true;
        }

        /// <summary>
        /// Runs only when the NPC is following and has no target. It then aims at the nearest enemy
        /// non-player, non-Viking within 12 m of the cart pulled by the follow target.
        /// </summary>
        private void GuardCart()
        {
            if ((UnityEngine.Object)m_ai.GetTargetCreature() != (UnityEngine.Object)null || IsPassive() || !FollowsOwner())
                return;
            Vagon cart = CartOf(m_ai.GetFollowTarget());
            if (!((UnityEngine.Object)cart == (UnityEngine.Object)null))
            {
                Character threat = (from c in global::Character.GetAllCharacters()
                                    where (UnityEngine.Object)c != (UnityEngine.Object)null && !c.IsDead() && !c.IsPlayer() && !IsViking(c) && BaseAI.IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, cart.transform.position) < 12f
                                    orderby Vector3.Distance(c.transform.position, cart.transform.position)
                                    select c).FirstOrDefault();
                if ((UnityEngine.Object)threat != (UnityEngine.Object)null)
                    AimAiAt(threat);
            }
        }

        /// <summary>
        /// A pick task older than 15 s is dropped first, so a stuck errand cannot block new ones.
        /// Searches happen every 4 s, only while the owner is within 20 m. Candidates are pickables
        /// within 6 m that can be picked, are not crops, drop an item with food value and pass the
        /// PrivateArea access check.
        /// </summary>
        private void UpdateBerries()
        {
            if (m_task != null && m_task.Kind == VikingNpc.TaskKind.Pick && Time.time - m_task.StartedAt > 15f)
                m_task = null;
            if (m_task != null || Time.time < m_berryAt || !FollowsOwner() || (UnityEngine.Object)m_ai.GetTargetCreature() != (UnityEngine.Object)null)
                return;
            m_berryAt = Time.time + 4f;
            GameObject owner = m_ai.GetFollowTarget();
            if ((UnityEngine.Object)owner == (UnityEngine.Object)null || Vector3.Distance(owner.transform.position, transform.position) > 20f)
                return;
            Pickable berry = FindInRadius<Pickable>(transform.position, 6f).Where(delegate (Pickable p)
            {
                if (p.CanBePicked() && !Crops.ContainsKey(Utils.GetPrefabName(p.gameObject)) && (UnityEngine.Object)p.m_itemPrefab != (UnityEngine.Object)null)
                {
                    float food = p.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_food ?? 0f;
                    if (food > 0f)
                        return PrivateArea.CheckAccess(p.transform.position, 0f, false, false);
                }
                return false;
            }).OrderBy((Pickable p) => Vector3.Distance(p.transform.position, transform.position))
                .FirstOrDefault();
            if (berry == null)
                return;
            m_task = new WorkTask
            {
                Kind = TaskKind.Pick,
                Target = berry,
                Point = berry.transform.position,
                Reach = 2f,
                StartedAt = Time.time
            };
            // Opens a 12 s window that BerryLooting reports.
            m_berryLootUntil = Time.time + 12f;
        }

        private bool BerryLooting() { return Time.time < m_berryLootUntil; }

        /// <summary>
        /// An active PutItem task is given 30 s before being dropped, and no new search happens
        /// while it runs. Checks repeat every 3 s. When the conditions fail, m_depositCenter is
        /// cleared, so the next successful check counts as a fresh return home.
        /// </summary>
        private void UpdateReturnDeposit()
        {
            if (m_task != null && m_task.Kind == VikingNpc.TaskKind.PutItem)
            {
                if (Time.time - m_task.StartedAt > 30f)
                    m_task = null;
                return;
            }
            if (m_task != null || Time.time < m_returnCheckAt || !FollowsOwner() || (UnityEngine.Object)m_ai.GetTargetCreature() != (UnityEngine.Object)null)
                return;
            m_returnCheckAt = Time.time + 3f;
            Player owner = Player.GetPlayer(GetOwnerId());
            if ((UnityEngine.Object)owner == (UnityEngine.Object)null || Vector3.Distance(owner.transform.position, transform.position) > 25f || !HasDepositableItems() || BaseAI.HaveEnemyInRange(m_character, transform.position, 20f))
            {
                m_depositCenter = null;
                return;
            }
            SettlementBanner banner = SettlementBanner.FindOwnNear(owner.transform.position, Settlements.SearchRadius);
            if ((UnityEngine.Object)banner == (UnityEngine.Object)null || (UnityEngine.Object)banner.NetView == (UnityEngine.Object)null || !banner.NetView.IsValid())
            {
                m_depositCenter = null;
                return;
            }
            // The home line is considered only when m_depositCenter was unset before this check,
            // and then plays with a 50% chance.
            bool announce = !m_depositCenter.HasValue;
            m_depositCenter = Settlements.StandPoint(banner.NetView.GetZDO());
            WorkTask task = FindDepositTask();
            m_depositing = false;
            if (task == null)
                return;
            task.StartedAt = Time.time;
            m_task = task;
            if (announce && UnityEngine.Random.value < 0.5f)
                Say($"$vnpc_say_deposit_home_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// Greets once per game day, while the day fraction is between 0.25 and 0.34, nothing is
        /// queued to say and the owner is within 15 m. The day is recorded only when the greeting
        /// is queued, so a distant owner can still be greeted later in the same window.
        /// </summary>
        private void UpdateMorningGreeting()
        {
            if ((UnityEngine.Object)EnvMan.instance == (UnityEngine.Object)null)
                return;
            float dayFraction = EnvMan.instance.GetDayFraction();
            int day = GameDay(Now);
            if (dayFraction < 0.25f || dayFraction > 0.34f || m_greetDay == day || m_sayQueue.Count > 0)
                return;
            Player owner = Player.GetPlayer(GetOwnerId());
            if ((UnityEngine.Object)owner == (UnityEngine.Object)null || Vector3.Distance(owner.transform.position, transform.position) > 15f)
                return;
            m_greetDay = day;
            SayLater($"$vnpc_say_morning_{UnityEngine.Random.Range(1, 6)}", UnityEngine.Random.Range(0.5f, 4f));
        }

        /// <summary>
        /// Picks a random valid companion of the player that is awake, not downed, has no target
        /// and is within range, or null when there is none.
        /// </summary>
        private static VikingNpc NearbyTalker(Player player, float range)
        {
            return (from npc in All
                    where npc.m_nview.IsValid() && npc.IsOwnedBy(player) && !npc.IsDowned() && !npc.IsSleeping() && Vector3.Distance(npc.transform.position, player.transform.position) < range && npc.m_ai.GetTargetCreature() == (UnityEngine.Object)null
                    orderby UnityEngine.Random.value
                    select npc).FirstOrDefault();
        }

        /// <summary>
        /// Gated by a shared 45 s cooldown and a 35% chance, and the cooldown starts only when a
        /// talker is found. The piece name is checked in order: roof, door/gate, bed, chest, fire,
        /// portal, crafting station, wall, then any. So "wood_door" counts as door because the door
        /// test comes before wood_. In 30% of cases a generic "meh" line replaces the specific one.
        /// </summary>
        internal static void OnOwnerBuilt(Piece piece)
        {
            Player local = Player.m_localPlayer;
            if ((UnityEngine.Object)local == (UnityEngine.Object)null || (UnityEngine.Object)piece == (UnityEngine.Object)null || Time.time < s_buildSayAt || UnityEngine.Random.value > 0.35f)
                return;
            VikingNpc npc = NearbyTalker(local, 20f);
            if ((UnityEngine.Object)npc == (UnityEngine.Object)null)
                return;
            s_buildSayAt = Time.time + 45f;
            string name = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
            string kind = (name.Contains("roof") ? "roof" : ((name.Contains("door") || name.Contains("gate")) ? "door" : ((!name.Contains("bed")) ? ((!name.Contains("chest")) ? (((UnityEngine.Object)piece.GetComponent<Fireplace>() != (UnityEngine.Object)null || name.Contains("hearth")) ? "fire" : (name.Contains("portal") ? "portal" : (((UnityEngine.Object)piece.GetComponent<CraftingStation>() != (UnityEngine.Object)null || (UnityEngine.Object)piece.GetComponent<StationExtension>() != (UnityEngine.Object)null) ? "craft" : ((name.Contains("wall") || name.Contains("wood_") || name.Contains("stone_")) ? "wall" : "any")))) : "chest") : "bed")));
            bool meh = UnityEngine.Random.value < 0.3f;
            npc.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", (object)(meh ? $"$vnpc_say_build_meh_{UnityEngine.Random.Range(1, 5)}" : $"$vnpc_say_build_{kind}_{UnityEngine.Random.Range(1, 3)}"));
        }

        /// <summary>
        /// Ignores falls under 3 damage and anything within 30 s of the last remark. A dead player
        /// gets a dedicated line instead of one of the five random ones.
        /// </summary>
        internal static void OnOwnerFell(Player player, float damage)
        {
            if (Time.time < s_fallSayAt || damage < 3f)
                return;
            VikingNpc npc = NearbyTalker(player, 25f);
            if ((UnityEngine.Object)npc == (UnityEngine.Object)null)
                return;
            s_fallSayAt = Time.time + 30f;
            npc.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", (object)(player.IsDead() ? "$vnpc_say_fall_dead" : $"$vnpc_say_fall_{UnityEngine.Random.Range(1, 6)}"));
        }
    }
}
