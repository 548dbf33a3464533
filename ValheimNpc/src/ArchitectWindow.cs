/*
 * Keeps one Architect window at a time in static fields, bound to a single stone. Open closes any
 * earlier window, builds the panel and blocks game input. Update, once the panel exists, closes it
 * if the stone goes invalid, the player is gone or more than 40 m away, or Escape is pressed.
 * Otherwise it re-renders the top-down preview from an off-screen orthographic camera every 0.2 s
 * and refreshes the piece counts every 0.5 s. Sliders, buttons and preview grips change the stone
 * directly and then call its Clamp, UpdateFrame and Store. Several actions rebuild the whole panel
 * through Build.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNpc
{
    /// <summary>The Architect stone's window: a top-down preview with a grip on
    /// each edge, sliders for size and offset, fitting, who the house is for,
    /// walk mode, and saving the layout under a name.</summary>
    internal static class ArchitectWindow
    {
        private const float Width = 760f;
        /// <summary>
        /// Side of the square preview in pixels; the render texture is twice this.
        /// </summary>
        private const int Preview = 340;
        /// <summary>
        /// Cleared and refilled by each Build; the old dots go with the old panel.
        /// </summary>
        private static readonly List<PreviewHandle> s_previewHandles = new List<PreviewHandle>();

        private static GameObject s_panel;
        private static ArchitectStone s_stone;
        private static Camera s_camera;
        private static RenderTexture s_texture;
        /// <summary>
        /// Time the next render is due; setting it to 0 makes the next Update render.
        /// </summary>
        private static float s_renderAt;
        private static Text s_info;
        private static InputField s_name;
        /// <summary>
        /// Same scheme for the count line.
        /// </summary>
        private static float s_infoAt;
        private static RectTransform s_preview;
        private static bool s_frozen;
        private static Vector3 s_frozenCenter;
        /// <summary>
        /// Snapshots used in place of the live values while frozen.
        /// </summary>
        private static float s_frozenSize;

        internal static bool IsOpenFor(ArchitectStone stone)
        {
            return s_panel != null && s_stone == stone;
        }

        // While a grip on the preview is in hand, the camera stays where it was —
        // recentring it under your hand slides every handle off to one side.
        // Let go and it is the house's middle again.
        private static Vector3 CameraCenter { get { return s_frozen ? s_frozenCenter : s_stone.WorldCenter; } }
        /// <summary>
        /// Orthographic half-height: half the larger of width and length plus a 2 m margin, so an 8
        /// by 12 house gives 8.
        /// </summary>
        private static float CameraSize { get { return s_frozen ? s_frozenSize : Mathf.Max(s_stone.Size.x, s_stone.Size.z) * 0.5f + 2f; } }

        /// <summary>
        /// Half the preview is 170 px, so the camera's half-height fills it: a CameraSize of 8
        /// gives 21.25 px per metre.
        /// </summary>
        private static float PixelsPerMeter { get { return 170f / CameraSize; } }

        private static void PlacePreviewHandles()
        {
            if (s_stone == null) return;
            // House middle relative to the camera, in the stone's frame; this is zero unless
            // frozen while the house has moved.
            Vector3 rel = Quaternion.Inverse(s_stone.Yaw) * (s_stone.WorldCenter - CameraCenter);
            // Preview x is the stone's x and preview y its z, matching the camera's up being the
            // stone's forward.
            Vector2 middle = new Vector2(rel.x, rel.z) * PixelsPerMeter;
            float halfWest = s_stone.Size.x * 0.5f * PixelsPerMeter;
            float halfNorth = s_stone.Size.z * 0.5f * PixelsPerMeter;
            foreach (PreviewHandle handle in s_previewHandles)
            {
                if (handle == null) continue;
                Vector2 spot;
                switch (handle.Which)
                {
                    case ArchitectHandle.Side.Left: spot = middle + new Vector2(-halfWest, 0f); break;
                    case ArchitectHandle.Side.Right: spot = middle + new Vector2(halfWest, 0f); break;
                    case ArchitectHandle.Side.Back: spot = middle + new Vector2(0f, -halfNorth); break;
                    default: spot = middle + new Vector2(0f, halfNorth); break;
                }
                // Dots are anchored at the preview's centre, so spot is an offset from there.
                handle.transform.GetComponent<RectTransform>().anchoredPosition = spot;
            }
        }

        /// <summary>
        /// Taken before the first PreviewDrag, with the same formula CameraSize uses.
        /// </summary>
        internal static void BeginPreviewDrag()
        {
            s_frozenCenter = s_stone.WorldCenter;
            s_frozenSize = Mathf.Max(s_stone.Size.x, s_stone.Size.z) * 0.5f + 2f;
            s_frozen = true;
        }

        internal static void PreviewDrag(ArchitectHandle.Side side, Vector2 screen, Camera eventCamera)
        {
            if (s_preview == null || s_stone == null) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(s_preview, screen, eventCamera, out local)) return;
            // Pointer to metres from the camera centre: at 21.25 px per metre a local (42.5,
            // -127.5) becomes (2, 2).
            Vector2 target = new Vector2(local.x, local.y + Preview * 0.5f) / PixelsPerMeter;
            // Relative to the stone, then straight into the stone's own frame.
            // Writing the world position in instead would also turn the house round.
            Vector3 shift = Quaternion.Inverse(s_stone.Yaw) * (CameraCenter - s_stone.transform.position);
            // Ground point in the stone's frame measured from its pivot; height is dropped.
            Vector3 touched = new Vector3(shift.x + target.x, 0f, shift.z + target.y);
            s_stone.Drag(side, touched, Player.m_localPlayer);
            s_stone.Clamp();
            s_stone.UpdateFrame();
            PlacePreviewHandles();
            // Store is left to EndPreviewDrag; here only the frame, grips and preview follow
            // along.
            s_renderAt = 0f;
        }

        internal static void EndPreviewDrag()
        {
            s_frozen = false;
            // Rebuilding after the drag makes the sliders show the new size and offset.
            if (s_stone != null) { s_stone.Store(); Build(); }
        }

        internal static void Open(ArchitectStone stone)
        {
            // Tears down any earlier window first, so input is unblocked and the old camera goes.
            Close();
            // Nothing opens without the custom GUI layer, and s_stone is left null by Close.
            if (stone == null || GUIManager.CustomGUIFront == null) return;
            s_stone = stone;
            Build();
            GUIManager.BlockInput(true);
        }

        internal static void CloseFor(ArchitectStone stone)
        {
            // Lets a stone close only a window that is showing it.
            if (s_stone == stone) Close();
        }

        internal static void Close()
        {
            // Input is unblocked only when a panel existed. The render texture is kept and reused
            // by the next RenderTop.
            if (s_panel != null)
            {
                Object.Destroy(s_panel);
                s_panel = null;
                GUIManager.BlockInput(false);
            }
            if (s_camera != null)
            {
                Object.Destroy(s_camera.gameObject);
                s_camera = null;
            }
            s_stone = null;
        }

        internal static void Update()
        {
            if (s_panel == null) return;
            Player me = Player.m_localPlayer;
            // Distance is measured between the player and the stone's pivot.
            if (s_stone == null || !s_stone.Valid || me == null
                || Vector3.Distance(me.transform.position, s_stone.transform.position) > 40f
                || ZInput.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            if (Time.time >= s_renderAt)
            {
                s_renderAt = Time.time + 0.2f;
                RenderTop();
            }
            if (Time.time >= s_infoAt && s_info != null)
            {
                s_infoAt = Time.time + 0.5f;
                var (pieces, live, beds) = s_stone.Count();
                s_info.text = Localization.instance.Localize(string.Format(
                    "$vnpc_architect_count: {0} · $vnpc_architect_live: {1} · $vnpc_architect_beds: {2}",
                    pieces, live, beds));
                // Warns above 440 pieces or when there are no beds.
                s_info.color = pieces > 440 || beds == 0 ? VikingUi.Warn : VikingUi.Good;
            }
        }

        private static void RenderTop()
        {
            // Made on first use and disabled, so it renders only through the explicit Render call
            // below.
            if (s_camera == null)
            {
                GameObject go = new GameObject("VNPC_ArchitectCamera");
                s_camera = go.AddComponent<Camera>();
                s_camera.enabled = false;
                s_camera.orthographic = true;
                s_camera.clearFlags = CameraClearFlags.SolidColor;
                s_camera.backgroundColor = new Color(0.12f, 0.14f, 0.12f);
                // Leaves out UI and character layers so players and NPCs don't cover the floor
                // plan.
                s_camera.cullingMask = ~LayerMask.GetMask("UI", "character", "character_net", "character_ghost");
                s_camera.nearClipPlane = 0.3f;
                s_camera.farClipPlane = 200f;
            }
            // 680 by 680 with a depth buffer.
            if (s_texture == null) s_texture = new RenderTexture(Preview * 2, Preview * 2, 24);
            s_camera.targetTexture = s_texture;
            Vector3 centre = CameraCenter;
            // Sits 40 m above half the house's height, well inside the 200 m far clip.
            s_camera.transform.position = centre + Vector3.up * (s_stone.Size.y * 0.5f + 40f);
            // Square on the stone, not the page — so drag left really is west even
            // when the stone has been turned round.
            s_camera.transform.rotation = Quaternion.LookRotation(Vector3.down, s_stone.Yaw * Vector3.forward);
            s_camera.orthographicSize = CameraSize;
            s_camera.Render();
            PlacePreviewHandles();
        }

        private static void Build()
        {
            // Each rebuild recreates everything, so any control that changes layout or labels just
            // calls Build again.
            if (s_panel != null) Object.Destroy(s_panel);
            s_stone.ShowFrame();

            // The height is set again once everything below has been laid out.
            s_panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, Width, 520f, false);
            Transform panel = s_panel.transform;

            float y = -24f;
            VikingUi.Label(panel, "$vnpc_architect", new Vector2(0f, y), new Vector2(700f, 36f),
                26, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            y -= 40f;

            float previewX = -180f;
            RectTransform preview = VikingUi.Rect(panel, "Preview", new Vector2(previewX, y), new Vector2(340f, 340f));
            RawImage img = preview.gameObject.AddComponent<RawImage>();
            s_preview = preview;
            s_previewHandles.Clear();
            // Rendering first makes sure s_texture exists before it is handed to the image.
            RenderTop();
            img.texture = s_texture;

            // Grips right on the thing they change, one per edge, anchored at the
            // preview's centre.
            foreach (ArchitectHandle.Side side in new[]
            {
                ArchitectHandle.Side.Left, ArchitectHandle.Side.Right,
                ArchitectHandle.Side.Back, ArchitectHandle.Side.Front
            })
            {
                Image dot = VikingUi.Box(preview, Vector2.zero, new Vector2(30f, 30f),
                    new Color(0.35f, 1f, 0.45f, 0.95f), VikingUi.Circle());
                dot.raycastTarget = true;
                dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                PreviewHandle handle = dot.gameObject.AddComponent<PreviewHandle>();
                handle.Which = side;
                s_previewHandles.Add(handle);
            }
            PlacePreviewHandles();

            // Control column centre: -180 + 170 + 30 + 175 = 195.
            float controlX = previewX + Preview / 2 + 30f + 175f;
            float cy = y;
            Slide(panel, controlX, ref cy, "$vnpc_architect_width", s_stone.Size.x, 3f, 30f,
                v => s_stone.Size.x = v);
            Slide(panel, controlX, ref cy, "$vnpc_architect_length", s_stone.Size.z, 3f, 30f,
                v => s_stone.Size.z = v);
            Slide(panel, controlX, ref cy, "$vnpc_architect_height", s_stone.Size.y, 2f, 20f,
                v => s_stone.Size.y = v);
            Slide(panel, controlX, ref cy, "$vnpc_architect_shift_x", s_stone.Center.x, -15f, 15f,
                v => s_stone.Center.x = v);
            Slide(panel, controlX, ref cy, "$vnpc_architect_shift_z", s_stone.Center.y, -15f, 15f,
                v => s_stone.Center.y = v);

            cy -= 6f;
            VikingUi.WideButton(panel, "$vnpc_architect_autofit", new Vector2(controlX, cy),
                330f, 38f, true, () =>
                {
                    // On failure the player gets a message, but the panel is rebuilt either way.
                    if (!s_stone.AutoFit())
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vnpc_architect_nothing_near");
                    }
                    Build();
                });
            cy -= 46f;

            // Who the house is for; each press moves on to the next choice.
            string forLabel;
            switch (s_stone.For)
            {
                case HouseTemplates.For.Both: forLabel = "$vnpc_architect_for_b"; break;
                case HouseTemplates.For.Outlaws: forLabel = "$vnpc_architect_for_o"; break;
                default: forLabel = "$vnpc_architect_for_f"; break;
            }
            VikingUi.WideButton(panel, Localization.instance.Localize("$vnpc_architect_for: " + forLabel),
                new Vector2(controlX, cy), 330f, 38f, true, () =>
                {
                    // Steps the enum value through 1, 2, 3 and back: 3 % 3 + 1 = 1, 1 % 3 + 1 = 2.
                    s_stone.SetFor((HouseTemplates.For)(((int)s_stone.For) % 3 + 1));
                    Build();
                });
            cy -= 46f;

            VikingUi.WideButton(panel, "$vnpc_architect_walk", new Vector2(controlX, cy),
                330f, 38f, true, () =>
                {
                    ArchitectStone.WalkMode = true;
                    // Close clears s_stone, so the stone is kept here to show its frame
                    // afterwards.
                    ArchitectStone frame = s_stone;
                    Close();
                    frame?.ShowFrame();
                });

            // Info row sits 20 px below the bottom of the 340 px preview.
            float by = y - 340 - 20f;
            s_info = VikingUi.Label(panel, "", new Vector2(0f, by), new Vector2(700f, 26f),
                17, VikingUi.Good, TextAnchor.MiddleCenter, false);

            by -= 40f;
            s_name = GUIManager.Instance.CreateInputField(panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-110f, by), InputField.ContentType.Standard,
                Localization.instance.Localize("$vnpc_architect_name"), 18, 420f, 38f)
                .GetComponent<InputField>();
            // An empty field is filled with the stone's saved name.
            s_name.text = s_name.text.Length == 0 ? s_stone.SavedName : s_name.text;
            VikingUi.WideButton(panel, "$vnpc_architect_save", new Vector2(220f, by),
                200f, 40f, true, () =>
                {
                    string what;
                    // The result message is shown either way; the window closes only on a
                    // successful save.
                    bool saved = s_stone.Save(s_name != null ? s_name.text : "", out what);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, what);
                    if (saved) Close();
                });

            by -= 48f;
            VikingUi.Label(panel, "$vnpc_architect_body", new Vector2(0f, by), new Vector2(700f, 44f),
                14, VikingUi.Muted, TextAnchor.MiddleCenter, false);

            by -= 52f;
            // Panel height is how far the layout went down plus 10.
            panel.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, -by + 10f);
            VikingUi.ApplyScale(panel, -by + 10f);
            VikingUi.FixFonts(panel);
            // Makes the next Update fill in the count line at once.
            s_infoAt = 0f;
        }

        /// <summary>
        /// Lays out one caption, slider and value row, then moves y down 40 for the next.
        /// </summary>
        private static void Slide(Transform panel, float x, ref float y, string caption, float value,
            float min, float max, System.Action<float> set)
        {
            VikingUi.Label(panel, caption, new Vector2(x - 95f, y), new Vector2(140f, 30f),
                16, VikingUi.Beige, TextAnchor.MiddleLeft, false);
            Text ours = VikingUi.Label(panel, string.Format("{0:0.#} $vnpc_m", value),
                new Vector2(x + 135f, y), new Vector2(70f, 30f), 15, Color.white, TextAnchor.MiddleCenter, true);
            // The slider runs in whole steps of half a metre.
            VikingUi.Slider(panel, new Vector2(x + 25f, y - 2f), 170f, min * 2f, max * 2f, value * 2f, true, raw =>
            {
                // A width range of 3 to 30 runs the slider from 6 to 60, so a raw value of 17
                // means 8.5 m.
                float v = raw * 0.5f;
                set(v);
                s_stone.Clamp();
                s_stone.UpdateFrame();
                ours.text = Localization.instance.Localize(string.Format("{0:0.#} $vnpc_m", v));
                s_renderAt = 0f;
                // Counts wait 0.2 s after the latest slider move rather than refreshing on every
                // step.
                s_infoAt = Time.time + 0.2f;
                // Live, not on close: dropping the stone before the slider has let go
                // of the mouse button is the whole of losing the edit.
                s_stone.Store();
            });
            y -= 40f;
        }
    }

    /// <summary>A grip on the preview itself, one per edge of the house.</summary>
    internal sealed class PreviewHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Set by Build to pick which edge this dot drags.
        /// </summary>
        internal ArchitectHandle.Side Which;

        /// <summary>
        /// Freezes the camera before any drag step.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) { ArchitectWindow.BeginPreviewDrag(); }
        /// <summary>
        /// Passes the screen point and the pressing camera so the point can be mapped into the
        /// preview.
        /// </summary>
        public void OnDrag(PointerEventData eventData) { ArchitectWindow.PreviewDrag(Which, eventData.position, eventData.pressEventCamera); }
        /// <summary>
        /// Unfreezes the camera, stores the stone and rebuilds the window.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData) { ArchitectWindow.EndPreviewDrag(); }
    }
}
