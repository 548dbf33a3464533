// Stand-in for the game itself: Piece (a placed building part with its creator and costs), PieceTable (a tool's build list),
// WearNTear (a piece's health and destruction), CraftingStation, DropOnDestroyed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7,
        Max = 8, All = 100,
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;

        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_creatorKey = "creator".GetStableHashCode();

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;

    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    public EffectList m_placeEffect = new EffectList();

    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(s_creatorKey, 0L);
    }

    protected virtual void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetLong(s_creatorKey, m_creator);
        return m_creator;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(s_creatorKey, uid);
    }

    /// <summary>Drops the piece's recoverable resources nearby.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            int amount = requirement.m_amount;
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
                ItemDrop.DropItem(item, stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                amount -= stack;
            }
        }
    }

    public string GetHoverName() => m_name;

    /// <summary>
    /// The body is empty in this stub, so the piece's look never changes, unlike the game, where
    /// enabling this tints the piece's materials to mark a placement that is not allowed.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

/// <summary>A tool's list of pieces (hammer, hoe, cultivator).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    public bool m_canRemovePieces = true;

    private Piece m_selected;

    public Piece GetSelectedPiece()
    {
        if (m_selected != null) return m_selected;
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null) return piece;
        }
        return null;
    }

    public void SetSelected(Piece piece) => m_selected = piece;
}

/// <summary>A piece's durability: damage, destruction and removal; health lives in the ZDO.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;

    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;

    public float m_health = 100f;

    public float m_minDamageTreshold;

    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register("RPC_Remove", (long sender) => RPC_Remove(sender));
            m_nview.Register<float>("RPC_HealthChanged", (long sender, float health) => { });
        }
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>The piece was placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= m_minDamageTreshold) return;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit, false);
    }

    /// <summary>Removed with the hammer: resources come back.</summary>
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Remove(0L, blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop = false)
    {
        if (!m_nview.IsOwner()) return;
        if (m_piece != null && !blockDrop) m_piece.DropResources();
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Destruction: resources drop, the object goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_piece != null && !blockDrop) m_piece.DropResources(hitData);
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null && !blockDrop) drops.OnDestroyed();
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Always false in this stub, unlike the game, where it checks for cover above the piece.
    /// </summary>
    public bool HaveRoof() => false;
}

/// <summary>Workbench and other stations.</summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";

    public float m_rangeBuild = 10f;

    public GameObject m_areaMarker;

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    /// <summary>
    /// Always level 1 in this stub, and checkExtensions is ignored, unlike the game, where
    /// extensions near the station raise its level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation station in s_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < range) stations.Add(station);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        if (user == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>Drops loot from its table when the object is destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    public void OnDestroyed()
    {
        float y = m_spawnYOffset;
        foreach (GameObject prefab in m_dropWhenDestroyed.GetDropList())
        {
            Instantiate(prefab, transform.position + Vector3.up * y, Quaternion.identity);
            y += m_spawnYStep;
        }
    }
}

/// <summary>Station extension.</summary>
public class StationExtension : MonoBehaviour
{
}

/// <summary>Archery target.</summary>
public class ArcheryTarget : MonoBehaviour
{
}
