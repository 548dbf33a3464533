/*
 * Runs a top-down zone editor for one settlement banner. Open copies the banner's zones into a
 * local list and builds the panel. Update, called each frame while the window is open, closes it
 * when the player strays, reads mouse and keys, re-renders the camera image at most every half
 * second, and rebuilds the marker overlay whenever a dirty flag is set. All state lives in static
 * fields, so only one window exists at a time. Input goes from screen point to map-local pixels to
 * world X/Z meters. Every added or erased zone serializes the whole list and sends it through the
 * banner's net view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNpc;

// Die Zonenkarte: von oben gesehen — das Siedlungsbanner in der Mitte, um es herum die gezeichneten Gebiete.
// Werkzeuge Polygon (mit Einrasten an Punkten und Kanten der anderen Gebiete), Rechteck, Ausradieren; daneben die Gebietsarten und
// gefundene Samen. Die Ansicht zeigt das letzte Kamerabild — jede Änderung erneuert sofort die Markierungen.

internal static class ZoneWindow
{
    /// <summary>
    /// View is the side of the square map and of the overlay in pixels, so every local coordinate
    /// lies within ±360. Grid is the fallback snapping step in meters.
    /// </summary>
    private const float Width = 1180f, Height = 800f, View = 720f, Grid = 0.5f;
    /// <summary>
    /// Caps on stored zones and on vertices per polygon. Clicks beyond MaxPoints are ignored
    /// without a message, while AddZone reports a full list.
    /// </summary>
    private const int MaxZones = 64, MaxPoints = 64;

    private static GameObject? s_panel;
    private static SettlementBanner? s_banner;
    /// <summary>
    /// Working copy of the banner's zones, made by Copy in Open. Edits change this list and then go
    /// out whole through Save.
    /// </summary>
    private static List<SettlementZones.Zone> s_zones = new();
    /// <summary>
    /// Vertices of the polygon being drawn, in world X/Z meters. Empty means no polygon is in
    /// progress.
    /// </summary>
    private static readonly List<Vector2> s_drawing = new();
    private enum Mode { Polygon, Rect, Erase }
    private static Mode s_mode = Mode.Polygon;
    private static SettlementZones.ZoneType s_type = SettlementZones.ZoneType.NoTrees;
    /// <summary>
    /// Kept across openings because the field is static, so the last picked crop seed stays
    /// selected the next time the window opens.
    /// </summary>
    private static string s_seed = "";
    private static bool s_magnet = true;
    private static Vector2 s_lastCursor = new(float.NaN, float.NaN);

    /// <summary>
    /// Caches icon lookups per seed, including null results, so the farm-seed list is scanned only
    /// once per seed.
    /// </summary>
    private static readonly Dictionary<string, Sprite?> s_seedIcons = new();

    private static RectTransform? s_view, s_overlay, s_tools;
    private static Camera? s_camera;
    private static RenderTexture? s_texture;
    private static Text? s_hint;
    /// <summary>
    /// Time.time at which the next top-down render is due. Zero forces a render on the next Update.
    /// </summary>
    private static float s_renderAt;

    // Kartenstand: Mitte in der Welt und Größe (halbe Kantenlänge des gezeigten Ausschnitts in Metern)
    private static Vector3 s_center;
    private static float s_size;
    private static bool s_rectDragging;
    /// <summary>
    /// World point where the rectangle drag started, already snapped.
    /// </summary>
    private static Vector2 s_rectStart;

    // rechte Maustaste: kurz gedrückt schließt sie das Polygon, mit Bewegung verschiebt sie; die mittlere verschiebt immer
    private static bool s_rightDown, s_panning;
    private static Vector2 s_panFrom;
    /// <summary>
    /// Map centre at the moment the pan began. Dragging offsets from this, not from the current
    /// centre, so the movement does not pile up frame by frame.
    /// </summary>
    private static Vector3 s_panCenter;

    /// <summary>
    /// Set by any change that moves or alters markers. Update clears it and rebuilds the overlay
    /// once, however many changes happened that frame.
    /// </summary>
    private static bool s_overlayDirty;

    public static bool IsOpen => s_panel != null;
    public static bool IsDrawing => s_drawing.Count > 0 || s_rectDragging;

    /// <summary>
    /// Drops an unfinished polygon or rectangle without saving anything. Zones already saved stay
    /// in place.
    /// </summary>
    public static void CancelDrawing()
    {
        s_drawing.Clear();
        s_rectDragging = false;
        s_overlayDirty = true;
    }

    /// <summary>
    /// Closes any previous window first, so an open window for another banner is replaced. Returns
    /// with nothing built if the banner's net view is invalid or the front GUI canvas is missing.
    /// </summary>
    public static void Open(SettlementBanner banner)
    {
        Close();
        if (banner == null || banner.NetView == null || !banner.NetView.IsValid() || GUIManager.CustomGUIFront == null)
            return;
        VikingDialog.Close();
        s_banner = banner;
        var zone = banner.NetView.GetZDO();
        // Copies each zone with its own point list, so drawing and erasing change only this
        // window's list until Save sends it.
        s_zones = SettlementZones.Of(zone).Select(Copy).ToList();
        s_drawing.Clear();
        s_rectDragging = false;
        s_center = banner.transform.position;
        // Starts with the settlement radius plus an 8 m margin. With a radius of 32 the map spans
        // 80 m, giving 720 / 80 = 9 pixels per meter.
        s_size = Settlements.RadiusOf(zone) + 8f;
        // Falls back to the first farm seed, or to an empty string if there is none, so a crop
        // zone has a seed once one exists.
        if (s_seed.Length == 0)
            s_seed = VikingNpc.FarmSeeds().Select(entry => entry.seed).FirstOrDefault() ?? "";

        s_panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
        var gp = s_panel.transform;
        VikingUi.ApplyScale(gp, Height);

        VikingUi.Label(gp, Settlements.NameOf(zone) + " — $vnpc_zones_title", new Vector2(0f, -20f), new Vector2(1100f, 34f),
            24, VikingUi.Orange, TextAnchor.MiddleCenter, true);

        // The map sits left of centre. The tools column starts 20 px past the map's right edge:
        // -200 + 360 + 20 + 190 = 370.
        const float left = -200f;
        s_view = VikingUi.Rect(gp, "ZoneView", new Vector2(left, -60f), new Vector2(View, View));
        var raw = s_view.gameObject.AddComponent<RawImage>();
        raw.color = Color.white;
        // Clips the camera image and every marker to the 720 px square, so lines that run past the
        // map edge are cut off.
        s_view.gameObject.AddComponent<RectMask2D>();

        // A separate child for markers, centred on the map, so clearing it during redraws leaves
        // the RawImage with the camera picture untouched.
        var overlay = new GameObject("Overlay", typeof(RectTransform));
        s_overlay = overlay.GetComponent<RectTransform>();
        s_overlay.SetParent(s_view, false);
        s_overlay.anchorMin = s_overlay.anchorMax = new Vector2(0.5f, 0.5f);
        s_overlay.pivot = new Vector2(0.5f, 0.5f);
        s_overlay.sizeDelta = new Vector2(View, View);

        const float rightWidth = 380f;
        var rightX = left + View / 2f + 20f + rightWidth / 2f;
        s_tools = VikingUi.Rect(gp, "Tools", new Vector2(rightX, -60f), new Vector2(rightWidth, 660f));
        s_hint = VikingUi.Label(gp, "", new Vector2(rightX, -710f), new Vector2(rightWidth, 70f), 13, VikingUi.Beige, TextAnchor.UpperLeft);
        VikingUi.WideButton(gp, "$vnpc_trade_close", new Vector2(rightX, -730f), 220f, 42f, true, Close);
        BuildTools();

        s_overlayDirty = true;
        // Forces the first render on the next Update instead of waiting half a second.
        s_renderAt = 0f;
        GUIManager.BlockInput(true);
    }

    /// <summary>
    /// Safe to call when nothing is open. Input blocking is released only if a panel existed, and
    /// the off-screen camera is destroyed with the window.
    /// </summary>
    public static void Close()
    {
        if (s_panel != null)
        {
            UnityEngine.Object.Destroy(s_panel);
            s_panel = null;
            GUIManager.BlockInput(false);
        }
        if (s_camera != null)
        {
            UnityEngine.Object.Destroy(s_camera.gameObject);
            s_camera = null;
        }
        s_banner = null;
        s_drawing.Clear();
        s_rectDragging = false;
    }

    /// <summary>
    /// Gives each zone a new point list and recomputes its bounds, so the copy shares no points
    /// list with the source zone.
    /// </summary>
    private static SettlementZones.Zone Copy(SettlementZones.Zone zone)
    {
        var copy = new SettlementZones.Zone { Type = zone.Type, Seed = zone.Seed, Points = new List<Vector2>(zone.Points) };
        copy.UpdateBounds();
        return copy;
    }

    // ---------- Werkzeugleiste ----------

    private static void BuildTools()
    {
        // The whole toolbar is rebuilt on every pick, so the highlighted button always matches the
        // current kind, tool and snap state.
        VikingUi.Clear(s_tools!);
        var width = s_tools!.sizeDelta.x;
        var y = 0f;

        VikingUi.Label(s_tools, "$vnpc_zones_kind", new Vector2(0f, y), new Vector2(width, 22f), 16, VikingUi.Orange, TextAnchor.MiddleLeft, true);
        y -= 30f;
        // The first kind is always the tree-free zone. Each farm seed adds one crop kind,
        // highlighted only when both the crop type and that seed are selected.
        var kinds = new List<(Sprite? icon, string caption, bool active, Action pick)>
        {
            (VikingUi.Icon("PineCone|BeechSeeds"), "$vnpc_zones_notrees",
             s_type == SettlementZones.ZoneType.NoTrees, () => { s_type = SettlementZones.ZoneType.NoTrees; })
        };
        foreach (var entry in VikingNpc.FarmSeeds())
        {
            var (seed, icon) = entry;
            kinds.Add((VikingUi.Icon(icon), VikingNpc.FarmSeedCaption(seed),
                       s_type == SettlementZones.ZoneType.Crop && s_seed == seed,
                       () => { s_type = SettlementZones.ZoneType.Crop; s_seed = seed; }));
        }
        y = Row(kinds, y, width);
        y -= 8f;

        VikingUi.Label(s_tools, "$vnpc_zones_tool", new Vector2(0f, y), new Vector2(width, 22f), 16, VikingUi.Orange, TextAnchor.MiddleLeft, true);
        y -= 30f;
        var tools = new List<(Sprite? icon, string caption, bool active, Action pick)>
        {
            (VikingUi.GlyphIcon("poly"), "$vnpc_zones_poly", s_mode == Mode.Polygon, () => { s_mode = Mode.Polygon; CancelDrawing(); }),
            (VikingUi.GlyphIcon("rect"), "$vnpc_zones_rect", s_mode == Mode.Rect, () => { s_mode = Mode.Rect; CancelDrawing(); }),
            (VikingUi.GlyphIcon("erase"), "$vnpc_zones_erase", s_mode == Mode.Erase, () => { s_mode = Mode.Erase; CancelDrawing(); }),
            (VikingUi.GlyphIcon("magnet"), s_magnet ? "$vnpc_zones_snap_on" : "$vnpc_zones_snap_off", s_magnet, () => s_magnet = !s_magnet)
        };
        y = Row(tools, y, width);
        y -= 8f;

        VikingUi.Label(s_tools, "$vnpc_zones_help", new Vector2(0f, y), new Vector2(width, 200f), 13, VikingUi.Muted, TextAnchor.UpperLeft);
        UpdateHint();
    }

    // Knöpfe in einer Zeile unter y — sie brechen in neue Zeilen, wenn's nicht mehr in die Breite passt
    private static float Row(List<(Sprite? icon, string caption, bool active, Action pick)> items, float y, float width)
    {
        // Each button takes an 84 px cell, and rows are 92 px apart. A 380 px width fits floor(380
        // / 84) = 4 buttons per row, so a fifth item wraps to x = -190 + 42 = -148 in the second
        // row.
        const float cell = 84f, button = 46f;
        var perRow = Mathf.Max(1, Mathf.FloorToInt(width / cell));
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var x = -width / 2f + cell / 2f + (index % perRow) * cell;
            var cy = y - (index / perRow) * (button + 46f);
            var created = VikingUi.RoundButton(s_tools!, new Vector2(x, cy), button, item.icon, item.caption, true, () =>
            {
                item.pick();
                BuildTools();
                s_overlayDirty = true;
            });
            if (item.active)
                created.GetComponent<Image>().color = new Color(0.45f, 0.28f, 0.08f, 1f);
        }
        // Returns the y below the last row using ceiling division. Five items in rows of four give
        // (5 + 3) / 4 = 2 rows, so y drops by 184.
        return y - (items.Count + perRow - 1) / perRow * (46f + 46f);
    }

    private static void UpdateHint()
    {
        if (s_hint == null)
            return;
        // For crop zones the seed name is shown as it is stored, not as a localized caption.
        var kind = s_type == SettlementZones.ZoneType.NoTrees ? "$vnpc_zones_notrees" : s_seed;
        var tool = s_mode == Mode.Polygon ? "$vnpc_zones_poly" : s_mode == Mode.Rect ? "$vnpc_zones_rect" : "$vnpc_zones_erase";
        s_hint.text = Localization.instance.Localize($"{tool} · {kind} · $vnpc_zones_count: {s_zones.Count}" +
            (s_drawing.Count > 0 ? $" · $vnpc_zones_points: {s_drawing.Count}" : ""));
    }

    // ---------- Auftakt ----------

    public static void Update()
    {
        if (!IsOpen)
            return;
        var player = Player.m_localPlayer;
        // Closes when the banner is gone or its net view is invalid, when there is no local
        // player, or when the player is more than 60 m from the banner.
        if (s_banner == null || s_banner.NetView == null || !s_banner.NetView.IsValid() || player == null ||
            Vector3.Distance(player.transform.position, s_banner.transform.position) > 60f)
        {
            Close();
            return;
        }

        HandleInput();

        // Renders at most twice a second. Moved sets s_renderAt to zero, so panning and zooming
        // render on the very next frame.
        if (Time.time >= s_renderAt)
        {
            s_renderAt = Time.time + 0.5f;
            RenderTop();
        }
        if (s_overlayDirty)
        {
            s_overlayDirty = false;
            DrawOverlay();
        }
    }

    // ---------- Karte: Raum und Eingabe ----------

    // Anzeigefenster 720 px = Kartenausschnitt 2x s_size Meter
    private static float PixelsPerMeter => View / (2f * s_size);

    /// <summary>
    /// Returns false when the pointer is outside the 720 px square, which keeps clicks, zoom and
    /// pointer markers limited to the map. A screen-space overlay canvas needs a null camera for
    /// the conversion.
    /// </summary>
    private static bool CursorLocal(out Vector2 local)
    {
        local = Vector2.zero;
        var canvas = s_view?.GetComponentInParent<Canvas>();
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(s_overlay!, Input.mousePosition, camera, out local))
            return false;
        return Mathf.Abs(local.x) <= View / 2f && Mathf.Abs(local.y) <= View / 2f;
    }

    /// <summary>
    /// Local +x maps to world +x and local +y to world +z. At 9 px/m with the centre at (100, 200),
    /// local (90, -45) becomes world (110, 195).
    /// </summary>
    private static Vector2 ToWorld(Vector2 local) =>
        new(s_center.x + local.x / PixelsPerMeter, s_center.z + local.y / PixelsPerMeter);

    private static Vector2 ToLocal(Vector2 world) =>
        new((world.x - s_center.x) * PixelsPerMeter, (world.y - s_center.z) * PixelsPerMeter);

    private static void HandleInput()
    {
        var onView = CursorLocal(out var local);
        var world = ToWorld(local);

        // Mausrad zoomt auf den Mauszeiger (der Punkt unter der Zeigerposition bleibt stehen)
        float wheel = Input.mouseScrollDelta.y;
        // Zoom steps scale the half-size by 0.85 or 1.18, clamped to 4 to 160 m. The centre is
        // then shifted so the world point captured under the pointer stays at the same local spot.
        if (onView && Mathf.Abs(wheel) > 0.01f)
        {
            var before = s_size;
            s_size = Mathf.Clamp(s_size * (wheel > 0 ? 0.85f : 1.18f), 4f, 160f);
            var anchored = world;
            s_center = new Vector3(anchored.x - local.x / PixelsPerMeter, s_center.y, anchored.y - local.y / PixelsPerMeter);
            // Only marks the view as moved when the clamp let the size actually change. The centre
            // is still rewritten, but the world point stays the same.
            if (!Mathf.Approximately(before, s_size))
                Moved();
            world = ToWorld(local);
        }

        // WASD / Pfeiltasten verschieben den Kartenausschnitt (nicht, wenn ein Textfeld Tastendrücke bekommt)
        var move = new Vector2(
            (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f),
            (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f));
        if (move.sqrMagnitude > 0f && !InputFocused())
        {
            // Speed scales with zoom, 1.2 half-sizes per second. It uses unscaled time, so panning
            // still works while game time is paused.
            var speed = s_size * 1.2f * Time.unscaledDeltaTime;
            s_center += new Vector3(move.x, 0f, move.y) * speed;
            Moved();
        }

        // Rechte Maustaste: kurzer Klick schließt das Polygon, Bewegung verschiebt die Karte; die mittlere verschiebt sofort
        if (onView && (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
        {
            // A right press starts as a possible click. A middle press pans at once.
            s_rightDown = Input.GetMouseButtonDown(1);
            s_panning = Input.GetMouseButtonDown(2);
            s_panFrom = Input.mousePosition;
            s_panCenter = s_center;
        }
        if ((Input.GetMouseButton(1) || Input.GetMouseButton(2)) && (s_rightDown || s_panning))
        {
            var drag = (Vector2)Input.mousePosition - s_panFrom;
            // More than 6 px of movement turns a right press into a pan, and the polygon is then
            // not closed on release.
            if (drag.magnitude > 6f)
                s_panning = true;
            if (s_panning)
            {
                // Bildschirmschritte in Kartenmeter zurück (Anzeige kann selber skaliert sein)
                var lossyScale = s_view!.lossyScale.x;
                var factor = lossyScale > 0f ? lossyScale : 1f;
                // Screen pixels are divided by the canvas scale to get map pixels, then by pixels
                // per meter. Dragging 90 px at scale 1 and 9 px/m moves the centre by 10 m,
                // opposite the drag, so the ground follows the pointer.
                s_center = s_panCenter - new Vector3(drag.x, 0f, drag.y) / factor / PixelsPerMeter;
                Moved();
            }
        }
        if (Input.GetMouseButtonUp(1) && s_rightDown)
        {
            if (!s_panning && onView)
                FinishPolygon();
            s_rightDown = false;
            s_panning = false;
        }
        if (Input.GetMouseButtonUp(2))
            s_panning = false;

        // Enter schließt Polygon, Rücktaste nimmt den letzten Punkt zurück
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            FinishPolygon();
        if (Input.GetKeyDown(KeyCode.Backspace) && s_drawing.Count > 0)
        {
            s_drawing.RemoveAt(s_drawing.Count - 1);
            s_overlayDirty = true;
            UpdateHint();
        }

        if (onView && Input.GetMouseButtonDown(0))
        {
            var snapped = Snap(world);
            switch (s_mode)
            {
                case Mode.Polygon:
                    // nahe am Startpunkt → Polygon schließen, sonst neuer Punkt (nicht doppelt auf dem letzten)
                    if (s_drawing.Count >= 3 && (s_drawing[0] - snapped).magnitude * PixelsPerMeter < 12f)
                        FinishPolygon();
                    else if (s_drawing.Count < MaxPoints && (s_drawing.Count == 0 || (s_drawing[s_drawing.Count - 1] - snapped).sqrMagnitude > 0.01f))
                        s_drawing.Add(snapped);
                    break;
                case Mode.Rect:
                    s_rectDragging = true;
                    s_rectStart = snapped;
                    break;
                case Mode.Erase:
                {
                    // Erasing tests the unsnapped pointer position. LastOrDefault picks the zone
                    // added most recently, which is also drawn on top, when zones overlap.
                    var zone = s_zones.LastOrDefault(zone => zone.Contains(world));
                    if (zone != null)
                    {
                        s_zones.Remove(zone);
                        Save();
                    }
                    break;
                }
            }
            s_overlayDirty = true;
            UpdateHint();
        }

        if (s_rectDragging && Input.GetMouseButtonUp(0))
        {
            s_rectDragging = false;
            var end = Snap(world);
            // A rectangle narrower than 1 m in either direction is discarded. Its corners are
            // stored in drag order, from start to the shared x, the end, then the shared y.
            if (Mathf.Abs(end.x - s_rectStart.x) >= 1f && Mathf.Abs(end.y - s_rectStart.y) >= 1f)
                AddZone(new List<Vector2>
                {
                    s_rectStart,
                    new(end.x, s_rectStart.y),
                    end,
                    new(s_rectStart.x, end.y)
                });
            s_overlayDirty = true;
        }

        // Einrasten und Rechteckvorschau zeichnen den Zeiger nach — bei jeder Bewegung neu
        if (onView && (IsDrawing || s_magnet) && (local - s_lastCursor).sqrMagnitude > 1f)
        {
            s_lastCursor = local;
            s_overlayDirty = true;
        }
    }

    /// <summary>
    /// Keeps WASD from panning while the player types into a selected InputField.
    /// </summary>
    private static bool InputFocused() =>
        EventSystem.current?.currentSelectedGameObject is { } selected && selected.GetComponent<InputField>() != null;

    // Verschieben/Zoomen: Ansicht ist sofort neu, beim Bild reicht der nächste Auftakt
    private static void Moved()
    {
        s_renderAt = 0f;
        s_overlayDirty = true;
    }

    /// <summary>
    /// Any vertex list with at least three points is stored as it is. Nothing here checks whether
    /// edges cross.
    /// </summary>
    private static void FinishPolygon()
    {
        // Mindestens ein Dreieck; ein zu kleines Polygon wird verworfen
        if (s_drawing.Count >= 3)
            AddZone(new List<Vector2>(s_drawing));
        s_drawing.Clear();
        s_overlayDirty = true;
        UpdateHint();
    }

    private static void AddZone(List<Vector2> points)
    {
        // Refuses and shows a message once 64 zones exist, and the points of the new zone are
        // dropped.
        if (s_zones.Count >= MaxZones)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vnpc_zones_full");
            return;
        }
        var zone = new SettlementZones.Zone
        {
            Type = s_type,
            Seed = s_type == SettlementZones.ZoneType.Crop ? s_seed : "",
            Points = points
        };
        zone.UpdateBounds();
        s_zones.Add(zone);
        Save();
    }

    private static void Save()
    {
        // Sends the complete serialized list after each add or erase, not only the change.
        var text = SettlementZones.Serialize(s_zones);
        if (s_banner != null && s_banner.NetView != null && s_banner.NetView.IsValid())
            s_banner.NetView.InvokeRPC("VNPC_Zones", text);
        s_overlayDirty = true;
        UpdateHint();
    }

    // Einrasten: an einem Punkt oder einer Kante eines anderen Gebiets, sonst auf 0,5-m-Raster
    private static Vector2 Snap(Vector2 world)
    {
        if (s_magnet)
        {
            // The capture radius is a fixed 12 px on screen turned into meters, never below 0.3 m.
            // At 9 px/m it is 1.33 m.
            var radius = Mathf.Max(0.3f, 12f / PixelsPerMeter);
            var best = world;
            var bestDist = radius;
            // Existing vertices take priority. Edges are checked only when no vertex is within the
            // radius, so corners snap exactly.
            foreach (var zone in s_zones)
            foreach (var point in zone.Points)
            {
                var dist = (point - world).magnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = point;
                }
            }
            if (bestDist < radius)
                return best;
            foreach (var zone in s_zones)
            for (int index = 0; index < zone.Points.Count; index++)
            {
                var a = zone.Points[index];
                // The modulo also tests the closing edge from the last point back to the first.
                var b = zone.Points[(index + 1) % zone.Points.Count];
                var point = ClosestOnSegment(a, b, world);
                var dist = (point - world).magnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = point;
                }
            }
            if (bestDist < radius)
                return best;
        }
        // Without a nearby zone, or with the magnet off, the point rounds to the 0.5 m grid: 3.26
        // / 0.5 = 6.52 rounds to 7, giving 3.5.
        return new Vector2(Mathf.Round(world.x / Grid) * Grid, Mathf.Round(world.y / Grid) * Grid);
    }

    private static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
    {
        var ab = b - a;
        var length = ab.sqrMagnitude;
        // t is the projection of p onto the segment, clamped to 0..1 so the result stays between a
        // and b. A degenerate segment returns a.
        var t = length < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / length);
        return a + ab * t;
    }

    // ---------- von oben rendern ----------

    private static void RenderTop()
    {
        if (s_camera == null)
        {
            var go = new GameObject("VNPC_ZoneCamera");
            s_camera = go.AddComponent<Camera>();
            // Kept disabled so it never renders on its own. It draws only when Render is called
            // explicitly here.
            s_camera.enabled = false;
            s_camera.orthographic = true;
            s_camera.clearFlags = CameraClearFlags.SolidColor;
            s_camera.backgroundColor = new Color(0.12f, 0.14f, 0.12f);
            // UI und Figuren sollen nicht im Bild sein — nur Gelände und Bauten
            s_camera.cullingMask = ~LayerMask.GetMask("UI", "character", "character_net", "character_ghost");
            s_camera.nearClipPlane = 0.3f;
            // The camera sits 200 m above the ground, and 600 m of depth still reaches terrain
            // well below that ground height.
            s_camera.farClipPlane = 600f;
        }
        if (s_texture == null)
            s_texture = new RenderTexture(1024, 1024, 24);

        s_camera.targetTexture = s_texture;
        // Boden bestimmt die Höhe der Kamera (ohne Zonensystem die Höhe der Mitte)
        var ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(s_center) : s_center.y;
        s_camera.transform.position = new Vector3(s_center.x, ground + 200f, s_center.z);
        // Looking straight down with world +z as screen up matches ToLocal, where world z becomes
        // local y.
        s_camera.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        // An orthographic size is half the visible height, which is the same half-edge s_size
        // uses. The square texture therefore covers exactly the 2 × s_size meters the overlay
        // assumes.
        s_camera.orthographicSize = s_size;
        s_camera.Render();
        if (s_view != null && s_view.GetComponent<RawImage>() is { } raw)
            raw.texture = s_texture;
    }

    private static Color ZoneColor(SettlementZones.Zone zone) => zone.Type switch
    {
        SettlementZones.ZoneType.NoTrees => new Color(0.95f, 0.30f, 0.25f, 1f),
        _ => SeedColor(zone.Seed)
    };

    private static Color SeedColor(string seed)
    {
        // A stable hash gives each seed the same colour every time. The hue stays between 0.12 and
        // about 0.62, so crop colours never take the red used for tree-free zones.
        var hash = Mathf.Abs((seed ?? "").GetStableHashCode());
        return Color.HSVToRGB(0.12f + (hash % 1000) / 1000f * 0.5f, 0.65f, 0.95f);
    }

    // ---------- Zeichenfläche ----------

    private static void DrawOverlay()
    {
        if (s_overlay == null)
            return;
        // Every marker is destroyed and created again on each redraw, so the overlay only ever
        // shows the current zones.
        VikingUi.Clear(s_overlay);

        // das Banner in der Mitte — Radius der Siedlung als Ring
        DrawCircle(new Vector2(s_banner!.transform.position.x, s_banner.transform.position.z), Settlements.RadiusOf(s_banner.NetView.GetZDO()), new Color(1f, 0.72f, 0.28f, 0.6f));

        foreach (var zone in s_zones)
        {
            var color = ZoneColor(zone);
            var points = zone.Points.Select(ToLocal).ToList();

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(PolygonGraphic)).GetComponent<PolygonGraphic>();
            fill.transform.SetParent(s_overlay, false);
            ((RectTransform)fill.transform).sizeDelta = new Vector2(View, View);
            fill.Points = points;
            fill.color = new Color(color.r, color.g, color.b, 0.28f);
            fill.raycastTarget = false;

            for (int index = 0; index < points.Count; index++)
                Line(points[index], points[(index + 1) % points.Count], color, 2.5f);

            // Symbol in die Mitte jedes Gebiets — Zapfen mit Strich für baumfreie Gebiete, sonst das Symbol des Samens
            var mid = points.Aggregate(Vector2.zero, (sum, p) => sum + p) / points.Count;
            var icon = zone.Type == SettlementZones.ZoneType.NoTrees ? VikingUi.Icon("PineCone|BeechSeeds") : SeedIcon(zone.Seed);
            if (icon != null)
            {
                var small = VikingUi.IconImage(s_overlay, icon, Vector2.zero, 28f).transform as RectTransform;
                small!.anchorMin = small.anchorMax = small.pivot = new Vector2(0.5f, 0.5f);
                small.anchoredPosition = mid;
                if (zone.Type == SettlementZones.ZoneType.NoTrees)
                    Line(mid + new Vector2(-14f, -14f), mid + new Vector2(14f, 14f), color, 3f);
            }
        }

        // gerade entstehendes Gebiet: Außenlinie, Vorschau zum Zeiger, eingerastete Punkte
        var onView = CursorLocal(out var local);
        // The preview uses the same Snap as a click, so the dot shows exactly where the next point
        // would land.
        var world = Snap(ToWorld(local));
        var previewLocal = ToLocal(world);
        var previewColor = s_type == SettlementZones.ZoneType.NoTrees ? new Color(1f, 0.45f, 0.4f) : SeedColor(s_seed);
        if (s_mode == Mode.Polygon && s_drawing.Count > 0)
        {
            var points = s_drawing.Select(ToLocal).ToList();
            for (int index = 0; index + 1 < points.Count; index++)
                Line(points[index], points[index + 1], previewColor, 2.5f);
            if (onView)
                Line(points[points.Count - 1], previewLocal, new Color(previewColor.r, previewColor.g, previewColor.b, 0.6f), 1.5f);
            foreach (var point in points)
                Dot(point, previewColor, 7f);
            // A larger white dot marks the first vertex, which a click within 12 px will close
            // onto.
            Dot(points[0], Color.white, 10f);
        }
        if (s_rectDragging && onView)
        {
            var a = ToLocal(s_rectStart);
            var b = previewLocal;
            Line(a, new Vector2(b.x, a.y), previewColor, 2f);
            Line(new Vector2(b.x, a.y), b, previewColor, 2f);
            Line(b, new Vector2(a.x, b.y), previewColor, 2f);
            Line(new Vector2(a.x, b.y), a, previewColor, 2f);
        }
        if (onView && s_mode != Mode.Erase)
            Dot(previewLocal, s_magnet ? new Color(0.5f, 1f, 1f) : Color.white, 6f);
    }

    private static Sprite? SeedIcon(string seed)
    {
        if (seed == null)
            return null;
        if (!s_seedIcons.TryGetValue(seed, out var icon))
        {
            // An unknown seed yields the default tuple, so the prototype is null and null is
            // cached.
            var item = VikingNpc.FarmSeeds().FirstOrDefault(entry => entry.seed == seed).prototype;
            icon = item != null ? VikingUi.Icon(item) : null;
            s_seedIcons[seed] = icon;
        }
        return icon;
    }

    private static void DrawCircle(Vector2 center, float radius, Color color)
    {
        const int steps = 72;
        // 72 segments of 5° each, starting at the point due north (+z) of the centre and ending
        // back there.
        var last = ToLocal(center + new Vector2(0f, radius));
        for (int step = 1; step <= steps; step++)
        {
            var angle = step * Mathf.PI * 2f / steps;
            var next = ToLocal(center + new Vector2(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius));
            Line(last, next, color, 1.5f);
            last = next;
        }
    }

    private static void Line(Vector2 a, Vector2 b, Color color, float thickness)
    {
        var delta = b - a;
        // Skips lines shorter than 0.1 px, which would have no usable direction for the rotation.
        if (delta.sqrMagnitude < 0.01f)
            return;
        var go = new GameObject("Line", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(s_overlay, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(delta.magnitude, thickness);
        rect.anchoredPosition = (a + b) / 2f;
        // The bar is centred between both ends and rotated by the angle of the direction from a to
        // b, so its length spans exactly from a to b.
        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        var image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    private static void Dot(Vector2 at, Color color, float size)
    {
        var go = new GameObject("Dot", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(s_overlay, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(size, size);
        rect.anchoredPosition = at;
        var image = go.GetComponent<Image>();
        image.sprite = VikingUi.Circle();
        image.color = color;
        image.raycastTarget = false;
    }
}
