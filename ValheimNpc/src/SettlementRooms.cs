/*
 * Defines a buildable room marker and the rules for which pieces can belong to a room, with the
 * ZDO keys that store a room's type and links. RegisterPiece clones the game's sign into a marker
 * prefab that costs two Wood, and AddToHammer puts it in the Hammer's build list.
 * SettlementRoomMarker stores its room type on its own ZDO and opens an assignment session when
 * used. Furniture and FindRoom let other code query the pieces of a room type within a radius. Two
 * Harmony patches send player interactions to the assignment logic and add room labels to bed
 * hover text.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc;

internal static class SettlementRooms
{
    internal const string PrefabName = "vnpc_room_marker";
    /// <summary>
    /// Keys are stable string hashes, so every client reads and writes the same ZDO fields.
    /// </summary>
    internal static readonly int TypeKey = "vnpc_room_type".GetStableHashCode();
    internal static readonly int RoomUserKey = "vnpc_room_user".GetStableHashCode();
    internal static readonly int RoomIdKey = "vnpc_room_id".GetStableHashCode();
    internal static readonly int RoomPositionKey = "vnpc_room_position".GetStableHashCode();
    internal static readonly int RoomPositionSetKey = "vnpc_room_position_set".GetStableHashCode();
    private static GameObject? s_prefab;

    /// <summary>
    /// Removes itself from OnVanillaPrefabsAvailable, so one subscription builds the prefab only
    /// once. A later direct call only adds the existing prefab to the Hammer again.
    /// </summary>
    internal static void RegisterPiece()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        if (s_prefab != null)
        {
            AddToHammer(ObjectDB.instance);
            return;
        }
        GameObject? sign = PrefabManager.Instance.GetPrefab("sign");
        GameObject? wood = PrefabManager.Instance.GetPrefab("Wood");
        if (sign == null || wood == null)
        {
            Plugin.Log.LogWarning("Не удалось создать табличку комнаты");
            return;
        }
        GameObject marker = PrefabManager.Instance.CreateClonedPrefab(PrefabName, sign.name);
        // The sign's own hover, interact and text-input behaviours are destroyed, so the
        // SettlementRoomMarker added below handles those roles.
        foreach (MonoBehaviour behaviour in marker.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is Hoverable or Interactable or TextReceiver)
            {
                Object.DestroyImmediate(behaviour);
            }
        }
        marker.AddComponent<SettlementRoomMarker>();
        Piece piece = marker.GetComponent<Piece>();
        piece.m_name = "$vnpc_room_marker";
        piece.m_description = "$vnpc_room_marker_desc";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_enabled = true;
        // Costs two Wood, refunded when the marker is taken down.
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
        PrefabManager.Instance.AddPrefab(marker);
        s_prefab = marker;
        AddToHammer(ObjectDB.instance);
    }

    /// <summary>
    /// Does nothing before the prefab exists or while the settlement module is off. The Contains
    /// check stops repeated calls from adding duplicates.
    /// </summary>
    internal static void AddToHammer(ObjectDB db)
    {
        if (s_prefab == null || db == null || !VikingModules.Settlement)
        {
            return;
        }
        // Any missing link in the ObjectDB, Hammer or item data chain gives null and skips the
        // add.
        PieceTable? table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (table != null && !table.m_pieces.Contains(s_prefab))
        {
            table.m_pieces.Add(s_prefab);
        }
    }

    /// <summary>
    /// Two pieces count as linked when the furniture's stored position is within 0.25 units of the
    /// room's current position. If the marker is moved, its old links stop matching.
    /// </summary>
    internal static bool IsLinked(ZDO? furniture, ZDO? room)
    {
        if (furniture == null || room == null)
        {
            return false;
        }
        return furniture.GetBool(RoomPositionSetKey, false)
            && Vector3.Distance(furniture.GetVec3(RoomPositionKey, Vector3.zero), room.GetPosition()) < 0.25f;
    }

    internal static void SetLinkPosition(ZDO furniture, ZDO room)
    {
        furniture.Set(RoomPositionKey, room.GetPosition());
        furniture.Set(RoomPositionSetKey, true);
    }

    /// <summary>
    /// Reads the room type stored on the piece's ZDO, found through the nearest parent ZNetView. A
    /// bed stored as Kitchen is reported as None, matching the rule in CanLink.
    /// </summary>
    internal static SettlementRoomType FurnitureType(Component? component)
    {
        ZNetView? view = component != null ? component.GetComponentInParent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            return SettlementRoomType.None;
        }
        SettlementRoomType type = (SettlementRoomType)view.GetZDO().GetInt(TypeKey, (int)SettlementRoomType.None);
        return type == SettlementRoomType.Kitchen && view.GetComponent<Bed>() != null
            ? SettlementRoomType.None
            : type;
    }

    /// <summary>
    /// Rules in order: marker pieces are never linked, and kitchens never take beds. Barracks and
    /// Residence take only beds. All other room types take furniture, food and mead pieces, chairs,
    /// beds, containers, cooking stations and fireplaces.
    /// </summary>
    internal static bool CanLink(Piece? piece, SettlementRoomType type)
    {
        if (piece == null || piece.GetComponent<SettlementRoomMarker>() != null || (type == SettlementRoomType.Kitchen && piece.GetComponent<Bed>() != null))
        {
            return false;
        }
        if (IsHousing(type))
        {
            return piece.GetComponent<Bed>() != null;
        }
        return piece.m_category == Piece.PieceCategory.Furniture
            || piece.m_category == Piece.PieceCategory.Food
            || piece.m_category == Piece.PieceCategory.Meads
            || piece.GetComponent<Chair>() != null
            || piece.GetComponent<Bed>() != null
            || piece.GetComponent<Container>() != null
            || piece.GetComponent<CookingStation>() != null
            || piece.GetComponent<Fireplace>() != null;
    }

    /// <summary>
    /// Lists components within the radius, 80 units by default, whose piece is stored with the
    /// given room type. It reads only the stored type and does not check the link position or
    /// distance to any marker.
    /// </summary>
    internal static List<T> Furniture<T>(Vector3 center, SettlementRoomType type, float radius = 80f) where T : Component
    {
        return AreaScan.Components<T>(center, radius, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.UseGlobal)
            .Where(item => FurnitureType(item) == type)
            .ToList();
    }

    /// <summary>
    /// Returns the nearest valid marker of the given type within the radius, or null if there is
    /// none.
    /// </summary>
    internal static SettlementRoomMarker? FindRoom(Vector3 center, SettlementRoomType type, float radius = 80f)
    {
        return AreaScan.Components<SettlementRoomMarker>(center, radius, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.UseGlobal)
            .Where(marker => marker != null && marker.View != null && marker.View.IsValid() && marker.RoomType == type)
            .OrderBy(marker => Vector3.Distance(marker.transform.position, center))
            .FirstOrDefault();
    }

    internal static string TypeToken(SettlementRoomType type) => type switch
    {
        SettlementRoomType.Infirmary => "$vnpc_room_infirmary",
        SettlementRoomType.Kitchen => "$vnpc_room_kitchen",
        SettlementRoomType.Barracks => "$vnpc_room_barracks",
        SettlementRoomType.Residence => "$vnpc_room_residence",
        SettlementRoomType.Shop => "$vnpc_room_shop",
        _ => "$vnpc_room_none"
    };

    /// <summary>
    /// Barracks and Residence are the housing types that accept only beds.
    /// </summary>
    internal static bool IsHousing(SettlementRoomType type) => type is SettlementRoomType.Barracks or SettlementRoomType.Residence;

    /// <summary>
    /// Alt-use on a marker steps through this cycle. Shop wraps back to Infirmary, and None or any
    /// other value also goes to Infirmary.
    /// </summary>
    internal static SettlementRoomType Next(SettlementRoomType type) => type switch
    {
        SettlementRoomType.Infirmary => SettlementRoomType.Kitchen,
        SettlementRoomType.Kitchen => SettlementRoomType.Barracks,
        SettlementRoomType.Barracks => SettlementRoomType.Residence,
        SettlementRoomType.Residence => SettlementRoomType.Shop,
        _ => SettlementRoomType.Infirmary
    };

    internal static bool AssignmentActive => SettlementRoomAssignment.Active;
}

/// <summary>
/// Room sign that stores its type in its own ZDO and shows its link counts on hover. Plain use
/// toggles an assignment session, and alt-use changes the room type.
/// </summary>
public sealed class SettlementRoomMarker : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView? m_view;

    private void Awake()
    {
        m_view = GetComponent<ZNetView>();
        // A freshly placed marker with no stored type, or type 0, starts as an Infirmary.
        if (m_view != null && m_view.IsValid() && m_view.GetZDO().GetInt(SettlementRooms.TypeKey, 0) == 0)
        {
            m_view.GetZDO().Set(SettlementRooms.TypeKey, (int)SettlementRoomType.Infirmary);
        }
    }

    internal ZNetView? View => m_view;
    internal SettlementRoomType RoomType => m_view != null && m_view.IsValid()
        ? (SettlementRoomType)m_view.GetZDO().GetInt(SettlementRooms.TypeKey, (int)SettlementRoomType.Infirmary)
        : SettlementRoomType.Infirmary;
    public string GetHoverName() => SettlementRooms.TypeToken(RoomType);
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        if (m_view == null || !m_view.IsValid())
        {
            return "";
        }
        // Counts include only pieces that are loaded nearby, so links in unloaded areas are not
        // counted.
        int linked = SettlementRoomAssignment.CountLinked(m_view.GetZDO());
        int beds = SettlementRoomAssignment.CountLinkedBeds(m_view.GetZDO());
        string assignment = SettlementRoomAssignment.IsActive(this) ? "$vnpc_room_assign_on" : "$vnpc_room_assign_off";
        // Bed counts are shown only for room types that use beds.
        string extraBeds = RoomType == SettlementRoomType.Infirmary || SettlementRooms.IsHousing(RoomType)
            ? $" · $vnpc_room_beds: {beds}"
            : "";
        return Localization.instance.Localize(
            $"<color=#ffd070>{SettlementRooms.TypeToken(RoomType)}</color>\n" +
            $"$vnpc_room_linked: {linked}{extraBeds}\n" +
            $"[<color=yellow><b>$KEY_Use</b></color>] {assignment}\n" +
            $"[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vnpc_room_change");
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold input and non-player users are not handled and return false.
        if (hold || user is not Player player || m_view == null || !m_view.IsValid())
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(transform.position))
        {
            return true;
        }
        if (alt)
        {
            m_view.ClaimOwnership();
            SettlementRoomType next = SettlementRooms.Next(RoomType);
            m_view.GetZDO().Set(SettlementRooms.TypeKey, (int)next);
            player.Message(MessageHud.MessageType.Center, "$vnpc_room_changed " + SettlementRooms.TypeToken(next));
            // Ends any running session before reconciling, so pieces that no longer suit the new
            // type are unlinked.
            SettlementRoomAssignment.Stop();
            SettlementRoomAssignment.ReconcileLinks(this);
            return true;
        }
        SettlementRoomAssignment.Toggle(this, player);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

[HarmonyPatch(typeof(Player), "Interact")]
internal static class SettlementRoomAssignInteractPatch
{
    private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    {
        // Returning false from a Harmony prefix skips Player.Interact, so a use that HandleUse
        // consumes never reaches the target's own Interact.
        return !SettlementRoomAssignment.HandleUse(__instance, go, hold, alt);
    }
}

[HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
internal static class MedicalBedHoverPatch
{
    /// <summary>
    /// Adds a line to bed hover text: a medical-bed label for Infirmary beds, or the room name for
    /// beds in housing rooms.
    /// </summary>
    private static void Postfix(Bed __instance, ref string __result)
    {
        SettlementRoomType type = SettlementRooms.FurnitureType(__instance);
        if (type == SettlementRoomType.Infirmary)
        {
            __result += Localization.instance.Localize("\n<color=#80e0ff>$vnpc_medical_bed</color>");
            return;
        }
        if (SettlementRooms.IsHousing(type))
        {
            __result += Localization.instance.Localize($"\n<color=#ffd070>{SettlementRooms.TypeToken(type)}</color>");
        }
    }
}
