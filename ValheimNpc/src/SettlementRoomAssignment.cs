/*
 * Lets a player link nearby build pieces to a room marker and shows which pieces are linked. A
 * session begins when Toggle is called with a marker and the local player, which sets the two
 * shared fields. After that, Update runs each frame to redraw the marks, keep them facing the
 * camera and end the session if the player moves away. HandleUse, reached through the
 * Player.Interact patch, links or unlinks the piece the player uses. A link is stored on the
 * piece's ZDO as the room's position. Update also runs RepairLegacyLinks every 30 seconds, which
 * fills in that position for pieces that only have a stored room id.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc;

internal static class SettlementRoomAssignment
{
    /// <summary>
    /// Floating text objects created by Refresh, one per candidate piece, destroyed on every
    /// refresh and on Stop.
    /// </summary>
    private static readonly List<GameObject> s_marks = new();
    private static SettlementRoomMarker? s_marker;
    private static Player? s_player;
    /// <summary>
    /// Next Time.time at which Update rebuilds the marks; Refresh sets it 0.5 seconds ahead.
    /// </summary>
    private static float s_refreshAt;
    /// <summary>
    /// Starts at zero, so the first Update with a local player runs the repair at once, then every
    /// 30 seconds.
    /// </summary>
    private static float s_repairAt;
    /// <summary>
    /// Starts far in the past so the first use is never caught by the 0.3-second debounce in
    /// HandleUse.
    /// </summary>
    private static float s_lastUseAt = -100f;

    /// <summary>
    /// Uses Unity's overloaded null check, so a destroyed marker or player counts as inactive even
    /// before Stop clears the fields.
    /// </summary>
    internal static bool Active => s_marker != null && s_player != null;
    internal static bool IsActive(SettlementRoomMarker marker) => Active && s_marker == marker;

    internal static void Toggle(SettlementRoomMarker marker, Player player)
    {
        // Using the same marker a second time ends its session, so one interaction key switches
        // assignment on and off.
        if (IsActive(marker))
        {
            Stop();
            return;
        }
        // Ends any session on a different marker first; only one marker can be in assignment mode
        // at a time.
        Stop();
        s_marker = marker;
        s_player = player;
        // Repair runs before reconcile so that pieces with only a stored room id get a position
        // first and can then be checked against this room's type.
        RepairLegacyLinks();
        ReconcileLinks(marker);
        player.Message(MessageHud.MessageType.Center, "$vnpc_room_assign_help");
        Refresh();
    }

    internal static void Stop()
    {
        foreach (GameObject mark in s_marks)
        {
            if (mark != null)
            {
                Object.Destroy(mark);
            }
        }
        s_marks.Clear();
        s_marker = null;
        s_player = null;
    }

    /// <summary>
    /// Needs to be called every frame; it does nothing while the settlement module is off.
    /// </summary>
    internal static void Update()
    {
        if (!VikingModules.Settlement)
        {
            return;
        }
        if (Player.m_localPlayer != null && Time.time >= s_repairAt)
        {
            s_repairAt = Time.time + 30f;
            RepairLegacyLinks();
        }
        // `is null` skips Unity's overloaded equality, so only a session that was never started or
        // was stopped returns here. A destroyed marker still passes and is caught by the `== null`
        // test below, which calls Stop.
        if (s_marker is null)
        {
            return;
        }
        // Leaving the 20-unit range ends the session, which matches the radius used by
        // ReconcileLinks and CountLinked.
        if (s_marker == null || s_player == null || s_marker.View == null || !s_marker.View.IsValid()
            || Vector3.Distance(s_player.transform.position, s_marker.transform.position) > 20f)
        {
            Stop();
            return;
        }
        if (Time.time >= s_refreshAt)
        {
            Refresh();
        }
        if (GameCamera.instance != null)
        {
            Vector3 camera = GameCamera.instance.transform.position;
            foreach (GameObject mark in s_marks)
            {
                if (mark != null)
                {
                    // Points each mark away from the camera so the TextMesh text reads the right
                    // way round from the player's view.
                    mark.transform.rotation = Quaternion.LookRotation(mark.transform.position - camera);
                }
            }
        }
    }

    /// <summary>
    /// Scans pieces within 20 units that are already linked to this marker. Each one that still
    /// suits the room type has its position and type rewritten, and any other one is unlinked.
    /// After a type change, a bed linked to a room that became a Kitchen is therefore cleared.
    /// </summary>
    internal static void ReconcileLinks(SettlementRoomMarker marker)
    {
        if (marker == null || marker.View == null || !marker.View.IsValid())
        {
            return;
        }
        ZDO room = marker.View.GetZDO();
        foreach (Piece piece in AreaScan.Components<Piece>(marker.transform.position, 20f, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide))
        {
            ZNetView? view = piece == null ? null : piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !SettlementRooms.IsLinked(view.GetZDO(), room))
            {
                continue;
            }
            // Ownership is claimed before writing so the ZDO changes are accepted by the network.
            view.ClaimOwnership();
            if (SettlementRooms.CanLink(piece, marker.RoomType))
            {
                SettlementRooms.SetLinkPosition(view.GetZDO(), room);
                view.GetZDO().Set(SettlementRooms.TypeKey, (int)marker.RoomType);
            }
            else
            {
                ClearLink(view.GetZDO());
            }
        }
    }

    /// <summary>
    /// Handles pieces that carry a room id but no position flag. Such a piece is linked only when
    /// exactly one valid marker of its stored type stands within 20 units of it. With two or more
    /// candidates, or with none, it is left unchanged.
    /// </summary>
    private static void RepairLegacyLinks()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        List<SettlementRoomMarker> markers = Object.FindObjectsByType<SettlementRoomMarker>(FindObjectsSortMode.None)
            .Where(marker => marker != null && marker.View != null && marker.View.IsValid())
            .ToList();
        if (markers.Count == 0)
        {
            return;
        }
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        // Marker scan areas can overlap, so this set makes sure each piece is looked at only once
        // per pass.
        HashSet<Piece> repaired = new();
        foreach (SettlementRoomMarker candidate in markers)
        {
            foreach (Piece piece in AreaScan.Components<Piece>(candidate.transform.position, 20f, mask, QueryTriggerInteraction.Collide))
            {
                if (piece == null || !repaired.Add(piece))
                {
                    continue;
                }
                ZNetView? view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                ZDO zdo = view.GetZDO();
                if (zdo.GetBool(SettlementRooms.RoomPositionSetKey, false) || zdo.GetLong(SettlementRooms.RoomIdKey, 0L) == 0)
                {
                    continue;
                }
                SettlementRoomType oldType = (SettlementRoomType)zdo.GetInt(SettlementRooms.TypeKey, (int)SettlementRoomType.None);
                if (!SettlementRooms.CanLink(piece, oldType))
                {
                    continue;
                }
                // Take(2) is enough to tell one match from several without counting all markers.
                List<SettlementRoomMarker> nearby = markers
                    .Where(candidateMarker => candidateMarker.RoomType == oldType
                        && Vector3.Distance(candidateMarker.transform.position, piece.transform.position) <= 20f)
                    .Take(2)
                    .ToList();
                if (nearby.Count != 1)
                {
                    continue;
                }
                view.ClaimOwnership();
                SettlementRooms.SetLinkPosition(zdo, nearby[0].View!.GetZDO());
                // The id and user fields are rewritten to point at the chosen marker, so the piece
                // then carries both the new position link and a matching id.
                zdo.Set(SettlementRooms.RoomUserKey, nearby[0].View!.GetZDO().m_uid.UserID);
                zdo.Set(SettlementRooms.RoomIdKey, (long)nearby[0].View!.GetZDO().m_uid.ID);
            }
        }
    }

    /// <summary>
    /// Resets every link field. The type is set to 0 so FurnitureType no longer reports a room for
    /// this piece.
    /// </summary>
    private static void ClearLink(ZDO furniture)
    {
        furniture.Set(SettlementRooms.RoomUserKey, 0L);
        furniture.Set(SettlementRooms.RoomIdKey, 0L);
        furniture.Set(SettlementRooms.RoomPositionSetKey, false);
        furniture.Set(SettlementRooms.RoomPositionKey, Vector3.zero);
        furniture.Set(SettlementRooms.TypeKey, 0);
    }

    /// <summary>
    /// Radius is 15 units, smaller than the 20-unit session range, so marks appear only for pieces
    /// inside that tighter sphere. A piece with several colliders is kept once by Distinct, and
    /// colliders without a Piece give null, which CanLink rejects.
    /// </summary>
    private static IEnumerable<Piece> NearbyPieces()
    {
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        return Physics.OverlapSphere(s_marker!.transform.position, 15f, mask, QueryTriggerInteraction.Collide)
            .Select(c => c.GetComponentInParent<Piece>())
            .Where(p => SettlementRooms.CanLink(p, s_marker.RoomType))
            .Distinct();
    }

    private static void Refresh()
    {
        s_refreshAt = Time.time + 0.5f;
        foreach (GameObject mark in s_marks)
        {
            if (mark != null)
            {
                Object.Destroy(mark);
            }
        }
        s_marks.Clear();
        ZDO room = s_marker!.View!.GetZDO();
        foreach (Piece piece in NearbyPieces())
        {
            ZNetView? view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                continue;
            }
            ZDO furniture = view.GetZDO();
            bool linked = SettlementRooms.IsLinked(furniture, room);
            // A piece that is not linked here but has a position flag or a nonzero id belongs to
            // another room and is shown differently.
            bool otherRoom = !linked && (furniture.GetBool(SettlementRooms.RoomPositionSetKey, false)
                || furniture.GetLong(SettlementRooms.RoomIdKey, 0L) != 0);
            GameObject mark = new("vnpc_room_assignment_mark");
            mark.transform.position = piece.transform.position + Vector3.up * 1.6f;
            TextMesh text = mark.AddComponent<TextMesh>();
            // Filled dot means linked here or elsewhere, hollow means free. Color tells them
            // apart: green for this room, blue for another room, yellow for free.
            text.text = linked || otherRoom ? "●" : "○";
            text.color = linked ? new Color(0.45f, 1f, 0.55f) : otherRoom ? new Color(0.55f, 0.8f, 1f) : new Color(1f, 0.85f, 0.35f);
            text.fontSize = 42;
            text.characterSize = 0.08f;
            text.anchor = TextAnchor.MiddleCenter;
            s_marks.Add(mark);
        }
    }

    /// <summary>
    /// A return of true consumes the use, and the patch then skips Player.Interact. Hold input is
    /// always consumed during a session, and so is a use on nothing linkable.
    /// </summary>
    internal static bool HandleUse(Player player, GameObject? target, bool hold, bool alt)
    {
        if (!Active || player != s_player)
        {
            return false;
        }
        if (hold)
        {
            return true;
        }
        Piece? piece = target != null ? target.GetComponentInParent<Piece>() : null;
        ZNetView? view = piece != null ? piece.GetComponent<ZNetView>() : null;
        // Using a room marker is passed through so the marker's own Interact can switch the
        // session off or change its type.
        if (piece != null && piece.GetComponent<SettlementRoomMarker>() != null)
        {
            return false;
        }
        if (view == null || !view.IsValid())
        {
            return true;
        }
        // Unscaled time keeps the 0.3-second debounce working when the game's time scale changes.
        if (Time.unscaledTime - s_lastUseAt < 0.3f)
        {
            return true;
        }
        s_lastUseAt = Time.unscaledTime;
        if (!SettlementRooms.CanLink(piece, s_marker!.RoomType))
        {
            // Chooses the message: a bed in a kitchen, a non-bed in a Barracks or Residence, or
            // otherwise a piece that is not furniture.
            player.Message(MessageHud.MessageType.Center,
                piece!.GetComponent<Bed>() != null && s_marker.RoomType == SettlementRoomType.Kitchen ? "$vnpc_room_no_kitchen_beds"
                : SettlementRooms.IsHousing(s_marker.RoomType) ? "$vnpc_room_beds_only" : "$vnpc_room_not_furniture");
            return true;
        }
        // Inside a ward the player cannot access, the use is consumed with no change.
        if (!PrivateArea.CheckAccess(piece!.transform.position))
        {
            return true;
        }
        ZDO furniture = view.GetZDO();
        ZDO room = s_marker.View!.GetZDO();
        // Plain use links a free piece, and alt-use unlinks a piece linked here. Plain use on a
        // linked piece does nothing. Alt-use on a free piece changes nothing but still redraws the
        // marks.
        if (SettlementRooms.IsLinked(furniture, room))
        {
            if (!alt)
            {
                return true;
            }
            view.ClaimOwnership();
            ClearLink(furniture);
            player.Message(MessageHud.MessageType.Center, "$vnpc_room_unlinked");
        }
        else if (!alt)
        {
            view.ClaimOwnership();
            // Writes the room's id as well as its position, so the piece also counts as belonging
            // to a room in Refresh's other-room test.
            furniture.Set(SettlementRooms.RoomUserKey, room.m_uid.UserID);
            furniture.Set(SettlementRooms.RoomIdKey, (long)room.m_uid.ID);
            SettlementRooms.SetLinkPosition(furniture, room);
            furniture.Set(SettlementRooms.TypeKey, (int)s_marker.RoomType);
            player.Message(MessageHud.MessageType.Center, "$vnpc_room_linked_msg " + SettlementRooms.TypeToken(s_marker.RoomType));
        }
        Refresh();
        return true;
    }

    internal static int CountLinked(ZDO? room) => NearbyLoaded(room).Count();
    internal static int CountLinkedBeds(ZDO? room) => NearbyLoaded(room).Count(v => v.GetComponent<Bed>() != null);
    /// <summary>
    /// Counts only loaded pieces within 20 units of the room position that suit the room's type.
    /// The type falls back to Infirmary when the room ZDO has none, matching
    /// SettlementRoomMarker.RoomType.
    /// </summary>
    private static IEnumerable<ZNetView> NearbyLoaded(ZDO? room)
    {
        if (room == null)
        {
            return Enumerable.Empty<ZNetView>();
        }
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        SettlementRoomType type = (SettlementRoomType)room.GetInt(SettlementRooms.TypeKey, (int)SettlementRoomType.Infirmary);
        return Physics.OverlapSphere(room.GetPosition(), 20f, mask, QueryTriggerInteraction.Collide)
            .Select(c => c.GetComponentInParent<ZNetView>())
            .Where(v => v != null && v.IsValid() && SettlementRooms.CanLink(v.GetComponent<Piece>(), type) && SettlementRooms.IsLinked(v.GetZDO(), room))
            .Distinct();
    }
}
