/*
 * Manages a hired Viking NPC's service life, with its state kept in the ZDO. It rebuilds combat
 * gear from the backpack by role and weapon pin, and awards XP and levels. It also handles leaving
 * service, turning hostile, bounty hunting and debt settlement, follows the owner through portals,
 * and runs the downed and revive cycle. Interact dispatches a player's use to the matching dialog.
 * Handlers named RPC_ and DropBackpack return early unless this peer owns the network view, so
 * state changes are made on the owner and shared through the ZDO.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimNpc
{
    // Наёмный викинг. Данные храним в ZDO.
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Returns false only when a non-shield slot choice failed to equip. The trader path
        /// returns true after equipping armor. Inventory is wiped and refilled with default items
        /// and the role kit first, so every rebuild starts from the same base.
        /// </summary>
        private bool RebuildGear()
        {
            Inventory inventory = m_character.GetInventory();
            m_character.UnequipAllItems();
            inventory.RemoveAll();
            // The work tool reference is dropped because the inventory it came from was just
            // cleared.
            m_workTool = null;
            m_character.GiveDefaultItems();
            ApplyRoleKit(inventory);

            if (IsTrader()) {
                // Iterates a copy because removing items while enumerating GetAllItems would
                // change the collection being walked.
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems())) {
                    var type = item.m_shared.m_itemType;
                    // Traders keep no weapons, shields, helmets, ammo or tools, so only armor from
                    // the default and role kit remains for ArmorOnly.
                    if (item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Shield
                        || type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Ammo
                        || type == ItemDrop.ItemData.ItemType.Tool) {
                        m_character.UnequipItem(item, false);
                        inventory.RemoveItem(item);
                    }
                }
                ArmorOnly(inventory);
                return true;
            }

            var given = new List<ItemDrop.ItemData>();
            CombatRole role = GetCombatRole();
            // The weapon pin is stored under the OneHandedWeapon gear key. It holds a drop prefab
            // name or the PinKit marker, and empty means no pin.
            string weaponPin = Zdo.GetString(GearPinKey(ItemDrop.ItemData.ItemType.OneHandedWeapon), "");
            Inventory pack = m_backpack != null ? m_backpack.GetInventory() : null;
            // A pin resolves only when it is non-empty, not PinKit, and a backpack exists. It
            // matches the first backpack gear weapon whose drop prefab name equals it. A pin
            // naming an item no longer in the pack gives null, so weapons fall back to the role
            // filter.
            ItemDrop.ItemData pinned = string.IsNullOrEmpty(weaponPin) || weaponPin == PinKit || pack == null
                ? null
                : pack.GetAllItems().FirstOrDefault(item => item.IsWeapon() && IsGear(item)
                    && item.m_dropPrefab != null && item.m_dropPrefab.name == weaponPin);
            ItemDrop.ItemData pinnedCopy = null;
            if (pack != null) {
                foreach (var item in pack.GetAllItems()) {
                    if (!IsGear(item)) continue;
                    // When a pinned weapon was found, only that weapon is taken from the pack.
                    // Under PinKit, pinned is null, so no pack weapon matches and the kit weapons
                    // stay. Otherwise FitsRole decides, and it passes every non-weapon. Example:
                    // Archer, no pin, pack holds a bow, a sword and a chest piece, so the bow and
                    // chest piece are taken and the sword is skipped.
                    bool take = item.IsWeapon() && (pinned != null || weaponPin == PinKit)
                        ? item == pinned
                        : FitsRole(item, role);
                    if (!take) continue;
                    NpcPrefab.TuneAiAttack(item);
                    // The character receives clones, so the backpack keeps its own items.
                    ItemDrop.ItemData copy = item.Clone();
                    given.Add(copy);
                    // The clone is remembered so the later preferred-weapon step equips the item
                    // in the character inventory, not the backpack one.
                    if (item == pinned) pinnedCopy = copy;
                }
            }

            // Kit weapons are stripped only when at least one pack weapon was given. Otherwise the
            // defaults stay and the NPC is not left unarmed.
            if (given.Exists(item => item.IsWeapon())) {
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems())) {
                    if (!item.IsWeapon()) continue;
                    m_character.UnequipItem(item, false);
                    inventory.RemoveItem(item);
                }
            }
            foreach (var item in given)
                inventory.AddItem(item);
            // Ammo and the hunter bow are ensured after the given items are added and before slot
            // selection, so they can take part in it.
            VikingCrossbow.EnsureAmmo(inventory, GetTier());
            EnsureHunterBow(inventory);

            var givenSet = new HashSet<ItemDrop.ItemData>(given);
            bool allEquipped = true;
            foreach (var slot in GearSlots) {
                ItemDrop.ItemData chosen = ChooseForSlot(inventory, slot, givenSet);
                // Records per slot whether the chosen item came from the backpack. The flag is
                // false when nothing was chosen or the choice was a kit item.
                Zdo.Set(GearGivenKey(slot), chosen != null && givenSet.Contains(chosen));
                if (chosen != null && !m_character.IsItemEquiped(chosen)) {
                    m_character.EquipItem(chosen, false);
                    // A shield that fails to equip does not turn the result false.
                    if (slot != ItemDrop.ItemData.ItemType.Shield)
                        allEquipped &= m_character.IsItemEquiped(chosen);
                }
            }
            m_character.EquipBestWeapon(null, null, null, null);

            // After the game's own best-weapon pick, the pinned copy wins. Failing that, the first
            // bow, crossbow or magic weapon in the inventory is preferred over what was picked.
            ItemDrop.ItemData preferred = pinnedCopy ?? inventory.GetAllItems().FirstOrDefault(item => item.IsWeapon()
                && (item.m_shared.m_skillType == Skills.SkillType.Bows
                    || item.m_shared.m_skillType == Skills.SkillType.Crossbows
                    || item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
                    || item.m_shared.m_skillType == Skills.SkillType.BloodMagic));
            if (preferred != null && !m_character.IsItemEquiped(preferred))
                m_character.EquipItem(preferred, false);

            // Still bare-handed: given weapons other than pickaxes come first, with role-fitting
            // ones sorted ahead because OrderByDescending puts true before false. If none, any
            // inventory weapon except a torch or pickaxe is used.
            if (IsBareHands(m_character, m_character.GetCurrentWeapon())) {
                ItemDrop.ItemData fallback = given
                    .Where(item => item.IsWeapon() && item.m_shared.m_skillType != Skills.SkillType.Pickaxes)
                    .OrderByDescending(item => FitsRole(item, role))
                    .FirstOrDefault()
                    ?? inventory.GetAllItems().FirstOrDefault(item => item.IsWeapon()
                        && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch
                        && item.m_shared.m_skillType != Skills.SkillType.Pickaxes);
                if (fallback != null)
                    m_character.EquipItem(fallback, false);
            }
            return allEquipped;
        }

        /// <summary>
        /// Non-weapons fit every role, and a shield staff fits none, not even the default case.
        /// Example: a two-handed axe fits Berserker but not Melee or Tank. A bow fits Archer and
        /// Healer. Any weapon except a shield staff fits Auto or any other unlisted role.
        /// </summary>
        private static bool FitsRole(ItemDrop.ItemData item, CombatRole role)
        {
            if (!item.IsWeapon()) return true;
            Skills.SkillType skill = item.m_shared.m_skillType;
            if (IsShieldStaff(item)) return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool ranged = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            bool magic = skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
            bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            switch (role) {
                case CombatRole.Archer:
                    return ranged;
                case CombatRole.Healer:
                    return ranged || magic;
                case CombatRole.Mage:
                    return magic;
                case CombatRole.Berserker:
                    return !ranged && !magic && twoHanded;
                case CombatRole.Melee:
                case CombatRole.Tank:
                    return !ranged && !magic && !twoHanded;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Equips the highest ArmorValue item for each armor slot; a best item that is already
        /// equipped is left as is.
        /// </summary>
        private void ArmorOnly(Inventory gear)
        {
            foreach (var slot in ArmorSlots) {
                ItemDrop.ItemData best = BestOf(gear, slot, ArmorValue);
                if (best != null && !m_character.IsItemEquiped(best))
                    m_character.EquipItem(best, false);
            }
        }

        /// <summary>
        /// Linear scan returning null when no item has the type. The strict comparison keeps the
        /// first of tied items, and the score is recomputed for the current best on each
        /// comparison.
        /// </summary>
        private static ItemDrop.ItemData BestOf(Inventory inventory, ItemDrop.ItemData.ItemType type, Func<ItemDrop.ItemData, float> score)
        {
            ItemDrop.ItemData best = null;
            foreach (var item in inventory.GetAllItems()) {
                if (item.m_shared.m_itemType != type) continue;
                if (best == null || score(item) > score(best))
                    best = item;
            }
            return best;
        }

        public void DropBackpack()
        {
            Inventory pack = m_backpack != null ? m_backpack.GetInventory() : null;
            // Only the owner drops items, so two peers cannot both spawn the pack contents.
            if (pack == null || pack.NrOfItems() == 0 || !m_nview.IsOwner()) return;
            // Copies the list before dropping, then clears the pack once after the loop.
            foreach (var item in new List<ItemDrop.ItemData>(pack.GetAllItems())) {
                // Each item spawns half a unit above the NPC, jittered within a 0.4 radius and
                // given a random yaw so drops do not stack on one point.
                Vector3 position = transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.4f;
                ItemDrop.DropItem(item, 0, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
            pack.RemoveAll();
        }

        private void RPC_AddXp(long sender, int amount)
        {
            // Lifesteal healing runs before the max-level check, so a maxed NPC still heals on
            // each XP award while not downed.
            if (!m_nview.IsOwner() || !IsHired() || amount <= 0) return;
            float lifesteal = SpecLifesteal();
            if (lifesteal > 0f && !IsDowned())
                m_character.Heal(m_character.GetMaxHealth() * lifesteal, true);
            int level = GetLevel();
            int maxLevel = Plugin.MaxLevel.Value;
            if (level >= maxLevel) return;
            // TaughtXp adjusts the raw amount before it is added to the stored XP.
            amount = TaughtXp(amount);
            int xp = Zdo.GetInt(XpKey, 0) + amount;
            bool leveledUp = false;
            // Leftover XP carries across several levels. Example: level 3 with 40 stored and 100
            // gained; if XpForNextLevel(3) is 120, then 140 becomes level 4 with 20 left, and the
            // loop checks again against level 4.
            while (level < maxLevel && xp >= XpForNextLevel(level)) {
                xp -= XpForNextLevel(level);
                level++;
                leveledUp = true;
            }
            // At max level the stored XP is reset to 0 rather than kept.
            Zdo.Set(XpKey, level >= maxLevel ? 0 : xp, false);
            if (!leveledUp) return;
            Zdo.Set(LevelKey, level, false);
            UpdateMaxHealth();
            // Max health is recomputed first, so the refill uses the new level's value.
            m_character.SetHealth(m_character.GetMaxHealth());
            MessageOwner("$vnpc_msg_levelup " + level, false, true);
            VikingsApi.RaiseLevelUp(m_character, level);
            ChangeMood(10f);
        }

        /// <summary>
        /// Turns this NPC into a bounty hunter on the target at a level clamped to 1 through
        /// MaxLevel. The trader flag is cleared. Setting the seen time to now starts the give-up
        /// timer used by UpdateHostile.
        /// </summary>
        public void MakeBountyHunter(Player target, int level)
        {
            Zdo.Set(HostileToKey, target.GetPlayerID());
            Zdo.Set(HostileNameKey, target.GetPlayerName());
            Zdo.Set(BountyKey, true);
            Zdo.Set(TraderKey, false);
            Zdo.Set(BountySeenKey, Now);
            Zdo.Set(LevelKey, Mathf.Clamp(level, 1, Plugin.MaxLevel.Value), false);
            m_ai.SetHuntPlayer(true);
            RefreshCache();
        }

        /// <summary>
        /// The leader must be on the ground or riding, and not teleporting, swimming or on a ship.
        /// </summary>
        private static bool CanTeleportTo(Player leader)
        {
            if (leader.IsTeleporting() || leader.IsSwimming()
                || leader.GetStandingOnShip() != null || leader.IsAttachedToShip())
                return false;
            return leader.IsOnGround() || leader.IsRiding();
        }

        /// <summary>
        /// Returns the first player whose name matches exactly, or null.
        /// </summary>
        private static Player FindPlayerByName(string name)
        {
            foreach (var player in Player.GetAllPlayers())
                if (player.GetPlayerName() == name)
                    return player;
            return null;
        }

        private static Vector3 PointNear(Vector3 center, Quaternion rotation, float right, float forward)
        {
            // The offset is applied in the rotation's local frame, then raised 0.3 units.
            return center + rotation * new Vector3(right, 0f, forward) + Vector3.up * 0.3f;
        }

        private void StopBody()
        {
            if (!m_body.isKinematic)
                m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Moves the transform and rigidbody together and writes the ZDO position, so other peers
        /// get the new spot.
        /// </summary>
        private void MoveTo(Vector3 position)
        {
            transform.position = position;
            m_body.position = position;
            StopBody();
            Zdo.SetPosition(position);
        }

        /// <summary>
        /// Clears owner, follow target, debt and deadline, untames the character, returns the AI to
        /// patrol and clears orders before raising the left-service event.
        /// </summary>
        private void LeaveService()
        {
            Zdo.Set(OwnerIdKey, 0L);
            Zdo.Set(OwnerNameKey, "");
            Zdo.Set(FollowKey, "");
            Zdo.Set(DebtKey, 0, false);
            Zdo.Set(DebtDeadlineKey, 0L);
            m_ai.SetFollowTarget(null);
            m_ai.SetPatrolPoint();
            m_character.SetTamed(false);
            ClearOrders();
            RefreshCache();
            VikingsApi.RaiseLeftService(m_character);
        }

        private void TurnHostile()
        {
            // Owner, name and debt are read before LeaveService, which zeroes them. The debt is
            // then written back as what is owed.
            long ownerId = Zdo.GetLong(OwnerIdKey, 0L);
            string ownerName = Zdo.GetString(OwnerNameKey, "");
            int debt = GetDebt();
            LeaveService();
            Zdo.Set(HostileToKey, ownerId);
            string cheatedBy = Zdo.GetString(CheatedByKey, "");
            // CheatedBy grows as a comma-separated list of owner ids in invariant culture.
            // Example: empty becomes "42", and "42" becomes "42,77".
            Zdo.Set(CheatedByKey, (cheatedBy.Length > 0 ? cheatedBy + "," : "")
                + ownerId.ToString(CultureInfo.InvariantCulture));
            Zdo.Set(HostileNameKey, ownerName);
            Zdo.Set(DebtKey, debt, false);
            m_ai.SetHuntPlayer(true);
            RefreshCache();
            Player.GetPlayer(ownerId)?.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_betrayed");
        }

        private void UpdateHostile()
        {
            // Reasserted on every call so a hostile NPC stays untamed and hunting.
            m_character.m_aiCannotTargetOthers = false;
            if (m_character.IsTamed())
                m_character.SetTamed(false);
            if (!m_ai.HuntPlayer())
                m_ai.SetHuntPlayer(true);
            if (!m_bountyCache) return;
            // A bounty hunter that finds its target via GetHuntTarget(200f) refreshes the seen
            // time. Otherwise it is destroyed once more than BountyGiveUpSeconds have passed since
            // it was last seen.
            if (GetHuntTarget(200f) != null) {
                Zdo.Set(BountySeenKey, Now);
                return;
            }
            if (TimeSpan.FromTicks(Now - Zdo.GetLong(BountySeenKey, Now)).TotalSeconds > Plugin.BountyGiveUpSeconds.Value)
                ZNetScene.instance.Destroy(gameObject);
        }

        private void RPC_Satisfied(long sender, long playerId)
        {
            // Ignores settlement notices from non-owners or for a player other than the one this
            // NPC is hostile to, and logs the mismatch.
            if (!m_nview.IsOwner() || Zdo.GetLong(HostileToKey, 0L) != playerId) {
                Plugin.Log.LogDebug(string.Format("{0}: «долг взыскан» не к месту (враждует с {1}, пришло {2})",
                    GetDisplayName(), Zdo.GetLong(HostileToKey, 0L), playerId));
                return;
            }
            Plugin.Log.LogInfo(string.Format("{0}: долг с игрока {1} взыскан — больше не охотится", GetDisplayName(), playerId));
            // Clears the AI's current target through the accessor so it stops attacking at once.
            s_targetCreature(m_ai) = null;
            // A bounty hunter keeps its hostile name and debt, stops hunting and leaves in 15
            // seconds.
            if (m_bountyCache) {
                Zdo.Set(LeaveAtKey, Now + TimeSpan.FromSeconds(15d).Ticks);
                Player.GetPlayer(playerId)?.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_bounty_done");
                Zdo.Set(HostileToKey, 0L);
                m_ai.SetHuntPlayer(false);
                RefreshCache();
                return;
            }
            Zdo.Set(HostileToKey, 0L);
            Zdo.Set(HostileNameKey, "");
            Zdo.Set(DebtKey, 0, false);
            m_ai.SetHuntPlayer(false);
            RefreshCache();
            Zdo.Set(LeaveAtKey, Now + TimeSpan.FromSeconds(15d).Ticks);
            // Random.Range with int bounds excludes the maximum, so the line suffix is 1, 2 or 3.
            Say(string.Format("$vnpc_say_debt_collected_{0}", Random.Range(1, 4)));
            Player.GetPlayer(playerId)?.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_satisfied");
        }

        private void UpdatePortalFlag()
        {
            // Throttled to once every 2 seconds for hired NPCs only.
            if (Time.time < m_portalFlagAt || !IsHired()) return;
            m_portalFlagAt = Time.time + 2f;
            bool noPass = !CanPassPortal(false);
            // The flag is written only when it changes, so a steady state causes no ZDO writes.
            if (Zdo.GetBool(NoTeleportKey) != noPass)
                Zdo.Set(NoTeleportKey, noPass);
        }

        internal void RefusePortal()
        {
            // Opens a 30-second window measured in Time.time.
            m_portalRefusedUntil = Time.time + 30f;
            Player.GetPlayer(GetOwnerId())?.Message(MessageHud.MessageType.TopLeft, GetNameToken() + ": $vnpc_msg_portal_refused");
        }

        public void FollowThroughPortal(Vector3 exit, Quaternion rotation, int index)
        {
            // Followers alternate sides of the exit and spread out every two indexes. Index 0 is
            // at +0.9, 1 at -0.9, 2 at +1.3 and 3 at -1.3, all 0.8 forward.
            float offset = (index % 2 == 0 ? 1f : -1f) * (0.9f + 0.4f * (index / 2));
            Vector3 target = PointNear(exit, rotation, offset, 0.8f);
            // The pending flag and saved point make HoldAtPortalExit pin the NPC there. The hold
            // timer restarts at zero.
            Zdo.Set(PortalPendingKey, true);
            Zdo.Set(PortalPosKey, target);
            m_portalHoldTime = 0f;
            MoveTo(target);
        }

        internal bool CanPassPortal(bool allowAllItems)
        {
            if (!m_character.IsTeleportable(allowAllItems)) return false;
            // Both the character and the backpack must be teleportable. A missing backpack or
            // backpack inventory does not block passage.
            return m_backpack == null || m_backpack.GetInventory() == null
                || m_backpack.GetInventory().IsTeleportable(allowAllItems);
        }

        private void HoldAtPortalExit()
        {
            // Pins the NPC to the saved exit point each frame. It is released after 0.5 seconds
            // once the local player is not teleporting and the area is ready, or after 30 seconds
            // regardless.
            Vector3 point = Zdo.GetVec3(PortalPosKey, transform.position);
            transform.position = point;
            StopBody();
            m_portalHoldTime += Time.deltaTime;
            Player local = Player.m_localPlayer;
            bool loaded = (local == null || !local.IsTeleporting())
                && ZNetScene.instance.IsAreaReady(point) && m_portalHoldTime > 0.5f;
            if (loaded || m_portalHoldTime > 30f)
                Zdo.Set(PortalPendingKey, false);
        }

        internal bool HuntsPlayer(Player player)
        {
            if (player == null || !m_nview.IsValid()) return false;
            // True for a hostile NPC whose grudge id is this player, or a bounty hunter whose
            // unbounded hunt target is this player.
            return (IsHostile() && Zdo.GetLong(HostileToKey) == player.GetPlayerID())
                || (IsBountyHunter() && GetHuntTarget(float.MaxValue) == player);
        }

        internal bool CollectsDebtFrom(Player player)
        {
            // A positive trader grace value suspends debt collection from the owner.
            return player != null && m_nview.IsValid() && IsCollectingDebt()
                && GetOwnerId() == player.GetPlayerID()
                && !(Zdo.GetLong(TraderGraceKey) > 0L);
        }

        // ---------- ранение и поднятие ----------
        public void KnockOut()
        {
            // Guard makes repeat knockouts no-ops, so mood, the s_downed entry and messages are
            // applied once.
            if (IsDowned()) return;
            Zdo.Set(DownedKey, true);
            Zdo.Set(DownedAtKey, Now);
            ChangeMood(-15f);
            m_zanim.SetBool(DownedAnimation, true);
            m_ai.StopMoving();
            // Registered in s_downed until Revive removes it.
            s_downed.Add(m_character);
            Vector3 position = transform.position;
            Plugin.Log.LogInfo(string.Format("{0}: ранен, без сознания (у ({1:0}, {2:0.0}, {3:0}))",
                GetDisplayName(), position.x, position.y, position.z));
            MessageOwner("$vnpc_msg_downed", false, false);
            SaddenComrades();
        }

        private void UpdateDowned()
        {
            // Reasserted each update so the downed pose holds.
            m_zanim.SetBool(DownedAnimation, true);
            // With the medical system on, rescue replaces auto-revive entirely.
            if (Plugin.MedicalSystem.Value) {
                RequestMedicalRescue();
                return;
            }
            float reviveAfter = Plugin.AutoReviveSeconds.Value;
            // A zero or negative setting disables auto-revive.
            if (reviveAfter <= 0f) return;
            DateTime downedAt = new DateTime(Zdo.GetLong(DownedAtKey, Now));
            if ((ZNet.instance.GetTime() - downedAt).TotalSeconds >= reviveAfter) {
                // Auto-revive costs 2 loyalty, while a player revive by the owner grants 5.
                ChangeLoyalty(-2);
                Revive();
            }
        }

        private void Revive()
        {
            Zdo.Set(DownedKey, false);
            m_zanim.SetBool(DownedAnimation, false);
            s_downed.Remove(m_character);
            m_poseCheckAt = 0f;
            // Health is set to a fraction of max, never below 1. Example: max 200 at 0.25 gives
            // 50.
            m_character.SetHealth(Mathf.Max(1f, m_character.GetMaxHealth() * Plugin.ReviveHealthPercent.Value));
            Plugin.Log.LogInfo(GetDisplayName() + ": поднялся после ранения");
            MessageOwner("$vnpc_msg_revived", false, false);
            ChangeMood(5f);
        }

        private void ReviveBy(Player player)
        {
            // Trust is granted at most once per DayLengthSeconds for this NPC. The reputation
            // change happens on the reviver's side, and the owner records the timestamp in
            // RPC_Revive.
            bool trustGranted = TimeSpan.FromTicks(Now - Zdo.GetLong(ReviveTrustAtKey, 0L)).TotalSeconds >= DayLengthSeconds;
            if (trustGranted)
                Reputation.Change(player, Plugin.TrustRevive.Value, "$vnpc_reason_revive");
            m_nview.InvokeRPC("VNPC_Revive", player.GetPlayerID(), trustGranted);
        }

        private void RPC_Revive(long sender, long playerId, bool trustGranted)
        {
            // Owner-only. A revive arriving after the NPC is already up is ignored.
            if (!m_nview.IsOwner() || !IsDowned()) return;
            if (trustGranted)
                Zdo.Set(ReviveTrustAtKey, Now);
            if (GetOwnerId() == playerId)
                ChangeLoyalty(5);
            Revive();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and invalid views are rejected, and only players proceed.
            if (hold || !m_nview.IsValid()) return false;
            if (!(user is Player player)) return false;

            // Checks run in priority order: medical, debt settlement for the player this NPC is
            // hostile to, reviving, outlaw refusal, resident dialogs, hostile messages, trader,
            // wanderer, then owner. Reordering changes which dialog wins, for example a downed
            // hostile NPC.
            if (TryMedicalInteract(player)) return true;
            if (IsHostile() && !IsBountyHunter() && !IsNpcResident() && Zdo.GetLong(HostileToKey, 0L) == player.GetPlayerID()) {
                OpenSettleDialog(player);
                return true;
            }
            if (IsDowned()) {
                if (Plugin.ReviveMedicOnlyInCombat.Value && CombatState.LocalInCombat) {
                    player.Message(MessageHud.MessageType.Center, "$vnpc_revive_in_combat");
                    return true;
                }
                ReviveBy(player);
                return true;
            }
            if (IsOutlaw() && !IsSurrendered()) {
                player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_outlaw_no_talk");
                // Returns false where only a message is shown and no dialog opens.
                return false;
            }
            if ((IsNpcResident() && (!IsTrader() || (IsFreeholderResident() && IsHostile())))
                || (IsOutlaw() && IsSurrendered())) {
                OpenNpcResidentDialog(player);
                return true;
            }
            if (IsHostile()) {
                string line = Zdo.GetLong(HostileToKey, 0L) == player.GetPlayerID()
                    ? "$vnpc_msg_hostile_you" : "$vnpc_msg_hostile_other";
                player.Message(MessageHud.MessageType.Center, GetNameToken() + ": " + line);
                return false;
            }
            if (IsTrader()) {
                // Hired traders refuse non-owners outside trading hours.
                if (IsHired() && !IsOwnedBy(player) && !CanTradeNow()) {
                    player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_trade_closed");
                    return false;
                }
                OpenTraderDialog(player);
                return true;
            }
            if (!IsHired()) {
                OpenWandererDialog(player);
                return true;
            }
            if (!IsOwnedBy(player)) {
                player.Message(MessageHud.MessageType.Center, "$vnpc_msg_not_yours");
                return false;
            }
            OpenCompanionDialog(player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private static int CountCoins(Player player)
        {
            // Counts coin items in the player's inventory.
            return player.GetInventory().CountItems("$item_coins", -1, true);
        }

        private string TrustLine(Player player)
        {
            int trust = Reputation.Get(player);
            return string.Format("$vnpc_trust: {0} ({1})", trust, Reputation.Title(trust));
        }

        private void OpenWandererDialog(Player player)
        {
            // Hermits use their own dialog instead.
            if (IsHermit()) {
                OpenHermitDialog(player);
                return;
            }
            int trust = Reputation.Get(player);
            int cost = GetHireCostFor(player);
            int coins = CountCoins(player);
            int contractDays = Reputation.ContractDays(trust);
            bool trusted = trust >= 0;
            bool hasRoom = CountHired(player) < Plugin.MaxHiredPerPlayer.Value;
            bool squadFull = !HasCompanionSlot(player);
            int vouchCost = Plugin.VouchCost.Value;
            bool vouched = HasVouchedFor(player);
            bool cheated = WasCheatedBy(player);

            string hireText = string.Format("$vnpc_opt_hire — {0} $vnpc_coins ($vnpc_payment_once)", cost);
            string promiseText = string.Format(
                "$vnpc_opt_promise — {0} $vnpc_coins ($vnpc_payment_once, $vnpc_payment_deadline {1} $vnpc_unit_day)",
                cost, contractDays);
            string vouchText = string.Format("$vnpc_opt_vouch — {0} $vnpc_coins (+{1} $vnpc_trust_gain)",
                vouchCost, Plugin.TrustVouch.Value);

            // Only one reason suffix is added, in this order: no trust, too many hires, not enough
            // coins. The coin reason goes on hire only, since a promise pays later.
            if (!trusted) {
                hireText += " ($vnpc_reason_no_trust)";
                promiseText += " ($vnpc_reason_no_trust)";
            } else if (!hasRoom) {
                hireText += " ($vnpc_reason_too_many)";
                promiseText += " ($vnpc_reason_too_many)";
            } else if (coins < cost) {
                hireText += " ($vnpc_reason_no_coins)";
            }

            // Missing modules block hiring. A full squad blocks it only without the settlement
            // module; with it, the recruit joins as a worker.
            string blockReason = !VikingModules.CanHire ? " ($vnpc_reason_no_modules)"
                : squadFull && !VikingModules.Settlement ? " ($vnpc_squad_full)"
                : null;
            bool canHire = blockReason == null;
            if (!canHire) {
                hireText += blockReason;
                promiseText += blockReason;
            } else if (trusted && hasRoom && squadFull) {
                hireText += " ($vnpc_as_worker)";
                promiseText += " ($vnpc_as_worker)";
            }
            if (cheated)
                promiseText += " ($vnpc_reason_cheated)";
            if (vouched)
                vouchText += " ($vnpc_reason_already_vouched)";
            else if (coins < vouchCost)
                vouchText += " ($vnpc_reason_no_coins)";

            string greeting = trusted ? "$vnpc_dialog_greeting" : "$vnpc_dialog_greeting_distrust";
            // Half price applies when this player completed this NPC's quest. Otherwise a cost
            // below the base shows as a discount.
            if (Zdo.GetLong(QuestGratefulKey, 0L) == player.GetPlayerID())
                hireText += " ($vnpc_half_price)";
            else if (cost < GetHireCost())
                hireText += " ($vnpc_discount)";

            // Hire needs coins on hand. Promise needs a non-zero cost and no record of cheating.
            // Vouch needs no earlier vouch, enough coins and trust below 100.
            var options = new List<VikingDialog.Option> {
                new VikingDialog.Option(hireText, canHire && trusted && hasRoom && coins >= cost,
                    () => Hire(player, false)).WithIcon("Coins"),
                new VikingDialog.Option(promiseText, canHire && trusted && hasRoom && cost > 0 && !cheated,
                    () => Hire(player, true)).WithIcon("sign"),
                new VikingDialog.Option(vouchText, !vouched && coins >= vouchCost && trust < 100,
                    () => Vouch(player)).WithIcon("SilverNecklace|Amber"),
            };
            if (VikingModules.World) {
                AddQuestOptions(player, options);
                AddWandererExtras(player, options);
            }
            // Send-away is hidden while this NPC gives the player's current quest or is being
            // escorted.
            if (!IsGiverOf(Quests.Get(player)) && !IsEscorted()) {
                options.Add(new VikingDialog.Option("$vnpc_opt_send_away", true,
                    () => m_nview.InvokeRPC("VNPC_SendAway", player.GetPlayerID()))
                    .WithIcon("CapeDeerHide|ArmorRagsChest"));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));

            int currentTrust = Reputation.Get(player);
            var extras = new VikingDialog.Extras {
                Subtitle = Reputation.Title(currentTrust) + " · " + SquadLine(player),
                Portrait = VikingPortrait.Capture(this),
            };
            // Cost and trust chips turn to the bad colour when coins fall short or trust is
            // negative.
            extras.Stat("Coins", cost.ToString(), "$vnpc_chip_cost", coins >= cost ? Color.white : VikingUi.Bad)
                .Stat("Coins", coins.ToString(), "$vnpc_chip_your_coins", null)
                .Stat("SilverNecklace|Amber", currentTrust.ToString(), "$vnpc_trust", trusted ? Color.white : VikingUi.Bad)
                .Stat(VikingUi.RoleIcon(CombatRole.Auto), GetLevel().ToString(), "$vnpc_level", null);

            string traits = TraitsLine(true);
            string text = "<i>" + greeting + "</i>" + (traits != null ? "\n" + traits : "");
            text += WandererExtraLines(player);
            Quest quest = Quests.Get(player);
            if (IsGiverOf(quest))
                text += "\n<color=#ffd070>$vnpc_quest_title: " + quest.Description() + " · " + Quests.TimeLeft(quest) + "</color>";
            VikingDialog.Open(this, GetNameToken() + " — " + Tiers.BiomeToken(GetTier()), text, options, extras);
        }
    }
}
