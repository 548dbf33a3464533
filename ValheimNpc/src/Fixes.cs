using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// The Viking's own path steering: before each move, waypoints at the front of m_path that the
    /// character has already reached and passed are dropped, so he doesn't turn back toward them.
    /// A run that would turn sharply close to the next waypoint becomes a walk.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    internal static class VikingPathFollowPatch
    {
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> s_path =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");

        /// <summary>
        /// Runs before the stock MoveTo. Because run is passed by ref, setting it false makes that
        /// same move a walk. Flying characters and non-Vikings are left alone.
        /// </summary>
        private static void Prefix(BaseAI __instance, Character ___m_character, ref bool run)
        {
            if (___m_character == null || ___m_character.m_flying || !VikingNpc.IsViking(___m_character))
                return;

            List<Vector3> path = s_path(__instance);
            if (path == null || path.Count == 0) return;

            Vector3 pos = ___m_character.transform.position;

            // At least one waypoint is always kept, so path[0] below stays valid.
            while (path.Count > 1)
            {
                Vector3 lap = path[0];
                Vector3 next = path[1];
                // A waypoint counts as reached within 1.8 m across and 1.2 m in height. Pruning
                // stops at the first one that isn't reached.
                if (Mathf.Abs(lap.y - pos.y) > 1.2f || Utils.DistanceXZ(lap, pos) > 1.8f) break;

                Vector3 ahead = next - lap;
                ahead.y = 0f;
                Vector3 overLap = pos - lap;
                overLap.y = 0f;
                // A non-positive dot means he is not yet beyond the waypoint along the next leg,
                // so it is kept. If the next leg is under 1 cm long, there is no direction to test
                // and the waypoint is dropped.
                if (ahead.sqrMagnitude >= 0.0001f && Vector3.Dot(ahead, overLap) <= 0f) break;

                // at the waypoint and already past it: move on to the next one
                path.RemoveAt(0);
            }

            // a run that turns sharply this close to the next waypoint would overshoot it;
            // walk those few metres instead
            if (run)
            {
                Vector3 toGoal = path[0] - pos;
                toGoal.y = 0f;
                Vector3 facing = ___m_character.GetVelocity();
                facing.y = 0f;
                // He walks only when the waypoint is under 3 m away, his horizontal speed is over
                // 1 m/s and his heading is more than 60° off it. A standing character has no
                // heading and keeps running.
                if (toGoal.magnitude < 3f && facing.sqrMagnitude > 1f && Vector3.Angle(facing, toGoal) > 60f)
                    run = false;
            }
        }
    }

    /// <summary>
    /// While a Viking has a sea aim target, his projectile is aimed straight at the target's
    /// centre point instead of the stock aim.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class SeaArcherAimPatch
    {
        private static void Postfix(Humanoid ___m_character, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            if (!VikingNpc.TryGet(___m_character, out VikingNpc npc)) return;

            if (npc.SeaAimTarget is Character target)
            {
                Vector3 toward = target.GetCenterPoint() - spawnPoint;
                // Within 0.1 m of the target centre the direction is unreliable, so the stock aim
                // is kept.
                if (toward.sqrMagnitude > 0.01f) aimDir = toward.normalized;
            }
        }
    }

    /// <summary>
    /// Hits a Viking lands on a training dummy are reported to him.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class TrainingHitPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            if (__instance.GetFaction() != Character.Faction.TrainingDummy) return;
            // Only hits whose attacker resolves to a Viking are reported.
            if (VikingNpc.TryGet(hit.GetAttacker(), out VikingNpc npc)) npc.OnTrainingHit(__instance);
        }
    }

    /// <summary>
    /// Once a day, in daytime and while a player is near, a settlement of level 2 or more with a
    /// free bed may get a newcomer who arrives a few metres from its banner.
    /// </summary>
    internal static class SettlementNewcomers
    {
        /// <summary>
        /// A stable hash gives the same ZDO key on every run and every peer.
        /// </summary>
        internal static readonly int DayKey = "vnpc_newcomer_day".GetStableHashCode();

        internal static void Tick(ZNetView banner)
        {
            if (!Plugin.Newcomers.Value || !Plugin.SpawnEnabled.Value || NpcPrefab.Prefab == null) return;
            // Only the banner's owner rolls, so each settlement gets at most one roll a day
            // however many peers are near.
            if (EnvMan.instance == null || banner == null || !banner.IsValid() || !banner.IsOwner()) return;

            float dayFraction = EnvMan.instance.GetDayFraction();
            // Daytime here means a day fraction from 0.3 to 0.65.
            if (dayFraction < 0.3f || dayFraction > 0.65f) return;

            ZDO zdo = banner.GetZDO();
            int day = VikingNpc.Today();
            // The default of -1 means no day has been marked yet.
            if (zdo.GetInt(DayKey, -1) == day) return;

            // only while someone is there to see him arrive
            Vector3 stand = Settlements.StandPoint(zdo);
            if (!Player.IsPlayerInRange(stand, Settlements.Radius)) return;

            // The day is marked only once a player is near, but before the chance roll. A failed
            // roll or a full settlement still uses up that day.
            zdo.Set(DayKey, day);
            VikingNpc.MaybeRefugees(zdo, stand);

            int level = SettlementLevel.Get(stand).Level;
            // The chance grows with level: 12% at level 2, 36% at level 4, 48% at level 5.
            if (level < 2 || Random.value > 0.12f * (level - 1)) return;
            if (Settlements.CountFreeBeds(stand) == 0) return;
            // Only one newcomer at a time may be bound for this stand point.
            if (VikingNpc.All.Any(npc => npc != null && npc.NetView.IsValid() && npc.IsNewcomerAt(stand))) return;

            // Random bearing, 4 to 7 m out from the stand point, facing it.
            Vector3 at = stand + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                         * Vector3.forward * Random.Range(4f, 7f);
            // Placed 0.3 m above solid ground so he doesn't spawn inside the terrain.
            at.y = ZoneSystem.instance.GetSolidHeight(at) + 0.3f;

            var clone = Object.Instantiate(NpcPrefab.Prefab, at, Quaternion.LookRotation(stand - at));
            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(VikingNpc.TraderKey, false);
                // The value scales with level, e.g. 30 at level 3.
                view.GetZDO().Set(VikingNpc.NewcomerKey, 10 * level);
                view.GetZDO().Set(VikingNpc.NewcomerPosKey, stand);
            }
            Plugin.Log.LogInfo($"Новичок пришёл в поселение «{Settlements.NameOf(zdo)}» (уровень {level})");
        }
    }
}
