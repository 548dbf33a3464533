using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Таймеры «холодного старта»: пока часть «Фракции» и настройка NpcSettlementsEnabled включены, через время в мире,
    /// а потом время от времени, в загруженном мире вдали от игроков, их знамён и других чужих поселений
    /// встаёт одно поселение — фракция и размер случайные, как на проверочных кнопках.
    /// </summary>
    internal static partial class NpcSettlements
    {
        // Первое поселение — через 2 минуты в мире, потом раз в 10–20 минут; не нашлось места — ещё раз через минуту.
        private const float FirstSeconds = 120f;
        private const float MinEverySeconds = 600f;
        private const float MaxEverySeconds = 1200f;
        private const float RetrySeconds = 60f;
        // Центр — на краю загруженного мира вокруг игрока, подальше от всех игроков и от всех знамён.
        private const float MinDistance = 100f;
        private const float MaxDistance = 130f;
        private const float PlayerClearance = 90f;
        private const float BannerClearance = 250f;
        private const int Tries = 8;

        private static float s_nextAt;

        /// <summary>Каждый кадр из Plugin.Update.</summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !VikingModules.Factions || !Plugin.NpcSettlementsEnabled.Value || ZNetScene.instance == null)
            {
                // Resetting to 0 means that when conditions return, the first spawn waits
                // FirstSeconds again.
                s_nextAt = 0f; // снова в мире или снова включено — снова ждать
                return;
            }
            // 0 marks "not scheduled".
            if (s_nextAt == 0f) s_nextAt = Time.time + FirstSeconds;
            if (Time.time < s_nextAt) return;
            // Success schedules the next spawn in 10–20 minutes; failure retries after 60 s.
            s_nextAt = Time.time + (SpawnNear(player) ? Random.Range(MinEverySeconds, MaxEverySeconds) : RetrySeconds);
        }

        /// <summary>Несколько случайных мест вокруг игрока; первое, что подошло и что принял Spawn, — поселение.</summary>
        private static bool SpawnNear(Player player)
        {
            for (int i = 0; i < Tries; i++)
            {
                // A random heading at a horizontal distance of 100–130 m, at the player's height.
                Vector3 center = player.transform.position
                    + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(MinDistance, MaxDistance);
                // A spot is rejected if its area is not ready, another player is within 90 m, or
                // any banner in the world scan is within 250 m (XZ).
                if (!ZNetScene.instance.IsAreaReady(center)
                    || Player.GetAllPlayers().Any(other => other != null && Utils.DistanceXZ(other.transform.position, center) < PlayerClearance)
                    || WorldScan.Of(Settlements.PrefabName).Any(banner => Utils.DistanceXZ(banner.GetPosition(), center) < BannerClearance))
                    continue;
                // Even odds between the two factions. The size is Random.Range(1, 4) on ints, so
                // 1..3.
                VikingFaction faction = Random.value < 0.5f ? VikingFaction.Freeholders : VikingFaction.Outlaws;
                if (Spawn(faction, Random.Range(1, 4), center, out _) != null) return true;
            }
            return false;
        }
    }
}
