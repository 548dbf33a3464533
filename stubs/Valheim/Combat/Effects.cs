// Stand-in for the game itself: EffectList (effect prefabs spawned at a point), StatusEffect and its SE_* kinds, SEMan (a character's status effects).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (EffectData data in m_effectPrefabs)
            if (data != null && data.m_enabled && data.m_prefab != null) return true;
        return false;
    }

    /// <summary>Creates copies of the effect prefabs at a point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null) continue;
            if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant) continue;
            // The scale argument is never applied to the copies in this stub; the game's
            // EffectList.Create can scale the effects it spawns by it.
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";

    public Sprite m_icon;

    public string m_tooltip = "";

    public float m_ttl;
    public EffectList m_startEffects = new EffectList();

    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;
    [NonSerialized] public int m_nameHash;
    [NonSerialized] public int m_itemLevel;
    [NonSerialized] public float m_skillLevel;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy of the effect (Instantiate, as the game does) with the same name and name hash.</summary>
    public StatusEffect Clone()
    {
        int hash = NameHash();
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        copy.m_nameHash = hash;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character != null) m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
        m_itemLevel = itemLevel;
        m_skillLevel = skillLevel;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop() { }

    public virtual void ResetTime() => m_time = 0f;

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;

    public float m_absorbDamagePerSkillLevel;

    [NonSerialized] public float m_totalAbsorbDamage;
    [NonSerialized] public float m_damage;

    public override void Setup(Character character)
    {
        base.Setup(character);
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * m_skillLevel;
        m_damage = 0f;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float left = Mathf.Max(0f, m_totalAbsorbDamage - m_damage);
        float absorbed = Mathf.Min(total, left);
        m_damage += absorbed;
        if (total > 0f) hit.ApplyModifier((total - absorbed) / total);
        if (m_damage >= m_totalAbsorbDamage) m_time = m_ttl + 1f;
    }

    public override bool IsDone() => base.IsDone() || (m_totalAbsorbDamage > 0f && m_damage >= m_totalAbsorbDamage);
}

public class SE_Rested : SE_Stats
{
}

public class SE_Demister : StatusEffect
{
}

/// <summary>A character's status effects: added, ticked over time and removed.</summary>
public class SEMan
{
    private readonly Character m_character;
    /// <summary>
    /// The view is stored but not used: status effects live only in this local list. The game's
    /// SEMan keeps a character's effects in step across peers through its network view.
    /// </summary>
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>
    /// characterID is ignored in both overloads, and no message goes over the network. In the game,
    /// an add by name hash made on a peer that does not own the character is sent to the owner as
    /// an RPC.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long characterID = 0L)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return prefab != null ? AddStatusEffect(prefab, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long characterID = 0L)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.SetLevel(itemLevel, skillLevel);
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    /// <summary>Ticks the effects; expired ones are removed.</summary>
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.RemoveAt(i);
            }
        }
    }
}
