/*
 * Static helpers that build the mod's Unity UI in code. Sprites for discs, rings, rounded boxes
 * and glyphs are drawn pixel by pixel into textures, and item icons are looked up in the game's
 * databases; all of these are kept in static caches that are only ever added to. The factory
 * methods create RectTransforms anchored at the parent's top-center, then add images, labels,
 * buttons and sliders on top of them. Text gets a system CJK font when the selected language
 * starts with "Chinese". The scale helpers read Plugin.UiScale.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNpc
{
    // Shared widgets and styling for the mod's custom windows.
    internal static class VikingUi
    {
        /// <summary>
        /// Both colors are read from GUIManager.Instance on every access, so they need Jotunn's GUI
        /// manager to exist when called.
        /// </summary>
        internal static Color Orange => GUIManager.Instance.ValheimOrange;
        internal static Color Beige => GUIManager.Instance.ValheimBeige;
        /// <summary>
        /// Translucent black backgrounds. Chips use slightly more opacity (0.45) than cards (0.38).
        /// </summary>
        internal static readonly Color CardColor = new Color(0f, 0f, 0f, 0.38f);
        internal static readonly Color ChipColor = new Color(0f, 0f, 0f, 0.45f);
        internal static readonly Color Good = new Color(0.55f, 0.95f, 0.55f);
        internal static readonly Color Bad = new Color(1f, 0.5f, 0.45f);
        internal static readonly Color Warn = new Color(1f, 0.64f, 0.4f);
        internal static readonly Color Muted = new Color(0.75f, 0.72f, 0.66f);

        /// <summary>
        /// Built on first request. Unity's overloaded null check also treats a destroyed sprite as
        /// null, so a destroyed sprite is rebuilt rather than returned.
        /// </summary>
        private static Sprite s_circle, s_ring, s_rounded;
        /// <summary>
        /// Keyed by the whole "|"-separated request string, not by each alternative. Only
        /// successful lookups are stored, so a name that resolves to nothing is searched again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by glyph kind. An unrecognised kind still gets its own cached texture, drawn with
        /// the default three-bar shape.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_glyphs = new Dictionary<string, Sprite>();

        // Valheim's own font has no CJK glyphs, so in a Chinese language the text is drawn in an installed
        // system font, built lazily when that language is selected.
        private static readonly string[] CjkSimplified = new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun",
            "PingFang SC", "Noto Sans CJK SC", "Source Han Sans SC", "WenQuanYi Micro Hei", "Arial Unicode MS" };
        /// <summary>
        /// The traditional list puts a simplified-Chinese font before the last-resort Arial Unicode
        /// MS.
        /// </summary>
        private static readonly string[] CjkTraditional = new[] { "Microsoft JhengHei UI", "Microsoft JhengHei", "PMingLiU", "MingLiU",
            "PingFang TC", "Noto Sans CJK TC", "Source Han Sans TC", "Microsoft YaHei", "Arial Unicode MS" };
        /// <summary>
        /// The OS font is tied to the language it was built for. A change to a different Chinese
        /// variant rebuilds it on the next TextFont call.
        /// </summary>
        private static Font s_cjk;
        private static string s_cjkLanguage;

        /// <summary>
        /// Returns the stock Averia font, bold or regular, unless the language starts with
        /// "Chinese". In that case regular and bold both get the same system font. If font creation
        /// throws, s_cjk stays null, so every later call tries again and logs again.
        /// </summary>
        internal static Font TextFont(bool bold)
        {
            Font baseFont = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
            // With no Localization instance the language is empty, which falls through to the
            // stock font.
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            if (lang == null || !lang.StartsWith("Chinese", StringComparison.Ordinal)) { return baseFont; }
            if (s_cjk == null || s_cjkLanguage != lang)
            {
                s_cjkLanguage = lang;
                // Passing an array lets Unity use whichever of the listed fonts is installed.
                // "Chinese_Trad" picks the traditional list; any other Chinese variant picks the
                // simplified one. 16 is only the dynamic font's default size, since each Text sets
                // its own fontSize.
                try { s_cjk = Font.CreateDynamicFontFromOSFont(lang == "Chinese_Trad" ? CjkTraditional : CjkSimplified, 16); }
                catch (Exception e) { Plugin.Log.LogWarning($"Нет системного шрифта с иероглифами: {e.Message}"); s_cjk = null; }
            }
            // Falls back to the stock font when no system font could be created.
            return s_cjk != null ? s_cjk : baseFont;
        }

        // Point every stock-font label under root at a Chinese-capable system font. No-op outside Chinese.
        internal static void FixFonts(Transform root)
        {
            // TextFont returning the stock regular font means the language isn't Chinese, so
            // nothing needs changing.
            Font f = TextFont(false);
            if (f == GUIManager.Instance.AveriaSerif) { return; }
            Font bold = TextFont(true);
            // The true argument includes inactive children. Only labels using exactly one of the
            // two stock fonts are switched; any other font is left alone.
            foreach (Text t in root.GetComponentsInChildren<Text>(true))
            {
                if (t.font == GUIManager.Instance.AveriaSerif) { t.font = f; }
                else if (t.font == GUIManager.Instance.AveriaSerifBold) { t.font = bold; }
            }
        }

        // Resize a panel by the UiScale setting, but never below what the screen can show — so the close button stays reachable.
        internal static void ApplyScale(Transform panel, float height)
        {
            // The panel is scaled by the setting unless that would exceed the canvas height minus
            // a 40px margin. Example: height 900, scale 1.2 gives 1080; on a 1000-high canvas
            // avail is 960, so scale becomes 960/900 ≈ 1.067.
            float scale = Plugin.UiScale != null ? Plugin.UiScale.Value : 1f;
            RectTransform gui = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<RectTransform>() : null;
            // Without a canvas, avail is 0. The avail > 100 test then skips the clamp, and the raw
            // setting is used.
            float avail = gui != null ? gui.rect.height - 40f : 0f;
            if (avail > 100f && height * scale > avail) { scale = avail / height; }
            panel.localScale = Vector3.one * scale;
            // Panels are built with stock fonts, so fonts are switched here after scaling.
            FixFonts(panel);
        }

        internal static void ApplyHudScale(Transform root)
        {
            float scale = Plugin.UiScale != null ? Plugin.UiScale.Value : 1f;
            // The transform is only written when the scale really differs, so this can be called
            // repeatedly without resetting it. Unlike ApplyScale it neither clamps to the screen
            // nor fixes fonts.
            if (Mathf.Abs(root.localScale.x - scale) > 0.001f) { root.localScale = Vector3.one * scale; }
        }

        internal static Sprite Circle()
        {
            if (s_circle != null) { return s_circle; }
            // A filled 128px disc (inner radius 0), built once.
            return s_circle = MakeDisc(128, 0f);
        }

        internal static Sprite Ring()
        {
            if (s_ring != null) { return s_ring; }
            // Same disc with a hole of 0.84 of the outer radius, leaving a thin ring.
            return s_ring = MakeDisc(128, 0.84f);
        }

        // Simple glyphs for the action discs, drawn into a texture rather than taken from a font. Cached per kind.
        internal static Sprite GlyphIcon(string kind)
        {
            // On a cache miss, a 64x64 mask is drawn: white where Lit is true, transparent
            // elsewhere. Being white, it can be recolored through Image.color.
            if (s_glyphs.TryGetValue(kind, out Sprite cached) && cached != null) { return cached; }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Row 0 of a Unity texture is the bottom row, so y grows upward in every shape
                    // below. For example, the magnet's arc (dy <= 0) lies at the bottom and its
                    // arms point up.
                    pixels[y * 64 + x] = Lit(x, y) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels); tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            s_glyphs[kind] = sprite;
            return sprite;

            // Local function that captures kind and is evaluated once per pixel.
            bool Lit(int x, int y) // glyph shape in a 64px box centered at (32,32)
            {
                switch (kind)
                {
                    case "tiles": // four separate squares
                        // Each axis has two 19px spans (10–28 and 35–53) with a 6px gap, giving a
                        // 2x2 grid of squares.
                        bool tx = (x >= 10 && x < 29) || (x >= 35 && x < 54), ty = (y >= 10 && y < 29) || (y >= 35 && y < 54);
                        return tx && ty;
                    case "rect": // hollow rectangle
                        // The outer box is 44x36 and the hole 32x24, leaving a 6px border on every
                        // side.
                        bool outer = x >= 10 && x < 54 && y >= 14 && y < 50;
                        bool hole = x >= 16 && x < 48 && y >= 20 && y < 44;
                        return outer && !hole;
                    case "poly":
                        for (int i = 0; i < 5; i++) // pentagon outline
                        {
                            // Vertices sit on a radius-22 circle, the first at angle π/2 (straight
                            // up, since y grows upward), with 72° between neighbours.
                            float a0 = Mathf.PI / 2f + i * Mathf.PI * 2f / 5f, a1 = Mathf.PI / 2f + (i + 1) * Mathf.PI * 2f / 5f;
                            Vector2 p = new Vector2(32f + Mathf.Cos(a0) * 22f, 32f + Mathf.Sin(a0) * 22f);
                            Vector2 e = new Vector2(32f + Mathf.Cos(a1) * 22f, 32f + Mathf.Sin(a1) * 22f) - p;
                            // t is the pixel's projection onto the edge, clamped to the segment.
                            // The distance is therefore measured to the nearest point of the edge,
                            // giving a stroke about 7px wide.
                            float t = Mathf.Clamp01(Vector2.Dot(new Vector2(x, y) - p, e) / e.sqrMagnitude);
                            if ((p + e * t - new Vector2(x, y)).magnitude < 3.5f) { return true; }
                        }
                        return false;
                    case "erase":
                        // u and v are the pixel offsets rotated 45° (0.7071 ≈ 1/√2), with u
                        // pointing toward the upper right. The lit shape is a 44x18 diagonal band.
                        // Its upper-right half (u > 2) is hollowed out where |v| < 6, leaving two
                        // 3px rails.
                        float u = ((x - 32f) + (y - 32f)) * 0.7071f, v = ((x - 32f) - (y - 32f)) * 0.7071f;
                        return Mathf.Abs(u) < 22f && Mathf.Abs(v) < 9f && !(u > 2f && Mathf.Abs(v) < 6f);
                    case "magnet": // U horseshoe: two arms and a base
                        // Centered at (32,30). The lower half-ring spans radius 10–20, and the
                        // arms are 10px wide at |dx| 10–20, the same width as the ring, so they
                        // join it.
                        float dx = x - 32f, dy = y - 30f, r = Mathf.Sqrt(dx * dx + dy * dy);
                        bool arc = dy <= 0f && r >= 10f && r < 20f;
                        bool arms = dy > 0f && dy < 20f && ((dx >= -20f && dx < -10f) || (dx >= 10f && dx < 20f));
                        return arc || arms;
                    default: // three horizontal bars
                        // Three 8px bars separated by 8px gaps, each 44px wide.
                        bool all = (y >= 12 && y < 20) || (y >= 28 && y < 36) || (y >= 44 && y < 52);
                        return all && x >= 10 && x < 54;
                }
            }
        }

        /// <summary>
        /// inner is a fraction of the outer radius; 0 gives a solid disc. Distances are measured
        /// from pixel centers (+0.5). For size 128: half is 64 and outer 63, so a pixel at distance
        /// 62.5 gets alpha 1, one at 63.5 gets 0, and one in between is partly transparent.
        /// </summary>
        private static Sprite MakeDisc(int size, float inner)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            float half = size / 2f, outer = half - 1f, innerR = outer * inner;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - half) * (x + 0.5f - half) + (y + 0.5f - half) * (y + 0.5f - half));
                    float a = Mathf.Clamp01(outer - d + 0.5f);
                    // Applies the same one-pixel ramp at the inner edge. Taking the minimum keeps
                    // only the band between the two radii; for the ring, innerR = 63 × 0.84 =
                    // 52.92.
                    if (inner > 0f) { a = Mathf.Min(a, Mathf.Clamp01(d - innerR + 0.5f)); }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // Uses 100 pixels per unit, matching Rounded.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100);
        }

        // Antialiased rounded square (48px texture, corner slice 14): stretches crisply at any size.
        internal static Sprite Rounded()
        {
            // Built once and shared by every Box and slider fill.
            if (s_rounded != null) { return s_rounded; }
            const int size = 48;
            const float radius = 14f;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance past the corner inset on each axis; zero along the straight edges.
                    float sx = Mathf.Max(0f, Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (size - radius)));
                    float sy = Mathf.Max(0f, Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (size - radius)));
                    // Example: corner pixel (0,0) has sx = sy = 13.5 and distance ≈ 19.09, so
                    // alpha is clamp(14 − 19.09 + 0.5) = 0. An edge-middle pixel has distance 0,
                    // so alpha is 1.
                    float a = Mathf.Clamp01(radius - Mathf.Sqrt(sx * sx + sy * sy) + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // The 14px border on all four sides makes the sprite 9-sliceable. Corners keep their
            // size while the center stretches, but only when the Image type is Sliced, as Box and
            // the slider fill set it.
            s_rounded = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.Tight, new Vector4(radius, radius, radius, radius));
            return s_rounded;
        }

        // First resolvable item (by prefab name) as an icon; ObjectDB first, then pieces, then status effects.
        internal static Sprite Icon(string name)
        {
            // Null or empty names return null and are not cached.
            if (string.IsNullOrEmpty(name)) { return null; }
            if (s_icons.TryGetValue(name, out Sprite cached) && cached != null) { return cached; }
            Sprite sprite = null;
            // Each alternative is tried in turn against item prefabs, build pieces and status
            // effects, stopping at the first that yields a sprite. Example: "AxeBronze|AxeStone"
            // uses AxeStone only if AxeBronze gives nothing.
            foreach (string key in name.Split('|')) // "|"-separated alternatives fall back in order
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Only the first entry of an item's icon array is used.
                if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                { sprite = drop.m_itemData.m_shared.m_icons[0]; }
                if (sprite == null && ZNetScene.instance != null)
                {
                    // Covers buildable prefabs, which are in ZNetScene rather than ObjectDB.
                    GameObject placeable = ZNetScene.instance.GetPrefab(key);
                    Piece piece = placeable != null ? placeable.GetComponent<Piece>() : null;
                    sprite = piece != null ? piece.m_icon : null;
                }
                if (sprite == null && ObjectDB.instance != null)
                {
                    // GetStatusEffect takes a hash, so the name is passed through the game's
                    // stable string hash. This is how JobIcon's default "Rested" can resolve.
                    StatusEffect se = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(key));
                    sprite = se != null ? se.m_icon : null;
                }
                if (sprite != null) { break; }
            }
            // The result is stored under the full request string, so the same string with
            // different alternatives is a separate entry.
            if (sprite != null) { s_icons[name] = sprite; }
            return sprite;
        }

        internal static Sprite JobIcon(VikingJob job)
        {
            // Maps each job to an icon request with fallbacks. Any job not listed gets "Rested".
            // The result can be null when none of the names resolve.
            switch (job)
            {
                case VikingJob.Woodcutter: return Icon("AxeBronze|AxeStone");
                case VikingJob.Miner: return Icon("PickaxeAntler|PickaxeBronze");
                case VikingJob.Gatherer: return Icon("Raspberry");
                case VikingJob.Farmer: return Icon("Cultivator|CarrotSeeds");
                case VikingJob.Stoker: return Icon("Coal");
                case VikingJob.Repairer: return Icon("Hammer");
                case VikingJob.Guard: return Icon("ShieldBanded|ShieldWood");
                case VikingJob.Cook: return Icon("CookedMeat");
                case VikingJob.Sorter: return Icon("piece_chest_wood");
                case VikingJob.Hunter: return Icon("Bow");
                case VikingJob.Keeper: return Icon("TrophyBoar");
                case VikingJob.Brewer: return Icon("MeadTasty");
                case VikingJob.Medic: return Icon("MeadHealthMinor");
                case VikingJob.Trainer: return Icon("TrainingDummy|piece_TrainingDummy|ShieldWood");
                case VikingJob.Miller: return Icon("windmill|BarleyFlour|Barley");
                case VikingJob.Fisher: return Icon("FishingRod|Fish1");
                case VikingJob.Steward: return Icon("Coins");
                default: return Icon("Rested");
            }
        }

        internal static Sprite RoleIcon(CombatRole role)
        {
            // Same pattern for combat roles, with "Club" for any unlisted role.
            switch (role)
            {
                case CombatRole.Melee: return Icon("SwordBronze|AxeBronze");
                case CombatRole.Tank: return Icon("ShieldBronzeBuckler|ShieldWood");
                case CombatRole.Archer: return Icon("Bow");
                case CombatRole.Healer: return Icon("MeadHealthMinor");
                case CombatRole.Mage: return Icon("StaffFireball|StaffGreenRoots|StaffEmbers");
                case CombatRole.Berserker: return Icon("AtgeirBronze|Battleaxe");
                default: return Icon("Club");
            }
        }

        internal static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchor and pivot at the parent's top-center. pos is therefore an offset from that
            // point, with negative y moving down, and the element hangs below it. Every other
            // factory here builds on this.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        internal static Image Box(Transform parent, Vector2 pos, Vector2 size, Color color, Sprite sprite = null)
        {
            var img = Rect(parent, "Box", pos, size).gameObject.AddComponent<Image>();
            // The default rounded sprite is stretched by slicing. A supplied sprite is drawn as
            // Simple, stretched whole.
            img.sprite = sprite ?? Rounded();
            img.type = sprite == null ? Image.Type.Sliced : Image.Type.Simple; // the rounded default is 9-sliced
            img.color = color;
            // Decorative boxes don't take raycasts, so they don't block clicks on controls beneath
            // them.
            img.raycastTarget = false;
            return img;
        }

        internal static Text Label(Transform parent, string text, Vector2 pos, Vector2 size, int fontSize,
            Color color, TextAnchor align = TextAnchor.MiddleCenter, bool bold = false, bool wrap = true)
        {
            RectTransform rt = Rect(parent, "Text", pos, size);
            var t = rt.gameObject.AddComponent<Text>();
            // The font is chosen at creation; labels made before a language change keep their old
            // font until FixFonts runs.
            t.font = TextFont(bold);
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = align;
            t.supportRichText = true;
            // Without wrap, text runs past the rect horizontally. Vertical overflow is allowed in
            // both cases.
            t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Text passes through Localize, so tokens in it are resolved; null becomes empty.
            // Unlike TextFont, this needs Localization.instance to exist.
            t.text = Localization.instance.Localize(text ?? "");
            // A 1px black outline, offset down-right, keeps text readable on any background.
            var outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        internal static Image IconImage(Transform parent, Sprite sprite, Vector2 pos, float size)
        {
            var img = Rect(parent, "Icon", pos, new Vector2(size, size)).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            // With no sprite, the Image is hidden instead of drawing a blank white square.
            img.enabled = sprite != null;
            return img;
        }

        // A status chip: icon + value + caption inside a rounded box.
        internal static void Chip(Transform parent, Vector2 pos, float width, Sprite icon, string value, string caption, Color valueColor)
        {
            // Cards are a fixed 58px tall. The 36px icon is centered 24px in from the left edge.
            var card = Box(parent, pos, new Vector2(width, 58f), ChipColor);
            IconImage(card.transform, icon, new Vector2(-width / 2f + 24f, -11f), 36f);
            float iconSize = icon != null ? 44f : 8f;
            // Text is shifted right by half the reserved icon space and narrowed by that space
            // plus 6px. Example: width 160 with an icon gives textLeft 22 and textW 110. Without
            // an icon, only 8px is reserved, giving textLeft 4 and textW 146.
            float textLeft = iconSize / 2f, textW = width - iconSize - 6f;
            Text valueText = Label(card.transform, value, new Vector2(textLeft, -6f), new Vector2(textW, 26f), 19, valueColor, TextAnchor.MiddleCenter, bold: true);
            // Best fit shrinks long values from 19 down to 11; the caption below shrinks from 12
            // to 9.
            valueText.resizeTextForBestFit = true;
            valueText.resizeTextMinSize = 11;
            valueText.resizeTextMaxSize = 19;
            Text captionText = Label(card.transform, caption, new Vector2(textLeft, -32f), new Vector2(textW, 20f), 12, Beige);
            captionText.resizeTextForBestFit = true;
            captionText.resizeTextMinSize = 9;
            captionText.resizeTextMaxSize = 12;
        }

        // Labeled progress bar.
        internal static void Bar(Transform parent, Vector2 pos, float width, string caption, float fraction, string text, Color fill)
        {
            // Layout is a 170px caption column, a 10px gap, then the bar filling the rest.
            // Example: width 500 at x 0 gives barW 320 and barX = −250 + 180 + 160 = 90, so the
            // bar spans −70 to 250.
            Label(parent, caption, new Vector2(pos.x - width / 2f + 85f, pos.y), new Vector2(170f, 24f), 15, Beige, TextAnchor.MiddleLeft);
            float barW = width - 170f - 10f;
            float barX = pos.x - width / 2f + 170f + 10f + barW / 2f;
            Image slot = Box(parent, new Vector2(barX, pos.y - 3f), new Vector2(barW, 18f), new Color(0f, 0f, 0f, 0.55f));
            float frac = Mathf.Clamp01(fraction);
            if (frac > 0.001f) // anchored at the slot's left edge so the fill grows rightward
            {
                // A nearly empty fraction draws no fill. Otherwise the fill is at least 12px wide,
                // so small values stay visible; 0.02 of 320 is 6.4, which rises to 12.
                RectTransform fillRt = Box(slot.transform, Vector2.zero, new Vector2(Mathf.Max(12f, barW * frac), 18f), fill).rectTransform;
                fillRt.anchorMin = fillRt.anchorMax = new Vector2(0f, 0.5f);
                fillRt.pivot = new Vector2(0f, 0.5f);
                fillRt.anchoredPosition = Vector2.zero;
            }
            // Added after the fill, so it draws on top of it.
            Label(slot.transform, text, new Vector2(0f, 1f), new Vector2(barW, 20f), 13, Color.white, TextAnchor.MiddleCenter, bold: true);
        }

        // Big round button with a caption under it (the top action row of the panel).
        internal static Button RoundButton(Transform parent, Vector2 pos, float diameter, Sprite icon, string caption, bool enabled, Action onClick, Action<bool> onHover = null)
        {
            // The root is 36px larger than the disc so the caption under it can be wider than the
            // disc.
            var root = Rect(parent, "RoundButton", pos, new Vector2(diameter + 36f, diameter + 36f));
            var disc = Rect(root, "Circle", Vector2.zero, new Vector2(diameter, diameter));
            var bg = disc.gameObject.AddComponent<Image>();
            bg.sprite = Circle();
            bg.color = enabled ? new Color(0.13f, 0.1f, 0.07f, 0.95f) : new Color(0.08f, 0.08f, 0.08f, 0.8f);
            // Same size as the disc. Aspect preservation is turned off so the ring covers it
            // exactly.
            var ring = IconImage(disc, Ring(), Vector2.zero, diameter);
            ring.preserveAspect = false;
            ring.color = enabled ? Orange : new Color(0.4f, 0.4f, 0.4f, 0.8f);
            // Because the pivot is at the top, the icon's top is at −0.18d and its center at
            // −0.18d − 0.32d = −0.5d, the disc's center.
            var ico = IconImage(disc, icon, new Vector2(0f, -diameter * 0.18f), diameter * 0.64f);
            ico.color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            // Caption under the disc.
            Text cap = Label(root, caption, new Vector2(0f, -diameter - 1f), new Vector2(diameter + 36f, 32f), 13, enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f), TextAnchor.UpperCenter);
            cap.resizeTextForBestFit = true;
            cap.resizeTextMinSize = 9;
            cap.resizeTextMaxSize = 13;
            // The button sits on the disc only. The caption and icon don't take raycasts, so only
            // the disc background reacts to clicks.
            var button = disc.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            ColorBlock cb = button.colors;
            // The color tint multiplies the background's color. disabledColor is white so the
            // disabled look comes only from the grey colors chosen above.
            cb.normalColor = Color.white; cb.highlightedColor = new Color(1.6f, 1.35f, 1f); cb.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            cb.disabledColor = Color.white; cb.colorMultiplier = 1.5f;
            button.colors = cb;
            button.interactable = enabled;
            // Wrapped because Button.onClick takes a UnityAction, not an Action.
            if (onClick != null) { button.onClick.AddListener(() => onClick()); }
            Hover(disc.gameObject, onHover);
            return button;
        }

        // Stock Jotunn button, anchored at the top center of its parent.
        internal static Button WideButton(Transform parent, string text, Vector2 pos, float width, float height, bool enabled, Action onClick, Action<bool> onHover = null)
        {
            // Jotunn creates the button anchored at the top-center. The text is localized before
            // being passed in.
            var go = GUIManager.Instance.CreateButton(Localization.instance.Localize(text), parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, width, height);
            var rt = (RectTransform)go.transform;
            // Moving the pivot to the top makes pos describe the top edge, as with Rect.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            Text label = go.GetComponentInChildren<Text>();
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10;
            label.resizeTextMaxSize = label.fontSize; // shrink only, never inflate
            var button = go.GetComponent<Button>();
            // Uses the stock button's own disabled appearance.
            button.interactable = enabled;
            if (onClick != null) { button.onClick.AddListener(() => onClick()); }
            Hover(go, onHover);
            return button;
        }

        // Slider built from scratch: rounded orange fill and a round thumb on a dark track.
        internal static Slider Slider(Transform parent, Vector2 pos, float width, float min, float max, float value, bool wholeNumbers, Action<float> onChange)
        {
            RectTransform root = Rect(parent, "Slider", pos, new Vector2(width, 28f));
            // Created through Box for its rounded sliced sprite, then re-anchored to stretch
            // across the full width: 10px tall and vertically centered. The position and size
            // passed here are overwritten.
            Image bg = Box(root, new Vector2(0f, -9f), new Vector2(width, 10f),
                new Color(0f, 0f, 0f, 0.6f));
            bg.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            bg.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            bg.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            bg.rectTransform.sizeDelta = new Vector2(0f, 10f);
            bg.rectTransform.anchoredPosition = Vector2.zero;

            // The Slider component sets the fill's anchors from the value, stretching it from 0 to
            // the value across this area. The zero sizeDelta makes the fill match those anchors
            // exactly. The −14 inset keeps the fill 7px inside each end of the track.
            var fillArea = new GameObject("Fill Area", typeof(RectTransform)).GetComponent<RectTransform>();
            fillArea.SetParent(root, false);
            fillArea.anchorMin = new Vector2(0f, 0.5f);
            fillArea.anchorMax = new Vector2(1f, 0.5f);
            fillArea.sizeDelta = new Vector2(-14f, 10f);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            fill.SetParent(fillArea, false);
            fill.sizeDelta = Vector2.zero;
            Image fillImg = fill.GetComponent<Image>();
            fillImg.sprite = Rounded();
            fillImg.type = Image.Type.Sliced;
            fillImg.color = Orange;
            fillImg.raycastTarget = false;

            // Inset 12px on each side, so at value 0 the 26px thumb's center is 12px from the
            // root's left edge. The Slider sets the handle's vertical anchors, so it spans the
            // full 28px height.
            var handleArea = new GameObject("Handle Slide Area", typeof(RectTransform)).GetComponent<RectTransform>();
            handleArea.SetParent(root, false);
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.sizeDelta = new Vector2(-24f, 0f);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            handle.SetParent(handleArea, false);
            handle.sizeDelta = new Vector2(26f, 0f);
            Image handleImg = handle.GetComponent<Image>();
            handleImg.sprite = Circle();
            handleImg.color = new Color(1f, 0.85f, 0.6f);

            var slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            // Transition tints go to the thumb, not the track.
            slider.targetGraphic = handleImg;
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            // The initial value is clamped and set without raising the event. Building the slider
            // therefore doesn't call onChange; for example, value 15 with max 10 shows 10
            // silently.
            slider.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
            if (onChange != null) { slider.onValueChanged.AddListener(v => onChange(v)); }
            return slider;
        }

        internal static void Hover(GameObject go, Action<bool> onHover)
        {
            // A null callback adds nothing, so no EventTrigger is created.
            if (onHover == null) { return; }
            // Reuses an existing trigger. Each call appends another enter/exit pair, so calling
            // twice on one object runs both callbacks.
            EventTrigger trigger = go.GetComponent<EventTrigger>() ?? go.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => onHover(true));
            trigger.triggers.Add(enter);
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => onHover(false));
            trigger.triggers.Add(exit);
        }

        // Cut a localized name before its first " — ", " (" or ": ".
        internal static string ShortCaption(string localized)
        {
            string s = localized ?? "";
            // Starts uncut. Each separator found lowers the cut to its position, so the earliest
            // one wins. i > 0 ignores a separator at the very start, which would leave an empty
            // string. Example: "Woodcutter — fells trees (x2)" becomes "Woodcutter". Null becomes
            // empty.
            int cut = s.Length;
            foreach (string sep in new[] { " — ", " (", ": " })
            {
                int i = s.IndexOf(sep, StringComparison.Ordinal);
                if (i > 0 && i < cut) { cut = i; }
            }
            return s.Substring(0, cut);
        }

        internal static void Clear(Transform parent)
        {
            // Destroy takes effect only at the end of the frame. Deactivating first hides each
            // child at once, though they still count in childCount until the frame ends.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }
    }
}
