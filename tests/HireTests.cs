/*
 * Drives hiring, orders, dismissal and hiring on debt for viking NPCs inside one shared running
 * game, acting through the dialog buttons and the squad wheel as a player would. Each test then
 * reads back ownership, coins, trust, debt or positions. Every test first places the local player
 * at its own offset inside Area through Arrive, so tests in the "game" collection do not get in
 * each other's way. Most tests note the fixture's output length at the start and later assert that
 * no "Exception" appears in the text written after that point. Vikings hired in a test are
 * dismissed at its end, and HireWithFreeSlot briefly rewrites the companion limit so that a hire
 * lands in the squad.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class HireTests
    {
        /// <summary>
        /// Origin of this class's test region; Arrive adds each test's own offset to it.
        /// </summary>
        private static readonly Vector3 Area = new Vector3(300f, 0f, 0f);
        private readonly GameFixture m_game;
        public HireTests(GameFixture game) { m_game = game; }

        [Fact]
        public void PayingCoinsInTheDialogHiresTheViking()
        {
            Player player = Arrive(new Vector3(0f, 0f, 0f));
            VikingNpc viking = Wanderer(m_game);
            Inventory inventory = player.GetInventory();
            // The cost is read before Purse, and the balance is read after Purse tops it up, so
            // the expected balance after hiring is exactly coins - cost.
            int cost = viking.GetHireCostFor(player);
            Purse(player, cost);
            int coins = inventory.CountItems("$item_coins", -1);
            long hiredBy = 0;
            // The handler ignores hires of any other character, so only this viking's hire sets
            // hiredBy; 0 means the event never fired for it.
            System.Action<Character, long> onHired = (character, id) => { if (character == viking.Character) hiredBy = id; };
            VikingsApi.Hired += onHired;
            // Output written before this point is excluded from the exception check below.
            int from = m_game.Output.Length;
            // The handler is removed in finally, so a failing Hire cannot leave it attached to the
            // static event for later tests.
            try { Hire(player, viking); }
            finally { VikingsApi.Hired -= onHired; }

            // Without this guard, a zero cost would let the coin check pass even if nothing was
            // charged.
            Assert.True(cost > 0);
            Assert.Equal(coins - cost, inventory.CountItems("$item_coins", -1));
            Assert.Equal(player.GetPlayerID(), VikingsApi.GetOwner(viking.Character));
            Assert.Equal(player.GetPlayerID(), hiredBy);
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            Dismiss(player, viking);
        }

        [Fact]
        public void CompanionStaysAndFollowsOnOrdersFromTheDialog()
        {
            Player player = Arrive(new Vector3(0f, 0f, 40f));
            int from = m_game.Output.Length;
            VikingNpc viking = HireWithFreeSlot(player);
            Assert.True(viking.IsCompanion());

            // The stay order is given through the dialog.
            Talk(player, viking);
            Click("$vnpc_order_stay");
            Vector3 post = viking.transform.position;
            // The player is moved 15 m away; for 250 frames the viking must keep within 1 m of
            // where it stood.
            player.transform.position = post + new Vector3(15f, 0f, 0f);
            FrameLoop.Step(250);
            Assert.True(Vector3.Distance(viking.transform.position, post) < 1f, "ушёл с места");

            Talk(player, viking);
            Click("$vnpc_order_follow");
            // After the follow order the player jumps 20 m ahead, and the viking must close to
            // under 8 m within 500 frames.
            Vector3 away = viking.transform.position + new Vector3(0f, 0f, 20f);
            player.transform.position = away;
            FrameLoop.Step(500);
            float distance = Vector3.Distance(viking.transform.position, away);
            Assert.True(distance < 8f, "не пошёл следом: " + distance);
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            Dismiss(player, viking);
        }

        // Горячая клавиша меню отряда (Y) открывает колесо приказов; приказ из него получает весь отряд рядом.
        [Fact]
        public void SquadWheelOrdersTheCompanionsToStay()
        {
            Player player = Arrive(new Vector3(0f, 0f, 120f));
            int from = m_game.Output.Length;
            VikingNpc first = HireWithFreeSlot(player);
            VikingNpc second = HireWithFreeSlot(player);

            // The hotkey is tapped and a few frames are run so the wheel is open before IsOpen is
            // checked.
            UnityEngine.Input.Tap(KeyCode.Y);
            FrameLoop.Step(3);
            Assert.True(SquadRadialConfig.IsOpen);
            RadialBase wheel = Hud.instance.m_radialMenu;
            // Wheel elements carry localized names, so the order key is localized before it is
            // compared.
            RadialMenuElement stay = wheel.GetComponentsInChildren<RadialMenuElement>()
                .First(element => element.Name == Localization.instance.Localize("$vnpc_order_stay"));
            Assert.True(stay.Interact());
            // The wheel is closed by hand when the element asks for it, as a click on the wheel
            // would.
            if (stay.CloseOnInteract()) wheel.QueuedClose();

            Vector3 firstPost = first.transform.position, secondPost = second.transform.position;
            // Both companions are then checked the same way as the single stay order: neither may
            // drift 1 m from its post while the player is 15 m off.
            player.transform.position += new Vector3(15f, 0f, 0f);
            FrameLoop.Step(250);
            Assert.True(Vector3.Distance(first.transform.position, firstPost) < 1f, "первый ушёл с места");
            Assert.True(Vector3.Distance(second.transform.position, secondPost) < 1f, "второй ушёл с места");
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            Dismiss(player, first);
            Dismiss(player, second);
        }

        // Спутники рядом сходятся: раз в минуту отношение растёт на их совместимость за минуту (без черт — 3 за сутки).
        [Fact]
        public void TwoCompanionsTogetherGrowFriendlierEveryMinute()
        {
            Player player = Arrive(new Vector3(40f, 0f, 80f));
            VikingNpc first = HireWithFreeSlot(player);
            VikingNpc second = HireWithFreeSlot(player);
            // Traits are set to None (stored as a number string) so the relation grows at the
            // no-trait rate.
            foreach (VikingNpc viking in new[] { first, second })
                viking.NetView.GetZDO().Set(VikingNpc.TraitsKey, ((int)VikingTrait.None).ToString());

            FrameLoop.Advance(30f);

            // The expected gain is 3 per day scaled to one minute, 3 * 60 / day length; with an
            // 1800-second day that is 0.1. It is compared to 4 decimal places.
            Assert.Equal(3f * 60f / EnvMan.instance.m_dayLengthSec, first.RelationTo(second.NetView.GetZDO().m_uid), 4);
            Dismiss(player, first);
            Dismiss(player, second);
        }

        [Fact]
        public void DismissingInTheDialogEndsTheService()
        {
            Player player = Arrive(new Vector3(0f, 0f, 80f));
            VikingNpc viking = HireWithFreeSlot(player);
            Character left = null;
            // The handler records whichever character is reported as leaving service, and it is
            // removed in finally.
            System.Action<Character> onLeft = character => left = character;
            VikingsApi.LeftService += onLeft;
            try { Dismiss(player, viking); }
            finally { VikingsApi.LeftService -= onLeft; }

            // After dismissal, owner 0 means no owner.
            Assert.Equal(0L, VikingsApi.GetOwner(viking.Character));
            Assert.False(viking.IsHired());
            Assert.Equal(viking.Character, left);
        }

        // Без денег или без доверия кнопка найма закрыта, а сам найм ничего не берёт.
        [Fact]
        public void HireIsRefusedWithoutEnoughCoinsOrTrust()
        {
            Player player = Arrive(new Vector3(40f, 0f, 0f));
            VikingNpc viking = Wanderer(m_game);
            Inventory inventory = player.GetInventory();
            // All coins are removed first so the balance is exact, then cost - 1 is added, leaving
            // the player one coin short.
            inventory.RemoveItem("$item_coins", inventory.CountItems("$item_coins", -1), -1, true);
            int cost = viking.GetHireCostFor(player);
            inventory.AddItem("Coins", cost - 1, 1, 0, 0L, "", false, false);
            // Refused checks that the button is disabled, that its label shows the reason, and
            // that clicking it anyway hires no one.
            Refused(player, viking, "$vnpc_reason_no_coins");
            Assert.Equal(cost - 1, inventory.CountItems("$item_coins", -1));

            Purse(player, cost);
            int coins = inventory.CountItems("$item_coins", -1);
            // Trust is saved before it is forced to -10 and restored in finally, so a failed
            // assertion does not leave trust low for other tests.
            int trust = Reputation.Get(player);
            m_game.Run("vnpc_trust -10");
            try { Refused(player, viking, "$vnpc_reason_no_trust"); }
            finally { m_game.Run("vnpc_trust " + trust); }
            // Neither refusal may take coins.
            Assert.Equal(coins, inventory.CountItems("$item_coins", -1));
        }

        // «Нанять в долг»: монеты не берутся, долг записан; пока он не уплачен, уволить нельзя, уплата снимает его.
        [Fact]
        public void PromisedHireOwesTheCostUntilTheDebtIsPaid()
        {
            Player player = Arrive(new Vector3(80f, 0f, 0f));
            VikingNpc viking = Wanderer(m_game);
            Inventory inventory = player.GetInventory();
            int cost = viking.GetHireCostFor(player);
            Purse(player, cost);
            int coins = inventory.CountItems("$item_coins", -1);
            Talk(player, viking);
            // A promised hire makes the player the owner and records the full cost as debt, while
            // coins stay untouched; five frames let the request take effect.
            Click("$vnpc_opt_promise");
            FrameLoop.Step(5);
            Assert.True(viking.IsOwnedBy(player));
            Assert.Equal(cost, viking.GetDebt());
            Assert.Equal(coins, inventory.CountItems("$item_coins", -1));

            Talk(player, viking);
            // While the debt is outstanding, the dismiss option is shown but disabled.
            Assert.False(Find("$vnpc_opt_dismiss", out _).interactable);
            // Paying takes the cost in coins and clears the debt, which then lets Dismiss succeed.
            Click("$vnpc_opt_pay");
            FrameLoop.Step(5);
            Assert.Equal(0, viking.GetDebt());
            Assert.Equal(coins - cost, inventory.CountItems("$item_coins", -1));
            Dismiss(player, viking);
            Assert.False(viking.IsHired());
        }

        // Обещание, не сдержанное к сроку, стоит доверия при следующем входе в мир — один раз.
        [Fact]
        public void ABrokenPromiseCostsTrustAtTheNextLogin()
        {
            Player player = Arrive(new Vector3(80f, 0f, 80f));
            VikingNpc viking = Wanderer(m_game);
            Purse(player, viking.GetHireCostFor(player));
            Talk(player, viking);
            Click("$vnpc_opt_promise");
            FrameLoop.Step(5);
            int trust = Reputation.Get(player);
            double now = ZNet.instance.GetTimeSeconds();
            // Network time jumps past the contract deadline by one day; for example, 3 contract
            // days with an 1800-second day moves time forward by 7200 s.
            ZNet.instance.SetNetTime(now + (Reputation.ContractDays(trust) + 1) * EnvMan.instance.m_dayLengthSec);
            try
            {
                // OnSpawned runs the login-time check. The second call must leave trust unchanged,
                // which shows the penalty is taken only once.
                player.OnSpawned(false);
                Assert.Equal(trust + Plugin.TrustBrokenPromise.Value, Reputation.Get(player));
                player.OnSpawned(false);
                Assert.Equal(trust + Plugin.TrustBrokenPromise.Value, Reputation.Get(player));
            }
            finally { ZNet.instance.SetNetTime(now); m_game.Run("vnpc_trust " + trust); }
            // The debt is paid first because dismissal stays blocked while it is owed.
            Talk(player, viking);
            Click("$vnpc_opt_pay");
            Dismiss(player, viking);
        }

        // В отряде столько спутников, сколько даёт BaseCompanions; следующий нанятый идёт в работники.
        [Fact]
        public void HireBeyondTheSquadLimitMakesAWorker()
        {
            // After HireWithFreeSlot the real limit is back in force, so the plain Hire that
            // follows is expected to land beyond the squad and become a worker.
            Player player = Arrive(new Vector3(40f, 0f, 40f));
            VikingNpc companion = HireWithFreeSlot(player);
            Assert.True(companion.IsCompanion());

            VikingNpc worker = Wanderer(m_game);
            Hire(player, worker);
            Assert.True(worker.IsOwnedBy(player));
            Assert.True(worker.IsWorker());
            Assert.False(worker.IsCompanion());
            Dismiss(player, companion);
            Dismiss(player, worker);
        }

        /// <summary>
        /// Opens the dialog and checks that the hire button is disabled with the localized reason
        /// in its label. It then invokes the click handler directly, bypassing interactable, to
        /// show that the handler itself refuses, and finally closes the dialog.
        /// </summary>
        private void Refused(Player player, VikingNpc viking, string reason)
        {
            Talk(player, viking);
            Button hire = Find("$vnpc_opt_hire", out string label);
            Assert.False(hire.interactable);
            Assert.Contains(Localization.instance.Localize(reason), label);
            hire.onClick.Invoke();
            FrameLoop.Step(5);
            Assert.Equal(0L, VikingsApi.GetOwner(viking.Character));
            VikingDialog.Close();
            FrameLoop.Step(1);
        }

        // Нанять нового викинга, пока в отряде есть место: BaseCompanions на время найма — на одного больше, чем спутников.
        private VikingNpc HireWithFreeSlot(Player player)
        {
            // The config value is set, then restored in finally, so the override lasts only for
            // this one hire.
            VikingNpc viking = Wanderer(m_game);
            int before = Plugin.BaseCompanions.Value;
            // The base is chosen so that base plus bosses times CompanionsPerBoss equals current
            // companions + 1. For example, with 1 companion, 2 bosses and 1 per boss the base
            // becomes 0, giving a limit of 2 and one free slot.
            Plugin.BaseCompanions.Value = VikingNpc.CountCompanions(player) + 1 - VikingNpc.BossesDefeated() * Plugin.CompanionsPerBoss.Value;
            try { Hire(player, viking); }
            finally { Plugin.BaseCompanions.Value = before; }
            Assert.True(viking.IsOwnedBy(player));
            return viking;
        }

        // Игрок в своей области, с доверием не ниже нуля; offset — место внутри неё, чтобы тесты не мешали друг другу.
        private static Player Arrive(Vector3 offset)
        {
            // This method is static and has no fixture, so it resets trust through
            // ValheimHost.RunConsole rather than m_game.Run.
            Player player = Player.m_localPlayer;
            player.transform.position = Area + offset;
            if (Reputation.Get(player) < 0) ValheimHost.RunConsole("vnpc_trust 0"); // доверие, уроненное в других тестах
            // Two frames let the new position take effect before the test goes on.
            FrameLoop.Step(2);
            return player;
        }
    }
}
