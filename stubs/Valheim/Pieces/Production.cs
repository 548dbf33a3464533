// Stand-in for the game itself: Fireplace, CookingStation, Smelter, Fermenter, Beehive — stations whose fuel, contents and
// timers live in their ZDO and advance with the world clock.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Fire: fuel burns down over time; its flames (m_enabledObject) are there while it burns.</summary>
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;

    public bool m_canRefill = true;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();

    private static readonly List<Fireplace> s_all = new List<Fireplace>();

    private ZNetView m_nview;

    internal static List<Fireplace> GetAll() => s_all;

    private void OnDestroy()
    {
        s_all.Remove(this);
    }

    private void Awake()
    {
        s_all.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", (long sender) => RPC_AddFuel(sender));
    }

    /// <summary>
    /// This stub switches only m_enabledObject, unlike the game, where the low and high flame
    /// objects also follow the fuel level.
    /// </summary>
    private void Update()
    {
        if (m_enabledObject != null && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning()); // the flames
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = GetFuel();
        if (fuel <= 0f) return;
        // Fuel burns here by frame time, only while the object updates, unlike the game, where
        // burning follows the elapsed world time.
        fuel -= Time.deltaTime / Mathf.Max(0.01f, m_secPerFuel);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, fuel + 1f));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || !m_canRefill) return false;
        Inventory inventory = user.GetInventory();
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (inventory.CountItems(fuelName) == 0 || GetFuel() >= m_maxFuel) return false;
        inventory.RemoveItem(fuelName, 1);
        RPC_AddFuel(0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )");

    public string GetHoverName() => m_name;
}

/// <summary>Cooking station: slots of food that cooks in m_cookTime and may burn.</summary>
public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public bool m_requireFire = true;

    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public ItemConversion[] m_conversion = new ItemConversion[0];
    public Transform[] m_slots = new Transform[0];
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public string m_addItemTooltip = "$piece_cstand_cook";
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    // A slot in the ZDO: "slot<i>" holds the item (string) and its time on the fire (float), "slotstatus<i>" raw, done or burnt.
    private const int Raw = 0, Done = 1, Burnt = 2;

    private static int SlotKey(int slot) => ("slot" + slot).GetStableHashCode();

    private static int SlotStatusKey(int slot) => ("slotstatus" + slot).GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", (long sender) => RPC_AddFuel(sender));
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!IsFireLit()) return;
        float dt = Time.deltaTime;
        if (m_useFuel)
        {
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) - dt / Mathf.Max(1, m_secPerFuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = GetSlot(i);
            int status = GetSlotStatus(i);
            if (item.Length == 0 || status == Burnt) continue;
            float time = m_nview.GetZDO().GetFloat(SlotKey(i), 0f) + dt;
            m_nview.GetZDO().Set(SlotKey(i), time);
            ItemConversion conversion = GetItemConversion(item);
            if (status == Raw && conversion != null && time > conversion.m_cookTime)
            {
                SetSlot(i, conversion.m_to.gameObject.name, time, Done);
                m_doneEffect.Create(m_slots[i].position, Quaternion.identity);
            }
            else if (status == Done && m_canOvercookItems && m_overCookedItem != null && time > 2f * CookTimeOf(item))
            {
                SetSlot(i, m_overCookedItem.gameObject.name, time, Burnt);
                m_overcookedEffect.Create(m_slots[i].position, Quaternion.identity);
            }
        }
    }

    private float CookTimeOf(string doneItem)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_to != null && conversion.m_to.gameObject.name == doneItem) return conversion.m_cookTime;
        return 10f;
    }

    private string GetSlot(int slot) => m_nview.GetZDO().GetString(SlotKey(slot), "");

    private int GetSlotStatus(int slot) => m_nview.GetZDO().GetInt(SlotStatusKey(slot), Raw);

    private void SetSlot(int slot, string item, float time, int status)
    {
        m_nview.GetZDO().Set(SlotKey(slot), item);
        m_nview.GetZDO().Set(SlotKey(slot), time);
        m_nview.GetZDO().Set(SlotStatusKey(slot), status);
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    private bool IsDone(int slot) => GetSlot(slot).Length > 0 && GetSlotStatus(slot) != Raw;

    private bool IsFireLit()
    {
        if (m_useFuel) return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        if (!m_requireFire) return true;
        foreach (Fireplace fire in Fireplace.GetAll())
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 1.5f) return true;
        return false;
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i).Length == 0) return i;
        return -1;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (IsDone(i)) return true;
        return false;
    }

    private bool HaveUncookedItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (GetSlot(i).Length > 0 && GetSlotStatus(i) == Raw) return true;
        return false;
    }

    private void RPC_AddItem(long sender, string itemName, bool showEffects)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Raw);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, fuel + 1f));
    }

    /// <summary>Takes a finished item off: it appears nearby.</summary>
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            if (!IsDone(i)) continue;
            string item = GetSlot(i);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab != null)
            {
                Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : m_slots[i].position;
                Instantiate(prefab, at + (userPoint - at).normalized * 0.3f, Quaternion.identity);
            }
            SetSlot(i, "", 0f, Raw);
            m_pickEffector.Create(m_slots[i].position, Quaternion.identity);
            amount--;
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (HaveDoneItem())
        {
            RPC_RemoveDoneItem(0L, user.transform.position, 1);
            return true;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from == null || user.GetInventory().CountItems(conversion.m_from.m_itemData.m_shared.m_name) == 0) continue;
            if (GetFreeSlot() < 0) return false;
            user.GetInventory().RemoveItem(conversion.m_from.m_itemData.m_shared.m_name, 1);
            RPC_AddItem(0L, conversion.m_from.gameObject.name, true);
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveOneItem(item);
        RPC_AddItem(0L, item.m_dropPrefab.name, true);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addItemTooltip);

    public string GetHoverName() => m_name;
}

