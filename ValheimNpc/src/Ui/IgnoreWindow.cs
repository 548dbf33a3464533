/*
 * Lets the player choose which creatures the vikings ignore, using a grid of creature cells. Open
 * builds the creature list once per opening and creates the panel, search field, filter button,
 * count label and scrollable grid. It then calls Refresh, which rebuilds every cell that matches
 * the search text and the ignored-only filter. Clicking a cell toggles that prefab in
 * IgnoredCreatures and rebuilds the grid. Preview returns a cached render, or queues the creature
 * and returns a trophy icon instead. When Update is called each frame, it drains that queue and
 * also scrolls the grid with the mouse wheel. Close releases everything tied to the panel, but
 * rendered previews stay cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc;

// Окно для Valheim-овского «Ignore». Список строится из ZNetScene: так в нём есть ВСЕ
// существа игры — и те, что не спавнились на этом сервере, и модовые. 50+ значков рисуем
// не сразу, а понемногу за кадр — иначе открытие окна подвисает.
internal static class IgnoreWindow
{
    /// <summary>
    /// The panel size is passed to CreateWoodpanel and ApplyScale. The grid area is 920 wide, and
    /// each cell is 104 by 132 with 8 px spacing and 12 px padding, which gives 8 columns: 8×104 +
    /// 7×8 = 888, which fits within 920 − 24.
    /// </summary>
    private const float Width = 1000f;
    private const float Height = 700f;
    private const float GridWidth = 920f;
    private const float GridHeight = 470f;
    private const float CellWidth = 104f;
    private const float CellHeight = 132f;

    /// <summary>
    /// IsOpen depends only on this field, so it must be set back to null whenever the panel is
    /// destroyed.
    /// </summary>
    private static GameObject s_panel;
    private static List<Creature> s_creatures;
    /// <summary>
    /// This cache outlives the panel and is keyed by prefab name. A null value means a render
    /// finished without a sprite, and Preview then never queues that prefab again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> s_previews = new Dictionary<string, Sprite>();
    /// <summary>
    /// Holds the prefabs that are queued but not yet rendered, so that rebuilding the grid cannot
    /// enqueue the same creature twice.
    /// </summary>
    private static readonly HashSet<string> s_rendering = new HashSet<string>();
    /// <summary>
    /// Maps each prefab to the icon in the current grid, so that a finished render can replace the
    /// fallback icon. Refresh rebuilds this map.
    /// </summary>
    private static readonly Dictionary<string, Image> s_cellImages = new Dictionary<string, Image>();
    private static readonly Queue<Creature> s_queue = new Queue<Creature>();

    private static RectTransform s_grid;
    private static ScrollRect s_scroll;
    private static InputField s_search;
    private static Text s_count;
    private static Text s_filterCaption;
    private static bool s_onlyIgnored;
    /// <summary>
    /// Refresh compares against this value, so the scroll jumps to the top only when the query
    /// really changes.
    /// </summary>
    private static string s_lastSearch;

    public static bool IsOpen => s_panel != null;

    public static void Open()
    {
        // Closing first means a second Open replaces the existing panel instead of stacking
        // another one. If the GUI, scene or local player is missing, the method returns with no
        // panel.
        Close();
        if (GUIManager.CustomGUIFront == null || ZNetScene.instance == null || Player.m_localPlayer == null) return;
        VikingDialog.Close();

        s_creatures = Build();
        s_onlyIgnored = false;
        s_lastSearch = "";

        s_panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
        Transform panel = s_panel.transform;
        VikingUi.ApplyScale(panel, Height);

        VikingUi.Label(panel, "$vnpc_ignore_title", new Vector2(0f, -22f), new Vector2(GridWidth, 36f),
            26, VikingUi.Orange, TextAnchor.MiddleCenter, true);
        // Without edit rights the hint becomes a warning, and Cell also makes every button
        // non-interactable.
        VikingUi.Label(panel, IgnoredCreatures.CanEdit ? "$vnpc_ignore_hint" : "$vnpc_ignore_admin",
            new Vector2(0f, -58f), new Vector2(GridWidth, 40f), 15,
            IgnoredCreatures.CanEdit ? VikingUi.Beige : VikingUi.Warn, TextAnchor.MiddleCenter);

        GameObject searchGo = GUIManager.Instance.CreateInputField(panel,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-200f, -122f),
            InputField.ContentType.Standard, Localization.instance.Localize("$vnpc_ignore_search"),
            18, 420f, 38f);
        s_search = searchGo.GetComponent<InputField>();
        // Every keystroke rebuilds the whole grid through Refresh.
        s_search.onValueChanged.AddListener(_ => Refresh());

        // The caption starts empty. Refresh fills it in to match s_onlyIgnored.
        Button filterButton = VikingUi.WideButton(panel, "", new Vector2(150f, -103f), 220f, 38f,
            true, () => { s_onlyIgnored = !s_onlyIgnored; Refresh(); });
        s_filterCaption = filterButton.GetComponentInChildren<Text>();

        s_count = VikingUi.Label(panel, "", new Vector2(370f, -103f), new Vector2(180f, 38f),
            16, VikingUi.Good, TextAnchor.MiddleLeft);

        CreateGrid(panel);
        VikingUi.WideButton(panel, "$vnpc_trade_close", new Vector2(0f, -638f), 200f, 42f, true, Close);
        Refresh();
        // This input block is undone only by Close, which releases it when a panel existed.
        GUIManager.BlockInput(true);
    }

    /// <summary>
    /// Calling this is harmless when nothing is open. Input is released only if a panel was
    /// destroyed, so blocks and releases stay paired. Renders still pending for the old grid are
    /// dropped, but s_previews is kept.
    /// </summary>
    public static void Close()
    {
        if (s_panel != null)
        {
            UnityEngine.Object.Destroy(s_panel);
            s_panel = null;
            GUIManager.BlockInput(false);
        }
        s_cellImages.Clear();
        s_queue.Clear();
        s_rendering.Clear();
    }

    public static void Update()
    {
        if (!IsOpen) return;
        // If the local player disappears, for example on logout, the window closes.
        if (Player.m_localPlayer == null) { Close(); return; }
        RenderSome();

        float wheel = ZInput.GetMouseScrollWheel();
        if (s_scroll != null && !Mathf.Approximately(wheel, 0f))
        {
            // Converts a step of 1.5 cell heights (198 px) into normalized units. With 1200 px of
            // content and a 470 px view, the overflow is 730 and each notch moves about 0.27. If
            // the overflow is zero or less, everything fits and no scrolling happens.
            float overflow = s_scroll.content.rect.height - ((RectTransform)s_scroll.transform).rect.height;
            if (overflow > 0f)
                s_scroll.verticalNormalizedPosition = Mathf.Clamp01(s_scroll.verticalNormalizedPosition
                    + Mathf.Sign(wheel) * (CellHeight * 1.5f) / overflow);
        }
    }

    /// <summary>
    /// Collects both networked and non-network prefabs that carry a Character but are not a Player.
    /// It skips names beginning with VNPC in any letter case. Duplicate names are compared without
    /// regard to case, and the first one found is kept.
    /// </summary>
    private static List<Creature> Build()
    {
        List<Creature> list = new List<Creature>();
        HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs))
        {
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null || character is Player || prefab.GetComponent<Player>() != null) continue;
            if (prefab.name == "VNPC_Viking" || prefab.name.StartsWith("VNPC", StringComparison.OrdinalIgnoreCase)) continue;
            if (!taken.Add(prefab.name)) continue;

            // Uses the localized creature name. It falls back to the prefab name when m_name is
            // empty or the localized result still starts with "$" or "[".
            string name = string.IsNullOrEmpty(character.m_name) ? prefab.name : Localization.instance.Localize(character.m_name);
            if (name.StartsWith("$") || name.StartsWith("[")) name = prefab.name;
            // Search holds the display name and the prefab name, lowercased, so the filter matches
            // either of them.
            list.Add(new Creature { Prefab = prefab, Name = name, Search = (name + " " + prefab.name).ToLowerInvariant() });
        }
        // Sorts by display name ignoring case, then by prefab name, so creatures that share a
        // display name keep a fixed order.
        return list.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Prefab.name).ToList();
    }

    private static void CreateGrid(Transform panel)
    {
        // The area is the masked viewport. The content is anchored to its top and stretches to its
        // width, and ContentSizeFitter grows the content's height to fit the grid's rows.
        RectTransform area = VikingUi.Rect(panel, "Grid", new Vector2(0f, -150f), new Vector2(GridWidth, GridHeight));
        area.gameObject.AddComponent<RectMask2D>();
        Image background = area.gameObject.AddComponent<Image>();
        background.sprite = VikingUi.Rounded();
        background.type = Image.Type.Sliced;
        background.color = VikingUi.CardColor;

        GameObject contentGo = new GameObject("Content",
            typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
        RectTransform content = contentGo.GetComponent<RectTransform>();
        content.SetParent(area, false);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = Vector2.zero;
        GridLayoutGroup grid = contentGo.GetComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(CellWidth, CellHeight);
        grid.spacing = new Vector2(8f, 8f);
        grid.padding = new RectOffset(12, 12, 12, 12);
        grid.childAlignment = TextAnchor.UpperLeft;
        contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        s_scroll = area.gameObject.AddComponent<ScrollRect>();
        s_scroll.content = content;
        s_scroll.viewport = area;
        s_scroll.horizontal = false;
        s_scroll.movementType = ScrollRect.MovementType.Clamped;
        // A sensitivity of zero switches off the ScrollRect's own wheel handling, because Update
        // scrolls the grid instead.
        s_scroll.scrollSensitivity = 0f;
        s_grid = content;
    }

    private static void Refresh()
    {
        if (!IsOpen) return;
        // Typing spaces around the query changes nothing, because the filter is trimmed and
        // lowercased before it is compared.
        string filter = s_search != null ? s_search.text.Trim().ToLowerInvariant() : "";
        if (filter != s_lastSearch)
        {
            s_lastSearch = filter;          // новый запрос — показываем начало, а не тот же скролл
            s_scroll.verticalNormalizedPosition = 1f;
        }

        // The ignored count covers the whole list, not just the filtered cells.
        int ignored = s_creatures.Count(c => IgnoredCreatures.IsIgnoredPrefab(c.Prefab.name));
        s_count.text = Localization.instance.Localize("$vnpc_ignore_only: " + ignored);
        s_filterCaption.text = Localization.instance.Localize(s_onlyIgnored ? "$vnpc_ignore_show_all" : "$vnpc_ignore_show_only");

        // All cells are destroyed and the render queue is emptied. Cell then calls Preview again,
        // which re-queues every creature that is still uncached.
        VikingUi.Clear(s_grid);
        s_cellImages.Clear();
        s_queue.Clear();
        s_rendering.Clear();

        foreach (Creature creature in s_creatures)
        {
            bool off = IgnoredCreatures.IsIgnoredPrefab(creature.Prefab.name);
            if (s_onlyIgnored && !off) continue;
            if (filter.Length > 0 && !creature.Search.Contains(filter)) continue;
            Cell(creature, off);
        }
    }

    private static void Cell(Creature creature, bool off)
    {
        RectTransform rect = new GameObject("Cell", typeof(RectTransform), typeof(Image), typeof(Button))
            .GetComponent<RectTransform>();
        rect.SetParent(s_grid, false);
        Image bg = rect.GetComponent<Image>();
        bg.sprite = VikingUi.Rounded();
        bg.type = Image.Type.Sliced;
        // Ignored creatures get a green tint, and all others a translucent black background.
        bg.color = off ? new Color(0.15f, 0.42f, 0.15f, 0.75f) : new Color(0f, 0f, 0f, 0.5f);

        Button button = rect.GetComponent<Button>();
        button.targetGraphic = bg;
        button.interactable = IgnoredCreatures.CanEdit;
        // The prefab name is copied into a local variable so the click and hover callbacks capture
        // a string, not the Creature object.
        string prefab = creature.Prefab.name;
        // A click toggles the prefab and then rebuilds every cell, so colors, labels and the count
        // update together.
        button.onClick.AddListener(() => { IgnoredCreatures.Toggle(prefab); Refresh(); });

        Image icon = VikingUi.IconImage(rect, Preview(creature), new Vector2(0f, -6f), 80f);
        s_cellImages[prefab] = icon;
        VikingUi.Label(rect, creature.Name, new Vector2(0f, -86f), new Vector2(98f, 30f),
            12, Color.white, TextAnchor.MiddleCenter);
        if (off)
            VikingUi.Label(rect, "$vnpc_ignore_on", new Vector2(0f, -4f), new Vector2(98f, 18f),
                12, VikingUi.Good, TextAnchor.MiddleCenter, true);

        // While the pointer is over a cell, the count label shows its prefab name. When the
        // pointer leaves, the count is recalculated.
        VikingUi.Hover(rect.gameObject, hover =>
        {
            if (s_count == null) return;
            s_count.text = hover ? prefab
                : Localization.instance.Localize("$vnpc_ignore_only: " + s_creatures.Count(c => IgnoredCreatures.IsIgnoredPrefab(c.Prefab.name)));
        });
    }

    // Снимки готовые — сразу; нет — ставим в очередь и пока кладём запасной значок игры.
    private static Sprite Preview(Creature creature)
    {
        string prefab = creature.Prefab.name;
        if (s_previews.TryGetValue(prefab, out Sprite cached) && cached != null) return cached;
        // Queues the creature only if it has never been rendered and is not already pending.
        if (!s_previews.ContainsKey(prefab) && s_rendering.Add(prefab)) s_queue.Enqueue(creature);
        // Looks up the icon named "Trophy" followed by the prefab name.
        return VikingUi.Icon("Trophy" + prefab);
    }

    /// <summary>
    /// Takes at most two creatures from the queue per call, so a grid of 50 creatures needs about
    /// 25 frames to finish.
    /// </summary>
    private static void RenderSome()
    {
        for (int i = 0; i < 2 && s_queue.Count > 0; i++)
        {
            Creature creature = s_queue.Dequeue();
            string prefab = creature.Prefab.name;
            s_rendering.Remove(prefab);

            Sprite sprite = null;
            try
            {
                // Each render is a 128×128 image at a fixed slight downward angle, and it goes
                // through RenderManager's cache.
                sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(creature.Prefab)
                {
                    Width = 128,
                    Height = 128,
                    Rotation = Quaternion.Euler(8f, 35f, 0f),
                    ParticleSimulationTime = -1f,
                    UseCache = true,
                });
            }
            catch (Exception ex)
            {
                // A render that throws is logged at debug level and stored as null, so it is not
                // tried again.
                Plugin.Log.LogDebug("Снимок " + prefab + " не вышел: " + ex.Message);
            }
            s_previews[prefab] = sprite;
            // The sprite is applied only if this prefab's cell is in the current grid and has not
            // been destroyed.
            if (sprite != null && s_cellImages.TryGetValue(prefab, out Image image) && image != null)
            {
                image.sprite = sprite;
                image.enabled = true;
            }
        }
    }

    /// <summary>
    /// A single list entry: the prefab, its display name, and Search, the lowercased text the
    /// filter matches against.
    /// </summary>
    private sealed class Creature
    {
        public GameObject Prefab;
        public string Name;
        public string Search;
    }
}
