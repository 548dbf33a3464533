using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class WindowTests
    {
        private readonly GameFixture m_game;
        public WindowTests(GameFixture game) { m_game = game; }

        [Fact]
        public void BuyButtonOfTheTradeWindowTakesCoinsAndGivesTheItem()
        {
            m_game.Run("vnpc_trader");
            Player player = Player.m_localPlayer;
            VikingNpc trader = Object.FindObjectsOfType<VikingNpc>()
                .Where(npc => npc.IsTrader())
                .OrderBy(npc => Vector3.Distance(npc.transform.position, player.transform.position))
                .First();
            Inventory inventory = player.GetInventory();
            inventory.AddItem("Coins", 500, 1, 0, 0L, "", false, false);
            int coins = inventory.CountItems("$item_coins", -1);
            int goods = Goods(inventory);

            // TradeWindow внутренний: открываем его, как пункт «Торговать» диалога
            System.Type window = typeof(VikingNpc).Assembly.GetType("ValheimNpc.TradeWindow");
            window.GetMethod("Open", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { trader });

            Button buy = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
                .First(button => button.interactable && button.GetComponentInChildren<Text>()?.text == "Buy");
            buy.onClick.Invoke();

            Assert.True(inventory.CountItems("$item_coins", -1) < coins);
            Assert.True(Goods(inventory) > goods);
            window.GetMethod("Close", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        }

        private static int Goods(Inventory inventory) =>
            inventory.GetAllItems().Where(item => item.m_shared.m_name != "$item_coins").Sum(item => item.m_stack);
    }
}
