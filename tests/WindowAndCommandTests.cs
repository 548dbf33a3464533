/*
 * Drives the plugin's windows, dialogs and console commands around (600, 0, 600) the way a player
 * would. It clicks buttons found by name or label, taps keys and picks dialog options from
 * VikingDialog's private option list. Everything spawned or placed is recorded in m_spawned and
 * destroyed in Dispose. Dispose also resets the remembered settlement tab and fails the test on
 * any exception or error in its output. Two tests load the EpicLoot assembly and compare damage
 * figures with values worked out by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class WindowAndCommandTests : IDisposable
    {
        /// <summary>
        /// Each test moves the player up to 60 units from here, so objects from different tests
        /// stay apart.
        /// </summary>
        private static readonly Vector3 Area = new Vector3(600f, 0f, 600f);
        private readonly GameFixture m_game;
        private readonly List<GameObject> m_spawned = new List<GameObject>();
        /// <summary>
        /// Holds the output length at construction. xUnit builds a new instance per test, so
        /// Dispose checks only this test's output.
        /// </summary>
        private readonly int m_outputFrom;
        public WindowAndCommandTests(GameFixture game) { m_game = game; m_outputFrom = game.Output.Length; }

        /// <summary>Нанятые и поставленные здесь уходят из мира: лимит найма общий для всех тестов.</summary>
        public void Dispose()
        {
            // Objects already destroyed during the test, such as dismissed vikings, compare equal
            // to null and are skipped.
            foreach (GameObject go in m_spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            // окно поселения помнит вкладку — следующему тесту оно открывается с обзора
            typeof(SettlementKeepDialog).GetField("s_tab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            // работа идёт только без исключений в кадрах и в консоли
            string output = m_game.Output.Substring(m_outputFrom);
            // Two markers are checked: exception lines and any error-level line. A failure here is
            // reported against the test that just ran.
            Assert.DoesNotContain("[Exception]", output);
            Assert.DoesNotContain("[Error", output);
        }

        [Fact]
        public void IgnoreWindowCellMakesVikingsLeaveThatCreatureAlone()
        {
            Player.m_localPlayer.transform.position = Area;
            // The boar is placed 8 units ahead, so it is close by when enmity is checked before
            // and after the ignore list changes.
            Character boar = Spawn("Boar", Area + new Vector3(0f, 0f, 8f)).GetComponent<Character>();
            VikingNpc viking = SpawnViking();
            Assert.True(BaseAI.IsEnemy(viking.Character, boar), "до списка кабан не враг викингу");

            m_game.Run("vnpc_ignore");
            Assert.True(IgnoreWindow.IsOpen);
            // The Boar cell is found by its child text among the front GUI's buttons named Cell,
            // then clicked through its onClick event.
            Button cell = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .First(button => button.name == "Cell" && button.GetComponentsInChildren<Text>().Any(text => text.text == "Boar"));
            cell.onClick.Invoke();
            FrameLoop.Step(5);

            // The click must have written Boar into the shared config value. Enmity is then false
            // in both directions.
            Assert.Contains("Boar", Plugin.IgnoredCreatures.Value);
            Assert.False(BaseAI.IsEnemy(viking.Character, boar));
            Assert.False(BaseAI.IsEnemy(boar, viking.Character));
            IgnoreWindow.Close();
            // Toggling Boar again removes it, so later tests see the boar as an enemy again.
            IgnoredCreatures.Toggle("Boar");
            Assert.True(BaseAI.IsEnemy(viking.Character, boar), "убран из списка — снова враг");
        }

        [Fact]
        public void SleeplessCommandMarksOnlyOwnWorkersNearby()
        {
            Vector3 here = Area + new Vector3(30f, 0f, 0f);
            Player player = Player.m_localPlayer;
            player.transform.position = here;
            VikingNpc near = SpawnViking();
            Hire(near);
            // SetRole with true is expected to make the hired viking a worker, which the assert
            // below checks for the near one.
            near.SetRole(player, true);
            VikingNpc far = SpawnViking();
            Hire(far);
            far.SetRole(player, true);
            // The second worker is moved 25 units away after hiring. That puts him out of the
            // command's reach while the player still owns him.
            far.transform.position = here + new Vector3(25f, 0f, 0f);
            FrameLoop.Step(5);
            Assert.True(near.IsWorker());

            m_game.Run("vnpc_sleepless 2");
            FrameLoop.Step(5);

            // The argument 2 becomes the near worker's count of missed nights, while the far
            // worker keeps 0.
            Assert.Equal(2, near.MissedNights());
            Assert.Equal(0, far.MissedNights());
        }

        [Fact]
        public void RosterHotkeyListsTheHiredVikingAndItsDismissAsksFirst()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(-30f, 0f, 0f);
            VikingNpc viking = SpawnViking();
            int companions = Plugin.BaseCompanions.Value;
            Plugin.BaseCompanions.Value = VikingNpc.CountCompanions(player) + 1; // место в отряде есть: нанятый — спутник, идёт за игроком
            Hire(viking);
            // The limit is restored right after hiring because the whole collection shares the
            // setting.
            Plugin.BaseCompanions.Value = companions;
            FrameLoop.Step(5);

            UnityEngine.Input.Tap(KeyCode.J);
            FrameLoop.Step(5);

            Assert.True(RosterPanel.IsOpen);
            string name = Localization.instance.Localize(viking.GetNameToken());
            // The row is the parent of the text that starts with the viking's name and a space.
            // Single fails if two rows match.
            Transform row = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>()
                .Single(text => text.text.StartsWith(name + " ")).transform.parent;
            Assert.Contains(row.GetComponentsInChildren<Text>(), text => text.text == Localization.instance.Localize("$vnpc_place_with_you"));
            Button dismiss = row.GetComponentsInChildren<Button>()
                .Single(button => button.GetComponentInChildren<Text>()?.text == Localization.instance.Localize("$vnpc_roster_dismiss"));
            // The same button object is clicked again for the confirmation, so it must still be in
            // place after the first click.
            dismiss.onClick.Invoke();
            FrameLoop.Step(3);
            Assert.True(viking.IsOwnedBy(player), "первый щелчок только спрашивает");
            dismiss.onClick.Invoke();
            FrameLoop.Step(5);
            // The null check covers the viking being destroyed on dismissal as well as only losing
            // its owner.
            Assert.False(viking != null && viking.IsOwnedBy(player), "второй — отпускает");

            // J toggles the panel, so a second tap closes it.
            UnityEngine.Input.Tap(KeyCode.J);
            FrameLoop.Step(3);
            Assert.False(RosterPanel.IsOpen);
        }

        [Fact]
        public void CompanionWithEpicLootFireSwordHitsHarder()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(0f, 0f, -30f);
            LoadEpicLoot();
            VikingNpc viking = SpawnViking();
            Hire(viking);
            Humanoid fighter = viking.Character;
            ItemDrop.ItemData sword = fighter.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
            Assert.True(fighter.EquipItem(sword));

            float plain = Hit(fighter);
            // Setting this custom data key after the first hit makes the same sword deal 50
            // percent extra as fire. The second hit should equal the plain hit times 1.5, compared
            // to 2 decimal places.
            sword.m_customData["EpicLoot.AddFireDamage"] = "50";
            float magic = Hit(fighter);

            // Hit returns 0 when no damage arrives, and 0 × 1.5 would still match, so a plain hit
            // above zero rules out two misses.
            Assert.True(plain > 0f);
            Assert.Equal(plain * 1.5f, magic, 2);
        }

        [Fact]
        public void GearPanelBesideTheBackpackCyclesTheWeaponPin()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(30f, 0f, -30f);
            VikingNpc viking = SpawnViking();
            Hire(viking);
            viking.BagInventory.AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
            Assert.True(viking.Interact(player, false, false));
            Choose(Localization.instance.Localize("$vnpc_opt_backpack"));
            FrameLoop.Step(3);

            // строка оружия по кругу: «авто» → меч из мешка → «своё» → «авто»
            ZDO zdo = viking.NetView.GetZDO();
            // GearPinKey gives the ZDO key under which the one-handed weapon pin is stored as a
            // string.
            int pin = VikingNpc.GearPinKey(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            foreach (string expected in new[] { "SwordBronze", "kit", "" })
            {
                // The panel is looked up again on each of the three rounds, and its first button
                // is clicked. The pin reads SwordBronze, then kit, then empty for auto.
                Transform panel = InventoryGui.instance.m_container.Find("VNPC_GearPanel");
                Assert.NotNull(panel);
                panel.GetComponentsInChildren<Button>().First().onClick.Invoke();
                FrameLoop.Step(3);
                Assert.Equal(expected, zdo.GetString(pin, ""));
            }
        }

        [Fact]
        public void KeepDialogOfTheBannerTogglesTreeProtection()
        {
            Player player = Player.m_localPlayer;
            SettlementBanner banner = PlaceBanner(player, Area + new Vector3(-60f, 0f, 60f));
            OpenKeepDialogPage(banner, "$vnpc_tab_work");

            // Choosing this option writes the ProtectTreesKey flag on the banner's ZDO and leaves
            // the keep dialog open.
            Choose(Localization.instance.Localize("$vnpc_protect_trees"));
            FrameLoop.Step(3);

            Assert.True(banner.NetView.GetZDO().GetBool(VikingNpc.ProtectTreesKey, false));
            Assert.True(VikingDialog.IsOpen, "диалог открылся снова");
            VikingDialog.Close();
        }

        [Fact]
        public void ZoneDrawnInTheZoneWindowIsKeptByTheSettlement()
        {
            Player player = Player.m_localPlayer;
            SettlementBanner banner = PlaceBanner(player, Area + new Vector3(60f, 0f, 60f));
            OpenKeepDialogPage(banner, "$vnpc_tab_work");
            Choose(Localization.instance.Localize("$vnpc_zones_title"));
            Assert.True(ZoneWindow.IsOpen);

            // Многоугольник: три щелчка по карте и Enter.
            RectTransform overlay = (RectTransform)GUIManager.CustomGUIFront.GetComponentsInChildren<RectTransform>()
                .First(rect => rect.name == "Overlay");
            // The points are local to the map overlay and are converted with TransformPoint before
            // the mouse moves there. Two 200-unit legs at a right angle give a three-point
            // polygon.
            foreach (Vector2 at in new[] { new Vector2(0f, 0f), new Vector2(200f, 0f), new Vector2(0f, 200f) })
            {
                UnityEngine.Input.SetMousePosition(overlay.TransformPoint(at));
                UnityEngine.Input.Tap(KeyCode.Mouse0);
                FrameLoop.Step(3);
            }
            // Return closes the polygon. The settlement must then hold exactly one NoTrees zone
            // with the three clicked points.
            UnityEngine.Input.Tap(KeyCode.Return);
            FrameLoop.Step(3);

            SettlementZones.Zone zone = Assert.Single(SettlementZones.Of(banner.NetView.GetZDO()));
            Assert.Equal(SettlementZones.ZoneType.NoTrees, zone.Type);
            Assert.Equal(3, zone.Points.Count);
            ZoneWindow.Close();
        }

        [Fact]
        public void ArchitectStoneWindowSwitchesWhoTheHouseIsFor()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(0f, 0f, 60f);
            player.transform.rotation = Quaternion.identity;
            // The hammer's build pieces and five stones let PlaceSelectedPiece place the architect
            // stone the way a player would.
            player.SetBuildPieces(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            player.GetInventory().AddItem("Stone", 5, 1, 0, 0L, "", false, false);
            player.SetSelectedPiece(ZNetScene.instance.GetPrefab(ArchitectStones.PrefabName).GetComponent<Piece>());
            Piece placed = player.PlaceSelectedPiece();
            Assert.NotNull(placed);
            m_spawned.Add(placed.gameObject);
            FrameLoop.Step(3);
            ArchitectStone stone = placed.GetComponent<ArchitectStone>();

            Assert.True(stone.Interact(player, false, false));
            Assert.True(ArchitectWindow.IsOpenFor(stone));
            string label = Localization.instance.Localize("$vnpc_architect_for");
            // The switch is the button whose label starts with the for label and a colon. One
            // click changes the choice to outlaws.
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .First(button => button.GetComponentInChildren<Text>()?.text.StartsWith(label + ":") == true)
                .onClick.Invoke();

            Assert.Equal(HouseTemplates.For.Outlaws, stone.For);
            // The new value is checked both on the component and in the ZDO under ForKey, where it
            // is stored as the enum's integer.
            Assert.Equal((int)HouseTemplates.For.Outlaws, stone.GetComponent<ZNetView>().GetZDO().GetInt(ArchitectStone.ForKey, 0));
            ArchitectWindow.Close();
        }

        [Fact]
        public void IgnoreListEntriesMatchWholeNamesOrStarPatterns()
        {
            // Whole names match regardless of case, and a name without a star must match entirely.
            // A star stands for any run of characters at the start, end or middle, and the
            // remaining parts must still match the ends exactly.
            Assert.True(IgnoredCreatures.Matches("boar", "Boar"));
            Assert.False(IgnoredCreatures.Matches("Boar", "Boar_piggy"));
            Assert.True(IgnoredCreatures.Matches("Greydwarf*", "Greydwarf_Elite"));
            Assert.False(IgnoredCreatures.Matches("dwarf*", "Greydwarf"));
            Assert.True(IgnoredCreatures.Matches("*_Elite", "Greydwarf_Elite"));
            Assert.False(IgnoredCreatures.Matches("*dwarf", "Greydwarf_Elite"));
            Assert.True(IgnoredCreatures.Matches("Spawner*Boar", "Spawner_Boar"));
            Assert.False(IgnoredCreatures.Matches("Spawner*Boar", "Spawner_Boar_piggy"));
        }

        [Fact]
        public void EpicLootResistancesAddUpToAtMostThreeQuarters()
        {
            Player.m_localPlayer.transform.position = Area + new Vector3(-30f, 0f, -30f);
            LoadEpicLoot();
            VikingNpc npc = SpawnViking();
            npc.NetView.GetZDO().Set(VikingNpc.TraitsKey, ((int)VikingTrait.None).ToString()); // без черт: «осторожный» получает меньше
            Humanoid viking = npc.Character;
            ItemDrop.ItemData chest = viking.GetInventory().AddItem("ArmorLeatherChest", 1, 1, 0, 0L, "", false, false);
            chest.m_customData["EpicLoot.AddFireResistancePercentage"] = "50";
            chest.m_customData["EpicLoot.AddElementalResistancePercentage"] = "40";
            Assert.True(viking.EquipItem(chest));
            FrameLoop.Step(200); // чары пересчитываются раз в 3 с

            float before = viking.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_fire = 20f;  // огонь: 50 % + 40 % общих → потолок 75 %
            hit.m_damage.m_frost = 20f; // мороз: только общие 40 %
            viking.Damage(hit);

            // Fire resistance of 50 + 40 = 90 percent is capped at 75, so 20 × 0.25 = 5 gets
            // through. Frost meets only the general 40 percent, so 20 × 0.6 = 12 gets through, for
            // 17 in total.
            Assert.Equal(20f * 0.25f + 20f * 0.6f, before - viking.GetHealth(), 2);
        }

        // ---- вспомогательное ----

        // Молот в руке, «Знамя поселения» выбрано, дерево в сумке — поставить перед собой.
        private SettlementBanner PlaceBanner(Player player, Vector3 at)
        {
            // The banner is placed in front of the player, so his position and identity rotation
            // are set first. The 10 wood covers the banner in the inventory.
            player.transform.position = at;
            player.transform.rotation = Quaternion.identity;
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            player.SetBuildPieces(hammer);
            player.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "", false, false);
            player.SetSelectedPiece(Settlements.BannerPrefab.GetComponent<Piece>());
            Piece placed = player.PlaceSelectedPiece();
            Assert.NotNull(placed);
            // The placed banner is added to m_spawned so Dispose destroys it after the test.
            m_spawned.Add(placed.gameObject);
            FrameLoop.Step(5);
            return placed.GetComponent<SettlementBanner>();
        }

        /// <summary>«Использовать» с альтернативой на знамени — окно поселения, потом его вкладка.</summary>
        private static void OpenKeepDialogPage(SettlementBanner banner, string page)
        {
            Assert.True(banner.Interact(Player.m_localPlayer, false, true));
            FrameLoop.Step(3);
            Assert.True(VikingDialog.IsOpen);
            // окно помнит последнюю вкладку: с другой — сперва «Назад»
            if (TryChoose(Localization.instance.Localize(page))) return;
            // When the dialog offers Back, the helper goes back first and then picks the page with
            // Choose, which fails the test if the page is still missing.
            if (TryChoose(Localization.instance.Localize("$vnpc_opt_back"))) Choose(Localization.instance.Localize(page));
        }

        /// <summary>Мод Epic Loot рядом: сборка грузится, и совместимость проверяет его заново.</summary>
        private static void LoadEpicLoot()
        {
            // Loading by simple name brings EpicLoot into the process. Clearing s_checked then
            // makes EpicLootCompat detect it again instead of reusing an earlier result.
            Assembly.Load(new AssemblyName("EpicLoot"));
            typeof(EpicLootCompat).GetField("s_checked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Assert.True(EpicLootCompat.Active);
        }

        /// <summary>Один взмах викинга по троллю прямо перед ним: сколько урона дошло.</summary>
        private float Hit(Humanoid fighter)
        {
            // The troll stands 1.2 units along the fighter's forward vector, so the attack starts
            // facing it.
            Vector3 front = fighter.transform.position + fighter.transform.forward * 1.2f;
            Character troll = Spawn("Troll", front).GetComponent<Character>();
            float dealt = 0f;
            // The handler keeps only the first damage from this fighter. dealt stays 0 if no hit
            // lands within the 60 steps.
            troll.m_onDamaged += (damage, attacker) => { if (attacker == fighter && dealt == 0f) dealt = damage; };
            Assert.True(fighter.StartAttack(troll, false));
            FrameLoop.Step(60);
            // The troll is destroyed right away, so the next call spawns a fresh one at full
            // health.
            ZNetScene.instance.Destroy(troll.gameObject);
            return dealt;
        }

        private GameObject Spawn(string prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            m_spawned.Add(go);
            return go;
        }

        /// <summary>Простой странник (не отшельник и не торговец — у тех свой разговор).</summary>
        private VikingNpc SpawnViking()
        {
            // Up to 20 spawns are tried. Every one, hermits and traders included, goes into
            // m_spawned so Dispose removes it.
            for (int i = 0; i < 20; i++)
            {
                VikingNpc[] before = UnityEngine.Object.FindObjectsOfType<VikingNpc>();
                m_game.Run("vnpc_spawn 1");
                FrameLoop.Step(3);
                // Single fails if the command made no viking or more than one. The new viking is
                // the set difference with the earlier snapshot.
                VikingNpc viking = UnityEngine.Object.FindObjectsOfType<VikingNpc>().Except(before).Single();
                m_spawned.Add(viking.gameObject);
                if (!viking.IsHermit() && !viking.IsTrader()) return viking;
            }
            // The test ends with this exception if all 20 attempts produce hermits or traders.
            throw new InvalidOperationException("одни отшельники и торговцы");
        }

        /// <summary>Нанимает за монеты, как игрок: разговор и пункт «Нанять насовсем».</summary>
        private static void Hire(VikingNpc viking)
        {
            Player player = Player.m_localPlayer;
            // Ownership right after the hire shows the player's hiring path went through.
            GameSteps.Hire(player, viking);
            Assert.True(viking.IsOwnedBy(player));
        }

        /// <summary>Нажимает пункт открытого диалога: надпись — <paramref name="label"/> или она же с продолжением после «:» или «—».</summary>
        private static void Choose(string label) =>
            Assert.True(TryChoose(label), "нет пункта " + label + ": " + string.Join(" | ", Options().Select(o => o.hint)));

        /// <summary>
        /// Walks the dialog options in order and acts on the first whose hint equals the label or
        /// continues it after a colon or a dash. If the matching option is disabled, the test fails
        /// instead of skipping it.
        /// </summary>
        private static bool TryChoose(string label)
        {
            foreach (var (hint, enabled, act) in Options())
            {
                if (hint != label && !hint.StartsWith(label + ":") && !hint.StartsWith(label + " —")) continue;
                Assert.True(enabled, label + " недоступен");
                act();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads VikingDialog's private static s_nav list by reflection. Fields 3, 1 and 2 of each
        /// entry's public fields are taken as the hint, the enabled flag and the action, so
        /// reordering that entry type's fields changes what is read.
        /// </summary>
        private static (string hint, bool enabled, Action act)[] Options()
        {
            IList nav = (IList)typeof(VikingDialog).GetField("s_nav", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return nav.Cast<object>().Select(entry =>
            {
                FieldInfo[] fields = entry.GetType().GetFields();
                return ((string)fields[3].GetValue(entry), (bool)fields[1].GetValue(entry), (Action)fields[2].GetValue(entry));
            }).ToArray();
        }
    }
}
