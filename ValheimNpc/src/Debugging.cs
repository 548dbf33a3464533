/*
 * Provides debug visuals for the mod's navigation memory, plus a console cheat that sends bounty
 * hunters. MemoryMapOverlay and MemoryMiniMap each do their work from a static Update call and
 * stay hidden unless SmartNavigation and the ShowMemoryMap setting are on. Both read obstacle
 * cells and stair links from NavMemory; the minimap also reads trodden cells and hired vikings'
 * routes. The overlay rebuilds a world-space quad mesh on a timer and draws stair paths through a
 * LinePool, while the minimap rasterizes the same data into a 256-pixel texture on a HUD panel.
 * DebugMaterial supplies one shared see-through material to the overlay mesh and the pooled lines,
 * and WorldText builds labels with its own depth-ignoring font material.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ValheimNpc;

internal class BountyCommand : ConsoleCommand
{
    public override string Name => "vnpc_bounty";
    public override string Help => "- send bounty hunters after you right now (Valheim NPC)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The guard stops the command before SendBounty is called when no local player exists,
        // such as at the main menu.
        if (Player.m_localPlayer == null) return;
        // The result is localized here because SendBounty can return a bare $ token.
        Console.instance.Print(Localization.instance.Localize(TestTools.SendBounty()));
    }
}

internal static class DebugMaterial
{
    /// <summary>
    /// Stays null when neither shader is found; Get then returns null and MemoryMapOverlay stays
    /// hidden.
    /// </summary>
    private static Material? s_material;

    // Shared unlit translucent material; lines & WorldText render through it.
    // Created once and kept.
    public static Material? Get()
    {
        if (s_material == null)
        {
            // Internal-Colored draws vertex colors unlit, so mesh colors and LineRenderer colors
            // show as set; the settings below make it translucent, double-sided and drawn through
            // walls.
            Shader? shader = Shader.Find("Hidden/Internal-Colored");
            if (shader != null)
            {
                // HideAndDontSave keeps the material out of the hierarchy and out of unused-asset
                // unloads, so the cached reference stays usable.
                s_material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                s_material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                s_material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                s_material.SetInt("_Cull", (int)CullMode.Off);
                s_material.SetInt("_ZWrite", 0);
                s_material.SetInt("_ZTest", (int)CompareFunction.Always); // see through walls
                // Queue 4000 is the Overlay queue, so this draws after regular geometry;
                // WorldText's labels use 4001 to land on top of it.
                s_material.renderQueue = 4000;
            }
            else
            {
                // None of the blend, cull or depth settings are applied to this fallback, so it
                // keeps whatever that shader defines.
                shader = Shader.Find("Sprites/Default");
                if (shader != null) s_material = new Material(shader);
            }
        }
        return s_material;
    }
}

// A reusable pool of world-space LineRenderers; each debug renderer begins,
// draws its lines, and ends every frame; unused ones just go inactive.
internal sealed class LinePool
{
    private readonly string m_name;
    private readonly List<LineRenderer> m_lines = new List<LineRenderer>();
    private GameObject? m_root;
    /// <summary>
    /// Counts lines claimed since Begin; entries from m_used onward are spare and End hides them.
    /// </summary>
    private int m_used;

    public LinePool(string name)
    {
        m_name = name;
    }

    /// <summary>
    /// Per frame the order is Begin, any number of Line or Polyline calls, then End.
    /// </summary>
    public void Begin()
    {
        m_used = 0;
    }

    public void Line(Vector3 a, Vector3 b, Color color, float width)
    {
        LineRenderer line = Next(color, width);
        line.positionCount = 2;
        line.SetPosition(0, a);
        line.SetPosition(1, b);
    }

    // A multi-point line (e.g. a smoothed stair path) in one drawcall.
    public void Polyline(List<Vector3> points, Color color, float width, Vector3 lift)
    {
        // Null or single-point lists draw nothing and claim no pooled line.
        if (points == null || points.Count < 2) return;
        LineRenderer line = Next(color, width);
        line.positionCount = points.Count;
        // lift is added to every point, so a path is raised without copying the caller's list.
        for (int i = 0; i < points.Count; i++) line.SetPosition(i, points[i] + lift);
    }

    public void End()
    {
        // Example: 5 lines drawn last frame and 3 this frame leave m_used at 3, so entries 3 and 4
        // are hidden; the activeSelf check skips ones already hidden.
        for (int i = m_used; i < m_lines.Count; i++)
        {
            if (m_lines[i] != null && m_lines[i].gameObject.activeSelf) m_lines[i].gameObject.SetActive(false);
        }
    }

    public void Clear()
    {
        // With nothing drawn between Begin and End, every pooled line is hidden while the objects
        // are kept for reuse.
        Begin();
        End();
    }

    // Returns the next pooled line, configured and visible.
    private LineRenderer Next(Color color, float width)
    {
        // Unity's null check is also true once the root has been destroyed; its child lines went
        // with it, so the stale list is emptied and refilled.
        if (m_root == null)
        {
            // Root object is created on first use.
            m_root = new GameObject(m_name);
            m_lines.Clear();
        }

        // The pool only grows: a new child line is made only when every existing one is already
        // claimed since Begin.
        if (m_used >= m_lines.Count)
        {
            GameObject lineGo = new GameObject("Line");
            lineGo.transform.SetParent(m_root.transform, false);
            LineRenderer line = lineGo.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // The ! relies on DebugMaterial having found a shader; MemoryMapOverlay checks Get for
            // null before drawing any lines.
            line.material = DebugMaterial.Get()!;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 1;
            m_lines.Add(line);
        }

        LineRenderer used = m_lines[m_used++];
        used.gameObject.SetActive(true);
        // Width and color are set on every claim because a reused line still carries its previous
        // settings.
        used.widthMultiplier = width;
        used.startColor = used.endColor = color;
        return used;
    }
}

internal static class MemoryMapOverlay
{
    private static readonly Color Suspect = new Color(1f, 0.85f, 0.2f, 0.55f);
    private static readonly Color Blocked = new Color(1f, 0.2f, 0.15f, 0.8f);
    private static readonly Color StairColor = new Color(0.3f, 1f, 0.9f);

    /// <summary>
    /// Radius and HeightRange bound the obstacle query around the player; Half is half a cell
    /// quad's side, giving 0.44 m squares.
    /// </summary>
    private const float Radius = 30f;
    private const float HeightRange = 6f;
    private const float RebuildSeconds = 0.5f;
    private const float Half = 0.22f;

    private static GameObject? s_root;
    private static Mesh? s_mesh;
    private static float s_nextBuild;
    private static readonly List<(Vector3 position, float score)> s_cells = new List<(Vector3, float)>();
    private static readonly List<Vector3> s_vertices = new List<Vector3>();
    private static readonly List<Color> s_colors = new List<Color>();
    private static readonly List<int> s_triangles = new List<int>();
    private static readonly LinePool s_stairs = new LinePool("VNPC_MemoryStairs");

    /// <summary>
    /// The minimap checks this too, so both views switch together; a null ShowMemoryMap counts as
    /// off.
    /// </summary>
    public static bool Enabled =>
        SmartNavigation.Enabled && Plugin.ShowMemoryMap != null && Plugin.ShowMemoryMap.Value;

    // Rebuilds the local memory mesh periodically and keeps it hidden outside the mode.
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        if (!Enabled || player == null || DebugMaterial.Get() == null)
        {
            // Hiding runs only on the change from visible, so while off each frame costs just
            // these checks; stair lines are cleared with it.
            if (s_root != null && s_root.activeSelf)
            {
                s_root.SetActive(false);
                s_stairs.Clear();  // don't leave stale stair marks behind
            }
            return;
        }

        Vector3 origin = player.transform.position;
        if (s_root == null)
        {
            s_root = new GameObject("VNPC_MemoryMap");
            // 32-bit indices lift the 65,535-vertex limit; at four vertices per cell, more than
            // 16,383 cells would overflow 16-bit indices.
            s_mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            s_root.AddComponent<MeshFilter>().sharedMesh = s_mesh;
            Renderer r = s_root.AddComponent<MeshRenderer>();
            r.sharedMaterial = DebugMaterial.Get();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        s_root.SetActive(true);

        // The mesh is rebuilt at most every 0.5 s around the player's position at that moment, so
        // it can trail movement; stair lines below refresh every frame.
        if (Time.time >= s_nextBuild)
        {
            s_nextBuild = Time.time + RebuildSeconds;
            Build(origin);
        }

        // Stair links as one smoothed path per flight.
        s_stairs.Begin();
        foreach (NavMemory.Link l in NavMemory.Links)
        {
            // Links are filtered by their First point only, so a flight starting 40 m or more away
            // horizontally is skipped whole.
            if (Utils.DistanceXZ(l.First, origin) >= 40f) continue;
            s_stairs.Polyline(l.Points, StairColor, 0.07f, Vector3.up * 0.2f);
        }
        s_stairs.End();
    }

    private static void Build(Vector3 center)
    {
        // s_cells is passed to NavMemory to fill; the vertex, color and triangle lists are reused
        // so rebuilds do not allocate new lists.
        NavMemory.CollectObstacles(center, Radius, HeightRange, s_cells);

        s_vertices.Clear();
        s_colors.Clear();
        s_triangles.Clear();
        foreach ((Vector3 position, float score) in s_cells)
        {
            // Scores at or above BlockedScore draw red, lower ones amber.
            Color color = score >= NavMemory.BlockedScore ? Blocked : Suspect;
            // Example: a cell at (10, 5, 4) gives corners from (9.78, 5.3, 3.78) to (10.22, 5.3,
            // 4.22), raised 0.3 m off the cell height.
            float y = position.y + 0.3f;
            int v = s_vertices.Count;
            s_vertices.Add(new Vector3(position.x - Half, y, position.z - Half));
            s_vertices.Add(new Vector3(position.x - Half, y, position.z + Half));
            s_vertices.Add(new Vector3(position.x + Half, y, position.z + Half));
            s_vertices.Add(new Vector3(position.x + Half, y, position.z - Half));
            for (int i = 0; i < 4; i++) s_colors.Add(color);
            // Triangles 0-1-2 and 0-2-3 cover the quad; DebugMaterial turns culling off, so it
            // shows from above and below.
            s_triangles.Add(v);     s_triangles.Add(v + 1); s_triangles.Add(v + 2);
            s_triangles.Add(v);     s_triangles.Add(v + 2); s_triangles.Add(v + 3);
        }
        // s_mesh is set here because Update creates it with s_root before the first Build.
        s_mesh!.Clear();
        s_mesh.SetVertices(s_vertices);
        s_mesh.SetColors(s_colors);
        s_mesh.SetTriangles(s_triangles, 0);
        // Bounds must follow the new vertices, or the mesh can be culled while on screen.
        s_mesh.RecalculateBounds();
    }
}

// A simple legacy TextMesh label.
internal static class WorldText
{
    private static Material? s_material; // shared font material that ignores depth

    // Creates a label as a child of parent.
    public static TextMesh Create(Transform parent, float size)
    {
        GameObject go = new GameObject("Text");
        go.transform.SetParent(parent, false);
        TextMesh text = go.AddComponent<TextMesh>();
        // Jotunn's GUI font is used when available, otherwise Unity's built-in legacy font.
        Font? font = GUIManager.Instance?.AveriaSerifBold;
        text.font = font != null ? font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 64;        // high-res rasterization
        text.characterSize = size; // scales the quad
        text.anchor = TextAnchor.LowerCenter;
        text.alignment = TextAlignment.Center;
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        // The material is made once from the first label's font and then shared by every later
        // label, even one that falls back to a different font.
        if (s_material == null && text.font != null)
        {
            // Font's own material, with GUI z-testing set to Always so the
            // label draws through geometry.
            s_material = new Material(text.font.material) { renderQueue = 4001 };
            s_material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        }
        if (s_material != null) renderer.sharedMaterial = s_material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return text;
    }
}

internal static class MemoryMiniMap
{
    /// <summary>
    /// Size is the texture width in pixels and Meters the world width it shows: 256 / 64 = 4 pixels
    /// per meter, 32 m each side of the player.
    /// </summary>
    private const int Size = 256;
    private const float Meters = 64f;
    private const float RefreshSeconds = 0.25f;
    private static readonly Color32 Background = new Color32(12, 12, 16, 180);
    private static readonly Color32 Edge = new Color32(200, 170, 110, 255);
    private static readonly Color32 Blocked = new Color32(235, 55, 45, 255);
    private static readonly Color32 Suspect = new Color32(240, 210, 60, 255);
    private static readonly Color32 Stairs = new Color32(80, 255, 230, 255);
    private static readonly Color32 VikingDot = new Color32(90, 255, 90, 255);
    private static readonly Color32 VikingRoute = new Color32(170, 255, 170, 255);
    private static readonly Color32 PlayerDot = new Color32(255, 255, 255, 255);

    /// <summary>
    /// Passed as the height range of the NavMemory queries so only cells near the player's level
    /// appear; stair links are drawn regardless.
    /// </summary>
    private const float LevelRange = 2.5f;

    private static GameObject? s_panel;
    private static Texture2D? s_texture;
    private static Color32[]? s_pixels;
    private static float s_nextDraw;
    private static Vector3 s_center;
    private static readonly List<(Vector3 position, float score)> s_obstacles = new List<(Vector3, float)>();
    private static readonly List<(Vector3 position, float trust)> s_trodden = new List<(Vector3, float)>();
    private static readonly List<Vector3> s_route = new List<Vector3>();

    // Shows the panel while the memory map is on and redraws it periodically.
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        // Besides the map toggle, the panel hides while the user hides the HUD or the large map is
        // open.
        if (!MemoryMapOverlay.Enabled || player == null || GUIManager.CustomGUIBack == null || Hud.instance == null
            || Hud.IsUserHidden() || Minimap.IsOpen())
        {
            if (s_panel != null && s_panel.activeSelf) s_panel.SetActive(false);
            return;
        }

        Ensure();
        s_panel!.SetActive(true);
        // Between redraws the panel stays visible with the texture's last image.
        if (Time.time < s_nextDraw) return;
        s_nextDraw = Time.time + RefreshSeconds;
        Draw(player);
    }

    private static void Ensure()
    {
        if (s_panel != null) return;
        s_panel = new GameObject("VNPC_MemoryMiniMap", typeof(RectTransform), typeof(RawImage));
        s_panel.transform.SetParent(GUIManager.CustomGUIBack.transform, false);
        RectTransform rect = (RectTransform)s_panel.transform;
        // Anchor and pivot at the top-right corner, so the offset places the panel 20 px from the
        // right edge and 250 px down.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-20f, -250f); // below the vanilla minimap
        rect.sizeDelta = new Vector2(Size, Size);

        // Point filtering keeps each pixel a hard square at panel size.
        s_texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        s_pixels = new Color32[Size * Size];
        RawImage image = s_panel.GetComponent<RawImage>();
        image.texture = s_texture;
        image.raycastTarget = false;

        // Title sits 22 px above the panel's top edge, the legend 34 px below its bottom, both
        // stretched to the panel's width.
        AddText(rect, "$vnpc_minimap_title", 16, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 22f));
        AddText(rect, "$vnpc_minimap_legend", 12, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, -34f));
    }

    private static void AddText(RectTransform parent, string token, int size, Vector2 anchorMin, Vector2 anchorMax,
        Vector2 offset)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Outline));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = new Vector2(0.5f, 0.5f);
        // With stretched horizontal anchors sizeDelta.x adds 40 px to the parent width; height is
        // three times the font size, so 16 gives 48 px.
        rect.anchoredPosition = offset; rect.sizeDelta = new Vector2(40f, size * 3f);
        Text text = go.GetComponent<Text>();
        text.font = GUIManager.Instance.AveriaSerifBold;
        text.fontSize = size;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = new Color(1f, 0.9f, 0.7f);
        text.raycastTarget = false;
        text.text = Localization.instance.Localize(token);
        go.GetComponent<Outline>().effectColor = Color.black;
    }

    private static void Draw(Player player)
    {
        s_center = player.transform.position;
        Vector3 forward;
        // Each draw starts from a cleared buffer and later steps overwrite earlier pixels, so the
        // order below sets priority: trodden, obstacles, stairs, vikings, facing tick, player dot,
        // border.
        for (int i = 0; i < s_pixels!.Length; i++) s_pixels[i] = Background;

        // Trodden cells of the current level, the brighter with trust.
        NavMemory.CollectTrodden(s_center, 48f, LevelRange, s_trodden);
        foreach ((Vector3 position, float trust) in s_trodden)
        {
            // Trust is capped at 10: trust 10 gives t = 180 and color (126, 144, 180); trust 0
            // gives t = 60.
            byte t = (byte)(60f + Mathf.Min(trust, 10f) * 12f);
            Dot(position, new Color32((byte)(t * 0.7f), (byte)(t * 0.8f), t, 255), 1);
        }

        // Memory obstacles in the same horizontal level: red blocked, amber suspect.
        NavMemory.CollectObstacles(s_center, 48f, LevelRange, s_obstacles);
        // The 48 m query reaches past the 32 m the map shows; off-texture cells are clipped per
        // pixel in Dot.
        foreach ((Vector3 position, float score) in s_obstacles)
            Dot(position, score >= NavMemory.BlockedScore ? Blocked : Suspect, 1);

        // Learned stairs, every flight, whole path (multi-level spanning).
        foreach (NavMemory.Link l in NavMemory.Links)
            for (int i = 1; i < l.Points.Count; i++) Line(l.Points[i - 1], l.Points[i], Stairs);

        foreach (VikingNpc viking in VikingNpc.All)
        {
            // Only valid, hired vikings owned by this player within 64 m horizontally are drawn;
            // route segments past the edge are clipped.
            if (viking == null || !viking.NetView.IsValid() || !viking.IsHired() || !viking.IsOwnedBy(player)) continue;
            if (Utils.DistanceXZ(viking.transform.position, s_center) > Meters) continue;
            viking.CollectRoute(s_route);
            for (int i = 1; i < s_route.Count; i++) Line(s_route[i - 1], s_route[i], VikingRoute);
            // Vikings draw as a green dot too; color distinguishes them from the
            // white player dot (which comes later, so it always wins its pixel).
            Dot(viking.transform.position, VikingDot, 2);
        }
        forward = player.transform.forward;
        // Facing is flattened to the ground and scaled to 3 m, a 12-pixel tick at 4 pixels per
        // meter.
        Line(s_center, s_center + new Vector3(forward.x, 0f, forward.z).normalized * 3f, PlayerDot);
        Dot(s_center, PlayerDot, 2);

        for (int i = 0; i < Size; i++)
        {
            // 65280 is (Size - 1) * Size, the start of the last row, so each pass writes one pixel
            // of the first and last rows and first and last columns.
            s_pixels[i] = s_pixels[65280 + i] = s_pixels[i * Size] = s_pixels[i * Size + Size - 1] = Edge;
        }
        s_texture!.SetPixels32(s_pixels);
        // Apply uploads the buffer to the GPU; false skips mipmaps, which this texture has none
        // of.
        s_texture.Apply(false);
    }

    /// <summary>
    /// The player sits at pixel (128, 128); a point 10 m along +x and 5 m along +z maps to (168,
    /// 148). Dot and Line clip each pixel themselves rather than using the returned flag.
    /// </summary>
    private static bool ToPixel(Vector3 point, out int x, out int y)
    {
        float scale = Size / Meters;
        x = Mathf.RoundToInt((point.x - s_center.x) * scale + Size * 0.5f);
        y = Mathf.RoundToInt((point.z - s_center.z) * scale + Size * 0.5f);
        return x >= 0 && x < Size && y >= 0 && y < Size;
    }

    /// <summary>
    /// Fills a square 2r + 1 pixels wide, 3x3 for radius 1 and 5x5 for radius 2, skipping pixels
    /// outside the texture.
    /// </summary>
    private static void Dot(Vector3 point, Color32 color, int radius)
    {
        ToPixel(point, out int x, out int y);
        for (int yy = y - radius; yy <= y + radius; yy++)
            for (int xx = x - radius; xx <= x + radius; xx++)
                if (xx >= 0 && xx < Size && yy >= 0 && yy < Size) s_pixels![yy * Size + xx] = color;
    }

    private static void Line(Vector3 a, Vector3 b, Color32 color)
    {
        ToPixel(a, out int x0, out int y0);
        ToPixel(b, out int x1, out int y1);
        // Bresenham line; segments spanning more than 512 pixels on either axis are skipped, which
        // bounds the loop for far-off endpoints.
        int dx = Mathf.Abs(x1 - x0), dy = Mathf.Abs(y1 - y0); if (dx > Size * 2 || dy > Size * 2) return;
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx - dy;
        while (true)
        {
            // Only in-bounds steps are plotted, so a line crossing the edge still draws its
            // visible part.
            if (x0 >= 0 && x0 < Size && y0 >= 0 && y0 < Size) s_pixels![y0 * Size + x0] = color;
            if (x0 == x1 && y0 == y1) break;
            int e2 = err * 2;
            // err tracks the distance from the ideal line; when both tests pass the step is
            // diagonal.
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }
}
