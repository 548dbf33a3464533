using System.Linq;
using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>Рыбак у озера (середина — (600, 0, 900), радиус с берегом 90 м, Чёрный лес): ловит рыбу в сундук поселения.</summary>
    public partial class WorkerJobTests
    {
        // Южный берег озера: ровная земля, до воды — около 40 м под уклон.
        private static readonly Vector3 LakeShore = new Vector3(600f, 0f, 805f);

        [Fact]
        public void FisherCatchesFishInTheLakeIntoTheSettlementChest()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = LakeShore;
            player.transform.rotation = Quaternion.identity;
            FrameLoop.Step(2);
            SetDayFraction(0.3f);
            int from = m_game.Output.Length;
            PlaceBanner(player);
            Container chest = Build(player, "piece_chest_wood", player.transform.position + new Vector3(-3f, 0f, -3f)).GetComponent<Container>();
            VikingNpc viking = GameSteps.HireWorker(m_game, player, VikingJob.Fisher);
            m_hired.Add(viking);
            Backpack(viking).AddItem("FishingRod", 1, 1, 0, 0L, "", false, false);
            Backpack(viking).AddItem("FishingBaitForest", 30, 1, 0, 0L, "", false, false); // озеро — в Чёрном лесу

            // клёв случаен, а улов несут в сундук, когда мешок полон: ждать рыбы в сундуке, не дольше часа игры
            for (int i = 0; i < 1800 && !HasFish(chest); i++) FrameLoop.Step(100);

            Assert.True(HasFish(chest), "в сундуке нет рыбы; в мешке: " + string.Join(", ", Backpack(viking).GetAllItems().Select(item => item.m_shared.m_name)));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        private static bool HasFish(Container chest) =>
            chest.GetInventory().GetAllItems().Any(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish);
    }
}
