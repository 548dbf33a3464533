/*
 * Tracks whether the local player is in combat by scanning characters twice a second. Each scan
 * that finds a threat stamps s_lastSeen and adds a status effect to the player. LocalInCombat
 * stays true for ten seconds after the last such scan.
 */
using UnityEngine;

namespace ValheimNpc
{
    // Whether the local player is in combat: a hostile creature nearby that
    // targets the player or one of the player's vikings, or is alerted. While
    // so, a status effect is kept on the player.
    internal static class CombatState
    {
        /// <summary>
        /// At -100 the start lies far outside the ten-second window, so LocalInCombat begins false.
        /// </summary>
        private static float s_lastSeen = -100f;
        private const float Range = 25f;
        private const float HoldSeconds = 10f;
        private static float s_scanAt;
        private static StatusEffect s_effect;

        internal static bool LocalInCombat { get { return Time.time - s_lastSeen < HoldSeconds; } }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Time.time < s_scanAt) return;
            s_scanAt = Time.time + 0.5f;
            if (!EnemyNear(player)) return;
            s_lastSeen = Time.time;
            StatusEffect effect = Effect();
            if (effect != null) player.GetSEMan().AddStatusEffect(effect, true);
        }

        private static bool EnemyNear(Player player)
        {
            Vector3 p = player.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, vikings, tamed creatures, ignored creatures and non-enemies never
                // count, nor does anything beyond 25 m.
                if (c == null || c.IsDead() || c.IsPlayer() || VikingNpc.IsViking(c) || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position, p) > Range) continue;
                if (IgnoredCreatures.IsIgnored(c)) continue;
                if (!BaseAI.IsEnemy(player, c)) continue;
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                // Only creatures driven by MonsterAI can put the player in combat.
                if (ai == null) continue;
                Character target = ai.GetTargetCreature();
                VikingNpc viking;
                // A creature counts if it targets the player or one of the player's vikings, or if
                // it is alerted at all.
                if (target == player || (VikingNpc.TryGet(target, out viking) && viking.IsOwnedBy(player))
                    || ai.IsAlerted())
                    return true;
            }
            return false;
        }

        private static StatusEffect Effect()
        {
            // Built once and reused; its lifetime equals HoldSeconds, so it runs out about when
            // LocalInCombat turns false unless a later scan adds it again.
            if (s_effect != null) return s_effect;
            s_effect = ScriptableObject.CreateInstance<StatusEffect>();
            s_effect.name = "SE_vnpc_in_combat";
            s_effect.m_name = "$vnpc_se_combat";
            s_effect.m_tooltip = "$vnpc_se_combat_tip";
            s_effect.m_icon = VikingUi.Icon("SwordIron|SwordBronze");
            s_effect.m_ttl = HoldSeconds;
            return s_effect;
        }
    }
}
