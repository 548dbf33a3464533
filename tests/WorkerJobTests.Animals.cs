using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>Работы со зверьём и учением: охотник, пастух, наставник — у работника поселения игрока, дело выбрано в диалоге.</summary>
    public partial class WorkerJobTests
    {
        private static readonly Vector3 AnimalArea = new Vector3(-600f, 0f, 600f);

        [Fact]
        public void HunterKillsADeerAndPutsItsMeatInTheSettlementChest()
        {
            Player player = AnimalsArrive(new Vector3(0f, 0f, -80f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            VikingNpc hunter = AnimalsWorker(player, VikingJob.Hunter);
            Backpack(hunter).AddItem("SpearFlint", 1, 1, 0, 0L, "", false, false);
            GameObject deer = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), player.transform.position + new Vector3(25f, 0f, 25f), Quaternion.identity);

            FrameLoop.Step(1500);

            Assert.False(deer, "олень жив: " + hunter.WorkStatusToken());
            Assert.True(chest.GetInventory().CountItems("$item_rawmeat") > 0, "в сундуке нет мяса");
            Assert.True(chest.GetInventory().CountItems("$item_deerhide") > 0, "в сундуке нет шкуры");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void KeeperFeedsAHungryTameBoarWithCarrotsFromTheSettlementChest()
        {
            Player player = AnimalsArrive(new Vector3(0f, 0f, 0f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            chest.GetInventory().AddItem("Carrot", 10, 1, 0, 0L, "", false, false);
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), player.transform.position + new Vector3(8f, 0f, 6f), Quaternion.identity);
            boar.GetComponent<Tameable>().Tame();
            Assert.True(boar.GetComponent<Tameable>().IsHungry());
            VikingNpc keeper = AnimalsWorker(player, VikingJob.Keeper);

            FrameLoop.Step(1500);

            Assert.False(boar.GetComponent<Tameable>().IsHungry(), "кабан голоден: " + keeper.WorkStatusToken());
            Assert.True(chest.GetInventory().CountItems("$item_carrot") < 10, "морковь из сундука не взята");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void TrainerCoachesAWorkerWithoutAJobAtTheTrainingDummyAndHeGainsExperience()
        {
            Player player = AnimalsArrive(new Vector3(0f, 0f, 80f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), player.transform.position + new Vector3(6f, 0f, 6f), Quaternion.identity);
            VikingNpc trainee = AnimalsWorker(player, VikingJob.Woodcutter);
            // без дела: работник поселения, которого учат
            Talk(player, trainee);
            Choose("$vnpc_opt_job");
            Choose(VikingNpc.JobToken(VikingJob.None));
            FrameLoop.Step(5);
            VikingDialog.Close();
            int before = trainee.NetView.GetZDO().GetInt(VikingNpc.XpKey, 0);
            int level = trainee.GetLevel();
            VikingNpc trainer = AnimalsWorker(player, VikingJob.Trainer);

            // к месту у чучела ученик выходит случайными шагами вокруг него: ждать опыта, не дольше двух минут
            bool Gained() => trainee.GetLevel() > level || trainee.NetView.GetZDO().GetInt(VikingNpc.XpKey, 0) > before;
            for (int i = 0; i < 60 && !Gained(); i++) FrameLoop.Step(100);

            Assert.True(Gained(), "не набрался опыта: " + trainer.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        // Игрок в области этих тестов; offset — место теста внутри неё.
        private static Player AnimalsArrive(Vector3 offset)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = AnimalArea + offset;
            player.transform.rotation = Quaternion.identity;
            FrameLoop.Step(2);
            return player;
        }

        // Работник поселения с делом job, выбранным в его диалоге; рассчитать в Dispose.
        private VikingNpc AnimalsWorker(Player player, VikingJob job)
        {
            VikingNpc viking = HireWorker(m_game, player, job);
            m_hired.Add(viking);
            return viking;
        }
    }
}
