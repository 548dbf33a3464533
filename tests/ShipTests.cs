using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static ValheimNpc.Tests.GameSteps;

namespace ValheimNpc.Tests
{
    /// <summary>Корабль на озере (середина — (600, 0, 900)): спутники садятся на места, упавшего за борт втаскивают обратно.</summary>
    [Collection("game")]
    public class ShipTests : System.IDisposable
    {
        // Северный берег озера: склон над водой; карви — на глубине в 20 м от него, носом к середине озера.
        private static readonly Vector3 Shore = new Vector3(600f, 0f, 965f);
        /// <summary>
        /// The boat is placed 20 m out from the shore point, 965 − 945 on z.
        /// </summary>
        private static readonly Vector3 Mooring = new Vector3(600f, -10f, 945f);
        private readonly GameFixture m_game;
        private readonly List<VikingNpc> m_hired = new List<VikingNpc>();
        public ShipTests(GameFixture game) { m_game = game; }

        // Нанятых рассчитать: число наёмников на игрока ограничено, а мир общий.
        public void Dispose()
        {
            VikingDialog.Close();
            Player player = Player.m_localPlayer;
            player.AttachStop();
            // A companion that was already dismissed or destroyed compares to null and is skipped,
            // so Dispose never calls Dismiss on a missing object.
            foreach (VikingNpc viking in m_hired.Where(v => v != null && v.IsOwnedBy(player))) Dismiss(player, viking);
        }

        [Fact]
        public void CompanionsRideAtTheirSeatsAndPullThePlayerBackAboard()
        {
            Player player = Player.m_localPlayer;
            player.transform.position = OnGround(Shore);
            player.transform.rotation = Quaternion.identity;
            FrameLoop.Step(2);
            // A yaw of 180° points the bow toward −z, which from z = 945 faces the lake middle at
            // z = 900.
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), Mooring, Quaternion.Euler(0f, 180f, 0f)).GetComponent<Ship>();
            Companion(player, OnGround(Shore + new Vector3(-2f, 0f, 0f)));
            Companion(player, OnGround(Shore + new Vector3(2f, 0f, 0f)));
            // Log lines written before this mark come from setup, so the later checks look only at
            // what the voyage and the rescue print.
            int from = m_game.Output.Length;

            // игрок берётся за руль и поднимает парус наполовину
            player.InteractWith(ship.GetComponentInChildren<ShipControlls>().gameObject);
            FrameLoop.Step(100);
            Assert.Same(ship, Ship.GetLocalShip());
            Steer(player, Vector3.forward);
            // Each forward press is one sail step, so two presses are needed here.
            Steer(player, Vector3.forward);
            Vector3 start = ship.transform.position;
            FrameLoop.Step(150);

            Assert.True(Vector3.Distance(ship.transform.position, start) > 10f, "корабль не идёт под парусом");
            Transform[] seats = ship.GetComponentsInChildren<Chair>().Select(chair => chair.m_attachPoint).ToArray();
            foreach (VikingNpc viking in m_hired)
            {
                Assert.True(viking.IsAboard(), viking.GetDisplayName() + " не на борту");
                // Seated companions are expected to sit exactly on an attach point, so the
                // tolerance is only 5 cm.
                Assert.Contains(seats, seat => Vector3.Distance(seat.position, viking.transform.position) < 0.05f);
            }
            // Both companions could match the same seat above, so this check makes sure they sit
            // on two different seats.
            Assert.NotEqual(m_hired[0].transform.position, m_hired[1].transform.position);

            // парус спущен; игрок оставляет руль и шагает за борт
            Steer(player, Vector3.back);
            Steer(player, Vector3.back);
            FrameLoop.Step(5);
            // The player lets go of the helm first, or the sideways input below would only work
            // the sail.
            player.AttachStop();
            // Walking along the ship's own right axis takes the player over the side whatever way
            // the boat has turned.
            Steer(player, ship.transform.right);
            FrameLoop.Step(50);
            Steer(player, Vector3.zero);
            FrameLoop.Step(2);
            Assert.True(player.IsSwimming(), "игрок не в воде: " + player.transform.position);
            // A null local ship shows the player is really off the boat before the rescue is
            // timed.
            Assert.Null(Ship.GetLocalShip());

            FrameLoop.Step(250);

            Assert.Same(ship, Ship.GetLocalShip());
            Assert.Contains(Localization.instance.Localize("$vnpc_msg_pulled_aboard"), m_game.Output.Substring(from));
            Assert.All(m_hired, viking => Assert.True(viking.IsAboard()));
            Assert.DoesNotContain("Exception", m_game.Output.Substring(from));
        }

        // Нанять спутника (место в отряде на время найма есть) и поставить его в точку at.
        private void Companion(Player player, Vector3 at)
        {
            int before = Plugin.BaseCompanions.Value;
            // This leaves exactly one free place: with 1 companion, 2 bosses and 1 per boss, the
            // base becomes 1 + 1 − 2 = 0, and the limit 0 + 2·1 = 2 = count + 1.
            Plugin.BaseCompanions.Value = VikingNpc.CountCompanions(player) + 1 - VikingNpc.BossesDefeated() * Plugin.CompanionsPerBoss.Value;
            // The shared setting is put back even when hiring throws.
            try { m_hired.Add(HiredViking(m_game, player, at)); }
            finally { Plugin.BaseCompanions.Value = before; }
            Assert.True(m_hired.Last().IsCompanion(), "не спутник");
        }

        // Управление игрока: у руля — парус (вперёд — выше, назад — ниже), иначе — шаг в сторону dir.
        private static void Steer(Player player, Vector3 dir) =>
            player.SetControls(dir, false, false, false, false, false, false, false, false, false, false);

        private static Vector3 OnGround(Vector3 at) => new Vector3(at.x, ZoneSystem.instance.GetGroundHeight(at), at.z);
    }
}
