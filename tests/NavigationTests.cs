/*
 * End-to-end navigation in the running game. A hired viking sent to guard past a long wall inside
 * a settlement must reach the goal without crossing the wall, while the vnpc_path overlay shows
 * its map path. A companion sent past a lit hearth must never step inside the flames' radius.
 * NavMap.At and NavMap.For must return a map only near a settlement banner, and none once the
 * banner is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class NavigationTests
    {
        private static readonly Vector3 Area = new Vector3(0f, 0f, -300f);
        private readonly GameFixture m_game;
        public NavigationTests(GameFixture game) { m_game = game; }

        [Fact]
        public void AVikingSentPastAKnownWallInASettlementWalksTheNavMapPathAndVnpcPathShowsIt()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Area + new Vector3(-3f, 0f, -10f);
            // The banner placed at Area puts the route inside a settlement, so it has a settlement
            // map.
            Object.Instantiate(ZNetScene.instance.GetPrefab(Settlements.PrefabName), Area, Quaternion.identity);
            // Стена 46 м поперёк пути, 3 м в высоту. Память пути (NavMemory) знает её вдоль всей длины, как запомнила бы
            // по прошлым хождениям, и в своём окне поиска (±20 м) обхода не находит; карта поселения (NavMap) находит.
            GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall_half"), Area + new Vector3(0f, 1.5f, 0f), Quaternion.identity);
            // The prefab's collider is stretched to 46 m so it spans z from -23 to +23.
            wall.GetComponent<BoxCollider>().size = new Vector3(0.5f, 3f, 46f);
            // The wall is marked blocked one NavMemory cell at a time along its whole length.
            for (float z = -23f; z <= 23f; z += NavMemory.Cell)
                NavMemory.MarkBlocked(Area + new Vector3(0f, 0f, z), 0f, 2f);
            VikingNpc viking = HiredViking(m_game, player, Area + new Vector3(-6f, 0f, 0f));
            Vector3 goal = Area + new Vector3(7f, 0f, 0f);
            int from = m_game.Output.Length;

            // The command toggles the overlay; it is run again after the walk to turn it off.
            m_game.Run("vnpc_path");
            viking.IssueOrder(player, VikingOrder.Guard, goal, ZDOID.None, false);
            var walked = new List<Vector3> { viking.transform.position };
            bool shown = false;
            // The walk runs for at most 1500 frames, stopping early once the viking is within 4 m
            // of the goal.
            for (int i = 0; i < 1500 && Utils.DistanceXZ(viking.transform.position, goal) > 4f; i++)
            {
                FrameLoop.Step(1);
                walked.Add(viking.transform.position);
                // shown latches true as soon as a map path with at least two points and the
                // overlay's path label are seen in the same frame.
                shown |= viking.MapPath.Count >= 2 && PathOverlayShows(Localization.instance.Localize("$vnpc_dbg_path"));
            }
            m_game.Run("vnpc_path");

            Assert.True(Utils.DistanceXZ(viking.transform.position, goal) <= 4f, "не дошёл: " + viking.transform.position);
            for (int i = 1; i < walked.Count; i++)
            {
                Vector3 a = walked[i - 1], b = walked[i];
                // The crossing check from NavMapTests is reused with the wall's 23 m half-length.
                if ((a.x - Area.x) * (b.x - Area.x) < 0f)
                    Assert.True(Mathf.Abs(Mathf.Lerp(a.z, b.z, (Area.x - a.x) / (b.x - a.x)) - Area.z) > 23f, $"прошёл сквозь стену: {a} → {b}");
            }
            Assert.True(shown, "vnpc_path не показал путь по карте");
            string output = m_game.Output.Substring(from);
            // The guard order's reply must appear in the output.
            Assert.Contains(Localization.instance.Localize("$vnpc_reply_guard"), output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void ACompanionSentToGuardBeyondABurningHearthWalksAroundItsFlames()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = Area + new Vector3(-200f, 0f, 0f);
            player.transform.position = at + new Vector3(0f, 0f, -6f);
            // The hearth's Aoe gives both the centre and the radius of its flames.
            Aoe flames = Build(player, "hearth", at).GetComponentInChildren<Aoe>();
            VikingNpc viking = HiredViking(m_game, player, at + new Vector3(-5f, 0f, 0.3f));

            viking.IssueOrder(player, VikingOrder.Guard, at + new Vector3(5f, 0f, 0f), ZDOID.None, false); // прямо за очагом
            int inFlames = 0;
            bool past = false;
            for (int i = 0; i < 300; i++)
            {
                FrameLoop.Step(1);
                // Each frame is counted in which the viking stands within the flames' radius.
                if (Utils.DistanceXZ(viking.transform.position, flames.transform.position) <= flames.m_radius) inFlames++;
                // Getting beyond the flames' far edge along x counts as having passed the hearth.
                past |= viking.transform.position.x > at.x + flames.m_radius;
            }

            Assert.True(inFlames == 0, $"шёл через огонь {inFlames} кадров");
            Assert.True(past, "не обошёл очаг: " + viking.transform.position);
        }

        // Линия пути викинга в оверлее vnpc_path и подпись его режима.
        private static bool PathOverlayShows(string label)
        {
            // Only active parts parented under VNPC_PathOverlay count as drawn.
            bool Drawn(Component part) => part.gameObject.activeInHierarchy && part.transform.parent?.name == "VNPC_PathOverlay";
            return Object.FindObjectsOfType<LineRenderer>().Any(line => Drawn(line) && line.positionCount >= 2)
                && Object.FindObjectsOfType<TextMesh>().Any(text => Drawn(text) && text.text.StartsWith(label));
        }

        [Fact]
        public void ASettlementMapExistsOnlyWithinItsBannersRadiusAndMarginAndGoesWithTheBanner()
        {
            Vector3 at = Area + new Vector3(0f, 0f, -200f);
            // A point 7 m past the radius must still get a map and one 9 m past must not, so the
            // margin lies between those values.
            Vector3 inside = at + new Vector3(Settlements.Radius + 7f, 0f, 0f);
            Vector3 outside = at + new Vector3(0f, 0f, Settlements.Radius + 9f);
            Assert.Null(NavMap.At(at));

            GameObject banner = Object.Instantiate(ZNetScene.instance.GetPrefab(Settlements.PrefabName), at, Quaternion.identity);
            Assert.NotNull(NavMap.For(at, inside));
            Assert.Null(NavMap.At(outside));
            Assert.Null(NavMap.For(at, outside));

            // The banner is removed through ZNetScene and one frame is run before the map must be
            // gone.
            ZNetScene.instance.Destroy(banner);
            FrameLoop.Step(1);
            Assert.Null(NavMap.At(at));
        }
    }
}
