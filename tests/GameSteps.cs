using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimNpc.Tests
{
    /// <summary>Шаги игрока, общие для тестов: странник из vnpc_spawn, разговор, пункты диалога, найм за монеты.</summary>
    internal static class GameSteps
    {
        // Бродячий викинг, которого можно нанять: торговцы и отшельники (их выпадает по случаю) остаются стоять рядом.
        internal static VikingNpc Wanderer(GameFixture game)
        {
            for (int i = 0; i < 20; i++)
            {
                VikingNpc[] before = Object.FindObjectsOfType<VikingNpc>();
                game.Run("vnpc_spawn 1");
                FrameLoop.Step(20);
                VikingNpc viking = Object.FindObjectsOfType<VikingNpc>().Except(before).Single();
                if (!viking.IsTrader() && !viking.IsHermit()) return viking;
            }
            throw new Xunit.Sdk.XunitException("одни торговцы и отшельники");
        }

        // Викинг из vnpc_spawn, нанятый игроком за монеты через пункт диалога; стоит в точке at, игрок — где был.
        internal static VikingNpc HiredViking(GameFixture game, Player player, Vector3 at)
        {
            Vector3 stand = player.transform.position;
            VikingNpc viking = Wanderer(game);
            Hire(player, viking);
            Assert.True(viking.IsOwnedBy(player));
            VikingDialog.Close();
            viking.transform.position = at;
            player.transform.position = stand;
            FrameLoop.Step(2);
            return viking;
        }

        // Заплатить за найм в диалоге. Викинги, нанятые другими тестами, не упираются в MaxHiredPerPlayer: на время найма место есть.
        internal static void Hire(Player player, VikingNpc viking)
        {
            Purse(player, viking.GetHireCostFor(player));
            int before = Plugin.MaxHiredPerPlayer.Value;
            Plugin.MaxHiredPerPlayer.Value = Mathf.Max(before, VikingNpc.CountHired(player) + 1);
            try
            {
                Talk(player, viking);
                Click("$vnpc_opt_hire");
                FrameLoop.Step(5);
            }
            finally { Plugin.MaxHiredPerPlayer.Value = before; }
        }

        // Рассчитать нанятого пунктом «Рассчитать» его диалога.
        internal static void Dismiss(Player player, VikingNpc viking)
        {
            Talk(player, viking);
            Click("$vnpc_opt_dismiss");
            FrameLoop.Step(5);
        }

        // Монет в кошельке не меньше amount (лишних не добавлять: монеты из других тестов уже занимают место в инвентаре).
        internal static void Purse(Player player, int amount)
        {
            Inventory inventory = player.GetInventory();
            int need = amount - inventory.CountItems("$item_coins", -1);
            if (need > 0) inventory.AddItem("Coins", need, 1, 0, 0L, "", false, false);
        }

        // Подойти вплотную и «использовать» викинга, как делает игра с объектом под прицелом: открывается диалог.
        internal static void Talk(Player player, VikingNpc viking)
        {
            player.transform.position = viking.transform.position + viking.transform.forward * 2f;
            Assert.True(viking.Interact(player, false, false));
            Assert.True(VikingDialog.IsOpen);
        }

        // Нажать кнопку диалога с подписью пункта token.
        internal static void Click(string token)
        {
            Button button = Find(token, out string label);
            Assert.True(button.interactable, label + " недоступно");
            button.onClick.Invoke();
        }

        // Кнопка диалога, чья подпись начинается с пункта token, и её полная подпись (подсказка при наведении).
        internal static Button Find(string token, out string label)
        {
            string caption = Localization.instance.Localize(token);
            Text text = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text.StartsWith(caption));
            Assert.True(text != null, $"нет пункта «{caption}» среди: " + string.Join(" | ", GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text)));
            Button button = text.GetComponentInParent<Button>() ?? text.transform.parent.GetComponentInChildren<Button>();
            label = text.text;
            return button;
        }
    }
}
