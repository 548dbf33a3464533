// Stand-in for the game itself: Attack (a weapon's swing or shot), Projectile, Aoe (area hits), TerrainOp (terrain changes a hit or the cultivator makes).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";

    public bool m_loopingAttack;

    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;

    public GameObject m_spawnOnTrigger;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;

    public int m_projectiles = 1;

    public string m_attackOriginJoint = "";
    public EffectList m_hitEffect = new EffectList();

    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private Transform m_attachTarget;
    [NonSerialized] private ItemDrop.ItemData m_weapon;
    [NonSerialized] private ItemDrop.ItemData m_ammoItem;
    [NonSerialized] private Character m_target;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool IsDone() => m_triggered;

    public bool IsAttached() => m_attachTarget != null;

    /// <summary>
    /// Of these arguments only character and weapon are used; zanim, animEvent, visEquipment,
    /// previousAttack, timeSinceLastAttack and attackDrawPercentage are ignored. No stamina is
    /// checked or spent either, unlike the game's Attack.Start, which plays the animation and can
    /// refuse an attack the character cannot pay for.
    /// </summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        if (weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && m_attackProjectile == null)
        {
            // bow: needs an arrow, the equipped one or the first fitting one in the inventory; one is used up
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null || !character.GetInventory().ContainsItem(m_ammoItem))
                m_ammoItem = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (m_ammoItem == null) return false;
            m_ammoItem = m_ammoItem.Clone();
            character.GetInventory().RemoveItem(m_ammoItem.m_shared.m_name, 1);
        }
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    internal void SetTarget(Character target) => m_target = target;

    /// <summary>The hit lands a quarter second after the start.</summary>
    public void Update(float dt)
    {
        if (m_triggered) return;
        m_time += dt;
        // The hit fires after a fixed 0.25 s of accumulated dt. In the game, the attack
        // animation's trigger event fires it instead.
        if (m_time >= 0.25f)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    public void Stop() => m_triggered = true;

    private void OnAttackTrigger()
    {
        if (m_character == null) return;
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile)
            ProjectileAttackTriggered();
        else if (m_attackType != AttackType.None)
            DoMeleeAttack();
        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_character, Vector3.zero, m_attackHitNoise, MakeHit(), m_weapon, m_ammoItem);
        }
    }

    private HitData MakeHit()
    {
        HitData hit = new HitData();
        if (m_weapon != null)
        {
            hit.m_damage = m_weapon.GetDamage();
            hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
            hit.m_skill = m_weapon.m_shared.m_skillType;
            hit.m_itemLevel = (short)m_weapon.m_quality;
        }
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = 10f * m_forceMultiplier;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Melee hit: every target within attack range in front of the character.</summary>
    private void DoMeleeAttack()
    {
        // This stub picks melee targets by distance and flat angle from the character's transform,
        // so m_attackOriginJoint is never read. The game casts from that joint.
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight + m_character.transform.forward * m_attackOffset;
        Vector3 forward = m_character.transform.forward;
        float reach = m_attackRange + 0.5f;
        List<IDestructible> hits = new List<IDestructible>();
        foreach (Character target in Character.GetAllCharacters())
        {
            if (target == m_character || target.IsDead()) continue;
            Vector3 to = target.GetCenterPoint() - origin;
            if (to.magnitude > reach + target.GetRadius()) continue;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.01f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f + 10f && (m_target == null || target != m_target)) continue;
            if (!m_character.IsPlayer() && !BaseAI.IsEnemy(m_character, target) && target != m_target) continue;
            hits.Add(target);
        }
        foreach (Collider collider in Physics.OverlapSphere(origin + forward * (reach * 0.5f), reach * 0.5f + 0.5f))
        {
            IDestructible destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null || destructible is Character || hits.Contains(destructible)) continue;
            hits.Add(destructible);
        }
        foreach (IDestructible target in hits)
        {
            HitData hit = MakeHit();
            Component component = (Component)target;
            hit.m_point = component.transform.position + Vector3.up * 0.5f;
            hit.m_dir = (component.transform.position - m_character.transform.position).normalized;
            m_hitEffect.Create(hit.m_point, Quaternion.identity);
            target.Damage(hit);
        }
    }

    private void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        GameObject prefab = m_attackProjectile;
        if (prefab == null && m_ammoItem != null) prefab = m_ammoItem.m_shared.m_attack.m_attackProjectile;
        if (prefab == null) return;
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
            HitData hit = MakeHit();
            IProjectile projectile = go.GetComponent<IProjectile>();
            projectile?.Setup(m_character, aimDir * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
    }

    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.transform.position + Vector3.up * 1.5f + m_character.transform.forward * 0.5f;
        aimDir = m_target != null ? (m_target.GetCenterPoint() - spawnPoint).normalized : m_character.transform.forward;
    }

    /// <summary>The object that appears where a hit struck the ground.</summary>
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise,
        ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        // Only prefab and hitPoint are used. Character, noise, weapon, ammo and randomRotation are
        // ignored, so the object gets no random rotation and no Setup call. The game's version
        // uses those arguments for both.
        if (prefab == null) return null;
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);

    string GetTooltipString(int itemQuality);
}

