/*
 * Tests world-facing features in the shared game: traders and their shop, invitation to a
 * settlement, debt and seat, plus quest board errands and wanderer quests. It also covers the
 * Freeholder and Outlaw NPC settlements, trust, and bounty hunters. Tests act as the player would,
 * through InteractWith and clicks on buttons found by their localized captions in the Jotunn
 * GUIManager front layer. Some tests call the feature's static methods directly instead. Spawned
 * traders and settlements are removed in finally blocks, and many trust-changing tests reset trust
 * with the vnpc_trust console command, because world and player are shared.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    /// <summary>Торговцы, задания, охотники за головами и фракции: вокруг x=0, z=300.</summary>
    [Collection("game")]
    public class WorldJobTests
    {
        /// <summary>
        /// Most tests pass their own x offset to AtArea, so their spawned objects stand apart from
        /// one another.
        /// </summary>
        private static readonly Vector3 Area = new Vector3(0f, 0f, 300f);
        private readonly GameFixture m_game;
        public WorldJobTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// Closes the dialog and trade window before teleporting, so a window left open earlier
        /// cannot catch the next click. It does not change the time or rotation and steps no
        /// frames.
        /// </summary>
        private static Player AtArea(float dx = 0f)
        {
            Player player = Player.m_localPlayer;
            VikingDialog.Close();
            TradeWindow.Close();
            player.transform.position = Area + new Vector3(dx, 0f, 0f);
            return player;
        }

        /// <summary>
        /// First throws when no trader exists, so call this only after vnpc_trader has spawned one.
        /// </summary>
        private static VikingNpc NearestTrader(Player player) =>
            Object.FindObjectsOfType<VikingNpc>()
                .Where(npc => npc.IsTrader())
                .OrderBy(npc => Vector3.Distance(npc.transform.position, player.transform.position))
                .First();

        /// <summary>Доступная кнопка открытого окна по пункту: у широкой подпись — весь пункт внутри неё,
        /// у круглой (пункт со значком) — его начало рядом с кругом.</summary>
        private static Button ButtonLabelled(string option)
        {
            // Only interactable buttons count, and null is returned when none matches. A wide
            // button matches when its Text equals the full localized option. A round button
            // matches when a sibling Text under the same parent equals the short caption.
            string full = Localization.instance.Localize(option), caption = VikingUi.ShortCaption(full);
            return GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .FirstOrDefault(button => button.interactable
                    && (button.GetComponentInChildren<Text>()?.text == full
                        || button.transform.parent.GetComponentsInChildren<Text>()
                            .Any(text => text.transform.parent == button.transform.parent && text.text == caption)));
        }

        private static void Click(string label)
        {
            Button button = ButtonLabelled(label);
            // A missing button fails the test with the label in the message. Otherwise onClick is
            // invoked directly, and two frames let the UI rebuild before the next lookup.
            Assert.True(button != null, "нет кнопки «" + label + "»");
            button.onClick.Invoke();
            FrameLoop.Step(2);
        }

        /// <summary>Кнопка действия в строке лавки с этим предметом (его имя — начало строки).</summary>
        private static void ClickInRow(string item, string action)
        {
            // Both strings are localized first. The button must carry the action as its caption
            // and share a parent with a Text starting with the item's name.
            string name = Localization.instance.Localize(item), label = Localization.instance.Localize(action);
            Button button = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.interactable && b.GetComponentInChildren<Text>()?.text == label
                    && b.transform.parent.GetComponentsInChildren<Text>()
                        .Any(text => text.transform.parent == b.transform.parent && text.text.StartsWith(name)));
            Assert.True(button != null, "нет кнопки «" + label + "» у «" + name + "»");
            button.onClick.Invoke();
            FrameLoop.Step(2);
        }

        /// <summary>Широкая кнопка, чья подпись начинается так (пункт с расстоянием, которое тест не считает).</summary>
        private static void ClickStartingWith(string start)
        {
            string prefix = Localization.instance.Localize(start);
            Button button = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.interactable && (b.GetComponentInChildren<Text>()?.text ?? "").StartsWith(prefix));
            Assert.True(button != null, "нет кнопки «" + prefix + "…»");
            button.onClick.Invoke();
            FrameLoop.Step(2);
        }

        private static int Coins(Player player) => player.GetInventory().CountItems("$item_coins", -1);

        /// <summary>
        /// Sums every non-coin stack. A purchase that slipped through would change this even if the
        /// coin count stayed the same.
        /// </summary>
        private static int Goods(Inventory inventory) =>
            inventory.GetAllItems().Where(item => item.m_shared.m_name != "$item_coins").Sum(item => item.m_stack);

        [Fact]
        public void TalkingToAWanderingTraderOpensHisShopWhereBuyingAndSellingMoveCoins()
        {
            Player player = AtArea();
            int from = m_game.Output.Length;
            // The vnpc_trader console command spawns a trader, which NearestTrader then finds.
            m_game.Run("vnpc_trader");
            VikingNpc trader = NearestTrader(player);
            Inventory inventory = player.GetInventory();
            inventory.AddItem("Coins", 500, 1, 0, 0L, "", false, false);

            player.InteractWith(trader.gameObject);
            Assert.True(VikingDialog.IsOpen);
            // The dialog's trade option opens the shop window.
            Click("$vnpc_trade_open");
            Assert.True(TradeWindow.IsOpen);

            // Takes the first stock entry. Buying must cost exactly its m_price and add exactly
            // its m_stack items.
            Trader.TradeItem first = trader.TradeStock()[0];
            string name = first.m_prefab.m_itemData.m_shared.m_name;
            int coins = Coins(player), held = inventory.CountItems(name, -1);
            ClickInRow(name, "$vnpc_trade_buy");
            Assert.Equal(coins - first.m_price, Coins(player));
            Assert.Equal(held + first.m_stack, inventory.CountItems(name, -1));

            coins = Coins(player);
            // Selling only has to raise the coins and lower the item count below the amount held
            // after buying. The exact sell price is not checked.
            ClickInRow(name, "$vnpc_trade_sell");
            Assert.True(Coins(player) > coins);
            Assert.True(inventory.CountItems(name, -1) < held + first.m_stack);
            TradeWindow.Close();
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void AnInvitedTraderSettlesAtTheBannerAndHisDebtIsPaidInHisDialog()
        {
            Player player = AtArea(40f);
            int from = m_game.Output.Length;
            Vector3 at = player.transform.position;
            // The banner stands 8 m north of the player, with the bed 3 m east of it.
            GameObject banner = Object.Instantiate(Settlements.BannerPrefab, at + new Vector3(0f, 0f, 8f), Quaternion.identity);
            GameObject bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), at + new Vector3(3f, 0f, 8f), Quaternion.identity);
            m_game.Run("vnpc_trader");
            VikingNpc trader = NearestTrader(player);
            try
            {
                player.InteractWith(trader.gameObject);
                // The invite caption embeds the trader's daily rate, so the label is formatted the
                // same way before clicking.
                Click(string.Format("$vnpc_trader_invite — {0} $vnpc_coins $vnpc_trader_per_day", trader.TraderDailyRate()));
                FrameLoop.Step(5);
                // Picks the settlement by its name followed by " — ".
                ClickStartingWith(Settlements.NameOf(banner.GetComponent<ZNetView>().GetZDO()) + " — ");
                FrameLoop.Step(5);
                // The invitation must leave the trader hired, owned by this player and with a
                // base.
                Assert.True(trader.IsHired() && trader.IsOwnedBy(player) && trader.HasBase());

                // The localized text of TestTools.TraderDebt(3) must equal the debt-done message
                // with {0} replaced by "1". After two frames the trader owes 3 days.
                Assert.Equal(Localization.instance.Localize("$vnpc_test_trader_debt_done").Replace("{0}", "1"),
                    Localization.instance.Localize(TestTools.TraderDebt(3)));
                FrameLoop.Step(2);
                Assert.Equal(3, trader.TraderDebtDays());
                // Paying off costs 3 × daily rate. For example, a rate of 10 gives 30 coins, which
                // are added on top of what the player holds.
                int cost = 3 * trader.TraderDailyRate();
                player.GetInventory().AddItem("Coins", cost, 1, 0, 0L, "", false, false);
                int coins = Coins(player);
                // Stands 2 m south of wherever the trader is now, so the second interaction is
                // within reach.
                player.transform.position = trader.transform.position + Vector3.back * 2f;
                player.InteractWith(trader.gameObject);
                // The pay-all caption embeds the total cost, and the assertions expect exactly
                // that many coins taken and the debt cleared.
                Click(string.Format("$vnpc_trader_pay_all — {0} $vnpc_coins", cost));
                FrameLoop.Step(2);
                Assert.Equal(coins - cost, Coins(player));
                Assert.Equal(0, trader.TraderDebtDays());
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally
            {
                VikingDialog.Close();
                // Trader, bed and banner are destroyed through ZNetScene, so their network objects
                // go as well.
                foreach (GameObject go in new[] { trader.gameObject, bed, banner }) ZNetScene.instance.Destroy(go);
            }
        }

        [Fact]
        public void DaysAwayBecomeTraderDebtOnlyAfterPrepaidDaysAndStopAtTheLimit()
        {
            Player player = AtArea();
            // Creates a bare ZDO for the NPC prefab with no GameObject, so TraderDebts.Advance is
            // tested on stored values alone.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(player.transform.position, NpcPrefab.Name.GetStableHashCode());
            zdo.Set(VikingNpc.OwnerNameKey, player.GetPlayerName());
            zdo.Set(VikingNpc.HasBaseKey, true);
            int today = EnvMan.instance.GetDay();
            // The trader was last settled 5 days ago, with 2 days prepaid.
            zdo.Set(VikingNpc.TraderLastDayKey, today - 5);
            zdo.Set(VikingNpc.TraderPrepaidKey, 2);
            long now = ZNet.instance.GetTime().Ticks;

            // Advance uses up the 2 prepaid days and turns the remaining 5 − 2 = 3 into debt days,
            // returning false.
            Assert.False(TraderDebts.Advance(zdo, now));
            Assert.Equal(3, zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0));
            Assert.Equal(0, zdo.GetInt(VikingNpc.TraderPrepaidKey, 0));
            Assert.False(TraderDebts.Advance(zdo, now)); // тот же день — без нового долга
            Assert.Equal(3, zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0));

            // Going 40 days back pushes the debt past its limit. It stops at MaxDebtDays, and
            // Advance returns true.
            zdo.Set(VikingNpc.TraderLastDayKey, today - 40);
            Assert.True(TraderDebts.Advance(zdo, now));
            Assert.Equal(TraderDebts.MaxDebtDays, zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0));
            // The temporary ZDO is destroyed so it does not stay in the shared world.
            ZDOMan.instance.DestroyZDO(zdo);
        }

        [Fact]
        public void BuyingWithoutEnoughCoinsTakesNothing()
        {
            Player player = AtArea(4f);
            m_game.Run("vnpc_trader");
            VikingNpc trader = NearestTrader(player);
            Inventory inventory = player.GetInventory();
            // Removes every coin and then adds exactly 1, so any item priced above 1 cannot be
            // afforded.
            inventory.RemoveItem("$item_coins", Coins(player));
            inventory.AddItem("Coins", 1, 1, 0, 0L, "", false, false);
            // First throws if no stock item costs more than 1.
            Trader.TradeItem dear = trader.TradeStock().First(item => item.m_price > 1);
            int goods = Goods(inventory);

            TradeWindow.Open(trader);
            // The shop must show no enabled buy button.
            Assert.Null(ButtonLabelled("$vnpc_trade_buy"));
            // Buy is also called directly, so the check covers the method itself and not only the
            // UI.
            trader.Buy(player, dear);
            TradeWindow.Close();

            Assert.Equal(1, Coins(player));
            Assert.Equal(goods, Goods(inventory));
        }

        private static QuestBoard PlaceBoard(Player player, float dz)
        {
            // NotNull confirms the board prefab is registered before it is instantiated dz metres
            // north of the player.
            GameObject prefab = ZNetScene.instance.GetPrefab(QuestBoards.PrefabName);
            Assert.NotNull(prefab);
            return Object.Instantiate(prefab, player.transform.position + new Vector3(0f, 0f, dz), Quaternion.identity)
                .GetComponent<QuestBoard>();
        }

        private static QuestBoards.Task Gathering(QuestBoard board) =>
            QuestBoards.TasksFor(board.transform.position, QuestBoards.Day()).First(task => task.Kind == QuestKind.Fetch && !task.Craft && !task.Hard);

        /// <summary>
        /// Counts the task's target token. The extra true argument is passed to CountItems as it
        /// stands.
        /// </summary>
        private static int Count(Inventory inventory, QuestBoards.Task task) => inventory.CountItems(task.TargetToken(), -1, true);

        [Fact]
        public void QuestBoardErrandIsTakenFulfilledAndRewardedWithCoinsAndTrust()
        {
            Player player = AtArea(-4f);
            int from = m_game.Output.Length;
            // Clears the player's active errand so that a new one can be taken.
            QuestBoards.Save(player, null);
            // Trust is set to 10 first, so the reward shows as a rise to exactly 11.
            m_game.Run("vnpc_trust 10");
            QuestBoard board = PlaceBoard(player, 2f);
            QuestBoards.Task task = Gathering(board);
            Inventory inventory = player.GetInventory();
            int coins = Coins(player);

            player.InteractWith(board.gameObject);
            // Clicking the task's label takes it, and the active errand id must then equal the
            // task id.
            Click(task.Label());
            Assert.Equal(task.Id, QuestBoards.Active(player).Id);

            inventory.AddItem(task.Prefab, task.Count, 1, 0, 0L, "", false, false);
            // held is read after the goods are added. So after turning in, the count must be
            // exactly task.Count lower.
            int held = Count(inventory, task);
            VikingDialog.Close();
            player.InteractWith(board.gameObject);
            // The turn-in caption is the turn-in token, a colon, and the task label.
            Click("$vnpc_board_turn_in: " + task.Label());

            Assert.Null(QuestBoards.Active(player));
            Assert.Equal(coins + task.Reward, Coins(player));
            Assert.Equal(held - task.Count, Count(inventory, task));
            Assert.Equal(11, Reputation.Get(player));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        [Fact]
        public void KillsByThePlayerCountTowardsAHuntErrand()
        {
            Player player = AtArea(8f);
            int from = m_game.Output.Length;
            QuestBoards.Save(player, null);
            QuestBoard board = PlaceBoard(player, 2f);
            // Picks the first hunt errand that is neither elite nor hard. First throws if the
            // board offers none.
            QuestBoards.Task task = QuestBoards.TasksFor(board.transform.position, QuestBoards.Day())
                .First(hunt => hunt.Kind == QuestKind.Hunt && !hunt.Elite && !hunt.Hard);
            player.InteractWith(board.gameObject);
            Click(task.Label());

            KillAsPlayer(player, task.Prefab, task.Count);
            // Kills made by the player while the errand is active count as its progress, one per
            // kill.
            Assert.Equal(task.Count, QuestBoards.Active(player).Progress);

            int coins = Coins(player);
            VikingDialog.Close();
            player.InteractWith(board.gameObject);
            Click("$vnpc_board_turn_in: " + task.Label());
            Assert.Equal(coins + task.Reward, Coins(player));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        private static void KillAsPlayer(Player player, string prefab, int count)
        {
            // Each creature spawns 6 m south of the player, shifted i metres along x so they do
            // not overlap. It takes 100000 blunt damage attributed to the player.
            GameObject prey = ZNetScene.instance.GetPrefab(prefab);
            for (int i = 0; i < count; i++)
            {
                Character creature = Object.Instantiate(prey, player.transform.position + new Vector3(i, 0f, -6f), Quaternion.identity)
                    .GetComponent<Character>();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 100000f;
                hit.SetAttacker(player);
                creature.Damage(hit);
                FrameLoop.Step(2);
                // creature == null uses Unity's destroyed check, so a removed corpse passes as
                // well as one still lying dead.
                Assert.True(creature == null || creature.IsDead());
            }
        }

        [Fact]
        public void AWanderersQuestIsAcceptedDoneAndTurnedInForItsReward()
        {
            Player player = AtArea(-40f);
            int from = m_game.Output.Length;
            Quests.Save(player, null);
            // Snapshotting all NPCs before vnpc_spawn 1 lets Except find the newcomer. Single
            // throws if none or several appeared.
            VikingNpc[] before = VikingNpc.All.ToArray();
            m_game.Run("vnpc_spawn 1");
            VikingNpc giver = VikingNpc.All.Except(before).Single();
            try
            {
                player.InteractWith(giver.gameObject);
                // Asking for a quest comes first and accepting it second. Then Quests.Get returns
                // the quest, and the giver must be recognised as its giver.
                Click("$vnpc_opt_quest_ask");
                Click("$vnpc_opt_quest_accept");
                Quest quest = Quests.Get(player);
                Assert.True(giver.IsGiverOf(quest));

                // A hunt quest is fulfilled by kills, and any other kind by putting the goods in
                // the inventory.
                if (quest.Kind == QuestKind.Hunt) KillAsPlayer(player, quest.Prefab, quest.Count);
                else player.GetInventory().AddItem(quest.Prefab, quest.Count, 1, 0, 0L, "", false, false);
                int coins = Coins(player);
                player.transform.position = giver.transform.position + Vector3.back * 2f;
                player.InteractWith(giver.gameObject);
                // The turn-in caption embeds the reward, so it must match the quest's Reward
                // exactly.
                Click("$vnpc_opt_quest_turnin (+" + quest.Reward + " $vnpc_coins)");

                Assert.Null(Quests.Get(player));
                Assert.Equal(coins + quest.Reward, Coins(player));
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally
            {
                VikingDialog.Close();
                ZNetScene.instance.Destroy(giver.gameObject);
            }
        }

        [Fact]
        public void AnErrandPaysOnlyWithTheGoodsAndOnlyOnce()
        {
            Player player = AtArea(-8f);
            QuestBoards.Save(player, null);
            // The board stands 40 m away because this test calls QuestBoards directly rather than
            // talking to the board.
            QuestBoard board = PlaceBoard(player, 40f);
            QuestBoards.Task task = Gathering(board);
            Inventory inventory = player.GetInventory();
            // Removes any target items already held, so the count starts at zero.
            inventory.RemoveItem(task.TargetToken(), Count(inventory, task));
            QuestBoards.Take(player, task);
            // One short of the goal: a task needing 5 leaves 4. TryComplete then fails, and both
            // coins and items stay unchanged.
            inventory.AddItem(task.Prefab, task.Count - 1, 1, 0, 0L, "", false, false);
            int coins = Coins(player);

            Assert.False(QuestBoards.TryComplete(player, QuestBoards.Active(player)));
            Assert.Equal(coins, Coins(player));
            Assert.Equal(task.Count - 1, Count(inventory, task));

            inventory.AddItem(task.Prefab, 1, 1, 0, 0L, "", false, false);
            // With the last item added, completion pays exactly task.Reward.
            Assert.True(QuestBoards.TryComplete(player, QuestBoards.Active(player)));
            Assert.Equal(coins + task.Reward, Coins(player));
            // сданное задание на сегодня взять снова нельзя
            Assert.DoesNotContain(QuestBoards.Available(board.transform.position, player), other => other.Id == task.Id);
        }

        /// <summary>Ставит чужое поселение перед игроком; возвращает его знамя и жителей.</summary>
        private static (ZDO banner, VikingNpc[] residents) SpawnSettlement(Player player, VikingFaction faction, int size)
        {
            // Resets rotation so the settlement's placement in front of the player has a fixed
            // direction.
            player.transform.rotation = Quaternion.identity;
            NpcSettlements.SpawnForTest(faction, size);
            FrameLoop.Step(5);
            // Exactly one NPC banner must lie within 150 m. Single throws if there are none or
            // two.
            ZDO banner = SettlementBanner.AllNear(player.transform.position, 150f)
                .Select(b => b.NetView.GetZDO()).Single(NpcSettlements.IsNpcBanner);
            long uid = banner.GetLong(NpcSettlements.NpcUidKey, 0L);
            // Residents are the NPCs whose owner id equals the banner's NpcUidKey value.
            return (banner, VikingNpc.All.Where(npc => npc.GetOwnerId() == uid).ToArray());
        }

        [Fact]
        public void AFreeholderSettlementsResidentsAndPiecesAreOfItsFactionAndItsTraderTrades()
        {
            Player player = AtArea(20f);
            int from = m_game.Output.Length;
            (ZDO banner, VikingNpc[] residents) = SpawnSettlement(player, VikingFaction.Freeholders, 2);
            try
            {
                long uid = banner.GetLong(NpcSettlements.NpcUidKey, 0L);
                Assert.True(residents.Length >= 2);
                Assert.All(residents, npc => Assert.True(npc.IsFreeholderResident() && !npc.IsHostile()));
                // Settlement pieces are the valid network objects whose PieceUidKey equals the
                // banner's uid. Each one must report the Freeholders faction.
                ZNetView[] pieces = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(view => view.IsValid() && view.GetZDO().GetLong(NpcSettlements.PieceUidKey, 0L) == uid).ToArray();
                Assert.NotEmpty(pieces);
                Assert.All(pieces, view => Assert.Equal(VikingFaction.Freeholders, NpcSettlements.PieceFaction(view)));

                // Assert.Single requires exactly one trader among the residents and returns it.
                VikingNpc trader = Assert.Single(residents, npc => npc.IsTrader());
                player.transform.position = trader.transform.position + Vector3.back * 2f;
                player.InteractWith(trader.gameObject);
                Click("$vnpc_trade_open");
                Assert.True(TradeWindow.IsOpen);
                TradeWindow.Close();
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally { NpcSettlements.RemoveNear(150f); }
        }

        [Fact]
        public void OutlawsAreEnemiesOfThePlayerNotOfEachOtherAndDoNotTalk()
        {
            Player player = AtArea(60f);
            (ZDO banner, VikingNpc[] outlaws) = SpawnSettlement(player, VikingFaction.Outlaws, 1);
            try
            {
                Assert.NotEmpty(outlaws);
                Assert.All(outlaws, npc => Assert.True(npc.IsOutlaw() && npc.IsNpcResident()));
                Character outlaw = outlaws[0].GetComponent<Character>();
                Assert.True(VikingNpc.FactionEnemies(player, outlaw));
                // Indexing outlaws[1] requires the spawned settlement to hold at least two
                // outlaws.
                Assert.False(VikingNpc.FactionEnemies(outlaw, outlaws[1].GetComponent<Character>()));

                int from = m_game.Output.Length;
                // Talking to an outlaw must open no dialog. Instead, the localized no-talk message
                // appears in the output.
                player.InteractWith(outlaw.gameObject);
                Assert.False(VikingDialog.IsOpen);
                Assert.Contains(Localization.instance.Localize("$vnpc_msg_outlaw_no_talk"), m_game.Output.Substring(from));
            }
            finally { NpcSettlements.RemoveNear(150f); }
        }

        [Fact]
        public void ASettledTradersSeatIsTheChairThePlayerPicksAfterTheDialogOption()
        {
            Player player = AtArea(100f);
            Vector3 at = player.transform.position;
            GameObject banner = Object.Instantiate(Settlements.BannerPrefab, at + new Vector3(0f, 0f, 8f), Quaternion.identity);
            GameObject chair = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chair"), at + new Vector3(-3f, 0f, 8f), Quaternion.identity);
            GameObject bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), at + new Vector3(3f, 0f, 8f), Quaternion.identity);
            m_game.Run("vnpc_trader");
            VikingNpc trader = NearestTrader(player);
            try
            {
                player.InteractWith(trader.gameObject);
                Click(string.Format("$vnpc_trader_invite — {0} $vnpc_coins $vnpc_trader_per_day", trader.TraderDailyRate()));
                FrameLoop.Step(5);
                ClickStartingWith(Settlements.NameOf(banner.GetComponent<ZNetView>().GetZDO()) + " — ");
                FrameLoop.Step(5);
                Assert.True(trader.IsHired() && trader.HasBase());
                player.transform.position = trader.transform.position + Vector3.back * 2f;
                player.InteractWith(trader.gameObject);
                // Choosing the seat option arms seat selection, and the dialog is closed before
                // the player uses the chair.
                Click("$vnpc_trader_seat_set");
                VikingDialog.Close();
                // The player stands 1 m south of the chair before using it.
                player.transform.position = chair.transform.position + Vector3.back;
                player.InteractWith(chair);
                FrameLoop.Step(2);
                Assert.True(trader.NetView.GetZDO().GetBool(VikingNpc.TraderSeatSetKey, false));
                // The chair's attach point position is stored in the trader's ZDO, together with a
                // flag that a seat was set.
                Assert.Equal(chair.GetComponent<Chair>().m_attachPoint.position, trader.NetView.GetZDO().GetVec3(VikingNpc.TraderSeatKey, Vector3.zero));
            }
            finally
            {
                VikingDialog.Close();
                foreach (GameObject go in new[] { trader.gameObject, chair, bed, banner }) ZNetScene.instance.Destroy(go);
            }
        }

        [Fact]
        public void AnOutlawKilledByThePlayerPaysItsBountyInCoinsAndTrust()
        {
            Player player = AtArea(80f);
            (ZDO banner, VikingNpc[] outlaws) = SpawnSettlement(player, VikingFaction.Outlaws, 1);
            try
            {
                VikingNpc outlaw = outlaws.First();
                // A chief pays three times the bounty trust and anyone else once. For example, an
                // OutlawBountyTrust of 5 gives 15 for a chief.
                int times = outlaw.NpcRoleOf() == NpcRole.Chief ? 3 : 1;
                Vector3 at = outlaw.transform.position;
                // Positive trust is set to 0 through the host console before the kill.
                if (Reputation.Get(player) > 0) ValheimHost.RunConsole("vnpc_trust 0");
                int from = m_game.Output.Length;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 100000f;
                hit.SetAttacker(player);
                outlaw.GetComponent<Character>().Damage(hit);
                FrameLoop.Step(5);
                Assert.True(outlaw == null || outlaw.GetComponent<Character>().IsDead());
                Assert.Equal(Plugin.OutlawBountyTrust.Value * times, Reputation.Get(player));
                // Coins must lie within 3 m of where the outlaw stood when it was hit.
                Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), drop => drop.m_itemData.m_shared.m_name == "$item_coins"
                    && Vector3.Distance(drop.transform.position, at) < 3f && drop.m_itemData.m_stack > 0);
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally { NpcSettlements.RemoveNear(150f); }
        }

        [Fact]
        public void HittingAFreeholderStartsAFeudThatCoinsAtTheirDoorEnd()
        {
            Player player = AtArea(-20f);
            int from = m_game.Output.Length;
            (ZDO banner, VikingNpc[] residents) = SpawnSettlement(player, VikingFaction.Freeholders, 1);
            try
            {
                VikingNpc struck = residents.First();
                player.transform.position = struck.transform.position + Vector3.back * 2f;
                HitData hit = new HitData();
                // A 1-point hit is enough to start the feud.
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(player);
                struck.GetComponent<Character>().Damage(hit);
                FrameLoop.Step(5);
                // The banner's HostileToKey holds the striking player's id, and 0 means no feud.
                // Every resident turns hostile, not only the one hit.
                Assert.Equal(player.GetPlayerID(), banner.GetLong(VikingNpc.HostileToKey, 0L));
                Assert.All(residents, npc => Assert.True(npc.IsHostile()));

                // The peace price comes from SettlementPeace.Cost for this banner, and the coins
                // are added so the player can pay it exactly.
                int cost = SettlementPeace.Cost(banner);
                player.GetInventory().AddItem("Coins", cost, 1, 0, 0L, "", false, false);
                int coins = Coins(player);
                player.InteractWith(struck.gameObject);
                Click(string.Format("$vnpc_opt_make_peace — {0} $vnpc_coins", cost));
                FrameLoop.Step(5);
                Assert.Equal(coins - cost, Coins(player));
                // Paying clears HostileToKey to 0, and every resident stops being hostile.
                Assert.Equal(0L, banner.GetLong(VikingNpc.HostileToKey, 0L));
                Assert.All(residents, npc => Assert.False(npc.IsHostile()));
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally { NpcSettlements.RemoveNear(150f); }
        }

        [Fact]
        public void OverdueQuestsAreDroppedAndAVikingsCostsTrustWhileAHardErrandHasNoDeadline()
        {
            Player player = AtArea();
            m_game.Run("vnpc_trust 20");
            // One tick before the current time, so both deadlines have already passed.
            long past = ZNet.instance.GetTime().Ticks - 1;
            Quests.Save(player, new Quest { Kind = QuestKind.Fetch, Prefab = "Wood", Count = 1, Reward = 30, GiverName = "x", Deadline = past });
            QuestBoards.Save(player, new QuestBoards.Task { Kind = QuestKind.Fetch, Prefab = "Wood", Count = 1, Reward = 3, Id = "t", Deadline = past });
            // 300 frames give the game time to notice the overdue quest and errand.
            FrameLoop.Step(300);
            Assert.Null(Quests.Get(player));
            Assert.Null(QuestBoards.Active(player));
            // Trust drops by TrustQuestAbandon exactly once, for example 20 + (−5) = 15. Dropping
            // the board errand costs nothing.
            Assert.Equal(20 + Plugin.TrustQuestAbandon.Value, Reputation.Get(player));

            // A hard errand saved with no Deadline must stay active through the same 300 frames.
            QuestBoards.Save(player, new QuestBoards.Task { Kind = QuestKind.Fetch, Prefab = "Wood", Count = 1, Reward = 3, Id = "h", Hard = true });
            FrameLoop.Step(300);
            Assert.NotNull(QuestBoards.Active(player));
            QuestBoards.Save(player, null);
            m_game.Run("vnpc_trust 0");
        }

        [Fact]
        public void TrustStaysWithinItsBoundsAndNamesItsTier()
        {
            Player player = AtArea();
            // vnpc_trust prints the trust value with its title. A request of 250 is clamped to
            // Reputation.Max, whose title is legend.
            Assert.Contains($"Доверие: {Reputation.Max} ({Localization.instance.Localize("$vnpc_title_legend")})", m_game.Run("vnpc_trust 250"));
            Assert.Equal(Reputation.Max, Reputation.Get(player));
            m_game.Run("vnpc_trust -250");
            // Likewise, −250 is clamped to Reputation.Min.
            Assert.Equal(Reputation.Min, Reputation.Get(player));
            // The tier edges: −1 is oathbreaker, 0 is stranger, 99 is jarl and 100 is legend.
            Assert.Equal("$vnpc_title_oathbreaker", Reputation.Title(-1));
            Assert.Equal("$vnpc_title_stranger", Reputation.Title(0));
            Assert.Equal("$vnpc_title_jarl", Reputation.Title(99));
            Assert.Equal("$vnpc_title_legend", Reputation.Title(100));
            // Contract length runs from 1 day at −50 trust to 5 days at 100.
            Assert.Equal(1, Reputation.ContractDays(-50));
            Assert.Equal(5, Reputation.ContractDays(100));
            m_game.Run("vnpc_trust 0");
        }

        [Fact]
        public void KillingAPeacefulVikingCostsTrust()
        {
            Player player = AtArea(-40f);
            m_game.Run("vnpc_trust 0");
            VikingNpc viking = GameSteps.Wanderer(m_game);
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            hit.SetAttacker(player);
            viking.GetComponent<Character>().Damage(hit);
            FrameLoop.Step(10);
            // From 0, a kill leaves trust equal to TrustKill.
            Assert.Equal(Plugin.TrustKill.Value, Reputation.Get(player));
            m_game.Run("vnpc_trust 0");
        }

        [Fact]
        public void HuntersComeWithANewDayOnlyBelowTheTrustThreshold()
        {
            Player player = AtArea(40f);
            float chance = Plugin.BountyChance.Value;
            // The chance is forced to 100 so that hunters come whenever the trust rule allows. The
            // finally block restores it.
            Plugin.BountyChance.Value = 100f;
            VikingNpc[] before = VikingNpc.All.ToArray();
            // Hunters are the bounty hunters that appeared after the snapshot.
            VikingNpc[] Hunters() => VikingNpc.All.Except(before).Where(npc => npc.IsBountyHunter()).ToArray();
            void NextDay()
            {
                // Jumps to 0.4 of the way into the next day, at (day + 1.4) × day length.
                ZNet.instance.SetNetTime((EnvMan.instance.GetDay() + 1.4) * EnvMan.instance.m_dayLengthSec);
                FrameLoop.Step(5);
            }
            try
            {
                // At exactly the threshold, no hunters come on the new day.
                m_game.Run("vnpc_trust " + Plugin.BountyTrustThreshold.Value);
                NextDay();
                Assert.Empty(Hunters());
                m_game.Run("vnpc_trust " + (Plugin.BountyTrustThreshold.Value - 1));
                FrameLoop.Step(50);
                Assert.Empty(Hunters()); // в тот же день — не раньше следующего
                NextDay();
                // One below the threshold and on the next day, between 2 and 5 hunters arrive.
                Assert.InRange(Hunters().Length, 2, 5);
            }
            finally
            {
                foreach (VikingNpc npc in Hunters()) ZNetScene.instance.Destroy(npc.gameObject);
                Plugin.BountyChance.Value = chance;
                m_game.Run("vnpc_trust 0");
            }
        }

        [Fact]
        public void BountyHuntersArriveAndGoForTheOathbreaker()
        {
            Player player = AtArea();
            int from = m_game.Output.Length;
            m_game.Run("vnpc_trust -60");
            VikingNpc[] before = VikingNpc.All.ToArray();
            // vnpc_bounty sends hunters at once, without waiting for a new day.
            m_game.Run("vnpc_bounty");
            VikingNpc[] hunters = VikingNpc.All.Except(before).Where(npc => npc.IsBountyHunter()).ToArray();
            try
            {
                Assert.InRange(hunters.Length, 2, 5);
                float Nearest() => hunters.Min(npc => Vector3.Distance(npc.transform.position, player.transform.position));
                float start = Nearest();
                Assert.All(hunters, npc => Assert.True(npc.IsHostile()));
                FrameLoop.Step(200);
                // Within 200 frames the nearest hunter must have closed in by more than 3 m.
                Assert.True(Nearest() < start - 3f, $"охотники не идут к игроку: {start} → {Nearest()}");
                Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            }
            finally
            {
                foreach (VikingNpc npc in hunters) ZNetScene.instance.Destroy(npc.gameObject);
                m_game.Run("vnpc_trust 0");
            }
        }
    }
}
