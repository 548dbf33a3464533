/*
 * Fills a polygon of UI points in the rectangle's local space. Assigning Points marks the vertices
 * dirty, and OnPopulateMesh rebuilds the mesh. Each point is added as a vertex with the graphic's
 * colour. The shoelace sum picks a counter-clockwise walk order. Ear clipping then cuts convex
 * corners that hold no other remaining point, until three points remain or no ear can be found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    /// <summary>UI-заливка многоугольника (зоны на карте ZoneWindow): точки в локальных координатах
    /// прямоугольника, треугольники — отрезанием «ушей», так что вогнутые зоны тоже заливаются верно.</summary>
    internal sealed class PolygonGraphic : MaskableGraphic
    {
        private List<Vector2> m_points = new List<Vector2>();

        public List<Vector2> Points
        {
            get => m_points;
            set
            {
                m_points = value ?? new List<Vector2>();
                // Marks the vertices dirty so the mesh is rebuilt from the new list.
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            int count = m_points.Count;
            // With fewer than three points the mesh stays cleared and nothing is drawn.
            if (count < 3) return;
            Color32 fill = color;
            foreach (Vector2 point in m_points)
                vh.AddVert(new Vector3(point.x, point.y, 0f), fill, Vector4.zero);

            // Обход против часовой — чтобы «ухо» было выпуклым углом.
            float area = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = m_points[i], b = m_points[(i + 1) % count];
                // This is twice the signed area. The square (0,0),(1,0),(1,1),(0,1) gives +2,
                // which means counter-clockwise.
                area += a.x * b.y - b.x * a.y;
            }
            List<int> left = new List<int>();
            // For a clockwise polygon the indices are walked in reverse. Vertex indices stay the
            // same and only the order changes.
            for (int i = 0; i < count; i++) left.Add(area >= 0f ? i : count - 1 - i);

            // Caps the outer loop at count² passes. For example, 5 points allow 25 passes.
            int guard = count * count;
            while (left.Count > 3 && guard-- > 0)
            {
                bool cut = false;
                for (int i = 0; i < left.Count; i++)
                {
                    int ia = left[(i + left.Count - 1) % left.Count], ib = left[i], ic = left[(i + 1) % left.Count];
                    Vector2 a = m_points[ia], b = m_points[ib], c = m_points[ic];
                    // A zero or negative cross product means a reflex or collinear corner, so the
                    // corner is not an ear.
                    if (Cross(a, b, c) <= 0f) continue;
                    bool empty = true;
                    foreach (int other in left)
                        if (other != ia && other != ib && other != ic && Inside(m_points[other], a, b, c)) { empty = false; break; }
                    if (!empty) continue;
                    vh.AddTriangle(ia, ib, ic);
                    // Removes the ear's tip b and rescans the shortened ring from the start.
                    left.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut) break; // самопересечение — остаток не заливаем
            }
            // The last three indices form the final triangle. After an early break more than three
            // remain, and they stay unfilled.
            if (left.Count == 3) vh.AddTriangle(left[0], left[1], left[2]);
        }

        private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        /// <summary>
        /// The edges count as inside because each test uses &gt;=.
        /// </summary>
        private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c) =>
            Cross(a, b, p) >= 0f && Cross(b, c, p) >= 0f && Cross(c, a, p) >= 0f;
    }
}