/// <summary>Smelter, kiln, mill: the queue of input (in the ZDO) turns into products, one per m_secPerProduct.</summary>
public class Smelter : MonoBehaviour, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private static readonly int s_bakeTimerKey = "smelter_bakeTimer".GetStableHashCode();

    public string m_name = "Smelter";

    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    public Transform m_outputPoint;

    private ZNetView m_nview;

    private static int QueueKey(int index) => ("item" + index).GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", (long sender) => RPC_AddFuel(sender));
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        // The handler does nothing in this stub, unlike the game, where this RPC hands out the
        // processed items held in the smelter.
        m_nview.Register("RPC_EmptyProcessed", (long sender) => { });
    }

    private bool UsesFuel() => m_fuelItem != null && m_maxFuel > 0;

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName) return conversion;
        return null;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetQueueSize() == 0) return;
        if (UsesFuel() && GetFuel() <= 0f) return;
        float timer = m_nview.GetZDO().GetFloat(s_bakeTimerKey, 0f) + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            m_nview.GetZDO().Set(s_bakeTimerKey, timer);
            return;
        }
        m_nview.GetZDO().Set(s_bakeTimerKey, 0f);
        string ore = m_nview.GetZDO().GetString(QueueKey(0), "");
        RemoveOneFromQueue();
        if (UsesFuel()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - 1f / Mathf.Max(1, m_fuelPerProduct)));
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward;
        Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
        m_produceEffects.Create(at, Quaternion.identity);
    }

    private void RemoveOneFromQueue()
    {
        int size = GetQueueSize();
        for (int i = 0; i < size - 1; i++) m_nview.GetZDO().Set(QueueKey(i), m_nview.GetZDO().GetString(QueueKey(i + 1), ""));
        m_nview.GetZDO().Set(QueueKey(size - 1), "");
        m_nview.GetZDO().Set(ZDOVars.s_queued, Mathf.Max(0, size - 1));
    }

    private void RPC_AddOre(long sender, string name, bool showEffects)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null) return;
        int size = GetQueueSize();
        if (size >= m_maxOre) return;
        m_nview.GetZDO().Set(QueueKey(size), name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, size + 1);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")");

    public string GetHoverName() => m_name;
}

/// <summary>Fermenter: one batch of base (in the ZDO) ferments for m_fermentationDuration seconds of world time.</summary>
public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;

    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();

    public Transform m_outputPoint;

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", (long sender) => RPC_Tap(sender));
    }

    // The batch in the ZDO: the hash of the base's prefab name (0 while empty).
    private int GetContent() => m_nview.GetZDO().GetInt(ZDOVars.s_content, 0);

    private ItemConversion GetItemConversion(string itemName) => GetItemConversion(itemName.GetStableHashCode());

    private ItemConversion GetItemConversion(int nameHash)
    {
        foreach (ItemConversion conversion in m_conversion)
            if (conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == nameHash) return conversion;
        return null;
    }

    private double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        if (start == 0L || ZNet.instance == null) return -1.0;
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0) return Status.Empty;
        if (IsExposed()) return Status.Exposed;
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>
    /// Fixed values in this stub: the barrel always counts as roofed and never as exposed, so
    /// GetStatus never returns Exposed, unlike the game, which checks the barrel's cover.
    /// </summary>
    private bool HaveRoof() => true;

    private bool IsExposed() => false;

    private void RPC_AddItem(long sender, int nameHash, bool showEffects)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty) return;
        if (GetItemConversion(nameHash) == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, nameHash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
        m_addedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready) return;
        ItemConversion conversion = GetItemConversion(GetContent());
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        if (conversion == null || conversion.m_to == null) return;
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++) Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
        m_tapEffects.Create(at, Quaternion.identity);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetStatus() == Status.Ready)
        {
            RPC_Tap(0L);
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        RPC_AddItem(0L, item.m_dropPrefab.name.GetStableHashCode(), true);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + GetStatus() + " )");

    public string GetHoverName() => m_name;
}

/// <summary>Beehive: honey builds up over time (level in the ZDO).</summary>
public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_productKey = "product".GetStableHashCode();
    private static readonly int s_lastTimeKey = "lastTime".GetStableHashCode();

    public string m_name = "";

    public Transform m_spawnPoint;

    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", (long sender) => RPC_Extract(sender));
    }

    // Honey follows the world clock: the time since the last look (kept in the ZDO) is added to the product.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        long now = ZNet.instance.GetTime().Ticks;
        long last = m_nview.GetZDO().GetLong(s_lastTimeKey, now);
        m_nview.GetZDO().Set(s_lastTimeKey, now);
        int level = GetHoneyLevel();
        if (level >= m_maxHoney) return;
        float product = m_nview.GetZDO().GetFloat(s_productKey, 0f) + (float)TimeSpan.FromTicks(now - last).TotalSeconds;
        for (; product >= m_secPerUnit && level < m_maxHoney; product -= m_secPerUnit) level++;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_nview.GetZDO().Set(s_productKey, product);
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0 || m_honeyItem == null) return;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < level; i++) Instantiate(m_honeyItem.gameObject, at, Quaternion.identity);
        m_spawnEffect.Create(at, Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        RPC_Extract(0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + " ( " + GetHoneyLevel() + "/" + m_maxHoney + " )");

    public string GetHoverName() => m_name;
}
