using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>Игрок шагнул в портал: его спутники у портала по очереди идут следом и встают у выхода; с грузом, который портал не пропустит, — остаются.</summary>
[HarmonyPatch]
internal static class PortalFollowPatch
{
    private const float NearPortal = 30f;
    /// <summary>
    /// Set only while TeleportWorld.Teleport runs, so a TeleportTo from anywhere else finds null
    /// and is ignored.
    /// </summary>
    private static TeleportWorld s_portal;

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyPrefix]
    private static void Enter(TeleportWorld __instance) => s_portal = __instance;

    /// <summary>
    /// A finalizer runs even if Teleport throws, so the portal never stays set for a later
    /// TeleportTo.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyFinalizer]
    private static void Leave() => s_portal = null;

    // Выход портала — то место, куда портал отправляет игрока.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
    private static void Follow(Player __instance, Vector3 pos, Quaternion rot, bool __result)
    {
        // A false result means the teleport was refused.
        if (s_portal == null || !__result) return;
        Vector3 portal = s_portal.transform.position;
        int index = 0;
        // The followers are collected into a list, nearest first, before any of them is moved.
        foreach (VikingNpc npc in VikingNpc.All.Where(npc => npc != null && npc.NetView.IsValid() && npc.IsFollowing(__instance)
            && Vector3.Distance(npc.transform.position, portal) < NearPortal).OrderBy(npc => Vector3.Distance(npc.transform.position, portal)).ToList())
        {
            // The index advances only for NPCs that pass, so exit slots stay 0, 1, 2… without
            // gaps.
            if (npc.CanPassPortal(false)) npc.FollowThroughPortal(pos, rot, index++);
            else npc.RefusePortal();
        }
    }
}
