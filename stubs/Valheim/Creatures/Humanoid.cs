// Stand-in for the game itself: Humanoid (inventory, equipment slots shown through VisEquipment, attacks, picking up).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    private static readonly int s_defaultGivenKey = "vanilla_default_items_given".GetStableHashCode();

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public string m_beardItem = "";
    public string m_hairItem = "";
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_lastCombatTimer = 999f;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    public ItemDrop.ItemData RightItem => m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    protected override void Start()
    {
        base.Start();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()
            && !m_nview.GetZDO().GetBool(s_defaultGivenKey, false))
        {
            m_nview.GetZDO().Set(s_defaultGivenKey, true);
            GiveDefaultItems();
        }
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.fixedDeltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
        m_lastCombatTimer += Time.fixedDeltaTime;
    }

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in GetEquipedItems())
            if (!m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    public override Inventory GetInventory() => m_inventory;

    // ---------- equipment ----------

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null) return;
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && item.IsEquipable() && !IsItemEquiped(item)) EquipItem(item, false);
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        if (!m_inventory.AddItem(item)) return null;
        if (autoequip && item.IsEquipable()) EquipItem(item, false);
        return item;
    }

    public List<ItemDrop.ItemData> GetEquipedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) items.Add(item);
        return items;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item
            || m_hiddenLeftItem == item || m_hiddenRightItem == item;
    }

    /// <summary>Equips an item into its slot; two-handed frees both hands.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch && m_leftItem == null)
                {
                    if (m_leftItem != null) UnequipItem(m_leftItem, false);
                    m_leftItem = item;
                }
                else
                {
                    UnequipItem(m_rightItem, false);
                    if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (this is Player player && item.m_shared.m_buildPieces != null) player.SetBuildPieces(item.m_shared.m_buildPieces);
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity);
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        item.m_equipped = false;
        if (this is Player player && item.m_shared.m_buildPieces != null && player.GetBuildPieces() == item.m_shared.m_buildPieces)
            player.SetBuildPieces(null);
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in GetEquipedItems()) UnequipItem(item, false);
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    protected ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return GetCurrentWeapon();
    }

    public override ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return m_rightItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public override bool IsTeleportable() => m_inventory.IsTeleportable();

    /// <summary>Picks the best weapon in the inventory (highest damage).</summary>
    public ItemDrop.ItemData EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) continue;
            if (best == null || item.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage()) best = item;
        }
        if (best != null && !IsItemEquiped(best)) EquipItem(best, false);
        return best ?? GetCurrentWeapon();
    }

    /// <summary>Shows what is equipped through VisEquipment.</summary>
    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_variant ?? 0);
            visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
            visEq.SetLeftBackItem(m_hiddenLeftItem != null && m_hiddenLeftItem.m_dropPrefab != null ? m_hiddenLeftItem.m_dropPrefab.name : "", m_hiddenLeftItem?.m_variant ?? 0);
            visEq.SetRightBackItem(m_hiddenRightItem != null && m_hiddenRightItem.m_dropPrefab != null ? m_hiddenRightItem.m_dropPrefab.name : "");
        }
        visEq.SetChestItem(m_chestItem != null && m_chestItem.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        visEq.SetLegItem(m_legItem != null && m_legItem.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        visEq.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
        visEq.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        visEq.SetBeardItem(m_beardItem);
        visEq.SetHairItem(m_hairItem);
    }

    // ---------- attack ----------

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Starts an attack with the current weapon; the hit itself lands in later frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None && template.m_attackAnimation == "") return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, GetComponent<CharacterAnimEvent>(), m_visEquipment, weapon, null, 0f, 1f)) return false;
        attack.SetTarget(target);
        if (target != null)
        {
            Vector3 dir = target.transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.001f) SetLookDir(dir);
        }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    // ---------- items ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && ConsumeItem(inventory, item))
        {
            m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        }
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        // Food heals a tenth of its food value at once here, whereas in the game eaten food raises
        // the player's health and stamina limits for a time.
        if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_food * 0.1f);
        inventory.RemoveOneItem(item);
        return true;
    }

    /// <summary>Picks up an item lying in the world into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null || IsDead()) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        if (m_inventory.ContainsItem(drop.m_itemData)) return false;
        if (!drop.RemoveOne() && !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.m_itemData.m_dropPrefab != null ? drop.m_itemData.m_dropPrefab : ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.AddItem(item)) return false;
        item.m_pickedUp = true;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (IsPlayer() && this == Player.m_localPlayer) ((Player)this).Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && item.IsEquipable() && GetCurrentWeapon() == (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null) && item.IsWeapon())
            EquipItem(item);
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, dropped.m_stack);
        ItemDrop.DropItem(dropped, 0, transform.position + transform.forward + Vector3.up, transform.rotation);
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return true;
    }
}
