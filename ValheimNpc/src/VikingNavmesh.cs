/*
 * Keeps the vikings' own navmesh tiles up to date. WarmZone pokes every tile in a square around a
 * point, throttled per 16 m zone. Invalidate queues a point with a due time. Update, which needs
 * to be called regularly, takes each point that is due and marks the nearby tiles stale by moving
 * their build time far into the past, so the game rebuilds them. Patches feed Invalidate when
 * pieces are placed or removed and mark door and piece changes on NavMap. A routed RPC lets a
 * player ask the server to send their vikings home.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

// Сетка викингов: куски вокруг места прогреваются заранее, а куски у поставленной
// или снятой детали помечаются устаревшими, и игра пересобирает их сама.
internal static class VikingNavmesh
{
    private const float WarmSeconds = 20f;
    internal const float DoorSettleSeconds = 1.2f;

    private static readonly MethodInfo s_pokeTile = AccessTools.Method(typeof(Pathfinding), "PokeTile");
    private static readonly FieldInfo s_tiles = AccessTools.Field(typeof(Pathfinding), "m_tiles");
    private static FieldInfo? s_buildTime;
    private static readonly Dictionary<Vector2Int, float> s_warmedZones = new();
    private static readonly List<(Vector3 point, float at)> s_pending = new();
    private static readonly object[] s_args = new object[1];

    private static Vector3Int TileOf(Pathfinding pathfinding, Vector3 point)
    {
        // Tiles are centred on multiples of the tile size, which is why half a size is added. With
        // size 64, x = 31 falls in tile 0 and x = 33 in tile 1. The third component is the viking
        // agent type, so only viking tiles are addressed.
        float size = pathfinding.m_tileSize;
        return new Vector3Int(Mathf.FloorToInt((point.x + size / 2f) / size),
            Mathf.FloorToInt((point.z + size / 2f) / size), (int)VikingPathAgent.Type);
    }

    // Собирает куски сетки викингов в круге заранее; одну и ту же зону — не чаще
    // раза в WarmSeconds.
    public static void WarmZone(Vector3 center, float radius)
    {
        var pathfinding = Pathfinding.instance;
        if (pathfinding == null || s_pokeTile == null) return;
        // Zones are 16 m cells keyed by the rounded centre, so nearby calls share one throttle
        // entry.
        var zone = new Vector2Int(Mathf.RoundToInt(center.x / 16f), Mathf.RoundToInt(center.z / 16f));
        if (s_warmedZones.TryGetValue(zone, out float until) && Time.time < until) return;
        s_warmedZones[zone] = Time.time + WarmSeconds;
        float step = pathfinding.m_tileSize;
        // The loops run one step past the edge and clamp the sample point to it, so the far border
        // is covered even when the radius is not a multiple of the step.
        for (float x = center.x - radius; x <= center.x + radius + step; x += step)
            for (float z = center.z - radius; z <= center.z + radius + step; z += step)
            {
                s_args[0] = TileOf(pathfinding, new Vector3(Mathf.Min(x, center.x + radius), 0f, Mathf.Min(z, center.z + radius)));
                s_pokeTile.Invoke(pathfinding, s_args);
            }
    }

    public static void Invalidate(Vector3 point, float delay = 0f)
    {
        if (Pathfinding.instance != null)
            s_pending.Add((point, Time.time + delay));
    }

    public static void Update()
    {
        var pathfinding = Pathfinding.instance;
        if (s_pending.Count == 0 || pathfinding == null || s_tiles == null) return;
        var tiles = s_tiles.GetValue(pathfinding) as IDictionary;
        // The list is walked backwards so RemoveAt does not shift entries still to be visited.
        // Entries that are not yet due stay queued for a later call.
        for (int i = s_pending.Count - 1; i >= 0; i--)
        {
            var (point, at) = s_pending[i];
            if (Time.time < at) continue;
            s_pending.RemoveAt(i);
            if (tiles == null) continue;
            // Four points 2 m off diagonally are mapped to tiles, so a piece near a tile border
            // marks both neighbouring tiles.
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dz = -1; dz <= 1; dz += 2)
                    MarkStale(tiles, TileOf(pathfinding, point + new Vector3(dx * 2f, 0f, dz * 2f)));
        }
    }

    // Время сборки далеко в прошлом: игра сочтёт кусок устаревшим и пересоберёт.
    private static void MarkStale(IDictionary tiles, Vector3Int tile)
    {
        object? entry = tiles.Contains(tile) ? tiles[tile] : null;
        if (entry == null) return;
        s_buildTime ??= AccessTools.Field(entry.GetType(), "m_buildTime");
        // Only tiles that already exist are touched; the field info is taken from the first entry
        // found.
        s_buildTime?.SetValue(entry, -1000f);
    }
}

// Дверь сменила состояние: запомненные пути рядом с ней забываются, а её место
// на карте помечается изменившимся.
[HarmonyPatch(typeof(Door), "SetState")]
internal static class DoorNavmeshPatch
{
    private static void Postfix(Door __instance)
    {
        NavMemory.Forget(__instance.transform.position, 1.5f);
        NavMap.DirtyPiece(__instance, false);
    }
}

// Поставленная или снятая деталь делает сетку вокруг себя устаревшей.
[HarmonyPatch(typeof(WearNTear), "OnPlaced")]
internal static class PiecePlacedNavmeshPatch
{
    private static void Postfix(WearNTear __instance)
    {
        VikingNavmesh.Invalidate(__instance.transform.position);
        NavMap.DirtyPiece(__instance, true);
    }
}

/// <summary>
/// This is a prefix so the piece's position is read before the original destroy runs.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "Destroy")]
internal static class PieceRemovedNavmeshPatch
{
    private static void Prefix(WearNTear __instance)
    {
        VikingNavmesh.Invalidate(__instance.transform.position);
        NavMap.DirtyPiece(__instance, true);
    }
}

// «Всех домой»: просьба к серверу отправить викингов игрока домой.
internal static class AllHome
{
    private static void RPC_AllHome(long sender, long playerId)
    {
        // The request is acted on only on the server and only when RpcAuth.SenderIs accepts the
        // sender for the requested player id.
        if (ZNet.instance != null && ZNet.instance.IsServer() && RpcAuth.SenderIs(sender, playerId))
            VikingNpc.AllHomeServer(sender, playerId);
    }

    public static void RegisterRpcs() =>
        ZRoutedRpc.instance.Register<long>("VNPC_AllHome", RPC_AllHome);

    public static void Request(Player player) =>
        ZRoutedRpc.instance?.InvokeRoutedRPC("VNPC_AllHome", player.GetPlayerID());
}
