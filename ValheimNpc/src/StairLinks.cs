/*
 * Adds navigation-mesh links across built stairs and ladders so the vikings' path agent type can
 * move between floors. Update runs a scan at most every 4 s. It first drops links and skip entries
 * for destroyed pieces. Then, around one hired viking per 32 m grid cell, it finds stair pieces
 * within 40 m and measures each new one with Endpoints before registering a two-way link. Pieces
 * whose ends cannot be measured or whose link is rejected go into s_skipped and are not retried,
 * and each link stays in s_links until its piece is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace ValheimNpc;

/// <summary>
/// NavMeshLink между нижним и верхним концом построенной лестницы, чтобы викинги
/// могли ходить по ней между этажами.
/// </summary>
internal static class StairLinks
{
    /// <summary>
    /// Minimum seconds between scans.
    /// </summary>
    private const float ScanSeconds = 4f;
    private const float ScanRadius = 40f;
    /// <summary>
    /// Stairs rising less than this many metres get no link.
    /// </summary>
    private const float MinRise = 1f;
    /// <summary>
    /// How far past each end of the stair the link end looks for floor.
    /// </summary>
    private const float Outward = .6f;

    /// <summary>
    /// One link per piece; the link is removed from the navigation mesh once the piece is
    /// destroyed.
    /// </summary>
    private static readonly Dictionary<Piece, NavMeshLinkInstance> s_links = new();
    /// <summary>Лестницы, под которые линия не нашлась: не перебираем их каждые 4 с.</summary>
    private static readonly HashSet<Piece> s_skipped = new();
    private static float s_scanAt;
    /// <summary>
    /// Zero means not yet resolved; both masks are looked up on first use.
    /// </summary>
    private static int s_pieceMask;
    private static int s_groundMask;
    /// <summary>
    /// Link count at the last summary log; starting at -1 makes the first scan log.
    /// </summary>
    private static int s_loggedCount = -1;

    public static void Update()
    {
        // Nothing happens until the viking agent type is known; a negative id means it is not.
        if (Time.time < s_scanAt || VikingPathAgent.AgentTypeId < 0) return;
        s_scanAt = Time.time + ScanSeconds;

        if (s_pieceMask == 0)
        {
            s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            s_groundMask = LayerMask.GetMask("piece", "terrain", "static_solid", "Default");
        }

        // Destroyed Unity objects compare equal to null, so this finds keys whose pieces are gone;
        // ToList copies them so the dictionary can be edited inside the loop.
        foreach (Piece stale in s_links.Keys.Where(piece => piece == null).ToList())
        {
            NavMesh.RemoveLink(s_links[stale]);
            s_links.Remove(stale);
        }
        s_skipped.RemoveWhere(piece => piece == null);

        HashSet<Vector2Int> scanned = new();
        foreach (VikingNpc npc in VikingNpc.All)
        {
            if (npc == null || !npc.IsHired()) continue;
            Vector3 p = npc.transform.position;
            // Vikings are bucketed into 32 m cells by rounded x/z, and only the first viking in a
            // cell triggers a sphere query. Example: x=10 and x=15 both round to cell 0, while
            // x=20 rounds to cell 1.
            if (!scanned.Add(new Vector2Int(Mathf.RoundToInt(p.x / 32f), Mathf.RoundToInt(p.z / 32f))))
                continue;
            foreach (Collider hit in Physics.OverlapSphere(p, ScanRadius, s_pieceMask,
                         QueryTriggerInteraction.Ignore))
            {
                Piece piece = hit.GetComponentInParent<Piece>();
                if (piece == null || s_links.ContainsKey(piece) || s_skipped.Contains(piece) ||
                    !IsStair(piece)) continue;
                if (!Endpoints(piece, out Vector3 low, out Vector3 high))
                {
                    s_skipped.Add(piece);
                    continue;
                }
                // Width 0 makes a point-to-point link, and a negative cost modifier leaves the
                // area's own cost in effect.
                NavMeshLinkInstance link = NavMesh.AddLink(new NavMeshLinkData
                {
                    startPosition = low,
                    endPosition = high,
                    width = 0,
                    bidirectional = true,
                    agentTypeID = VikingPathAgent.AgentTypeId,
                    area = 0,
                    costModifier = -1
                });
                if (!NavMesh.IsLinkValid(link))
                {
                    s_skipped.Add(piece);
                    continue;
                }
                s_links[piece] = link;
                // Per-stair details are logged only for the first 12 links.
                if (s_links.Count <= 12)
                    Plugin.Log.LogInfo($"Лестница {Utils.GetPrefabName(piece.gameObject)}: " +
                        $"низ ({low.x:0.0}, {low.y:0.0}, {low.z:0.0}) — верх ({high.x:0.0}, {high.y:0.0}, {high.z:0.0})");
            }
        }
        // The total is logged only when it changes.
        if (s_links.Count != s_loggedCount)
        {
            s_loggedCount = s_links.Count;
            Plugin.Log.LogInfo($"Лестницы в путях викингов: {s_links.Count}");
        }
    }

    /// <summary>
    /// Matches by prefab name, case-insensitively, for "stair" or "ladder".
    /// </summary>
    internal static bool IsStair(Piece piece)
    {
        string name = Utils.GetPrefabName(piece.gameObject).ToLowerInvariant();
        return name.Contains("stair") || name.Contains("ladder");
    }

    /// <summary>Низ и верх лестницы: лучи сверху вниз по её коллайдерам вдоль оси с наибольшим подъёмом.</summary>
    internal static bool Endpoints(Piece piece, out Vector3 low, out Vector3 high)
    {
        low = high = Vector3.zero;
        // Masks are filled here as well, so Endpoints works even before Update has set them.
        if (s_groundMask == 0)
        {
            s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            s_groundMask = LayerMask.GetMask("piece", "terrain", "static_solid", "Default");
        }
        // Only enabled, non-trigger colliders of the piece count; with none, there are no ends.
        // Their combined bounds frame the probes.
        Collider[] colliders = piece.GetComponentsInChildren<Collider>()
            .Where(c => c.enabled && !c.isTrigger).ToArray();
        if (colliders.Length == 0) return false;
        Bounds bounds = colliders[0].bounds;
        foreach (Collider c in colliders) bounds.Encapsulate(c.bounds);

        // Оси-кандидаты: горизонтальные проекции локальных Z и X; берётся та, где подъём больше.
        float bestRise = 0;
        Vector3 bestLow = Vector3.zero, bestHigh = Vector3.zero, bestAxis = Vector3.zero;
        foreach (Vector3 candidate in new[]
                 {
                     ((Component)piece).transform.forward,
                     ((Component)piece).transform.right
                 })
        {
            Vector3 axis = new(candidate.x, 0, candidate.z);
            if (axis.sqrMagnitude < .01f) continue;
            axis.Normalize();
            // Half is the bounds' extent projected onto the axis, less a 0.15 m margin. Example:
            // extents x=1, z=2 on an axis along world z give half 1.85. Axes giving less than 0.3
            // m are skipped.
            float half = bounds.extents.x * Mathf.Abs(axis.x) +
                         bounds.extents.z * Mathf.Abs(axis.z) - .15f;
            if (half < .3f) continue;

            const int probes = 8;
            bool hadLow = false, hadHigh = false;
            Vector3 pointLow = Vector3.zero, pointHigh = Vector3.zero;
            // Nine evenly spaced probes from -half to +half start 1 m above the top of the bounds
            // and are cast down against this piece's colliders only; the lowest and highest hits
            // are kept.
            for (int i = 0; i <= probes; i++)
            {
                float offset = Mathf.Lerp(-half, half, i / (float)probes);
                Vector3 probe = new Vector3(bounds.center.x, bounds.max.y + 1f, bounds.center.z) +
                                axis * offset;
                if (!RaycastPiece(colliders, probe, bounds.size.y + 2f, out Vector3 point))
                    continue;
                if (!hadLow || point.y < pointLow.y) { pointLow = point; hadLow = true; }
                if (!hadHigh || point.y > pointHigh.y) { pointHigh = point; hadHigh = true; }
            }
            float rise = hadLow && hadHigh ? pointHigh.y - pointLow.y : 0;
            // An axis wins only with a strictly greater rise, so on a tie the forward axis is
            // kept, and a rise of 0 never wins.
            if (rise <= bestRise) continue;
            bestRise = rise;
            bestLow = pointLow;
            bestHigh = pointHigh;
            Vector3 flat = pointHigh - pointLow;
            flat.y = 0;
            // The horizontal direction from the low hit to the high hit; if the two hits are
            // nearly stacked vertically, the probe axis is used instead.
            bestAxis = flat.sqrMagnitude > .01f ? flat.normalized : axis;
        }
        // Less than 1 m of rise means no link, and Update then skips the piece.
        if (bestRise < MinRise) return false;

        // Концы связи — на полу чуть за низом и за верхом лестницы; пола нет — сам край.
        low = FloorBeyond(bestLow - bestAxis * Outward, bestLow);
        high = FloorBeyond(bestHigh + bestAxis * Outward, bestHigh);
        return true;
    }

    /// <summary>
    /// Finds the nearest hit of a downward ray among the given colliders only, ignoring the rest of
    /// the scene; returns false if none is hit within length.
    /// </summary>
    private static bool RaycastPiece(Collider[] colliders, Vector3 origin, float length,
                                     out Vector3 point)
    {
        point = Vector3.zero;
        float nearest = float.MaxValue;
        Ray ray = new(origin, Vector3.down);
        foreach (Collider c in colliders)
        {
            if (!c.Raycast(ray, out RaycastHit hit, length) || hit.distance >= nearest) continue;
            nearest = hit.distance;
            point = hit.point;
        }
        return nearest < float.MaxValue;
    }

    /// <summary>
    /// Casts down from 1 m above the edge height at the outward spot, reaching 1.2 m below the
    /// edge; returns the floor hit there, or the edge itself if nothing is hit.
    /// </summary>
    private static Vector3 FloorBeyond(Vector3 spot, Vector3 edge)
    {
        if (Physics.Raycast(new Vector3(spot.x, edge.y + 1f, spot.z), Vector3.down,
                out RaycastHit hit, 2.2f, s_groundMask, QueryTriggerInteraction.Ignore))
            return hit.point;
        return edge;
    }
}
