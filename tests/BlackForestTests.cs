/*
 * Two tests run in the shared "game" collection against the fixture's world near (-1100, 0,
 * -1100). The first builds a quest board, accepts its clear task through the dialog, destroys that
 * many spawners with the player's own hits, then turns the task in and checks the coin reward. The
 * second raises a Freeholders and an Outlaws settlement at two spots and checks that together they
 * use exactly the fifteen module prefabs. Each test places the player through AtArea, which closes
 * any open dialog first.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNpc.Tests
{
    /// <summary>Чёрный лес (рассадники) и модули чужих поселений: вокруг x=-1100, z=-1100.</summary>
    [Collection("game")]
    public class BlackForestTests
    {
        private static readonly Vector3 Area = new Vector3(-1100f, 0f, -1100f);
        private readonly GameFixture m_game;
        public BlackForestTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// Puts the local player at Area plus offset with the identity rotation, after closing any
        /// dialog still open.
        /// </summary>
        private static Player AtArea(Vector3 offset)
        {
            Player player = Player.m_localPlayer;
            VikingDialog.Close();
            player.transform.position = Area + offset;
            player.transform.rotation = Quaternion.identity;
            return player;
        }

        private static int Coins(Player player) => player.GetInventory().CountItems("$item_coins", -1);

        [Fact]
        public void ABoardAmongSpawnersOffersToClearThemAndDestroyingThemFulfilsIt()
        {
            Player player = AtArea(Vector3.zero);
            // Marks where the fixture's output stands, so the last check reads only what this test
            // wrote.
            int from = m_game.Output.Length;
            QuestBoards.Save(player, null);
            QuestBoard board = GameSteps.Build(player, QuestBoards.PrefabName, player.transform.position + Vector3.forward * 2f).GetComponent<QuestBoard>();
            // Single throws, and fails the test, unless the day's tasks for this board hold
            // exactly one Clear task.
            QuestBoards.Task clear = QuestBoards.TasksFor(board.transform.position, QuestBoards.Day()).Single(task => task.Kind == QuestKind.Clear);
            Assert.Equal("Spawner_GreydwarfNest", clear.Prefab);

            player.InteractWith(board.gameObject);
            GameSteps.Click("$vnpc_board_clear");
            FrameLoop.Step(2);
            Assert.Equal(clear.Id, QuestBoards.Active(player).Id);

            // гнёзда разбиты ударами игрока
            GameObject nest = ZNetScene.instance.GetPrefab(clear.Prefab);
            for (int i = 0; i < clear.Count; i++)
            {
                // Nests go 3 m apart along x and 6 m behind the player. 1000 blunt damage with the
                // player set as the attacker must destroy each one within two frames; a destroyed
                // Unity object then compares equal to null.
                Destructible spawner = Object.Instantiate(nest, player.transform.position + new Vector3(3f * i, 0f, -6f), Quaternion.identity).GetComponent<Destructible>();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1000f;
                hit.SetAttacker(player);
                spawner.Damage(hit);
                FrameLoop.Step(2);
                Assert.True(spawner == null);
            }
            Assert.Equal(clear.Count, QuestBoards.Active(player).Progress);

            // Coins are read just before turning in, so the reward is checked as a difference: for
            // example 10 coins plus a reward of 5 must give 15.
            int coins = Coins(player);
            VikingDialog.Close();
            player.InteractWith(board.gameObject);
            GameSteps.Click("$vnpc_board_turn_in");
            FrameLoop.Step(2);
            Assert.Null(QuestBoards.Active(player));
            Assert.Equal(coins + clear.Reward, Coins(player));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void NpcSettlementsAreBuiltFromAllFifteenModules()
        {
            string[] modules =
            {
                NpcModules.HousePrefab, NpcModules.HouseSmallPrefab, NpcModules.LonghousePrefab, NpcModules.HouseTallPrefab,
                NpcModules.HutLongPrefab, NpcModules.LeanToPrefab, NpcModules.HouseGablePrefab, NpcModules.CottageGablePrefab,
                NpcModules.HallPrefab, NpcModules.HutGablePrefab, NpcModules.StallPrefab, NpcModules.TowerPrefab,
                NpcModules.TowerOutlawPrefab, NpcModules.HutPrefab, NpcModules.StakesPrefab,
            };
            // большое поселение бондов и большое — изгоев, каждое кнопкой проверки у себя
            Vector3[] spots = { new Vector3(0f, 0f, 150f), new Vector3(200f, 0f, 150f) };
            // Factions pair with spots by index: Freeholders at (0, 150), Outlaws at (200, 150).
            VikingFaction[] factions = { VikingFaction.Freeholders, VikingFaction.Outlaws };
            string[] built = new string[0];
            try
            {
                for (int i = 0; i < spots.Length; i++)
                {
                    Player player = AtArea(spots[i]);
                    NpcSettlements.SpawnForTest(factions[i], 3);
                    FrameLoop.Step(5);
                    // Gathers the prefab names (without "(Clone)") of the modules within 150 m of
                    // the player. A module within 150 m of both spots is listed twice, and the
                    // Distinct below removes such repeats.
                    built = built.Concat(Object.FindObjectsByType<NpcModule>(FindObjectsSortMode.None)
                        .Where(module => module != null && Vector3.Distance(module.transform.position, player.transform.position) < 150f)
                        .Select(module => Utils.GetPrefabName(module.gameObject))).ToArray();
                }
                // Both sides are sorted, and built is reduced to distinct names, so the check
                // compares sets: every listed module must appear and no other may.
                Assert.Equal(modules.OrderBy(name => name), built.Distinct().OrderBy(name => name));
            }
            finally
            {
                // Runs even after a failed assertion. RemoveNear works around the player, so each
                // spot is visited again before its settlement is removed.
                foreach (Vector3 spot in spots)
                {
                    AtArea(spot);
                    NpcSettlements.RemoveNear(150f);
                    FrameLoop.Step(5);
                }
            }
        }
    }
}
