using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// A Viking aboard a ship counts as attached, so he keeps the ship's motion.
    /// </summary>
    [HarmonyPatch]
    internal static class VikingShipAttachmentPatch
    {
        /// <summary>
        /// The same postfix is applied to both methods.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "IsAttached");
            yield return AccessTools.Method(typeof(Character), "IsAttachedToShip");
        }

        private static void Postfix(Character __instance, ref bool __result)
        {
            // The result is only ever raised to true. Otherwise the stock answer stands.
            if (VikingNpc.TryGet(__instance, out VikingNpc npc) && npc.IsAboard()) __result = true;
        }
    }

    /// <summary>
    /// A Viking aboard a ship is never counted as swimming.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.IsSwimming))]
    internal static class VikingShipSwimmingPatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // The result is only ever turned from true to false.
            if (__result && VikingNpc.TryGet(__instance, out VikingNpc npc) && npc.IsAboard()) __result = false;
        }
    }

    /// <summary>
    /// The stock walking update is skipped for a Viking who is aboard or whose body is kinematic;
    /// his ground body and current velocity are cleared instead.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class VikingShipWalkingPatch
    {
        private static bool Prefix(Character __instance, Rigidbody ___m_body,
            ref Rigidbody ___m_lastGroundBody, ref Vector3 ___m_currentVel)
        {
            if (!VikingNpc.TryGet(__instance, out VikingNpc npc)) return true;
            // The stock update runs unless he is aboard or his body is kinematic. A missing body
            // with him ashore also runs it.
            if (!npc.IsAboard() && (___m_body == null || !___m_body.isKinematic)) return true;

            // Clearing the ground body and velocity keeps stale ground motion from carrying into
            // later updates. Returning false skips the stock method.
            ___m_lastGroundBody = null;
            ___m_currentVel = Vector3.zero;
            return false;
        }
    }
}
