/*
 * Checks that SpawnForTest places exactly one Freeholders NPC banner within 150 m of the player
 * and returns the friendly spawn key. RemoveNear must then remove it, return the localized message
 * with a count of 1 and leave no ZDO under the banner's id.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class NpcSettlementTests
    {
        private readonly GameFixture m_game;
        public NpcSettlementTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// Returns the ZDOs of valid banners within radius that NpcSettlements recognizes as NPC
        /// banners.
        /// </summary>
        private static ZDO[] NpcBannersNear(Vector3 point, float radius) =>
            UnityEngine.Object.FindObjectsByType<SettlementBanner>(FindObjectsSortMode.None)
                .Where(b => b != null && Vector3.Distance(b.transform.position, point) <= radius)
                .Select(b => b.GetComponent<ZNetView>())
                .Where(v => v != null && v.IsValid() && NpcSettlements.IsNpcBanner(v.GetZDO()))
                .Select(v => v.GetZDO())
                .ToArray();

        [Fact]
        public void SpawnForTestPlacesAnNpcBannerAndRemoveNearTakesItAway()
        {
            Player player = Player.m_localPlayer;
            Assert.NotNull(player);
            Vector3 at = player.transform.position;
            // Without this precondition, the Single check below could match an older banner.
            Assert.Empty(NpcBannersNear(at, 150f));

            string said = NpcSettlements.SpawnForTest(VikingFaction.Freeholders, 1);
            FrameLoop.Step(5);
            Assert.Equal("$vnpc_npc_spawned_friendly", said);
            ZDO banner = Assert.Single(NpcBannersNear(at, 150f));
            Assert.Equal(VikingFaction.Freeholders, NpcSettlements.FactionOf(banner));
            ZDOID id = banner.m_uid;

            string removed = NpcSettlements.RemoveNear(150f);
            FrameLoop.Step(5);
            Assert.Equal(string.Format(Localization.instance.Localize("$vnpc_test_npc_removed"), 1), removed);
            // The banner's ZDO must no longer be found by its id.
            Assert.Null(ZDOMan.instance.GetZDO(id));
            Assert.Empty(NpcBannersNear(at, 150f));
        }
    }
}
