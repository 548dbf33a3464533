using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Vikings for Hire: основной плагин. Поднимает настройки, переводы, патчи, команды консоли
    /// и префабы, а каждый кадр зовёт окна и менеджеры мода.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(global::Jotunn.Main.ModGuid)]
    // модули грузятся раньше, чтобы VikingModules.Detect их увидел
    [BepInDependency(VikingModules.CompanionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VikingModules.SettlementGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VikingModules.FactionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VikingModules.TradersGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VikingModules.WorldGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id. BepInEx names the settings file after it, so changing it abandons
        /// existing settings.
        /// </summary>
        public const string Guid = "com.valheimnpc.vikings";
        public const string Name = "Vikings for Hire";
        /// <summary>
        /// With Minor strictness, peers must agree on the major and minor parts of this version to
        /// connect.
        /// </summary>
        public const string Version = "1.6.6";

        /// <summary>
        /// Null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Relies on the soft dependencies above having loaded first.
            VikingModules.Detect();
            BindSettings();
            DebugSettings.Bind(Config);
            Translations.Register();

            // Handlers run in the order they are added here.
            PrefabManager.OnVanillaPrefabsAvailable += NpcPrefab.Create;
            PrefabManager.OnVanillaPrefabsAvailable += NpcModules.Register;
            // Предметы и постройки мода: каждый отписывается сам при первом вызове.
            PrefabManager.OnVanillaPrefabsAvailable += Settlements.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += SettlementRooms.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += ChestTags.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += ChestSigns.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += FieldMarkers.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += GuardPosts.RegisterPieces;
            PrefabManager.OnVanillaPrefabsAvailable += DiningTables.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += Blueprints.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += QuestBoards.RegisterPiece;
            PrefabManager.OnVanillaPrefabsAvailable += BlueprintItems.RegisterItem;

            CommandManager.Instance.AddConsoleCommand(new SpawnVikingCommand());
            CommandManager.Instance.AddConsoleCommand(new TrustCommand());
            CommandManager.Instance.AddConsoleCommand(new SleeplessCommand());
            CommandManager.Instance.AddConsoleCommand(new TraderCommand());
            CommandManager.Instance.AddConsoleCommand(new IgnoreCommand());
            CommandManager.Instance.AddConsoleCommand(new BountyCommand());
            CommandManager.Instance.AddConsoleCommand(new PathDebugCommand());

            // Patches are applied only after settings are bound, so no patched method can run
            // before its settings exist.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            UpdateCheck.Start();
            Log.LogInfo(Name + " " + Version + " загружен");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;

            // горячие клавиши; окно привязок и захват клавиши — в Binds.Update;
            // клавиша, что закончила захват, в том же кадре не жмёт своё действие
            bool capturing = Binds.Capturing;
            Binds.Update();
            // Hotkeys need a local player and are ignored while typing or while a menu is open.
            if (player != null && !capturing && !VikingSpawner.IsTypingOrInMenu())
            {
                // The squad wheel and summon work only when the Companions module is present. The
                // roster works without it.
                if (Binds.Pressed(Binds.ActionId.SquadMenu) && VikingModules.Companions) SquadRadialConfig.Toggle();
                if (Binds.Pressed(Binds.ActionId.Roster)) RosterPanel.Toggle();
                if (Binds.Pressed(Binds.ActionId.Summon) && VikingModules.Companions) SquadSummon.Summon(player);
            }

            // окна: каждое само закрывается, когда ему нечего показывать
            VikingDialog.Update();
            OrderWindow.Update();
            TradeWindow.Update();
            LookWindow.Update();
            RosterPanel.Update();
            ZoneWindow.Update();
            ArchitectWindow.Update();
            IgnoreWindow.Update();
            GearPanel.Update();

            // игрок, отряд и мир
            PlayerDowned.Update();
            DownedMarkers.Update();
            CombatState.Update();
            MedicalAlerts.Update();
            SquadSummon.Update();
            RestSummons.Update();
            RosterPins.Update();
            BlueprintItems.Update();
            // Quests and boards are per player, so they wait until a local player exists.
            if (player != null)
            {
                Quests.Update(player);
                QuestBoards.Update(player);
                if (VikingModules.World) BountyHunters.Update(player);
            }
            VikingNpc.UpdateTalk();
            VikingNpc.UpdateSpeechQueue();
            VikingNpc.UpdateTutorials();
            VikingNpc.UpdateOverboard();
            if (VikingModules.World) VikingNpc.UpdateAurora();
            if (VikingModules.Factions) VikingNpc.UpdateBandits();
            NpcSettlements.Update();
            TamedPassThrough.Update();
            TraderDebts.Update();
            SettlementRoomAssignment.Update();
            ChestSignAssignment.Update();
            SettlementPerformance.Update();

            // навигация и обход мира
            WorldScan.Update();
            VikingNavmesh.Update();
            StairLinks.Update();
            if (player != null && SmartNavigation.Enabled) NavMemory.Track(player); // ступени и подъёмы игрока
            NavMemory.Update();
            NavTrails.Update();
            NavMapOverlay.Update();
            MemoryMiniMap.Update();

            // замеры и проверка версии
            CombatLog.Update();
            VikingNpc.LogWorkerBags();
            LoadMeter.Update();
            UpdateCheck.Update();
        }

        /// <summary>Имя раздела настроек. Разделы — ключи файла настроек, поэтому не переводятся:
        /// номер впереди держит их порядок в менеджере настроек.</summary>
        internal static string Section(string name) => name;

        /// <summary>Описание настройки «по-русски / in English»: в файл идёт половина на языке системы
        /// (русская — на русской системе, иначе английская).</summary>
        internal static string Describe(string text)
        {
            // Ordinal search for " / ". Text without the separator is returned whole.
            int split = text.IndexOf(" / ", System.StringComparison.Ordinal);
            if (split < 0) return text;
            bool russian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            // "Да / Yes" gives "Да" on a Russian system and "Yes" elsewhere. The +3 skips the
            // separator.
            return russian ? text.Substring(0, split).Trim() : text.Substring(split + 3).Trim();
        }

        /// <summary>Сочетание нажато в этом кадре: главная клавиша только что, модификаторы зажаты.</summary>
        internal static bool HotkeyDown(KeyboardShortcut shortcut) =>
            shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, false)
            && shortcut.Modifiers.All(key => ZInput.GetKey(key, false));

        /// <summary>Сундук, который викинги не трогают: его префаб в списке IgnoredContainers
        /// (точное имя или шаблон со «*», как в списке существ).</summary>
        internal static bool IsIgnoredContainer(Container container)
        {
            // A missing entry counts as an empty list.
            string raw = IgnoredContainers?.Value ?? "";
            // A null container, or a blank list, means nothing is ignored.
            if (container == null || raw.Trim().Length == 0) return false;
            string prefab = Utils.GetPrefabName(container.gameObject);
            // Parts are split on commas or semicolons and blank parts are dropped, so "a, ; b"
            // yields two entries. The global:: prefix is needed because the field IgnoredCreatures
            // on Plugin hides the class of the same name.
            return raw.Split(',', ';').Select(part => part.Trim()).Where(part => part.Length > 0)
                .Any(entry => global::ValheimNpc.IgnoredCreatures.Matches(entry, prefab));
        }
    }
}
