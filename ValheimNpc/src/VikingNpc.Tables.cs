/*
 * Holds the fixed data VikingNpc reads when it dresses a viking, arms him by tier, picks his
 * specialisations, sorts goods into chests and fills a trader's stock. Every table split by tier
 * or by origin has eight rows in the order of Tiers.Biomes, so a single index selects the matching
 * row in each. Strings joined with "|" list fallback prefab names, and s_itemNames caches the
 * first name that exists. The index arrays point into other arrays by position. Jobs and AllTraits
 * are built from their enums during type initialisation, so new enum members appear in them
 * automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ValheimNpc
{
    // Статические таблицы викинга: внешность, снаряжение, торговля, работа, речь.
    public partial class VikingNpc
    {
        // ===== Внешность =====

        // Мирная одежда: 0–9 рубахи, 10–19 платья (номер рубахи и платья совпадает).
        internal static readonly string[] Outfits =
        {
            "ArmorTunic1", "ArmorTunic2", "ArmorTunic3", "ArmorTunic4", "ArmorTunic5",
            "ArmorTunic6", "ArmorTunic7", "ArmorTunic8", "ArmorTunic9", "ArmorTunic10",
            "ArmorDress1", "ArmorDress2", "ArmorDress3", "ArmorDress4", "ArmorDress5",
            "ArmorDress6", "ArmorDress7", "ArmorDress8", "ArmorDress9", "ArmorDress10",
        };

        // Мирные шапки; «|» — запасные имена префаба. Кожаные шлемы — не украшение (IsCosmeticHat).
        internal static readonly string[] Hats =
        {
            "HelmetLeather", "HelmetTrollLeather",
            "HelmetHat1", "HelmetHat2", "HelmetHat3", "HelmetHat4", "HelmetHat5",
            "HelmetHat6", "HelmetHat7", "HelmetHat8", "HelmetHat9", "HelmetHat10",
            "HelmetMidsummerCrown", "HelmetYule", "HelmetPointyHat", "HelmetStrawHat|HelmetHat5",
        };

        // Индексы в Hats: шапки для мужчин и платки для женщин.
        private static readonly int[] CapHats = { 0, 2, 3, 4, 5, 13, 15 };
        /// <summary>
        /// Both arrays hold positions in Hats, not names, so inserting or removing a hat shifts
        /// what they select. CapHats picks HelmetLeather, HelmetHat1–4, HelmetYule and the straw
        /// hat. HeadscarfHats picks HelmetHat5–10 and the midsummer crown. Indices 1 (troll
        /// leather) and 14 (pointy hat) are in neither list. If the straw hat prefab is missing,
        /// index 15 falls back to HelmetHat5, which is also HeadscarfHats index 6, so caps and
        /// headscarves can then share one prefab.
        /// </summary>
        private static readonly int[] HeadscarfHats = { 6, 7, 8, 9, 10, 11, 12 };

        // Палитры цвета волос и кожи по родному краю (порядок Tiers.Biomes); Blend смешивает два цвета палитры.
        internal static readonly Vector3[][] HairByOrigin =
        {
            new[] { new Vector3(0.72f, 0.56f, 0.34f), new Vector3(0.55f, 0.40f, 0.24f), new Vector3(0.80f, 0.66f, 0.42f) }, // луга: русые
            new[] { new Vector3(0.42f, 0.28f, 0.17f), new Vector3(0.30f, 0.20f, 0.12f), new Vector3(0.55f, 0.40f, 0.24f) }, // чёрный лес: каштановые
            new[] { new Vector3(0.22f, 0.16f, 0.11f), new Vector3(0.30f, 0.20f, 0.12f), new Vector3(0.15f, 0.12f, 0.10f) }, // болото: тёмные
            new[] { new Vector3(0.86f, 0.76f, 0.52f), new Vector3(0.80f, 0.66f, 0.42f), new Vector3(0.90f, 0.84f, 0.64f) }, // горы: светлые
            new[] { new Vector3(0.66f, 0.32f, 0.14f), new Vector3(0.55f, 0.25f, 0.12f), new Vector3(0.72f, 0.56f, 0.34f) }, // равнины: рыжие
            new[] { new Vector3(0.12f, 0.10f, 0.09f), new Vector3(0.22f, 0.16f, 0.11f), new Vector3(0.30f, 0.20f, 0.12f) }, // туманные земли: чёрные
            new[] { new Vector3(0.45f, 0.17f, 0.10f), new Vector3(0.30f, 0.12f, 0.08f), new Vector3(0.15f, 0.12f, 0.10f) }, // пепельные земли: тёмно-рыжие
            new[] { new Vector3(0.90f, 0.86f, 0.70f), new Vector3(0.86f, 0.76f, 0.52f), new Vector3(0.80f, 0.66f, 0.42f) }, // дальний север: белёсые
        };
        /// <summary>
        /// Each row holds two skin colours, against three hair colours per row in HairByOrigin, and
        /// both arrays use the same origin order. For example, origin index 3 (mountains, per the
        /// hair comment) gives skins (1, 0.97, 0.95) and (1, 0.95, 0.90), and Blend mixes two of
        /// them. Every component shown lies between 0 and 1, the usual range for a colour channel.
        /// </summary>
        internal static readonly Vector3[][] SkinByOrigin =
        {
            new[] { new Vector3(1f, 0.95f, 0.90f), new Vector3(0.95f, 0.88f, 0.80f) },
            new[] { new Vector3(0.95f, 0.88f, 0.80f), new Vector3(0.90f, 0.82f, 0.72f) },
            new[] { new Vector3(0.85f, 0.78f, 0.68f), new Vector3(0.90f, 0.82f, 0.72f) },
            new[] { new Vector3(1f, 0.97f, 0.95f), new Vector3(1f, 0.95f, 0.90f) },
            new[] { new Vector3(0.88f, 0.74f, 0.60f), new Vector3(0.95f, 0.88f, 0.80f) },
            new[] { new Vector3(0.80f, 0.70f, 0.62f), new Vector3(0.88f, 0.74f, 0.60f) },
            new[] { new Vector3(0.78f, 0.64f, 0.52f), new Vector3(0.70f, 0.56f, 0.44f) },
            new[] { new Vector3(1f, 0.98f, 0.97f), new Vector3(1f, 0.95f, 0.90f) },
        };
        /// <summary>
        /// These two colours lie outside the origin palettes. GreyHair has equal channels of 0.55,
        /// which makes it a neutral mid grey.
        /// </summary>
        internal static readonly Vector3 GreyHair = new Vector3(0.55f, 0.55f, 0.55f);
        /// <summary>
        /// WhiteHair is 0.85 in red and green and 0.83 in blue, so it is slightly warmer than pure
        /// grey.
        /// </summary>
        internal static readonly Vector3 WhiteHair = new Vector3(0.85f, 0.85f, 0.83f);

        // Слоты «выглядит как» и окраски: 0 шлем, 1 грудь, 2 ноги, 3 плащ.
        private static readonly ItemType[] LookAsTypes = { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder };
        /// <summary>
        /// These are the ZDO keys for the look-as slots. Each position matches LookAsTypes: index 0
        /// is the helmet, 1 the chest, 2 the legs and 3 the shoulder. GetStableHashCode hashes the
        /// same string to the same int on every run and every peer, which string.GetHashCode does
        /// not guarantee, so the value stored under a key can be found again after a reload or on
        /// another client.
        /// </summary>
        private static readonly int[] LookAsKeys =
        {
            "vnpc_lookas_0".GetStableHashCode(), "vnpc_lookas_1".GetStableHashCode(),
            "vnpc_lookas_2".GetStableHashCode(), "vnpc_lookas_3".GetStableHashCode(),
        };
        /// <summary>
        /// The tint keys use the same slot order as LookAsKeys. Tint index 2 therefore colours the
        /// legs, the same slot that look-as index 2 replaces.
        /// </summary>
        private static readonly int[] TintKeys =
        {
            "vnpc_tint_0".GetStableHashCode(), "vnpc_tint_1".GetStableHashCode(),
            "vnpc_tint_2".GetStableHashCode(), "vnpc_tint_3".GetStableHashCode(),
        };

        // ===== Снаряжение =====

        // Слоты снаряжения, кроме оружия, и из них — броня.
        internal static readonly ItemType[] GearSlots =
        {
            ItemType.Shield, ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Utility,
        };
        /// <summary>
        /// ArmorSlots is GearSlots without the shield and the utility item, and it keeps the same
        /// order as LookAsTypes. A loop over armour can therefore share an index with the look-as
        /// and tint keys.
        /// </summary>
        private static readonly ItemType[] ArmorSlots = { ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder };

        // Оружие боевых ролей по тирам (порядок Tiers.Biomes): сначала оружие, затем щит или боеприпасы.
        private static readonly string[][] MeleeWeapons =
        {
            new[] { "AxeFlint|AxeStone", "ShieldWood" },
            new[] { "SwordBronze", "ShieldBronzeBuckler|ShieldWood" },
            new[] { "SwordIron", "ShieldBanded" },
            new[] { "SwordSilver", "ShieldSilver" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal" },
            new[] { "SwordMistwalker", "ShieldCarapace" },
            new[] { "SwordNiedhogg|SwordMistwalker", "ShieldFlametal|ShieldCarapace" },
            new[] { "SwordGold|SwordNiedhogg", "ShieldGold|ShieldFlametal" },
        };
        /// <summary>
        /// Element 0 of each row is the weapon and element 1 is the shield. Rows 4 and 5 both name
        /// MaceNeedle, so from the plains tier to the mistlands tier only the tank's shield
        /// changes. In row 6, "MaceEldner|MaceNeedle" resolves to MaceEldner where that prefab
        /// exists and to MaceNeedle otherwise.
        /// </summary>
        private static readonly string[][] TankWeapons =
        {
            new[] { "Club", "ShieldWoodTower" },
            new[] { "MaceBronze", "ShieldBronzeBuckler|ShieldWoodTower" },
            new[] { "MaceIron", "ShieldIronTower" },
            new[] { "MaceSilver", "ShieldSerpentscale" },
            new[] { "MaceNeedle", "ShieldBlackmetalTower" },
            new[] { "MaceNeedle", "ShieldCarapace" },
            new[] { "MaceEldner|MaceNeedle", "ShieldFlametalTower|ShieldCarapace" },
            new[] { "MaceGold|MaceEldner", "ShieldGoldTower|ShieldFlametalTower" },
        };
        /// <summary>
        /// Element 1 here is ammunition, not a shield. Rows 2 and 3 share BowHuntsman and differ
        /// only in arrows, and row 3 tries ArrowObsidian before ArrowSilver. The last row's ammo,
        /// ArrowCharred, has no fallback, unlike its bow.
        /// </summary>
        private static readonly string[][] ArcherWeapons =
        {
            new[] { "Bow", "ArrowWood" },
            new[] { "BowFineWood", "ArrowBronze|ArrowFlint" },
            new[] { "BowHuntsman", "ArrowIron" },
            new[] { "BowHuntsman", "ArrowObsidian|ArrowSilver" },
            new[] { "BowDraugrFang", "ArrowNeedle" },
            new[] { "BowSpineSnap", "ArrowCarapace" },
            new[] { "BowAshlands|BowSpineSnap", "ArrowCharred|ArrowCarapace" },
            new[] { "BowGold|BowAshlands", "ArrowCharred" },
        };
        // Лекарь: до туманных земель — дубина и щит, дальше — посох щита.
        private static readonly string[][] HealerWeapons =
        {
            new[] { "Club", "ShieldWood" },
            new[] { "MaceBronze", "ShieldWood" },
            new[] { "MaceIron", "ShieldBanded" },
            new[] { "MaceSilver", "ShieldSilver" },
            new[] { "MaceNeedle", "ShieldBlackmetal" },
            new[] { "StaffShield", "KnifeSkollAndHati" },
            new[] { "StaffShield", "KnifeSkollAndHati" },
            new[] { "StaffShield", "KnifeSkollAndHati" },
        };
        // Маг получает посох с тира туманных земель (раньше — только со своим посохом).
        private static readonly string[][] MageWeapons =
        {
            new[] { "StaffFireball|StaffIceShards" },
            new[] { "StaffFireball|StaffIceShards" },
            new[] { "StaffFireball|StaffIceShards" },
            new[] { "StaffFireball|StaffIceShards" },
            new[] { "StaffFireball|StaffIceShards" },
            new[] { "StaffFireball", "KnifeSkollAndHati" },
            new[] { "StaffLightning|StaffFireball", "KnifeSkollAndHati" },
            new[] { "StaffLightning|StaffFireball", "KnifeSkollAndHati" },
        };
        /// <summary>
        /// Each berserker row holds one entry: a two-handed or single axe with no shield or ammo.
        /// The mage's first five rows are the same, with the knife added only from row 5 onward. In
        /// row 4, "THSwordKrom|AxeBlackMetal" falls back to a one-handed axe if the greatsword
        /// prefab is absent.
        /// </summary>
        private static readonly string[][] BerserkerWeapons =
        {
            new[] { "AxeFlint|AxeStone" },
            new[] { "AxeBronze" },
            new[] { "Battleaxe|AxeIron" },
            new[] { "BattleaxeCrystal|Battleaxe" },
            new[] { "THSwordKrom|AxeBlackMetal" },
            new[] { "AxeJotunBane" },
            new[] { "AxeBerzerkr|AxeJotunBane" },
            new[] { "AxeGold|AxeBerzerkr" },
        };

        // Роли в диалоге выбора.
        private static readonly CombatRole[] CombatRoles =
        {
            CombatRole.Auto, CombatRole.Melee, CombatRole.Tank, CombatRole.Archer,
            CombatRole.Healer, CombatRole.Mage, CombatRole.Berserker,
        };

        // Уровни, на которых выбирается ветка, и ветки ролей: [уровень][вариант].
        private static readonly int[] SpecLevels = { 10, 20 };
        /// <summary>
        /// The outer key is a role string such as "fighter", not the CombatRole name, and the
        /// dictionary uses the default case-sensitive comparer, so a lookup must match exactly. Row
        /// index 0 is the branch offered at SpecLevels[0] (level 10) and row 1 the branch at level
        /// 20, and each row offers two variants. For example, a healer at level 20 chooses between
        /// "grace" (Heal 1.5) and "battlemedic" (Damage 1.3). Fields a Spec leaves unset keep its
        /// own defaults. Lifesteal 0.1 is written as a fraction, not a multiplier.
        /// </summary>
        private static readonly Dictionary<string, Spec[][]> SpecTable = new Dictionary<string, Spec[][]>
        {
            { "fighter", new[]
                {
                    new[] { new Spec { Id = "slasher", Damage = 1.15f }, new Spec { Id = "tough", Health = 1.2f } },
                    new[] { new Spec { Id = "blademaster", Damage = 1.15f }, new Spec { Id = "unbending", Taken = 0.85f } },
                } },
            { "tank", new[]
                {
                    new[] { new Spec { Id = "wall", Taken = 0.85f }, new Spec { Id = "bully", Taunt = 1.5f } },
                    new[] { new Spec { Id = "bastion", Taken = 0.85f, Health = 1.1f }, new Spec { Id = "brute", Damage = 1.2f } },
                } },
            { "archer", new[]
                {
                    new[] { new Spec { Id = "sniper", Damage = 1.2f }, new Spec { Id = "dodger", Taken = 0.85f } },
                    new[] { new Spec { Id = "assassin", Damage = 1.2f }, new Spec { Id = "survivor", Health = 1.2f } },
                } },
            { "healer", new[]
                {
                    new[] { new Spec { Id = "mender", Heal = 1.5f }, new Spec { Id = "steady", Health = 1.25f } },
                    new[] { new Spec { Id = "grace", Heal = 1.5f }, new Spec { Id = "battlemedic", Damage = 1.3f } },
                } },
            { "mage", new[]
                {
                    new[] { new Spec { Id = "destroyer", Damage = 1.2f }, new Spec { Id = "sage", Health = 1.2f } },
                    new[] { new Spec { Id = "archmage", Damage = 1.2f }, new Spec { Id = "spiritshield", Taken = 0.8f } },
                } },
            { "berserker", new[]
                {
                    new[] { new Spec { Id = "fury", Damage = 1.15f }, new Spec { Id = "bloodthirst", Lifesteal = 0.1f } },
                    new[] { new Spec { Id = "frenzy", Damage = 1.15f }, new Spec { Id = "steelskin", Taken = 0.85f } },
                } },
        };

        // ===== Работа =====

        // Все задачи в порядке диалога (None — «без работы»).
        internal static readonly VikingJob[] Jobs = (VikingJob[])Enum.GetValues(typeof(VikingJob));

        // Очки мастерства для званий: ученик, подмастерье, работник, мастер.
        private static readonly int[] MasteryThresholds = { 0, 100, 300, 800 };

        // Части имени префаба (строчными), по которым вещь относят к руде, дереву, камню, шкурам.
        private static readonly string[] OreNames =
        {
            "copperore", "tinore", "ironore", "ironscrap", "silverore", "blackmetalscrap", "copperscrap", "bronzescrap", "flametalore",
        };
        /// <summary>
        /// These entries are lowercase fragments matched against lowercase prefab names, so "wood"
        /// alone already covers FineWood, YggdrasilWood and Blackwood. ValuableWood, by contrast,
        /// lists exact mixed-case prefab names.
        /// </summary>
        private static readonly string[] WoodNames = { "wood", "roundlog", "elderbark" };
        /// <summary>
        /// The fragments "flint", "obsidian", "grausten" and "marble" catch stone-like materials
        /// whose names do not contain "stone".
        /// </summary>
        private static readonly string[] StoneNames = { "stone", "flint", "obsidian", "grausten", "marble" };
        /// <summary>
        /// "scale" places scale-type materials in the hide group alongside pelts and leather. The
        /// same four words also appear in the English list for the "hide" chest label.
        /// </summary>
        private static readonly string[] HideNames = { "hide", "pelt", "leather", "scale" };
        // Ценная древесина: истопник не жжёт её в печи без разрешения.
        private static readonly HashSet<string> ValuableWood = new HashSet<string> { "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "ElderBark" };

        // Таблички на сундуках: слова, по которым сундук закрыт для всех.
        private static readonly string[] PrivateWords =
        {
            "private", "personal", "keep out", "don't touch", "do not touch", "privat", "личн", "не трогать", "не брать",
        };
        // Слова на табличке → род вещей (как у ItemKind; "mead" — медовуха).
        private static readonly (string, string[])[] LabelWords =
        {
            ("ore", new[] { "ore", "metal", "ingot", "руд", "металл", "слит" }),
            ("wood", new[] { "wood", "log", "timber", "дерев", "дров", "брев" }),
            ("stone", new[] { "stone", "rock", "flint", "камн", "камен" }),
            ("food", new[] { "food", "meal", "еда", "пищ", "продукт" }),
            ("mead", new[] { "mead", "potion", "brew", "медов", "зель" }),
            ("seeds", new[] { "seed", "семен", "семя" }),
            ("trophy", new[] { "troph", "трофе" }),
            ("hide", new[] { "hide", "pelt", "leather", "шкур", "кож" }),
            ("Ammo", new[] { "arrow", "ammo", "bolt", "стрел", "болт" }),
            ("Material", new[] { "material", "материал" }),
        };
        // Кэш: у сундука нет таблички.
        private static readonly ChestLabel NoLabel = new ChestLabel();

        // Просьбы работника (см. RequestMet).
        private static readonly string[] RequestKinds = { "bed", "mead", "food", "warm", "tool" };

        // Везучий находит: предмет и вес.
        private static readonly (string Item, int Weight)[] LuckyFinds =
        {
            ("Coins", 50), ("Amber", 25), ("AmberPearl", 14), ("Ruby", 8), ("SilverNecklace", 3),
        };

        // ===== Торговля =====

        // Товар торговца по тирам: префаб, стопка, цена за стопку.
        private static readonly (string, int, int)[][] Stock =
        {
            new[] // луга
            {
                ("Wood", 20, 10), ("Stone", 20, 10), ("Flint", 10, 10), ("Resin", 10, 10), ("LeatherScraps", 10, 15),
                ("DeerHide", 5, 15), ("Raspberry", 10, 10), ("CookedMeat", 5, 20), ("ArrowFlint", 20, 20),
            },
            new[] // чёрный лес
            {
                ("FineWood", 10, 20), ("RoundLog", 10, 20), ("Copper", 5, 40), ("Tin", 5, 40), ("TrollHide", 2, 40),
                ("Blueberries", 10, 15), ("Carrot", 5, 20), ("QueensJam", 3, 30), ("ArrowBronze", 20, 40),
            },
            new[] // болото
            {
                ("Iron", 5, 80), ("ElderBark", 10, 40), ("Guck", 5, 30), ("Chain", 2, 60), ("Bloodbag", 5, 30),
                ("Turnip", 5, 30), ("ArrowIron", 20, 60),
            },
            new[] // горы
            {
                ("Silver", 5, 120), ("WolfPelt", 3, 60), ("Obsidian", 10, 60), ("FreezeGland", 5, 60),
                ("Onion", 5, 40), ("CookedWolfMeat", 5, 60), ("ArrowObsidian", 20, 80),
            },
            new[] // равнины
            {
                ("BlackMetal", 5, 160), ("Barley", 10, 60), ("Flax", 10, 60), ("LinenThread", 5, 80),
                ("LoxPelt", 2, 80), ("Needle", 10, 60), ("Bread", 3, 80), ("ArrowNeedle", 20, 100),
            },
            new[] // туманные земли
            {
                ("YggdrasilWood", 10, 80), ("Eitr", 5, 150), ("Carapace", 5, 100), ("Sap", 5, 80),
                ("MushroomJotunPuffs", 5, 60), ("ArrowCarapace", 20, 120),
            },
            new[] // пепельные земли
            {
                ("Blackwood", 10, 100), ("FlametalNew", 3, 250), ("AskHide", 3, 120), ("Grausten", 10, 80),
                ("CharredBone", 10, 60), ("Vineberry", 5, 80), ("ArrowCharred", 20, 150),
            },
            new[] // дальний север
            {
                ("Blackwood", 20, 180), ("FlametalNew", 5, 400), ("AskHide", 5, 200), ("ArrowCharred", 40, 280),
            },
        };

        // Редкий товар недели: префаб, стопка, цена, с какого тира (+1) продаётся.
        private static readonly (string, int, int, int)[] RareGoods =
        {
            ("Thunderstone", 1, 200, 1), ("MeadTasty", 3, 60, 1), ("ChickenEgg", 1, 300, 2), ("YmirRemains", 1, 300, 2),
            ("BeltStrength", 1, 950, 3), ("FishingRod", 1, 200, 1), ("FishingBait", 20, 40, 1), ("Tankard", 1, 120, 2),
        };

        // ===== Черты =====

        private static readonly VikingTrait[] AllTraits =
            ((VikingTrait[])Enum.GetValues(typeof(VikingTrait))).Where(trait => trait != VikingTrait.None).ToArray();

        // Черты, которые не бывают у одного викинга вместе.
        private static readonly (VikingTrait, VikingTrait)[] Opposites =
        {
            (VikingTrait.Brave, VikingTrait.Coward),
            (VikingTrait.Lazy, VikingTrait.HardWorker),
            (VikingTrait.Greedy, VikingTrait.Modest),
            (VikingTrait.Sleepyhead, VikingTrait.NightOwl),
            (VikingTrait.Homebody, VikingTrait.Rover),
            (VikingTrait.Chilly, VikingTrait.Northerner),
            (VikingTrait.Cheerful, VikingTrait.Grumpy),
            (VikingTrait.Chatterbox, VikingTrait.Loner),
            (VikingTrait.Cautious, VikingTrait.Berserker),
            (VikingTrait.Thrifty, VikingTrait.Drunkard),
        };

        // ===== Мир, речь, подсказки =====

        // Ключ победы над боссом и его имя.
        private static readonly (string Key, string Name)[] Bosses =
        {
            ("defeated_eikthyr", "$enemy_eikthyr"),
            ("defeated_gdking", "$enemy_gdking"),
            ("defeated_bonemass", "$enemy_bonemass"),
            ("defeated_dragon", "$enemy_dragon"),
            ("defeated_goblinking", "$enemy_goblinking"),
            ("defeated_queen", "$enemy_seekerqueen"),
            ("defeated_fader", "$enemy_fader"),
        };

        // Подсказки мода в окне обучения ($имя_label, _topic, _text).
        private static readonly string[] Tutorials =
        {
            "vnpc_tut_hire", "vnpc_tut_squad", "vnpc_tut_settlement", "vnpc_tut_trader", "vnpc_tut_factions",
            "vnpc_tut_downed", "vnpc_tut_strike", "vnpc_tut_hungry", "vnpc_tut_jobs", "vnpc_tut_banner",
            "vnpc_tut_food", "vnpc_tut_wages", "vnpc_tut_steward", "vnpc_tut_rooms", "vnpc_tut_look",
            "vnpc_tut_board", "vnpc_tut_market", "vnpc_tut_architect", "vnpc_tut_orders", "vnpc_tut_blueprint",
            "vnpc_tut_bp_place",
        };

        // Эмоции в разговоре двух жителей.
        private static readonly string[] ChatEmotes = { "emote_wave", "emote_point", "emote_laugh", "emote_cheer", "emote_thumbsup" };

        // Места для слухов: имя локации → как о нём говорят.
        private static readonly Dictionary<string, string> RumorPlaces = new Dictionary<string, string>
        {
            { "Vendor_BlackForest", "$vnpc_rumor_haldor" },
            { "Hildir_camp", "$vnpc_rumor_hildir" },
            { "BogWitch_Camp", "$vnpc_rumor_bogwitch" },
            { "Crypt2", "$vnpc_rumor_crypt" },
            { "Crypt3", "$vnpc_rumor_crypt" },
            { "Crypt4", "$vnpc_rumor_crypt" },
            { "TrollCave02", "$vnpc_rumor_trollcave" },
            { "SunkenCrypt4", "$vnpc_rumor_sunken" },
            { "MountainCave02", "$vnpc_rumor_frostcave" },
            { "Mistlands_DvergrTownEntrance1", "$vnpc_rumor_mine" },
            { "Mistlands_DvergrTownEntrance2", "$vnpc_rumor_mine" },
            { "Eikthyrnir", "$vnpc_rumor_altar" },
            { "GDKing", "$vnpc_rumor_altar" },
            { "Bonemass", "$vnpc_rumor_altar" },
            { "Dragonqueen", "$vnpc_rumor_altar" },
            { "GoblinKing", "$vnpc_rumor_altar" },
        };

        // Верный ответ (1–3) на каждую загадку отшельника ($vnpc_riddle_N).
        private static readonly int[] RiddleAnswers = { 1, 2, 3, 1, 3, 2, 1, 2 };

        // ===== Движение =====

        // Лучи чувств: отклонения от желаемого направления, в градусах.
        private static readonly float[] SenseAngles = { 0f, -25f, 25f, -50f, 50f, -80f, 80f };
        // Куда свернуть у лавы: сначала прямо, потом всё круче в стороны.
        private static readonly float[] LavaAngles = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };
        // Радиусы колец, на которых ищут безопасную землю вне лавы.
        private static readonly float[] LavaEscapeRings = { 3f, 6f, 10f, 15f, 22f };
    }
}
