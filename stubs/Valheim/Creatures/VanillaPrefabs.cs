// Stand-in for the game itself: the vanilla prefabs that the project asks for by name (the "Player" prefab the viking is cloned
// from, "Coins" and the other items, the hammer's pieces, creatures and traders), built as plain GameObjects with the components
// the code looks up. They are built once, at the main menu (Load), into lists that stand for the game's own ZNetScene and
// ObjectDB prefabs; the world's ObjectDB.Awake takes them in (TakeIn), as the world's registries carry the game's prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static GameObject s_root;
    private static ZNetScene s_scene;
    private static ObjectDB s_db;
    // Missing art: every vanilla piece and item shows this one blank icon.
    private static readonly Sprite BlankIcon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);

    // Names of the item prefabs the project names.
    private static readonly string[] ItemNames =
    {
        "Amber", "AmberPearl", "ArmorBronzeChest", "ArmorBronzeLegs", "ArmorCarapaceChest", "ArmorCarapaceLegs", "ArmorDress", "ArmorDress1",
        "ArmorDress10", "ArmorDress2", "ArmorDress3", "ArmorDress4", "ArmorDress5", "ArmorDress6", "ArmorDress7", "ArmorDress8", "ArmorDress9",
        "ArmorFenringChest", "ArmorFenringLegs", "ArmorFlametalChest", "ArmorFlametalLegs", "ArmorIronChest", "ArmorIronLegs",
        "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorMageChest", "ArmorMageLegs", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
        "ArmorRagsChest", "ArmorRagsLegs", "ArmorRootChest", "ArmorRootLegs", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
        "ArmorTunic", "ArmorTunic1", "ArmorTunic10", "ArmorTunic2", "ArmorTunic3", "ArmorTunic4", "ArmorTunic5", "ArmorTunic6",
        "ArmorTunic7", "ArmorTunic8", "ArmorTunic9", "ArmorWolfChest", "ArmorWolfLegs", "ArrowBronze", "ArrowCarapace", "ArrowCharred",
        "ArrowFlint", "ArrowIron", "ArrowNeedle", "ArrowObsidian", "ArrowWood", "AskHide", "AtgeirBlackmetal", "AtgeirBronze",
        "AxeBerzerkr", "AxeBlackMetal", "AxeBronze", "AxeFlint", "AxeGold", "AxeIron", "AxeJotunBane", "AxeStone", "Barley",
        "BeltStrength", "BlackMetal", "BlackMetalScrap", "Blackwood", "BloodPudding", "Bloodbag", "Blueberries", "BoltBlackmetal",
        "BoltBone", "BoltCarapace", "BoltIron", "Bow", "BowAshlands", "BowDraugrFang", "BowFineWood", "BowGold", "BowHuntsman",
        "BowSpineSnap", "Bread", "CapeAsh", "CapeAsksvin", "CapeDeepNorth", "CapeDeerHide", "CapeFeather", "CapeLinen", "CapeLox",
        "CapeOdin", "CapeTrollHide", "CapeWolf", "Carapace", "Carrot", "Chain", "CharredBone", "ChickenEgg", "Club", "Coal", "Coins",
        "CookedDeerMeat", "CookedMeat", "CookedWolfMeat", "Copper", "CopperOre", "Crystal", "Cultivator", "DeerHide", "DeerStew",
        "Demister", "Eitr", "ElderBark", "Entrails", "Eyescream", "Feathers", "FineWood", "Fish1", "Fish10", "Fish11", "Fish12", "Fish2",
        "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "FishWraps", "FishingBait", "FishingBaitAshlands",
        "FishingBaitCave", "FishingBaitDeepNorth", "FishingBaitForest", "FishingBaitMistlands", "FishingBaitOcean", "FishingBaitPlains",
        "FishingBaitSwamp", "FishingRod", "FlametalNew", "FlametalOreNew", "Flax", "Flint", "FreezeGland", "Grausten", "GreydwarfEye",
        "Guck", "Hammer", "HelmetBronze", "HelmetCarapace", "HelmetDNHeavy", "HelmetDrake", "HelmetFenring", "HelmetFishingHat",
        "HelmetFlametal", "HelmetHat1", "HelmetHat10", "HelmetHat2", "HelmetHat3", "HelmetHat4", "HelmetHat5", "HelmetHat6", "HelmetHat7",
        "HelmetHat8", "HelmetHat9", "HelmetIron", "HelmetLeather", "HelmetMage", "HelmetMidsummerCrown", "HelmetOdin", "HelmetPadded",
        "HelmetPointyHat", "HelmetRoot", "HelmetSweatBand", "HelmetTroll", "HelmetTrollLeather", "HelmetYule", "Honey", "Iron",
        "IronScrap", "KnifeBlackMetal", "KnifeCopper", "KnifeFlint", "KnifeGold", "KnifeSilver", "KnifeSkollAndHati", "LeatherScraps",
        "LinenThread", "LoxPelt", "MaceBronze", "MaceEldner", "MaceGold", "MaceIron", "MaceNeedle", "MaceSilver", "MeadFrostResist",
        "MeadHealthMinor", "MeadPoisonResist", "MeadTasty", "Mushroom", "MushroomJotunPuffs", "Needle", "Obsidian", "Onion", "OnionSoup",
        "PickaxeAntler", "PickaxeBronze", "QueensJam", "Raspberry", "RawMeat", "Resin", "RoundLog", "Ruby", "Sap", "Sausages",
        "ShieldBanded", "ShieldBlackmetal", "ShieldBlackmetalTower", "ShieldBronzeBuckler", "ShieldCarapace", "ShieldCarapaceBuckler",
        "ShieldFlametal", "ShieldFlametalTower", "ShieldGold", "ShieldGoldBuckler", "ShieldGoldTower", "ShieldIronTower",
        "ShieldSerpentscale", "ShieldSilver", "ShieldWood", "ShieldWoodTower", "Silver", "SilverNecklace", "SilverOre", "Softtissue",
        "SparklingShroomshake", "SpearBronze", "SpearCarapace", "SpearElderbark", "SpearFlint", "StaffFireball", "StaffShield", "Stone",
        "SwordBlackmetal", "SwordBronze", "SwordGold", "SwordIron", "SwordMistwalker", "SwordNiedhogg", "SwordSilver", "Tankard", "Tar",
        "Thunderstone", "Tin", "TinOre", "Torch", "TrollHide", "TrophyAsksvin", "TrophyBlob", "TrophyBoar", "TrophyCharredMelee",
        "TrophyDeathsquito", "TrophyDeer", "TrophyDraugr", "TrophyDraugrElite", "TrophyFenring", "TrophyForestTroll", "TrophyGjall",
        "TrophyGoblin", "TrophyGoblinBrute", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyHatchling",
        "TrophyLeech", "TrophyLox", "TrophyMorgen", "TrophyNeck", "TrophySGolem", "TrophySeeker", "TrophySeekerBrute", "TrophySkeleton",
        "TrophyTick", "TrophyWolf", "TrophyWraith", "Turnip", "TurnipStew", "Vineberry", "WolfPelt", "Wood", "YggdrasilWood",
        "YmirRemains",
    };

    // Food: health, stamina.
    private static readonly Dictionary<string, (float hp, float stamina)> Foods = new Dictionary<string, (float, float)>
    {
        { "Raspberry", (7f, 20f) }, { "Blueberries", (8f, 25f) }, { "Honey", (8f, 35f) }, { "CookedMeat", (30f, 10f) },
        { "CookedDeerMeat", (35f, 12f) }, { "CookedWolfMeat", (45f, 15f) }, { "QueensJam", (14f, 40f) }, { "DeerStew", (45f, 15f) },
        { "Carrot", (10f, 32f) }, { "Turnip", (18f, 55f) }, { "TurnipStew", (18f, 55f) }, { "Sausages", (55f, 18f) },
        { "Onion", (13f, 40f) }, { "OnionSoup", (20f, 60f) }, { "Eyescream", (21f, 65f) }, { "Bread", (23f, 70f) },
        { "BloodPudding", (25f, 75f) }, { "FishWraps", (70f, 23f) }, { "Mushroom", (15f, 15f) }, { "MushroomJotunPuffs", (25f, 25f) },
        { "Vineberry", (30f, 30f) }, { "SparklingShroomshake", (30f, 30f) }, { "RawMeat", (0f, 0f) },
    };

    // Creatures: health, faction, animal (AnimalAI) or not, trophy.
    private static readonly (string name, float health, Character.Faction faction, bool animal, string trophy)[] Creatures =
    {
        ("Greyling", 30f, Character.Faction.ForestMonsters, false, ""),
        ("Boar", 10f, Character.Faction.ForestMonsters, false, "TrophyBoar"),
        ("Neck", 10f, Character.Faction.ForestMonsters, false, "TrophyNeck"),
        ("Deer", 10f, Character.Faction.AnimalsVeg, true, "TrophyDeer"),
        ("Greydwarf", 40f, Character.Faction.ForestMonsters, false, "TrophyGreydwarf"),
        ("Skeleton", 40f, Character.Faction.Undead, false, "TrophySkeleton"),
        ("Greydwarf_Elite", 150f, Character.Faction.ForestMonsters, false, "TrophyGreydwarfBrute"),
        ("Troll", 600f, Character.Faction.ForestMonsters, false, "TrophyForestTroll"),
        ("Draugr", 100f, Character.Faction.Undead, false, "TrophyDraugr"),
        ("Blob", 50f, Character.Faction.Undead, false, "TrophyBlob"),
        ("Leech", 60f, Character.Faction.Undead, false, "TrophyLeech"),
        ("Wraith", 100f, Character.Faction.Undead, false, "TrophyWraith"),
        ("Wolf", 80f, Character.Faction.MountainMonsters, false, "TrophyWolf"),
        ("Hatchling", 100f, Character.Faction.MountainMonsters, false, "TrophyHatchling"),
        ("Fenring", 300f, Character.Faction.MountainMonsters, false, "TrophyFenring"),
        ("StoneGolem", 1500f, Character.Faction.MountainMonsters, false, "TrophySGolem"),
        ("Goblin", 175f, Character.Faction.PlainsMonsters, false, "TrophyGoblin"),
        ("Deathsquito", 10f, Character.Faction.PlainsMonsters, false, "TrophyDeathsquito"),
        ("Lox", 1000f, Character.Faction.PlainsMonsters, false, "TrophyLox"),
        ("GoblinBrute", 800f, Character.Faction.PlainsMonsters, false, "TrophyGoblinBrute"),
        ("Seeker", 200f, Character.Faction.MistlandsMonsters, false, "TrophySeeker"),
        ("Tick", 50f, Character.Faction.MistlandsMonsters, false, "TrophyTick"),
        ("Gjall", 1000f, Character.Faction.MistlandsMonsters, false, "TrophyGjall"),
        ("SeekerBrute", 1600f, Character.Faction.MistlandsMonsters, false, "TrophySeekerBrute"),
        ("Charred_Melee", 600f, Character.Faction.Demon, false, "TrophyCharredMelee"),
        ("Asksvin", 500f, Character.Faction.Demon, false, "TrophyAsksvin"),
        ("Morgen", 2500f, Character.Faction.Demon, false, "TrophyMorgen"),
    };

    /// <summary>Builds the vanilla prefabs (once) into the lists of an inactive holder, the game's registries as assets.</summary>
    public static void Load()
    {
        if (s_root != null) return;
        GameObject lists = new GameObject("_VanillaLists");
        lists.SetActive(false); // their Awake does not run: they are not the world's registries
        UnityEngine.Object.DontDestroyOnLoad(lists);
        Register(lists.AddComponent<ZNetScene>(), lists.AddComponent<ObjectDB>());
    }

    /// <summary>The world's ZNetScene and ObjectDB take in the vanilla prefabs (built now if no main menu loaded them).</summary>
    public static void TakeIn(ZNetScene scene, ObjectDB db)
    {
        Load();
        foreach (GameObject go in s_scene.m_prefabs) if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
        foreach (GameObject go in s_scene.m_nonNetViewPrefabs) if (!scene.m_nonNetViewPrefabs.Contains(go)) scene.m_nonNetViewPrefabs.Add(go);
        foreach (var named in s_scene.m_namedPrefabs) scene.m_namedPrefabs[named.Key] = named.Value;
        foreach (GameObject go in s_db.m_items) if (!db.m_items.Contains(go)) db.m_items.Add(go);
        foreach (Recipe recipe in s_db.m_recipes) if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        foreach (StatusEffect se in s_db.m_StatusEffects) if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        if (Pathfinding.instance == null) new GameObject("_Pathfinding").AddComponent<Pathfinding>();
    }

    /// <summary>Builds the vanilla prefabs into these lists.</summary>
    private static void Register(ZNetScene scene, ObjectDB db)
    {
        s_scene = scene;
        s_db = db;
        bool disabled = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            s_root = new GameObject("_VanillaPrefabs");
            s_root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            BuildItems();
            BuildStatusEffects();
            PieceTable hammerTable = BuildPieces();
            db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
            db.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = NewPieceTable("_CultivatorPieceTable");
            BuildPlayer();
            BuildCreatures();
            BuildTraders();
            BuildTrees();
            BuildPortal();
            BuildShips();
            BuildWorld();
            BuildProduction();
            BuildAnimals();
        }
        finally
        {
            ZNetView.m_forceDisableInit = disabled;
        }
    }

    private static GameObject NewPrefab(string name, bool netView = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (netView) go.AddComponent<ZNetView>();
        return go;
    }

    /// <summary>An item prefab: a dropped item with its shared data made from its name, in ObjectDB and the scene.</summary>
    private static ItemDrop BuildItem(string name)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = MakeShared(name);
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_durability = drop.m_itemData.m_shared.m_maxDurability;
        AddWord(drop.m_itemData.m_shared.m_name, name);
        SetLayer(go, "item");
        s_db.m_items.Add(go);
        AddToScene(go);
        return drop;
    }

    private static void SetLayer(GameObject go, string layer)
    {
        go.layer = LayerMask.NameToLayer(layer);
        foreach (Transform child in go.transform) child.gameObject.layer = go.layer;
    }

    private static void AddNonNetView(GameObject go)
    {
        s_scene.m_nonNetViewPrefabs.Add(go);
        s_scene.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private static void AddToScene(GameObject go)
    {
        s_scene.m_prefabs.Add(go);
        s_scene.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private static ItemDrop Item(string name) => s_db.GetItemPrefab(name)?.GetComponent<ItemDrop>();

    /// <summary>English word for a vanilla object's token: the prefab name split at its capitals.</summary>
    private static void AddWord(string token, string prefabName)
    {
        if (string.IsNullOrEmpty(token) || token[0] != '$') return;
        // The game takes its English words from its own translation data. Here the word is made
        // from the prefab name instead: a space goes before each capital that follows a lower-case
        // letter and the first letter is raised, so "ArmorBronzeChest" becomes "Armor Bronze
        // Chest" and "piece_workbench" becomes "Workbench".
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        string name = prefabName.Replace("piece_", "").Replace("_", " ");
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) text.Append(' ');
            text.Append(i == 0 ? char.ToUpperInvariant(name[i]) : name[i]);
        }
        Localization.instance.AddWord(token.Substring(1), text.ToString());
    }

    // ---------- items ----------

    private static void BuildItems()
    {
        foreach (string name in ItemNames) BuildItem(name);
        // the unarmed blow of people and creatures
        GameObject unarmed = NewPrefab("PlayerUnarmed");
        ItemDrop fist = unarmed.AddComponent<ItemDrop>();
        fist.m_itemData.m_shared = MakeShared("PlayerUnarmed");
        fist.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        fist.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        fist.m_itemData.m_shared.m_damages.m_blunt = 5f;
        fist.m_itemData.m_shared.m_attack = MeleeAttack(1.5f);
        fist.m_itemData.m_dropPrefab = unarmed;
        s_db.m_items.Add(unarmed);
        AddToScene(unarmed);
    }

    /// <summary>
    /// Every melee weapon built here gets this one horizontal swing with the longsword animation.
    /// In the game, axes, maces, knives, spears and atgeirs each carry their own attack and
    /// animation.
    /// </summary>
    private static Attack MeleeAttack(float range) => new Attack
    {
        m_attackType = Attack.AttackType.Horizontal,
        m_attackAnimation = "swing_longsword",
        m_attackRange = range,
    };

    private static bool Starts(string name, params string[] prefixes)
    {
        foreach (string prefix in prefixes)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>An item's shared data worked out from its name: type, weight, stack, value, damage, armor, food.</summary>
    private static ItemDrop.ItemData.SharedData MakeShared(string name)
    {
        // Tokens come straight from the prefab name, so most differ from the game's own. SwordIron
        // gets "$item_swordiron" here, while the game's iron sword uses "$item_sword_iron".
        ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(),
            m_description = "$item_" + name.ToLowerInvariant() + "_description",
            m_itemType = ItemDrop.ItemData.ItemType.Material,
            m_maxStackSize = 50,
            m_weight = 1f,
            m_value = 0,
            m_maxQuality = 1,
            m_icons = new[] { BlankIcon },
            m_skillType = Skills.SkillType.None,
            m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = "" },
            m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = "" },
        };
        int tier = Tier(name);
        // Damage, block power, armor, weight and durability below all follow from this rough tier
        // by formula, while the game tunes each item on its own. SwordIron is tier 3 here, so its
        // slash is 10 + 10 × 3 = 40, its weight 2 + 3 = 5 and its durability 100 + 50 × 3 = 250.
        float damage = 10f + 10f * tier;
        ItemDrop.ItemData.ItemType weaponType = ItemDrop.ItemData.ItemType.OneHandedWeapon;

        if (name == "Coins")
        {
            shared.m_maxStackSize = 999;
            shared.m_weight = 0.1f;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        }
        else if (Starts(name, "Trophy"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            shared.m_maxStackSize = 20;
            shared.m_weight = 2f;
            shared.m_value = 0;
        }
        else if (Starts(name, "Armor"))
        {
            shared.m_itemType = name.EndsWith("Legs") || name.EndsWith("Greaves") ? ItemDrop.ItemData.ItemType.Legs : ItemDrop.ItemData.ItemType.Chest;
            SetArmor(shared, 2f + 6f * tier, 10f);
        }
        else if (Starts(name, "Helmet"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            SetArmor(shared, name.Contains("Hat") || name.Contains("SweatBand") || name.Contains("Crown") ? 0f : 2f + 4f * tier, 3f);
        }
        else if (Starts(name, "Cape"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            SetArmor(shared, 1f, 4f);
        }
        else if (Starts(name, "Belt", "Demister", "SilverNecklace"))
        {
            shared.m_itemType = name == "SilverNecklace" ? ItemDrop.ItemData.ItemType.Material : ItemDrop.ItemData.ItemType.Utility;
            shared.m_maxStackSize = name == "SilverNecklace" ? 50 : 1;
            shared.m_value = name == "SilverNecklace" ? 30 : 0;
        }
        else if (Starts(name, "Shield"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shared.m_maxStackSize = 1;
            shared.m_weight = name.Contains("Tower") ? 8f : 4f;
            shared.m_blockPower = 10f + 15f * tier;
            shared.m_skillType = Skills.SkillType.Blocking;
            shared.m_useDurability = true;
            shared.m_maxDurability = 200f;
        }
        else if (Starts(name, "Arrow", "Bolt"))
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            shared.m_maxStackSize = 100;
            shared.m_weight = 0.1f;
            shared.m_ammoType = Starts(name, "Arrow") ? "$ammo_arrows" : "$ammo_bolts";
            shared.m_damages.m_pierce = 20f + 10f * tier;
            GameObject projectile = NewPrefab(name + "_projectile", false);
            projectile.AddComponent<Projectile>();
            AddNonNetView(projectile);
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "", m_attackProjectile = projectile };
        }
        else
        {
            Skills.SkillType skill = Skills.SkillType.None;
            if (Starts(name, "Sword")) skill = Skills.SkillType.Swords;
            else if (Starts(name, "Axe")) skill = Skills.SkillType.Axes;
            else if (Starts(name, "Mace", "Club")) skill = Skills.SkillType.Clubs;
            else if (Starts(name, "Knife")) skill = Skills.SkillType.Knives;
            else if (Starts(name, "Spear")) skill = Skills.SkillType.Spears;
            else if (Starts(name, "Atgeir")) { skill = Skills.SkillType.Polearms; weaponType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; }
            else if (Starts(name, "Pickaxe")) { skill = Skills.SkillType.Pickaxes; weaponType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; }
            else if (Starts(name, "Bow")) { skill = Skills.SkillType.Bows; weaponType = ItemDrop.ItemData.ItemType.Bow; }
            else if (name == "StaffFireball") { skill = Skills.SkillType.ElementalMagic; weaponType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; }
            else if (name == "StaffShield") { skill = Skills.SkillType.BloodMagic; weaponType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; }
            else if (name == "Torch") { skill = Skills.SkillType.Clubs; weaponType = ItemDrop.ItemData.ItemType.Torch; }
            else if (name == "FishingRod") { skill = Skills.SkillType.Fishing; weaponType = ItemDrop.ItemData.ItemType.TwoHandedWeapon; }
            else if (name == "Hammer" || name == "Cultivator") { skill = Skills.SkillType.None; weaponType = ItemDrop.ItemData.ItemType.Tool; }

            if (skill != Skills.SkillType.None || weaponType == ItemDrop.ItemData.ItemType.Tool)
            {
                shared.m_itemType = weaponType;
                shared.m_skillType = skill;
                shared.m_maxStackSize = 1;
                shared.m_weight = weaponType == ItemDrop.ItemData.ItemType.Tool ? 2f : 2f + tier;
                shared.m_maxQuality = 4;
                shared.m_useDurability = true;
                shared.m_maxDurability = 100f + 50f * tier;
                shared.m_toolTier = tier;
                shared.m_aiAttackRange = 2f;
                if (skill == Skills.SkillType.Axes) { shared.m_damages.m_slash = damage; shared.m_damages.m_chop = damage; }
                else if (skill == Skills.SkillType.Pickaxes) { shared.m_damages.m_pierce = damage * 0.5f; shared.m_damages.m_pickaxe = damage; }
                else if (skill == Skills.SkillType.Clubs) shared.m_damages.m_blunt = damage;
                else if (skill == Skills.SkillType.Knives || skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms) shared.m_damages.m_pierce = damage;
                else if (skill == Skills.SkillType.Swords) shared.m_damages.m_slash = damage;
                else if (skill == Skills.SkillType.ElementalMagic) shared.m_damages.m_fire = damage;
                if (name == "Torch") { shared.m_damages.m_blunt = 2f; shared.m_damages.m_fire = 4f; }

                if (weaponType == ItemDrop.ItemData.ItemType.Bow)
                {
                    shared.m_damages.m_pierce = damage;
                    shared.m_ammoType = "$ammo_arrows";
                    shared.m_aiAttackRange = 30f;
                    shared.m_aiAttackRangeMin = 5f;
                    shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_projectileVel = 60f, m_attackRange = 30f };
                }
                else if (skill == Skills.SkillType.ElementalMagic)
                {
                    GameObject fireball = NewPrefab("staff_fireball_projectile", false);
                    Projectile projectile = fireball.AddComponent<Projectile>();
                    projectile.m_damage.m_fire = damage;
                    AddNonNetView(fireball);
                    shared.m_aiAttackRange = 20f;
                    shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_fireball", m_attackProjectile = fireball, m_projectileVel = 30f, m_attackRange = 20f };
                }
                else if (skill == Skills.SkillType.BloodMagic)
                {
                    GameObject shieldAoe = NewPrefab("staff_shield_aoe", false);
                    Aoe aoe = shieldAoe.AddComponent<Aoe>();
                    aoe.m_statusEffectIfPlayer = "Staff_shield"; // players are shielded; others get no effect of their own
                    aoe.m_hitEnemy = false;
                    aoe.m_hitOwner = true;
                    aoe.m_radius = 10f;
                    AddNonNetView(shieldAoe);
                    shared.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = "staff_shield", m_attackProjectile = shieldAoe, m_spawnOnTrigger = shieldAoe };
                }
                else if (weaponType != ItemDrop.ItemData.ItemType.Tool)
                {
                    shared.m_attack = MeleeAttack(skill == Skills.SkillType.Spears || skill == Skills.SkillType.Polearms ? 2.5f : 1.8f);
                }
                // The secondary attack is a copy of the primary. In the game most weapons have a
                // secondary attack of their own, such as a spear's throw.
                shared.m_secondaryAttack = shared.m_attack.Clone();
            }
            else if (Foods.TryGetValue(name, out (float hp, float stamina) food))
            {
                shared.m_itemType = food.hp > 0f ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material;
                shared.m_food = food.hp;
                shared.m_foodStamina = food.stamina;
                // Every food here lasts 1200 seconds with a regen of 2. In the game, burn time and
                // regeneration differ from food to food.
                shared.m_foodBurnTime = 1200f;
                shared.m_foodRegen = 2f;
                shared.m_maxStackSize = 20;
                shared.m_weight = 0.5f;
            }
            else if (Starts(name, "Mead"))
            {
                // Meads here are plain consumables with no status effect set. In the game,
                // drinking a mead applies its effect, such as healing or frost or poison
                // resistance.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 10;
                shared.m_weight = 1f;
            }
            else if (Starts(name, "Fish") && !Starts(name, "FishingBait", "FishWraps"))
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Fish;
                shared.m_maxStackSize = 1;
                shared.m_weight = 2f;
            }
            else if (Starts(name, "FishingBait"))
            {
                shared.m_maxStackSize = 100;
                shared.m_weight = 0.1f;
            }
            else if (name == "Amber" || name == "AmberPearl" || name == "Ruby")
            {
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_value = name == "Amber" ? 5 : name == "AmberPearl" ? 10 : 20;
                shared.m_weight = 0.1f;
            }
            else if (name == "Thunderstone" || name == "YmirRemains" || name == "ChickenEgg" || name == "Tankard")
            {
                shared.m_itemType = name == "Tankard" ? ItemDrop.ItemData.ItemType.Utility : ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = name == "Tankard" ? 1 : 20;
            }
            else if (name == "Wood" || name == "Stone" || name == "FineWood" || name == "RoundLog" || name == "ElderBark"
                || name == "YggdrasilWood" || name == "Blackwood" || name == "Grausten" || Starts(name, "Copper", "Tin", "Iron", "Silver", "BlackMetal", "Flametal"))
            {
                shared.m_weight = Starts(name, "Wood", "Stone", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Grausten") ? 2f : 10f;
                shared.m_maxStackSize = shared.m_weight >= 10f ? 30 : 50;
                if (name == "Copper" || name == "Tin" || name == "Iron" || name == "Silver" || name == "BlackMetal" || name == "FlametalNew")
                    shared.m_maxStackSize = 30;
            }
            else
            {
                shared.m_weight = 0.5f;
            }
        }
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy || shared.m_itemType == ItemDrop.ItemData.ItemType.Misc)
            shared.m_teleportable = true;
        // This prefix test leaves any name ending in Scrap teleportable, and it bars
        // SilverNecklace. In the game, IronScrap and BlackMetalScrap cannot pass through a portal,
        // and a silver necklace can.
        if (Starts(name, "Copper", "Tin", "Iron", "Silver", "BlackMetal", "Flametal") && !name.EndsWith("Scrap"))
            shared.m_teleportable = false;
        return shared;
    }

    private static void SetArmor(ItemDrop.ItemData.SharedData shared, float armor, float weight)
    {
        shared.m_maxStackSize = 1;
        shared.m_armor = armor;
        shared.m_armorPerLevel = 2f;
        shared.m_weight = weight;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
    }

    /// <summary>Rough tier of an item from the material in its name.</summary>
    private static int Tier(string name)
    {
        if (name.Contains("Flametal") || name.Contains("Ashlands") || name.Contains("Charred") || name.Contains("Niedhogg") || name.Contains("Asksvin") || name.Contains("DNHeavy") || name.Contains("SkollAndHati")) return 7;
        if (name.Contains("Carapace") || name.Contains("Mistwalker") || name.Contains("Mage") || name.Contains("Eldner") || name.Contains("JotunBane") || name.Contains("Berzerkr") || name.Contains("SpineSnap") || name.Contains("Staff")) return 6;
        if (name.Contains("Blackmetal") || name.Contains("BlackMetal") || name.Contains("Needle") || name.Contains("Padded") || name.Contains("Lox")) return 5;
        if (name.Contains("Silver") || name.Contains("Wolf") || name.Contains("Fenring") || name.Contains("Obsidian") || name.Contains("DraugrFang") || name.Contains("Drake")) return 4;
        if (name.Contains("Iron") || name.Contains("Root") || name.Contains("Banded") || name.Contains("Serpentscale") || name.Contains("Huntsman")) return 3;
        if (name.Contains("Bronze") || name.Contains("Troll") || name.Contains("Elderbark") || name.Contains("Copper") || name.Contains("FineWood") || name.Contains("Antler")) return 2;
        if (name.Contains("Flint") || name.Contains("Leather") || name.Contains("Club") || name.Contains("Torch") || name.Contains("Wood") || name.Contains("Rags") || name.Contains("Stone")) return 0;
        return 1;
    }

    // ---------- status effects ----------

    private static void BuildStatusEffects()
    {
        SE_Demister demister = ScriptableObject.CreateInstance<SE_Demister>();
        demister.name = "Demister";
        demister.m_name = "$item_demister";
        SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "Staff_shield";
        shield.m_name = "$se_shield";
        shield.m_ttl = 120f;
        SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
        rested.name = "Rested";
        rested.m_name = "$se_rested";
        rested.m_ttl = 480f;
        // Only these three status effects are registered. The game's ObjectDB holds many more,
        // such as wet, cold and burning.
        s_db.m_StatusEffects.Add(demister);
        s_db.m_StatusEffects.Add(shield);
        s_db.m_StatusEffects.Add(rested);
        Item("Demister").m_itemData.m_shared.m_equipStatusEffect = demister;
    }

    // ---------- pieces ----------

    private static PieceTable NewPieceTable(string name)
    {
        GameObject go = NewPrefab(name, false);
        PieceTable table = go.AddComponent<PieceTable>();
        table.m_categories = new List<Piece.PieceCategory>
        {
            Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench,
            Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture,
        };
        table.m_categoryLabels = new List<string> { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_building2", "$hud_furniture" };
        return table;
    }

    private static Piece.Requirement[] Cost(params (string item, int amount)[] items)
    {
        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        foreach ((string item, int amount) in items)
            requirements.Add(new Piece.Requirement { m_resItem = Item(item), m_amount = amount, m_recover = true });
        return requirements.ToArray();
    }

    private static GameObject NewPiece(string name, string token, Piece.PieceCategory category, float health, params (string item, int amount)[] cost)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<BoxCollider>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_icon = BlankIcon;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_resources = Cost(cost);
        AddWord(token, name);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_health = health;
        wear.m_materialType = name.StartsWith("stone", StringComparison.Ordinal) ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
        SetLayer(go, "piece");
        AddToScene(go);
        return go;
    }

    /// <summary>Trees the woodcutter fells: felled, a tree drops its wood at once (no log to cut up).</summary>
    private static void BuildTrees()
    {
        foreach ((string name, string wood, int tier) in new[] { ("Beech1", "Wood", 0), ("Birch1", "Wood", 0), ("Pine", "RoundLog", 0), ("Oak1", "FineWood", 2) })
        {
            GameObject go = NewPrefab(name);
            CapsuleCollider trunk = go.AddComponent<CapsuleCollider>();
            trunk.radius = 0.4f;
            trunk.height = 8f;
            trunk.center = new Vector3(0f, 4f, 0f);
            TreeBase tree = go.AddComponent<TreeBase>();
            tree.m_minToolTier = tier;
            tree.m_dropWhenDestroyed.m_dropMin = tree.m_dropWhenDestroyed.m_dropMax = 3;
            tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = s_db.GetItemPrefab(wood), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            SetLayer(go, "static_solid");
            AddToScene(go);
        }
    }

    /// <summary>A creature: a body with its name, word, faction, health, speeds and unarmed blow.</summary>
    private static Humanoid Beast(string name, float health, Character.Faction faction, float height, float radius)
    {
        Humanoid beast = Body(name, height, radius).AddComponent<Humanoid>();
        beast.m_name = "$enemy_" + name.Replace("_", "").ToLowerInvariant();
        AddWord(beast.m_name, name);
        beast.m_faction = faction;
        beast.m_health = health;
        // Every creature here shares these walk, move and run speeds. In the game each kind of
        // creature moves at its own pace.
        beast.m_walkSpeed = 1.5f;
        beast.m_speed = 2f;
        beast.m_runSpeed = 5f;
        beast.m_unarmedWeapon = Item("PlayerUnarmed");
        return beast;
    }

    private static Transform Child(GameObject go, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(go.transform, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    private static PieceTable BuildPieces()
    {
        PieceTable hammer = NewPieceTable("_HammerPieceTable");
        List<GameObject> pieces = hammer.m_pieces;
        Piece.PieceCategory misc = Piece.PieceCategory.Misc, craft = Piece.PieceCategory.Crafting, build = Piece.PieceCategory.BuildingWorkbench,
            furniture = Piece.PieceCategory.Furniture;

        GameObject workbench = NewPiece("piece_workbench", "$piece_workbench", craft, 400f, ("Wood", 10));
        CraftingStation bench = workbench.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        bench.m_rangeBuild = 20f;
        CircleProjector benchRing = Child(workbench, "AreaMarker", Vector3.zero).gameObject.AddComponent<CircleProjector>();
        benchRing.m_radius = bench.m_rangeBuild;
        bench.m_areaMarker = benchRing.gameObject;
        pieces.Add(workbench);

        foreach ((string name, int wood) in new[] { ("wood_floor", 2), ("wood_wall_half", 1), ("wood_roof", 2), ("wood_roof_45", 2), ("wood_pole", 1),
            ("wood_pole2", 1), ("wood_wall_roof", 2), ("wood_wall_roof_45", 2), ("woodwall", 2) })
        {
            GameObject part = NewPiece(name, "$piece_" + name.Replace("wood_", "wood"), build, 150f, ("Wood", wood));
            part.GetComponent<Piece>().m_craftingStation = bench;
            pieces.Add(part);
        }
        GameObject log = NewPiece("wood_pole_log_4", "$piece_woodpolelog4", build, 300f, ("RoundLog", 2));
        log.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(log);

        GameObject door = NewPiece("wood_door", "$piece_wooddoor", build, 300f, ("Wood", 4));
        door.AddComponent<Door>().m_name = "$piece_wooddoor";
        door.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(door);

        GameObject chest = NewPiece("piece_chest_wood", "$piece_chestwood", furniture, 200f, ("Wood", 10));
        Container container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 5;
        container.m_height = 2;
        container.m_privacy = Container.PrivacySetting.Public;
        chest.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(chest);

        GameObject sign = NewPiece("sign", "$piece_sign", furniture, 100f, ("FineWood", 1), ("Coal", 1));
        sign.AddComponent<Sign>();
        sign.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(sign);

        GameObject bed = NewPiece("bed", "$piece_bed", furniture, 200f, ("Wood", 8));
        bed.GetComponent<Piece>().m_craftingStation = bench;
        bed.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Bed;
        bed.GetComponent<Piece>().m_comfort = 1;
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f));
        pieces.Add(bed);

        foreach ((string name, string token) in new[] { ("fire_pit", "$piece_firepit"), ("hearth", "$piece_hearth") })
        {
            GameObject fire = NewPiece(name, token, misc, name == "hearth" ? 700f : 100f, name == "hearth" ? new[] { ("Stone", 15) } : new[] { ("Stone", 5), ("Wood", 2) });
            fire.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
            fire.GetComponent<Piece>().m_comfort = 1;
            Fireplace fireplace = fire.AddComponent<Fireplace>();
            fireplace.m_name = token;
            fireplace.m_fuelItem = Item("Wood");
            fireplace.m_maxFuel = name == "hearth" ? 20f : 10f;
            fireplace.m_secPerFuel = 5000f;
            fireplace.m_startFuel = 1f;
            pieces.Add(fire);
        }

        foreach ((string name, string fuel) in new[] { ("piece_groundtorch", "Resin"), ("piece_groundtorch_wood", "Resin"), ("piece_groundtorch_green", "GreydwarfEye"),
            ("piece_groundtorch_blue", "FreezeGland"), ("piece_dvergr_lantern_pole", "") })
        {
            GameObject torch = NewPiece(name, "$piece_" + name.Replace("piece_", "").Replace("_", ""), furniture, 100f, ("Wood", 2));
            if (fuel.Length > 0)
            {
                Fireplace fireplace = torch.AddComponent<Fireplace>();
                fireplace.m_name = torch.GetComponent<Piece>().m_name;
                fireplace.m_fuelItem = Item(fuel);
                fireplace.m_maxFuel = 4f;
                fireplace.m_startFuel = 2f;
                fireplace.m_secPerFuel = 5000f;
            }
            else
            {
                torch.GetComponent<Piece>().m_enabled = false;
            }
            pieces.Add(torch);
        }

        foreach (string name in new[] { "piece_banner01", "piece_banner02", "piece_banner03" })
        {
            GameObject banner = NewPiece(name, "$piece_" + name.Replace("piece_", ""), furniture, 100f, ("FineWood", 2), ("LeatherScraps", 2));
            banner.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Banner;
            banner.GetComponent<Piece>().m_comfort = 1;
            banner.GetComponent<Piece>().m_craftingStation = bench;
            pieces.Add(banner);
        }

        GameObject maypole = NewPiece("piece_maypole", "$piece_maypole", furniture, 100f, ("Wood", 10));
        maypole.GetComponent<Piece>().m_comfort = 1;
        pieces.Add(maypole);

        foreach (string name in new[] { "piece_table", "piece_table_round", "piece_table_oak" })
        {
            GameObject table = NewPiece(name, "$piece_" + name.Replace("piece_", "").Replace("_", ""), furniture, 200f, ("Wood", 4));
            table.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Table;
            table.GetComponent<Piece>().m_comfort = 1;
            table.GetComponent<Piece>().m_craftingStation = bench;
            pieces.Add(table);
        }

        GameObject chair = NewPiece("piece_chair", "$piece_chair", furniture, 100f, ("Wood", 2));
        Chair seat = chair.AddComponent<Chair>();
        seat.m_name = "$piece_chair";
        seat.m_attachPoint = Child(chair, "attach", new Vector3(0f, 0.5f, 0f));
        chair.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Chair;
        chair.GetComponent<Piece>().m_comfort = 1;
        pieces.Add(chair);

        GameObject cartography = NewPiece("piece_cartographytable", "$piece_cartographytable", craft, 300f, ("FineWood", 10), ("Copper", 2));
        cartography.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(cartography);

        GameObject cauldron = NewPiece("piece_cauldron", "$piece_cauldron", craft, 300f, ("Tin", 10));
        CraftingStation cook = cauldron.AddComponent<CraftingStation>();
        cook.m_name = "$piece_cauldron";
        pieces.Add(cauldron);

        GameObject ward = NewPiece("guard_stone", "$piece_guardstone", misc, 1000f, ("FineWood", 5), ("Stone", 5));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_areaMarker = Child(ward, "AreaMarker", Vector3.zero).gameObject.AddComponent<CircleProjector>();
        area.m_areaMarker.m_radius = 32f;
        ward.GetComponent<Piece>().m_craftingStation = bench;
        pieces.Add(ward);

        // the player's grave is not a hammer piece
        GameObject tomb = NewPrefab("Player_tombstone");
        tomb.AddComponent<BoxCollider>();
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "$piece_tombstone";
        grave.m_width = 8;
        grave.m_height = 4;
        grave.m_autoDestroyEmpty = true;
        tomb.AddComponent<TombStone>();
        SetLayer(tomb, "piece");
        AddToScene(tomb);

        return hammer;
    }

    // ---------- player ----------

    private static GameObject Body(string name, float height, float radius)
    {
        GameObject go = NewPrefab(name);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        CapsuleCollider collider = go.AddComponent<CapsuleCollider>();
        collider.height = height;
        collider.radius = radius;
        collider.center = new Vector3(0f, height * 0.5f, 0f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        Transform visual = Child(go, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        SetLayer(go, "character");
        return go;
    }

    /// <summary>"Player": body, network, Player with its fields, looks, skills.</summary>
    private static void BuildPlayer()
    {
        GameObject go = Body("Player", 1.85f, 0.4f);
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_helmet = Child(go, "Helmet_attach", new Vector3(0f, 1.75f, 0f));
        vis.m_leftHand = Child(go, "LeftHand_Attach", new Vector3(-0.3f, 1.1f, 0.2f));
        vis.m_rightHand = Child(go, "RightHand_Attach", new Vector3(0.3f, 1.1f, 0.2f));
        // The player gets no body models. The game's Player prefab has a VisEquipment with a male
        // and a female model.
        vis.m_models = new GameObject[0];
        go.AddComponent<Skills>();
        go.AddComponent<FootStep>();
        go.AddComponent<PlayerController>();
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_group = "";
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        player.m_crouchSpeed = 2f;
        player.m_walkSpeed = 1.6f;
        player.m_speed = 4f;
        player.m_runSpeed = 7f;
        player.m_swimSpeed = 2f;
        player.m_eye = Child(go, "EyePos", new Vector3(0f, 1.65f, 0f));
        player.m_unarmedWeapon = Item("PlayerUnarmed");
        player.m_beardItem = "";
        player.m_hairItem = "Hair1";
        AddToScene(go);
    }

    // ---------- creatures and traders ----------

    private static void BuildCreatures()
    {
        foreach ((string name, float health, Character.Faction faction, bool animal, string trophy) in Creatures)
        {
            // Size comes from health alone: at 500 or more a creature gets a 3 m capsule of radius
            // 1, so a Troll at 600 is big and a Wolf at 80 gets 1.6 m and 0.5. In the game, each
            // creature's collider fits its own model.
            bool big = health >= 500f;
            Humanoid character = Beast(name, health, faction, big ? 3f : 1.6f, big ? 1f : 0.5f);
            GameObject go = character.gameObject;
            if (animal)
            {
                AnimalAI ai = go.AddComponent<AnimalAI>();
                ai.m_viewRange = 20f;
            }
            else
            {
                MonsterAI ai = go.AddComponent<MonsterAI>();
                ai.m_viewRange = 20f;
                ai.m_alertRange = 9999f;
            }
            CharacterDrop drop = go.AddComponent<CharacterDrop>();
            // Every trophy drops with the same 20% chance, while the game sets that chance per
            // creature.
            if (trophy.Length > 0 && Item(trophy) != null)
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item(trophy).gameObject, m_amountMin = 1, m_amountMax = 1, m_chance = 0.2f, m_levelMultiplier = false });
            // Only Boar and Deer drop anything besides a trophy, and only raw meat. In the game
            // most creatures have loot of their own, such as a Greydwarf's wood, stone and resin.
            if (name == "Boar" || name == "Deer")
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("RawMeat").gameObject, m_amountMin = 1, m_amountMax = 2, m_chance = 1f });
            if (name == "Boar" || name == "Wolf" || name == "Lox" || name == "Asksvin")
                go.AddComponent<Tameable>().m_randomStartingName = new List<string>();
            AddToScene(go);
        }
    }

    private static void BuildTraders()
    {
        foreach ((string name, string token) in new[] { ("Haldor", "$npc_haldor"), ("Hildir", "$npc_hildir") })
        {
            GameObject go = NewPrefab(name);
            Trader trader = go.AddComponent<Trader>();
            trader.m_name = token;
            // Both traders get this same three-item stock. In the game each trader sells wares of
            // their own.
            trader.m_items = new List<Trader.TradeItem>
            {
                new Trader.TradeItem { m_prefab = Item("ArrowFlint"), m_stack = 50, m_price = 20 },
                new Trader.TradeItem { m_prefab = Item("FishingBait"), m_stack = 20, m_price = 35 },
                new Trader.TradeItem { m_prefab = Item("Tankard"), m_stack = 1, m_price = 100 },
            };
            AddToScene(go);
        }
    }
}

/// <summary>Keyboard input of the player (there is none here; the component sits on the "Player" prefab).</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// This time is set but read nowhere in this stub, so a delay holds no input back. The game's
    /// controller ignores input until the delay runs out.
    /// </summary>
    private static float s_takeInputDelay;

    /// <summary>Player input is ignored for delay more seconds (after a menu closes).</summary>
    public static void SetTakeInputDelay(float delay) => s_takeInputDelay = Time.time + delay;
}

/// <summary>A player's grave with their items.</summary>
public class TombStone : MonoBehaviour
{
    public void Setup(string ownerName, long ownerUID)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        view.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
}
