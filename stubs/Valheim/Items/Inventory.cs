// Stand-in for the game itself: Inventory (a grid of item stacks that really holds, adds, removes, counts and weighs items, and
// saves to / loads from a ZPackage).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds items as a list, each with a grid position on an m_width by m_height grid. Adding first
/// tops up stacks with the same name and quality, then fills empty slots. Every Changed call
/// recomputes the total weight and fires m_onChanged. Save and Load write and read one flat
/// ZPackage record per item, and Load skips any record whose prefab name is not found in ObjectDB.
/// </summary>
public class Inventory
{
    private const int Version = 106;

    public Action m_onChanged;

    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;

    // ---------- reading ----------

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_equipped) items.Add(item);
        return items;
    }

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    /// <summary>How many pieces with this name (token, like "$item_coins"); quality -1 means any.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool match = isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name;
            if (match && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>
    /// matchPrefabName is ignored in this stub, unlike the game, which also requires the item's
    /// drop prefab name to match when it is given.
    /// </summary>
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && item.m_shared.m_ammoType == ammoName) return item;
        return null;
    }

    public float GetTotalWeight() => m_totalWeight;

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || IsTeleportable();

    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    // ---------- adding ----------

    private Vector2i FindEmptySlot(bool topFirst = true)
    {
        // topFirst is ignored in this stub, so the search always runs from the top row. In the
        // game, false searches from the bottom row up.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// worldLevel is ignored in this stub, so stacks of different world levels merge. The game only
    /// stacks items with the same world level.
    /// </summary>
    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    private int FindFreeStackSpace(string name, int quality)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality) space += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    /// <summary>Whether the stack (or stack pieces) fits: into free room of stacks of the same item and into empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int free = FindFreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * maxStack;
        return free >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds an item: first tops up stacks of the same item, the rest goes to empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        if (!CanAddItem(item)) return false;
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (maxStack > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData stackItem = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stackItem == null) break;
                int move = Mathf.Min(item.m_stack, maxStack - stackItem.m_stack);
                stackItem.m_stack += move;
                item.m_stack -= move;
            }
        }
        bool placedOriginal = false;
        while (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) break;
            ItemDrop.ItemData piece;
            if (item.m_stack <= maxStack && !placedOriginal)
            {
                piece = item;
                placedOriginal = true;
            }
            else
            {
                piece = item.Clone();
                piece.m_stack = Mathf.Min(item.m_stack, maxStack);
            }
            piece.m_gridPos = slot;
            m_inventory.Add(piece);
            if (piece == item) break;
            item.m_stack -= piece.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality
                || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        return AddItem(copy, new Vector2i(x, y));
    }

    /// <summary>Adds amount pieces of the prefab's item; what does not fit is not added.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds an item by prefab name (like "Coins"); returns the last stack made, or null.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData template = drop.m_itemData;
        int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = Mathf.Max(1, quality);
            item.m_variant = variant;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_pickedUp = pickedUp;
            item.m_stack = Mathf.Min(stack, maxStack);
            if (!AddItem(item)) break;
            stack -= Mathf.Min(stack, maxStack);
            last = item;
        }
        return last;
    }

    // ---------- removing ----------

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes amount pieces with this name (token), smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matching = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality)) matching.Add(item);
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---------- moving between inventories ----------

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
        }
        Changed();
        fromInventory.Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return;
        ItemDrop.ItemData copy = item.Clone();
        if (fromInventory.RemoveItem(item)) AddItem(copy);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        if (!AddItem(copy, new Vector2i(x, y))) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>Tops up own stacks with matching items from another inventory; returns how many moved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool stackAlsoEquipped = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (!stackAlsoEquipped && item.m_equipped) continue;
            if (!ContainsItemByName(item.m_shared.m_name)) continue;
            int space = FindFreeStackSpace(item.m_shared.m_name, item.m_quality);
            int take = Mathf.Min(space, item.m_stack);
            if (take <= 0) continue;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = take;
            AddItem(copy);
            fromInventory.RemoveItem(item, take);
            moved += take;
        }
        return moved;
    }

    // ---------- changes and saving ----------

    public void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    /// <summary>Writes the contents: prefab name, stack, durability, slot, quality, variant, crafter, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_dropPrefab == null) item.m_dropPrefab = ItemDrop.FindPrefab(item);
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read but does not change which fields follow. The game checks it to
        // decide which fields older saves contain.
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int customCount = pkg.ReadInt();
            for (int j = 0; j < customCount; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = customData;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}
