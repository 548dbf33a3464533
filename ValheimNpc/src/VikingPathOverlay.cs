/*
 * Draws a debug overlay for the local player's hired Vikings within 40 m: a coloured line from the
 * points each one reports, a floating label above it, and its sense rays. It also draws the
 * player's own trail and the navigation links that start nearby. Each Update call refreshes all of
 * it. When the overlay is off, or the player, camera or debug material is missing, everything is
 * torn down. Markers are kept per Viking, created on first need, hidden when out of range and
 * destroyed once the Viking is gone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    internal static class VikingPathOverlay
    {
        private const float Range = 40f;

        /// <summary>
        /// Requires both smart navigation and the ShowPaths setting, so toggling alone may leave it
        /// off.
        /// </summary>
        public static bool Enabled =>
            SmartNavigation.Enabled && Plugin.ShowPaths != null && Plugin.ShowPaths.Value;

        public static void Toggle()
        {
            // Only flips the setting; the next Update draws or clears accordingly.
            Plugin.ShowPaths.Value = !Plugin.ShowPaths.Value;
        }

        public static void Update()
        {
            if (!Enabled)
            {
                Clear();
                return;
            }

            Player local = Player.m_localPlayer;
            Camera eye = Utils.GetMainCamera();
            if (local == null || eye == null || DebugMaterial.Get() == null)
            {
                Clear();
                return;
            }

            // If the root was destroyed, its child markers went with it, so the stale dictionary
            // entries are dropped.
            if (s_worldRoot == null)
            {
                s_worldRoot = new GameObject("VNPC_PathOverlay");
                s_markers.Clear();
            }

            // ToList takes a snapshot so entries can be removed while iterating; npc == null also
            // catches destroyed Unity objects.
            foreach (VikingNpc gone in s_markers.Keys.Where(npc => npc == null || !npc.NetView.IsValid()).ToList())
            {
                Destroy(s_markers[gone]);
                s_markers.Remove(gone);
            }

            // Sense rays and polylines are drawn only between Begin and End on each pass.
            s_rays.Begin();

            foreach (VikingNpc npc in VikingNpc.All)
            {
                if (npc == null || !npc.NetView.IsValid()) continue;

                bool nearby = npc.IsHired() && npc.IsOwnedBy(local) &&
                              Vector3.Distance(npc.transform.position, local.transform.position) < Range;
                if (nearby) npc.DrawSenses(s_rays);

                if (!s_markers.TryGetValue(npc, out Marker marker))
                {
                    // Markers are created only for nearby Vikings. A far one keeps its marker
                    // hidden and reuses it on return.
                    if (!nearby) continue;
                    marker = Create();
                    s_markers[npc] = marker;
                }

                if (!nearby)
                {
                    marker.Line.gameObject.SetActive(false);
                    marker.Label.gameObject.SetActive(false);
                    continue;
                }

                // s_points is a shared buffer that GetDebugView refills for each Viking, along
                // with the label text and colour.
                string line = npc.GetDebugView(s_points, out Color colour);

                // A LineRenderer needs two points; with fewer, the line is hidden.
                marker.Line.gameObject.SetActive(s_points.Count >= 2);
                if (s_points.Count >= 2)
                {
                    marker.Line.positionCount = s_points.Count;
                    marker.Line.SetPositions(s_points.ToArray());
                    marker.Line.startColor = marker.Line.endColor = colour;
                }

                marker.Label.gameObject.SetActive(true);
                marker.Label.transform.position = npc.transform.position + Vector3.up * 2.3f;
                // Copying the camera's rotation keeps the label facing the viewer.
                marker.Label.transform.rotation = eye.transform.rotation;
                marker.Label.text = Localization.instance.Localize(line);
                marker.Label.color = colour;
            }

            // The white trail is the local player's; a link is drawn when its first point lies
            // within Range, raised slightly to avoid ground clipping.
            s_rays.Polyline(NavMemory.TrailOf(local), new Color(1f, 1f, 1f, 0.8f), 0.03f, Vector3.up * 0.1f);
            foreach (NavMemory.Link nearLink in NavMemory.Links)
            {
                if (Utils.DistanceXZ(nearLink.First, local.transform.position) < Range)
                    s_rays.Polyline(nearLink.Points, new Color(0.3f, 1f, 0.9f), 0.06f, Vector3.up * 0.2f);
            }
            s_rays.End();
        }

        private static Marker Create()
        {
            var lineObject = new GameObject("Path");
            lineObject.transform.SetParent(s_worldRoot.transform, false);
            var line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.widthMultiplier = 0.06f;
            line.numCapVertices = 2;
            line.material = DebugMaterial.Get();
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            return new Marker { Line = line, Label = WorldText.Create(s_worldRoot.transform, 0.035f) };
        }

        private static void Destroy(Marker marker)
        {
            if (marker.Line != null) Object.Destroy(marker.Line.gameObject);
            if (marker.Label != null) Object.Destroy(marker.Label.gameObject);
        }

        /// <summary>
        /// Destroys every marker but keeps the root object for reuse.
        /// </summary>
        private static void Clear()
        {
            s_rays.Clear();
            foreach (Marker marker in s_markers.Values) Destroy(marker);
            s_markers.Clear();
        }

        private sealed class Marker
        {
            public LineRenderer Line;
            public TextMesh Label;
        }

        private static GameObject s_worldRoot;
        private static readonly Dictionary<VikingNpc, Marker> s_markers = new Dictionary<VikingNpc, Marker>();
        private static readonly List<Vector3> s_points = new List<Vector3>();
        private static readonly LinePool s_rays = new LinePool("VNPC_SenseRays");
    }
}