/// <summary>Projectile: flies in a straight line and hits the first character on its way.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius;

    public GameObject m_spawnOnHit;

    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    public string GetTooltipString(int itemQuality) => "";

    public Vector3 GetVelocity() => m_vel;

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        transform.position = to;
        // Only characters are tested against the flight segment. Unlike the game's projectile,
        // which casts along its path, it never stops on terrain, buildings or water, and
        // m_randomSpawnOnHit is never used.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == m_owner || character.IsDead()) continue;
            Vector3 c = character.GetCenterPoint();
            if (DistanceToSegment(c, from, to) > character.GetRadius() + m_rayRadius + 0.3f) continue;
            Collider collider = character.GetComponent<Collider>();
            OnHit(collider, c, false, -m_vel.normalized);
            return;
        }
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible destructible = go != null ? go.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            hit.m_damage.Add(m_damage);
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_ranged = true;
            if (m_owner != null) hit.SetAttacker(m_owner);
            destructible.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }

    /// <summary>The object hit: the one with a ZNetView, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

/// <summary>Area hit: strikes every character within the radius once, or every m_hitInterval seconds when that is set (a
/// fire); it is gone after m_ttl seconds, or stays while m_ttl is 0.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval;
    public bool m_hitOwner;

    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;

    public string m_statusEffect = "";
    public string m_statusEffectIfBoss = "";
    public string m_statusEffectIfPlayer = "";
    public EffectList m_hitEffects = new EffectList();

    private int m_statusEffectHash;
    private int m_statusEffectIfBossHash;
    private int m_statusEffectIfPlayerHash;
    private Character m_owner;
    private HitData m_hitData;
    private bool m_done;
    private float m_hitTimer;

    private void Awake()
    {
        m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        m_statusEffectIfBossHash = string.IsNullOrEmpty(m_statusEffectIfBoss) ? 0 : m_statusEffectIfBoss.GetStableHashCode();
        m_statusEffectIfPlayerHash = string.IsNullOrEmpty(m_statusEffectIfPlayer) ? 0 : m_statusEffectIfPlayer.GetStableHashCode();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
    }

    public string GetTooltipString(int itemQuality) => "";

    private void Update()
    {
        m_hitTimer -= Time.deltaTime;
        if (!m_done || (m_hitInterval > 0f && m_hitTimer <= 0f))
        {
            m_done = true;
            m_hitTimer = m_hitInterval;
            // Only characters are struck, measured from their transform to this object. The game's
            // Aoe overlaps colliders, so it can also damage other destructible objects.
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                if (Vector3.Distance(character.transform.position, transform.position) > m_radius) continue;
                OnHit(character.GetComponent<Collider>(), character.GetCenterPoint());
            }
        }
        if (m_ttl <= 0f) return;
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private int GetStatusEffect(Character character)
    {
        if (character.IsBoss() && m_statusEffectIfBossHash != 0) return m_statusEffectIfBossHash;
        if (character.IsPlayer() && m_statusEffectIfPlayerHash != 0) return m_statusEffectIfPlayerHash;
        return m_statusEffectHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (collider == null) return false;
        Character character = collider.GetComponentInParent<Character>();
        if (character == null || (!m_hitOwner && character == m_owner)) return false;
        if (!m_hitCharacters) return false;
        bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character);
        if ((enemy && !m_hitEnemy) || (!enemy && !m_hitFriendly)) return false;
        HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
        hit.m_damage.Add(m_damage);
        hit.m_point = hitPoint;
        hit.m_dir = (hitPoint - transform.position).normalized;
        hit.m_statusEffectHash = GetStatusEffect(character);
        if (m_owner != null) hit.SetAttacker(m_owner);
        if (hit.m_statusEffectHash != 0 && hit.GetTotalDamage() <= 0f)
            character.GetSEMan().AddStatusEffect(hit.m_statusEffectHash, true);
        else
            character.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}

/// <summary>
/// Terrain change where the object appears (a hit's, or the cultivator's tilling): paints the ground around it, then goes
/// away at the end of the frame. The flag turns it off (mods for their hits, the player for the placement ghost).
/// </summary>
public class TerrainOp : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate }

    [Serializable]
    public class Settings
    {
        public bool m_paintCleared;
        public PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();

    /// <summary>
    /// This stub only paints the ground. The game's TerrainOp can also level, raise and smooth
    /// terrain.
    /// </summary>
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        if (m_settings.m_paintCleared)
        {
            Color paint = m_settings.m_paintType == PaintType.Cultivate ? Heightmap.m_paintMaskCultivated : Heightmap.m_paintMaskDirt;
            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(transform.position, m_settings.m_paintRadius, maps);
            foreach (Heightmap map in maps)
                map.GetAndCreateTerrainCompiler().PaintCleared(transform.position, m_settings.m_paintRadius, paint);
        }
        Destroy(gameObject, 0f);
    }
}

/// <summary>Summoning (staff): places m_spawnPrefab nearby when it appears.</summary>
public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];

    public bool m_tamed;
    public float m_spawnRadius = 3f;
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public EffectList m_spawnEffects = new EffectList();

    private Character m_owner;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        Spawn();
    }

    public string GetTooltipString(int itemQuality) => "";

    private void Spawn()
    {
        int count = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count; i++)
        {
            if (m_spawnPrefab.Length == 0) break;
            GameObject prefab = m_spawnPrefab[UnityEngine.Random.Range(0, m_spawnPrefab.Length)];
            if (prefab == null) continue;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
            GameObject go = Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            Character character = go.GetComponent<Character>();
            if (m_tamed && character != null) character.SetTamed(true);
            m_spawnEffects.Create(go.transform.position, Quaternion.identity);
        }
        Destroy(gameObject);
    }
}
