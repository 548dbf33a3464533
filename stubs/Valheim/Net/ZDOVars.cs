// Stand-in for the game itself: ZDOVars, the hashed names of the ZDO keys the game stores.
public static class ZDOVars
{
    /// <summary>
    /// These hashes come from this stub's GetStableHashCode, an FNV-1a hash, so they differ from
    /// the game's numbers for the same names; they match only keys hashed through the same stub
    /// method.
    /// </summary>
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_hairColor = "hairColor".GetStableHashCode();
    public static readonly int s_beardItem = "beardItem".GetStableHashCode();
    public static readonly int s_skinColor = "skinColor".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_hairItem = "hairItem".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_maxHealth = "maxHealth".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();

    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}
