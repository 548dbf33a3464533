/*
 * Runs the spawn command for two vikings and checks that the new ones are alive, within 15 units
 * of the player and in front of him, with no exception logged.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimNpc.Tests
{
    [Collection("game")]
    public class VikingTests
    {
        private readonly GameFixture m_game;
        public VikingTests(GameFixture game) { m_game = game; }

        [Fact]
        public void SpawnCommandMakesTwoVikingsInFrontOfThePlayerThatLive()
        {
            // Vikings already in the shared world are recorded first, so Except leaves only the
            // two just spawned.
            Character[] before = VikingsApi.GetVikings().ToArray();
            int from = m_game.Output.Length;
            m_game.Run("vnpc_spawn 2");
            FrameLoop.Step(100);

            Character[] spawned = VikingsApi.GetVikings().Except(before).ToArray();
            Assert.Equal(2, spawned.Length);
            Transform player = Player.m_localPlayer.transform;
            foreach (Character viking in spawned)
            {
                Assert.False(viking.IsDead());
                Vector3 toViking = viking.transform.position - player.position;
                Assert.True(toViking.magnitude < 15f, "далеко: " + toViking.magnitude);
                // A positive dot product with the player's forward vector means the viking is in
                // the half-space ahead of him.
                Assert.True(Vector3.Dot(player.forward, toViking) > 0f, "не перед игроком");
            }
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }
    }
}
