using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    internal static class NpcTerrain
    {
        private const float MaxLift = 7.5f;

        private static float GroundAt(Vector3 point)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
        }

        /// <summary>
        /// Returns false with a localisation key in problem. height is still set on a steep or
        /// water failure.
        /// </summary>
        internal static bool PickHeight(Vector3 center, float radius, out float height, out string problem)
        {
            height = GroundAt(center);
            problem = null;

            List<float> heights = new List<float>();
            // Grid with 3 m spacing, kept inside the circle. A negative radius gives no samples.
            for (float ox = -radius; ox <= radius; ox += 3f)
                for (float oz = -radius; oz <= radius; oz += 3f)
                {
                    if (ox * ox + oz * oz > radius * radius) continue;
                    Vector3 point = new Vector3(center.x + ox, center.y, center.z + oz);
                    // A sample on an unloaded heightmap fails the whole test.
                    if (Heightmap.FindHeightmap(point) == null) { problem = "$vnpc_test_failed"; return false; }
                    heights.Add(GroundAt(point));
                }
            if (heights.Count == 0) { problem = "$vnpc_test_failed"; return false; }
            heights.Sort();

            float lowest = heights[0], highest = heights[heights.Count - 1];
            // Median of the samples, kept within MaxLift of both extremes. Heights 0..10 give
            // median 5, bounds 2.5 and 7.5, so 5 stays. The spread test below keeps min at or
            // below max, since 2 × 7.5 = 15.
            height = Mathf.Clamp(heights[heights.Count / 2], highest - MaxLift, lowest + MaxLift);

            if (highest - lowest > 15f)
            {
                problem = "$vnpc_npc_spawn_steep";
                return false;
            }
            if (ZoneSystem.instance != null && height < ZoneSystem.instance.m_waterLevel + 0.6f)
            {
                problem = "$vnpc_npc_spawn_water";
                return false;
            }
            return true;
        }

        private static readonly AccessTools.FieldRef<TerrainComp, bool> s_initialized = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> s_levelDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> s_smoothDelta = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> s_modifiedHeight = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> s_modifiedPaint = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> s_paintMask = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        private static readonly AccessTools.FieldRef<TerrainComp, int> s_operations = AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        private static readonly AccessTools.FieldRef<TerrainComp, Vector3> s_lastOpPoint = AccessTools.FieldRefAccess<TerrainComp, Vector3>("m_lastOpPoint");
        private static readonly AccessTools.FieldRef<TerrainComp, float> s_lastOpRadius = AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");
        private static readonly Action<TerrainComp, bool> s_save = AccessTools.MethodDelegate<Action<TerrainComp, bool>>(
            AccessTools.Method(typeof(TerrainComp), "Save"));

        internal static void Shape(Vector3 center, float height, float flat, float ramp, Func<Vector3, bool> dirt)
        {
            List<Heightmap> maps = new List<Heightmap>();
            float outer = flat + ramp;
            // One metre beyond the ramp, so edge maps are included.
            Heightmap.FindHeightmap(center, outer + 1f, maps);

            int shaped = 0;
            foreach (Heightmap hm in maps)
            {
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                ZNetView nview = comp != null ? comp.GetComponent<ZNetView>() : null;
                if (nview == null || !nview.IsValid() || !s_initialized(comp)) continue;
                // Ownership is taken before editing so this client's Save applies.
                if (!nview.IsOwner()) nview.ClaimOwnership();

                int width = hm.m_width;
                int verts = width + 1;
                float scale = hm.m_scale;
                Vector3 hmCenter = hm.transform.position;
                float[] levelDelta = s_levelDelta(comp);
                float[] smoothDelta = s_smoothDelta(comp);
                bool[] modifiedHeight = s_modifiedHeight(comp);
                bool[] modifiedPaint = s_modifiedPaint(comp);
                Color[] paintMask = s_paintMask(comp);

                bool changed = false;
                for (int z = 0; z < verts; z++)
                    for (int x = 0; x < verts; x++)
                    {
                        int index = z * verts + x;
                        // Vertex 0 lies width/2 cells left of centre. With width 64 and scale 1, x
                        // = 0 is at −32 m.
                        float dist = Utils.DistanceXZ(
                            new Vector3(hmCenter.x + (x - width / 2) * scale, 0f, hmCenter.z + (z - width / 2) * scale),
                            center);

                        if (dist <= outer)
                        {
                            float baseH = hm.GetHeight(x, z);
                            // Strip the existing deltas to get the untouched ground, so levelDelta
                            // is rewritten rather than stacked on earlier edits.
                            float baseGround = baseH - levelDelta[index] - smoothDelta[index];
                            float k = dist <= flat ? 0f : Mathf.SmoothStep(0f, 1f, (dist - flat) / ramp);
                            // Heights are relative to the heightmap origin. k is 0 inside the flat
                            // circle, so the target is the requested height. k rises to 1 at the
                            // outer edge, where the current height is kept. With ramp 0 this
                            // branch only sees k = 0, so nothing divides by zero.
                            float target = Mathf.Lerp(height - hmCenter.y, baseH, k);
                            // A change is capped at 8 m, so much deeper ground does not reach the
                            // target.
                            levelDelta[index] = Mathf.Clamp(target - baseGround, -8f, 8f);
                            // Zeroed so that base ground plus levelDelta equals the target.
                            smoothDelta[index] = 0f;
                            modifiedHeight[index] = true;
                            changed = true;
                        }

                        if (dirt != null && index < paintMask.Length)
                        {
                            Vector3 worldV = hm.VertexMaskToWorld(x, z);
                            if (Utils.DistanceXZ(worldV, center) <= outer && dirt(worldV))
                            {
                                Color paint = Heightmap.m_paintMaskDirt;
                                // Keep the mask's existing alpha.
                                paint.a = paintMask[index].a;
                                paintMask[index] = paint;
                                modifiedPaint[index] = true;
                                changed = true;
                            }
                        }
                    }

                if (!changed) continue;

                ref int operations = ref s_operations(comp);
                operations++;
                s_lastOpPoint(comp) = center;
                s_lastOpRadius(comp) = outer;
                s_save(comp, false);
                hm.Poke(0, false);
                shaped++;
            }

            if (ClutterSystem.instance != null)
                ClutterSystem.instance.ResetGrass(center, outer);

            Plugin.Log.LogInfo($"Чужое поселение: земля выровнена на высоте {height:0.0} (круг {flat:0} м, откос {ramp:0} м), участков {shaped}");
        }
    }
}
