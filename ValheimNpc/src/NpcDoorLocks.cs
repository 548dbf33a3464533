/*
 * Keeps a per-door flag in the door's ZDO that marks it as closed to villagers, and lets a player
 * flip it with the alternate use action. Blocks reads the flag. The Interact prefix catches a
 * qualifying alt-use and calls Toggle, which takes ZDO ownership, writes the inverted flag,
 * notifies NavMap and shows a message. The hover postfix appends the current state and the key
 * hint.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Двери, закрытые для жителей: отметка лежит в ZDO двери, её ставит и снимает игрок
// ([AltPlace] + [Use] на двери). Викинги такие двери не открывают и путь через них не ищут.
internal static class NpcDoorLocks
{
    /// <summary>
    /// A stable hash, so every peer reads and writes the same ZDO key.
    /// </summary>
    internal static readonly int LockedKey = "vnpc_door_locked".GetStableHashCode();

    /// <summary>Дверь закрыта для жителей.</summary>
    internal static bool Blocks(Door door)
    {
        ZNetView nview = door != null ? door.GetComponent<ZNetView>() : null;
        // A null door, a missing view or an invalid ZDO all count as unlocked.
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(LockedKey, false);
    }

    private static void Toggle(Door door, Player player)
    {
        ZNetView nview = door.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        if (!nview.IsOwner())
        {
            // Ownership is claimed before the Set below, so this client makes the write as owner.
            nview.ClaimOwnership();
        }
        // The new value is the current flag inverted.
        bool locked = !Blocks(door);
        nview.GetZDO().Set(LockedKey, locked);
        NavMap.DirtyPiece(door, false);
        player?.Message(MessageHud.MessageType.Center, locked ? "$vnpc_door_locked_msg" : "$vnpc_door_unlocked_msg");
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    private static class DoorLockInteractPatch
    {
        private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only a single press (not hold) of alt-use, on a door that is not a window, where the
            // ward access check passes, is handled here; anything else returns true and vanilla
            // Interact runs.
            if (!alt || hold || VikingNpc.IsWindow(__instance) || !PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                return true;
            }
            Toggle(__instance, character as Player);
            // Reporting success and returning false skips the original Interact, so the same press
            // does not also open or close the door.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Door), "GetHoverText")]
    private static class DoorLockHoverPatch
    {
        private static void Postfix(Door __instance, ref string __result)
        {
            // Окна викинги не открывают и так.
            if (VikingNpc.IsWindow(__instance))
            {
                return;
            }
            bool locked = Blocks(__instance);
            // The red state line appears only when locked; the hint always names the action the
            // key combination would perform next.
            __result += Localization.instance.Localize((locked ? "\n<color=#ff9060>$vnpc_door_locked_state</color>" : "")
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + (locked ? "$vnpc_door_unlock" : "$vnpc_door_lock"));
        }
    }
}
