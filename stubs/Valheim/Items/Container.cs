// Stand-in for the game itself: Container (a chest or backpack whose inventory is saved in its ZDO under ZDOVars.s_items), DropTable.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A container component that keeps an Inventory sized m_width by m_height and fills it from
/// m_defaultItems. The fill happens only once per ZDO, and only on the owner: a flag stored in the
/// ZDO stops it from running again. The owner saves the inventory as bytes under ZDOVars.s_items
/// whenever it changes. Update reloads those bytes when the ZDO's data revision moves and the bytes
/// hash differently from the last ones seen.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();

    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;

    public GameObject m_destroyedLootPrefab;

    private static readonly int s_addedDefaultItemsKey = "addedDefaultItems".GetStableHashCode();

    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private int m_lastDataHash;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(s_addedDefaultItemsKey, false))
        {
            m_defaultItems?.AddToInventory(m_inventory);
            m_nview.GetZDO().Set(s_addedDefaultItemsKey, true);
        }
        Load();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) CheckForChanges();
    }

    private void OnDestroy()
    {
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;
            default: return true;
        }
    }

    // ---------- saving ----------

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataHash = Hash(pkg.GetArray());
    }

    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        if (data == null || data.Length == 0) return;
        int hash = Hash(data);
        if (hash == m_lastDataHash) return;
        m_lastDataHash = hash;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    /// <summary>Someone changed the ZDO directly (other code): reload.</summary>
    private void CheckForChanges()
    {
        if (m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    private static int Hash(byte[] data)
    {
        unchecked
        {
            int hash = 17;
            foreach (byte b in data) hash = hash * 31 + b;
            return hash;
        }
    }

    // ---------- opening ----------

    private void RPC_RequestOpen(long uid, long playerID)
    {
        RPC_OpenRespons(uid, !IsInUse() && CheckAccess(playerID));
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        SetInUse(true);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        // In this stub the open request is answered in place, by direct call with uid 0. In the
        // game, the request goes as an RPC to the owner, and the owner sends the answer back to
        // the asking peer.
        RPC_RequestOpen(0L, player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText()
    {
        string text = Localization.instance.Localize(m_name) + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    public string GetHoverName() => m_name;
}

/// <summary>Drop table: how many of what drops (by weight).</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>Dropped prefabs, one per piece of each stack.</summary>
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> pair in GetDropListItems(amount))
            for (int i = 0; i < pair.Value; i++) result.Add(pair.Key);
        return result;
    }

    public List<KeyValuePair<GameObject, int>> GetDropListItems() => GetDropListItems(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    private List<KeyValuePair<GameObject, int>> GetDropListItems(int amount)
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData data in pool) total += data.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            int index = 0;
            for (float sum = 0f; index < pool.Count - 1; index++)
            {
                sum += pool[index].m_weight;
                if (roll <= sum) break;
            }
            DropData chosen = pool[index];
            if (chosen.m_item != null)
                result.Add(new KeyValuePair<GameObject, int>(chosen.m_item, Mathf.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1))));
            if (m_oneOfEach) pool.RemoveAt(index);
        }
        return result;
    }

    public List<ItemDrop.ItemData> GetDropListItemDatas()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (KeyValuePair<GameObject, int> pair in GetDropListItems())
        {
            ItemDrop drop = pair.Key.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = pair.Key;
            item.m_stack = pair.Value;
            items.Add(item);
        }
        return items;
    }

    public void AddToInventory(Inventory inventory)
    {
        foreach (KeyValuePair<GameObject, int> pair in GetDropListItems()) inventory.AddItem(pair.Key, pair.Value);
    }
}
