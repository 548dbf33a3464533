// Stand-in for the game itself: Pickable, Plant, TreeBase, TreeLog, MineRock, MineRock5, Destructible — things in the world that are
// picked, grow, or are chopped and mined for drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Pickable: berries, mushrooms, crops; picked state and time in the ZDO.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    private static readonly int s_pickedKey = "picked".GetStableHashCode();
    private static readonly int s_pickedTimeKey = "picked_time".GetStableHashCode();

    public GameObject m_itemPrefab;
    public int m_amount = 1;

    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public int m_respawnTimeMinutes;

    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_pickEffectAtSpawnPoint;

    public bool m_defaultPicked;

    public GameObject m_hideWhenPicked;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    private void Update()
    {
        if (m_respawnTimeMinutes <= 0 || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !GetPicked()) return;
        if (ZNet.instance == null) return;
        long pickedTime = m_nview.GetZDO().GetLong(s_pickedTimeKey, 0L);
        if ((ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_pickedKey, m_defaultPicked);

    public bool CanBePicked() => !GetPicked();

    /// <summary>
    /// Only this client is updated. The game's SetPicked sends RPC_SetPicked to every client
    /// through the ZNetView, so each client updates the hidden object while the owner writes the
    /// ZDO.
    /// </summary>
    private void SetPicked(bool picked) => RPC_SetPicked(0L, picked);

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(s_pickedKey, picked);
        if (picked && ZNet.instance != null) m_nview.GetZDO().Set(s_pickedTimeKey, ZNet.instance.GetTime().Ticks);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    /// <summary>Picking, on the owner: items appear nearby; without a respawn time the object goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        ZDOID picker = Player.m_localPlayer.GetZDOID();
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector.Create(m_pickEffectAtSpawnPoint ? at : transform.position, Quaternion.identity);
        int amount = m_amount + bonus;
        for (int i = 0; i < amount; i++) Drop(m_itemPrefab, at, i);
        if (!m_extraDrops.IsEmpty())
            foreach (ItemDrop.ItemData item in m_extraDrops.GetDropListItemDatas())
                ItemDrop.DropItem(item, 0, at, Quaternion.identity);
        if (m_respawnTimeMinutes > 0) SetPicked(true);
        else ZNetScene.instance.Destroy(gameObject);
    }

    private void Drop(GameObject prefab, Vector3 at, int offset)
    {
        if (prefab == null) return;
        Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.2f;
        Instantiate(prefab, at + new Vector3(jitter.x, 0.1f * offset, jitter.y), Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || repeat || GetPicked()) return false;
        // The handler is called directly with a bonus of 0. The game sends "RPC_Pick" through the
        // ZNetView instead. Here, on a client that does not own the object, RPC_Pick returns at
        // its owner check and nothing is picked.
        RPC_Pick(0L, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText() => GetPicked() ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}

/// <summary>A planted sapling: after m_growTime of world time it becomes one of m_grownPrefabs.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    private static readonly int s_plantTimeKey = "plantTime".GetStableHashCode();

    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, NoAttachPiece, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;

    public GameObject[] m_grownPrefabs = new GameObject[0];

    public float m_growRadius = 1f;

    public bool m_needCultivatedGround;

    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_nview.GetZDO().GetLong(s_plantTimeKey, 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(s_plantTimeKey, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        if (TimeSincePlanted() > m_growTime) Grow();
    }

    private double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(s_plantTimeKey, 0L);
        return planted == 0L ? 0.0 : (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Instantiate(prefab, transform.position, transform.rotation);
        m_growEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Always reports the plant as healthy. The game's Plant shows its current Status (no sun, no
    /// space, wrong biome and so on) in the hover text, and that status also decides whether it
    /// grows.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_plant_healthy )");

    public string GetHoverName() => m_name;
}

/// <summary>
/// A tool hit on a tree, log or rock: the tool's own damage (chop or pickaxe) in full and a share of the rest come off
/// the health kept in the ZDO, and the hit effect plays where it struck; true when no health is left.
/// </summary>
internal static class ToolHit
{
    internal static bool Breaks(ZNetView nview, HitData hit, int minToolTier, float maxHealth, float toolDamage, float share,
        EffectList hitEffect, Transform parent)
    {
        if (!nview.IsOwner() || hit.m_toolTier < minToolTier) return false;
        float health = nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth) - toolDamage - hit.GetTotalDamage() * share;
        nview.GetZDO().Set(ZDOVars.s_health, health);
        hitEffect.Create(hit.m_point, Quaternion.identity, parent);
        return health <= 0f;
    }
}

/// <summary>Tree: chopped with an axe; when it falls it leaves a log (m_logPrefab) or drops.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The handler runs on this client. The game sends the hit as an "RPC_Damage" call to the
        // object's owner through the ZNetView. Here, a hit made on a client that is not the owner
        // does nothing, because ToolHit.Breaks returns false there.
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (ToolHit.Breaks(m_nview, hit, m_minToolTier, m_health, hit.m_damage.m_chop, 0.25f, m_hitEffect, transform)) Shake();
    }

    private void Shake()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Vector3 at = m_logSpawnPoint != null ? m_logSpawnPoint.position : transform.position + Vector3.up;
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) Instantiate(m_logPrefab, at, m_logSpawnPoint != null ? m_logSpawnPoint.rotation : transform.rotation);
        float y = m_spawnYOffset;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
        {
            Instantiate(drop, transform.position + Vector3.up * y, Quaternion.identity);
            y += m_spawnYStep;
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A felled tree's log: chopped into parts (m_subLogPrefab) and drops.</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;

    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public bool m_useSubLogPointRotation;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // As in TreeBase.Damage, the handler runs locally rather than going to the owner over the
        // network, so a hit on a non-owner is dropped.
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (ToolHit.Breaks(m_nview, hit, m_minToolTier, m_health, hit.m_damage.m_chop, 0.25f, m_hitEffect, transform)) Destroy(hit);
    }

    private void Destroy(HitData hitData)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_subLogPrefab != null)
        {
            if (m_subLogPoints.Length == 0) Instantiate(m_subLogPrefab, transform.position, transform.rotation);
            foreach (Transform point in m_subLogPoints)
                Instantiate(m_subLogPrefab, point.position, m_useSubLogPointRotation ? point.rotation : transform.rotation);
        }
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
            Instantiate(drop, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Rock or ore vein: broken with a pickaxe into drops.</summary>
public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;

    public int m_minToolTier;

    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // As in TreeBase.Damage, the hit is not sent to the owner over the network, so on a
        // non-owner ToolHit.Breaks returns false and nothing happens.
        RPC_Hit(0L, hit, 0);
    }

    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!ToolHit.Breaks(m_nview, hit, m_minToolTier, m_health, hit.m_damage.m_pickaxe, 0.1f, m_hitEffect, null)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        foreach (GameObject drop in m_dropItems.GetDropList())
            Instantiate(drop, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        if (m_removeWhenDestroyed) ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

/// <summary>A large deposit made of parts (here a single part).</summary>
public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;

    public int m_minToolTier;

    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData, int>("Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // As in TreeBase.Damage, the handler runs locally, so a hit on a client that does not own
        // the rock is dropped.
        RPC_Damage(0L, hit, 0);
    }

    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!ToolHit.Breaks(m_nview, hit, m_minToolTier, m_health, hit.m_damage.m_pickaxe, 0.1f, m_hitEffect, null)) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        foreach (GameObject drop in m_dropItems.GetDropList())
            Instantiate(drop, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);

    public string GetHoverName() => m_name;
}

/// <summary>Destructible: bush, stump, barrel; may leave another object when destroyed.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;

    public float m_minDamageTreshold;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;

    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        // An empty handler, so fragments are never created here. The game's Destructible splits
        // into fragment pieces on this call.
        m_nview.Register("RPC_CreateFragments", (long sender) => { });
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        // The handler runs locally instead of going to the owner as an RPC, so on a non-owner
        // RPC_Damage returns at its owner check.
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed || hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= m_minDamageTreshold) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null) drops.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}
