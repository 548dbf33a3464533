/*
 * Draws a debug overlay of the navigation data around the local player as one line mesh. Update
 * shows or hides it according to the ShowNavMap setting, and rebuilds the geometry at most twice a
 * second. Each rebuild refills shared vertex, colour and index buffers through Line. The layers
 * drawn are: map nodes as small crosses, the player's recorded trails from NavTrails, jump links
 * from the map, and the remaining waypoints of every nearby VikingNpc. The buffers are then
 * uploaded into a single Mesh that uses line topology.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Карта пути глазами игрока: узлы графа рядом, тропы игрока, прыжки и оставшийся путь Викинга.
    /// </summary>
    internal static class NavMapOverlay
    {
        // Цвета: обычный узел — слабо-зеленый, узел вида 1 — голубой, клемка — желтая.
        private static readonly Color NodeSandbox = new Color(0.3f, 0.9f, 1f, 0.9f);
        private static readonly Color NodeClamp = new Color(1f, 0.9f, 0.2f, 0.9f);
        private static readonly Color TrailRestored = new Color(1f, 0.55f, 0.1f, 0.9f);
        private static readonly Color TrailJump = new Color(0.85f, 0.35f, 1f, 0.9f);
        private static readonly Color PathExecuting = new Color(1f, 1f, 1f, 0.95f);

        /// <summary>
        /// Created lazily on the first visible frame and reused afterwards; it is only deactivated
        /// when hidden, never destroyed.
        /// </summary>
        private static GameObject s_root;
        private static Mesh s_mesh;
        /// <summary>
        /// Earliest Time.time at which the next rebuild may run; it starts at 0, so the first
        /// visible frame rebuilds immediately.
        /// </summary>
        private static float s_rebuildAt;

        /// <summary>
        /// These buffers are reused by every rebuild and must stay the same length as each other,
        /// because each index points into s_vertices and s_colors.
        /// </summary>
        private static readonly List<Vector3> s_vertices = new List<Vector3>();
        private static readonly List<Color> s_colors = new List<Color>();
        private static readonly List<int> s_indices = new List<int>();
        private static readonly List<(Vector3 pos, byte kind)> s_nodes = new List<(Vector3 pos, byte kind)>();
        private static readonly List<(Vector3 a, Vector3 b)> s_segments = new List<(Vector3 a, Vector3 b)>();

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            if (Plugin.ShowNavMap == null || !Plugin.ShowNavMap.Value || player == null)
            {
                if (s_root != null)
                {
                    s_root.SetActive(false);
                }
                return;
            }

            if (s_root == null)
            {
                s_root = new GameObject("VNPC_NavMapOverlay");
                // Keeping the object across scene loads lets the same root and mesh be reused
                // after a world change.
                Object.DontDestroyOnLoad(s_root);
                s_mesh = new Mesh { name = "VNPC_NavMap" };
                s_mesh.MarkDynamic();
                s_root.AddComponent<MeshFilter>().sharedMesh = s_mesh;
                s_root.AddComponent<MeshRenderer>().sharedMaterial = DebugMaterial.Get();
            }
            s_root.SetActive(true);

            if (Time.time < s_rebuildAt)
            {
                return;
            }
            // Throttle: with the overlay visible at 60 fps, only about one frame in thirty reaches
            // Rebuild.
            s_rebuildAt = Time.time + 0.5f;

            Rebuild(player.transform.position);
        }

        private static void Rebuild(Vector3 around)
        {
            s_vertices.Clear();
            s_colors.Clear();
            s_indices.Clear();

            NavMap map = NavMap.At(around);
            s_nodes.Clear();
            // The map may be null at this position; the node list then stays empty and the node
            // layer is skipped.
            map?.CollectNodes(around, 7f, s_nodes);
            foreach ((Vector3 pos, byte kind) in s_nodes)
            {
                Color color = kind == 2 ? NodeClamp : kind == 1 ? NodeSandbox : new Color(0.3f, 1f, 0.4f, 0.6f);
                // Each node becomes a plus sign 0.2 wide, lifted 0.05 above the node position.
                Vector3 p = pos + Vector3.up * 0.05f;
                Line(p + new Vector3(-0.1f, 0f, 0f), p + new Vector3(0.1f, 0f, 0f), color);
                Line(p + new Vector3(0f, 0f, -0.1f), p + new Vector3(0f, 0f, 0.1f), color);
            }

            // Обычные ребра карты не рисуем: только тропы игрока и прыжки.
            s_segments.Clear();
            NavTrails.CollectNear(around, 40f, s_segments);
            foreach ((Vector3 a, Vector3 b) in s_segments)
            {
                // Trails are lifted 0.15 and jumps 0.1, so the layers sit at different heights
                // when they overlap.
                Line(a + Vector3.up * 0.15f, b + Vector3.up * 0.15f, TrailRestored);
            }

            s_segments.Clear();
            map?.CollectJumps(around, 15f, s_segments);
            foreach ((Vector3 a, Vector3 b) in s_segments)
            {
                Line(a + Vector3.up * 0.1f, b + Vector3.up * 0.1f, TrailJump);
            }

            // Викинг и его хвост пути.
            foreach (VikingNpc npc in VikingNpc.All)
            {
                if (npc == null || npc.MapPath.Count == 0 || Vector3.Distance(npc.transform.position, around) > 60f)
                {
                    continue;
                }
                List<Vector3> path = npc.MapPath;
                Vector3 prev = npc.transform.position + Vector3.up * 0.3f;
                // Waypoints before MapIndex are skipped. The index is clamped so that an
                // out-of-range value still draws something: with MapIndex 5 and three waypoints, i
                // starts at 2 and only the final leg is drawn.
                for (int i = Mathf.Clamp(npc.MapIndex, 0, path.Count - 1); i < path.Count; i++)
                {
                    Vector3 next = path[i] + Vector3.up * 0.3f;
                    Line(prev, next, PathExecuting);
                    prev = next;
                }
            }

            s_mesh.Clear();
            s_mesh.SetVertices(s_vertices);
            s_mesh.SetColors(s_colors);
            s_mesh.SetIndices(s_indices, MeshTopology.Lines, 0);
            s_mesh.RecalculateBounds();
            // The bounds from RecalculateBounds are replaced by a 2000-unit cube centred on the
            // player, so culling is decided by that box rather than by the lines' tight extent.
            s_mesh.bounds = new Bounds(around, Vector3.one * 2000f);
        }

        private static void Line(Vector3 a, Vector3 b, Color color)
        {
            // Each index equals the vertex count before that vertex is added, so the calls produce
            // index pairs 0-1, 2-3 and so on, as MeshTopology.Lines requires.
            s_indices.Add(s_vertices.Count);
            s_vertices.Add(a);
            s_colors.Add(color);
            s_indices.Add(s_vertices.Count);
            s_vertices.Add(b);
            s_colors.Add(color);
        }
    }
}
