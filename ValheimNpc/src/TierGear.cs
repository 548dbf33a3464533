/*
 * Maps world biomes onto a progression tier from 0 to 7 and derives per-tier values from it: hire
 * cost, maximum health, a biome name token and gear kits. A second class filters trader stock for
 * the local player by that same tier scale. For each stock row it looks up the first tier whose
 * stock list names the prefab, and checks whether the boss key for that tier is set or the item's
 * material is known. It then combines the two results according to the configured gate mode. The
 * prefab-to-tier lookup is built lazily on first use and kept for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Biome tiers in progression order. Each tier sets the hire cost, the maximum health and the gear
/// kits that vikings of that tier are given.
/// </summary>
internal static class Tiers
{
    /// <summary>
    /// Array index is the tier number, so this order must match the outer order of Kits and of the
    /// boss key table further down.
    /// </summary>
    public static readonly Heightmap.Biome[] Biomes =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    /// <summary>
    /// Kept equal to the length of Biomes; BiomeToken clamps against it.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// Uses an exact match on the enum value, so any biome not listed here counts as tier 0.
    /// </summary>
    public static int FromBiome(Heightmap.Biome biome)
    {
        int i = System.Array.IndexOf(Biomes, biome);
        return i >= 0 ? i : 0;
    }

    /// <summary>
    /// Returns 0 when no world generator exists yet, as well as for unlisted biomes.
    /// </summary>
    public static int AtPosition(Vector3 position)
    {
        return WorldGenerator.instance != null ? FromBiome(WorldGenerator.instance.GetBiome(position)) : 0;
    }

    /// <summary>
    /// Builds a localization token from the enum name, for example tier 1 gives
    /// "$biome_blackforest" and tier 12 clamps to 7, giving "$biome_deepnorth".
    /// </summary>
    public static string BiomeToken(int tier)
    {
        return "$biome_" + Biomes[Mathf.Clamp(tier, 0, Count - 1)].ToString().ToLower();
    }

    /// <summary>
    /// Scales linearly with the tier: with a configured cost of 100, a swamp viking (tier 2) costs
    /// 300.
    /// </summary>
    public static int HireCost(int tier) { return Plugin.HireCost.Value * (tier + 1); }
    /// <summary>
    /// Grows linearly from the base value, for example a base of 100 and 50 per tier gives 250 at
    /// tier 3 (mountain).
    /// </summary>
    public static float MaxHealth(int tier) { return Plugin.Health.Value + Plugin.HealthPerTier.Value * tier; }

    // Five kits per tier, weapons listed before armor; "|" separates alternative prefab names.
    public static readonly string[][][] Kits =
    {
        new[] // meadows
        {
            new[] { "AxeFlint", "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" },
            new[] { "SpearFlint", "ShieldWood", "ArmorRagsChest", "ArmorRagsLegs" },
            new[] { "Bow", "ArrowWood", "KnifeFlint", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
            new[] { "Club", "ShieldWoodTower", "ArmorRagsChest", "ArmorLeatherLegs", "HelmetLeather" },
            new[] { "AxeStone", "KnifeFlint", "ArmorRagsChest", "ArmorRagsLegs", "CapeDeerHide" },
        },
        new[] // black forest
        {
            new[] { "SwordBronze", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze" },
            new[] { "AxeBronze", "ShieldWood", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide" },
            new[] { "MaceBronze", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorTrollLeatherLegs", "HelmetBronze" },
            new[] { "AtgeirBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetTrollLeather", "CapeTrollHide" },
            new[] { "BowFineWood", "ArrowBronze|ArrowFlint", "KnifeCopper", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather" },
        },
        new[] { // swamp
            new[] { "SwordIron", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" },
            new[] { "AxeIron", "ShieldIronBuckler|ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" },
            new[] { "MaceIron", "ShieldIronTower", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" },
            new[] { "SpearElderbark", "ShieldBanded", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" },
            new[] { "BowHuntsman", "ArrowIron", "KnifeCopper", "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" },
        },
        new[] { // mountain
            new[] { "SwordSilver", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
            new[] { "MaceSilver", "ShieldSerpentscale", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake" },
            new[] { "SpearWolfFang|SpearWolffang|SpearElderbark", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
            new[] { "KnifeSilver", "ShieldSerpentscale", "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring" },
            new[] { "BowDraugrFang", "ArrowObsidian|ArrowSilver", "KnifeSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
        },
        new[] { // plains
            new[] { "SwordBlackmetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" },
            new[] { "AxeBlackMetal", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" },
            new[] { "MaceNeedle", "ShieldBlackmetalTower", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded" },
            new[] { "AtgeirBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" },
            new[] { "BowDraugrFang", "ArrowNeedle", "KnifeBlackMetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" },
        },
        new[] { // mistlands
            new[] { "SwordMistwalker", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
            new[] { "AxeJotunBane", "ShieldCarapaceBuckler", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace" },
            new[] { "SpearCarapace", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
            new[] { "StaffFireball", "KnifeSkollAndHati", "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" },
            new[] { "BowSpineSnap", "ArrowCarapace", "KnifeSkollAndHati", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace" },
        },
        new[] { // ashlands
            new[] { "SwordNiedhogg", "ShieldFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh" },
            new[] { "AxeBerzerkr", "ArmorAshlandsMediumChest|ArmorMediumAshlandsChest", "ArmorAshlandsMediumlegs|ArmorMediumAshlandsLegs", "HelmetAshlandsMediumHood|HelmetAshlandsMedium", "CapeAsksvin" },
            new[] { "MaceEldner", "ShieldFlametalTower", "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal" },
            new[] { "StaffLightning|StaffFireball", "KnifeSkollAndHati", "ArmorMageChest_Ashlands|ArmorMageAshlandsChest", "ArmorMageLegs_Ashlands|ArmorMageAshlandsLegs", "HelmetMage_Ashlands|HelmetAshlandsMage", "CapeAsh" },
            new[] { "BowAshlands", "ArrowCharred", "KnifeSkollAndHati", "ArmorAshlandsMediumChest|ArmorMediumAshlandsChest", "ArmorAshlandsMediumlegs|ArmorMediumAshlandsLegs", "HelmetAshlandsMediumHood|HelmetAshlandsMedium", "CapeAsksvin" },
        },
        new[] // deep north
        {
            new[] { "SwordGold", "ShieldGold", "ArmorHeavyDNChest|ArmorDeepNorthHeavyChest", "ArmorHeavyDNLegs|ArmorDeepNorthHeavylegs", "HelmetDNHeavy", "CapeDeepNorth" },
            new[] { "AxeGold", "ShieldGoldBuckler", "ArmorMediumDNChest|ArmorDeepNorthMediumChest", "ArmorMediumDNLegs|ArmorDeepNorthMediumlegs", "HelmetDNMedium|HelmetDNMediumHood", "CapeDeepNorth" },
            new[] { "MaceGold", "ShieldGoldTower", "ArmorHeavyDNChest|ArmorDeepNorthHeavyChest", "ArmorHeavyDNLegs|ArmorDeepNorthHeavylegs", "HelmetDNHeavy" },
            new[] { "SpearGold|AtgeirGold", "ShieldGold", "ArmorMediumDNChest|ArmorDeepNorthMediumChest", "ArmorMediumDNLegs|ArmorDeepNorthMediumlegs", "HelmetDNMedium|HelmetDNMediumHood", "CapeDeepNorth" },
            new[] { "BowGold", "ArrowBloodGold|Arrow_BloodGold|ArrowCharred", "KnifeGold", "ArmorMediumDNChest|ArmorDeepNorthMediumChest", "ArmorMediumDNLegs|ArmorDeepNorthMediumlegs", "HelmetDNMediumHood|HelmetDNMedium", "CapeDeepNorth" },
        },
    };
}

/// <summary>
/// Hides trader stock rows according to the configured gate: until the boss of the row's tier has
/// been defeated, until the local player knows the item's material, or when either is true.
/// </summary>
internal static class TraderProgress
{
    /// <summary>
    /// Lazily filled cache from item prefab name to the lowest tier whose stock list contains it;
    /// null until the first TierOf call.
    /// </summary>
    private static Dictionary<string, int> s_tierOf;

    internal static int TierOf(string prefab)
    {
        // The map is built once, so later changes to VikingNpc.StockTiers are not reflected.
        if (s_tierOf == null)
        {
            s_tierOf = new Dictionary<string, int>();
            // Tiers are walked in ascending order and existing keys are skipped, so a prefab
            // listed in several tiers keeps the earliest one.
            for (int tier = 0; tier < VikingNpc.StockTiers.Length; tier++)
                foreach (var entry in VikingNpc.StockTiers[tier])
                    if (!s_tierOf.ContainsKey(entry.Item1)) s_tierOf[entry.Item1] = tier;
        }
        // Returns -1 for prefabs that no tier lists, which Allowed treats as having no boss
        // requirement.
        return s_tierOf.TryGetValue(prefab, out int t) ? t : -1;
    }

    /// <summary>
    /// Indexed by tier. Tier 0 has no boss, and tiers 6 and 7 are gated by the same key.
    /// </summary>
    private static readonly string[] BiomeBossKeys =
    {
        null, "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_fader",
    };

    /// <summary>
    /// Passes when the key is set either as a world-wide global key or as a unique key on the given
    /// player.
    /// </summary>
    private static bool BossDone(Player player, int tier)
    {
        if (tier <= 0) return true;
        // Tiers above the table's range clamp to its last entry rather than indexing out of
        // bounds.
        string key = BiomeBossKeys[Math.Min(tier, BiomeBossKeys.Length - 1)];
        // With a null player only the global key is consulted, and without a ZoneSystem only the
        // player key counts.
        return key == null || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) || (player != null && player.HaveUniqueKey(key));
    }

    /// <summary>
    /// Decides whether a single stock row stays visible; rows with no prefab are always kept.
    /// </summary>
    internal static bool Allowed(Trader.TradeItem row, Player player)
    {
        TraderGateMode mode = Plugin.TraderProgressGate.Value;
        if (mode == TraderGateMode.Off || row?.m_prefab == null) return true;
        int tier = TierOf(row.m_prefab.gameObject.name);
        // Compares the item's shared name token against the player's known materials; always false
        // without a player.
        bool crafted = player != null && player.IsKnownMaterial(row.m_prefab.m_itemData.m_shared.m_name);
        // Unlisted items (tier -1) count as boss-cleared, so Bosses mode shows them.
        bool done = tier < 0 || BossDone(player, tier);
        switch (mode)
        {
            // Ignores material knowledge entirely, so tier 0 rows always pass here via the check
            // in BossDone.
            case TraderGateMode.Bosses: return done;
            // Hides even tier 0 items until their material is known.
            case TraderGateMode.Crafted: return crafted;
            // Any other mode accepts either condition, and tier 0 always passes. An unlisted item
            // (tier -1) is shown only once its material is known, because the first clause
            // requires a listed tier. Example: a tier 2 row before the swamp boss passes only if
            // its material is known.
            default: return (tier >= 0 && done) || crafted || tier == 0;
        }
    }

    /// <summary>
    /// Returns the same list instance when gating is off; otherwise returns a new filtered list,
    /// leaving the input untouched.
    /// </summary>
    internal static System.Collections.Generic.List<Trader.TradeItem> Filter(System.Collections.Generic.List<Trader.TradeItem> stock)
    {
        // Read once so every row is judged against the same local player, which may be null on a
        // dedicated server.
        Player player = Player.m_localPlayer;
        return Plugin.TraderProgressGate.Value == TraderGateMode.Off ? stock : stock.Where(row => Allowed(row, player)).ToList();
    }
}
