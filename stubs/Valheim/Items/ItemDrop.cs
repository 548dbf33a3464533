// Stand-in for the game itself: ItemDrop (an item lying in the world, and the item prefab's data), ItemDrop.ItemData and its SharedData.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one item stack both as prefab data and as a world object. ItemData carries per-stack
/// fields over a SharedData object that Clone leaves shared between copies. An ItemDrop in the
/// world copies stack, quality, durability and variant to and from its ZDO under hashed keys.
/// DropItem instantiates the item's prefab, searching ObjectDB by shared name if none is set, puts
/// a cloned, unequipped ItemData into it and saves that to the ZDO.
/// </summary>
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

        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";

            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];

            public string m_description = "";
            public int m_maxStackSize = 1;

            public int m_maxQuality = 1;

            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;

            public int m_variants;

            public PieceTable m_buildPieces;

            public StatusEffect m_equipStatusEffect;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;

            public float m_blockPower = 10f;

            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;

            public bool m_useDurability;

            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;

            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;

            public AiTarget m_aiTargetType;

            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";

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

        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return (m_shared.m_weight + m_shared.m_scaleWeightByQuality * (m_quality - 1) * m_shared.m_weight) * stack;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0) return null;
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackKey = "stack".GetStableHashCode();
    private static readonly int s_qualityKey = "quality".GetStableHashCode();
    private static readonly int s_durabilityKey = "durability".GetStableHashCode();
    private static readonly int s_variantKey = "variant".GetStableHashCode();

    public bool m_autoPickup = true;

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
