/*
 * Runs the combat, healing, rescue and bonus behaviour of hired NPCs, adjusted by each NPC's
 * combat role and traits. Owners are linked through static tables keyed by player id.
 * UpdateCombatTactics writes the war-cry entry, OnOwnerRangedHit writes the volley entry, and
 * CombatTacticsDamage reads both to scale the damage of every NPC that shares that owner.
 * NoteProjectile fills the live projectile list that IncomingProjectile scans. UpdateCombatRole
 * stores the player chosen by ChooseToRescue in m_revivePlayer; DriveRescueOwner then walks to
 * that player and revives them, and RescuerName reports who is on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {

        /// <summary>
        /// The coins leave the paying client's inventory before the RPC is sent, and RPC_Bonus
        /// records the payment on the peer that owns the NPC.
        /// </summary>
        private void PayBonus(Player player)
        {
            int amount = BonusAmount();
            // Nothing is taken unless a bonus is wanted and the player can cover the whole amount;
            // for example, with a bonus of 30 and 25 coins held it returns untouched.
            if (!WantsBonus() || CountCoins(player) < amount)
            {
                return;
            }

            player.GetInventory().RemoveItem("$item_coins", amount);
            m_nview.InvokeRPC("VNPC_Bonus", new object[] { player.GetPlayerID() });
        }

        private void RPC_Bonus(long sender, long playerId)
        {
            // Only the owning peer writes the ZDO, and only when the sending player is the NPC's
            // employer, so a bonus paid by anyone else changes nothing.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
            {
                return;
            }

            // The paid day is copied from the day the bonus was asked for, so it matches that
            // request; if no ask day was stored, today's game day is used.
            Zdo.Set(BonusPaidDayKey, Zdo.GetInt(BonusAskDayKey, GameDay(Now)));
            // Writing -1 ends any sulk at once, because the sulk day no longer matches any real
            // day.
            Zdo.Set(SulkDayKey, -1);
            ChangeLoyalty(2);
            ChangeMood(15f);
            Say($"$vnpc_say_bonus_thanks_{UnityEngine.Random.Range(1, 4)}");
        }


        // Coward: goes jumpy once the sun is down and mutters when away from warmth.
        // As a companion it also lets go of a target that strays too far from whoever it follows.
        private void UpdateCowardDark()
        {
            // Only a Coward that is awake at night does anything here.
            if (!HasTrait(VikingTrait.Coward) || !EnvMan.IsNight() || IsSleeping())
            {
                return;
            }

            // Counts as warm only when the NPC stands inside a Heat effect area, checked with a
            // 0.5 radius.
            bool nearHeat = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) != null;
            // m_darkSayAt is one cooldown shared by both kinds of coward line, reset to 70–160
            // seconds ahead each time one is spoken.
            if (!nearHeat && Time.time >= m_darkSayAt)
            {
                m_darkSayAt = Time.time + UnityEngine.Random.Range(70f, 160f);
                Say($"$vnpc_say_dark_{UnityEngine.Random.Range(1, 6)}");
            }

            Character target = m_ai.GetTargetCreature();
            if (IsCompanion() && target != null && m_ai.GetFollowTarget() != null
                && !IsDefending() && Vector3.Distance(target.transform.position, m_ai.GetFollowTarget().transform.position) > 12f)
            {
                // Clearing the AI's private target field through the accessor makes it forget the
                // target outright instead of chasing it further from the follow target.
                s_targetCreature(m_ai) = null;
                // The stay line can fire once fewer than 50 seconds remain on the shared cooldown;
                // after a dark line at t=0 with a 100 s delay, it becomes possible from t=50.
                if (Time.time >= m_darkSayAt - 50f)
                {
                    m_darkSayAt = Time.time + UnityEngine.Random.Range(70f, 160f);
                    Say($"$vnpc_say_dark_stay_{UnityEngine.Random.Range(1, 3)}");
                }
            }
        }


        // Grumpy: barks when ordered somewhere. Not always - if it fires every time,
        // players read it as a bug instead of personality.
        private void GrumbleAtOrder(bool quiet)
        {
            // Silent when the order is quiet, when traits are off, or on the 40% of rolls at or
            // above 0.6; the line index is 1–5.
            if (!quiet && Plugin.TraitsEnabled.Value && HasTrait(VikingTrait.Grumpy) && UnityEngine.Random.value < 0.6f)
            {
                Say($"$vnpc_say_grumpy_order_{UnityEngine.Random.Range(1, 6)}");
            }
        }


        // The second line of the LookAt card for a worker.
        // null when there's nothing to say.
        private string CharacterLine()
        {
            // The checks run in priority order: burnout, then sulk, then the bonus request, then
            // HardWorker overtime. The first match is the line returned.
            if (!Plugin.TraitsEnabled.Value || !IsWorker())
            {
                return null;
            }
            if (BurnedOutToday())
            {
                return "<color=#ff9060>$vnpc_char_burnout</color>";
            }
            if (SulkingToday())
            {
                return "<color=#ff9060>$vnpc_char_sulk</color>";
            }
            if (WantsBonus())
            {
                return $"<color=#ffd080>$vnpc_char_bonus: {BonusAmount()} $vnpc_coins</color>";
            }
            if (HasTrait(VikingTrait.HardWorker))
            {
                // Overtime shows only if it was logged today or yesterday; on day 10, an overtime
                // day of 9 shows its count and a day of 8 shows nothing.
                int overtime = Zdo.GetInt(OvertimeDayKey, -1) >= GameDay(Now) - 1
                    ? Zdo.GetInt(OvertimeKey, 0) : 0;
                if (overtime > 0)
                {
                    return $"$vnpc_char_overtime: {overtime} / {OvertimeToBurnout}";
                }
            }
            return null;
        }

        private float CombatTacticsDamage()
        {
            // War cry and volley stack by multiplication, so a ranged NPC inside both windows
            // deals 1.15 × 1.2 = 1.38 times damage.
            float factor = 1f;
            long damageOwnerId = GetOwnerId();
            // The owner's war cry counts only until its expiry time (Item1) and within 25 m of
            // where it was shouted (Item2).
            if (damageOwnerId != 0L
                && s_warCry.TryGetValue(damageOwnerId, out var damageCry)
                && Time.time < damageCry.Item1
                && Vector3.Distance(damageCry.Item2, transform.position) < 25f)
            {
                factor *= 1.15f;
            }

            // The volley bonus applies only to ranged NPCs, while the owner's volley window from
            // OnOwnerRangedHit is still open.
            if (damageOwnerId != 0L && IsRanged()
                && s_volley.TryGetValue(damageOwnerId, out float damageVolleyIgnoresUntil)
                && Time.time < damageVolleyIgnoresUntil)
            {
                factor *= 1.2f;
            }
            return factor;
        }

        private static bool DeepWater(Character character)
        {
            if (character == null || ZoneSystem.instance == null)
            {
                return false;
            }
            // Deep means swimming or standing more than 1 m below the world water level. A null
            // character or a missing ZoneSystem counts as not deep.
            return character.IsSwimming()
                || character.transform.position.y < ZoneSystem.instance.m_waterLevel - 1f;
        }

        private void UpdateCombatTactics()
        {
            if (!IsHired() || IsDowned() || IsSleeping() || IsSurrendered() || Time.time < m_combatTacticsAt)
            {
                return;
            }

            // This throttles the tactics pass to at most twice a second, whatever the frame rate.
            m_combatTacticsAt = Time.time + 0.5f;
            long ownerId = GetOwnerId();

            Character currentTarget = m_ai.GetTargetCreature();
            if (currentTarget != null && !currentTarget.IsDead())
            {
                // The war cry entry is shared by all NPCs of one owner, so only one of them
                // shouts. A new cry needs the last one's 20 s window to be more than 40 s past,
                // which puts about 60 s between cries.
                if (!s_warCry.TryGetValue(ownerId, out var existingCry) || Time.time > existingCry.Item1 + 40f)
                {
                    s_warCry[ownerId] = (Time.time + 20f, transform.position);
                    m_zanim.SetTrigger("emote_challenge");
                    m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_say_warcry_{UnityEngine.Random.Range(1, 5)}" });
                }
            }

            // A melee NPC on land gives up a target that is in deep water and more than 2.5 m
            // away. For the next 6 s, IgnoresTarget keeps it from picking such a target back up.
            if (currentTarget != null
                && !IsRanged()
                && !InWater()
                && DeepWater(currentTarget)
                && Vector3.Distance(currentTarget.transform.position, transform.position) > 2.5f)
            {
                DropTarget();
                m_waterIgnoreUntil = Time.time + 6f;
                currentTarget = null;
            }

            Player leader = Player.GetPlayer(ownerId);
            // Applies to a companion within 25 m of a living leader who is below 35% health. It
            // takes the first enemy monster, in GetAllCharacters order rather than the nearest,
            // that targets the leader within 20 m.
            if (leader != null
                && IsCompanion()
                && !leader.IsDead()
                && leader.GetHealthPercentage() < 0.35f
                && Vector3.Distance(leader.transform.position, transform.position) < 25f)
            {
                Character coverTarget = global::Character.GetAllCharacters().FirstOrDefault(c =>
                {
                    if (c == null || c.IsDead())
                    {
                        return false;
                    }
                    MonsterAI mai = c.GetBaseAI() as MonsterAI;
                    return mai != null
                        && mai.GetTargetCreature() == leader
                        && Vector3.Distance(c.transform.position, leader.transform.position) < 20f
                        && BaseAI.IsEnemy(m_character, c);
                });

                // The cover line has its own 30 s cooldown, and it plays only when the target
                // actually changes.
                if (coverTarget != null && currentTarget != coverTarget)
                {
                    AimAiAt(coverTarget);
                    currentTarget = coverTarget;
                    if (Time.time >= m_coverSayAt)
                    {
                        m_coverSayAt = Time.time + 30f;
                        Say($"$vnpc_say_cover_{UnityEngine.Random.Range(1, 4)}");
                    }
                }
            }

            // With no target, or only a non-monster one, it guards a downed NPC of the same owner
            // within 15 m. It attacks the first hostile non-player, non-viking creature within 6 m
            // of that NPC.
            if (currentTarget == null || !(currentTarget.GetBaseAI() is MonsterAI))
            {
                VikingNpc fallen = All.FirstOrDefault(npc => npc != this
                    && npc.m_nview.IsValid()
                    && npc.GetOwnerId() == ownerId
                    && npc.IsDowned()
                    && Vector3.Distance(npc.transform.position, transform.position) < 15f);
                if (fallen != null)
                {
                    Character attacker = global::Character.GetAllCharacters().FirstOrDefault(c =>
                        c != null
                        && !c.IsDead()
                        && !c.IsPlayer()
                        && !IsViking(c)
                        && BaseAI.IsEnemy(m_character, c)
                        && Vector3.Distance(c.transform.position, fallen.transform.position) < 6f);
                    if (attacker != null)
                    {
                        AimAiAt(attacker);
                        currentTarget = attacker;
                    }
                }
            }

            // A Tank below 40% health hands off to another Tank of the same owner that is above
            // 60% health and within 15 m. This can happen once per 20 s.
            if (currentTarget != null && GetCombatRole() == CombatRole.Tank && m_character.GetHealthPercentage() < 0.4f && Time.time >= m_tankSwapAt)
            {
                VikingNpc liveTank = All.FirstOrDefault(npc => npc != this
                    && npc.m_nview.IsValid()
                    && npc.GetOwnerId() == ownerId
                    && !npc.IsDowned()
                    && npc.GetCombatRole() == CombatRole.Tank
                    && npc.m_character.GetHealthPercentage() > 0.6f
                    && Vector3.Distance(npc.transform.position, transform.position) < 15f);
                if (liveTank != null)
                {
                    m_tankSwapAt = Time.time + 20f;
                    // The NPC flees from the target's current position for FleeSeconds and clears
                    // its own target, so it does not turn straight back in.
                    m_fleeFrom = currentTarget.transform.position;
                    m_fleeUntil = Time.time + FleeSeconds;
                    s_targetCreature(m_ai) = null;
                    Say($"$vnpc_say_tank_swap_{UnityEngine.Random.Range(1, 3)}");
                    // The other tank is redirected and taunts only if this peer also owns its
                    // network object.
                    if (liveTank.m_nview.IsOwner())
                    {
                        liveTank.AimAiAt(currentTarget);
                        liveTank.Taunt();
                    }
                }
            }
        }

        internal bool IgnoresTarget(Character candidate)
        {
            // True only during the 6 s window set by the deep-water drop, and only for melee NPCs
            // and candidates in deep water.
            return candidate != null
                && Time.time < m_waterIgnoreUntil
                && !IsRanged()
                && DeepWater(candidate);
        }
        
        internal static void OnOwnerRangedHit(Player player, Character target)
        {
            long ownerId = player.GetPlayerID();
            // Each hit pushes the volley window to 4 s ahead. A hit counts as a new volley only if
            // it lands more than 6 s after the window closed, which is over 10 s after the
            // previous hit. For example, hits at t=0 and t=5 form one volley, and a hit at t=11
            // starts a new one.
            bool firstShotInVolley = !s_volley.TryGetValue(ownerId, out float volleyIgnoresUntil) || Time.time > volleyIgnoresUntil + 6f;
            s_volley[ownerId] = Time.time + 4f;
            if (!firstShotInVolley)
            {
                return;
            }

            // The first ranged NPC of this player within 30 m announces a new volley; later hits
            // in the same volley stay silent.
            VikingNpc bowman = All.FirstOrDefault(npc => npc.m_nview.IsValid()
                && npc.IsOwnedBy(player)
                && npc.IsRanged()
                && Vector3.Distance(npc.transform.position, player.transform.position) < 30f);
            if (bowman != null)
            {
                bowman.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_say_volley_{UnityEngine.Random.Range(1, 4)}" });
            }
        }

        private void UpdateCounterAttack()
        {
            if (m_counterWatch == null)
            {
                return;
            }

            // The watch ends, with no attack, once its deadline passes or the watched enemy dies.
            if (Time.time > m_counterWatchUntil || m_counterWatch.IsDead())
            {
                m_counterWatch = null;
                return;
            }

            // It waits for the enemy to stagger and for the NPC to be free of its own attack. It
            // then strikes once and clears the watch, so each watch gives at most one counter.
            if (!m_counterWatch.IsStaggering() || m_character.InAttack())
            {
                return;
            }

            m_ai.LookTowards(m_counterWatch.transform.position - transform.position);
            m_character.StartAttack(m_counterWatch, false);
            m_counterWatch = null;

            if (UnityEngine.Random.value < 0.3f)
            {
                Say($"$vnpc_say_counter_{UnityEngine.Random.Range(1, 4)}");
            }
        }

        internal static void NoteProjectile(Projectile projectile)
        {
            // Destroyed projectiles compare equal to null in Unity. Pruning them on each add keeps
            // the list to projectiles that still exist.
            s_liveProjectiles.RemoveAll(live => live == null);
            s_liveProjectiles.Add(projectile);
        }

        private Character IncomingProjectile()
        {
            if (s_liveProjectiles.Count == 0)
            {
                return null;
            }

            Vector3 center = m_character.GetCenterPoint();
            foreach (Projectile projectile in s_liveProjectiles)
            {
                if (projectile == null)
                {
                    continue;
                }

                Character origin = s_projectileOwner(projectile);
                Vector3 velocity = projectile.GetVelocity();
                Vector3 toSelf = center - projectile.transform.position;
                float distance = toSelf.magnitude;
                // A projectile is ignored if its owner is unknown, if it is outside 1.5–14 m of
                // this NPC's center, or if it moves slower than 5 units per second (squared speed
                // 25).
                if (origin == null || distance > 14f || distance < 1.5f || velocity.sqrMagnitude < 25f)
                {
                    continue;
                }

                if (!BaseAI.IsEnemy(m_character, origin))
                {
                    continue;
                }

                // A threat is a projectile heading within 8° of the NPC's center; at 10 m that
                // cone is about 1.4 m wide on each side. The owner of the first such projectile is
                // returned.
                if (Vector3.Angle(velocity, toSelf) < 8f)
                {
                    return origin;
                }
            }
            return null;
        }
        
        public CombatRole GetCombatRole()
        {
            if (!m_nview.IsValid())
            {
                return CombatRole.Auto;
            }
            // The stored integer is cast straight to the enum, with Auto as the default when the
            // key is unset.
            return (CombatRole)Zdo.GetInt(CombatRoleKey, (int)CombatRole.Auto);
        }

        public static string CombatRoleToken(CombatRole role)
        {
            // For example, CombatRole.Tank gives "$vnpc_crole_tank".
            return "$vnpc_crole_" + role.ToString().ToLowerInvariant();
        }

        private bool MageAvailable()
        {
            // Tier 5 and above always allows the mage role. Below that, the backpack must hold an
            // Elemental or Blood magic item, and the == true comparison turns a missing inventory
            // into false.
            if (GetTier() >= 5)
            {
                return true;
            }

            Container backpack = m_backpack;
            return backpack != null && backpack.GetInventory()?.GetAllItems().Any(item =>
                item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                || item.m_shared.m_skillType == Skills.SkillType.BloodMagic) == true;
        }

        private static ItemDrop.ItemData MakeItem(string alternatives, int stack)
        {
            // Alternatives are separated by '|' and tried in order, and the first prefab that has
            // an ItemDrop is used. It returns null if none resolve.
            foreach (string prefab in alternatives.Split('|'))
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                if (id == null)
                {
                    continue;
                }

                ItemDrop.ItemData made = id.m_itemData.Clone();
                made.m_dropPrefab = go;
                // The stack is capped at the prefab's maximum, so asking for 50 gives a sword a
                // stack of 1 and leaves 50 arrows as 50.
                made.m_stack = Mathf.Min(stack, made.m_shared.m_maxStackSize);
                made.m_durability = made.GetMaxDurability();
                return made;
            }
            return null;
        }

        private void ApplyRoleKit(Inventory gear)
        {
            CombatRole role = GetCombatRole();
            string[][] kit;
            switch (role)
            {
                case CombatRole.Melee: kit = MeleeWeapons; break;
                case CombatRole.Tank: kit = TankWeapons; break;
                case CombatRole.Archer: kit = ArcherWeapons; break;
                case CombatRole.Healer: kit = HealerWeapons; break;
                case CombatRole.Mage: kit = MageWeapons; break;
                case CombatRole.Berserker: kit = BerserkerWeapons; break;
                // Auto and any other unlisted role leave the gear untouched.
                default: return;
            }

            // The tier is clamped into the kit's rows, so tier 7 with a five-row kit uses the last
            // row.
            List<ItemDrop.ItemData> items = kit[Mathf.Clamp(GetTier(), 0, kit.Length - 1)]
                .Select(alternatives => MakeItem(alternatives, 50))
                .ToList();
            // If the row's first item cannot be made, nothing is stripped, so the NPC keeps its
            // current weapons.
            if (items.Count == 0 || items[0] == null)
            {
                return;
            }

            // A copy of the list is iterated because items are removed from the inventory during
            // the loop. Weapons, shields and ammo are unequipped before removal.
            foreach (var existing in gear.GetAllItems().ToList())
            {
                var type = existing.m_shared.m_itemType;
                if (existing.IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Ammo)
                {
                    m_character.UnequipItem(existing, false);
                    gear.RemoveItem(existing);
                }
            }

            foreach (ItemDrop.ItemData item in items.Where(item => item != null))
            {
                NpcPrefab.TuneAiAttack(item);
                gear.AddItem(item);
            }
        }

        private void EnsureHunterBow(Inventory gear)
        {
            // Only a Hunter that is not a trader and carries no bow or crossbow weapon receives
            // gear here.
            if (!HasJob(VikingJob.Hunter) || IsTrader()
                || gear.GetAllItems().Any(item => item.IsWeapon()
                    && (item.m_shared.m_skillType == Skills.SkillType.Bows || item.m_shared.m_skillType == Skills.SkillType.Crossbows)))
            {
                return;
            }

            // Adds the whole archer kit row for the tier, ammo included; items that fail to
            // resolve are skipped.
            foreach (ItemDrop.ItemData bow in ArcherWeapons[Mathf.Clamp(GetTier(), 0, ArcherWeapons.Length - 1)]
                .Select(alternatives => MakeItem(alternatives, 50))
                .Where(item => item != null))
            {
                NpcPrefab.TuneAiAttack(bow);
                gear.AddItem(bow);
            }
        }

        internal float RoleDamageDealtFactor()
        {
            switch (GetCombatRole())
            {
                case CombatRole.Healer:
                    return 0.5f;
                case CombatRole.Berserker:
                    // A Berserker hits 1.4 times harder only while below half its health.
                    return m_character.GetHealthPercentage() < 0.5f ? 1.4f : 1f;
                default:
                    return 1f;
            }
        }

        internal float RoleHealthFactor()
        {
            float role = GetCombatRole() == CombatRole.Healer ? 1.5f : 1f;
            // The Healer's 1.5 multiplier is applied on top of the spec factor.
            return role * SpecHealthFactor();
        }

        internal float RoleDamageTakenFactor()
        {
            // The factors multiply; for a Tank with neutral spec and traits this is 0.7, so it
            // takes 30% less damage.
            return BaseRoleDamageTakenFactor() * SpecTakenFactor() * TraitsDamageTaken();
        }

        private float BaseRoleDamageTakenFactor()
        {
            switch (GetCombatRole())
            {
                case CombatRole.Tank:
                    return 0.7f;
                case CombatRole.Berserker:
                    return 1.1f;
                default:
                    return 1f;
            }
        }

        private void UpdateCombatRole()
        {
            if (IsDowned() || IsSleeping() || !IsHired())
            {
                return;
            }

            // The rescue choice is recomputed for every role on each call, so m_revivePlayer
            // tracks the current downed players.
            EnsureDemister(GetCombatRole() == CombatRole.Mage);
            m_revivePlayer = ChooseToRescue();
            UpdateShieldStaff();

            switch (GetCombatRole())
            {
                case CombatRole.Tank:
                    // The Tank taunts every 4 s and the Healer heals every 5 s; each timer is its
                    // own field.
                    if (Time.time >= m_nextTaunt)
                    {
                        m_nextTaunt = Time.time + 4f;
                        Taunt();
                    }
                    break;
                case CombatRole.Healer:
                    if (Time.time >= m_nextHeal)
                    {
                        m_nextHeal = Time.time + 5f;
                        HealAllies();
                    }
                    long ownerId = GetOwnerId();
                    // The healer's revive target is the closest downed NPC of the same owner
                    // within ReviveRange, recomputed on every pass.
                    m_reviveTarget = All
                        .Where(npc => npc != this
                            && npc != null
                            && npc.NetView.IsValid()
                            && npc.GetOwnerId() == ownerId
                            && npc.IsDowned()
                            && Vector3.Distance(npc.transform.position, transform.position) <= ReviveRange)
                        .OrderBy(npc => Vector3.Distance(npc.transform.position, transform.position)).FirstOrDefault();
                    break;
            }
        }

        private void Taunt()
        {
            bool anyColdTargetChanged = false;
            foreach (Character character in global::Character.GetAllCharacters())
            {
                // It considers only living, hostile non-player, non-viking characters within
                // TauntRange scaled by the spec factor.
                if (character == null || character.IsDead() || character.IsPlayer() || IsViking(character)
                    || Vector3.Distance(character.transform.position, transform.position) > TauntRange * SpecTauntFactor()
                    || !BaseAI.IsEnemy(character, m_character))
                {
                    continue;
                }

                MonsterAI ai = character.GetComponent<MonsterAI>();
                ZNetView zdo = character.GetComponent<ZNetView>();
                // A monster's AI fields are changed only on the peer that owns its network object.
                if (ai == null || zdo == null || !zdo.IsValid() || !zdo.IsOwner())
                {
                    continue;
                }

                Character existingTarget = ai.GetTargetCreature();
                if (existingTarget == m_character)
                {
                    continue;
                }
                // A monster already fighting another creature is left alone; only monsters with no
                // target, or one on a player or viking, are pulled.
                if (existingTarget != null && !existingTarget.IsPlayer() && !IsViking(existingTarget))
                {
                    continue;
                }

                // The target, last known position and arrival flag are set directly, so the
                // monster heads for this NPC at once.
                s_targetCreature(ai) = m_character;
                s_lastKnownTargetPos(ai) = transform.position;
                s_beenAtLastPos(ai) = false;
                anyColdTargetChanged = true;
            }

            // The taunt line plays only if at least one monster was pulled, and at most once every
            // 20 s.
            if (anyColdTargetChanged && Time.time >= m_nextTauntLine)
            {
                m_nextTauntLine = Time.time + 20f;
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_say_taunt_{UnityEngine.Random.Range(1, 4)}" });
            }
        }

        private void HealAllies()
        {
            if (Plugin.MedicalSystem.Value)
            {
                // With the medical system on, stopping the bleeding of the nearest bleeding NPC of
                // the same owner uses up the whole heal turn.
                VikingNpc bleeder = All
                    .Where(npc => npc != this
                        && npc.m_nview.IsValid()
                        && npc.IsBleeding()
                        && npc.GetOwnerId() == GetOwnerId()
                        && Vector3.Distance(npc.transform.position, transform.position) <= HealRange)
                    .OrderBy(npc => Vector3.Distance(npc.transform.position, transform.position))
                    .FirstOrDefault();
                if (bleeder != null)
                {
                    bleeder.StopBleeding();
                    HealEffect(bleeder.transform.position);
                    Say("$vnpc_say_medic_heal_1");
                    return;
                }
            }

            // The candidates are the NPC itself, a living leader within HealRange, and non-downed
            // companions within HealRange.
            var allies = new List<Character> { m_character };
            Player leader = Player.GetPlayer(GetOwnerId());
            if (leader != null && !leader.IsDead() && Vector3.Distance(leader.transform.position, transform.position) <= HealRange)
            {
                allies.Add(leader);
            }
            allies.AddRange(Companions(HealRange).Where(npc => !npc.IsDowned()).Select(npc => npc.Character));

            // The leader is chosen whenever below 85% health; otherwise it is whichever candidate
            // has the lowest health fraction below 85%.
            Character target = leader != null && allies.Contains(leader) && leader.GetHealthPercentage() < 0.85f
                ? leader
                : allies.Where(ally => ally.GetHealthPercentage() < 0.85f).OrderBy(ally => ally.GetHealthPercentage()).FirstOrDefault();
            if (target == null)
            {
                return;
            }

            // The heal is the larger of 10 and 15% of maximum health, scaled by the spec: 50 max
            // health gets 10, and 200 gets 30.
            target.Heal(Mathf.Max(10f, target.GetMaxHealth() * 0.15f) * SpecHealFactor(), true);
            HealEffect(target.transform.position);
            if (UnityEngine.Random.value < 0.25f)
            {
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { $"$vnpc_say_heal_{UnityEngine.Random.Range(1, 4)}" });
            }
        }

        private static void HealEffect(Vector3 position)
        {
            // It plays the start effects of the first potion status effect that has any.
            foreach (string name in new[] { "Potion_health_medium", "Potion_health_minor" })
            {
                StatusEffect effect = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
                if (effect != null && effect.m_startEffects != null && effect.m_startEffects.HasEffects())
                {
                    effect.m_startEffects.Create(position, Quaternion.identity);
                    return;
                }
            }
        }

        private Player ChooseToRescue()
        {
            if (!CanRescuePlayers())
            {
                return null;
            }
            Player assigned = null;
            // The distance limit shrinks each time a player is assigned, so the result is the
            // nearest downed player for whom this NPC ranks first.
            float assignedDistance = ReviveRange;
            foreach (Character character in PlayerDowned.Downed)
            {
                if (!(character is Player downed))
                {
                    continue;
                }
                float distance = Vector3.Distance(downed.transform.position, transform.position);
                if (distance > assignedDistance || !MayRescue(this, downed))
                {
                    continue;
                }
                // Every eligible NPC is ranked: the downed player's own NPCs first, then healers
                // or medics, then by distance. This NPC takes the player only if it comes out on
                // top.
                VikingNpc nearest = All
                    .Where(npc => npc != null && npc.NetView.IsValid() && npc.CanRescuePlayers() && !npc.IsDowned()
                        && Vector3.Distance(npc.transform.position, downed.transform.position) <= ReviveRange
                        && MayRescue(npc, downed))
                    .OrderBy(npc => npc.GetOwnerId() == downed.GetPlayerID() ? 0 : 1)
                    .ThenBy(npc => npc.GetCombatRole() == CombatRole.Healer || npc.HasJob(VikingJob.Medic) ? 0 : 1)
                    .ThenBy(npc => Vector3.Distance(npc.transform.position, downed.transform.position))
                    .FirstOrDefault();
                if (nearest == this)
                {
                    assigned = downed;
                    assignedDistance = distance;
                }
            }
            return assigned;
        }

        private bool CanRescuePlayers()
        {
            // Companions can revive players, and workers can too only if their job is Medic.
            return IsCompanion() || (IsWorker() && HasJob(VikingJob.Medic));
        }

        internal static string RescuerName(Player downed)
        {
            // This reads local m_revivePlayer values and returns the first NPC heading to that
            // player, or null if none is.
            VikingNpc rescuer = All.FirstOrDefault(npc => npc != null && npc.m_revivePlayer == downed);
            return rescuer != null ? rescuer.GetDisplayName() : null;
        }

        private static bool MayRescue(VikingNpc npc, Player downed)
        {
            // An NPC may always revive its own employer. For anyone else, it is refused only when
            // both the NPC's owner and the downed player have PvP on; an owner not found here does
            // not block it.
            if (npc.GetOwnerId() == downed.GetPlayerID())
            {
                return true;
            }
            Player owner = Player.GetPlayer(npc.GetOwnerId());
            return owner == null || !owner.IsPVPEnabled() || !downed.IsPVPEnabled();
        }

        private bool DriveRescueOwner(float dt)
        {
            Player target = m_revivePlayer;
            // When the target is gone or already revived, the rescue state is cleared and false is
            // returned. While a rescue is under way the method returns true.
            if (target == null || !PlayerDowned.IsDowned(target))
            {
                m_revivePlayer = null;
                m_reviveStartedAt = -1f;
                return false;
            }
            // While the NPC is still walking, the revive timer is reset, so the 2 s count begins
            // again after any interruption.
            if (!Approach(target.transform.position, target.transform.position, 1.6f, dt, target, ArriveHeight))
            {
                m_reviveStartedAt = -1f;
                return true;
            }
            m_ai.StopMoving();
            m_ai.LookTowards(target.transform.position - transform.position);
            // On first arrival the NPC starts the interact animation. After 2 s standing at the
            // player, it requests the revive and clears its state.
            if (m_reviveStartedAt < 0f)
            {
                m_reviveStartedAt = Time.time;
                m_zanim.SetTrigger("interact");
            }
            else if (Time.time - m_reviveStartedAt >= 2f)
            {
                PlayerDowned.RequestRevive(target);
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[] { "$vnpc_say_revive" });
                m_revivePlayer = null;
                m_reviveStartedAt = -1f;
            }
            return true;
        }
    }
}
