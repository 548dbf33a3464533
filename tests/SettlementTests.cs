/*
 * Runs settlement scenarios in the shared world around (-300, 0, 0). Each test moves the player to
 * its own offset and places a banner, then builds chests, beds, trees or a treasury tag and hires
 * workers as needed. Time of day is set directly and frames are stepped. The outcome is read from
 * game objects, ZDO values and the game output captured from the start of the test. Workers hired
 * through the local HireWorker are recorded so Dispose can dismiss them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>Поселение игрока и работники: знамя, работа по делу, сон в кровати поселения.</summary>
    [Collection("game")]
    public class SettlementTests : System.IDisposable
    {
        /// <summary>
        /// This is the base point for the class. Arrive adds a per-test offset of up to 120 units,
        /// so scenarios do not share chests, beds or trees.
        /// </summary>
        private static readonly Vector3 Area = new Vector3(-300f, 0f, 0f);
        private readonly GameFixture m_game;
        /// <summary>
        /// Holds the workers hired by the current test. HireWorker fills it and Dispose dismisses
        /// them.
        /// </summary>
        private readonly List<VikingNpc> m_hired = new List<VikingNpc>();
        public SettlementTests(GameFixture game) { m_game = game; }

        // Нанятых в тесте рассчитать («Рассчитать» в диалоге): число наёмников на игрока ограничено, а мир общий.
        public void Dispose()
        {
            // The dialog is closed first because a test may finish with one open, and dismissal
            // works through the same dialog.
            VikingDialog.Close();
            // Unity's null comparison skips vikings that were destroyed, and only those still
            // owned by the local player are dismissed.
            foreach (VikingNpc viking in m_hired.Where(v => v != null && v.IsOwnedBy(Player.m_localPlayer)))
            {
                GameSteps.Dismiss(Player.m_localPlayer, viking);
            }
        }

        [Fact]
        public void BannerPlacedWithTheHammerBecomesASettlementNamedThroughItsKeepDialog()
        {
            Player player = Arrive(new Vector3(0f, 0f, 120f));
            // The output length before the banner is placed marks where this test's messages
            // start.
            int from = m_game.Output.Length;
            SettlementBanner banner = PlaceBanner(player);

            // No wood left in the inventory shows that placing the banner took its cost.
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            ZDO zdo = banner.NetView.GetZDO();
            Assert.True(Settlements.IsBanner(zdo));
            Assert.Same(banner, SettlementBanner.FindOwnNear(player.transform.position, 10f));
            List<Settlements.Info> listed = null;
            // Request answers through a callback, so two frames are stepped before listed is read.
            // Assert.Single then requires exactly one entry with the banner's ZDO id.
            Settlements.Request(list => listed = list);
            FrameLoop.Step(2);
            Settlements.Info info = Assert.Single(listed, i => i.Id == zdo.m_uid);
            // A new banner's name is still a pair of localization tokens: the settlement word with
            // the biome in brackets.
            Assert.Equal("$vnpc_settlement ($biome_meadows)", info.Name);
            Assert.Equal(1, info.Kind);

            // «Управлять» знаменем (альт + использовать) — «Переименовать»
            Assert.True(banner.Interact(player, false, true));
            Choose("$vnpc_banner_rename");
            // The submitted name has spaces on both sides and is expected back as Birka, so the
            // input is trimmed before it is stored.
            TextInput.instance.Submit(" Birka ");
            Settlements.Request(list => listed = list);
            FrameLoop.Step(2);
            // The rename is checked in two places: the settlement list from a new request and the
            // banner's hover name.
            Assert.Equal("Birka", Assert.Single(listed, i => i.Id == zdo.m_uid).Name);
            Assert.Equal("Birka", banner.GetHoverName());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void WoodcutterFellsATreeAndPutsTheWoodInTheSettlementChest()
        {
            Player player = Arrive(Vector3.zero);
            // A day fraction of 0.3 puts the world in daytime, so the worker goes to work instead
            // of to bed.
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), player.transform.position + new Vector3(8f, 0f, 8f), Quaternion.identity);
            // The axe goes into the worker's backpack after hiring. The no-axe test below shows
            // the woodcutter leaves the tree without one.
            VikingNpc viking = HireWorker(player, VikingJob.Woodcutter);
            Backpack(viking).AddItem("AxeStone", 1, 1, 0, 0L, "", false, false);

            FrameLoop.Step(1000);

            // Assert.False on a GameObject uses Unity's bool conversion, which turns false once
            // felling has destroyed the tree.
            Assert.False(tree, "дерево стоит");
            Assert.True(chest.GetInventory().CountItems("$item_wood") > 0, "в сундуке нет дерева");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void WorkerSleepsInABedOfHisSettlementAtNightAndWakesInTheMorning()
        {
            Player player = Arrive(new Vector3(-120f, 0f, 0f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Bed bed = Build(player, "bed", player.transform.position + new Vector3(4f, 0f, 4f)).GetComponent<Bed>();
            VikingNpc viking = HireWorker(player, VikingJob.Woodcutter);
            FrameLoop.Step(600); // он сам находит свободную кровать в поселении

            SetDayFraction(0.8f);
            FrameLoop.Step(1500); // к кровати он бредёт шагами наугад вокруг неё (раз в 5 с), ложится в полутора метрах
            Assert.True(viking.IsSleeping(), "ночью не спит");
            Assert.True(Vector3.Distance(viking.transform.position, bed.m_spawnPoint.position) < 1.5f, "спит не в кровати");
            // GetBedClaimant reads which viking's ZDO holds the bed. This proves the claim belongs
            // to this worker, not just that he lies near it.
            Assert.Equal(viking.NetView.GetZDO(), VikingNpc.GetBedClaimant(bed.GetComponent<ZNetView>().GetZDO()));

            // After moving back to day fraction 0.4 and stepping 100 frames, the worker must be
            // awake again.
            SetDayFraction(0.4f);
            FrameLoop.Step(100);
            Assert.False(viking.IsSleeping(), "днём спит");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void WoodcutterWithoutAnAxeLeavesTheTreeAndSaysWhy()
        {
            Player player = Arrive(new Vector3(0f, 0f, -120f));
            SetDayFraction(0.3f);
            PlaceBanner(player);
            Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f));
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), player.transform.position + new Vector3(6f, 0f, 6f), Quaternion.identity);
            VikingNpc viking = HireWorker(player, VikingJob.Woodcutter);

            FrameLoop.Step(500);

            // The tree still existing with its ZDO health equal to the 100 default means no blow
            // landed, not only that the tree survived.
            Assert.True(tree, "дерево срублено без топора");
            Assert.Equal(100f, tree.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f));
            // The reason is read from the status token, which must contain the no-axe problem key.
            Assert.Contains("$vnpc_problem_no_axe", viking.WorkStatusToken());
        }

        [Fact]
        public void TwoWorkersDoNotClaimTheSameBed()
        {
            Player player = Arrive(new Vector3(-120f, 0f, 120f));
            SetDayFraction(0.3f);
            PlaceBanner(player);
            Bed bed = Build(player, "bed", player.transform.position + new Vector3(4f, 0f, 4f)).GetComponent<Bed>();
            VikingNpc first = HireWorker(player, VikingJob.Woodcutter);
            VikingNpc second = HireWorker(player, VikingJob.Woodcutter);
            FrameLoop.Step(800);

            ZDO claimant = VikingNpc.GetBedClaimant(bed.GetComponent<ZNetView>().GetZDO());
            // Exactly one of the two workers holds the bed. Which one depends on timing, so the
            // other worker is found from the claimant.
            Assert.Contains(claimant, new[] { first.NetView.GetZDO(), second.NetView.GetZDO() });
            VikingNpc other = claimant == first.NetView.GetZDO() ? second : first;
            Assert.False(other.HasHome(), "обоим досталась одна кровать");

            SetDayFraction(0.8f);
            // At night, the worker without a home must stay awake instead of lying down anywhere.
            FrameLoop.Step(600);
            Assert.False(other.IsSleeping(), "спит без кровати");
        }

        [Fact]
        public void UnpaidWorkerStrikesUntilHeTakesHisWageFromTheTreasuryChest()
        {
            Player player = Arrive(new Vector3(120f, 0f, 0f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            VikingNpc viking = HireWorker(player, VikingJob.Woodcutter);
            Backpack(viking).AddItem("AxeStone", 1, 1, 0, 0L, "", false, false);
            SetDayFraction(0.3f); // назавтра: жалованье за день не выплачено
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), player.transform.position + new Vector3(8f, 0f, 8f), Quaternion.identity);

            FrameLoop.Step(500);
            // Before any payment the worker is on strike, the unpaid message has appeared and the
            // tree is still at full health.
            Assert.True(viking.OnStrike(), "работает без жалованья");
            Assert.Contains(Localization.instance.Localize("$vnpc_msg_wage_unpaid"), m_game.Output.Substring(from));
            Assert.Equal(100f, tree.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 100f));

            // монет в казне меньше дневного жалованья: он их не трогает
            MakeTreasury(player, chest, Plugin.WageCoins.Value - 1);
            FrameLoop.Step(600);
            Assert.True(viking.OnStrike(), "работает без жалованья");
            // Coins below one day's wage are left alone. With a wage of 10, the chest keeps all 9.
            Assert.Equal(Plugin.WageCoins.Value - 1, chest.GetInventory().CountItems("$item_coins"));

            // Topping up with 101 minus the wage brings the chest to exactly 100. With a wage of
            // 10, that is 9 + 91.
            chest.GetInventory().AddItem("Coins", 101 - Plugin.WageCoins.Value, 1, 0, 0L, "", false, false);
            FrameLoop.Step(1000);

            Assert.False(viking.OnStrike(), "жалованье не взял");
            // Taking one day's wage leaves 100 minus the wage, which is 90 in that example. Work
            // then resumes, so the tree falls.
            Assert.Equal(100 - Plugin.WageCoins.Value, chest.GetInventory().CountItems("$item_coins"));
            Assert.False(tree, "после получки не работает: " + viking.WorkStatusToken());
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void StewardPaysTheWorkersWagesFromTheTreasuryInTheMorning()
        {
            Player player = Arrive(new Vector3(120f, 0f, 120f));
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, 3f)).GetComponent<Container>();
            // One hundred coins go into the treasury before anyone is hired, so the morning payout
            // has funds.
            MakeTreasury(player, chest, 100);
            VikingNpc worker = HireWorker(player, VikingJob.Woodcutter);
            VikingNpc steward = HireWorker(player, VikingJob.Steward);
            SetDayFraction(0.3f); // назавтра: обоим причитается за день

            FrameLoop.Step(1000);

            // The day is still before noon after 1000 steps, so the payout happened in the
            // morning.
            Assert.True(EnvMan.instance.GetDayFraction() < 0.5f);
            Assert.True(worker.WageOwedDays() == 0, "не выдал: " + steward.WorkStatusToken());
            // Two wages left the chest, one for the worker and one for the steward. With a wage of
            // 10, that leaves 80.
            Assert.Equal(100 - 2 * Plugin.WageCoins.Value, chest.GetInventory().CountItems("$item_coins"));
            // The steward's log line is built from his display name, which shows he was the one
            // who paid.
            Assert.Contains("Староста " + steward.GetDisplayName() + ": выдал жалованье", m_game.Output.Substring(from));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void RaidNearTheBannerLightsItsSignalFireUntilTheRaidIsOver()
        {
            Player player = Arrive(new Vector3(120f, 0f, -120f));
            int from = m_game.Output.Length;
            SettlementBanner banner = PlaceBanner(player);

            // набег у игрока, как его начинает игра (консольная команда event)
            RandEventSystem.instance.SetRandomEventByName("army_eikthyr", player.transform.position);
            // Five seconds of game time let the raid start and the banner react to it.
            FrameLoop.Advance(5f);

            // SingleOrDefault throws if two signal fires stand within 3 units of the banner, so a
            // duplicate fire also fails the test.
            Transform fire = Object.FindObjectsOfType<Transform>().SingleOrDefault(t => t.name == "vnpc_signal_fire"
                && Utils.DistanceXZ(t.position, banner.transform.position) < 3f);
            Assert.True(fire != null, "у знамени нет сигнального огня");
            Assert.Contains(Localization.instance.Localize("$vnpc_raid_signal"), m_game.Output.Substring(from));

            // Advancing by the event's full duration ends it. The fire object must then be gone,
            // which again uses Unity's destroyed-object check.
            FrameLoop.Advance(RandEventSystem.instance.GetCurrentRandomEvent().m_duration);
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
            Assert.False(fire, "набег кончился, а огонь горит");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        // ---- шаги игрока ----

        // Ярлык молотом у сундука, в его диалоге — «Казна»; в сундук — монеты.
        private static void MakeTreasury(Player player, Container chest, int coins)
        {
            // The tag piece is built one unit beside the chest. Using it opens the dialog where
            // the treasury option is chosen.
            ChestTag tag = Build(player, ChestTags.PrefabName, chest.transform.position + new Vector3(1f, 0f, 0f)).GetComponent<ChestTag>();
            Assert.True(tag.Interact(player, false, false));
            Choose("$vnpc_tag_treasury");
            // Coins are added only after the tag has marked the chest as the treasury.
            chest.GetInventory().AddItem("Coins", coins, 1, 0, 0L, "", false, false);
        }

        // Игрок в своей области; offset — сдвиг внутри неё, чтобы тесты не мешали друг другу.
        private static Player Arrive(Vector3 offset)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + offset;
            // Identity rotation points the player along +z, so pieces placed in front of him land
            // the same way in every test.
            player.transform.rotation = Quaternion.identity;
            // Two steps let the move settle before anything is built.
            FrameLoop.Step(2);
            return player;
        }

        // Работник этого теста: рассчитать его в Dispose.
        private VikingNpc HireWorker(Player player, VikingJob job)
        {
            // Delegates to GameSteps.HireWorker and records the viking so Dispose can dismiss it.
            VikingNpc viking = GameSteps.HireWorker(m_game, player, job);
            m_hired.Add(viking);
            return viking;
        }
    }
}
