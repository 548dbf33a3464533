/*
 * Builds two portals with the same tag near (-600, 0, -600), hires three companions, loads one of
 * them with ore and sends the player through the entrance. The two companions with empty hands
 * must arrive at the exit. The one carrying ore must stay near the entrance and explain why in the
 * output.
 */
using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>Спутники и портал — у (-600, 0, -600).</summary>
    [Collection("game")]
    public class PortalTests
    {
        private static readonly Vector3 Area = new Vector3(-600f, 0f, -600f);
        private readonly GameFixture m_game;
        public PortalTests(GameFixture game) { m_game = game; }

        [Fact]
        public void CompanionsFollowThePlayerThroughAPortalAndOneCarryingOreStaysBehind()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area;
            if (Reputation.Get(player) < 0) m_game.Run("vnpc_trust 0"); // доверие, уроненное в других тестах
            // два портала молотом, оба под одним тегом (его вводят, «используя» портал)
            TeleportWorld entrance = Build(player, "portal_wood", Area + new Vector3(0f, 0f, 4f)).GetComponent<TeleportWorld>();
            TeleportWorld exit = Build(player, "portal_wood", Area + new Vector3(0f, 0f, 70f)).GetComponent<TeleportWorld>();
            // Using each portal opens its tag prompt, and submitting the same text to both pairs
            // them.
            foreach (TeleportWorld portal in new[] { entrance, exit })
            {
                Assert.True(portal.Interact(player, false, false));
                TextInput.instance.Submit("fjord");
            }
            // The old companion limit is saved so the finally block restores it even if a hire
            // throws. The setting is shared with the other tests.
            int slots = Plugin.BaseCompanions.Value;
            Plugin.BaseCompanions.Value = 100; // место в отряде есть: нанятые становятся спутниками, а не работниками
            VikingNpc first, second, loaded;
            try
            {
                first = HiredViking(m_game, player, Area + new Vector3(-2f, 0f, 0f));
                second = HiredViking(m_game, player, Area + new Vector3(2f, 0f, 0f));
                loaded = HiredViking(m_game, player, Area + new Vector3(0f, 0f, -2f));
            }
            finally { Plugin.BaseCompanions.Value = slots; }
            Backpack(loaded).AddItem("CopperOre", 5, 1, 0, 0L, "", false, false);

            // The output length before the teleport marks where this step's messages begin, and
            // the Substring checks below read only what came after it.
            int from = m_game.Output.Length;
            entrance.Teleport(player); // игрок шагнул в портал
            FrameLoop.Step(40);

            foreach (VikingNpc companion in new[] { first, second })
                Assert.True(Vector3.Distance(companion.transform.position, exit.transform.position) < 3f, "не у выхода портала");
            // The exit is 66 units from the entrance, so staying within 25 units of the entrance
            // means the loaded companion did not teleport.
            Assert.True(Vector3.Distance(loaded.transform.position, entrance.transform.position) < 25f, "прошёл с рудой");
            Assert.Contains(Localization.instance.Localize(loaded.GetNameToken() + ": $vnpc_msg_portal_refused"), m_game.Output.Substring(from));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
            foreach (VikingNpc companion in new[] { first, second, loaded })
                Dismiss(player, companion);
        }
    }
}
