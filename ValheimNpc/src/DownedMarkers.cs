/*
 * Marks downed settlers that belong to the local player, checking at most twice a second. Each
 * marker is a light beam with a point light, parented to the body, and a minimap pin. Markers are
 * keyed by the settler's network object id. Each check rebuilds the set of live ids, creates or
 * repairs markers for them, moves each pin onto its body, and then removes every marker whose id
 * was not seen. Update has to be called regularly for markers to appear or clear, and Remove is
 * the only place that destroys beams and pins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    /// Marks every downed settler owned by the local player with a beam
    /// of light above the body and a pin on the map, so a body half a
    /// home away is not found by accident or not at all.
    internal static class DownedMarkers
    {
        const float CheckSeconds = 0.5f;
        const float BeamHeight = 60f;

        static readonly Dictionary<ZDOID, Marker> s_markers = new Dictionary<ZDOID, Marker>();
        static float s_checkAt;
        static Material s_material;

        sealed class Marker
        {
            public GameObject Beam;
            public Minimap.PinData Pin;
            public VikingNpc Npc;
        }

        internal static void Update()
        {
            // Throttles the scan, so a revived or despawned settler keeps its marker for up to
            // half a second.
            if (Time.time < s_checkAt) return;
            s_checkAt = Time.time + CheckSeconds;
            var player = Player.m_localPlayer;
            // Rebuilt on every check. With no local player it stays empty, so the cleanup loop
            // below clears every marker.
            var live = new HashSet<ZDOID>();
            if (player != null)
            {
                foreach (var npc in VikingNpc.All)
                {
                    if (npc == null || !npc.NetView.IsValid() || !npc.IsOwnedBy(player) || !npc.IsDowned())
                    {
                        continue;
                    }
                    var id = npc.NetView.GetZDO().m_uid;
                    live.Add(id);
                    // Replaces the marker when none exists, when the id now maps to a different
                    // settler object, or when the beam was destroyed; Unity's null check is true
                    // for a destroyed object, for example after its parent body went away.
                    if (!s_markers.TryGetValue(id, out var marker) || marker.Npc != npc || marker.Beam == null)
                    {
                        // A stale marker for this id (another body, or a
                        // beam already destroyed) is replaced.
                        Remove(id);
                        marker = new Marker { Npc = npc, Beam = CreateBeam(npc.transform) };
                        s_markers[id] = marker;
                    }
                    if (Minimap.instance != null)
                    {
                        // The pin follows the body.
                        if (marker.Pin == null)
                        {
                            // The pin name localizes the whole string, so both the pin token and
                            // the settler's name token are translated.
                            marker.Pin = Minimap.instance.AddPin(
                                npc.transform.position, Minimap.PinType.Death, Localization.instance.Localize("$vnpc_downed_pin " + npc.GetNameToken()), false, false, 0L, default);
                        }
                        // Updated on each check, so a body that moves carries its pin along with
                        // it.
                        marker.Pin.m_pos = npc.transform.position;
                    }
                }
            }
            // The keys are copied first because Remove changes the dictionary during the loop.
            foreach (var id in new List<ZDOID>(s_markers.Keys))
            {
                if (!live.Contains(id)) Remove(id);
            }
        }

        static void Remove(ZDOID id)
        {
            if (!s_markers.TryGetValue(id, out var marker)) return;
            // Destroying the beam also destroys its child light.
            if (marker.Beam != null) Object.Destroy(marker.Beam);
            if (marker.Pin != null && Minimap.instance != null) Minimap.instance.RemovePin(marker.Pin);
            s_markers.Remove(id);
        }

        static GameObject CreateBeam(Transform parent)
        {
            var go = new GameObject("VNPC_DownedBeam");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var line = go.AddComponent<LineRenderer>();
            // One material is created lazily and shared by every beam; if neither shader is found
            // it stays null.
            if (s_material == null)
            {
                var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                s_material = shader != null ? new Material(shader) : null;
            }
            line.material = s_material;
            // Local space keeps the beam on the body as it moves, running from 0.5 to 60 above its
            // origin.
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, Vector3.up * 0.5f);
            line.SetPosition(1, Vector3.up * BeamHeight);
            line.startWidth = 0.35f;
            line.endWidth = 0.15f;
            line.startColor = new Color(1f, 0.25f, 0.15f, 0.85f);
            // The end colour has zero alpha, so the beam fades out towards the top.
            line.endColor = new Color(1f, 0.45f, 0.2f, 0f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // A light at the foot so the colour carries at dusk and
            // under a lit roof, not only against open sky.
            var lightGo = new GameObject("VNPC_DownedLight");
            lightGo.transform.SetParent(go.transform, false);
            // Placed two units up the beam with a range of 6, so it lights the ground around the
            // body.
            lightGo.transform.localPosition = Vector3.up * 2f;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.3f, 0.2f);
            light.range = 6f;
            light.intensity = 2.5f;
            return go;
        }
    }
}
