// Stand-in for the game itself: the vanilla objects the workers' jobs look for in the world — rocks that are mined, wild
// pickables (berry bushes and the like), the Cultivator's pieces (tilling, crop seeds and tree saplings, each a Plant growing
// into its pickable crop or tree), the stations (cooking station, fermenter, beehive, smelter, charcoal kiln, windmill) and
// the cauldron's dishes, with the items they need. Register calls BuildProduction after the trees.
using UnityEngine;

public static partial class VanillaPrefabs
{
    // Items the production objects use that the item list lacks.
    private static readonly string[] ProductionItemNames =
    {
        "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "BeechSeeds", "BirchSeeds", "Acorn", "PineCone", "BarleyFlour", "Thistle",
        "DeerMeat", "WolfMeat", "QueenBee", "SurtlingCore", "MeadBaseTasty", "MeadBaseHealthMinor", "MeadBasePoisonResist",
        "MeadBaseFrostResist",
    };

    // Crops of the Cultivator: sapling, seed (its cost), pickable it grows into, what that gives and how many, where it grows.
    private const Heightmap.Biome Fields = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
    private static readonly (string sapling, string seed, string grown, string produce, int amount, Heightmap.Biome biome)[] CropPlants =
    {
        ("sapling_carrot", "CarrotSeeds", "Pickable_Carrot", "Carrot", 1, Fields),
        ("sapling_turnip", "TurnipSeeds", "Pickable_Turnip", "Turnip", 1, Fields),
        ("sapling_onion", "OnionSeeds", "Pickable_Onion", "Onion", 1, Fields),
        ("sapling_seedcarrot", "Carrot", "Pickable_SeedCarrot", "CarrotSeeds", 3, Fields),
        ("sapling_seedturnip", "Turnip", "Pickable_SeedTurnip", "TurnipSeeds", 3, Fields),
        ("sapling_seedonion", "Onion", "Pickable_SeedOnion", "OnionSeeds", 3, Fields),
        ("sapling_barley", "Barley", "Pickable_Barley", "Barley", 2, Heightmap.Biome.Plains),
        ("sapling_flax", "Flax", "Pickable_Flax", "Flax", 2, Heightmap.Biome.Plains),
    };

    // Tree saplings of the Cultivator: sapling, seed, the tree it grows into (BuildTrees), where it grows.
    private static readonly (string sapling, string seed, string tree, Heightmap.Biome biome)[] TreePlants =
    {
        ("Beech_Sapling", "BeechSeeds", "Beech1", Heightmap.Biome.Meadows),
        ("Birch_Sapling", "BirchSeeds", "Birch1", Heightmap.Biome.Meadows | Heightmap.Biome.Plains),
        ("Oak_Sapling", "Acorn", "Oak1", Heightmap.Biome.Meadows | Heightmap.Biome.Plains),
        ("PineTree_Sapling", "PineCone", "Pine", Heightmap.Biome.BlackForest),
    };

    // Wild pickables: prefab, item, minutes until it bears again.
    private static readonly (string name, string item, int respawn)[] WildPickables =
    {
        ("RaspberryBush", "Raspberry", 300), ("BlueberryBush", "Blueberries", 300), ("Pickable_Mushroom", "Mushroom", 240),
        ("Pickable_Thistle", "Thistle", 240),
    };

    // Dishes of the cauldron: dish, how many, ingredients.
    private static readonly (string dish, int amount, (string item, int amount)[] needs)[] CauldronDishes =
    {
        ("QueensJam", 4, new[] { ("Raspberry", 8), ("Blueberries", 6) }),
        ("DeerStew", 1, new[] { ("Blueberries", 1), ("CookedDeerMeat", 1), ("Carrot", 1) }),
        ("TurnipStew", 1, new[] { ("CookedMeat", 1), ("Turnip", 3) }),
        ("Sausages", 4, new[] { ("Entrails", 4), ("RawMeat", 1), ("Thistle", 4) }),
        ("OnionSoup", 1, new[] { ("Onion", 3) }),
        ("Eyescream", 1, new[] { ("GreydwarfEye", 3), ("FreezeGland", 1) }),
        ("BloodPudding", 1, new[] { ("Thistle", 2), ("Bloodbag", 2), ("BarleyFlour", 4) }),
    };

    private static void BuildProduction()
    {
        foreach (string name in ProductionItemNames)
        {
            ItemDrop drop = BuildItem(name);
            if (name.StartsWith("MeadBase", System.StringComparison.Ordinal)) drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        }
        BuildRocks();
        BuildWildPickables();
        BuildCultivatorPieces(Item("Cultivator").m_itemData.m_shared.m_buildPieces);
        BuildStations(Item("Hammer").m_itemData.m_shared.m_buildPieces);
        BuildCauldronRecipes();
    }

