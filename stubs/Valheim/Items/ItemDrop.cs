// Stand-in for the game itself: ItemDrop (an item lying in the world, and the item prefab's data), ItemDrop.ItemData and its SharedData.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24,
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow,
            Knives, Staves, Greatsword, MagicItem, DualAxes, Feaster, Scythe,
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }

        public enum AccessoryType { Hair, Beard }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos = Vector2Int.zero;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_eitrRegenModifier;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModifier> m_damageModifiers = new List<HitData.DamageModifier>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tameOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTier;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public float m_aiWhenFlyingAltitudeMin;
            public float m_aiWhenFlyingAltitudeMax = 999999f;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public AiTarget m_aiTargetType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();

        [NonSerialized] public long m_crafterID;
        [NonSerialized] public string m_crafterName = "";
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public Vector2i m_gridPos = new Vector2i(0, 0);
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public float m_lastAttackTime;
        [NonSerialized] public GameObject m_lastProjectile;

        /// <summary>A copy sharing the shared data (as in the game) with its own fields.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest:
                case ItemType.Ammo: case ItemType.Legs: case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Tool: case ItemType.Attach_Atgeir: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch: case ItemType.Attach_Atgeir:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Attach_Atgeir;

        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return (m_shared.m_weight + m_shared.m_scaleWeightByQuality * (m_quality - 1) * m_shared.m_weight) * stack;
        }

        public float GetNonStackedWeight() => GetWeight(1);

        public int GetValue() => m_shared.m_value * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max > 0f ? Mathf.Clamp01(m_durability / max) : 1f;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0) return null;
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            string text = item.m_shared.m_description + "\n$item_weight: " + item.GetWeight(stackOverride).ToString("0.0");
            if (item.m_shared.m_value > 0) text += "\n$item_value: " + item.GetValue();
            return text;
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackKey = "stack".GetStableHashCode();
    private static readonly int s_qualityKey = "quality".GetStableHashCode();
    private static readonly int s_durabilityKey = "durability".GetStableHashCode();
    private static readonly int s_variantKey = "variant".GetStableHashCode();

    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    /// <summary>Stack, quality and durability of an item in the world live in its ZDO.</summary>
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(zdo.GetInt(s_stackKey, m_itemData.m_stack), Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_quality = zdo.GetInt(s_qualityKey, m_itemData.m_quality);
        m_itemData.m_durability = zdo.GetFloat(s_durabilityKey, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(s_variantKey, m_itemData.m_variant);
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stackKey, m_itemData.m_stack);
        zdo.Set(s_qualityKey, m_itemData.m_quality);
        zdo.Set(s_durabilityKey, m_itemData.m_durability);
        zdo.Set(s_variantKey, m_itemData.m_variant);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;

    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1) return false;
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public void Pickup(Humanoid character)
    {
        if (m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Drops an item into the world as a copy of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null) prefab = FindPrefab(item);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    internal static GameObject FindPrefab(ItemData item)
    {
        if (ObjectDB.instance == null) return null;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name) return go;
        }
        return null;
    }

    public static void OnCreateNew(GameObject go) { }

    public static void OnCreateNew(ItemDrop item) { }

    public string GetHoverText()
    {
        string text = Localization.instance.Localize(m_itemData.m_shared.m_name);
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        return character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}
