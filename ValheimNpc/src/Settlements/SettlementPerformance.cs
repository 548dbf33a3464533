using UnityEngine;

namespace ValheimNpc
{
    /// <summary>Near the player's own settlement banner, scales the quality LOD bias by the configured settlement view distance (in percent) and restores it on leaving. Only the local client's quality setting is changed.</summary>
    internal static class SettlementPerformance
    {
        private static float s_at;
        private static bool s_applied;
        private static float s_original;
        private static float s_set;

        internal static void Update()
        {
            // Throttled to one check per second of Time.time.
            if (Time.time < s_at) return;
            s_at = Time.time + 1f;
            Player player = Player.m_localPlayer;
            float authored = Plugin.SettlementViewDistance.Value;
            // A setting of 99.5 or more is treated as 100 % and never touches the bias.
            bool near = player != null && authored < 99.5f &&
                SettlementBanner.FindOwnNear(player.transform.position, Settlements.SearchRadius) != null;
            // Someone else changed the global bias (another mod or an in-game
            // settings menu) since we applied ours. Take the new value as the
            // player's real baseline rather than silently discarding theirs.
            if (s_applied && !Mathf.Approximately(QualitySettings.lodBias, s_set))
            {
                s_original = QualitySettings.lodBias;
                s_applied = false;
            }
            if (near)
            {
                if (!s_applied) { s_original = QualitySettings.lodBias; s_applied = true; }
                // Example: a baseline of 2.0 at 50 % gives 1.0.
                s_set = s_original * authored / 100f;
                if (!Mathf.Approximately(QualitySettings.lodBias, s_set)) QualitySettings.lodBias = s_set;
            }
            else if (s_applied)
            {
                QualitySettings.lodBias = s_original;
                s_applied = false;
            }
        }
    }
}
