/*
 * Runs the Unity lifecycle and the per-frame driver for a hireable NPC. Awake caches sibling
 * components and marks the network object persistent. It records the NPC in a static lookup keyed
 * by its Humanoid and registers the remote calls other peers use to act on it. Most state lives in
 * the synced ZDO and is read through small accessors; RefreshCache copies a few values into fields
 * every 0.2 s for hot paths. Update runs visuals on every peer, stops early on non-owners, and on
 * the owner runs a throttled think step whose downed, hostile, settled-trader, hired and wanderer
 * branches exclude one another. Gear is rebuilt only when a signature built from backpack gear and
 * slot pins changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        private void Awake()
        {
            // Components are fetched before the validity check, so OnDestroy and GetDisplayName
            // can still use them when the view has no ZDO.
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Humanoid>();
            m_ai = GetComponent<MonsterAI>();
            m_visEquipment = GetComponent<VisEquipment>();
            m_zanim = GetComponent<ZSyncAnimation>();
            m_body = GetComponent<Rigidbody>();
            m_backpack = GetComponent<Container>();

            // With an invalid view, persistence, remote-call registration and the static lookup
            // entry are all skipped; the accessors then return their defaults because each one
            // checks IsValid first.
            if (!m_nview.IsValid())
            {
                return;
            }
            m_nview.m_persistent = true;
            Zdo.Persistent = true; // survives server restarts
            IgnorePlayers();

            // The indexer assignment replaces any earlier entry for the same Humanoid instead of
            // throwing; OnDestroy removes the entry again.
            s_byCharacter[m_character] = this;

            // Each name here must match the string passed to InvokeRPC, as RequestGearPin does for
            // VNPC_GearPin. Handlers wrapped in RpcAuth.Own receive the sender, then a player id,
            // then the payload, matching the argument order RequestGearPin sends.
            m_nview.Register<long, string, int, long>("VNPC_Hire", RpcAuth.Own<string, int, long>(new RoutedMethod<long, string, int, long>.Method(RPC_Hire)));
            m_nview.Register<long, int, Vector3, ZDOID>("VNPC_Order", RpcAuth.Own<int, Vector3, ZDOID>(new RoutedMethod<long, int, Vector3, ZDOID>.Method(RPC_Order)));
            m_nview.Register<string>("VNPC_SetName", RPC_SetName);
            m_nview.Register<long, bool>("VNPC_Revive", RPC_Revive);
            m_nview.Register<long>("VNPC_PayDebt", RpcAuth.Own(new Action<long, long>(RPC_PayDebt)));
            m_nview.Register<long, int>("VNPC_PayWage", RpcAuth.Own<int>(new Action<long, long, int>(RPC_PayWage)));
            m_nview.Register("VNPC_StopBleeding", (long sender) => StopBleeding());
            m_nview.Register("VNPC_ApplyBandage", (long sender) => ApplyBandage());
            m_nview.Register<long>("VNPC_ExpandSearch", RPC_ExpandSearch);
            m_nview.Register<long>("VNPC_Bonus", RPC_Bonus);
            m_nview.Register<long>("VNPC_StartFeast", RPC_StartFeast);
            m_nview.Register<ZDOID>("VNPC_Focus", RPC_Focus);
            m_nview.Register<long, string, int>("VNPC_ChooseSpec", RPC_ChooseSpec);
            m_nview.Register("VNPC_RumorTold", RPC_RumorTold);
            m_nview.Register<long>("VNPC_Vouch", RPC_Vouch);
            m_nview.Register<long>("VNPC_Dismiss", RpcAuth.Own(new Action<long, long>(RPC_Dismiss)));
            m_nview.Register<long>("VNPC_Satisfied", RPC_Satisfied);
            m_nview.Register<int>("VNPC_AddXp", RPC_AddXp);
            m_nview.Register<long, ZDOID, Vector3, Quaternion>("VNPC_SetBed", RpcAuth.Own<ZDOID, Vector3, Quaternion>(new RoutedMethod<long, ZDOID, Vector3, Quaternion>.Method(RPC_SetBed)));
            // Subscribed only when the view is valid, so NPCs without a ZDO never run the
            // sleeping-damage handler.
            m_character.m_onDamaged += OnDamagedWhileSleeping;
            m_nview.Register<long, string>("VNPC_SetJobs", RpcAuth.Own<string>(new Action<long, long, string>(RPC_SetJobs)));
            m_nview.Register<long, bool>("VNPC_SetRole", RpcAuth.Own<bool>(new Action<long, long, bool>(RPC_SetRole)));
            m_nview.Register<long, ZDOID, Vector3, string>("VNPC_SetBase", RpcAuth.Own<ZDOID, Vector3, string>(new RoutedMethod<long, ZDOID, Vector3, string>.Method(RPC_SetBase)));
            m_nview.Register<long, long>("VNPC_Rest", RPC_Rest);
            m_nview.Register<long, Vector3>("VNPC_Summon", RPC_Summon);
            m_nview.Register<long, long>("VNPC_CallWorker", RPC_CallWorker);
            m_nview.Register<long, int>("VNPC_SetSleepless", RPC_SetSleepless);
            m_nview.Register<long, string>("VNPC_ProvokeSettlement", RPC_ProvokeSettlement);
            m_nview.Register<long>("VNPC_CalmSettlement", RPC_CalmSettlement);
            m_nview.Register<long>("VNPC_Feast", RPC_Feast);
            m_nview.Register<long, long>("VNPC_QuestWait", RPC_QuestWait);
            m_nview.Register<long, bool>("VNPC_QuestDone", RPC_QuestDone);
            m_nview.Register<ZDOID, float>("VNPC_Relate", RPC_Relate);
            m_nview.Register<int>("VNPC_WagePaid", RPC_WagePaid);
            m_nview.Register("VNPC_SettleIn", RPC_SettleIn);
            m_nview.Register("VNPC_ResetAggro", RPC_ResetAggression);
            m_nview.Register<ZDOID>("VNPC_Retort", RPC_Retort);
            m_nview.Register<long, int>("VNPC_SetCombatRole", RpcAuth.Own<int>(new Action<long, long, int>(RPC_SetCombatRole)));
            m_nview.Register<long, int, Vector3>("VNPC_GuardAssign", RPC_GuardAssign);
            m_nview.Register<long, int>("VNPC_GuardShift", RPC_GuardShift);
            m_nview.Register<string, ZDOID, bool>("VNPC_ReactEmote", RPC_ReactEmote);
            m_nview.Register<string>("VNPC_Say", RPC_Say);
            m_nview.Register<bool, Vector3>("VNPC_Talk", RPC_Talk);
            m_nview.Register<long, Vector3>("VNPC_Recall", RPC_Recall);
            m_nview.Register<long, string, ZDOID, Vector3, string>("VNPC_TraderInvite", RPC_TraderInvite);
            m_nview.Register<long, int>("VNPC_TraderPay", RpcAuth.Own<int>(new Action<long, long, int>(RPC_TraderPay)));
            m_nview.Register<long>("VNPC_TraderDismiss", RpcAuth.Own(new Action<long, long>(RPC_TraderDismiss)));
            m_nview.Register<long, Vector3>("VNPC_SetTraderSeat", RPC_SetTraderSeat);
            m_nview.Register<long, int, bool>("VNPC_TraderDebug", RpcAuth.Own<int, bool>(new Action<long, long, int, bool>(RPC_TraderDebug)));
            m_nview.Register<long, long>("VNPC_DismissFar", RPC_DismissFar);
            m_nview.Register<long, ZDOID, Vector3>("VNPC_Mimic", RPC_Mimic);
            m_nview.Register<ZDOID>("VNPC_GuardAlarm", RPC_GuardAlarm);
            m_nview.Register<ZPackage>("VNPC_ReportPrey", RPC_ReportPrey);
            m_nview.Register<ZDOID>("VNPC_AskPrey", RPC_AskPrey);
            RegisterBacklogRpcs();
            m_nview.Register<long, ZPackage>("VNPC_SetLook", RpcAuth.Own<ZPackage>(new Action<long, long, ZPackage>(RPC_SetLook)));
            m_nview.Register<long>("VNPC_SendAway", RpcAuth.Own(new Action<long, long>(RPC_SendAway)));
            m_nview.Register<long, int, string>("VNPC_GearPin", RpcAuth.Own<int, string>(new Action<long, long, int, string>(RPC_GearPin)));

            // Appearance is rolled only on the owner, which writes it to the ZDO. Other peers read
            // it from there, and InitKey inside InitAppearance stops a reload from rolling again.
            if (m_nview.IsOwner())
            {
                InitAppearance();
                InitLook();
            }
            // Runs on every valid peer, not only the owner, so the cached fields and the s_downed
            // set are filled before the first Update.
            RefreshCache();
        }

        private void Start()
        {
            // Only the owner writes the level and the max health.
            if (m_nview.IsValid() && m_nview.IsOwner())
            {
                // This clamps the Humanoid's star level. It is separate from the NPC level that
                // GetLevel reads from LevelKey, and that NPC level is what the health formula
                // uses.
                if (!ModCompat.StarsAllowed(m_character) && m_character.GetLevel() > 1)
                {
                    m_character.SetLevel(1);
                }
                UpdateMaxHealth();
            }
        }

        /// <summary>
        /// Max health is the tier base times the level growth times several factor methods, plus a
        /// flat epic bonus. Example: HealthPerLevel 0.1 at level 3 gives 1 + 0.1 * 2 = 1.2; a tier
        /// base of 100 with every other factor at 1 and a bonus of 0 gives 120.
        /// </summary>
        private void UpdateMaxHealth()
        {
            float health = OutlawHealthFactor() * Tiers.MaxHealth(GetTier()) * (1f + Plugin.HealthPerLevel.Value * (GetLevel() - 1)) * SleepFactor() * TraitHealthFactor() * LoyaltyFactor() * RoleHealthFactor() * PrestigeFactor() + EpicHealthBonus();
            // The value is written only when it differs by more than 0.1, so repeated calls with
            // an unchanged result do not call SetMaxHealth again.
            if (Mathf.Abs(m_character.GetMaxHealth() - health) > 0.1f)
            {
                m_character.SetMaxHealth(health);
            }
        }

        /// <summary>
        /// Recomputes health for each NPC this peer owns. ToList snapshots All before the loop, and
        /// the null checks skip destroyed Unity objects that are still listed.
        /// </summary>
        internal static void RefreshMaxHealthAll()
        {
            foreach (VikingNpc npc in All.ToList())
            {
                if (npc != null && npc.m_nview != null && npc.m_nview.IsValid() && npc.m_nview.IsOwner())
                {
                    npc.UpdateMaxHealth();
                }
            }
        }

        private void OnDestroy()
        {
            // Undoes state the NPC set up during play and drops it from the static sets.
            // m_character is checked because GetComponent in Awake can return null.
            RestoreShipCollisions();
            DestroyGlow();
            ReleaseChairClaim();
            if (m_character != null)
            {
                s_byCharacter.Remove(m_character);
                s_downed.Remove(m_character);
                s_sneaking.Remove(m_character);
            }
        }

        // --- state accessors ---
        public int GetTier()
        {
            // Reads as 0 when the view is invalid or no tier has been stored.
            return m_nview.IsValid() ? Zdo.GetInt(TierKey, 0) : 0;
        }

        /// <summary>
        /// The trait factor is applied before rounding: a tier cost of 50 with a factor of 1.15
        /// gives 57.5, which Mathf.RoundToInt rounds to 58.
        /// </summary>
        public int GetHireCost() => Mathf.RoundToInt(Tiers.HireCost(GetTier()) * TraitCostFactor());

        public long GetOwnerId()
        {
            return m_nview.IsValid() ? Zdo.GetLong(OwnerIdKey, 0L) : 0L;
        }

        public bool IsHired()
        {
            // An owner id of 0 means not hired. That covers an unset key and an invalid view.
            return GetOwnerId() != 0L;
        }

        public bool IsHostile()
        {
            // HostileToKey holds an id; any non-zero value counts as hostile.
            return m_nview.IsValid() && Zdo.GetLong(HostileToKey, 0L) != 0L;
        }

        public bool IsDowned()
        {
            return m_nview.IsValid() && Zdo.GetBool(DownedKey, false);
        }

        public bool IsPortalPending()
        {
            return m_nview.IsValid() && Zdo.GetBool(PortalPendingKey, false);
        }

        public int GetDebt()
        {
            return m_nview.IsValid() ? Zdo.GetInt(DebtKey, 0) : 0;
        }

        public int GetLevel()
        {
            // Stored values below 1 read as 1, so the (level - 1) terms in the health and damage
            // formulas are never negative.
            return m_nview.IsValid() ? Mathf.Max(1, Zdo.GetInt(LevelKey, 1)) : 1;
        }

        /// <summary>
        /// Returns the field copied by RefreshCache, so it can lag the ZDO by up to 0.2 s.
        /// </summary>
        public bool IsBountyHunter() => m_bountyCache;

        // True while the NPC is talking, waiting at a portal, asleep, emoting,
        // sitting exhausted, seated, aboard, or while his backpack is open.
        public bool IsBusy() => IsTalking() || IsPortalPending() || IsSleeping() || IsEmoting() || IsSittingExhausted() || IsSeated() || m_aboard || (m_backpack != null && m_backpack.IsInUse());

        /// <summary>
        /// The XP needed grows linearly with level: with XpPerLevel at 100, level 3 needs 300 to
        /// reach level 4.
        /// </summary>
        public static int XpForNextLevel(int level) => Plugin.XpPerLevel.Value * level;

        public bool IsOwnedBy(Player player)
        {
            return player != null && GetOwnerId() == player.GetPlayerID();
        }

        public bool IsFollowing(Player player)
        {
            // Matched by player name rather than id, because FollowKey stores a name.
            return player != null && IsHired() && Zdo.GetString(FollowKey, "") == player.GetPlayerName();
        }

        /// <summary>
        /// CheatedByKey holds comma-separated player ids written in invariant culture.
        /// Array.IndexOf compares whole elements, so id 12 does not match an entry of 123.
        /// </summary>
        public bool WasCheatedBy(Player player)
        {
            string id = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            return Array.IndexOf(Zdo.GetString(CheatedByKey, "").Split(','), id) >= 0;
        }

        public bool HasVouchedFor(Player player)
        {
            string id = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            // Uses the same id-list format as WasCheatedBy, read from VouchedKey.
            return Array.IndexOf(Zdo.GetString(VouchedKey, "").Split(','), id) >= 0;
        }

        public string GetDisplayName()
        {
            // Resolved per use: a rename shows at once, and a localisation change
            // re-resolves the name instead of showing a stale string.
            string token = m_nview.IsValid() ? GetNameToken() : m_character.m_name;
            // The cache key joins the token and the selected language, so Localize runs again only
            // when one of them changes.
            string key = token + "@" + Localization.instance.GetSelectedLanguage();
            if (key != m_displayToken)
            {
                m_displayToken = key;
                m_displayName = Localization.instance.Localize(token);
            }
            return m_displayName;
        }

        internal string GetNameToken()
        {
            string custom = Zdo.GetString(NameKey, "");
            // An empty custom name falls back to the prefab's m_name token.
            return string.IsNullOrEmpty(custom) ? m_character.m_name : custom;
        }

        public float GetPowerMultiplier()
        {
            // Only hostile NPCs that are not bounty hunters get HostileMultiplier. Both checks use
            // fields that RefreshCache fills.
            if (m_hostileToCache == 0L || m_bountyCache)
            {
                return 1f;
            }
            return Plugin.HostileMultiplier.Value;
        }

        /// <summary>
        /// A product of factor methods. The level term works as in UpdateMaxHealth: DamagePerLevel
        /// 0.05 at level 5 gives 1 + 0.05 * 4 = 1.2.
        /// </summary>
        public float GetDamageMultiplier() => OutlawDamageFactor() * GetPowerMultiplier() * (1f + Plugin.DamagePerLevel.Value * (GetLevel() - 1)) * SleepFactor() * TraitDamageFactor() * LoyaltyFactor() * RelationDamageFactor() * RoleDamageDealtFactor();

        public float GetArmor()
        {
            // Sums ArmorValue over every equipped item, shields included.
            float total = 0f;
            foreach (ItemDrop.ItemData item in m_character.GetInventory().GetEquippedItems())
            {
                total += ArmorValue(item);
            }
            return total;
        }

        /// <summary>
        /// Per-item armor is the base armor, plus m_armorPerLevel for each quality step above 1,
        /// plus a world-level bonus when a Game instance exists, all scaled by
        /// EpicLootCompat.ArmorFactor. Example: base 10, 2 per level, quality 3, world level 0 and
        /// factor 1 give 10 + 2 * 2 = 14.
        /// </summary>
        private static float ArmorValue(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            float bonus = Game.instance != null ? item.m_worldLevel * Game.instance.m_worldLevelGearBaseAC : 0f;
            return (item.m_shared.m_armor + Mathf.Max(0, item.m_quality - 1) * item.m_shared.m_armorPerLevel + bonus) * EpicLootCompat.ArmorFactor(item);
        }

        /// <summary>
        /// Copies ZDO values that hot paths read into fields. It calls Add or Remove on every
        /// refresh, so s_downed follows DownedKey in both directions.
        /// </summary>
        private void RefreshCache()
        {
            m_ownerIdCache = Zdo.GetLong(OwnerIdKey, 0L);
            m_hostileToCache = Zdo.GetLong(HostileToKey, 0L);
            m_bountyCache = Zdo.GetBool(BountyKey, false);
            m_modeCache = ReadMode();
            if (Zdo.GetBool(DownedKey, false))
            {
                s_downed.Add(m_character);
            }
            else
            {
                s_downed.Remove(m_character);
            }
        }

        /// <summary>
        /// Network time in ticks, the unit Update compares against LeaveAtKey and DebtDeadlineKey.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;
        /// <summary>
        /// Falls back to 1800 s when there is no EnvMan instance.
        /// </summary>
        private static double DayLengthSeconds => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;

        private void InitAppearance()
        {
            // InitKey is set at the very end, so name, tier, look and roles are rolled once per
            // ZDO and kept on later loads.
            if (Zdo.GetBool(InitKey, false))
            {
                return;
            }
            // FemaleShare is a percentage: at 30, Random.value * 100 falls below it in about 30%
            // of spawns. Model index 1 is used for female and 0 for male.
            bool female = UnityEngine.Random.value * 100f < Plugin.FemaleShare.Value;
            m_visEquipment.SetModel(female ? 1 : 0);

            // Hair prefabs are looked up as Hair1 to HairN. Random.Range with ints excludes its
            // maximum, so variants + 1 picks from 1 to N. With zero variants the hair is left
            // unset.
            int variants = CountVariants("Hair", ref s_hairCount);
            if (variants > 0)
            {
                m_visEquipment.SetHairItem(("Hair" + UnityEngine.Random.Range(1, variants + 1)).GetStableHashCode());
            }
            RollLook(female);

            Zdo.Set(NameKey, Names.Random(female));
            // The tier is taken from the spawn position.
            Zdo.Set(TierKey, Tiers.AtPosition(transform.position));
            // The trader role is rolled only when the Traders module is on, as a percentage
            // chance.
            if (VikingModules.Traders && UnityEngine.Random.value * 100f < Plugin.TraderChance.Value)
            {
                Zdo.Set(TraderKey, true);
            }
            if (VikingModules.World)
            {
                MaybeMakeHermit(female);
                MaybeMakeSmith();
            }
            Zdo.Set(InitKey, true);
        }

        /// <summary>
        /// Counts consecutive prefabs prefix1, prefix2 and so on, stopping at the first gap, and
        /// keeps the result in the caller's static through ref so the scan runs once. A negative
        /// cache means not yet counted: if ObjectDB is not ready it stays negative and 0 is
        /// returned, so a later call scans again.
        /// </summary>
        private static int CountVariants(string prefix, ref int cache)
        {
            if (cache < 0 && ObjectDB.instance != null)
            {
                int count = 0;
                while (ObjectDB.instance.GetItemPrefab(prefix + (count + 1)) != null)
                {
                    count++;
                }
                cache = count;
            }
            return Math.Max(cache, 0);
        }

        public void CopyAppearanceTo(VisEquipment target)
        {
            // Copies model, skin and hair colours, and hair and beard items from the ZDO onto
            // another VisEquipment. A missing colour defaults to Vector3.one.
            if (target == null || !m_nview.IsValid())
            {
                return;
            }
            target.SetModel(m_visEquipment.GetModelIndex());
            target.SetSkinColor(Zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            target.SetHairColor(Zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            target.SetHairItem(Zdo.GetInt(ZDOVars.s_hairItem, 0));
            target.SetBeardItem(Zdo.GetInt(ZDOVars.s_beardItem, 0));
        }

        private void Update()
        {
            if (!m_nview.IsValid())
            {
                return;
            }

            // fifth is true at most once every 0.2 s. The same flag later gates the owner-only
            // lava and sneak checks, so they share that cadence.
            bool fifth = Time.time >= m_fifthAt;
            if (fifth)
            {
                m_fifthAt = Time.time + 0.2f;
                RefreshCache();
                UpdateWoundAlert();
                UpdateArmorTint();
            }
            // These visual updates run every frame on every valid peer.
            UpdateHealerGlow();
            UpdateWarPaint();

            UpdateVisualLod();

            UpdateBodyScale();

            // When the CLLC compatibility is present, its effects are cleared at most every 5 s.
            if (ModCompat.HasCllc && Time.time >= m_compatAt)
            {
                m_compatAt = Time.time + 5f;
                ModCompat.ClearCllcEffects(m_nview, transform);
            }

            // Non-owners stop here. Clearing m_wasOwner makes UpdateGear reset the seat animation
            // and rebuild gear once this peer becomes owner again.
            if (!m_nview.IsOwner())
            {
                m_wasOwner = false;
                return;
            }
            UpdateLoopingAttack();
            if (fifth)
            {
                UpdateLavaSafety();
            }

            // While waiting at a portal exit, only the hold runs this frame.
            if (IsPortalPending())
            {
                HoldAtPortalExit();
                return;
            }

            // Sleeping and guest sleeping exclude each other. Seat and ship holds are checked on
            // their own and can run in the same frame.
            if (IsSleeping())
            {
                HoldInBed();
            }
            else if (IsGuestSleeping())
            {
                HoldGuestBed();
            }
            if (IsSeated())
            {
                HoldSeat();
            }
            if (m_aboard)
            {
                HoldAboard();
                DriveSeaCombat();
            }
            UpdateEmotes();
            EnsureCanWalk();
            UpdateLookOutfit();
            UpdateTickSwat();

            if (DefenseEnabled)
            {
                UpdateDefense();
            }
            if (fifth)
            {
                UpdateSneak();
            }

            // Everything below is the think step, which runs only when the timer has run out.
            m_updateTimer -= Time.deltaTime;
            if (m_updateTimer > 0f)
            {
                return;
            }
            // Home-mode or resident NPCs start from WorkerThinkSeconds and others from 0.5 s.
            // NetSaver with nobody within 80 m sets exactly 2 s, replacing the earlier value; the
            // other checks only raise the interval.
            m_updateTimer = (m_modeCache == VikingMode.Home || IsNpcResident()) ? Performance.WorkerThinkSeconds : 0.5f;
            if (KeepLoaded.Active && KeepLoaded.InAloneArea(transform.position))
            {
                m_updateTimer = Mathf.Max(m_updateTimer, 1f);
            }

            // The stride tick in seconds: its own interval, so a far worker
            // advances at the same speed as a near one. Clamped against a long
            // pause and against the tick ten times a second.
            TickSeconds = m_lastTickAt < 0f ? 0.5f : Mathf.Clamp(Time.time - m_lastTickAt, 0.1f, 3f);
            // With the clamp above, a 5 s gap counts as 3 s and a 0.05 s gap as 0.1 s; the first
            // think uses 0.5 s because m_lastTickAt starts negative.
            m_lastTickAt = Time.time;
            if (Plugin.NetSaver.Value && !KeepLoaded.SomeoneNear(transform.position, 80f))
            {
                m_updateTimer = 2f;
            }
            else if (!KeepLoaded.SomeoneNear(transform.position, 40f))
            {
                m_updateTimer = Mathf.Max(m_updateTimer, Performance.FarThinkSeconds);
            }
            float farThrottle = Plugin.FarNpcThrottleDistance.Value;
            // A FarNpcThrottleDistance of zero or less turns this throttle off.
            if (farThrottle > 0f && !KeepLoaded.SomeoneNear(transform.position, farThrottle))
            {
                m_updateTimer = Mathf.Max(m_updateTimer, 1f);
            }
            EnsureUid();

            // A leave time of 0 means none. An unhired NPC is destroyed once network time reaches
            // its leave time; a hired one stays.
            long leaveAt = Zdo.GetLong(LeaveAtKey, 0L);
            if (leaveAt != 0L && Now >= leaveAt && !IsHired())
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            UpdateGear();
            UpdateTraits();
            UpdateMedicine();
            UpdateFightCollisions();

            // While hired, the home link is refreshed at most every 3 s.
            if (IsHired() && Time.time >= m_relinkAt)
            {
                m_relinkAt = Time.time + 3f;
                RelinkHome();
            }

            UpdateFreeholderFeud();

            // Downed, hostile and settled trader are checked in this order and each returns, so a
            // downed hostile NPC runs only UpdateDowned.
            if (IsDowned())
            {
                UpdateDowned();
                return;
            }
            if (IsHostile())
            {
                UpdateHostile();
                return;
            }
            if (IsSettledTrader())
            {
                UpdateSettledTrader();
                return;
            }

            if (IsHired())
            {
                if (!m_character.IsTamed())
                {
                    m_character.SetTamed(true); // never attack the hirer
                }
                // Debt past its deadline turns the NPC hostile and ends this think. A missing
                // deadline reads as 0, so any debt without one triggers at once.
                if (GetDebt() > 0 && Now >= Zdo.GetLong(DebtDeadlineKey, 0L))
                {
                    TurnHostile();
                    return;
                }
                UpdateOrders();
                UpdateFieldWork();
                UpdateWorkerAlarm();
                UpdatePreySightings();
                UpdateShip();
                UpdateAssault();
                UpdateRaid();
                UpdateCowardice();
                UpdatePortalFlag();
                UpdateSleep();
                // UpdateHome runs only when UpdateCompanionRest returns false.
                if (!UpdateCompanionRest())
                {
                    UpdateHome();
                }
                UpdateNeeds();
                UpdateRelations();
                UpdateCombatRole();
                UpdateSeat();
                UpdateWorkShield();
                UpdateMinerIdle();
                UpdateLoneGuard();
                UpdateCharacter();
                // With no work, field work, guard patrol or companion errand active, a held tool
                // or a leftover task is stopped; Drink and Sit tasks are left to finish.
                if (!IsWorking() && !IsFieldWorking() && !IsGuardPatrolTask() && !IsCompanionErrand())
                {
                    if (m_workTool != null || (m_task != null && m_task.Kind != TaskKind.Drink && m_task.Kind != TaskKind.Sit))
                    {
                        StopWork();
                    }
                }
                UpdateFollow();
            }
            else
            {
                UpdateWanderer();
            }
        }

        private void UpdateFollow()
        {
            // Keeps the AI follow target in line with the name in FollowKey. It is skipped during
            // an assault, sleep, Relax mode or base rest.
            if (m_assault || IsSleeping() || m_modeCache == VikingMode.Relax || m_baseRest)
            {
                return;
            }
            string name = Zdo.GetString(FollowKey, "");
            GameObject target = m_ai.GetFollowTarget();

            // An empty name clears any follow target and pins the NPC in place.
            if (string.IsNullOrEmpty(name))
            {
                if (target != null)
                {
                    m_ai.SetFollowTarget(null);
                    m_ai.SetPatrolPoint();
                }
                return;
            }

            // When no target is loaded, the owner is searched by name each think.
            // m_waitingForOwner makes SetPatrolPoint run once per absence rather than every think.
            if (target == null)
            {
                Player owner = FindPlayerByName(name);
                if (owner != null)
                {
                    m_ai.ResetPatrolPoint();
                    m_ai.SetFollowTarget(owner.gameObject);
                    m_waitingForOwner = false;
                }
                else if (!m_waitingForOwner)
                {
                    // Owner is offline: stand still instead of Patroling around.
                    m_ai.SetPatrolPoint();
                    m_waitingForOwner = true;
                }
                return;
            }

            float leash = Plugin.LeashDistance.Value;
            Player player = target.GetComponent<Player>();
            // A leash of zero or less turns off catch-up teleports, and targets that are not
            // players are ignored.
            if (player == null || leash <= 0f)
            {
                return;
            }

            // While the owner rides, the leash is shorter and the NPC is placed
            // further behind him, on solid ground.
            bool riding = player.IsRiding();
            if (riding)
            {
                leash = Mathf.Min(leash, 30f);
            }
            // The NPC teleports only when it is beyond the leash, CanTeleportTo allows it, and no
            // portal-refusal window is active.
            if (Vector3.Distance(player.transform.position, transform.position) <= leash || !CanTeleportTo(player) || Time.time <= m_portalRefusedUntil)
            {
                return;
            }

            // The random argument spreads arrivals between -1.5 and 1.5; the last argument is -4.5
            // while riding instead of -1.5.
            Vector3 away = PointNear(player.transform.position, player.transform.rotation, UnityEngine.Random.Range(-1.5f, 1.5f), riding ? -4.5f : -1.5f);
            if (riding)
            {
                // While riding, the height is snapped to solid ground plus 0.3 so the NPC does not
                // land inside terrain.
                away.y = ZoneSystem.instance.GetSolidHeight(away) + 0.3f;
            }
            MoveTo(away);
        }

        // --- regional gear quality ---
        private static bool IsGear(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            // Items whose skill type casts to 12 are excluded even if they are weapons. Otherwise
            // weapons, ArmorSlots types, shields and ammo count as gear.
            if ((int)item.m_shared.m_skillType == 12)
            {
                return false;
            }
            return item.IsWeapon()
                || System.Array.IndexOf(ArmorSlots, t) >= 0
                || t == ItemDrop.ItemData.ItemType.Shield
                || t == ItemDrop.ItemData.ItemType.Ammo;
        }

        // --- equipment upkeep ---
        private void UpdateGear()
        {
            // m_wasOwner is false on the first owner think after an ownership change, so the seat
            // animation is reset unless the NPC is seated.
            if (!m_wasOwner && !IsSeated())
            {
                ResetSeatAnimation(); // after an ownership change
            }
            EnforceHands();

            // Gear is rebuilt when ownership has just arrived here or the signature has changed.
            string signature = GetGearSignature();
            if (m_wasOwner && signature == m_gearSignature)
            {
                return;
            }
            if (m_character.InAttack())
            {
                return; // a swing wins - try again as soon as it finishes
            }
            m_wasOwner = true;
            // A failed rebuild raises the retry count and leaves the signature null, so the next
            // think tries again. After more than five failures in a row the signature is stored
            // anyway, which stops retries until the gear or pins change. A success resets the
            // count.
            bool applied = RebuildGear();
            m_gearRetries = applied ? 0 : m_gearRetries + 1;
            m_gearSignature = applied || m_gearRetries > 5 ? signature : null;
        }

        // Both hands full while one holds a bow or a two-handed weapon: one of
        // them is put away. Archers, healers and mages keep the bow. Nothing
        // changes in the middle of a swing.
        private void EnforceHands()
        {
            if (m_character.InAttack())
            {
                return;
            }
            ItemDrop.ItemData left = s_leftItem(m_character);
            ItemDrop.ItemData right = s_rightItem(m_character);
            if (left == null || right == null)
            {
                return;
            }
            // Left counts as ranged for a bow or TwoHandedWeaponLeft; right matters only when it
            // is a TwoHandedWeapon.
            bool leftRanged = left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            bool rightMelee = right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            if (!leftRanged && !rightMelee)
            {
                return;
            }
            bool archerish = GetCombatRole() == CombatRole.Archer || GetCombatRole() == CombatRole.Healer || GetCombatRole() == CombatRole.Mage;
            // A ranged left with a one-hand right keeps the bow. A ranged left with a two-handed
            // right keeps the bow for archer, healer or mage roles and the two-hander for the
            // rest. A non-ranged left with a two-handed right keeps the two-hander.
            bool returnBow = leftRanged && (archerish || !rightMelee);
            m_character.UnequipItem(returnBow ? right : left, false);
        }

        private string GetGearSignature()
        {
            if (m_backpack == null || m_backpack.GetInventory() == null)
            {
                return "";
            }
            // Each gear item becomes prefab:quality, sorted ordinally so inventory order does not
            // matter. Example: A:2, B:1 in either order gives "A:2,B:1", followed by the pin
            // entries.
            List<string> entries = new List<string>();
            foreach (ItemDrop.ItemData item in m_backpack.GetInventory().GetAllItems())
            {
                if (IsGear(item))
                {
                    entries.Add((item.m_dropPrefab != null ? item.m_dropPrefab.name : "?") + ":" + item.m_quality);
                }
            }
            entries.Sort(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData.ItemType slot in GearSlots)
            {
                // Pins are part of the signature, so changing a pin forces a rebuild even when the
                // items are unchanged.
                entries.Add("pin" + (int)slot + "=" + Zdo.GetString(GearPinKey(slot), ""));
            }
            entries.Add("pinw=" + Zdo.GetString(GearPinKey(ItemDrop.ItemData.ItemType.OneHandedWeapon), ""));
            return string.Join(",", entries);
        }

        /// <summary>
        /// One ZDO key per slot, hashed from a prefix and the slot enum's int value.
        /// </summary>
        internal static int GearPinKey(ItemDrop.ItemData.ItemType slot) => ("vnpc_gear_pin_" + (int)slot).GetStableHashCode();
        internal static int GearGivenKey(ItemDrop.ItemData.ItemType slot) => ("vnpc_gear_given_" + (int)slot).GetStableHashCode();

        private static float SlotScore(ItemDrop.ItemData item)
        {
            // Shields are ranked by block power and everything else by ArmorValue.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? item.m_shared.m_blockPower : ArmorValue(item);
        }

        private ItemDrop.ItemData ChooseForSlot(Inventory gear, ItemDrop.ItemData.ItemType slot, HashSet<ItemDrop.ItemData> given)
        {
            // The slot's items are split into those in given and the rest, and each group's best
            // is found by SlotScore. PinKit prefers the non-given best; a prefab-name pin picks a
            // given item of that prefab. Otherwise the given best is used, then the other one, and
            // null if the slot is empty.
            List<ItemDrop.ItemData> items = gear.GetAllItems().Where(item => item.m_shared.m_itemType == slot).ToList();
            ItemDrop.ItemData craftedBest = items.Where(given.Contains).OrderByDescending(SlotScore).FirstOrDefault();
            ItemDrop.ItemData purchasedBest = items.Where(item => !given.Contains(item)).OrderByDescending(SlotScore).FirstOrDefault();
            string pin = Zdo.GetString(GearPinKey(slot), "");
            if (pin == PinKit)
            {
                return purchasedBest ?? craftedBest;
            }
            if (!string.IsNullOrEmpty(pin))
            {
                ItemDrop.ItemData pinned = items.FirstOrDefault(item => given.Contains(item) && item.m_dropPrefab != null && item.m_dropPrefab.name == pin);
                if (pinned != null)
                {
                    return pinned;
                }
            }
            return craftedBest ?? purchasedBest;
        }

        internal void RequestGearPin(ItemDrop.ItemData.ItemType slot, string pin)
        {
            if (Player.m_localPlayer != null && m_nview.IsValid())
            {
                // Sends the local player id; the owning peer checks it against the hirer.
                m_nview.InvokeRPC("VNPC_GearPin", Player.m_localPlayer.GetPlayerID(), (int)slot, pin ?? "");
            }
        }

        private void RPC_GearPin(long sender, long playerId, int slot, string pin)
        {
            // Only the owning peer applies the pin, and only for the hirer's id. A null pin is
            // stored as empty, and clearing the signature forces a gear rebuild on the next think.
            if (!m_nview.IsOwner() || GetOwnerId() != playerId)
            {
                return;
            }
            Zdo.Set(GearPinKey((ItemDrop.ItemData.ItemType)slot), pin ?? "");
            m_gearSignature = null;
        }
    }
}
