using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    // Статические поля викинга: доступ к закрытым членам игры через AccessTools и общие кэши.
    public partial class VikingNpc
    {
        // ===== Закрытые члены игры =====

        // ИИ монстра: текущая цель-существо, цель-постройка и память о том, где цель видели.
        private static readonly AccessTools.FieldRef<MonsterAI, Character> s_targetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// These refs and delegates resolve members by their exact names, once, when the class is
        /// initialised. A name the game no longer has fails at type initialisation, not at first
        /// use.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> s_targetStatic =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> s_lastKnownTargetPos =
            AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> s_beenAtLastPos =
            AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        private static readonly AccessTools.FieldRef<MonsterAI, float> s_timeSinceSensed =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");

        // Базовый ИИ: тревога, точка патруля, шаг к точке, путь и таймер случайного блуждания.
        private static readonly Action<BaseAI, bool> s_setAlerted =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) }));
        /// <summary>
        /// The parameter-type array selects the overload. It must match the game's signature
        /// exactly.
        /// </summary>
        private static readonly Action<BaseAI, Vector3> s_setPatrolPoint =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));
        // MoveTo(dt, точка, дистанция, бег): true — дошёл
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToFn =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> s_aiPath =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, float> s_randomMoveTimer =
            AccessTools.FieldRefAccess<BaseAI, float>("m_randomMoveUpdateTimer");

        // Гуманоид: руки, текущая атака, блок и настройка внешности.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_leftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> s_currentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Looked up without parameter types, so this relies on GetCurrentBlocker having a single
        /// overload.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> s_currentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        /// <summary>
        /// Typed on Character rather than Humanoid, so it reads through any Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> s_blockingField =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        private static readonly Action<Humanoid, VisEquipment, bool> s_setupVis =
            AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(
                AccessTools.Method(typeof(Humanoid), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) }));

        // Атака, которой цепляются к цели, и владелец снаряда.
        private static readonly AccessTools.FieldRef<Attack, Transform> s_attachTarget =
            AccessTools.FieldRefAccess<Attack, Transform>("m_attachTarget");
        private static readonly AccessTools.FieldRef<Projectile, Character> s_projectileOwner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        // Надетые модели брони (для окраски частей).
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_helmetInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_chestInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_legInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_shoulderInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");

        // Очаг для готовки: огонь, свободное место, готовое и сырое на решётке.
        private static readonly Func<CookingStation, bool> s_stationFireLit =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
        private static readonly Func<CookingStation, int> s_stationFreeSlot =
            AccessTools.MethodDelegate<Func<CookingStation, int>>(AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));
        private static readonly Func<CookingStation, bool> s_stationHasDone =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "HaveDoneItem"));
        private static readonly Func<CookingStation, bool> s_stationHasUncooked =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "HaveUncookedItem"));

        // Бродильня: есть ли крыша и не стоит ли она под открытым небом.
        private static readonly Func<Fermenter, bool> s_fermenterHasRoof =
            AccessTools.MethodDelegate<Func<Fermenter, bool>>(AccessTools.Method(typeof(Fermenter), "HaveRoof"));
        private static readonly Func<Fermenter, bool> s_fermenterExposed =
            AccessTools.MethodDelegate<Func<Fermenter, bool>>(AccessTools.Method(typeof(Fermenter), "IsExposed"));

        // Метки на карте и все тележки мира (статический список в Vagon).
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_minimapPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// Held as a plain FieldInfo rather than a typed instance ref. The static list is read
        /// without a Vagon instance.
        /// </summary>
        private static readonly FieldInfo s_vagonsField = AccessTools.Field(typeof(Vagon), "m_instances");

        // ===== Хэши аниматора и шейдера =====

        private static readonly int s_emoteTag = Animator.StringToHash("emote");
        /// <summary>
        /// Hashes are computed once. The strings must match the animator's parameter or state
        /// names, or the hash matches nothing.
        /// </summary>
        private static readonly int s_emoteStopHash = Animator.StringToHash("emote_stop");
        private static readonly int s_sitHash = Animator.StringToHash("emote_sit");
        private static readonly int s_chairHash = Animator.StringToHash("attach_chair");
        private static readonly int s_throneHash = Animator.StringToHash("attach_throne");
        /// <summary>
        /// Built from DownedAnimation, so changing that constant changes this hash too.
        /// </summary>
        private static readonly int s_bedHash = Animator.StringToHash(DownedAnimation);
        private static readonly int s_crouchHash = Animator.StringToHash("crouching");
        /// <summary>
        /// Property id for _Color, used to tint materials without string lookups each time.
        /// </summary>
        private static readonly int s_colorId = Shader.PropertyToID("_Color");

        // ===== Регулярные выражения =====

        // Теги разметки на табличке: <color=...>, <b> и т.п.
        private static readonly Regex s_richText = new Regex("<[^>]*>", RegexOptions.Compiled);
        // Обращение «ярл» в реплике — заменяется прозвищем хозяина.
        private static readonly Regex s_jarlWord = new Regex(@"\b(jarl|ярл)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // ===== Кто есть кто =====

        private static readonly Dictionary<Character, VikingNpc> s_byCharacter = new Dictionary<Character, VikingNpc>();
        /// <summary>
        /// These static collections outlive any single NPC. An entry stays, and keeps its
        /// reference, until it is removed explicitly.
        /// </summary>
        private static readonly HashSet<Character> s_downed = new HashSet<Character>();
        private static readonly HashSet<Character> s_sneaking = new HashSet<Character>();
        /// <summary>
        /// One taker per chair, so a second NPC finds the chair already claimed here.
        /// </summary>
        private static readonly Dictionary<Chair, VikingNpc> s_chairTakers = new Dictionary<Chair, VikingNpc>();
        // Гостевые кровати, занятые путниками, по клетке кровати.
        private static readonly Dictionary<Vector3Int, VikingNpc> s_guestBeds = new Dictionary<Vector3Int, VikingNpc>();

        // ===== Бой =====

        // Боевой клич отряда по хозяину: до какого времени действует и где прозвучал.
        private static readonly Dictionary<long, (float, Vector3)> s_warCry = new Dictionary<long, (float, Vector3)>();
        // Залп хозяина-лучника: до какого времени стрелки отряда бьют сильнее.
        private static readonly Dictionary<long, float> s_volley = new Dictionary<long, float>();
        private static readonly List<Projectile> s_liveProjectiles = new List<Projectile>();
        /// <summary>
        /// Keyed by the boss's ZDOID rather than its Character, so the entry survives the object
        /// being unloaded and reloaded.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_bossesAnnounced = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Starts at -1, which Time.time never reaches, so it reads as no death yet.
        /// </summary>
        private static float s_playerDiedAt = -1f;
        // Последняя цель, которую повторяли за хозяином.
        private static ZDOID s_lastMimicTarget = ZDOID.None;
        // Эффект щита по имени оружия (0 — нет).
        private static readonly Dictionary<string, int> s_shieldEffects = new Dictionary<string, int>();
        // Материалы боевой раскраски по ролям.
        private static readonly Dictionary<CombatRole, Material> s_paintMaterials = new Dictionary<CombatRole, Material>();

        // ===== Движение и чувства =====

        private static readonly RaycastHit[] s_senseHits = new RaycastHit[16];
        /// <summary>
        /// A shared scratch list. Its contents are valid only until the next call that refills it,
        /// so it must not be held across calls.
        /// </summary>
        private static readonly List<Piece> s_nearPieces = new List<Piece>();
        // Окно ли дверь и где центр створки — по имени префаба.
        private static readonly Dictionary<string, bool> s_windows = new Dictionary<string, bool>();
        private static readonly Dictionary<string, Vector3> s_doorCenters = new Dictionary<string, Vector3>();
        /// <summary>
        /// Posts are cached per cell together with the time they were built, so a stale ring can be
        /// detected by age.
        /// </summary>
        private static readonly Dictionary<Vector3Int, (List<Vector3> Posts, float At)> s_patrolRings =
            new Dictionary<Vector3Int, (List<Vector3> Posts, float At)>();
        /// <summary>
        /// Scratch lists reused to avoid allocating on each pass. The same single-use rule applies.
        /// </summary>
        private static readonly List<Cloth> s_cloths = new List<Cloth>();
        private static readonly List<Light> s_lights = new List<Light>();

        // ===== Корабль =====

        private static float s_overboardSince = -1f;
        /// <summary>
        /// Defaults to 0, the same as a time at the very start of play.
        /// </summary>
        private static float s_lastAboardAt;
        // Когда встречались отряды двух хозяев (пара id по возрастанию).
        private static readonly Dictionary<(long, long), float> s_squadsMet = new Dictionary<(long, long), float>();

        // ===== Речь и эмоции =====

        private static readonly List<QueuedSpeech> s_globalSpeech = new List<QueuedSpeech>();
        // Ответ на эмоцию игрока: своя анимация и реплика.
        private static readonly Dictionary<string, (string Anim, string Line)> s_emoteReactions =
            new Dictionary<string, (string Anim, string Line)>
            {
                { "wave", ("wave", "$vnpc_say_wave") },
                { "sit", ("sit", "$vnpc_say_sit") },
                { "challenge", ("challenge", "$vnpc_say_challenge") },
                { "cheer", ("cheer", "$vnpc_say_cheer") },
                { "nonono", ("nonono", "$vnpc_say_nonono") },
                { "thumbsup", ("thumbsup", "$vnpc_say_thumbsup") },
                { "point", ("point", "$vnpc_say_point") },
                { "blowkiss", ("nonono", "$vnpc_say_blowkiss") },
                { "bow", ("bow", "$vnpc_say_bow") },
                { "cry", ("shrug", "$vnpc_say_cry") },
                { "flex", ("flex", "$vnpc_say_flex") },
                { "comehere", ("wave", "$vnpc_say_comehere") },
                { "headbang", ("headbang", "$vnpc_say_headbang") },
                { "kneel", ("bow", "$vnpc_say_kneel") },
                { "laugh", ("laugh", "$vnpc_say_laugh") },
                { "shrug", ("shrug", "$vnpc_say_shrug") },
                { "dance", ("dance", "$vnpc_say_dance") },
                { "toast", ("toast", "$vnpc_say_toast") },
                { "rest", ("rest", "$vnpc_say_rest") },
            };
        // Эмоции, которые сами не кончаются и держатся дольше.
        private static readonly HashSet<string> s_loopingEmotes = new HashSet<string> { "dance", "headbang", "rest" };

        // ===== Сундуки, станции, поля =====

        // Разбор табличек у сундуков по id экземпляра сундука.
        private static readonly Dictionary<int, ChestLabel> s_chestLabels = new Dictionary<int, ChestLabel>();
        /// <summary>
        /// Chests found unreachable, kept so later searches can skip them.
        /// </summary>
        private static readonly List<Container> s_unreachableChests = new List<Container>();
        private static readonly List<Piece> s_stationPieces = new List<Piece>();
        // Имена сырой еды (то, что жарят на огне).
        private static readonly HashSet<string> s_uncookedFood = new HashSet<string>();
        // Строки торговца с товарами поселения → имя префаба товара.
        private static readonly Dictionary<Trader.TradeItem, string> s_goodsRows = new Dictionary<Trader.TradeItem, string>();
        // Кэши полей по клетке 8 м: вскопанные клетки, дальность работы, что уже писали в лог.
        private static readonly Dictionary<Vector3Int, (float, List<Vector3>)> s_tilledCells = new Dictionary<Vector3Int, (float, List<Vector3>)>();
        /// <summary>
        /// Keyed by the same 8 m cells as the tilled-cell cache.
        /// </summary>
        private static readonly Dictionary<Vector3Int, float> s_fieldReach = new Dictionary<Vector3Int, float>();
        private static readonly Dictionary<Vector3Int, int> s_tilledLogged = new Dictionary<Vector3Int, int>();
        /// <summary>
        /// Scratch buffer for heightmap queries. It is refilled on each use.
        /// </summary>
        private static readonly List<Heightmap> s_heightmapBuffer = new List<Heightmap>();
        /// <summary>
        /// Per cell: the time the spots were gathered and a list of point pairs.
        /// </summary>
        private static readonly Dictionary<Vector3Int, (float, List<(Vector3, Vector3)>)> s_fishSpots =
            new Dictionary<Vector3Int, (float, List<(Vector3, Vector3)>)>();
        // Сдвиги для посева внутри вскопанной клетки.
        private static readonly Vector2[] s_sowOffsets =
        {
            new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(-0.5f, 0f), new Vector2(0f, 0.5f), new Vector2(0f, -0.5f),
        };
        // Размер списка растений культиватора, по которому собраны кэши посадок.
        private static int s_plantTableSize = -1;

        // ===== Внешность =====

        // Число вариантов причёсок и бород (-1 — ещё не считали).
        private static int s_hairCount = -1;
        /// <summary>
        /// -1 marks not counted yet. It is distinct from a real count of zero styles.
        /// </summary>
        private static int s_beardCount = -1;
        // Сколько предметов было в ObjectDB, когда собирали списки причёсок и бород.
        private static int s_styleItems = -1;
        // Кандидаты «А|Б» → первый существующий префаб.
        private static readonly Dictionary<string, string> s_itemNames = new Dictionary<string, string>();

        // ===== События мира =====

        private static int s_auroraDay = -1;
        /// <summary>
        /// Both day markers start at -1, so no day is recorded yet.
        /// </summary>
        private static int s_auroraRolledDay = -1;
        private static float s_banditCheckAt;
    }
}
