// Stand-in for the game itself: BaseAI (movement in straight lines at the character's speed), MonsterAI (targets, following,
// patrol point, alert, eating food it finds), AnimalAI (fleeing), StaticTarget, and the factions' enmity rules.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    private static readonly int s_alertKey = "alert".GetStableHashCode();
    private static readonly int s_huntPlayerKey = "huntplayer".GetStableHashCode();
    private static readonly int s_aggravatedKey = "aggravated".GetStableHashCode();

    public float m_viewRange = 50f;

    public EffectList m_alertedEffects = new EffectList();

    /// <summary>
    /// This stub never reads the agent type. The game uses it to pick the navmesh for pathfinding.
    /// </summary>
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected Rigidbody m_body;
    protected Tameable m_tamable;
    protected List<Vector3> m_path = new List<Vector3>();
    protected Vector3 m_randomMoveTarget;
    protected float m_randomMoveUpdateTimer;
    protected float m_timeSinceHurt = 99999f;
    protected bool m_alerted;
    protected Vector3 m_patrolPoint = Vector3.zero;
    protected bool m_patrol;
    protected Vector3 m_spawnPoint;
    protected float m_lastMoveToTime;
    protected bool m_huntPlayer;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_body = GetComponent<Rigidbody>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid())
        {
            m_alerted = m_nview.GetZDO().GetBool(s_alertKey, false);
            m_huntPlayer = m_nview.GetZDO().GetBool(s_huntPlayerKey, m_huntPlayer);
            m_patrol = m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false);
            m_patrolPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
            m_nview.Register<bool>("SetAlerted", RPC_SetAlerted);
        }
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>AI frame: on the owner only.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null) return;
        float dt = Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt)
    {
        return true;
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    // ---------- movement ----------

    /// <summary>Walks to the point in a straight line; true once closer than dist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_lastMoveToTime = Time.time;
        if (m_path.Count == 0 || Vector3.Distance(m_path[m_path.Count - 1], point) > 0.1f)
        {
            m_path.Clear();
            m_path.Add(point);
        }
        Vector3 pos = transform.position;
        float distance = m_character.m_flying ? Vector3.Distance(point, pos) : Utils.DistanceXZ(point, pos);
        if (distance < dist)
        {
            StopMoving();
            m_path.Clear();
            return true;
        }
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        if (m_path.Count > 1 && Utils.DistanceXZ(next, pos) < 0.5f)
        {
            m_path.RemoveAt(0);
            next = m_path[0];
        }
        Vector3 dir = next - pos;
        if (!m_character.m_flying) dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = point - pos;
        MoveTowards(dir.normalized, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTowards(Vector3 dir, bool run)
    {
        dir = dir.normalized;
        LookTowards(dir);
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
    }

    public void LookTowards(Vector3 dir)
    {
        m_character.SetLookDir(dir);
    }

    public bool IsLookingTowards(Vector3 dir, float minAngle)
    {
        dir.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        return Vector3.Angle(dir, forward) < minAngle;
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 dir = point - transform.position;
        if (inverted) dir = -dir;
        return IsLookingTowards(dir, minAngle);
    }

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    /// <summary>Follows an object: comes within 3 m, runs when farther than 10 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    /// <summary>Wanders around the spawn point (or the patrol point).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        Vector3 centerPoint = m_character.IsTamed() || HavePatrolPoint() ? transform.position : m_spawnPoint;
        if (GetPatrolPoint(out Vector3 patrol)) centerPoint = patrol;
        RandomMovement(dt, centerPoint);
    }

    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(offset.x, 0f, offset.y);
        }
        if (m_randomMoveTarget == Vector3.zero) m_randomMoveTarget = centerPoint;
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    // ---------- alert, patrol ----------

    public bool IsAlerted() => m_alerted;

    public virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        if (m_nview == null || !m_nview.IsValid()) return;
        // The handler runs locally with sender 0 instead of an RPC being sent, so other peers are
        // not told of the change. In the game, SetAlerted invokes the RPC for everybody.
        RPC_SetAlerted(0L, alert);
    }

    private void RPC_SetAlerted(long sender, bool alert)
    {
        m_alerted = alert;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_alertKey, alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_huntPlayerKey, hunt);
    }

    public virtual bool HuntPlayer() => m_huntPlayer;

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    private bool HavePatrolPoint() => m_patrol;

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_aggravatedKey, false);

    // ---------- enemies ----------

    /// <summary>The nearest enemy within view range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        // The enemy is chosen by distance alone. In the game it must also be sensed, seen within
        // the view angle with line of sight or heard, so here creatures find targets through
        // walls.
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance > m_viewRange || distance >= bestDistance) continue;
            best = other;
            bestDistance = distance;
        }
        return best;
    }

    public static bool HaveEnemyInRange(Character me, Vector3 point, float range)
    {
        foreach (Character other in Character.GetAllCharacters())
            if (other != me && !other.IsDead() && IsEnemy(me, other) && Vector3.Distance(other.transform.position, point) < range) return true;
        return false;
    }

    /// <summary>Whether two characters are enemies: by faction, taming and aggravation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        string groupA = a.GetGroup();
        if (groupA.Length > 0 && groupA == b.GetGroup()) return false;
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        bool tamedA = a.IsTamed();
        bool tamedB = b.IsTamed();
        bool aggroA = a.GetBaseAI() != null && a.GetBaseAI().IsAggravated();
        bool aggroB = b.GetBaseAI() != null && b.GetBaseAI().IsAggravated();
        if (tamedA || tamedB)
        {
            if (tamedA && tamedB) return false;
            if (tamedA && fb == Character.Faction.Players) return false;
            if (tamedB && fa == Character.Faction.Players) return false;
            if (tamedA && fb == Character.Faction.PlayerSpawned || tamedB && fa == Character.Faction.PlayerSpawned) return false;
            return true;
        }
        if ((aggroA || aggroB) && (fa == Character.Faction.Players && fb == Character.Faction.Dverger
            || fb == Character.Faction.Players && fa == Character.Faction.Dverger)) return true;
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return false;
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        if (fa == Character.Faction.PlayerSpawned && fb == Character.Faction.Players
            || fb == Character.Faction.PlayerSpawned && fa == Character.Faction.Players) return false;
        if (fa == Character.Faction.Players || fb == Character.Faction.Players) return true;
        if (fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned) return true;
        return false;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public virtual Character GetTargetCreature() => null;
}

