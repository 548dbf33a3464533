/*
 * Binds every setting the mod reads to the plugin's BepInEx configuration file and keeps the
 * resulting entries in static fields that the rest of the mod reads through `.Value`. BindSettings
 * is called once from Awake, after module detection and before translations, prefabs and patches
 * are set up. Every entry goes through the private Bind helper, which routes the section through
 * Section and the two-language description through Describe, and attaches an optional allowed
 * range. The last lines of BindSettings hook a few entries' change events so that edits made while
 * the game runs reach vikings and pieces that already exist.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNpc
{
    // Настройки мода: всё, что читают остальные файлы, привязано здесь к файлу com.valheimnpc.vikings.cfg.
    public partial class Plugin
    {
        /// <summary>
        /// Section returns its argument unchanged, so these Russian strings are the literal section
        /// headers in the file. The leading digit sorts them in a configuration manager. Renaming
        /// one makes BepInEx bind a fresh section with default values, and values that players
        /// saved under the old header are no longer read.
        /// </summary>
        private const string General = "1 - Общее";
        private const string Combat = "2 - Бой";
        private const string Work = "3 - Работа";
        private const string Towns = "4 - Поселения";
        private const string Trade = "5 - Торговля и доверие";
        private const string Interface = "6 - Интерфейс";
        private const string Load = "7 - Производительность";
        private const string Debugging = "8 - Отладка";

        // 1 - Общее
        internal static ConfigEntry<string> BalancePreset;
        /// <summary>
        /// All these static entries stay null until BindSettings runs inside Awake, so any reader
        /// has to run after the plugin has woken. IsIgnoredContainer reads its entry with `?.` and
        /// treats a null entry as an empty list.
        /// </summary>
        internal static ConfigEntry<bool> SpawnEnabled;
        internal static ConfigEntry<bool> Newcomers;
        /// <summary>
        /// The lower bound of 1 means every player can hire at least one viking, whatever the file
        /// says.
        /// </summary>
        internal static ConfigEntry<int> MaxHiredPerPlayer;
        internal static ConfigEntry<int> HireCost;
        internal static ConfigEntry<int> BaseCompanions;
        internal static ConfigEntry<int> CompanionsPerBoss;
        internal static ConfigEntry<float> WandererDays;
        /// <summary>
        /// TraderChance and FemaleShare are whole percentages held as floats from 0 to 100. They
        /// are not fractions like HealthPerLevel or ReviveHealthPercent.
        /// </summary>
        internal static ConfigEntry<float> TraderChance;
        internal static ConfigEntry<float> FemaleShare;
        /// <summary>
        /// Scale is limited to 0.5–1.5. SizeFromOtherMods, bound right after it, is a separate
        /// switch that the description ties to other mods setting the size.
        /// </summary>
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<bool> SizeFromOtherMods;
        internal static ConfigEntry<bool> TraitsEnabled;
        internal static ConfigEntry<bool> RelationsEnabled;
        internal static ConfigEntry<bool> Grumbling;
        internal static ConfigEntry<bool> Voices;
        internal static ConfigEntry<bool> Tutorials;
        internal static ConfigEntry<bool> CheckUpdates;

        // 2 - Бой
        internal static ConfigEntry<float> Health;
        /// <summary>
        /// Health, HealthPerTier and HealthPerLevel, together with OutlawHealthPercent, are the
        /// four entries whose change event calls VikingNpc.RefreshMaxHealthAll at the end of
        /// BindSettings.
        /// </summary>
        internal static ConfigEntry<float> HealthPerTier;
        /// <summary>
        /// HealthPerLevel is a share per level with a 0–0.2 range. The default 0.02 is two percent
        /// a level, not two hit points.
        /// </summary>
        internal static ConfigEntry<float> HealthPerLevel;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> DamagePerLevel;
        internal static ConfigEntry<float> HostileMultiplier;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<int> XpPerLevel;
        internal static ConfigEntry<float> XpMultiplier;
        /// <summary>
        /// For AutoReviveSeconds, as for several entries below, 0 is inside the allowed range and
        /// the description gives it a special meaning ("never") rather than an instant revive.
        /// </summary>
        internal static ConfigEntry<float> AutoReviveSeconds;
        /// <summary>
        /// ReviveHealthPercent holds a fraction from 0.05 to 1, so the default 0.3 stands for
        /// thirty percent of health.
        /// </summary>
        internal static ConfigEntry<float> ReviveHealthPercent;
        internal static ConfigEntry<bool> ReviveMedicOnlyInCombat;
        internal static ConfigEntry<bool> MedicalSystem;
        internal static ConfigEntry<float> PlayerDownedSeconds;
        internal static ConfigEntry<float> DownedSummonRange;
        internal static ConfigEntry<float> FollowDistance;
        internal static ConfigEntry<float> LeashDistance;
        internal static ConfigEntry<bool> AutoRestAtBase;
        internal static ConfigEntry<bool> WaterRescue;
        internal static ConfigEntry<float> SummonStaffCooldown;
        /// <summary>
        /// A Color entry has no range. The default is a light green with full alpha.
        /// </summary>
        internal static ConfigEntry<Color> HealerGlowColor;
        internal static ConfigEntry<bool> WarPaint;
        internal static ConfigEntry<bool> HideWeaponsOutOfCombat;
        internal static ConfigEntry<bool> HideHelmets;
        internal static ConfigEntry<bool> WoundSound;
        /// <summary>
        /// The field has the same name as the class ValheimNpc.IgnoredCreatures. Inside Plugin the
        /// bare name means this field, which is why IsIgnoredContainer reaches the class's Matches
        /// through the `global::` qualifier.
        /// </summary>
        internal static ConfigEntry<string> IgnoredCreatures;

        // 3 - Работа
        internal static ConfigEntry<float> WorkRadius;
        internal static ConfigEntry<float> FarWorkRadius;
        internal static ConfigEntry<float> BackpackMaxWeight;
        internal static ConfigEntry<bool> FoodNeeds;
        internal static ConfigEntry<int> FoodGluttony;
        internal static ConfigEntry<bool> MealsAtTablesOnly;
        internal static ConfigEntry<int> CookKeep;
        internal static ConfigEntry<int> FarmSeedReserve;
        internal static ConfigEntry<float> TreeGrowthMultiplier;
        internal static ConfigEntry<string> GathererSkip;
        internal static ConfigEntry<string> HuntPrey;
        internal static ConfigEntry<int> HerdLimit;
        internal static ConfigEntry<bool> StokerValuableWood;
        internal static ConfigEntry<bool> StrictChestSorting;
        /// <summary>
        /// IsIgnoredContainer reads this value. It splits on commas and semicolons, trims each part
        /// and drops empty parts, so a blank or whitespace-only value ignores no chest. Each
        /// remaining entry is matched against the chest's prefab name, and a match on any one entry
        /// is enough.
        /// </summary>
        internal static ConfigEntry<string> IgnoredContainers;
        /// <summary>
        /// The three miner-search entries go together. Step must be at least 1 metre, while Max may
        /// be 0, which per its description allows no widening at all.
        /// </summary>
        internal static ConfigEntry<int> MinerSearchCost;
        internal static ConfigEntry<int> MinerSearchStep;
        internal static ConfigEntry<int> MinerSearchMax;
        internal static ConfigEntry<float> GuardLeash;
        internal static ConfigEntry<int> RepairCost;
        /// <summary>
        /// Wages is the switch and WageCoins the daily amount. A zero wage is allowed by the range
        /// even with the switch on.
        /// </summary>
        internal static ConfigEntry<bool> Wages;
        internal static ConfigEntry<int> WageCoins;
        internal static ConfigEntry<bool> AwayProduction;
        /// <summary>
        /// AwayMaxDays caps how many days of absence count, from 1 to 30, and is used together with
        /// the AwayProduction switch above it.
        /// </summary>
        internal static ConfigEntry<int> AwayMaxDays;
        internal static ConfigEntry<bool> WalkInSettlement;
        internal static ConfigEntry<bool> SchematicsNeedWorkbench;

        // 4 - Поселения
        internal static ConfigEntry<float> SettlementRadius;
        internal static ConfigEntry<float> SettlementRadiusMax;
        /// <summary>
        /// KeepLoadedMax and KeepLoadedMaxRadius limit the settlements kept loaded while the player
        /// is away. A count of 0 is allowed and, per the description, keeps none.
        /// </summary>
        internal static ConfigEntry<int> KeepLoadedMax;
        internal static ConfigEntry<float> KeepLoadedMaxRadius;
        internal static ConfigEntry<float> SettlementViewDistance;
        internal static ConfigEntry<bool> NpcSettlementsEnabled;
        /// <summary>
        /// Outlaw health and damage are whole percentages from 10 to 500, unlike the fractional
        /// per-level shares in the combat section.
        /// </summary>
        internal static ConfigEntry<int> OutlawHealthPercent;
        internal static ConfigEntry<int> OutlawDamagePercent;
        internal static ConfigEntry<int> OutlawBounty;
        internal static ConfigEntry<int> OutlawBountyTrust;
        internal static ConfigEntry<bool> NpcPassThroughTamed;

        // 5 - Торговля и доверие
        internal static ConfigEntry<bool> TraderMarket;
        /// <summary>
        /// An enum entry is written to the file by member name. Its default is BossesOrCrafted.
        /// </summary>
        internal static ConfigEntry<TraderGateMode> TraderProgressGate;
        internal static ConfigEntry<int> SellPricePercent;
        internal static ConfigEntry<int> LendDays;
        internal static ConfigEntry<int> VouchCost;
        internal static ConfigEntry<int> TrustVouch;
        /// <summary>
        /// All trust entries are bound with Range(-100, 100), so a player can flip the sign of any
        /// of them. The defaults are positive for good deeds and negative for broken promises,
        /// kills and abandoned errands.
        /// </summary>
        internal static ConfigEntry<int> TrustPaid;
        internal static ConfigEntry<int> TrustDebtCollected;
        internal static ConfigEntry<int> TrustBrokenPromise;
        internal static ConfigEntry<int> TrustKill;
        internal static ConfigEntry<int> TrustRevive;
        internal static ConfigEntry<int> TrustQuestAbandon;
        internal static ConfigEntry<float> BountyChance;
        /// <summary>
        /// BountyTrustThreshold is compared against trust values, so it shares their −100 to 100
        /// range.
        /// </summary>
        internal static ConfigEntry<int> BountyTrustThreshold;
        internal static ConfigEntry<float> BountyGiveUpSeconds;
        internal static ConfigEntry<int> BoardRewardPercent;
        /// <summary>
        /// BoardDailyLimit allows 0, which the description treats as "no limit" rather than "no
        /// tasks".
        /// </summary>
        internal static ConfigEntry<int> BoardDailyLimit;

        // 6 - Интерфейс
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<bool> ShowJobTag;
        internal static ConfigEntry<bool> ShowStatusIcons;
        internal static ConfigEntry<bool> ShowVikingHealthNumbers;
        internal static ConfigEntry<bool> MapPinsVikings;
        internal static ConfigEntry<bool> MapPinsSettlements;
        internal static ConfigEntry<bool> BannerOnePage;
        /// <summary>
        /// Hotkeys are KeyboardShortcut entries. Plugin.HotkeyDown fires on the frame the main key
        /// goes down while every modifier is held, and never fires when the main key is
        /// KeyCode.None.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> SquadMenuHotkey;
        internal static ConfigEntry<KeyboardShortcut> RosterHotkey;
        internal static ConfigEntry<KeyboardShortcut> SummonHotkey;
        internal static ConfigEntry<KeyboardShortcut> BindsHotkey;
        /// <summary>
        /// Gamepad combos are plain strings of button names joined by «+». Three of them start
        /// empty, and only PadBinds gets a default, taken from Binds.DefaultBindsCombo.
        /// </summary>
        internal static ConfigEntry<string> PadSquadMenu;
        internal static ConfigEntry<string> PadRoster;
        internal static ConfigEntry<string> PadSummon;
        internal static ConfigEntry<string> PadBinds;

        // 7 - Производительность
        internal static ConfigEntry<bool> NetSaver;
        /// <summary>
        /// FarNpcThrottleDistance works together with NetSaver. Per its description, 0 keeps every
        /// viking thinking at full rate whatever the switch says.
        /// </summary>
        internal static ConfigEntry<float> FarNpcThrottleDistance;

        // 8 - Отладка
        internal static ConfigEntry<bool> ShowPaths;
        internal static ConfigEntry<bool> ShowNavMap;
        internal static ConfigEntry<bool> ShowMemoryMap;
        internal static ConfigEntry<bool> LogWorkerBags;

        /// <summary>
        /// An instance method because Config belongs to the plugin instance. Only the half of the
        /// description that Describe picks goes into the file. For example "Размер викингов. / Size
        /// of the vikings." becomes "Size of the vikings." outside a Russian UI culture. A null
        /// range means no constraint on the value.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null) =>
            Config.Bind(Section(section), key, value, new ConfigDescription(Describe(description), range));

        /// <summary>
        /// The overload is chosen by the literal type, and it has to match the entry's type.
        /// Pairing an int range with a float default makes BepInEx reject the binding because the
        /// acceptable-value type differs from the setting type. That is why float entries use `f`
        /// literals throughout.
        /// </summary>
        private static AcceptableValueRange<int> Range(int min, int max) => new AcceptableValueRange<int>(min, max);
        /// <summary>
        /// BepInEx clamps values into an AcceptableValueRange, so a Scale of 3 typed into the file
        /// is read as 1.5.
        /// </summary>
        private static AcceptableValueRange<float> Range(float min, float max) => new AcceptableValueRange<float>(min, max);

        // Значения по умолчанию для денег, здоровья, урона и доверия — строка «Normal» из BalancePresets.
        private void BindSettings()
        {
            // The value is limited to the four listed names. BepInEx replaces a string outside the
            // list with the first entry, "Easy", rather than keeping it.
            BalancePreset = Bind(General, "BalancePreset", "Normal",
                "Готовая схема баланса: при смене перезаписывает цену найма, здоровье, урон, оживление, опыт, доверие, охотников за головами, доску заданий и цены продажи. / Balance preset: changing it overwrites hire cost, health, damage, revive, XP, trust, bounty hunters, quest board and sell prices.",
                new AcceptableValueList<string>("Easy", "Normal", "Hard", "Classic"));
            // SettingChanged is raised only when the value changes after binding, not when the
            // file is first loaded. On startup the individual values from the file stand as they
            // are. Only a later switch of preset makes BalancePresets.Apply overwrite them.
            BalancePreset.SettingChanged += (sender, args) => BalancePresets.Apply(BalancePreset.Value);
            SpawnEnabled = Bind(General, "SpawnEnabled", true,
                "Странники-викинги появляются в мире. / Wandering vikings spawn in the world.");
            Newcomers = Bind(General, "Newcomers", true,
                "К поселению днём приходят новички. / Newcomers come to your settlement by day.");
            MaxHiredPerPlayer = Bind(General, "MaxHiredPerPlayer", 10,
                "Сколько викингов может нанять один игрок (спутники и работники). / How many vikings one player can hire (companions and workers).",
                Range(1, 100));
            // HireCost allows 0, which makes hiring free. The description states the cost is
            // charged per viking tier.
            HireCost = Bind(General, "HireCost", 300,
                "Цена найма в монетах за ступень викинга. / Hire cost in coins per viking tier.", Range(0, 10000));
            // BaseCompanions defaults to 0, so by default the squad has no places until
            // CompanionsPerBoss adds one for each boss slain.
            BaseCompanions = Bind(General, "BaseCompanions", 0,
                "Спутников в отряде до первого босса. / Squad companions before the first boss.", Range(0, 50));
            CompanionsPerBoss = Bind(General, "CompanionsPerBoss", 1,
                "Сколько мест в отряде прибавляет каждый убитый босс. / Squad places added by each boss slain.", Range(0, 10));
            // WandererDays is measured in game days, not seconds, and has a floor of half a day.
            WandererDays = Bind(General, "WandererDays", 3f,
                "Сколько игровых дней странник бродит, прежде чем уйти. / Game days a wanderer roams before leaving.", Range(0.5f, 30f));
            TraderChance = Bind(General, "TraderChance", 15f,
                "Шанс (%), что новый странник — торговец. / Chance (%) that a new wanderer is a trader.", Range(0f, 100f));
            FemaleShare = Bind(General, "FemaleShare", 50f,
                "Доля женщин среди новых викингов (%). / Share of women among new vikings (%).", Range(0f, 100f));
            Scale = Bind(General, "Scale", 1f,
                "Размер викингов. / Size of the vikings.", Range(0.5f, 1.5f));
            SizeFromOtherMods = Bind(General, "SizeFromOtherMods", false,
                "Не трогать размер, если его задаёт другой мод. / Leave the size alone when another mod sets it.");
            TraitsEnabled = Bind(General, "TraitsEnabled", true,
                "Черты характера и настроение. / Character traits and mood.");
            RelationsEnabled = Bind(General, "RelationsEnabled", true,
                "Дружба и соперничество между викингами. / Friendship and rivalry between vikings.");
            Grumbling = Bind(General, "Grumbling", true,
                "Викинги ворчат, когда устали, голодны или стоят одни на посту. / Vikings grumble when tired, hungry or alone on guard.");
            Voices = Bind(General, "Voices", true,
                "Голоса викингов. / Viking voices.");
            Tutorials = Bind(General, "Tutorials", true,
                "Подсказки Хугина о викингах. / Hugin's tips about vikings.");
            CheckUpdates = Bind(General, "CheckUpdates", true,
                "Проверять новую версию на Nexus при входе в мир (одна строка в лог). / Check Nexus for a new version when entering a world (one log line).");

            Health = Bind(Combat, "Health", 50f,
                "Здоровье викинга первой ступени. / Health of a first-tier viking.", Range(1f, 1000f));
            HealthPerTier = Bind(Combat, "HealthPerTier", 25f,
                "Прибавка здоровья за каждую ступень (биом). / Health added per tier (biome).", Range(0f, 500f));
            HealthPerLevel = Bind(Combat, "HealthPerLevel", 0.02f,
                "Доля здоровья за каждый уровень. / Health share per level.", Range(0f, 0.2f));
            DamageMultiplier = Bind(Combat, "DamageMultiplier", 0.65f,
                "Множитель урона викингов. / Viking damage multiplier.", Range(0.1f, 5f));
            DamagePerLevel = Bind(Combat, "DamagePerLevel", 0.015f,
                "Доля урона за каждый уровень. / Damage share per level.", Range(0f, 0.2f));
            HostileMultiplier = Bind(Combat, "HostileMultiplier", 1.5f,
                "Множитель силы викинга, ставшего врагом. / Power multiplier of a viking turned hostile.", Range(0.1f, 5f));
            MaxLevel = Bind(Combat, "MaxLevel", 20,
                "Наибольший уровень викинга. / Highest viking level.", Range(1, 100));
            XpPerLevel = Bind(Combat, "XpPerLevel", 100,
                "Опыт до следующего уровня, умноженный на уровень. / XP to the next level, times the level.", Range(1, 10000));
            XpMultiplier = Bind(Combat, "XpMultiplier", 1f,
                "Множитель получаемого опыта. / Multiplier of XP gained.", Range(0f, 10f));
            // The range reaches an hour. The description gives 0 its "never" meaning, and this
            // timer only applies when MedicalSystem is off.
            AutoReviveSeconds = Bind(Combat, "AutoReviveSeconds", 90f,
                "Без медицины: через сколько секунд раненый встаёт сам (0 — не встаёт). / Without the medical system: seconds until a downed viking gets up (0 — never).",
                Range(0f, 3600f));
            ReviveHealthPercent = Bind(Combat, "ReviveHealthPercent", 0.3f,
                "Доля здоровья после оживления. / Share of health after a revive.", Range(0.05f, 1f));
            ReviveMedicOnlyInCombat = Bind(Combat, "ReviveMedicOnlyInCombat", true,
                "В бою поднимают раненых только медики и лекари. / In combat only medics and healers revive the downed.");
            MedicalSystem = Bind(Combat, "MedicalSystem", true,
                "Медицина: раненых спасают и лечат медики, лазарет и бинты. / Medical system: medics, infirmary and bandages rescue and heal the downed.");
            // PlayerDownedSeconds set to 0 skips the downed state entirely, per its description,
            // instead of giving a zero-length one.
            PlayerDownedSeconds = Bind(Combat, "PlayerDownedSeconds", 60f,
                "Сколько секунд игрок лежит раненым, прежде чем умереть (0 — сразу смерть). / Seconds the player lies downed before dying (0 — plain death).",
                Range(0f, 600f));
            // DownedSummonRange set to 0 lifts the distance limit on who answers a downed player's
            // call, per its description.
            DownedSummonRange = Bind(Combat, "DownedSummonRange", 100f,
                "Раненым можно позвать только спутников ближе этого расстояния (0 — всех). / While downed only companions closer than this come to a call (0 — all).",
                Range(0f, 1000f));
            FollowDistance = Bind(Combat, "FollowDistance", 3f,
                "Расстояние, на котором спутник идёт за игроком. / Distance at which a companion follows the player.", Range(1f, 15f));
            // LeashDistance set to 0 turns off the teleport back to the player.
            LeashDistance = Bind(Combat, "LeashDistance", 80f,
                "Отставший дальше спутник переносится к игроку (0 — никогда). / A companion farther behind is moved to the player (0 — never).",
                Range(0f, 500f));
            AutoRestAtBase = Bind(Combat, "AutoRestAtBase", true,
                "Оставленные у базы спутники сами отдыхают. / Companions left at a base rest by themselves.");
            WaterRescue = Bind(Combat, "WaterRescue", true,
                "Спутники вытаскивают упавшего за борт игрока. / Companions rescue a player who fell overboard.");
            // SummonStaffCooldown is in seconds, and 0 removes the cooldown.
            SummonStaffCooldown = Bind(Combat, "SummonStaffCooldown", 30f,
                "Перезарядка посоха призыва у викинга, секунды (0 — без неё). / Cooldown of a viking's summon staff, seconds (0 — none).",
                Range(0f, 600f));
            // The colour is stored in the file in BepInEx's Color format. Editing it leaves
            // existing entries untouched, since no change handler is attached to it.
            HealerGlowColor = Bind(Combat, "HealerGlowColor", new Color(0.55f, 1f, 0.6f, 1f),
                "Цвет огонька лекаря. / Colour of the healer's wisp.");
            WarPaint = Bind(Combat, "WarPaint", true,
                "Боевая раскраска по роли. / War paint by combat role.");
            HideWeaponsOutOfCombat = Bind(Combat, "HideWeaponsOutOfCombat", true,
                "Вне боя оружие за спиной. / Weapons sheathed out of combat.");
            HideHelmets = Bind(Combat, "HideHelmets", false,
                "Не показывать шлемы своих викингов. / Hide the helmets of your vikings.");
            WoundSound = Bind(Combat, "WoundSound", true,
                "Звук, когда твоего викинга ранят. / A sound when your viking is wounded.");
            // This string uses the same comma-separated, «*»-pattern syntax as IgnoredContainers,
            // and the vnpc_ignore window named in the description edits it.
            IgnoredCreatures = Bind(Combat, "IgnoredCreatures", "",
                "Существа, которых викинги не трогают: префабы через запятую, можно со «*» (окно: vnpc_ignore). / Creatures vikings leave alone: prefabs separated by commas, «*» allowed (window: vnpc_ignore).");

            WorkRadius = Bind(Work, "WorkRadius", 30f,
                "Радиус работы вокруг кровати без поселения. / Work radius around the bed without a settlement.", Range(5f, 200f));
            FarWorkRadius = Bind(Work, "FarWorkRadius", 60f,
                "Радиус дальних работ: шахтёры, охотники, рыбаки. / Radius of far work: miners, hunters, fishers.", Range(10f, 300f));
            BackpackMaxWeight = Bind(Work, "BackpackMaxWeight", 200f,
                "Сколько веса работник несёт в сумке. / Weight a worker carries in the bag.", Range(10f, 1000f));
            FoodNeeds = Bind(Work, "FoodNeeds", true,
                "Жители едят раз в день и голодают без еды. / Residents eat once a day and go hungry without food.");
            FoodGluttony = Bind(Work, "FoodGluttony", 1,
                "Порций еды в день на жителя. / Food portions a day per resident.", Range(1, 10));
            MealsAtTablesOnly = Bind(Work, "MealsAtTablesOnly", true,
                "Если есть обеденный стол, едят только с него. / With a dining table, they eat only from tables.");
            CookKeep = Bind(Work, "CookKeep", 10,
                "Запас каждого выбранного блюда, который держит повар. / Stock of each chosen dish the cook keeps.", Range(1, 100));
            FarmSeedReserve = Bind(Work, "FarmSeedReserve", 10,
                "Сколько моркови, репы и лука фермер оставляет в сундуках, не сажая. / Carrots, turnips and onions the farmer leaves in chests unplanted.",
                Range(0, 100));
            TreeGrowthMultiplier = Bind(Work, "TreeGrowthMultiplier", 1f,
                "Вес скорости роста при выборе, что сажать. / Weight of growth speed when choosing what to plant.", Range(0f, 10f));
            GathererSkip = Bind(Work, "GathererSkip", "",
                "Что сборщик не собирает: предметы через запятую. / Items the gatherer leaves: comma-separated prefabs.");
            HuntPrey = Bind(Work, "HuntPrey", "Deer,Boar,Neck,Hare,Lox,Asksvin",
                "На кого охотятся охотники: префабы через запятую. / What hunters hunt: comma-separated prefabs.");
            // HerdLimit set to 0 disables culling. Any positive value is the number of tame
            // animals of one kind that the herder keeps.
            HerdLimit = Bind(Work, "HerdLimit", 0,
                "Сколько ручных животных одного вида держит пастух; лишних забивает (0 — не забивает). / Tame animals of one kind the herder keeps; the surplus is culled (0 — no culling).",
                Range(0, 100));
            StokerValuableWood = Bind(Work, "StokerValuableWood", false,
                "Истопник жжёт ценную древесину. / The stoker burns valuable wood.");
            StrictChestSorting = Bind(Work, "StrictChestSorting", false,
                "Кладовщик кладёт вещь только в сундук с такими же вещами или в пустой. / The storekeeper puts an item only into a chest with the same kind or an empty one.");
            // The «*» patterns here are matched by the same IgnoredCreatures.Matches that creature
            // entries use.
            IgnoredContainers = Bind(Work, "IgnoredContainers", "",
                "Сундуки, которые викинги не трогают: префабы через запятую, можно со «*». / Chests vikings never touch: prefabs separated by commas, «*» allowed.");
            MinerSearchCost = Bind(Work, "MinerSearchCost", 50,
                "Цена расширения поиска шахтёра в монетах. / Coins to widen a miner's search.", Range(0, 10000));
            MinerSearchStep = Bind(Work, "MinerSearchStep", 10,
                "На сколько метров расширяется поиск. / Meters added to the search.", Range(1, 100));
            MinerSearchMax = Bind(Work, "MinerSearchMax", 50,
                "Наибольшая прибавка к поиску шахтёра, метры. / Largest addition to a miner's search, meters.", Range(0, 300));
            GuardLeash = Bind(Work, "GuardLeash", 12f,
                "Насколько стражник отходит в бою от поста или маршрута. / How far a guard leaves his post or route in a fight.", Range(2f, 100f));
            RepairCost = Bind(Work, "RepairCost", 5,
                "Цена починки одной вещи в монетах. / Coins to repair one item.", Range(0, 1000));
            Wages = Bind(Work, "Wages", true,
                "Жалованье работникам из казны. / Wages for workers from the Treasury.");
            WageCoins = Bind(Work, "WageCoins", 5,
                "Жалованье за день в монетах. / Daily wage in coins.", Range(0, 1000));
            AwayProduction = Bind(Work, "AwayProduction", true,
                "Поселение производит, пока тебя нет рядом. / The settlement produces while you are away.");
            AwayMaxDays = Bind(Work, "AwayMaxDays", 3,
                "За сколько дней отсутствия самое большее засчитывается работа. / Most days of absence counted for production.", Range(1, 30));
            WalkInSettlement = Bind(Work, "WalkInSettlement", true,
                "Жители ходят по поселению шагом. / Residents walk inside the settlement.");
            SchematicsNeedWorkbench = Bind(Work, "SchematicsNeedWorkbench", true,
                "Стройка по чертежу требует верстак рядом. / Building by schematic needs a workbench nearby.");

            SettlementRadius = Bind(Towns, "SettlementRadius", 40f,
                "Радиус поселения вокруг знамени. / Settlement radius around the banner.", Range(10f, 200f));
            // SettlementRadiusMax is bound separately from SettlementRadius with its own range, so
            // a file can hold a maximum smaller than the default radius.
            SettlementRadiusMax = Bind(Towns, "SettlementRadiusMax", 80f,
                "Наибольший радиус, который можно задать знамени. / Largest radius a banner can be given.", Range(10f, 300f));
            KeepLoadedMax = Bind(Towns, "KeepLoadedMax", 2,
                "Сколько «живых» поселений держатся загруженными без тебя (0 — ни одного). / Live settlements kept loaded while you're away (0 — none).",
                Range(0, 20));
            KeepLoadedMaxRadius = Bind(Towns, "KeepLoadedMaxRadius", 100f,
                "Наибольший радиус «живого» поселения, метры. / Largest radius of a live settlement, meters.", Range(20f, 300f));
            // SettlementViewDistance is a percentage held as a float with a floor of 10, not a
            // distance in metres.
            SettlementViewDistance = Bind(Towns, "SettlementViewDistance", 100f,
                "Дальность детализации у своего поселения (%; меньше — быстрее). / Detail distance near your settlement (%; lower is faster).",
                Range(10f, 100f));
            NpcSettlementsEnabled = Bind(Towns, "NpcSettlementsEnabled", true,
                "Чужие поселения и разбойники в мире. / Foreign settlements and bandits in the world.");
            OutlawHealthPercent = Bind(Towns, "OutlawHealthPercent", 100,
                "Здоровье изгоев (%). / Outlaw health (%).", Range(10, 500));
            OutlawDamagePercent = Bind(Towns, "OutlawDamagePercent", 100,
                "Урон изгоев (%). / Outlaw damage (%).", Range(10, 500));
            OutlawBounty = Bind(Towns, "OutlawBounty", 10,
                "Награда за изгоя в монетах за уровень (вожак — втрое). / Bounty for an outlaw in coins per level (chief — triple).", Range(0, 1000));
            OutlawBountyTrust = Bind(Towns, "OutlawBountyTrust", 2,
                "Доверие за убитого изгоя (вожак — втрое). / Trust for a slain outlaw (chief — triple).", Range(0, 100));
            NpcPassThroughTamed = Bind(Towns, "NpcPassThroughTamed", true,
                "Викинги проходят сквозь ручных животных. / Vikings pass through tame animals.");

            TraderMarket = Bind(Trade, "TraderMarket", true,
                "Торговец платит меньше за то, что ему много продали. / A trader pays less for what he was sold a lot of.");
            // The default BossesOrCrafted is the "either" choice named at the end of the
            // description.
            TraderProgressGate = Bind(Trade, "TraderProgressGate", TraderGateMode.BossesOrCrafted,
                "Какие товары торговец открывает: все, после боссов, изготовленные тобой или любое из двух. / Which goods a trader offers: all, after bosses, the ones you crafted, or either.");
            SellPricePercent = Bind(Trade, "SellPricePercent", 100,
                "Цена продажи торговцу (%). / Price when selling to a trader (%).", Range(10, 500));
            // LendDays is counted in game days, from 1 to 30.
            LendDays = Bind(Trade, "LendDays", 3,
                "На сколько дней викинга одалживают другому игроку. / Days a viking is lent to another player.", Range(1, 30));
            VouchCost = Bind(Trade, "VouchCost", 100,
                "Цена поручительства в монетах. / Coins to vouch.", Range(0, 10000));
            TrustVouch = Bind(Trade, "TrustVouch", 5,
                "Доверие за поручительство. / Trust for vouching.", Range(-100, 100));
            TrustPaid = Bind(Trade, "TrustPaid", 5,
                "Доверие за оплаченный долг. / Trust for a paid debt.", Range(-100, 100));
            TrustDebtCollected = Bind(Trade, "TrustDebtCollected", -10,
                "Доверие, когда долг взыскали силой. / Trust when a debt was collected by force.", Range(-100, 100));
            TrustBrokenPromise = Bind(Trade, "TrustBrokenPromise", -20,
                "Доверие за нарушенное обещание заплатить. / Trust for a broken promise to pay.", Range(-100, 100));
            TrustKill = Bind(Trade, "TrustKill", -10,
                "Доверие за убитого мирного викинга. / Trust for a peaceful viking killed.", Range(-100, 100));
            TrustRevive = Bind(Trade, "TrustRevive", 3,
                "Доверие за поднятого раненого викинга. / Trust for reviving a downed viking.", Range(-100, 100));
            TrustQuestAbandon = Bind(Trade, "TrustQuestAbandon", -3,
                "Доверие за брошенное или просроченное поручение. / Trust for an abandoned or expired errand.", Range(-100, 100));
            // BountyChance is a float percentage, like TraderChance, and BountyTrustThreshold
            // below decides when it applies.
            BountyChance = Bind(Trade, "BountyChance", 35f,
                "Шанс (%) прихода охотников за головами при низком доверии. / Chance (%) of bounty hunters coming at low trust.", Range(0f, 100f));
            BountyTrustThreshold = Bind(Trade, "BountyTrustThreshold", -20,
                "Доверие, ниже которого приходят охотники за головами. / Trust below which bounty hunters come.", Range(-100, 100));
            // BountyGiveUpSeconds ranges from 30 seconds to two hours.
            BountyGiveUpSeconds = Bind(Trade, "BountyGiveUpSeconds", 600f,
                "Через сколько секунд без цели охотник за головами уходит. / Seconds without a target before a bounty hunter leaves.", Range(30f, 7200f));
            // BoardRewardPercent may be 0, which gives quest-board tasks no reward, or up to 500.
            BoardRewardPercent = Bind(Trade, "BoardRewardPercent", 70,
                "Награда за задания доски (%). / Quest board reward (%).", Range(0, 500));
            BoardDailyLimit = Bind(Trade, "BoardDailyLimit", 4,
                "Сколько заданий доски можно взять за день (0 — без предела). / Quest board tasks a day (0 — no limit).", Range(0, 50));

            // UiScale is a multiplier from 0.5 to 2 for the mod's own windows only.
            UiScale = Bind(Interface, "UiScale", 1f,
                "Масштаб окон мода. / Scale of the mod's windows.", Range(0.5f, 2f));
            ShowJobTag = Bind(Interface, "ShowJobTag", true,
                "Значок работы над головой работника. / Job tag above a worker's head.");
            ShowStatusIcons = Bind(Interface, "ShowStatusIcons", true,
                "Значки состояния над викингами. / Status icons above vikings.");
            ShowVikingHealthNumbers = Bind(Interface, "ShowVikingHealthNumbers", false,
                "Здоровье викинга числом при наведении. / Viking health as a number on hover.");
            MapPinsVikings = Bind(Interface, "MapPinsVikings", true,
                "Метки викингов на карте. / Viking pins on the map.");
            MapPinsSettlements = Bind(Interface, "MapPinsSettlements", true,
                "Метки поселений на карте. / Settlement pins on the map.");
            BannerOnePage = Bind(Interface, "BannerOnePage", false,
                "Окно знамени одной страницей. / The banner window on one page.");
            SquadMenuHotkey = Bind(Interface, "SquadMenuHotkey", new KeyboardShortcut(KeyCode.Y),
                "Колесо приказов отряду. / Squad order wheel.");
            RosterHotkey = Bind(Interface, "RosterHotkey", new KeyboardShortcut(KeyCode.J),
                "Список викингов. / Viking roster.");
            // KeyboardShortcut.Empty has MainKey None, so HotkeyDown never reports the summon key
            // until a player binds one.
            SummonHotkey = Bind(Interface, "SummonHotkey", KeyboardShortcut.Empty,
                "Позвать весь отряд. / Call the whole squad.");
            // The second constructor argument is a modifier. HotkeyDown therefore needs Left
            // Control held when B goes down, and B alone does nothing.
            BindsHotkey = Bind(Interface, "BindsHotkey", new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl),
                "Окно привязок клавиш. / Key bindings window.");
            PadSquadMenu = Bind(Interface, "PadSquadMenu", "",
                "Сочетание кнопок геймпада для колеса приказов (через «+»). / Gamepad combo for the order wheel (joined by «+»).");
            PadRoster = Bind(Interface, "PadRoster", "",
                "Сочетание кнопок геймпада для списка викингов. / Gamepad combo for the roster.");
            PadSummon = Bind(Interface, "PadSummon", "",
                "Сочетание кнопок геймпада, чтобы позвать отряд. / Gamepad combo to call the squad.");
            // The bindings window's pad combo comes from Binds so that both sides use one default.
            PadBinds = Bind(Interface, "PadBinds", Binds.DefaultBindsCombo,
                "Сочетание кнопок геймпада для окна привязок. / Gamepad combo for the bindings window.");

            // NetSaver is the switch for thinning out far vikings' thinking. Performance
            // separately slows far thinking when the frame rate drops.
            NetSaver = Bind(Load, "NetSaver", true,
                "Реже думать викингам, рядом с которыми нет игроков. / Vikings with no player nearby think less often.");
            FarNpcThrottleDistance = Bind(Load, "FarNpcThrottleDistance", 150f,
                "Дальше этого от игроков викинги думают реже (0 — всегда в полную силу). / Beyond this distance from players vikings think less often (0 — always at full rate).",
                Range(0f, 1000f));

            // The four debug toggles are off by default and have no change handlers. Any effect
            // comes from code that reads `.Value` each time.
            ShowPaths = Bind(Debugging, "ShowPaths", false,
                "Показывать пути викингов. / Show viking paths.");
            ShowNavMap = Bind(Debugging, "ShowNavMap", false,
                "Показывать карту проходимости. / Show the navigation map.");
            ShowMemoryMap = Bind(Debugging, "ShowMemoryMap", false,
                "Показывать память путей. / Show the path memory.");
            LogWorkerBags = Bind(Debugging, "LogWorkerBags", false,
                "Писать в лог содержимое сумок работников. / Log the contents of workers' bags.");
            // One handler is shared by every entry that feeds maximum health. Vikings already in
            // the world get the new value at once instead of only after they respawn.
            System.EventHandler refresh = (sender, args) => VikingNpc.RefreshMaxHealthAll(); // здоровье живых викингов — по новым значениям
            // OutlawHealthPercent is in the list because it also changes outlaws' maximum health.
            // Damage entries are not hooked here.
            Health.SettingChanged += refresh; HealthPerTier.SettingChanged += refresh; HealthPerLevel.SettingChanged += refresh; OutlawHealthPercent.SettingChanged += refresh;
            // HideHelmetPatch.Refresh runs on change so that helmets already worn follow the new
            // value.
            HideHelmets.SettingChanged += (sender, args) => HideHelmetPatch.Refresh(); // шлемы, что уже надеты, — по новому значению
            // BlueprintItems.ApplyWorkbenchRule runs on change so that the workbench requirement
            // for schematics is applied again under the new value.
            SchematicsNeedWorkbench.SettingChanged += (sender, args) => BlueprintItems.ApplyWorkbenchRule();
        }
    }
}
