/*
 * Builds and drives a modal wooden panel that lists the local player's companions and workers,
 * along with a quest line, per-job counts and map-pin toggles. Open creates the fixed widgets and
 * sets the refresh timer to zero, so the next Update calls Roster.Request. Its callback rebuilds
 * the rows only while the panel is still open. Update must run every frame; it closes the panel
 * when the player is missing or dead and otherwise re-requests every five seconds. Dismissing an
 * entry and cancelling the quest each take a second click within three seconds, and the static
 * fields that track this outlive row rebuilds.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc;

// Lists the local player's companions and workers with their state and distance.
internal static class RosterPanel
{
    private const float Width = 1220f;
    private const float Height = 680f;
    private const float ListWidth = 1160f;
    private const float ListHeight = 450f;
    private const float RowWidth = 1140f;
    private const float RowHeight = 44f;
    private const float RefreshSeconds = 5f;
    private const float ConfirmSeconds = 3f;

    /// <summary>
    /// Each pair is a column's left edge and width inside a row. Indexes 0 to 5 hold text, 6 holds
    /// the call button and 7 holds the dismiss button. Headers add startX 30 because they hang off
    /// the panel, not a row: column 0's header centre is 30 + 12 + 107.5 = 149.5.
    /// </summary>
    private static readonly (float X, float W)[] Columns = new[]
    {
        (12f, 215f), (230f, 150f), (383f, 190f), (576f, 225f),
        (804f, 76f), (882f, 62f), (948f, 85f), (1036f, 88f),
    };
    private static GameObject s_panel;
    private static Transform s_content;
    private static Text s_title, s_jobs, s_quest;
    private static GameObject s_questCancel;
    private static Text s_questCancelLabel;
    /// <summary>
    /// Together with s_confirmDismissUntil, this marks the one entry waiting for a second dismiss
    /// click, so AddRow can keep showing the confirm label after a rebuild.
    /// </summary>
    private static ZDOID s_confirmDismiss = ZDOID.None;
    private static float s_confirmDismissUntil, s_confirmQuestUntil;
    private static Text s_vikingPinsLabel, s_settlementPinsLabel;
    /// <summary>
    /// Update counts this down. Actions set it to 1 or 1.5 so the list refreshes sooner than the
    /// usual five seconds.
    /// </summary>
    private static float s_refreshTimer;

    public static bool IsOpen => s_panel != null;

    // Dismissal needs a second click on the same entry within a few seconds.
    private static void DismissClicked(ZDOID id, Text label)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        // A first click, a click on a different entry or a click after the window has expired only
        // arms the confirmation. For example, a click at t=10 arms until 13, a second click at
        // t=12 dismisses, and a click at t=14 arms again.
        if (s_confirmDismiss != id || Time.time >= s_confirmDismissUntil)
        {
            s_confirmDismiss = id;
            s_confirmDismissUntil = Time.time + 3f;
            label.text = Localization.instance.Localize("$vnpc_roster_dismiss_sure");
            return;
        }
        s_confirmDismiss = ZDOID.None;
        RemoteDismiss.Request(player, id);
        // This assumes the label's parent is the button that AddRow created, and it disables that
        // button so the request is not sent twice.
        label.transform.parent.GetComponent<Button>().interactable = false;
        // The refresh comes one second later, so the dismissed entry drops out quickly.
        s_refreshTimer = 1f;
    }

    public static void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    private static void Open()
    {
        // Without the front GUI canvas or a local player nothing is built, and IsOpen stays false.
        if (GUIManager.CustomGUIFront == null || Player.m_localPlayer == null) return;
        VikingDialog.Close();
        var gui = GUIManager.Instance;
        s_panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
        VikingUi.ApplyScale(s_panel.transform, Height);
        s_title = gui.CreateText(Localization.instance.Localize("$vnpc_roster_title"), s_panel.transform,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -32f),
            VikingUi.TextFont(true), 26, GUIManager.Instance.ValheimOrange, true, Color.black, ListWidth, 40f, false)
            .GetComponent<Text>();
        s_title.alignment = TextAnchor.MiddleCenter;

        s_quest = gui.CreateText("", s_panel.transform,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-140f, -64f),
            VikingUi.TextFont(false), 16, new Color(1f, 0.82f, 0.45f), true, Color.black, 880f, 26f, false)
            .GetComponent<Text>();
        s_quest.alignment = TextAnchor.MiddleCenter;
        // The label is kept so its text can change, and its parent object is kept so
        // UpdateQuestLine can hide the button when there is no quest.
        s_questCancelLabel = AddButton("", new Vector2(440f, -64f), 280f,
            CancelQuestClicked, 32f);
        s_questCancel = s_questCancelLabel.transform.parent.gameObject;
        // This clears any quest confirmation left over from an earlier opening.
        s_confirmQuestUntil = 0f;
        UpdateQuestLine(Player.m_localPlayer);

        // The last two keys are empty because the call and dismiss columns have no heading.
        string[] columnKeys = { "$vnpc_roster_name", "$vnpc_roster_role", "$vnpc_roster_place",
            "$vnpc_roster_state", "$vnpc_roster_hp", "$vnpc_roster_distance", "", "" };
        float startX = 30f;
        for (int i = 0; i < columnKeys.Length; i++)
        {
            var header = gui.CreateText(Localization.instance.Localize(columnKeys[i]),
                s_panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(startX + Columns[i].X + Columns[i].W / 2f, -100f),
                VikingUi.TextFont(true), 17, gui.ValheimBeige, true, Color.black,
                Columns[i].W, 30f, false);
            header.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
        }

        // The view is anchored top-centre with a top pivot and placed 118 below the panel top, so
        // the 450-high list spans from -118 to -568 and the jobs line at -574 sits just beneath
        // it.
        var scroll = gui.CreateScrollView(s_panel.transform, false, true, 10f, 5f,
            gui.ValheimScrollbarHandleColorBlock,
            new Color(0f, 0f, 0f, 0.4f), ListWidth, ListHeight);
        var scrollRect = scroll.GetComponent<RectTransform>();
        scrollRect.anchorMin = scrollRect.anchorMax = new Vector2(0.5f, 1f);
        scrollRect.pivot = new Vector2(0.5f, 1f);
        scrollRect.anchoredPosition = new Vector2(0f, -118f);
        // Rebuild adds rows here. The lookup depends on the child hierarchy that CreateScrollView
        // produces.
        s_content = scroll.transform.Find("Scroll View/Viewport/Content");
        s_jobs = VikingUi.Label(s_panel.transform, "", new Vector2(0f, -574f),
            new Vector2(ListWidth, 24f), 15, VikingUi.Beige, TextAnchor.MiddleCenter, false);

        // The five bottom buttons are 205 wide, with centres 218 apart around x=0.
        const float Y = -630f;
        s_vikingPinsLabel = AddButton("", new Vector2(-436f, Y), 205f, () =>
        {
            // Each pin toggle flips its config value, redraws the pins at once and relabels both
            // toggle buttons.
            Plugin.MapPinsVikings.Value = !Plugin.MapPinsVikings.Value;
            RosterPins.RefreshNow();
            UpdatePinLabels();
        });
        s_settlementPinsLabel = AddButton("", new Vector2(-218f, Y), 205f, () =>
        {
            Plugin.MapPinsSettlements.Value = !Plugin.MapPinsSettlements.Value;
            RosterPins.RefreshNow();
            UpdatePinLabels();
        });
        AddButton(Localization.instance.Localize("$vnpc_roster_all_home"), new Vector2(0f, Y), 205f,
            AllHomeClicked);
        AddButton(Localization.instance.Localize("$vnpc_book_title"), new Vector2(218f, Y), 205f, () =>
        {
            // The panel closes before the book opens.
            Close();
            JarlBook.Open();
        });
        AddButton(Localization.instance.Localize("$vnpc_roster_close"), new Vector2(436f, Y), 205f, Close);
        UpdatePinLabels();
        GUIManager.BlockInput(true);
        // A zero timer makes the first Update request the roster at once; the list stays empty
        // until that reply arrives.
        s_refreshTimer = 0f;
    }

    private static void UpdateQuestLine(Player player)
    {
        var quest = Quests.Get(player);
        // The quest values are interpolated first, and then Localize resolves each $ token in the
        // joined string.
        s_quest.text = quest == null
            ? Localization.instance.Localize("$vnpc_quest_none")
            : Localization.instance.Localize($"$vnpc_quest_title ({quest.GiverName}): {quest.Description()} · $vnpc_quest_reward {quest.Reward} · {Quests.TimeLeft(quest)}");
        s_questCancel.SetActive(quest != null);
        // The confirm state comes from the time alone, so the label only reverts when this method
        // runs again, for example on the next rebuild.
        bool confirming = Time.time < s_confirmQuestUntil;
        s_questCancelLabel.text = Localization.instance.Localize(confirming
            ? "$vnpc_roster_dismiss_sure"
            : $"$vnpc_roster_quest_cancel ($vnpc_trust {Plugin.TrustQuestAbandon.Value})");
    }

    private static void CancelQuestClicked()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        // This is the same two-click pattern as dismissal but without an id. A value of 0 means
        // nothing is armed.
        if (Time.time >= s_confirmQuestUntil)
        {
            s_confirmQuestUntil = Time.time + 3f;
            UpdateQuestLine(player);
            return;
        }
        // Resetting here means the next cancel needs two clicks again.
        s_confirmQuestUntil = 0f;
        Quests.Abandon(player);
        UpdateQuestLine(player);
    }

    private static void AllHomeClicked()
    {
        if (Player.m_localPlayer == null) return;
        AllHome.Request(Player.m_localPlayer);
        // The refresh comes 1.5 seconds later so the effect of sending everyone home shows sooner.
        s_refreshTimer = 1.5f;
    }

    // Adds a button to the panel and returns its label so the caller can update it.
    private static Text AddButton(string label, Vector2 position, float width, System.Action onClick,
        float height = 42f)
    {
        var button = GUIManager.Instance.CreateButton(label, s_panel.transform,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), position, width, height);
        button.GetComponent<Button>().onClick.AddListener(() => onClick());
        VikingUi.FixFonts(button.transform);
        var text = button.GetComponentInChildren<Text>();
        // Best fit may shrink the text down to 10 but never above the button's default font size.
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 10;
        text.resizeTextMaxSize = text.fontSize;
        return text;
    }

    private static void UpdatePinLabels()
    {
        s_vikingPinsLabel.text = Localization.instance.Localize("$vnpc_roster_pins_vikings: " +
            (Plugin.MapPinsVikings.Value ? "$vnpc_on" : "$vnpc_off"));
        s_settlementPinsLabel.text = Localization.instance.Localize("$vnpc_roster_pins_settlements: " +
            (Plugin.MapPinsSettlements.Value ? "$vnpc_on" : "$vnpc_off"));
    }

    public static void Close()
    {
        // An early return when already closed lets Toggle, the buttons and Update all call this
        // without checks.
        if (s_panel == null) return;
        Object.Destroy(s_panel);
        s_panel = null;
        // The other static Text fields still point at destroyed objects, but they are only used
        // while IsOpen holds.
        s_content = null;
        GUIManager.BlockInput(false);
    }

    public static void Update()
    {
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        // A missing or dead player closes the panel instead of refreshing it.
        if (player == null || player.IsDead()) { Close(); return; }
        s_refreshTimer -= Time.deltaTime;
        if (s_refreshTimer > 0f) return;
        s_refreshTimer = RefreshSeconds;
        // The callback checks IsOpen because the panel may have closed before the reply arrives.
        Roster.Request(player, entries => { if (IsOpen) Rebuild(player, entries); });
    }

    private static void Rebuild(Player player, System.Collections.Generic.List<Roster.Entry> entries)
    {
        // The children are copied to a list first, so the loop walks a fixed set while each child
        // is destroyed.
        foreach (Transform child in s_content.Cast<Transform>().ToList())
            Object.Destroy(child.gameObject);
        // Non-workers count as villagers and are shown against the companion limit. Workers are
        // the rest.
        int villagers = entries.Count(entry => !entry.Worker);
        UpdateQuestLine(player);
        s_title.text = Localization.instance.Localize(
            $"$vnpc_roster_title: {entries.Count} · $vnpc_squad_line {villagers}/{VikingNpc.CompanionLimit()} · $vnpc_roster_workers: {entries.Count - villagers}");
        // Only worker roles that start with $vnpc_job_ are counted. A role "$vnpc_job_x,
        // $vnpc_job_y" adds one to each token. Groups are ordered by count descending, then by
        // key, giving text such as "$vnpc_job_x 2 · $vnpc_job_y 1".
        var roleCounts = entries.Where(entry => entry.Worker && entry.Role != null &&
            entry.Role.StartsWith("$vnpc_job_"))
            .SelectMany(entry => entry.Role.Split(new[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries))
            .GroupBy(token => token)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Select(group => $"{group.Key} {group.Count()}")
            .ToList();
        s_jobs.text = roleCounts.Count == 0
            ? ""
            : Localization.instance.Localize("$vnpc_jobs_count: " + string.Join(" · ", roleCounts));
        // An empty roster gets one placeholder row with no click action and no entry, so it has no
        // buttons.
        if (entries.Count == 0)
        {
            AddRow(0, new[] { "$vnpc_roster_empty", "", "", "", "", "" }, Color.white, null);
            return;
        }
        var me = player.transform.position;
        // Companions come first because false sorts before true. Workers are then grouped by
        // localized place, and nearest comes first inside each group.
        var sorted = entries
            .OrderBy(entry => entry.Worker)
            .ThenBy(entry => entry.Worker ? Localization.instance.Localize(entry.Place) : "")
            .ThenBy(entry => Vector3.Distance(entry.Position, me));
        int row = 0;
        foreach (var entry in sorted)
        {
            // The distance is rounded to whole metres. For example, 999 shows as "999
            // $vnpc_meters" and 1534 shows as "1.5 $vnpc_km".
            int distance = Mathf.RoundToInt(Vector3.Distance(entry.Position, me));
            // A MaxHealth of 0 or less counts as full health and shows a dash. For example, 25/100
            // gives 0.25 and shows red, 50/100 shows yellow, and 80/100 shows green.
            float fraction = entry.MaxHealth > 0f ? entry.Health / entry.MaxHealth : 1f;
            string hpText = entry.MaxHealth > 0f
                ? $"{Mathf.CeilToInt(entry.Health)}/{Mathf.CeilToInt(entry.MaxHealth)}"
                : "—";
            string hpColor = fraction < 0.3f ? "#ff7070" : fraction < 0.7f ? "#ffd070" : "#a0ff90";
            // A severity of 2 or more is red, 1 is orange and anything lower is white. Only the
            // state column uses this colour.
            Color stateColor = entry.Severity >= 2 ? new Color(1f, 0.45f, 0.45f)
                : entry.Severity == 1 ? new Color(1f, 0.75f, 0.35f) : Color.white;
            // The name cell holds two lines: name and level, then a small line with loyalty and
            // any traits. A role that lists several jobs drops to size 13.
            var cells = new[]
            {
                $"{entry.Name} <color=#ffd070>$vnpc_lvl {entry.Level}</color>"
                + $"\n<size=12><color=#c8c8c8>$vnpc_loyalty_short {entry.Loyalty}"
                + (string.IsNullOrEmpty(entry.Traits) ? "" : " · " + entry.Traits) + "</color></size>",
                entry.Role != null && entry.Role.Contains(", ") ? "<size=13>" + entry.Role + "</size>" : entry.Role,
                entry.Place,
                entry.State,
                $"<color={hpColor}>{hpText}</color>",
                distance >= 1000 ? $"{distance / 1000f:0.#} $vnpc_km" : $"{distance} $vnpc_meters"
            };
            // The position is copied to a local so each row's click handler keeps that row's own
            // coordinates.
            var position = entry.Position;
            AddRow(row++, cells, stateColor, () => { Close(); Minimap.instance?.ShowPointOnMap(position); }, entry);
        }
    }

    private static void AddRow(int index, string[] cells, Color stateColor,
        System.Action onClick, Roster.Entry entry = null)
    {
        var row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        row.transform.SetParent(s_content, false);
        row.GetComponent<RectTransform>().sizeDelta = new Vector2(RowWidth, RowHeight);
        var element = row.GetComponent<LayoutElement>();
        // Setting minHeight and preferredHeight both to 44 pins the row height whatever layout
        // arranges the content.
        element.minHeight = RowHeight;
        element.preferredHeight = RowHeight;
        var image = row.GetComponent<Image>();
        // Even and odd rows alternate between a dark and a light tint.
        image.color = index % 2 == 0 ? new Color(0f, 0f, 0f, 0.35f) : new Color(1f, 1f, 1f, 0.06f);
        var button = row.GetComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.highlightedColor = new Color(1f, 0.85f, 0.5f, 1f);
        button.colors = colors;
        // A null onClick leaves the row non-interactive, as for the placeholder row.
        if (onClick != null) button.onClick.AddListener(() => onClick());
        else button.interactable = false;
        // The loop is bounded by both the cell count and the column count. Column 3, the state,
        // takes stateColor and the others are white.
        for (int i = 0; i < cells.Length && i < Columns.Length; i++)
        {
            var text = GUIManager.Instance.CreateText(Localization.instance.Localize(cells[i]), row.transform,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(Columns[i].X + Columns[i].W / 2f, 0f), VikingUi.TextFont(false), 16,
                i == 3 ? stateColor : Color.white, true, Color.black, Columns[i].W, RowHeight, false);
            text.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
            // Turning off raycasts on the texts lets clicks fall through to the row button behind
            // them.
            text.GetComponent<Text>().raycastTarget = false;
            text.GetComponent<Text>().horizontalOverflow = HorizontalWrapMode.Wrap;
            text.GetComponent<Text>().resizeTextForBestFit = true;
            text.GetComponent<Text>().resizeTextMinSize = 11;
            text.GetComponent<Text>().resizeTextMaxSize = 16;
        }
        // A placeholder row gets no map, call or dismiss controls.
        if (entry == null) return;
        // Clickable highlight over the distance column that shows the entry on the map.
        var show = new GameObject("ShowOnMap", typeof(RectTransform), typeof(Image), typeof(Button));
        show.transform.SetParent(row.transform, false);
        var showRect = (RectTransform)show.transform;
        showRect.anchorMin = showRect.anchorMax = new Vector2(0f, 0.5f);
        showRect.pivot = new Vector2(0f, 0.5f);
        showRect.anchoredPosition = new Vector2(Columns[5].X - 2f, 0f);
        showRect.sizeDelta = new Vector2(Columns[5].W, 36f);
        var showImage = show.GetComponent<Image>();
        showImage.sprite = VikingUi.Rounded();
        showImage.type = Image.Type.Sliced;
        showImage.color = new Color(1f, 0.63f, 0.24f, 0.18f);
        var showButton = show.GetComponent<Button>();
        showButton.targetGraphic = showImage;
        var mapId = entry.Id;
        var mapPosition = entry.Position;
        showButton.onClick.AddListener(() =>
        {
            // The live position of a loaded instance is used when there is one; otherwise it falls
            // back to the roster's snapshot position.
            var live = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(mapId) : null;
            Close();
            Minimap.instance?.ShowPointOnMap(live != null ? live.transform.position : mapPosition);
        });
        if (entry.Callable && Player.m_localPlayer != null)
        {
            // Workers can only be called while the player stands inside their own settlement.
            var banner = SettlementBanner.FindNear(entry.BasePosition, 4f);
            var bannerZdo = banner != null && banner.NetView != null && banner.NetView.IsValid()
                ? banner.NetView.GetZDO()
                : null;
            // A call button appears only if all of these hold. A banner must lie within 4 of the
            // entry's base. It must be a settlement banner, not an NPC one. Its stand point must
            // be within 4 of that base. The player must be within the settlement's radius.
            if (Settlements.IsBanner(bannerZdo) && !NpcSettlements.IsNpcBanner(bannerZdo)
                && Vector3.Distance(Settlements.StandPoint(bannerZdo), entry.BasePosition) <= 4f
                && Vector3.Distance(Player.m_localPlayer.transform.position, Settlements.StandPoint(bannerZdo))
                    <= Settlements.RadiusOf(bannerZdo))
            {
                var callColumn = Columns[6];
                var call = GUIManager.Instance.CreateButton("", row.transform,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(callColumn.X + callColumn.W / 2f, 0f), callColumn.W, 34f);
                VikingUi.FixFonts(call.transform);
                var callLabel = call.GetComponentInChildren<Text>();
                callLabel.text = Localization.instance.Localize("$vnpc_roster_call");
                callLabel.resizeTextForBestFit = true;
                callLabel.resizeTextMinSize = 10;
                // The id is copied to a local so this row's callback keeps this entry's id.
                var callId = entry.Id;
                call.GetComponent<Button>().onClick.AddListener(() =>
                {
                    WorkerCall.Request(Player.m_localPlayer, callId);
                    Close();
                });
            }
        }

        // Dismiss button in the last column; it asks for confirmation before acting.
        var current = Columns[Columns.Length - 1];
        var dismissButton = Jotunn.Managers.GUIManager.Instance.CreateButton("", row.transform,
            new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            new Vector2(current.X + current.W / 2f, 0f), current.W, 34f).GetComponent<Button>();
        VikingUi.FixFonts(dismissButton.transform);
        var dismissLabel = dismissButton.GetComponentInChildren<Text>();
        dismissLabel.resizeTextForBestFit = true;
        dismissLabel.resizeTextMinSize = 10;
        dismissLabel.resizeTextMaxSize = 15;
        // The confirm state is read again here, so a rebuild inside the three-second window keeps
        // showing the confirm label on the armed entry.
        bool confirming = s_confirmDismiss == entry.Id && Time.time < s_confirmDismissUntil;
        dismissLabel.text = Localization.instance.Localize(confirming ? "$vnpc_roster_dismiss_sure" : "$vnpc_roster_dismiss");
        // An entry that cannot be dismissed gets a visible but disabled button.
        dismissButton.interactable = entry.Dismissable;
        var dismissId = entry.Id;
        // The label is passed in so DismissClicked can change this row's text in place, without a
        // rebuild.
        dismissButton.onClick.AddListener(() => DismissClicked(dismissId, dismissLabel));
    }
}
