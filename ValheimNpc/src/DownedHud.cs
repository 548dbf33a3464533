/*
 * Builds one screen panel on first use: a radial ring over two backing circles, a large number
 * with a unit line, a title, a status line, and a thin bar with a caption. ShowDowned and
 * ShowHelping reuse the same widgets in two modes, so each call resets every text, colour and fill
 * direction the other mode may have changed. The panel stays active until Hide is called. Ensure
 * returns false until Jotunn's back canvas exists, and both show calls do nothing until then.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    /// Countdown shown while a settler is downed, and progress shown
    /// while helping one back up.
    internal static class DownedHud
    {
        const float Size = 132f;
        const float Width = 380f;
        const float BarWidth = 200f;
        const float BarHeight = 8f;
        static readonly Color Calm = new Color(1f, 0.62f, 0.25f);
        static readonly Color Urgent = new Color(0.95f, 0.2f, 0.15f);
        static readonly Color Helping = new Color(0.45f, 0.9f, 0.45f);

        static GameObject s_root;
        static Image s_ring;
        static Text s_number;
        static Text s_unit;
        static Text s_title;
        static Text s_status;
        static GameObject s_bar;
        static RectTransform s_barFill;
        static Image s_barFillImage;
        static Text s_barCaption;

        internal static void ShowDowned(float left, float total, float giveUp, string helper)
        {
            if (!Ensure()) return;
            // Example: with 15 seconds left of 60, the ring is a quarter full. A total of zero or
            // less gives an empty ring.
            float fraction = total > 0f ? Mathf.Clamp01(left / total) : 0f;
            // InverseLerp maps 20 or more seconds to the calm colour and 5 or fewer to the urgent
            // one. At 12.5 seconds the colour is halfway between them.
            var color = Color.Lerp(Urgent, Calm, Mathf.InverseLerp(5f, 20f, left));
            if (left < 10f)
            {
                // Under ten seconds the alpha pulses between 0.65 and 1, once about every 0.79
                // seconds, because |sin(4t)| repeats every π/4.
                color.a = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 4f));
            }
            // Drains counterclockwise here, while helping mode fills clockwise, so the direction
            // has to be set on every call.
            s_ring.fillClockwise = false;
            s_ring.fillAmount = fraction;
            s_ring.color = color;
            // Rounding up means 0.2 seconds still shows "1".
            s_number.text = Mathf.CeilToInt(left).ToString();
            s_number.color = left < 10f ? Urgent : Color.white;
            s_unit.text = Localization.instance.Localize("$vnpc_downed_seconds");
            s_title.text = Localization.instance.Localize("$vnpc_downed_title");
            s_title.color = Urgent;
            // A helper name goes into the localized format string; a null name shows the waiting
            // text and the muted colour instead.
            s_status.text = helper != null
                ? string.Format(Localization.instance.Localize("$vnpc_downed_helper"), helper)
                : Localization.instance.Localize("$vnpc_downed_wait");
            s_status.color = helper != null ? Helping : VikingUi.Beige;
            s_bar.SetActive(true);
            // giveUp is clamped to the range 0 to 1 and scales the fill width; for example, 0.5
            // gives 100 of the 200 pixels.
            s_barFill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(giveUp), BarHeight);
            s_barFillImage.color = Urgent;
            s_barCaption.text = Localization.instance.Localize(giveUp > 0f ? "$vnpc_downed_giving_up" : "$vnpc_downed_give_up");
            s_barCaption.color = giveUp > 0f ? Urgent : VikingUi.Muted;
            // The HUD scale is applied again on every show, not only at build time.
            VikingUi.ApplyHudScale(s_root.transform);
            s_root.SetActive(true);
        }

        internal static void ShowHelping(string name, float progress)
        {
            if (!Ensure()) return;
            s_ring.fillClockwise = true;
            s_ring.fillAmount = Mathf.Clamp01(progress);
            s_ring.color = Helping;
            // Example: a progress of 0.37 shows "37%". At zero the number is blank and the status
            // asks the player to hold.
            s_number.text = progress > 0f ? Mathf.RoundToInt(progress * 100f) + "%" : "";
            s_number.color = Color.white;
            s_unit.text = "";
            s_title.text = string.Format(Localization.instance.Localize("$vnpc_help_title"), name);
            s_title.color = VikingUi.Orange;
            s_status.text = Localization.instance.Localize(progress > 0f ? "$vnpc_help_keep" : "$vnpc_help_hold");
            s_status.color = VikingUi.Beige;
            // The bar belongs to downed mode only; ShowDowned turns it back on.
            s_bar.SetActive(false);
            VikingUi.ApplyHudScale(s_root.transform);
            s_root.SetActive(true);
        }

        internal static void Hide()
        {
            // Safe to call before the panel was ever built.
            if (s_root != null && s_root.activeSelf)
            {
                s_root.SetActive(false);
            }
        }

        static bool Ensure()
        {
            // The widgets are built only once and reused by both modes.
            if (s_root != null) return true;
            // GUIManager's canvas may not exist yet early in a session.
            if (Jotunn.Managers.GUIManager.CustomGUIBack == null) return false;
            s_root = new GameObject("VNPC_DownedHud", typeof(RectTransform));
            s_root.transform.SetParent(Jotunn.Managers.GUIManager.CustomGUIBack.transform, false);
            var rect = (RectTransform)s_root.transform;
            // Anchored at the horizontal centre, 42% up the screen, with a top pivot, so the
            // 380×242 panel hangs down from that point.
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.42f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(Width, 242f);

            // Dark inset rather than a framed instrument: this carries a
            // danger countdown, not ornament.
            Transform t = s_root.transform;
            // The dark disc, the dim ring track and the live ring are stacked in this order, so
            // each later sibling draws over the earlier ones.
            VikingUi.Box(t, Vector2.zero, new Vector2(Size, Size),
                new Color(0f, 0f, 0f, 0.55f), VikingUi.Circle());
            VikingUi.Box(t, Vector2.zero, new Vector2(Size, Size),
                new Color(0.25f, 0.06f, 0.05f, 0.75f), VikingUi.Ring());
            s_ring = VikingUi.Box(t, Vector2.zero, new Vector2(Size, Size), Calm, VikingUi.Ring());
            // A radial fill that starts at the top makes fillAmount sweep like a clock face.
            s_ring.type = Image.Type.Filled;
            s_ring.fillMethod = Image.FillMethod.Radial360;
            s_ring.fillOrigin = (int)Image.Origin360.Top;

            s_number = VikingUi.Label(t, "", new Vector2(0f, -36f), new Vector2(Size, 50f),
                40, Color.white, TextAnchor.MiddleCenter, true);
            s_unit = VikingUi.Label(t, "", new Vector2(0f, -84f), new Vector2(Size, 20f),
                15, VikingUi.Muted, TextAnchor.MiddleCenter, false);

            s_title = VikingUi.Label(t, "", new Vector2(0f, -140f), new Vector2(Width, 28f), 22, Urgent, TextAnchor.MiddleCenter, true);
            s_status = VikingUi.Label(t, "", new Vector2(0f, -170f), new Vector2(Width, 22f), 16, VikingUi.Beige, TextAnchor.MiddleCenter, false);

            // Fills as the settler gives up.
            var barTrack = VikingUi.Box(t, new Vector2(0f, -202f),
                new Vector2(BarWidth, BarHeight), new Color(0f, 0f, 0f, 0.6f));
            s_bar = barTrack.gameObject;
            s_barFillImage = VikingUi.Box(barTrack.transform, Vector2.zero,
                new Vector2(0f, BarHeight), Urgent);
            s_barFill = (RectTransform)s_barFillImage.rectTransform;
            // The fill is anchored and pivoted at the track's left middle, so widening sizeDelta
            // grows it rightwards from the left edge.
            s_barFill.anchorMin = s_barFill.anchorMax = new Vector2(0f, 0.5f);
            s_barFill.pivot = new Vector2(0f, 0.5f);
            s_barFill.anchoredPosition = Vector2.zero;
            s_barCaption = VikingUi.Label(barTrack.transform, "", new Vector2(0f, -12f), new Vector2(Width, 20f), 14, VikingUi.Muted, TextAnchor.MiddleCenter, false);

            // Built hidden; only a show call makes it visible.
            s_root.SetActive(false);
            return true;
        }
    }
}