    /// <summary>An item as BuildItems makes them; mead bases and raw meat are materials, not something to drink or eat.</summary>
    private static DropTable Drops(int min, int max, params string[] items)
    {
        DropTable table = new DropTable { m_dropMin = min, m_dropMax = max };
        foreach (string item in items)
            table.m_drops.Add(new DropTable.DropData { m_item = s_db.GetItemPrefab(item), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
        return table;
    }

    private static GameObject Rock(string name, Vector3 size)
    {
        GameObject go = NewPrefab(name);
        AddWord("$piece_" + name.ToLowerInvariant(), name);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        SetLayer(go, "static_solid");
        AddToScene(go);
        return go;
    }

    /// <summary>Rocks the miner breaks with a pickaxe: a rock (MineRock), a big rock (MineRock5), ore deposits, a small rock (Destructible).</summary>
    private static void BuildRocks()
    {
        MineRock rock = Rock("Rock_4", new Vector3(1.6f, 1.2f, 1.6f)).AddComponent<MineRock>();
        rock.m_name = "$piece_rock_4";
        rock.m_health = 60f;
        rock.m_dropItems = Drops(3, 5, "Stone");

        MineRock5 big = Rock("Rock_3", new Vector3(3f, 2f, 3f)).AddComponent<MineRock5>();
        big.m_name = "$piece_rock_3";
        big.m_health = 100f;
        big.m_dropItems = Drops(6, 10, "Stone");

        MineRock5 copper = Rock("rock4_copper", new Vector3(3f, 2f, 3f)).AddComponent<MineRock5>();
        copper.m_name = "$piece_rock4_copper";
        copper.m_health = 100f;
        copper.m_minToolTier = 2;
        copper.m_dropItems = Drops(4, 6, "CopperOre", "CopperOre", "Stone");

        MineRock tin = Rock("MineRock_Tin", new Vector3(1.6f, 1f, 1.6f)).AddComponent<MineRock>();
        tin.m_name = "$piece_minerock_tin";
        tin.m_health = 60f;
        tin.m_minToolTier = 2;
        tin.m_dropItems = Drops(3, 5, "TinOre", "TinOre", "Stone");

        GameObject small = Rock("Rock_destructible", new Vector3(1f, 0.6f, 1f));
        small.AddComponent<Destructible>().m_health = 30f;
        small.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(2, 4, "Stone");
    }

    /// <summary>Berry bushes, mushrooms and thistle: picked, they bear again after a while.</summary>
    private static void BuildWildPickables()
    {
        foreach ((string name, string item, int respawn) in WildPickables)
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<SphereCollider>().radius = 0.5f;
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = s_db.GetItemPrefab(item);
            pickable.m_respawnTimeMinutes = respawn;
            SetLayer(go, "Default");
            AddToScene(go);
        }
    }

    /// <summary>A planted seed or sapling: a piece costing its seed that grows into grown after growTime seconds of world time.</summary>
    private static GameObject Sapling(string name, string seed, GameObject grown, Heightmap.Biome biome, bool cultivated, float growTime, float growRadius)
    {
        GameObject go = NewPrefab(name);
        CapsuleCollider stem = go.AddComponent<CapsuleCollider>();
        stem.radius = 0.2f;
        stem.height = 0.6f;
        stem.center = new Vector3(0f, 0.3f, 0f);
        string token = "$piece_" + name.ToLowerInvariant();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_icon = BlankIcon;
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_resources = Cost((seed, 1));
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = token;
        plant.m_grownPrefabs = new[] { grown };
        plant.m_biome = biome;
        plant.m_needCultivatedGround = cultivated;
        plant.m_growTime = growTime;
        plant.m_growRadius = growRadius;
        AddWord(token, name);
        SetLayer(go, "piece_nonsolid");
        AddToScene(go);
        return go;
    }

    /// <summary>The Cultivator's pieces: tilling the ground, the crops (grown into their pickables) and the tree saplings.</summary>
    private static void BuildCultivatorPieces(PieceTable cultivator)
    {
        GameObject till = NewPrefab("cultivate_v2", false);
        Piece tilling = till.AddComponent<Piece>();
        tilling.m_name = "$piece_cultivate";
        tilling.m_icon = BlankIcon;
        tilling.m_category = Piece.PieceCategory.Misc;
        AddWord(tilling.m_name, "cultivate");
        TerrainOp op = till.AddComponent<TerrainOp>();
        op.m_settings.m_paintCleared = true;
        op.m_settings.m_paintType = TerrainOp.PaintType.Cultivate;
        op.m_settings.m_paintRadius = 2f;
        AddNonNetView(till);
        cultivator.m_pieces.Add(till);

        foreach ((string sapling, string seed, string grownName, string produce, int amount, Heightmap.Biome biome) in CropPlants)
        {
            GameObject grown = NewPrefab(grownName);
            CapsuleCollider stalk = grown.AddComponent<CapsuleCollider>();
            stalk.radius = 0.3f;
            stalk.height = 0.8f;
            stalk.center = new Vector3(0f, 0.4f, 0f);
            Pickable crop = grown.AddComponent<Pickable>();
            crop.m_itemPrefab = s_db.GetItemPrefab(produce);
            crop.m_amount = amount;
            SetLayer(grown, "piece_nonsolid");
            AddToScene(grown);
            cultivator.m_pieces.Add(Sapling(sapling, seed, grown, biome, true, 4000f, 0.5f));
        }

        foreach ((string sapling, string seed, string tree, Heightmap.Biome biome) in TreePlants)
            cultivator.m_pieces.Add(Sapling(sapling, seed, s_scene.GetPrefab(tree), biome, false, 3000f, 2f));
    }

    private static Smelter Mill(GameObject go, string token, int maxOre, float secPerProduct, params (string from, string to)[] conversions)
    {
        Smelter smelter = go.AddComponent<Smelter>();
        smelter.m_name = token;
        smelter.m_maxOre = maxOre;
        smelter.m_secPerProduct = secPerProduct;
        foreach ((string from, string to) in conversions)
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(from), m_to = Item(to) });
        return smelter;
    }

    /// <summary>The hammer's production stations: cooking station, fermenter, beehive, smelter, charcoal kiln, windmill.</summary>
    private static void BuildStations(PieceTable hammer)
    {
        Piece.PieceCategory craft = Piece.PieceCategory.Crafting, misc = Piece.PieceCategory.Misc;

        GameObject cooking = NewPiece("piece_cookingstation", "$piece_cookingstation", craft, 100f, ("Wood", 2));
        CookingStation station = cooking.AddComponent<CookingStation>();
        station.m_name = "$piece_cookingstation";
        station.m_overCookedItem = Item("Coal");
        station.m_slots = new[] { Child(cooking, "slot0", new Vector3(-0.3f, 0.8f, 0f)), Child(cooking, "slot1", new Vector3(0.3f, 0.8f, 0f)) };
        station.m_conversion = new[]
        {
            new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat"), m_cookTime = 25f },
            new CookingStation.ItemConversion { m_from = Item("DeerMeat"), m_to = Item("CookedDeerMeat"), m_cookTime = 25f },
            new CookingStation.ItemConversion { m_from = Item("WolfMeat"), m_to = Item("CookedWolfMeat"), m_cookTime = 30f },
        };
        hammer.m_pieces.Add(cooking);

        GameObject barrel = NewPiece("fermenter", "$piece_fermenter", craft, 200f, ("FineWood", 30), ("Resin", 10));
        Fermenter fermenter = barrel.AddComponent<Fermenter>();
        fermenter.m_name = "$piece_fermenter";
        fermenter.m_fermentationDuration = 2400f;
        foreach (string mead in new[] { "MeadTasty", "MeadHealthMinor", "MeadPoisonResist", "MeadFrostResist" })
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item(mead.Replace("Mead", "MeadBase")), m_to = Item(mead), m_producedItems = 6 });
        hammer.m_pieces.Add(barrel);

        GameObject hive = NewPiece("piece_beehive", "$piece_beehive", misc, 100f, ("Wood", 10), ("QueenBee", 1));
        Beehive bees = hive.AddComponent<Beehive>();
        bees.m_name = "$piece_beehive";
        bees.m_honeyItem = Item("Honey");
        bees.m_maxHoney = 4;
        bees.m_secPerUnit = 1200f;
        hammer.m_pieces.Add(hive);

        GameObject smelter = NewPiece("smelter", "$piece_smelter", craft, 500f, ("Stone", 50), ("SurtlingCore", 5));
        Smelter furnace = Mill(smelter, "$piece_smelter", 10, 30f, ("CopperOre", "Copper"), ("TinOre", "Tin"), ("IronScrap", "Iron"), ("SilverOre", "Silver"));
        furnace.m_fuelItem = Item("Coal");
        furnace.m_maxFuel = 20;
        furnace.m_fuelPerProduct = 2;
        hammer.m_pieces.Add(smelter);

        GameObject kiln = NewPiece("charcoal_kiln", "$piece_charcoalkiln", craft, 500f, ("Stone", 20), ("SurtlingCore", 5));
        Mill(kiln, "$piece_charcoalkiln", 25, 15f, ("Wood", "Coal"), ("RoundLog", "Coal"), ("FineWood", "Coal"));
        hammer.m_pieces.Add(kiln);

        GameObject windmill = NewPiece("windmill", "$piece_windmill", craft, 500f, ("FineWood", 15), ("Stone", 20));
        Mill(windmill, "$piece_windmill", 50, 10f, ("Barley", "BarleyFlour"));
        hammer.m_pieces.Add(windmill);
    }

    /// <summary>The cauldron's dishes as ObjectDB recipes made at the cauldron.</summary>
    private static void BuildCauldronRecipes()
    {
        CraftingStation cauldron = s_scene.GetPrefab("piece_cauldron").GetComponent<CraftingStation>();
        foreach ((string dish, int amount, (string item, int amount)[] needs) in CauldronDishes)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + dish;
            recipe.m_item = Item(dish);
            recipe.m_amount = amount;
            recipe.m_craftingStation = cauldron;
            recipe.m_resources = Cost(needs);
            s_db.m_recipes.Add(recipe);
        }
    }
}