/// <summary>A static target for the AI.</summary>
public class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter() => transform.position;
}

/// <summary>Monster AI: creature or static target, following, attacking, fleeing at low health.</summary>
public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;

    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;

    /// <summary>
    /// Nothing in this stub reads m_sleeping, so a sleeping creature still picks targets and moves.
    /// In the game it stays idle until woken.
    /// </summary>
    public bool m_sleeping;

    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1f;
    public float m_consumeSearchRange = 5f;

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos = Vector3.zero;
    private bool m_beenAtLastPos;
    private float m_timeSinceSensedTargetCreature;
    private GameObject m_follow;
    private float m_updateTargetTimer;
    private float m_timeSinceAttacking;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Wakeup", (long sender) => m_sleeping = false);
    }

    /// <summary>Target: approach and attack; else follow; else wander.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_character.IsDead()) return true;
        m_timeSinceAttacking += dt;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            // a target is kept while alive and near; a new one is sought only without one
            if (m_targetCreature != null && (m_targetCreature.IsDead()
                || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
                m_targetCreature = null;
            if (m_targetCreature == null)
            {
                // one not allowed to pick targets itself does not look for them
                Character enemy = m_character.m_aiCannotTargetOthers ? null : FindEnemy();
                if (enemy != null && (IsAlerted() || Vector3.Distance(enemy.transform.position, transform.position) < m_viewRange))
                {
                    m_targetCreature = enemy;
                    m_timeSinceSensedTargetCreature = 0f;
                    SetAlerted(true);
                }
            }
        }
        // a dead target is dropped, and so is one that is no longer an enemy
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;

        if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth && m_timeSinceHurt < m_fleeTimeSinceHurt
            && m_targetCreature != null)
        {
            Vector3 away = transform.position - m_targetCreature.transform.position;
            away.y = 0f;
            MoveTowards(away.sqrMagnitude > 0.001f ? away.normalized : transform.forward, true);
            return true;
        }

        Humanoid humanoid = m_character as Humanoid;
        m_timeSinceSensedTargetCreature += dt;
        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? Mathf.Max(weapon.m_shared.m_aiAttackRange, 1.5f) : 2f;
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (distance > range)
            {
                MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            }
            else
            {
                StopMoving();
                LookTowards(m_targetCreature.transform.position - transform.position);
                if (humanoid != null && !humanoid.InAttack() && m_timeSinceAttacking > Mathf.Max(1f, weapon?.m_shared.m_aiAttackInterval ?? 1f)
                    && humanoid.StartAttack(m_targetCreature, false))
                    m_timeSinceAttacking = 0f;
            }
            return true;
        }
        if (m_targetStatic != null)
        {
            if (MoveTo(dt, m_targetStatic.GetCenter(), 2f, true) && humanoid != null && !humanoid.InAttack()) humanoid.StartAttack(null, false);
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    /// <summary>A hungry tameable animal walks to food it eats lying near and eats it.</summary>
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry()) return false;
        m_consumeSearchTimer -= dt;
        if (m_consumeSearchTimer <= 0f)
        {
            m_consumeSearchTimer = 1f;
            m_consumeTarget = FindClosestConsumableItem();
        }
        if (m_consumeTarget == null) return false;
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false)) return true;
        LookTowards(m_consumeTarget.transform.position - transform.position);
        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        m_tamable.OnConsumedItem();
        if (!eaten.RemoveOne()) ZNetScene.instance.Destroy(eaten.gameObject);
        return true;
    }

    private ItemDrop FindClosestConsumableItem()
    {
        ItemDrop best = null;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_consumeSearchRange, LayerMask.GetMask("item")))
        {
            ItemDrop drop = collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (drop == null || !m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)) continue;
            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance >= bestDistance) continue;
            best = drop;
            bestDistance = distance;
        }
        return best;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && !m_character.m_aiCannotTargetOthers && IsEnemy(m_character, attacker))
            m_targetCreature = attacker;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow;
}

/// <summary>Animal AI: wanders, flees after being hit.</summary>
public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    /// <summary>
    /// The target is set only from damage. The game's AnimalAI also flees from enemies it senses
    /// before being hit.
    /// </summary>
    private Character m_target;
    private float m_inDangerTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_inDangerTimer += dt;
        if (m_target != null && m_inDangerTimer < m_timeToSafe)
        {
            Vector3 away = transform.position - m_target.transform.position;
            away.y = 0f;
            MoveTowards(away.sqrMagnitude > 0.001f ? away.normalized : transform.forward, true);
            return true;
        }
        m_target = null;
        IdleMovement(dt);
        return true;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_inDangerTimer = 0f;
        m_target = attacker;
    }
}
