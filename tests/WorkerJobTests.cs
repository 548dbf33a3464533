/*
 * Exercises each settlement worker job inside the running game, which is shared through the "game"
 * collection fixture. Each test moves the local player to its own spot and settles there with a
 * banner and a chest. It hires a worker for one job, places or stocks the thing to work on, and
 * then advances frames and sometimes game days. It checks the result in the chest, in the world or
 * in the worker's stored data. Every test remembers the fixture's output length first and ends by
 * asserting that nothing logged after it contains "Exception". Hires are collected so that Dispose
 * can dismiss them when each test ends.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>
    /// Работники поселения на вещах самого мира: каждое дело, выбранное в диалоге работника, находит свою работу
    /// и доводит её до результата (камень в сундуке, урожай, мёд, сваренное, медовуха, мука, рыба, добыча охоты, опыт ученика).
    /// </summary>
    [Collection("game")]
    public class WorkerJobTests : System.IDisposable
    {
        // Усадьба: место тестов этого файла, в ±100 м от неё; поселения тестов — в 90 м одно от другого.
        private static readonly Vector3 Homestead = new Vector3(0f, 0f, 600f);
        /// <summary>
        /// The shared game host. Its Output string only grows, so each test remembers its length
        /// before acting and inspects only the tail written after that point.
        /// </summary>
        private readonly GameFixture m_game;
        /// <summary>
        /// Holds the workers hired through HireHand. xUnit builds a new class instance for every
        /// test, so this list holds only the current test's hires.
        /// </summary>
        private readonly List<VikingNpc> m_hired = new List<VikingNpc>();
        public WorkerJobTests(GameFixture game) { m_game = game; }

        // Нанятых в тесте рассчитать («Рассчитать» в диалоге): число наёмников на игрока ограничено, а мир общий.
        public void Dispose()
        {
            // Closes any dialog a failed test may have left open before the dismissals run.
            VikingDialog.Close();
            // The null check uses Unity's overloaded comparison, so it also skips workers already
            // destroyed. Workers no longer owned by the local player are skipped as well.
            foreach (VikingNpc viking in m_hired.Where(v => v != null && v.IsOwnedBy(Player.m_localPlayer)))
            {
                GameSteps.Dismiss(Player.m_localPlayer, viking);
            }
        }

        [Fact]
        public void MinerBreaksTheWorldsRockAndPutsTheStoneInTheSettlementChest()
        {
            Player player = Arrive(Homestead + new Vector3(-90f, 0f, -90f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            // A fresh rock is instantiated 8 m from the player on both horizontal axes, which puts
            // it about 11.3 m away.
            GameObject rock = Object.Instantiate(ZNetScene.instance.GetPrefab("Rock_4"), player.transform.position + new Vector3(8f, 0f, 8f), Quaternion.identity);
            VikingNpc miner = HireHand(player, VikingJob.Miner);
            // The pickaxe goes straight into the worker's own inventory rather than the chest.
            Backpack(miner).AddItem("PickaxeAntler", 1, 1, 0, 0L, "", false, false);

            // This is a fixed budget of 1000 frames. If the rock is not gone and no stone is in
            // the chest by then, the messages report the miner's work status token.
            FrameLoop.Step(1000);

            // Assert.False on a GameObject uses Unity's bool conversion, which turns false once
            // the object is destroyed. So this passes only if the rock was broken.
            Assert.False(rock, "камень цел: " + miner.WorkStatusToken());
            // CountItems matches the shared item name such as $item_stone, not the prefab name
            // that AddItem takes.
            Assert.True(chest.GetInventory().CountItems("$item_stone") > 0, "в сундуке нет камня: " + miner.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void FarmerSowsTheTilledGroundAndHarvestsTheCrop()
        {
            Player player = Arrive(Homestead + new Vector3(0f, 0f, -90f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            // The bed centre lies 5 m east and 5 m south of the player. Every later search looks
            // within 2.5 m of this point in the horizontal plane.
            Vector3 bed = player.transform.position + new Vector3(5f, 0f, -5f);
            Till(player, bed);
            // The seeds go into the settlement chest, so the farmer has to fetch them from there
            // before sowing.
            chest.GetInventory().AddItem("CarrotSeeds", 3, 1, 0, 0L, "", false, false);
            VikingNpc farmer = HireHand(player, VikingJob.Farmer);

            FrameLoop.Step(600);
            // DistanceXZ ignores height, so an uneven ground level at the bed does not hide the
            // sown plant.
            Plant sown = Object.FindObjectsOfType<Plant>().FirstOrDefault(plant => Utils.DistanceXZ(plant.transform.position, bed) < 2.5f);
            Assert.True(sown != null, "ничего не посеяно: " + farmer.WorkStatusToken());
            // A prefix check on the name tolerates the suffix Unity appends to the names of
            // instantiated objects.
            Assert.StartsWith("sapling_carrot", sown.name);

            PassDays(3); // морковь растёт больше двух суток
            // After the time jump the plant should have grown into a pickable. These 1500 frames
            // give the farmer time to harvest it.
            FrameLoop.Step(1500);

            // The sapling object is destroyed when it grows, so Unity's bool conversion makes it
            // false.
            Assert.False(sown, "посеянное не выросло");
            Assert.DoesNotContain(Object.FindObjectsOfType<Pickable>(), crop => Utils.DistanceXZ(crop.transform.position, bed) < 2.5f); // убрано с грядки
            // морковь — и семя (семенной моркови): собранную фермер держит в мешке или сеет снова
            int carrots = Backpack(farmer).CountItems("$item_carrot") + chest.GetInventory().CountItems("$item_carrot")
                + Object.FindObjectsOfType<Plant>().Count(plant => plant.name.StartsWith("sapling_seedcarrot") && Utils.DistanceXZ(plant.transform.position, bed) < 2.5f);
            // The harvest counts in three places: the farmer's backpack, the chest, and
            // seed-carrot saplings re-sown on the bed. For example, 0 in the bag, 0 in the chest
            // and 1 re-sown sapling gives 1, and the test passes.
            Assert.True(carrots > 0, "урожай не собран: " + farmer.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void GathererPicksBerriesAndTakesHoneyFromAFullHive()
        {
            Player player = Arrive(Homestead + new Vector3(90f, 0f, -90f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            // The beehive is built 6 m west and 4 m south of the player, and the berry bush is
            // instantiated 6 m east and 6 m north. That puts the two on opposite sides of the
            // player.
            Build(player, "piece_beehive", player.transform.position + new Vector3(-6f, 0f, -4f));
            Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), player.transform.position + new Vector3(6f, 0f, 6f), Quaternion.identity);
            VikingNpc gatherer = HireHand(player, VikingJob.Gatherer);

            // The first 600 frames are only enough for the berries. Honey is checked later, after
            // the time jump fills the hive.
            FrameLoop.Step(600);
            Assert.True(chest.GetInventory().CountItems("$item_raspberry") > 0, "малины нет в сундуке: " + gatherer.WorkStatusToken());

            PassDays(3); // улей наполняется почти трое суток
            FrameLoop.Step(1500);

            Assert.True(chest.GetInventory().CountItems("$item_honey") > 0, "мёда нет в сундуке: " + gatherer.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void CookGrillsTheMeatOnTheCookingStationOverTheFire()
        {
            Player player = Arrive(Homestead + new Vector3(-90f, 0f, 0f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            Vector3 fire = player.transform.position + new Vector3(5f, 0f, 5f);
            // Building the cooking station at the same point as the fire pit makes it stand over
            // the fire.
            Build(player, "fire_pit", fire);
            Build(player, "piece_cookingstation", fire);
            chest.GetInventory().AddItem("RawMeat", 2, 1, 0, 0L, "", false, false);
            VikingNpc cook = HireHand(player, VikingJob.Cook);

            // A 3000-frame budget has to cover fetching the meat from the chest, grilling it and
            // bringing it back.
            FrameLoop.Step(3000);

            Assert.True(chest.GetInventory().CountItems("$item_cookedmeat") > 0, "жареного мяса нет в сундуке: " + cook.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void BrewerFillsTheFermenterAndTapsTheMead()
        {
            Player player = Arrive(Homestead + new Vector3(0f, 0f, 0f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            Fermenter fermenter = Build(player, "fermenter", player.transform.position + new Vector3(5f, 0f, 5f)).GetComponent<Fermenter>();
            chest.GetInventory().AddItem("MeadBaseTasty", 1, 1, 0, 0L, "", false, false);
            VikingNpc brewer = HireHand(player, VikingJob.Brewer);

            FrameLoop.Step(600);
            // After 600 frames the brewer must already have loaded the one mead base, so the
            // fermenter reports Fermenting.
            Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());

            PassDays(2); // медовуха бродит больше суток
            FrameLoop.Step(1500);

            // Exactly 6 tasty meads are expected from the single base. The brewer must therefore
            // tap the whole batch and put all of it in the chest.
            Assert.Equal(6, chest.GetInventory().CountItems("$item_meadtasty"));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void MillerGrindsTheBarleyInTheWindmillIntoFlour()
        {
            Player player = Arrive(Homestead + new Vector3(90f, 0f, 0f));
            int from = m_game.Output.Length;
            Container chest = Settle(player);
            Build(player, "windmill", player.transform.position + new Vector3(6f, 0f, 6f));
            chest.GetInventory().AddItem("Barley", 2, 1, 0, 0L, "", false, false);
            VikingNpc miller = HireHand(player, VikingJob.Miller);

            FrameLoop.Step(2500);

            // Two barley go in and exactly two barley flour must come out in the chest, one per
            // barley.
            Assert.Equal(2, chest.GetInventory().CountItems("$item_barleyflour"));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        // ---- шаги игрока ----

        // Игрок в точке at утром.
        private static Player Arrive(Vector3 at)
        {
            Player player = Player.m_localPlayer;
            // Teleports the local player. The identity rotation gives every test the same facing.
            player.transform.position = at;
            player.transform.rotation = Quaternion.identity;
            // Sets the time to 0.3 of the day.
            SetDayFraction(0.3f);
            // Two frames let the new position and time apply before the caller acts.
            FrameLoop.Step(2);
            return player;
        }

        // Знамя перед игроком, сундук поселения рядом и казна (сундук с ярлыком «Казна»), в ней жалованье на несколько дней.
        private static Container Settle(Player player)
        {
            PlaceBanner(player);
            // Returns this plain chest, not the treasury. The treasury stands 4 m further west.
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            Container treasury = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-7f, 0f, 3f)).GetComponent<Container>();
            // The tag piece is built 1 m east of the treasury chest.
            ChestTag tag = Build(player, ChestTags.PrefabName, treasury.transform.position + new Vector3(1f, 0f, 0f)).GetComponent<ChestTag>();
            // Interact has to succeed, because it opens the option list that Choose picks the
            // treasury option from.
            Assert.True(tag.Interact(player, false, false));
            Choose("$vnpc_tag_treasury");
            // Puts 100 coins in the treasury for wages.
            treasury.GetInventory().AddItem("Coins", 100, 1, 0, 0L, "", false, false);
            return chest;
        }

        // Культиватор в руке, «вскопать» выбрано — вскопать землю в точке at (игрок встаёт в 2 м перед ней и возвращается).
        private static void Till(Player player, Vector3 at)
        {
            Vector3 stood = player.transform.position;
            // The cultivator's piece table is read from the item prefab's shared data and given to
            // the player as the current build pieces.
            PieceTable cultivator = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            player.SetBuildPieces(cultivator);
            // Moves the player 2 m south of the spot, along world negative Z.
            player.transform.position = at - Vector3.forward * 2f;
            // Chooses the first piece that has a TerrainOp. First throws if the table has none,
            // which fails the test.
            player.SetSelectedPiece(cultivator.m_pieces.Select(piece => piece.GetComponent<Piece>()).First(piece => piece.GetComponent<TerrainOp>() != null));
            player.PlaceSelectedPiece();
            player.transform.position = stood;
            // Two frames let the terrain change apply after the player is moved back.
            FrameLoop.Step(2);
        }

        // Прошло days суток: то же время дня days дней спустя.
        private static void PassDays(int days) =>
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + days * EnvMan.instance.m_dayLengthSec);

        // Работник этого теста: рассчитать его в Dispose.
        private VikingNpc HireHand(Player player, VikingJob job)
        {
            // The worker is added to m_hired before returning. So Dispose dismisses it even if a
            // later assertion fails.
            VikingNpc viking = GameSteps.HireWorker(m_game, player, job);
            m_hired.Add(viking);
            return viking;
        }

        // ---- Рыбак у озера (середина — (600, 0, 900), радиус с берегом 90 м, Чёрный лес): ловит рыбу в сундук поселения. ----

        // Южный берег озера: ровная земля, до воды — около 40 м под уклон.
        private static readonly Vector3 LakeShore = new Vector3(600f, 0f, 805f);

        [Fact]
        public void FisherCatchesFishInTheLakeIntoTheSettlementChest()
        {
            Player player = Arrive(LakeShore);
            int from = m_game.Output.Length;
            // Unlike Settle, this places only a banner and a chest, with no treasury.
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, -3f)).GetComponent<Container>();
            VikingNpc viking = HireHand(player, VikingJob.Fisher);
            // The rod and bait go into the fisher's own inventory.
            Backpack(viking).AddItem("FishingRod", 1, 1, 0, 0L, "", false, false);
            Backpack(viking).AddItem("FishingBaitForest", 30, 1, 0, 0L, "", false, false); // озеро — в Чёрном лесу

            // клёв случаен, а улов несут в сундук, когда мешок полон: ждать рыбы в сундуке, не дольше часа игры
            for (int i = 0; i < 1800 && !HasFish(chest); i++) FrameLoop.Step(100);

            // On failure the message lists every item name still in the backpack. That shows
            // whether fish were caught but not delivered.
            Assert.True(HasFish(chest), "в сундуке нет рыбы; в мешке: " + string.Join(", ", Backpack(viking).GetAllItems().Select(item => item.m_shared.m_name)));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        /// <summary>
        /// A chest counts as holding fish if any item's type is Fish, whatever the species.
        /// </summary>
        private static bool HasFish(Container chest) =>
            chest.GetInventory().GetAllItems().Any(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish);

        // ---- Работы со зверьём и учением: охотник, пастух, наставник — у работника поселения игрока, дело выбрано в диалоге. ----

        private static readonly Vector3 AnimalArea = new Vector3(-600f, 0f, 600f);

        [Fact]
        public void HunterKillsADeerAndPutsItsMeatInTheSettlementChest()
        {
            // The three animal-job tests stand 80 m apart along z around AnimalArea.
            Player player = Arrive(AnimalArea + new Vector3(0f, 0f, -80f));
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            VikingNpc hunter = HireHand(player, VikingJob.Hunter);
            Backpack(hunter).AddItem("SpearFlint", 1, 1, 0, 0L, "", false, false);
            // The deer spawns 25 m away on both axes, about 35 m in a straight line, so the hunter
            // has to reach it.
            GameObject deer = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), player.transform.position + new Vector3(25f, 0f, 25f), Quaternion.identity);

            FrameLoop.Step(1500);

            Assert.False(deer, "олень жив: " + hunter.WorkStatusToken());
            // Meat and hide are checked separately, so both drops must reach the chest.
            Assert.True(chest.GetInventory().CountItems("$item_rawmeat") > 0, "в сундуке нет мяса");
            Assert.True(chest.GetInventory().CountItems("$item_deerhide") > 0, "в сундуке нет шкуры");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void KeeperFeedsAHungryTameBoarWithCarrotsFromTheSettlementChest()
        {
            Player player = Arrive(AnimalArea + new Vector3(0f, 0f, 0f));
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            chest.GetInventory().AddItem("Carrot", 10, 1, 0, 0L, "", false, false);
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), player.transform.position + new Vector3(8f, 0f, 6f), Quaternion.identity);
            // The boar is tamed on the spot, and the following assert confirms it is hungry before
            // the keeper is hired. So the later not-hungry state has to come from feeding.
            boar.GetComponent<Tameable>().Tame();
            Assert.True(boar.GetComponent<Tameable>().IsHungry());
            VikingNpc keeper = HireHand(player, VikingJob.Keeper);

            FrameLoop.Step(1500);

            Assert.False(boar.GetComponent<Tameable>().IsHungry(), "кабан голоден: " + keeper.WorkStatusToken());
            // Fewer than the 10 stocked carrots means at least one was taken from the chest.
            Assert.True(chest.GetInventory().CountItems("$item_carrot") < 10, "морковь из сундука не взята");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void TrainerCoachesAWorkerWithoutAJobAtTheTrainingDummyAndHeGainsExperience()
        {
            Player player = Arrive(AnimalArea + new Vector3(0f, 0f, 80f));
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), player.transform.position + new Vector3(6f, 0f, 6f), Quaternion.identity);
            // The trainee is hired as a woodcutter and then given no job through the dialog.
            VikingNpc trainee = HireHand(player, VikingJob.Woodcutter);
            // без дела: работник поселения, которого учат
            Talk(player, trainee);
            Choose("$vnpc_opt_job");
            Choose(VikingNpc.JobToken(VikingJob.None));
            FrameLoop.Step(5);
            VikingDialog.Close();
            // Experience is read from the trainee's ZDO under XpKey, defaulting to 0. The level is
            // captured alongside it.
            int before = trainee.NetView.GetZDO().GetInt(VikingNpc.XpKey, 0);
            int level = trainee.GetLevel();
            VikingNpc trainer = HireHand(player, VikingJob.Trainer);

            // к месту у чучела ученик выходит случайными шагами вокруг него: ждать опыта, не дольше двух минут
            bool Gained() => trainee.GetLevel() > level || trainee.NetView.GetZDO().GetInt(VikingNpc.XpKey, 0) > before;
            // Waits up to 60 steps of 100 frames and stops as soon as Gained reports a higher
            // level or more stored experience.
            for (int i = 0; i < 60 && !Gained(); i++) FrameLoop.Step(100);

            Assert.True(Gained(), "не набрался опыта: " + trainer.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }
    }
}
