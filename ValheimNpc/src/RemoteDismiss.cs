/*
 * Handles a roster dismissal across the network. A client's Request sends its player ID and the
 * viking's ZDOID to the server. RPC_Dismiss checks that the asker owns a friendly viking that may
 * be dismissed. It then either forwards the job to the peer that simulates the viking, or empties
 * the stored gear, sends it to the asker through VNPC_ReturnItems and dismisses the ZDO itself.
 * The same three names are used both to send and to handle these calls, so RegisterRpcs has to
 * have run on each peer that sends or receives them.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc;

// Dismissing a team-mate over routed RPCs: the client asks, the server checks ownership, sends the carried
// gear back to the asking player and dismisses the viking.
internal static class RemoteDismiss
{
    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<long, ZDOID>("VNPC_RosterDismiss", RPC_Dismiss);
        ZRoutedRpc.instance.Register<string, ZPackage>("VNPC_ReturnItems", RPC_ReturnItems);
        ZRoutedRpc.instance.Register<string>("VNPC_RosterMessage", RPC_Message);
    }

    // Client: ask the server to dismiss one of our team-mates.
    public static void Request(Player player, ZDOID viking)
    {
        ZRoutedRpc.instance?.InvokeRoutedRPC("VNPC_RosterDismiss", player.GetPlayerID(), viking);
    }

    private static void RPC_Dismiss(long sender, long playerId, ZDOID id)
    {
        // Only the server acts, and only when RpcAuth.SenderIs accepts the routed sender for the
        // player ID carried in the payload.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !RpcAuth.SenderIs(sender, playerId)) return;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        // A missing ZDO, one owned by a different player, or one with a nonzero hostile target is
        // ignored with no reply.
        if (zdo == null || zdo.GetLong(VikingNpc.OwnerIdKey, 0L) != playerId || zdo.GetLong(VikingNpc.HostileToKey, 0L) != 0L) return;
        if (!VikingNpc.CanDismiss(zdo)) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_RosterMessage", "$vnpc_roster_dismiss_debt"); return; }
        long ownerSession = zdo.GetOwner();
        // away is the remote peer that owns the ZDO; an owner of zero or the server's own session
        // leaves it null.
        ZNetPeer away = ownerSession != 0 && ownerSession != ZDOMan.GetSessionID() ? ZNet.instance.GetPeer(ownerSession) : null;
        // While the viking is loaded, either in the server's scene or inside the owning peer's
        // active area, that owner gets VNPC_DismissFar with the player and asker and does the
        // work. Otherwise, including when nobody owns the ZDO, the server takes ownership and
        // dismisses the stored data directly.
        if (ownerSession == ZDOMan.GetSessionID() ? ZNetScene.instance.FindInstance(id) != null
            : away != null && ZNetScene.InActiveArea(zdo.GetPosition(), away.GetRefPos()))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ownerSession, id, "VNPC_DismissFar", playerId, sender); // viking physics travels with its owner
            return;
        }
        if (ownerSession != ZDOMan.GetSessionID()) zdo.SetOwner(ZDOMan.GetSessionID()); // destroy locally / persist server-side
        // Return their carried gear direct to the dismissing player's client (the asker), not to the
        // viking's owner.
        byte[] vikingItems = zdo.GetByteArray(ZDOVars.s_items, null);
        if (vikingItems != null && vikingItems.Length > 0)
        {
            // The stored inventory is overwritten with a saved empty one before the gear is sent,
            // so the ZDO no longer holds the items it hands back.
            ZPackage empty = new ZPackage();
            new Inventory("", null, 1, 1).Save(empty);
            zdo.Set(ZDOVars.s_items, empty.GetArray());
            ReturnItems(sender, zdo.GetString(VikingNpc.NameKey, ""), new ZPackage(vikingItems));
        }
        VikingNpc.DismissZdo(zdo);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_RosterMessage", zdo.GetString(VikingNpc.NameKey, "") + ": $vnpc_msg_dismissed");
    }

    public static void ReturnItems(long peer, string name, ZPackage items)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "VNPC_ReturnItems", name, items);
    }

    private static void RPC_ReturnItems(long sender, string name, ZPackage items)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Runs on the asker's client: the package is read into a temporary 8 by 8 inventory. Each
        // item goes into the player's inventory if it fits; otherwise it is dropped one metre up
        // and half a metre ahead of the player.
        Inventory box = new Inventory("vnpc_returned", null, 8, 8);
        box.Load(items);
        int count = 0;
        foreach (ItemDrop.ItemData item in box.GetAllItems())
        {
            count++;
            if (!player.GetInventory().AddItem(item)) ItemDrop.DropItem(item, 0, player.transform.position + Vector3.up + player.transform.forward * 0.5f, Quaternion.identity);
        }
        // The count covers every returned item, whether added or dropped; nothing is shown when
        // the package was empty.
        if (count > 0) player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize($"{name}: $vnpc_msg_items_returned ({count})"));
    }

    private static void RPC_Message(long sender, string text) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text); }
}
