using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Охотники за головами: отряд викингов, который идёт за игроком с низким доверием.
    /// Чем ниже доверие под порогом, тем больше охотников и тем они сильнее.
    /// </summary>
    internal static class BountyHunters
    {
        private const float Distance = 35f;
        /// <summary>
        /// -1 never equals a game day, so the first check after load always rolls.
        /// </summary>
        private static int s_rolledDay = -1;

        /// <summary>Раз в игровой день: при доверии ниже порога отряд приходит с шансом BountyChance.</summary>
        internal static void Update(Player player)
        {
            if (EnvMan.instance == null || EnvMan.instance.GetDay() == s_rolledDay) return;
            // The day is recorded before the roll, so there is one roll per day whether or not
            // hunters come.
            s_rolledDay = EnvMan.instance.GetDay();
            int trust = Reputation.Get(player);
            if (trust < Plugin.BountyTrustThreshold.Value && Random.value * 100f < Plugin.BountyChance.Value)
                Spawn(player, trust);
        }

        /// <summary>Высылает отряд за игроком; возвращает число охотников (0 — рядом нет суши).</summary>
        internal static int Spawn(Player player, int trust)
        {
            if (player == null || NpcPrefab.Prefab == null) return 0;
            // With threshold 0 and trust -45, depth is 45. That gives count 2+2=4 and level 1+4=5,
            // capped by MaxLevel.
            int depth = Mathf.Max(0, Plugin.BountyTrustThreshold.Value - trust);
            int count = Mathf.Clamp(2 + depth / 20, 2, 5);
            int level = Mathf.Clamp(1 + depth / 10, 1, Plugin.MaxLevel.Value);
            if (!FindLand(player.transform.position, out Vector3 spot))
            {
                Plugin.Log.LogInfo("Охотники за головами: нет суши рядом с игроком");
                return 0;
            }
            for (int i = 0; i < count; i++)
            {
                // Hunters stand evenly on a 1.5 radius circle, lifted 0.5 so they don't spawn
                // inside the ground.
                Vector3 at = spot + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 1.5f + Vector3.up * 0.5f;
                Vector3 look = player.transform.position - at;
                look.y = 0f;
                // A near-zero look vector would make LookRotation fail, so forward is used
                // instead.
                GameObject go = Object.Instantiate(NpcPrefab.Prefab, at, Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look : Vector3.forward));
                go.GetComponent<VikingNpc>()?.MakeBountyHunter(player, level);
            }
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_bounty_arrived");
            Plugin.Log.LogInfo($"Охотники за головами ({count}, уровень {level}) идут за {player.GetPlayerName()}");
            return count;
        }

        /// <summary>Сухое место на расстоянии от игрока: пробует восемь сторон со случайной.</summary>
        private static bool FindLand(Vector3 from, out Vector3 spot)
        {
            float start = Random.Range(0f, 360f);
            for (int i = 0; i < 8; i++)
            {
                spot = from + Quaternion.Euler(0f, start + i * 45f, 0f) * Vector3.forward * Distance;
                // Without a zone system, the first direction is taken unchecked.
                if (ZoneSystem.instance == null) return true;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                // Ground must stand 0.5 above water level to count as land.
                if (spot.y > ZoneSystem.instance.m_waterLevel + 0.5f) return true;
            }
            spot = from;
            return false;
        }
    }
}
