/*
 * Builds a modal menu in code on each Open and tears it down in Close, with all state in static
 * fields so only one menu exists at a time. Open stacks sections top-down with a running y offset
 * (portrait, title, bars, stat chips, body card, warning, search, slider, icon choices, text
 * replies, hint line), then sizes the panel to the space used. Each control that can act is also
 * recorded in s_nav, which UpdateGamepad walks for focus and activation. Update reads button-down
 * edges, so it relies on being polled every frame; it also closes the menu when the player leaves
 * the anchor's range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc;

// In-world menu shared by NPCs, chests and other interactables: a dark woodpanel with orange labels, icon
// and text buttons, stat chips, bars, a search field and a slider drawn in code. It blocks input while
// open, and choosing an option closes it before the option acts. At most one dialog at a time.
internal static class VikingDialog
{
    /// <summary>
    /// One menu entry. Enabled is passed to the button and also keeps the entry from gamepad focus
    /// and activation. A null OnClick means choosing the entry only closes the menu.
    /// </summary>
    public sealed class Option
    {
        public readonly string Label;
        public readonly bool Enabled;
        public readonly Action OnClick;
        public Sprite Icon;

        public Option(string label, bool enabled = true, Action onClick = null) { Label = label; Enabled = enabled; OnClick = onClick; }

        // Builder form: an option with an icon is shown as a round icon button with a short caption
        // instead of a wide text button.
        public Option WithIcon(string prefab) { Icon = VikingUi.Icon(prefab); return this; }
        // Sprite overload for icons that are not a prefab's item icon.
        public Option WithIcon(Sprite icon) { Icon = icon; return this; }
    }

    /// <summary>
    /// Optional slider section. Value is snapped to Step and clamped to Min..Max before it is
    /// shown. Describe formats the value and falls back to a whole number. The apply button and
    /// gamepad stepping exist only when Apply is set.
    /// </summary>
    public sealed class SliderSpec
    {
        public string Caption;
        public float Min;
        public float Max;
        public float Value;
        public Func<float, string> Describe;
        public string ApplyLabel;
        public Action<float> Apply;
        public float Step = 1f;
        public bool Enabled = true;
    }

    /// <summary>
    /// Optional search field; Submit receives the typed text after the menu has already closed.
    /// </summary>
    public sealed class SearchSpec
    {
        public string Value;
        public string Placeholder;
        public string SubmitLabel;
        public Action<string> Submit;
    }

    /// <summary>
    /// Optional decorations for Open; Stat and Bar return the same instance so calls can be
    /// chained.
    /// </summary>
    public sealed class Extras
    {
        public string Subtitle;
        public string Warning;
        public SliderSpec Slider;
        public SearchSpec Search;
        public Texture Portrait;
        /// <summary>
        /// Drawn only when icon, hint and click are all non-null and no Portrait is set.
        /// </summary>
        public (Sprite icon, string hint, Action click)? Corner;
        public readonly List<(Sprite icon, string numeral, string caption, Color color)> Stats = new();
        public readonly List<(string caption, float fraction, string text, Color color)> Bars = new();

        public Extras Stat(string icon, string value, string caption, Color? color = null)
        {
            Stats.Add((VikingUi.Icon(icon), value, caption, color ?? Color.white));
            return this;
        }

        public Extras Stat(Sprite icon, string value, string caption, Color? color = null)
        {
            Stats.Add((icon, value, caption, color ?? Color.white));
            return this;
        }

        public Extras Bar(string caption, float fraction, string text, Color? color = null)
        {
            // Bars default to the orange accent; fraction and text go to VikingUi.Bar as given.
            Bars.Add((caption, fraction, text, color ?? VikingUi.Orange));
            return this;
        }
    }

    /// <summary>
    /// Layout sizes in UI units. Content width is Width minus 70, which is 710. Icon buttons are
    /// Diameter wide and placed in CellWidth by CellHeight cells. MaxTalkDistance is the world
    /// distance beyond which Update closes the menu.
    /// </summary>
    private const float Width = 780f;
    private const float MaxTalkDistance = 6f;
    private const float Diameter = 58f;
    private const float CellWidth = 102f;
    private const float CellHeight = 104f;

    private static GameObject s_panel;
    private static VikingNpc s_npc;
    // Where the window hangs from the range check: a NPC, or whatever an interactable block declares.
    private static Transform s_anchor;

    public static bool IsOpen => s_panel != null;
    /// <summary>
    /// Null while closed, so callers can ask whether a given NPC's menu is up without checking
    /// IsOpen.
    /// </summary>
    public static VikingNpc CurrentNpc => IsOpen ? s_npc : null;

    public static void Open(VikingNpc npc, string title, string body, List<Option> options, Extras extras = null)
        => Open(npc, npc != null ? npc.transform : null, title, body, options, extras);

    // Anchor-only form for interactable non-NPC blocks (the shipwreck chest) that share the look.
    public static void Open(Transform anchor, string title, string body, List<Option> options, Extras extras = null)
        => Open(null, anchor, title, body, options, extras);

    private static void Open(VikingNpc npc, Transform anchor, string title, string body, List<Option> options, Extras extras)
    {
        // Navigation state is reset before the early return, so a missing GUI root leaves no menu
        // and no stale focus or slider.
        Close();
        s_nav.Clear();
        s_focus = -1;
        s_slider = null;
        if (GUIManager.CustomGUIFront == null) return;
        s_npc = npc;
        s_anchor = anchor;
        extras ??= new Extras();

        // The panel starts 400 high and is resized at the end. y is a running top-down offset that
        // each section lowers by the space it used.
        RectTransform r = (RectTransform)(s_panel = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, 400f, false)).transform;
        Transform panel = r;
        float inner = Width - 70f;
        float y = -24f;
        float titlePad = 0f;
        if (extras.Portrait != null)
        {
            // A framed face-pane on the left of the title row: orange rectangle with the RawImage inset.
            UnityEngine.UI.Image frame = VikingUi.Box(panel, new Vector2(-inner / 2f + 52f, -16f), new Vector2(CellHeight, CellHeight), VikingUi.Orange, null);
            GameObject face = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage));
            face.transform.SetParent(frame.transform, false);
            RectTransform faceRect = (RectTransform)face.transform;
            faceRect.anchorMin = faceRect.anchorMax = new Vector2(0.5f, 0.5f);
            faceRect.sizeDelta = new Vector2(96f, 96f);
            face.GetComponent<RawImage>().texture = extras.Portrait;
            face.GetComponent<RawImage>().raycastTarget = false;
            titlePad = 60f;
        }

        (Sprite icon, string hint, Action click)? corner = extras.Corner;
        if (corner.HasValue)
        {
            Sprite icon = corner.Value.icon;
            string hint = corner.Value.hint;
            Action click = corner.Value.click;
            if (icon != null && hint != null && click != null && extras.Portrait == null)
            {
                // Round button beside the title with its hint next to it; dialogs with a portrait skip it.
                Text cornerHint = VikingUi.Label(panel, "", new Vector2(-inner / 2f + 150f, -20f), new Vector2(220f, 22f), 13, VikingUi.Beige, TextAnchor.MiddleLeft);
                VikingUi.RoundButton(panel, new Vector2(-inner / 2f + 26f, -8f), 34f, icon, "", true,
                    () => click?.Invoke(),
                    over => cornerHint.text = over ? Localization.instance.Localize(hint) : "");
            }
        }

        VikingUi.Label(panel, title, new Vector2(titlePad, y), new Vector2(inner - titlePad * 2f, 36f), 26, VikingUi.Orange, TextAnchor.MiddleCenter, true);
        y -= 38f;
        if (!string.IsNullOrEmpty(extras.Subtitle))
        {
            VikingUi.Label(panel, extras.Subtitle, new Vector2(titlePad, y), new Vector2(inner - titlePad * 2f, 24f), 16, VikingUi.Beige, TextAnchor.MiddleCenter);
            y -= 28f;
        }
        y -= 4f;
        // With a portrait, the content below starts beneath the face so it doesn't crowd it.
        if (extras.Portrait != null) y = Mathf.Min(y, -128f);

        foreach ((string caption, float fraction, string text, Color color) in extras.Bars)
        {
            VikingUi.Bar(panel, new Vector2(0f, y), inner - 20f, caption, fraction, text, color);
            y -= 28f;
        }

        if (extras.Bars.Count > 0) y -= 4f;
        if (extras.Stats.Count > 0)
        {
            // Chips are 112 wide with 8 between them, so a row holds floor((710 + 8) / 120) = 5. A
            // row of 3 starts at -(3 * 112 + 2 * 8) / 2 + 56 = -120, putting chips at -120, 0 and
            // 120.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((inner + 8f) / 120f));
            for (int i = 0; i < extras.Stats.Count; i += perRow)
            {
                int count = Mathf.Min(perRow, extras.Stats.Count - i);
                float startX = -(count * 112f + (count - 1) * 8f) / 2f + 56f;
                for (int j = 0; j < count; j++)
                {
                    (Sprite icon, string numeral, string caption, Color color) stat = extras.Stats[i + j];
                    VikingUi.Chip(panel, new Vector2(startX + j * 120f, y), 112f, stat.icon, stat.numeral, stat.caption, stat.color);
                }
                y -= 66f;
            }
            y -= 2f;
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            // The card is made at a nominal height, then resized to the text's preferred height
            // (at least 22) plus 20 of padding; y drops by that height plus 30.
            UnityEngine.UI.Image card = VikingUi.Box(panel, new Vector2(0f, y), new Vector2(inner, 40f), VikingUi.CardColor);
            Text bodyText = VikingUi.Label(card.transform, body, new Vector2(0f, -10f), new Vector2(inner - 36f, 20f), 16, Color.white, TextAnchor.UpperLeft);
            float h = Mathf.Max(22f, bodyText.preferredHeight);
            bodyText.rectTransform.sizeDelta = new Vector2(inner - 36f, h);
            card.rectTransform.sizeDelta = new Vector2(inner, h + 20f);
            y -= h + 30f;
        }

        if (!string.IsNullOrEmpty(extras.Warning))
        {
            Text warn = VikingUi.Label(panel, extras.Warning, new Vector2(0f, y), new Vector2(inner, 20f), 14, VikingUi.Warn, TextAnchor.MiddleCenter);
            float h = Mathf.Max(18f, warn.preferredHeight);
            warn.rectTransform.sizeDelta = new Vector2(inner, h);
            y -= h + 8f;
        }

        // Dialog controls take focus in the order they are built: the search field, then the slider.
        if (extras.Search != null) y = AddSearch(panel, extras.Search, y, inner);
        if (extras.Slider != null) y = AddSlider(panel, extras.Slider, y, inner);

        // Options split on whether an icon is set. Icon choices form a grid above the text
        // replies, and s_nav records them in that order, after any search and slider entries.
        List<Option> choices = options.Where(option => option.Icon != null).ToList();
        List<Option> replies = options.Where(option => option.Icon == null).ToList();
        if (choices.Count > 0)
        {
            // perRow is floor(710 / 102) = 6. When more rows are needed the items are spread
            // evenly: 8 choices give 2 rows, then perRow = (8 + 1) / 2 = 4, so rows of 4 and 4
            // instead of 6 and 2.
            int perRow = Mathf.Max(1, Mathf.FloorToInt(inner / CellWidth));
            int rows = (choices.Count + perRow - 1) / perRow;
            if (rows > 1) perRow = (choices.Count + rows - 1) / rows;
            for (int i = 0; i < choices.Count; i += perRow)
            {
                int count = Mathf.Min(perRow, choices.Count - i);
                // Centres each row: for 4 buttons startX = -3 * 102 / 2 = -153, placing them at
                // -153, -51, 51 and 153.
                float startX = -(count - 1) * CellWidth / 2f;
                for (int j = 0; j < count; j++)
                {
                    Option option = choices[i + j];
                    string full = Localization.instance.Localize(option.Label);
                    Button button = VikingUi.RoundButton(panel, new Vector2(startX + j * CellWidth, y), Diameter,
                        option.Icon, VikingUi.ShortCaption(full), option.Enabled,
                        () => Choose(option),
                        inside => ShowHint(inside ? full : null));
                    s_nav.Add(((RectTransform)button.transform, option.Enabled, () => Choose(option), full));
                }
                y -= CellHeight;
            }
        }

        // Text replies: one wide column, or two columns when there are more than four.
        if (replies.Count > 0)
        {
            bool paired = replies.Count > 4;
            float width = paired ? (inner - 20f) / 2f : Mathf.Min(inner - 40f, 520f);
            for (int i = 0; i < replies.Count; i++)
            {
                Option option = replies[i];
                // Paired buttons are (710 - 20) / 2 = 345 wide at x = ±182.5, with even indices on
                // the left and odd on the right. For 5 replies that makes 3 rows, so y later drops
                // by 3 * 46.
                int row = paired ? i / 2 : i;
                float x = paired ? ((i % 2 == 0 ? -1f : 1f) * (width / 2f + 10f)) : 0f;
                string full = Localization.instance.Localize(option.Label);
                Button button = VikingUi.WideButton(panel, option.Label, new Vector2(x, y - row * 46f), width, 40f, option.Enabled, () => Choose(option),
                    inside => ShowHint(inside ? full : null));
                s_nav.Add(((RectTransform)button.transform, option.Enabled, () => Choose(option), full));
            }
            y -= (paired ? (replies.Count + 1) / 2 : replies.Count) * 46f;
        }

        s_hint = VikingUi.Label(panel, "", new Vector2(0f, y - 2f), new Vector2(inner, 22f), 14, VikingUi.Muted, TextAnchor.MiddleCenter);
        y -= 30f;

        // Height is the total used offset plus a 14 margin; ApplyScale gets the same figure.
        float height = -y + 14f;
        r.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        VikingUi.ApplyScale(panel, height);
        // Matched by the BlockInput(false) in Close, which runs only when a panel exists, so the
        // two calls stay paired.
        GUIManager.BlockInput(true);
    }

    private static float AddSlider(Transform panel, SliderSpec spec, float y, float inner)
    {
        VikingUi.Label(panel, spec.Caption, new Vector2(0f, y), new Vector2(inner - 20f, 22f), 16, VikingUi.Beige, TextAnchor.MiddleLeft);
        Text value = VikingUi.Label(panel, "", new Vector2(0f, y - 24f), new Vector2(inner - 20f, 22f), 16, Color.white, TextAnchor.MiddleCenter, true);
        // current is shared by the value label, the slider callback and apply, so the apply button
        // always uses the last snapped position.
        float current = Snap(spec.Value, spec);
        float barWidth = inner - 80f;
        value.text = Localization.instance.Localize(spec.Describe?.Invoke(current) ?? current.ToString("0"));
        Slider slider = VikingUi.Slider(panel, new Vector2(0f, y - 50f), barWidth, spec.Min, spec.Max, current, false, raw =>
        {
            current = Snap(raw, spec);
            value.text = Localization.instance.Localize(spec.Describe?.Invoke(current) ?? current.ToString("0"));
        });
        slider.interactable = spec.Enabled;
        VikingUi.Label(panel, spec.Min.ToString("0"), new Vector2(-barWidth / 2f - 22f, y - 50f), new Vector2(40f, 28f), 13, VikingUi.Muted, TextAnchor.MiddleCenter);
        VikingUi.Label(panel, spec.Max.ToString("0"), new Vector2(barWidth / 2f + 22f, y - 50f), new Vector2(40f, 28f), 13, VikingUi.Muted, TextAnchor.MiddleCenter);
        // Only a slider with Apply gets a button, a nav entry and s_slider. Without Apply the
        // slider is mouse-only and its section is 44 units shorter.
        if (spec.Apply != null)
        {
            // Close runs first so that Apply can open another menu without it being destroyed.
            Action apply = () => { Close(); spec.Apply(current); };
            Button ok = VikingUi.WideButton(panel, spec.ApplyLabel ?? "OK", new Vector2(0f, y - 86f), 300f, 38f, spec.Enabled, apply);
            s_nav.Add(((RectTransform)ok.transform, spec.Enabled, apply, Localization.instance.Localize(spec.ApplyLabel ?? "OK")));
            s_slider = slider;
            return y - 134f;
        }
        return y - 90f;
    }

    // A text field inside the menu — the friend search without a second window.
    private static float AddSearch(Transform panel, SearchSpec spec, float y, float inner)
    {
        // The field is inner - 150 wide and sits 65 left of centre, leaving room at the right edge
        // for the 120-wide submit button centred at inner / 2 - 65.
        float width = inner - 150f;
        UnityEngine.UI.Image box = VikingUi.Box(panel, new Vector2(-65f, y), new Vector2(width, 38f), VikingUi.CardColor);
        box.raycastTarget = true;
        Text text = VikingUi.Label(box.transform, spec.Value ?? "", new Vector2(0f, -4f), new Vector2(width - 24f, 30f), 16, Color.white, TextAnchor.MiddleLeft);
        Text placeholder = VikingUi.Label(box.transform, spec.Placeholder ?? "", new Vector2(0f, -4f), new Vector2(width - 24f, 30f), 16, VikingUi.Muted, TextAnchor.MiddleLeft);
        UnityEngine.UI.InputField input = box.gameObject.AddComponent<UnityEngine.UI.InputField>();
        input.textComponent = text;
        input.placeholder = placeholder;
        input.text = spec.Value ?? "";
        input.lineType = UnityEngine.UI.InputField.LineType.SingleLine;
        input.characterLimit = 80;
        // The text is read before Close, since Close destroys the panel that holds the field.
        Action submit = () => { string value = input.text; Close(); spec.Submit?.Invoke(value); };
        Button ok = VikingUi.WideButton(panel, spec.SubmitLabel ?? "Search", new Vector2(inner / 2f - 65f, y), 120f, 38f, true, submit);
        s_nav.Add(((RectTransform)ok.transform, true, submit, Localization.instance.Localize(spec.SubmitLabel ?? "Search")));
        return y - 48f;
    }

    private static float Snap(float raw, SliderSpec spec)
    {
        // A zero or negative Step falls back to 1. With Step 5, a raw 37 becomes round(7.4) * 5 =
        // 35, which is then clamped to Min..Max.
        float step = spec.Step > 0f ? spec.Step : 1f;
        return Mathf.Clamp(Mathf.Round(raw / step) * step, spec.Min, spec.Max);
    }

    // Every choice closes the window before acting; an option that wants a follow-up menu opens it itself.
    private static void Choose(Option option)
    {
        // The order matters: if Close ran after OnClick, it would destroy any menu the option had
        // just opened.
        Close();
        option.OnClick?.Invoke();
    }

    // One hint line for all buttons.
    private static Text s_hint;

    private static void ShowHint(string text)
    {
        if (s_hint != null) s_hint.text = text ?? "";
    }

    /// <summary>
    /// Can be called with no menu open; it then only clears the NPC, anchor and focus-ring
    /// references. The ring needs no Destroy of its own, because ShowFocus parents it under a
    /// button inside the destroyed panel.
    /// </summary>
    public static void Close()
    {
        if (s_panel != null)
        {
            UnityEngine.Object.Destroy(s_panel);
            s_panel = null;
            s_hint = null;
            GUIManager.BlockInput(false);
        }
        s_npc = null;
        s_anchor = null;
        s_focusRing = null;
    }

    // Closes once the player dies or walks away from the anchor; otherwise drives gamepad navigation.
    public static void Update()
    {
        if (!IsOpen) return;
        Player player = Player.m_localPlayer;
        // A destroyed anchor compares equal to null under Unity's object rules, so it also closes
        // the menu.
        if (player == null || player.IsDead() || s_anchor == null || Vector3.Distance(player.transform.position, s_anchor.position) > MaxTalkDistance) Close();
        else if (ZInput.IsGamepadActive()) UpdateGamepad();
    }

    // ---------------------------------------------------------------------------------- gamepad menus
    private static readonly List<(RectTransform rect, bool enabled, Action act, string hint)> s_nav = new();
    private static int s_focus = -1;
    private static Image s_focusRing;
    private static Slider s_slider;

    private static bool Pressed(params string[] buttons) => buttons.Any(ZInput.GetButtonDown);

    private static void UpdateGamepad()
    {
        if (Pressed("JoyButtonB")) { Close(); return; }
        if (s_nav.Count == 0) return;
        // Hotbar buttons move the slider by a twentieth of its range, such as 5 per press on 0 to
        // 100, clamped to the ends.
        if (s_slider != null && s_slider.interactable)
        {
            float step = (s_slider.maxValue - s_slider.minValue) / 20f;
            if (Pressed("JoyHotbarRight")) s_slider.value = Mathf.Min(s_slider.maxValue, s_slider.value + step);
            if (Pressed("JoyHotbarLeft")) s_slider.value = Mathf.Max(s_slider.minValue, s_slider.value - step);
        }
        int dir = Pressed("JoyDPadDown", "JoyDPadRight", "JoyLStickDown", "JoyLStickRight") ? 1
            : Pressed("JoyDPadUp", "JoyDPadLeft", "JoyLStickUp", "JoyLStickLeft") ? -1 : 0;
        // Focus is placed on the first gamepad frame even without input, and moves on any
        // direction. The scan wraps and skips disabled entries; if all are disabled, s_focus stays
        // -1.
        if (s_focus < 0 || dir != 0)
        {
            int from = s_focus < 0 ? (dir < 0 ? 0 : -1) : s_focus;
            for (int i = 1; i <= s_nav.Count; i++)
            {
                // The double modulo keeps the index non-negative: with 4 entries, focus 0 and dir
                // -1 give ((0 - 1) % 4 + 4) % 4 = 3. With no focus, from is -1 for down or no
                // input, landing on entry 0, and 0 for up, landing on the last entry.
                int candidate = ((from + (dir == 0 ? 1 : dir) * i) % s_nav.Count + s_nav.Count) % s_nav.Count;
                if (s_nav[candidate].enabled) { s_focus = candidate; break; }
            }
            ShowFocus();
        }
        // A acts only on an in-range, enabled focused entry.
        if (s_focus >= 0 && s_focus < s_nav.Count && s_nav[s_focus].enabled && Pressed("JoyButtonA")) s_nav[s_focus].act();
    }

    private static void ShowFocus()
    {
        if (s_focus < 0 || s_focus >= s_nav.Count || s_nav[s_focus].rect == null) return;
        RectTransform target = s_nav[s_focus].rect;
        if (s_focusRing == null)
        {
            GameObject go = new GameObject("FocusRing", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            s_focusRing = go.GetComponent<UnityEngine.UI.Image>();
            s_focusRing.raycastTarget = false;
        }
        // Round icon buttons get a round ring (a rectangular frame around a circular button looks wrong);
        // panel and text buttons keep the rounded warm-amber rectangle.
        bool round = Mathf.Abs(target.rect.width - target.rect.height) < 2f;
        s_focusRing.sprite = round ? VikingUi.Ring() : VikingUi.Rounded();
        s_focusRing.type = round ? UnityEngine.UI.Image.Type.Simple : UnityEngine.UI.Image.Type.Sliced;
        s_focusRing.color = new Color(1f, 0.85f, 0.4f, round ? 1f : 0.55f);
        RectTransform ring = (RectTransform)s_focusRing.transform;
        // The ring is reparented into the focused control and stretched 6 units past each edge. It
        // is moved first among its siblings, so it draws behind the button's own graphics.
        ring.SetParent(target, false);
        ring.SetAsFirstSibling();
        ring.anchorMin = Vector2.zero;
        ring.anchorMax = Vector2.one;
        ring.offsetMin = new Vector2(-6f, -6f);
        ring.offsetMax = new Vector2(6f, 6f);
        ShowHint(s_nav[s_focus].hint); // show focused choice's details — pointer hover gives them on desktop
    }
}
