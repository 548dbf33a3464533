using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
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
            // A spawn may yield a trader or a hermit. After 20 such spawns the test fails instead
            // of looping on.
            for (int i = 0; i < 20; i++)
            {
                VikingNpc[] before = Object.FindObjectsOfType<VikingNpc>();
                game.Run("vnpc_spawn 1");
                // The frames let the spawned viking appear before objects are searched.
                FrameLoop.Step(20);
                // The one viking missing from before is the new one. Single fails if the command
                // made none or more than one.
                VikingNpc viking = Object.FindObjectsOfType<VikingNpc>().Except(before).Single();
                if (!viking.IsTrader() && !viking.IsHermit()) return viking;
            }
            throw new Xunit.Sdk.XunitException("одни торговцы и отшельники");
        }

        // Викинг из vnpc_spawn, нанятый игроком за монеты через пункт диалога; стоит в точке at, игрок — где был.
        internal static VikingNpc HiredViking(GameFixture game, Player player, Vector3 at)
        {
            // The position is saved because Talk moves the player next to the viking.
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
            // Coins are added before the dialog opens, since without them the hire button is
            // closed.
            Purse(player, viking.GetHireCostFor(player));
            int before = Plugin.MaxHiredPerPlayer.Value;
            // Mathf.Max keeps a configured limit that is already high enough. The raised limit
            // lasts only for the dialog and is restored in finally, even if a click fails.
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
            // When need is zero or less, nothing is added. For example, a cost of 300 with 120
            // held adds 180.
            int need = amount - inventory.CountItems("$item_coins", -1);
            if (need > 0) inventory.AddItem("Coins", need, 1, 0, 0L, "", false, false);
        }

        // Подойти вплотную и «использовать» викинга, как делает игра с объектом под прицелом: открывается диалог.
        internal static void Talk(Player player, VikingNpc viking)
        {
            // The player stands 2 m in front of the viking along its facing, close enough for
            // Interact.
            player.transform.position = viking.transform.position + viking.transform.forward * 2f;
            Assert.True(viking.Interact(player, false, false));
            Assert.True(VikingDialog.IsOpen);
        }

        // Нажать кнопку диалога с подписью пункта token.
        internal static void Click(string token)
        {
            Button button = Find(token, out string label);
            // A closed button fails the test with its full label, which carries the refusal
            // reason.
            Assert.True(button.interactable, label + " недоступно");
            button.onClick.Invoke();
        }

        // Кнопка диалога, чья подпись начинается с пункта token, и её полная подпись (подсказка при наведении).
        // Пункт со значком — круглая кнопка: под ней короткая подпись, полная видна только подсказкой.
        internal static Button Find(string token, out string label)
        {
            string caption = Localization.instance.Localize(token);
            string shortCaption = VikingUi.ShortCaption(caption);
            // A wide button starts with the full caption, and a round one shows exactly the short
            // caption. Length > 0 keeps an empty short caption from matching empty texts.
            Text text = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text.StartsWith(caption) || t.text.Length > 0 && t.text == shortCaption);
            Assert.True(text != null, $"нет пункта «{caption}» среди: " + string.Join(" | ", GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text)));
            // The caption text sits either inside the button or beside it under the same parent.
            Button button = text.GetComponentInParent<Button>() ?? text.transform.parent.GetComponentInChildren<Button>();
            // Hovering shows the tooltip, so the last text starting with the short caption is read
            // as the full label.
            button.GetComponent<EventTrigger>()?.OnPointerEnter(null);
            label = GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Last(t => t.text.StartsWith(shortCaption)).text;
            return button;
        }

        // Молот в руке, «Знамя поселения» выбрано, дерево на него в сумке — поставить перед собой.
        internal static SettlementBanner PlaceBanner(Player player) =>
            Build(player, Settlements.PrefabName, player.transform.position + Vector3.forward * 2f).GetComponent<SettlementBanner>();

        // Поставить постройку молотом так, чтобы она встала в точке at (игрок встаёт в 2 м перед ней и возвращается).
        internal static Piece Build(Player player, string prefab, Vector3 at)
        {
            Vector3 stood = player.transform.position;
            Piece piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            player.SetBuildPieces(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            // The piece's own costs are added so that placement is not refused for lack of
            // materials.
            foreach (Piece.Requirement need in piece.m_resources)
                player.GetInventory().AddItem(need.m_resItem.gameObject.name, need.m_amount, 1, 0, 0L, "", false, false);
            // The player faces +Z and stands 2 m back, so the piece placed ahead lands at `at`.
            player.transform.rotation = Quaternion.identity;
            player.transform.position = at - Vector3.forward * 2f;
            player.SetSelectedPiece(piece);
            Piece placed = player.PlaceSelectedPiece();
            Assert.True(placed != null, prefab + " не поставлен; в сумке: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "×" + i.m_stack)));
            player.transform.position = stood;
            FrameLoop.Step(2);
            return placed;
        }

        // Время суток fraction (0.5 — полдень): сегодня, если оно ещё не прошло, иначе завтра.
        internal static void SetDayFraction(float fraction)
        {
            // This counts whole days elapsed. For example, with a 1200 s day at 2700 s, day is 2,
            // and a fraction of 0.5 sets the time to 3000 s.
            double day = System.Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
            if (EnvMan.instance.GetDayFraction() > fraction) day++;
            ZNet.instance.SetNetTime((day + fraction) * EnvMan.instance.m_dayLengthSec);
        }

        // Нанять нового викинга и через его диалог дать ему дело job и поселение у ближнего знамени.
        internal static VikingNpc HireWorker(GameFixture game, Player player, VikingJob job)
        {
            VikingNpc[] before = Object.FindObjectsOfType<VikingNpc>();
            Vector3 stood = player.transform.position;
            VikingNpc viking = null;
            // Странник на найм: торговец или отшельник (бывают случайно) не нанимается — тогда следующий.
            // Ближний к игроку новый — его; поодаль могут появиться жители чужого поселения.
            for (int i = 0; i < 10 && (viking == null || viking.IsTrader() || viking.IsHermit()); i++)
            {
                game.Run("vnpc_spawn 1");
                viking = Object.FindObjectsOfType<VikingNpc>().Except(before)
                    .OrderBy(npc => Vector3.Distance(npc.transform.position, stood)).First();
                before = before.Append(viking).ToArray();
            }
            // без черт характера: часы работы и сна — обычные (сова спит днём, трудяга работает ночью);
            // пустая строка — «ещё не выпали», потому «нет черт» записано как None
            viking.NetView.GetZDO().Set(VikingNpc.TraitsKey, ((int)VikingTrait.None).ToString());
            Hire(player, viking);
            Talk(player, viking);
            Choose("$vnpc_opt_job");
            Choose(VikingNpc.JobToken(job));
            FrameLoop.Step(5); // список поселений приходит ответом RPC
            // This picks the first option whose caption starts with the settlement caption.
            Choose("$vnpc_settlement");
            FrameLoop.Step(5);
            Assert.True(viking.IsWorker() && viking.HasBase(), "не стал работником поселения");
            player.transform.position = stood;
            return viking;
        }

        // Пункты открытого диалога: (кнопка, доступен, действие, полная подпись).
        internal static IEnumerable<object> Options() =>
            ((IList)typeof(VikingDialog).GetField("s_nav", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Cast<object>();

        /// <summary>
        /// GetField only works while options are value tuples, whose Item1 to Item4 are fields.
        /// </summary>
        internal static T Part<T>(object option, string item) => (T)option.GetType().GetField(item).GetValue(option);

        // Выбрать пункт открытого диалога, подпись которого начинается с token (как нажатие его кнопки).
        internal static void Choose(string token)
        {
            string caption = Localization.instance.Localize(token);
            // StartsWith is used because the caption may carry extra text after the item name.
            object option = Options().FirstOrDefault(o => Part<string>(o, "Item4").StartsWith(caption));
            Assert.True(option != null, caption + " нет среди: " + string.Join(" | ", Options().Select(o => Part<string>(o, "Item4"))));
            Assert.True(Part<bool>(option, "Item2"), caption + " недоступно");
            // The action is called directly, bypassing the button, which is why availability is
            // asserted first.
            Part<System.Action>(option, "Item3")();
        }

        // Его заплечный мешок: пункт диалога «Мешок» открывает его игроку, вещи кладутся туда.
        internal static Inventory Backpack(VikingNpc viking) =>
            ((Container)typeof(VikingNpc).GetField("m_backpack", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viking)).GetInventory();
    }
}
