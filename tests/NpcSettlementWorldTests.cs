/*
 * Tests NPC settlements appearing in the running world. With the setting on, time is advanced one
 * second at a time until an NPC banner appears within 300 m of Area; it must stand more than 60 m
 * from the player and have at least two residents tied to it. The player's interaction with a
 * Freeholders chest must not open it and must print the locked message. Both tests switch the
 * setting off or remove the settlement in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNpc.Tests
{
    /// <summary>Чужие поселения в мире: появляются сами по таймеру, их сундуки не для игрока.</summary>
    [Collection("game")]
    public class NpcSettlementWorldTests
    {
        private static readonly Vector3 Area = new Vector3(-2400f, 0f, 1200f);

        private readonly GameFixture m_game;
        public NpcSettlementWorldTests(GameFixture game) { m_game = game; }

        [Fact]
        public void TimeInTheWorldBringsAnNpcSettlementWithResidents()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area;
            FrameLoop.Step(2);
            // Часть «Фракции» включена (модулей рядом нет), в настройках включаются чужие поселения.
            Plugin.NpcSettlementsEnabled.Value = true;
            try
            {
                SettlementBanner banner = null;
                // 600 steps of one second each give at most 10 minutes of world time.
                for (int second = 0; second < 600 && banner == null; second++)
                {
                    FrameLoop.Advance(1f);
                    banner = SettlementBanner.AllNear(Area, 300f).FirstOrDefault(b => NpcSettlements.IsNpcBanner(b.NetView.GetZDO()));
                }
                Assert.True(banner != null, "за 10 минут в мире чужое поселение не появилось");
                Assert.True(Utils.DistanceXZ(banner.transform.position, player.transform.position) > 60f, "поселение встало у самого игрока");
                // Residents are matched by an owner id equal to the banner's NpcUidKey value.
                long uid = banner.NetView.GetZDO().GetLong(NpcSettlements.NpcUidKey, 0L);
                int residents = Object.FindObjectsByType<VikingNpc>(FindObjectsSortMode.None)
                    .Count(npc => npc.Faction() != VikingFaction.None && npc.GetOwnerId() == uid);
                Assert.True(residents >= 2, "жителей: " + residents);
            }
            finally
            {
                Plugin.NpcSettlementsEnabled.Value = false;
                NpcSettlements.RemoveNear(300f);
                FrameLoop.Step(2);
            }
        }

        [Fact]
        public void ThePlayerCannotOpenAFreeholdersChest()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = Area + new Vector3(600f, 0f, 0f);
            player.transform.position = at;
            // The rotation is reset so the settlement spawned in front of the player lands at a
            // predictable spot.
            player.transform.rotation = Quaternion.identity;
            FrameLoop.Step(2);
            // Кнопка «вольные бонды, малое» в проверочных настройках ставит поселение перед игроком.
            Assert.Equal("$vnpc_npc_spawned_friendly", NpcSettlements.SpawnForTest(VikingFaction.Freeholders, 1));
            try
            {
                FrameLoop.Step(5);
                Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .First(c => Vector3.Distance(c.transform.position, at) < 100f && NpcSettlements.PieceFaction(c) == VikingFaction.Freeholders);
                // The player is placed 1.5 m from the chest so it is within reach for
                // InteractWith.
                player.transform.position = chest.transform.position + Vector3.back * 1.5f;
                int from = m_game.Output.Length;
                player.InteractWith(chest.gameObject);
                FrameLoop.Step(2);
                Assert.False(chest.IsInUse(), "чужой сундук открылся");
                // The locked message must be written to the output with the "[Center] " prefix.
                Assert.Contains("[Center] " + Localization.instance.Localize("$vnpc_npc_chest_locked"), m_game.Output.Substring(from));
            }
            finally
            {
                player.transform.position = at;
                NpcSettlements.RemoveNear(150f);
                FrameLoop.Step(2);
            }
        }
    }
}
