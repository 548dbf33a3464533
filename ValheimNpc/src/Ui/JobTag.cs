/*
 * Shows the NPC's role, an icon with a label, in a small row above its TextMeshPro name. Apply
 * asks Describe whether a tag is needed, and hides an existing tag if not. Otherwise it finds or
 * creates the tag. It reruns Layout only when the token, icon or font size change, and repositions
 * the tag above the name's text on every call. A single diagnostic line is logged the first time a
 * tag has a measurable width.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc;

// Значок и подпись профессии над именем — в одном маленьком блоке.
internal static class JobTag
{
    private const string TagName = "VNPC_JobTag";
    private static readonly Color LabelColor = new Color(0.92f, 0.86f, 0.7f);

    private static bool s_logged;

    /// <summary>
    /// Traders are checked first and get the coin icon, before the worker and outlaw checks run. An
    /// outlaw worker gets a tag only after surrendering. The icon comes from the first job, and the
    /// label covers all jobs.
    /// </summary>
    private static bool Describe(VikingNpc npc, out Sprite icon, out string token)
    {
        icon = null;
        token = null;
        if (!Plugin.ShowJobTag.Value || !npc.NetView.IsValid() || npc.IsDowned()) return false;

        if (npc.IsTrader())
        {
            icon = VikingUi.Icon("Coins");
            token = "$vnpc_role_trader";
            return true;
        }
        if (!npc.IsWorker()) return false;
        if (npc.IsOutlaw() && !npc.IsSurrendered()) return false;

        List<VikingJob> jobs = npc.GetJobs();
        if (jobs.Count == 0) return false;
        icon = VikingUi.JobIcon(jobs[0]);
        token = VikingNpc.JobsLabel(jobs, true);
        return true;
    }

    // Вставляем — в величину имени, считаем — по границам его текста.
    internal static void Apply(TMP_Text name, VikingNpc npc)
    {
        // The tag is found by its fixed child name, so repeated calls reuse the same object.
        Transform child = name.transform.Find(TagName);
        if (!Describe(npc, out Sprite icon, out string token))
        {
            if (child != null) child.gameObject.SetActive(false);
            return;
        }

        // The font size is rounded to a whole number, so sizes of 24.3 and 24.4 both give "24" and
        // do not trigger a new layout.
        string fingerprint = token + "|" + (icon != null ? icon.name : "") + "|" + name.fontSize.ToString("0");
        Tag tag = child != null ? child.GetComponent<Tag>() : null;
        if (tag == null) tag = Create(name);

        tag.gameObject.SetActive(true);
        if (tag.Key != fingerprint)
        {
            tag.Key = fingerprint;
            Layout(tag, name, icon, Localization.instance.Localize(token));
        }

        // x — по тексту; рамка прямоугольника — запасной вариант, если измерение молчит.
        Bounds bounds = name.textBounds;
        bool measured = bounds.size.x > 0.01f && bounds.size.y > 0.01f;
        Rect rect = name.rectTransform.rect;
        float x = measured ? bounds.center.x : rect.center.x;
        float topY = measured ? bounds.max.y : rect.yMax;
        // The tag's pivot is centered, so it is raised by half its height plus a 2 px gap. For
        // example, a top of 10 with a Height of 23 puts the center at 23.5.
        tag.transform.localPosition = new Vector3(x, topY + tag.Height / 2f + 2f, 0f);

        // The width check skips the log until a layout pass has actually sized the row.
        if (!s_logged && ((RectTransform)tag.transform).rect.width > 1f)
        {
            s_logged = true;
            Plugin.Log.LogInfo(string.Format(
                "Профессия над именем: строка {0:0} px, подпись {1:0} px, "
                + "центр имени {2:0.0} (текст {3}, рамка {4:0}…{5:0})",
                ((RectTransform)tag.transform).rect.width, tag.Label.rectTransform.rect.width,
                x, measured ? "измерен" : "не измерен", rect.xMin, rect.xMax));
        }
    }

    // Горизонтальный ряд: картинка и подпись — братья, ряд ставит их рядом. Подпись — в
    // шрифте имени.
    private static Tag Create(TMP_Text name)
    {
        GameObject go = new GameObject(TagName, typeof(RectTransform));
        // As a child of the name text, the tag follows that text's transform and scale. Centered
        // anchors and pivot make localPosition the tag's center.
        go.transform.SetParent(name.transform, false);
        RectTransform root = (RectTransform)go.transform;
        root.pivot = root.anchorMax = root.anchorMin = new Vector2(0.5f, 0.5f);

        HorizontalLayoutGroup group = go.AddComponent<HorizontalLayoutGroup>();
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
        // The ContentSizeFitter sizes the root to the row's preferred width and height.
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Tag tag = go.AddComponent<Tag>();
        tag.Row = group;

        GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        iconGo.transform.SetParent(go.transform, false);
        tag.Icon = iconGo.GetComponent<Image>();
        tag.Icon.preserveAspect = true;
        tag.Icon.raycastTarget = false;
        tag.IconSize = iconGo.GetComponent<LayoutElement>();

        GameObject labelGo = new GameObject("Label", typeof(RectTransform));
        labelGo.transform.SetParent(go.transform, false);
        TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
        label.font = name.font;
        label.fontSharedMaterial = name.fontSharedMaterial;
        label.color = LabelColor;
        label.alignment = TextAlignmentOptions.Center;
        // The label uses the name's font and material. Overflow mode keeps it from being cut off,
        // and it does not take pointer raycasts.
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        tag.Label = label;

        return tag;
    }

    /// <summary>
    /// Everything scales from the name's font size, with a minimum of 10. A size of 20 gives a
    /// 23×23 icon, a 16 pt label, 5 px spacing and a Height of 23.
    /// </summary>
    private static void Layout(Tag tag, TMP_Text name, Sprite icon, string text)
    {
        float font = Mathf.Max(10f, name.fontSize);
        float height = font * 1.15f;

        tag.Label.fontSize = font * 0.8f;
        tag.Label.text = text;

        tag.Icon.gameObject.SetActive(icon != null);
        tag.Icon.sprite = icon;
        tag.IconSize.minWidth = tag.IconSize.preferredWidth = height;
        tag.IconSize.minHeight = tag.IconSize.preferredHeight = height;
        tag.Row.spacing = font * 0.25f;

        tag.Height = Mathf.Max(icon != null ? height : 0f, font);
        // This only marks the row for the next layout pass, so its size is not available straight
        // away.
        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)tag.transform);
    }

    /// <summary>
    /// Key stores the last layout fingerprint, and Height stores the vertical offset that Apply
    /// uses.
    /// </summary>
    private sealed class Tag : MonoBehaviour
    {
        public string Key;
        public float Height;
        public Image Icon;
        public LayoutElement IconSize;
        public HorizontalLayoutGroup Row;
        public TextMeshProUGUI Label;
    }
}
