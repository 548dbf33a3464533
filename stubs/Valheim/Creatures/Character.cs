// Stand-in for the game itself: Character (health, damage and death, walking in straight lines on the ground, floors and
// decks, swimming, faction, level).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps every awake Character in a static list, and stores health, maximum health, level and tamed
/// state in the network object's ZDO. When nothing is stored, health reads as the maximum and the
/// maximum reads as m_health. Only the owning peer runs FixedUpdate, which ticks status effects and
/// stagger, calls CheckDeath and then moves the character. A hit lowers the stored health through
/// RPC_Damage and ApplyDamage. Death comes on a later owner step, once health reads zero or less,
/// and OnDeath then removes the object through ZNetScene.
/// </summary>
public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";

    public bool m_aiCannotTargetOthers;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;

    public float m_runSpeed = 20f;

    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;

    public float m_swimSpeed = 2f;

    public bool m_flying;

    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();

    public EffectList m_deathEffects = new EffectList();

    public EffectList m_jumpEffects = new EffectList();

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected ZSyncAnimation m_zanim;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected GameObject m_visual;
    protected Animator m_animator;
    protected HitData m_lastHit;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_crouchToggled;
    protected bool m_dead;
    protected bool m_blocking;
    protected float m_staggerTimer;

    protected Rigidbody m_lastGroundBody;
    protected Vector3 m_currentVel = Vector3.zero;
    protected float m_lastGroundTouch;
    protected Transform m_attachPoint;
    protected bool m_attached;
    protected bool m_attachedToShip;
    private int m_level = 1;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : gameObject;
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) > 0) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            m_nview.Register<float>("RPC_SetMaxHealth", RPC_SetMaxHealth);
        }
    }

    protected virtual void Start() { }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    // ---------- frame ----------

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        CheckDeath();
        if (m_attached && m_attachPoint != null) transform.position = m_attachPoint.position; // rides what he is attached to
        if (!IsDead()) UpdateWalking(dt);
    }

    /// <summary>Walking: in a straight line at walking or running speed, no physics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        if (m_body != null && m_body.isKinematic && !IsAttached())
        {
            m_currentVel = Vector3.zero;
            return;
        }
        Vector3 dir = m_moveDir;
        if (!m_flying) dir.y = 0f;
        if (dir.magnitude > 1f) dir.Normalize();
        float speed = GetMoveSpeed();
        m_currentVel = CanMove() ? dir * speed : Vector3.zero;
        if (m_currentVel.sqrMagnitude > 0f)
        {
            Vector3 pos = transform.position + m_currentVel * dt;
            if (!m_flying && ZoneSystem.instance != null) pos.y = StandingHeight(pos);
            transform.position = pos;
        }
        Vector3 look = m_lookDir.sqrMagnitude > 0.001f ? m_lookDir : dir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(look.normalized);
        m_lastGroundTouch = 0f;
    }

    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");

    /// <summary>Height a walker stands at: never below the ground (raised terrain lifts him too); above it, on something
    /// solid within a metre under his feet (a floor, a deck), else down on the ground, or in water deeper than his body
    /// afloat with his feet that deep.</summary>
    private float StandingHeight(Vector3 pos)
    {
        float ground = ZoneSystem.instance.GetGroundHeight(pos);
        if (pos.y <= ground) return ground;
        float support = float.MinValue;
        foreach (RaycastHit hit in Underfoot(pos))
            if (hit.collider.GetComponentInParent<Character>() == null) support = Mathf.Max(support, hit.point.y);
        if (support > ground) return support;
        float water = ZoneSystem.instance.m_waterLevel;
        return water - ground > GetHeight() ? water - GetHeight() : ground;
    }

    /// <summary>What solid lies under feet at pos, down to a metre below them.</summary>
    private static IEnumerable<RaycastHit> Underfoot(Vector3 pos)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, 1.5f, s_solidMask, QueryTriggerInteraction.Ignore))
            if (hit.point.y <= pos.y + 0.05f) yield return hit;
    }

    private float GetMoveSpeed()
    {
        if (IsSwimming()) return m_swimSpeed;
        if (m_flying) return m_run ? m_flyFastSpeed : m_flySlowSpeed;
        if (IsCrouching()) return m_crouchSpeed;
        if (m_walk) return m_walkSpeed;
        return m_run ? m_runSpeed : m_speed;
    }

    // ---------- network ----------

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    // ---------- health ----------

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return GetMaxHealth();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public float GetMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_SetMaxHealth(0L, health);
    }

    private void RPC_SetMaxHealth(long sender, float health)
    {
        float old = GetMaxHealth();
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health || old <= 0f) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(GetHealth(), health));
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        // showText is passed on but RPC_Heal never uses it, so this stub shows no healing number,
        // unlike Valheim, where a heal can display the amount healed.
        RPC_Heal(0L, hp, showText);
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        SetHealth(Mathf.Min(health + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_dead;

    public bool IsStaggering() => m_staggerTimer > 0f;

    // ---------- damage ----------

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>A hit on the character: goes to its owner (here, straight in).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || !m_nview.IsOwner() || GetHealth() <= 0f) return;
        if (IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        if (hit.m_dir.sqrMagnitude < 0.01f && attacker != null) hit.m_dir = (transform.position - attacker.transform.position).normalized;
        m_seman.OnDamaged(hit, attacker);
        // This stub passes the hit on with its raw total and modifier Normal, applying no
        // resistance or armour reduction, unlike Valheim, whose damage handling first reduces the
        // hit by the character's damage modifiers.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (hit.m_statusEffectHash != 0 && !IsDead()) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) total = 0f;
        m_lastHit = hit;
        SetHealth(GetHealth() - total);
        if (total > 0f) m_onDamaged?.Invoke(total, hit.GetAttacker());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (IsDead()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Death: effects, drops, notifications, the world's key of a defeated boss, then the object is destroyed.</summary>
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        System.Console.WriteLine("[Valheim] " + (m_name.Length > 0 ? Localization.instance.Localize(m_name) : name) + " died");
        m_onDeath?.Invoke();
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey); // a boss's fall
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    public HitData GetLastHit() => m_lastHit;

    // ---------- movement ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public Vector3 GetMoveDir() => m_moveDir;

    public void SetRun(bool run) => m_run = run;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.001f) m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir() => m_lookDir;

    public Vector3 GetVelocity() => m_currentVel;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public float GetHeight() => m_collider != null ? m_collider.height : 1.8f;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);

    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();

    public Vector3 GetHeadPoint() => transform.position + Vector3.up * (GetHeight() * 0.95f);

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);

    /// <summary>
    /// This stub only plays the jump effects and ignores force, with no ground check and no change
    /// of velocity, unlike Valheim, where Jump launches a grounded character upward.
    /// </summary>
    public void Jump(bool force = false) => m_jumpEffects.Create(transform.position, transform.rotation, transform);

    public virtual bool CanMove() => !IsStaggering() && !IsDead();

    /// <summary>
    /// In this stub any character that is not flying counts as grounded, even while swimming or in
    /// mid-air, unlike Valheim, which tests actual ground contact.
    /// </summary>
    public bool IsOnGround() => !m_flying;

    public bool IsFlying() => m_flying;

    /// <summary>In water deeper than his body, his feet under its surface (and not attached to a seat or helm).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSwimming()
    {
        if (m_flying || IsAttached() || ZoneSystem.instance == null) return false;
        float water = ZoneSystem.instance.m_waterLevel;
        Vector3 feet = transform.position;
        return feet.y < water && water - ZoneSystem.instance.GetGroundHeight(feet) > GetHeight();
    }

    /// <summary>
    /// This stub always reports false, even while IsSwimming is true, unlike Valheim, which reports
    /// whether the character is in water.
    /// </summary>
    public bool InWater() => false;

    public bool InLava() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsCrouching() => false;

    public virtual bool IsSitting() => false;

    public virtual bool InAttack() => false;

    public virtual bool IsBlocking() => m_blocking;

    public virtual bool IsEncumbered() => false;

    public virtual bool InEmote() => false;

    public virtual bool IsTeleporting() => false;

    public virtual bool IsRiding() => false;

    public virtual bool InInterior() => false;

    public virtual bool IsPVPEnabled() => false;

    public virtual bool IsTeleportable() => true;

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || IsTeleportable();

    public virtual bool InGodMode() => false;

    public virtual bool InGhostMode() => false;

    public virtual bool IsDebugFlying() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsAttached() => m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsAttachedToShip() => m_attachedToShip;

    /// <summary>The ship whose deck is under his feet (within the metre a walker stands on), or null.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (RaycastHit hit in Underfoot(transform.position))
        {
            Ship ship = hit.collider.GetComponentInParent<Ship>();
            if (ship != null) return ship;
        }
        return null;
    }

    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        if (attachPoint != null) transform.position = attachPoint.position;
    }

    public virtual void AttachStop()
    {
        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetEquipmentHeatResistanceModifier() => 0f;

    // ---------- identity ----------

    public bool IsPlayer() => this is Player;

    public virtual bool IsHuman() => this is Humanoid;

    public bool IsBoss() => m_boss;

    public Faction GetFaction() => m_faction;

    public string GetGroup() => m_group;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_onLevelSet?.Invoke(level);
    }

    public bool IsTamed()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (m_nview == null || !m_nview.IsValid()) return false;
        return m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public GameObject GetVisual() => m_visual;

    public virtual Inventory GetInventory() => null;

    public virtual float GetBodyArmor() => 0f;

    /// <summary>The character's resistances (its own only here).</summary>
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers.Clone();

    public virtual ItemDrop.ItemData GetCurrentWeapon() => null;

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // ---------- hover ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverName() : Localization.instance.Localize(m_name);
    }
}

/// <summary>A weak spot on a creature's body with its own resistances.</summary>
public class WeakSpot : MonoBehaviour
{
}
