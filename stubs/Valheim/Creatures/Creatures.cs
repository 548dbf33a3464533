// Stand-in for the game itself: Skills, Tameable, Growup, CharacterDrop, Fish — the creature parts the project reads.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Player skills: levels grow with use.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None) return;
        // Each call adds a flat tenth of a level times the factor, capped at 100, unlike the game,
        // which fills an accumulator toward a growing requirement before the level rises.
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + 0.1f * factor);
    }
}

/// <summary>Tameable animal: name, feeding, petting effect.</summary>
public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    private static readonly int s_tameLastFeedingKey = "TameLastFeeding".GetStableHashCode();

    public float m_fedDuration = 30f;

    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();

    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;

    public List<string> m_randomStartingName = new List<string>();

    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long last = m_nview.GetZDO().GetLong(s_tameLastFeedingKey, 0L);
        return ZNet.instance == null || (ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds > m_fedDuration;
    }

    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_character.SetTamed(true);
        m_tamedEffect.Create(transform.position, transform.rotation);
    }

    public string GetName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public string GetHoverName()
    {
        string name = GetName();
        return name.Length > 0 ? name : Localization.instance.Localize(m_character != null ? m_character.m_name : "");
    }

    public string GetHoverText() => m_character != null && m_character.IsTamed() ? GetHoverName() + " ( $hud_tame )" : GetHoverName();

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_character == null || !m_character.IsTamed()) return false;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable && m_monsterAI != null)
            m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == null ? user.gameObject : null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>The animal ate food it found (MonsterAI): a hungry one is fed now.</summary>
    public void OnConsumedItem()
    {
        if (IsHungry()) m_nview.GetZDO().Set(s_tameLastFeedingKey, ZNet.instance.GetTime().Ticks);
    }

    public string GetText() => GetName();

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, text);
    }
}

/// <summary>A young creature that grows up over time: after m_growTime seconds it is replaced by m_grownPrefab, tame if it was.</summary>
public class Growup : MonoBehaviour
{
    private static readonly int s_spawnTimeKey = "spawntime".GetStableHashCode();

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_spawnTimeKey, 0L) == 0L)
            m_nview.GetZDO().Set(s_spawnTimeKey, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(GrowUpdate), 10f, 10f);
    }

    private void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_grownPrefab == null) return;
        long born = m_nview.GetZDO().GetLong(s_spawnTimeKey, 0L);
        if ((ZNet.instance.GetTime() - new DateTime(born)).TotalSeconds < m_growTime) return;
        Character young = GetComponent<Character>();
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (young != null && grown != null && young.IsTamed()) grown.SetTamed(true);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;

        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    private bool m_dropsEnabled = true;

    /// <summary>Scatters the drops around the place of death.</summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        Character character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            for (int i = 0; i < amount; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.5f;
                offset.y = Mathf.Abs(offset.y);
                Instantiate(drop.m_prefab, transform.position + m_spawnOffset + Vector3.up * 0.5f + offset, Quaternion.identity);
            }
        }
    }
}

/// <summary>Fish (never in water here; exists for prefabs that carry it).</summary>
public class Fish : MonoBehaviour
{
    public string m_name = "Fish";
}

/// <summary>Navigation: a path is a straight line between points; navmesh tiles exist only as records with a build time.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1, TrollSize = 2, HugeSize = 3, HorseSize = 4, HumanoidNoSwim = 5, HumanoidAvoidWater = 6, Fish = 7,
        HumanoidBig = 8, BigFish = 9, GoblinBruteSize = 10, HumanoidBigNoSwim = 11, Abomination = 12, SeekerQueen = 13,
    }

    private class AgentSettings
    {
        public AgentType m_type;
        public UnityEngine.AI.NavMeshBuildSettings m_build;
    }

    private class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
    }

    public static Pathfinding instance;

    public float m_tileSize = 32f;

    public float m_tileTimeout = 30f;

    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    private int m_nextAgentId = 1;

    private void Awake()
    {
        instance = this;
        SetupAgents();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void SetupAgents()
    {
        foreach (AgentType type in Enum.GetValues(typeof(AgentType))) AddAgent(type, null);
    }

    private AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        if (m_agentSettings.TryGetValue(type, out AgentSettings existing)) return existing;
        AgentSettings settings = new AgentSettings { m_type = type };
        UnityEngine.AI.NavMeshBuildSettings build = copy != null ? copy.m_build : default;
        build.agentTypeID = m_nextAgentId++;
        build.agentRadius = 0.4f;
        build.agentHeight = 1.8f;
        build.agentClimb = 0.3f;
        build.agentSlope = 45f;
        settings.m_build = build;
        m_agentSettings[type] = settings;
        return settings;
    }

    /// <summary>Marks a tile as needed; the first time it is "built".</summary>
    private void PokeTile(Vector3Int tileID)
    {
        if (!m_tiles.TryGetValue(tileID, out NavMeshTile tile))
        {
            tile = new NavMeshTile
            {
                m_tile = tileID,
                m_center = new Vector3(tileID.x * m_tileSize, 0f, tileID.y * m_tileSize),
            };
            m_tiles[tileID] = tile;
        }
        tile.m_pokeTime = Time.time;
        if (tile.m_buildTime < Time.time - m_tileTimeout) BuildTile(tile);
    }

    private void BuildTile(NavMeshTile tile)
    {
        tile.m_buildTime = Time.time;
    }

    private Vector3Int GetTile(Vector3 point, AgentType agentType)
    {
        return new Vector3Int(Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize),
            Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize), (int)agentType);
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false,
        bool cleanup = true, bool havePartialPath = false)
    {
        // requireFullPath, cleanup and havePartialPath are ignored, and the answer is always true,
        // whereas the game can fail when no navmesh path joins the points.
        PokeTile(GetTile(from, agentType));
        PokeTile(GetTile(to, agentType));
        if (path != null)
        {
            path.Clear();
            path.Add(from);
            path.Add(to);
        }
        return true;
    }

    /// <summary>
    /// Always true here, unlike the game, which reports whether the navmesh connects the two
    /// points.
    /// </summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
}
