/*
 * Builds the banner dialog for a settlement and the list dialogs that branch off it. Open checks
 * the banner and asks KeepLoaded for server information about kept-loaded areas. Its callback,
 * Show, then collects text lines, options and extras (bar, stats, slider and a corner button) for
 * the current tab. AddSettlementInfo fills in the settlement pages, and Show adds the keep-loaded
 * page itself. The tab is held in the static s_tab and the one-page mode in a plugin config value,
 * so each redraw through Show or Open picks both up. Settings change through RPCs on the banner's
 * net view, and the sub-dialogs go back through Open.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Keep-a-Base-Loaded als Dialog am Banner: ein Regler vom kleinsten Siedlungskreis bis
    /// zur größten Wehranlage und die ehrliche Last. Leer lassen kostet nichts.
    /// </summary>
    internal static class SettlementKeepDialog
    {
        /// <summary>
        /// Tab ids for the tabbed view. Overview is the default, and PageToken maps any unknown id
        /// to the overview label.
        /// </summary>
        private const int TabOverview = 0;
        private const int TabWork = 1;
        private const int TabOrder = 2;
        private const int TabWorld = 3;
        /// <summary>
        /// Pseudo-tab used when the one-page mode is on. Every check in the file that tests a
        /// single tab also accepts this value, so all sections appear at once.
        /// </summary>
        private const int AllPages = -1;

        /// <summary>
        /// The selected tab is shared by every banner and kept between openings. Each tab switch,
        /// back button and view toggle writes it before calling Show.
        /// </summary>
        private static int s_tab;

        /// <summary>
        /// Entry point from the banner. Show does the actual building, from the callback that
        /// KeepLoaded.RequestInfo receives.
        /// </summary>
        public static void Open(SettlementBanner banner, Player player)
        {
            if (banner == null || player == null) return;
            // Without a valid net view there is no ZDO. In that case a null stand point is passed
            // and RequestInfo gets no position.
            ZDO zdo = banner.NetView != null && banner.NetView.IsValid() ? banner.NetView.GetZDO() : null;
            // Show does not store info itself. It passes the same info object on to every redraw
            // it triggers, and only Open requests fresh data.
            KeepLoaded.RequestInfo(info => Show(banner, player, info),
                zdo == null ? default(Vector3?) : Settlements.StandPoint(zdo));
        }

        /// <param name="info">Antwort des Servers, null in Einzelspiel.</param>
        private static void Show(SettlementBanner banner, Player player, KeepLoaded.Info info)
        {
            // Show runs from a callback and is called again on tab changes, so the banner and
            // player are checked again here. A player more than 6 m from the banner gets no dialog
            // at all.
            if (banner == null || banner.NetView == null || !banner.NetView.IsValid()
                || player == null || Vector3.Distance(player.transform.position, banner.transform.position) > 6f)
            {
                return;
            }

            ZDO zdo = banner.NetView.GetZDO();
            Vector3 position = zdo.GetPosition();
            // The stored keep radius in metres. 0 means the settlement is not kept loaded.
            int current = zdo.GetInt(KeepLoaded.RadiusKey, 0);
            // The ward check at the banner position decides whether options that change settings
            // are enabled. Viewing options such as tab switching and Leave stay enabled without
            // it.
            bool access = PrivateArea.CheckAccess(position, 0f, false, false);
            var lines = new List<string>();
            var options = new List<VikingDialog.Option>();

            // Kompakt: alles in EINEM Fenster wechselnd. Ein Knopf schaltet zwischen
            // Tabs-Ansicht und Alles-auf-einer-Seite um.
            VikingDialog.Extras extras = new VikingDialog.Extras();
            bool onePage = Plugin.BannerOnePage.Value;
            // One-page mode ignores s_tab and shows every section, and the tabbed mode uses the
            // remembered tab.
            int tab = onePage ? AllPages : s_tab;
            // The corner button flips the config value and resets to the overview tab. It then
            // redraws with the cached info instead of asking the server again.
            extras.Corner = new System.ValueTuple<Sprite, string, System.Action>(
                VikingUi.GlyphIcon(onePage ? "tiles" : "list"),
                onePage ? "$vnpc_menu_view_tiles" : "$vnpc_menu_view_list", () =>
                {
                    Plugin.BannerOnePage.Value = !Plugin.BannerOnePage.Value;
                    s_tab = TabOverview;
                    Show(banner, player, info);
                });
            // AddSettlementInfo must run first because it writes the settlement level into
            // Subtitle. The next line overwrites that subtitle with the tab name on the Work,
            // Order and World tabs.
            AddSettlementInfo(zdo, player, access, lines, options, extras, tab);
            if (tab != TabOverview && tab != AllPages) extras.Subtitle = PageToken(tab);

            // The keep-loaded section belongs to the World tab, or to the single page.
            bool keepPage = tab == TabWorld || tab == AllPages;
            // A null info means no server answered (single player), so only a notice is shown.
            if (keepPage && info == null)
            {
                lines.Add("<color=#ff8080>$vnpc_keep_no_server</color>");
            }
            else if (keepPage && info.Max <= 0)
            {
                // The server allows no kept areas. Turning the setting off is still offered when a
                // radius is stored, so a leftover value can be cleared.
                lines.Add("<color=#ff8080>$vnpc_keep_disabled</color>");
                if (current > 0) options.Add(new VikingDialog.Option("$vnpc_keep_opt_off", access,
                    () => Set(banner, player, 0)));
            }
            else if (keepPage)
            {
                // A banner counts as active when the server lists an area whose centre lies within
                // 1 m of it, measured flat. If nothing matches, FirstOrDefault yields the default
                // tuple, whose radius of 0 reads as inactive.
                var here = info.Active.FirstOrDefault(area => Utils.DistanceXZ(area.Item1, position) < 1f);
                bool active = here.Item2 > 0f;
                int playerZones = KeepLoaded.PlayerZones();
                string by = info.Dedicated ? "$vnpc_keep_where_server"
                    : ZNet.instance.IsServer() ? "$vnpc_keep_where_host" : "$vnpc_keep_where_client";
                // State order: active shows the live radius. A stored radius with a free slot
                // shows starting, a stored radius with all slots taken shows waiting, and no
                // stored radius shows off.
                string state = active
                    ? $"<color=#90ff90>$vnpc_keep_state_on {here.Item2:0} $vnpc_m</color>"
                    : current > 0 && info.Active.Count < info.Max ? "<color=#ffd070>$vnpc_keep_state_starting</color>"
                    : current > 0 ? "<color=#ffb060>$vnpc_keep_state_waiting</color>"
                    : "$vnpc_keep_state_off";
                lines.Add($"{state} · $vnpc_keep_active: {info.Active.Count} / {info.Max} ({by})");
                lines.Add("<color=#b0b0b0>$vnpc_keep_limit_note</color>");
                // The upper limit is never below the settlement's own radius, so the slider's Min
                // can't exceed its Max.
                float maxPossible = Mathf.Max(info.MaxRadius, Settlements.RadiusOf(zdo));
                // Counts locally loaded miners of this settlement, in addition to the server's
                // figures. Taking the larger of the two covers whichever side sees more miners.
                var residents = VikingNpc.All.Where(npc => npc != null && npc.NetView.IsValid()
                    && npc.GetSettlementId() == zdo.m_uid && npc.HasJob(VikingJob.Miner)).ToList();
                int miners = Mathf.Max(info.Miners, residents.Count);
                float minerZone = Mathf.Max(info.MinerZone,
                    residents.Count > 0 ? residents.Max(npc => npc.MinerSearchRadius()) : 0f);
                // Ohne Bergleute braucht das Umland nur geringe Aktivität — nur der Kreis der
                // leichten Arbeit reicht dann. Mit Bergleuten muss es bis zum Erzfund aktiv bleiben.
                if (miners == 0) minerZone = Mathf.Max(Settlements.Radius, Plugin.FarWorkRadius.Value);
                // Adds 5 m margin and rounds up to the slider's 5 m step. For example, a miner
                // zone of 37 gives (37+5)/5 = 8.4, ceiled to 9, times 5 = 45 m. The result is then
                // clamped between the settlement radius and maxPossible, so with a cap of 40 it
                // becomes 40.
                float recommended = Mathf.Clamp(Mathf.Ceil((minerZone + 5f) / 5f) * 5f,
                    Settlements.RadiusOf(zdo), maxPossible);
                lines.Add(miners > 0
                    ? $"$vnpc_keep_miner: {miners}, $vnpc_keep_miner_zone {minerZone:0} $vnpc_m → $vnpc_keep_recommended_radius {recommended:0} $vnpc_m"
                    : $"$vnpc_keep_no_miner: {recommended:0} $vnpc_m");
                // Die Grenze muss über der tatsächlichen Arbeitszone bleiben.
                float operative = Mathf.Max(minerZone, Mathf.Max(Settlements.Radius, Plugin.FarWorkRadius.Value));
                if (operative > maxPossible + 1f)
                {
                    lines.Add($"<color=#ffb060>$vnpc_keep_cap_hint {operative:0} $vnpc_m, $vnpc_keep_cap_max {maxPossible:0} $vnpc_m: $vnpc_keep_cap_fix</color>");
                }
                extras.Warning = "$vnpc_keep_warning";

                // Der Regler, nicht noch eine Zahl: kleinster Kreis ist der Siedlungsradius,
                // größter die größte Anlage. Wert und Aufwand stehen live daneben.
                bool canKeep = active || info.Active.Count < info.Max;
                // The slider runs from the rounded settlement radius to the rounded maxPossible in
                // 5 m steps. It starts at the stored radius, or at the recommendation when none is
                // stored.
                extras.Slider = new VikingDialog.SliderSpec
                {
                    Caption = "$vnpc_keep_slider",
                    Min = Mathf.Round(Settlements.RadiusOf(zdo)),
                    Max = Mathf.Round(maxPossible),
                    Step = 5f,
                    Value = current > 0 ? current : recommended,
                    Enabled = access && canKeep,
                    ApplyLabel = !access ? "$vnpc_keep_apply"
                        : !canKeep ? "$vnpc_keep_apply ($vnpc_reason_keep_full)"
                        : "$vnpc_keep_apply",
                    Describe = radius =>
                    {
                        // Describe is called for each slider value. It counts the zones the circle
                        // covers and expresses them as a multiple of the zones one player keeps
                        // loaded. For example, 18 zones against 9 per player reads as a load of
                        // 2.0 players.
                        int n = KeepLoaded.ZonesInCircle(position, radius).Count;
                        float load = n / (float)playerZones;
                        string text = $"{radius:0} $vnpc_m · $vnpc_keep_zones: {n} · $vnpc_keep_load {load:0.0} $vnpc_keep_players";
                        // The 2.5 m tolerance is half the 5 m step, so exactly one slider stop
                        // near the recommendation is marked.
                        if (Mathf.Abs(radius - recommended) < 2.5f) text += " · <color=#90ff90>$vnpc_keep_recommended</color>";
                        // The current marker needs a near-exact match (0.5 m), since the stored
                        // radius is an integer.
                        if (current > 0 && Mathf.Abs(radius - current) < 0.5f) text += " ($vnpc_current)";
                        return text;
                    },
                    Apply = radius => Set(banner, player, Mathf.RoundToInt(radius)),
                };

                // Aufstellung "in der Nähe" — Stufe für Stufe durchschalten.
                int near = zdo.GetInt(KeepLoaded.NearKey, 0);
                // Position of the stored near setting in the choice list. An unknown value gives
                // -1 and is treated as index 0, so the button then offers the second choice.
                int at = Mathf.Max(0, System.Array.IndexOf(KeepLoaded.NearChoices, near));
                // Wraps around, so the last choice cycles back to the first.
                int next = KeepLoaded.NearChoices[(at + 1) % KeepLoaded.NearChoices.Length];
                options.Add(new VikingDialog.Option("$vnpc_keep_near: " + NearLabel(near), access, () =>
                {
                    // The value goes both to the banner by RPC and to KeepLoaded. The radius
                    // argument is -1 here, mirroring Set, which passes -1 for the near value.
                    banner.NetView.InvokeRPC("VNPC_KeepNear", next);
                    KeepLoaded.RequestSet(zdo.m_uid, -1, next);
                    player.Message(MessageHud.MessageType.Center, "$vnpc_keep_near: " + NearLabel(next));
                    // Reopening through Open fetches fresh server info instead of reusing the
                    // cached one.
                    Open(banner, player);
                }).WithIcon("Wishbone|HelmetLeather"));

                // The off option appears only when a radius is stored. It goes through Set with 0,
                // which sends 0 to both the banner and the server.
                if (current > 0) options.Add(new VikingDialog.Option("$vnpc_keep_opt_off", access,
                    () => Set(banner, player, 0)).WithIcon("Rested"));
            }

            // Renaming needs ward access and is placed on the overview, or on the single page.
            if (access)
            {
                if (tab == TabOverview || tab == AllPages)
                {
                    options.Add(new VikingDialog.Option("$vnpc_banner_rename", true, banner.RequestRename
                    ).WithIcon("sign"));
                }
            }

            // Navigation buttons exist only in tabbed mode, since the single page already shows
            // everything.
            if (tab != AllPages)
            {
                if (tab == TabOverview)
                {
                    // The overview lists one button per other tab. Each one stores its tab in
                    // s_tab and redraws with the cached info.
                    var pages = new (int tab, string icon)[]
                    {
                        (TabWork, "Hammer"),
                        (TabOrder, "SwordIron|ShieldBanded"),
                        (TabWorld, "Wishbone|HelmetLeather"),
                    };
                    foreach (var (target, icon) in pages)
                    {
                        options.Add(new VikingDialog.Option(PageToken(target), true, () =>
                        {
                            s_tab = target;
                            Show(banner, player, info);
                        }).WithIcon(icon));
                    }
                }
                else
                {
                    // Any other tab gets a single back button to the overview.
                    options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () =>
                    {
                        s_tab = TabOverview;
                        Show(banner, player, info);
                    }));
                }
            }

            // The leave option has no action, so choosing it just closes the dialog.
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
            // The settlement name is the title, and the lines are joined with newlines into the
            // body text.
            VikingDialog.Open(banner.transform, Settlements.NameOf(zdo), string.Join("\n", lines), options,
                extras);
        }

        /// <summary>
        /// Fills the overview, work and order sections for the given tab. Each section adds its
        /// options to the shared lists and extras that Show later passes to VikingDialog.
        /// </summary>
        private static void AddSettlementInfo(ZDO zdo, Player player, bool access, List<string> lines,
            List<VikingDialog.Option> options, VikingDialog.Extras extras, int tab)
        {
            // Level data is computed around the banner's stand point. The same point is used for
            // the feast check and for starting a feast.
            var standPoint = Settlements.StandPoint(zdo);
            var info = SettlementLevel.Get(standPoint, true);
            var thresholds = SettlementLevel.Thresholds;
            // The level subtitle is written here, and Show may replace it with a tab name
            // afterwards.
            extras.Subtitle = $"$vnpc_slevel {info.Level} — {SettlementLevel.LevelToken(info.Level)}";

            // Tab Übersicht: Stufe, Balken, kompakte Kennzahlen, Besetzung, Fest.
            // Tab Arbeit: Aufgabenpriorität, Ressourcen-Limits, Felder, Küche, Bäume, Radius, Zonen, Jagd.
            // Tab Ordnung: Regen, Überfälle, ignorierte Ziele.
            if (tab == TabOverview || tab == AllPages)
            {
                // Below the top level the bar shows progress within the current step. For example,
                // with thresholds at 100 and 250 and 175 points, the bar is (175-100)/150 = 0.5.
                // Max(1, …) keeps the division safe if two thresholds are equal.
                if (info.Level < thresholds.Length)
                {
                    int from = thresholds[info.Level - 1], to = thresholds[info.Level];
                    extras.Bar("$vnpc_slevel_points",
                        (info.Points - from) / (float)Mathf.Max(1, to - from),
                        $"{info.Points} / {to}");
                }
                else extras.Bar("$vnpc_slevel_points", 1f,
                    $"{info.Points} ($vnpc_slevel_max)");
                // Fire and mead are shown as yes/no with good/bad colours. Food is coloured bad
                // below 20, and a negative FeastAgo is shown as a dash.
                extras
                    .Stat("HelmetBronze|HelmetLeather", info.Residents.ToString(), "$vnpc_slevel_residents")
                    .Stat("bed", info.Beds.ToString(), "$vnpc_slevel_beds")
                    .Stat("piece_chest_wood", info.Chests.ToString(), "$vnpc_slevel_chests")
                    .Stat("piece_workbench", info.Stations.ToString(), "$vnpc_slevel_stations")
                    .Stat("fire_pit", info.Fire ? "$vnpc_yes" : "$vnpc_no", "$vnpc_slevel_fire",
                        info.Fire ? VikingUi.Good : VikingUi.Bad)
                    .Stat("Honey", info.Mead ? "$vnpc_yes" : "$vnpc_no", "$vnpc_slevel_mead",
                        info.Mead ? VikingUi.Good : VikingUi.Bad)
                    .Stat("CookedMeat", info.Food.ToString(), "$vnpc_slevel_food",
                        info.Food >= 20 ? Color.white : VikingUi.Bad)
                    .Stat("Tankard|MeadTasty", info.FeastAgo < 0 ? "—" : $"{info.FeastAgo} $vnpc_unit_day",
                        "$vnpc_feast_short");

                // Besetzung aller Aufgaben — zehn Leute muss man durchsehen können.
                string jobs = JobCounts(zdo);
                // JobCounts returns an empty string when no residents have jobs, so no empty line
                // is added.
                if (jobs.Length > 0) lines.Add(jobs);
                lines.AddRange(VikingNpc.StewardReport(standPoint, info.Food));
                // The bonus grows with each level above 1. Level 3 gives +6 % work and +4 mood,
                // and level 1 shows nothing.
                if (info.Level > 1) lines.Add($"<color=#ffd070>$vnpc_slevel_bonus: +{3 * (info.Level - 1)}% $vnpc_slevel_work, +{2 * (info.Level - 1)} $vnpc_slevel_mood</color>");
                // The first reason that applies wins: no residents, a feast already held today, or
                // missing supplies. A null result means a feast can start.
                string cannot = info.Residents == 0 ? "$vnpc_reason_feast_nobody"
                    : info.FeastAgo == 0 ? "$vnpc_reason_feast_today"
                    : !SettlementLevel.HasFeastSupplies(standPoint, info.Residents) ? "$vnpc_reason_feast_supplies"
                    : null;
                // The reason is appended to the label, and the option is disabled unless the
                // player has access and no reason applies.
                options.Add(new VikingDialog.Option("$vnpc_opt_feast" + (cannot == null ? "" : " (" + cannot + ")"),
                    access && cannot == null, () =>
                    {
                        VikingNpc.StartFeastAt(standPoint, player.GetPlayerID());
                        player.Message(MessageHud.MessageType.Center, "$vnpc_msg_feast");
                    }).WithIcon("Honey"));
            }

            if (tab == TabWork || tab == AllPages)
            {
                // The stored int is cast to VikingJob. 0 is read as no priority.
                var priority = (VikingJob)zdo.GetInt(VikingNpc.PriorityKey, 0);
                string priorityCaption = priority == VikingJob.None
                    ? "$vnpc_priority_none" : VikingNpc.JobToken(priority);
                options.Add(new VikingDialog.Option("$vnpc_opt_priority: " + priorityCaption,
                    access, () => OpenPriority(zdo, player))
                    .WithIcon(priority == VikingJob.None ? VikingUi.Icon("Hammer") : VikingUi.JobIcon(priority)));
                // The banner component is looked up again by position within 1 m. The
                // resource-limit dialog opens on its first page with an empty filter.
                options.Add(new VikingDialog.Option("$vnpc_opt_resource_limits",
                    access, () => SettlementResourceLimits.Open(
                        SettlementBanner.FindNear(zdo.GetPosition(), 1f), player, 0, ""))
                    .WithIcon("piece_chest_wood"));
                // Feldfrucht-Auslassung, jede Sorte einzeln an oder aus.
                int existing = VikingNpc.FarmSeeds().Count;
                int skipped = VikingNpc.ParseFarmSkip(zdo.GetString(VikingNpc.FarmSkipKey, "")).Count;
                options.Add(new VikingDialog.Option($"$vnpc_farm_crops: {Mathf.Max(0, existing - skipped)}/{existing}",
                    access, () => OpenFarmCrops(zdo, player, 0))
                    .WithIcon("Cultivator|CarrotSeeds"));
                // The cauldron list works the other way round: it stores chosen recipes rather
                // than skipped ones. So the label shows the stored count directly.
                int recipes = VikingNpc.CauldronRecipes().Count;
                int cooking = VikingNpc.ParseFarmSkip(zdo.GetString(VikingNpc.CookRecipesKey, "")).Count;
                options.Add(new VikingDialog.Option($"$vnpc_cook_recipes: {cooking}/{recipes}",
                    access, () => OpenCookRecipes(zdo, player, 0))
                    .WithIcon("piece_cauldron|QueensJam"));
                int existingTrees = VikingNpc.TreeSeeds().Count;
                int skippedTrees = VikingNpc.ParseFarmSkip(zdo.GetString(VikingNpc.TreeSkipKey, "")).Count;
                options.Add(new VikingDialog.Option($"$vnpc_tree_saplings: {Mathf.Max(0, existingTrees - skippedTrees)}/{existingTrees}",
                    access, () => OpenTreeSaplings(zdo, player, 0))
                    .WithIcon("PineCone|BeechSeeds|FirCone"));
                // own is the banner's explicit radius, where 0 means the common radius. effective
                // is the radius actually in force and is what the label shows.
                float own = zdo.GetFloat(Settlements.OwnRadiusKey, 0f);
                float effective = Settlements.RadiusOf(zdo);
                var radiusChoices = new List<int> { 0 };
                // Choices are 0 (common) followed by 20, 30 and so on up to MaxRadius. For
                // example, if MaxRadius were 50 the list would be {0, 20, 30, 40, 50}.
                for (int size = 20; size <= Settlements.MaxRadius; size += 10) radiusChoices.Add(size);
                // The next option follows the current one. With own = 30 the next is 40, own = 50
                // wraps to 0, and a value not in the list (say 25) counts as index 0, so it offers
                // 20.
                int at = Mathf.Max(0, radiusChoices.IndexOf(Mathf.RoundToInt(own)));
                int nextRadius = radiusChoices[(at + 1) % radiusChoices.Count];
                options.Add(new VikingDialog.Option(
                    $"$vnpc_own_radius: {effective:0} $vnpc_m"
                        + (own > 0f ? "" : " ($vnpc_own_radius_common)"),
                    access,
                    () =>
                    {
                        var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
                        if (attractor == null) return;
                        attractor.NetView.InvokeRPC("VNPC_OwnRadius", nextRadius);
                        // The confirmation shows the common radius when the new value is 0,
                        // because 0 means no own radius.
                        float shown = nextRadius > 0 ? nextRadius : Settlements.Radius;
                        player.Message(MessageHud.MessageType.Center,
                            $"$vnpc_own_radius: {shown:0} $vnpc_m");
                        // Reopens through Open so the label reads the updated radius and fresh
                        // server info.
                        Open(attractor, player);
                    })
                   .WithIcon("piece_banner01"));
                // Zonen
                int zoneNow = SettlementZones.Of(zdo).Count;
                options.Add(new VikingDialog.Option(
                    $"$vnpc_zones_title: {zoneNow}",
                    access,
                    () =>
                    {
                        var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
                        if (attractor != null) ZoneWindow.Open(attractor);
                    })
                    .WithIcon("Hoe|Cultivator"));
                // Hunting uses the same skip-list format as the crops. The label shows hunted prey
                // as total minus skipped.
                int huntTotal = VikingNpc.HuntPreyList().Count;
                int huntSkipped = VikingNpc.ParseFarmSkip(zdo.GetString(VikingNpc.HuntSkipKey, "")).Count;
                options.Add(new VikingDialog.Option(
                    $"$vnpc_hunt_prey: {Mathf.Max(0, huntTotal - huntSkipped)}/{huntTotal}",
                    access,
                    () => OpenHuntPrey(zdo, player, 0))
                    .WithIcon("Bow|TrophyDeer"));
                // Baumbestand im eigenen Gebiet behalten.
                bool protect = zdo.GetBool(VikingNpc.ProtectTreesKey, false);
                options.Add(new VikingDialog.Option(
                    "$vnpc_protect_trees: " + (protect ? "$vnpc_on" : "$vnpc_off"),
                    access, () =>
                    {
                        var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
                        if (attractor != null)
                        {
                            attractor.NetView.InvokeRPC("VNPC_ProtectTrees", !protect);
                            player.Message(MessageHud.MessageType.Center,
                                !protect ? "$vnpc_protect_trees_on" : "$vnpc_protect_trees_off");
                            Open(attractor, player);
                        }
                    }).WithIcon("Beech_Sapling|PineCone|FirCone"));
            }

            if (tab == TabOrder || tab == AllPages)
            {
                // The rain policy defaults to 1 and is clamped to the three defined values before
                // the cast.
                var rain = (RainWorkPolicy)Mathf.Clamp(zdo.GetInt(VikingNpc.RainPolicyKey, 1), 0, 2);
                options.Add(new VikingDialog.Option("$vnpc_rain_policy: " + VikingNpc.RainPolicyToken(rain), access, () =>
                {
                    var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
                    if (attractor == null) return;
                    // Cycles through the three policies. For example, 2 wraps to 0.
                    var next = (RainWorkPolicy)(((int)rain + 1) % 3);
                    attractor.NetView.InvokeRPC("VNPC_RainPolicy", (int)next);
                    player.Message(MessageHud.MessageType.Center, "$vnpc_rain_policy_set " + VikingNpc.RainPolicyToken(next));
                    Open(attractor, player);
                }).WithIcon("Wet"));
                // The raid policy has two values, so 1 - raid toggles it. The confirmation shows
                // the state being switched to, not the one the label showed.
                int raid = Mathf.Clamp(zdo.GetInt(VikingNpc.RaidPolicyKey, 0), 0, 1);
                options.Add(new VikingDialog.Option("$vnpc_raid_policy: " + (raid == 0 ? "$vnpc_raid_all" : "$vnpc_raid_guards"), access, () =>
                {
                    var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
                    if (attractor == null) return;
                    attractor.NetView.InvokeRPC("VNPC_RaidPolicy", 1 - raid);
                    player.Message(MessageHud.MessageType.Center, "$vnpc_raid_policy: " + (raid == 0 ? "$vnpc_raid_guards" : "$vnpc_raid_all"));
                    Open(attractor, player);
                }).WithIcon("SwordIron|ShieldBanded"));
                // The ignore list opens without the ward check. It takes no settlement argument.
                options.Add(new VikingDialog.Option("$vnpc_ignore_title", true,
                    IgnoreWindow.Open).WithIcon("TrophyDeer|Feathers"));
            }

        }

        /// <summary>
        /// Lists every job except Guard as a possible priority, with the None entry worded as "no
        /// priority". The current one is marked and disabled. Choosing a job sends the RPC and
        /// shows a message, and only Back reopens the banner dialog.
        /// </summary>
        private static void OpenPriority(ZDO zdo, Player player)
        {
            var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
            if (attractor == null || player == null) return;
            var current = (VikingJob)zdo.GetInt(VikingNpc.PriorityKey, 0);
            var options = new List<VikingDialog.Option>();
            foreach (var job in VikingNpc.Jobs.Where(job => job != VikingJob.Guard))
            {
                var chosen = job;
                string caption = job == VikingJob.None ? "$vnpc_priority_none" : VikingNpc.JobToken(job);
                if (job == current) caption += " ($vnpc_current)";
                options.Add(new VikingDialog.Option(caption, job != current, () =>
                {
                    attractor.NetView.InvokeRPC("VNPC_Priority", (int)chosen);
                    player.Message(MessageHud.MessageType.Center,
                        chosen == VikingJob.None ? "$vnpc_msg_priority_off" : "$vnpc_msg_priority " + VikingNpc.JobToken(chosen));
                }).WithIcon(VikingUi.JobIcon(job)));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => Open(attractor, player)));
            VikingDialog.Open(attractor.transform, Settlements.NameOf(zdo) + " — $vnpc_opt_priority",
                "$vnpc_priority_hint", options);
        }

        /// <summary>
        /// Paged toggles for cauldron recipes, eight per page. pending carries the list just sent,
        /// so the redraw shows each toggle at once instead of reading the stored string again. The
        /// stored list holds recipes that are switched on, keyed by the item's object name.
        /// </summary>
        private static void OpenCookRecipes(ZDO zdo, Player player, int page, string pending = null)
        {
            var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
            if (attractor == null || player == null) return;
            List<Recipe> all = VikingNpc.CauldronRecipes();
            // The same parser as the skip lists is used, because the format is the same
            // pipe-separated list.
            var chosen = VikingNpc.ParseFarmSkip(pending ?? zdo.GetString(VikingNpc.CookRecipesKey, ""));
            // The page count is at least 1, so an empty list still gives page 1/1. Seventeen
            // recipes give ceil(17/8) = 3 pages, and the clamp keeps an out-of-range page on a
            // valid one.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(all.Count / 8f));
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var options = new List<VikingDialog.Option>();
            foreach (var recipe in all.Skip(page * 8).Take(8))
            {
                string dish = recipe.m_item.gameObject.name;
                bool on = chosen.Contains(dish);
                // The station level is shown only when a recipe needs more than level 1.
                string stage = recipe.m_minStationLevel > 1
                    ? $" ($vnpc_cook_level {recipe.m_minStationLevel})" : "";
                options.Add(new VikingDialog.Option(
                    recipe.m_item.m_itemData.m_shared.m_name + stage + ": "
                        + (on ? "$vnpc_on" : "$vnpc_off"), true, () =>
                    {
                        // Each toggle works on a fresh copy of the set, so the captured list stays
                        // as it was when the page was drawn.
                        var updated = new HashSet<string>(chosen);
                        if (on) updated.Remove(dish); else updated.Add(dish);
                        string list = string.Join("|", updated);
                        attractor.NetView.InvokeRPC("VNPC_CookRecipes", list);
                        OpenCookRecipes(zdo, player, page, list);
                    }).WithIcon(dish));
            }
            // Paging passes pending along unchanged, so toggles made on other pages carry over to
            // the next page.
            if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true,
                () => OpenCookRecipes(zdo, player, page - 1, pending)));
            if (page + 1 < pageCount) options.Add(new VikingDialog.Option("$vnpc_resource_next", true,
                () => OpenCookRecipes(zdo, player, page + 1, pending)));
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => Open(attractor, player)));
            VikingDialog.Open(attractor.transform, Settlements.NameOf(zdo) + " — $vnpc_cook_recipes",
                $"$vnpc_cook_recipes_hint ({page + 1}/{pageCount})", options);
        }

        /// <summary>
        /// Paged crop toggles, eight per page, using the same structure as the cauldron page. The
        /// stored list holds skipped seed tokens, so "on" means the token is absent. pending keeps
        /// the redraw in step with the list just sent.
        /// </summary>
        private static void OpenFarmCrops(ZDO zdo, Player player, int page, string pending = null)
        {
            var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
            if (attractor == null || player == null) return;
            List<(string token, string icon)> all = VikingNpc.FarmSeeds();
            var skipped = VikingNpc.ParseFarmSkip(pending ?? zdo.GetString(VikingNpc.FarmSkipKey, ""));
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(all.Count / 8f));
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var options = new List<VikingDialog.Option>();
            // Adding a token to the skip list switches the crop off, and removing it switches it
            // back on.
            foreach (var (token, icon) in all.Skip(page * 8).Take(8))
            {
                bool planted = !skipped.Contains(token);
                options.Add(new VikingDialog.Option(
                    VikingNpc.FarmSeedCaption(token) + ": " + (planted ? "$vnpc_on" : "$vnpc_off"),
                    true,
                    () =>
                    {
                        var updated = new HashSet<string>(skipped);
                        if (planted) updated.Add(token); else updated.Remove(token);
                        string list = string.Join("|", updated);
                        attractor.NetView.InvokeRPC("VNPC_FarmSkip", list);
                        OpenFarmCrops(zdo, player, page, list);
                    })
                   .WithIcon(icon));
            }
            if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true,
                () => OpenFarmCrops(zdo, player, page - 1, pending)));
            if (page + 1 < pageCount) options.Add(new VikingDialog.Option("$vnpc_resource_next", true,
                () => OpenFarmCrops(zdo, player, page + 1, pending)));
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => Open(attractor, player)));
            VikingDialog.Open(attractor.transform, Settlements.NameOf(zdo) + " — $vnpc_farm_crops",
                $"$vnpc_farm_crops_hint ({page + 1}/{pageCount})", options);
        }

        /// <summary>
        /// Sapling toggles, eight per page, stored as a skip list. The token itself serves as the
        /// caption because no separate caption lookup is used here.
        /// </summary>
        private static void OpenTreeSaplings(ZDO zdo, Player player, int page, string pending = null)
        {
            var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
            if (attractor == null || player == null) return;
            List<(string token, string icon)> all = VikingNpc.TreeSeeds();
            var skipped = VikingNpc.ParseFarmSkip(pending ?? zdo.GetString(VikingNpc.TreeSkipKey, ""));
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(all.Count / 8f));
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var options = new List<VikingDialog.Option>();
            foreach (var (token, icon) in all.Skip(page * 8).Take(8))
            {
                bool planted = !skipped.Contains(token);
                options.Add(new VikingDialog.Option(
                    token + ": " + (planted ? "$vnpc_on" : "$vnpc_off"), true,
                    () =>
                    {
                        var updated = new HashSet<string>(skipped);
                        if (planted) updated.Add(token); else updated.Remove(token);
                        string list = string.Join("|", updated);
                        attractor.NetView.InvokeRPC("VNPC_TreeSkip", list);
                        OpenTreeSaplings(zdo, player, page, list);
                    })
                   .WithIcon(icon));
            }
            if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true,
                () => OpenTreeSaplings(zdo, player, page - 1, pending)));
            if (page + 1 < pageCount) options.Add(new VikingDialog.Option("$vnpc_resource_next", true,
                () => OpenTreeSaplings(zdo, player, page + 1, pending)));
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => Open(attractor, player)));
            VikingDialog.Open(attractor.transform, Settlements.NameOf(zdo) + " — $vnpc_tree_saplings",
                $"$vnpc_tree_saplings_hint ({page + 1}/{pageCount})", options);
        }

        /// <summary>
        /// Prey toggles, eight per page. Entries are skipped by prefab name while the localised
        /// token is used as the caption, so the stored list contains prefab names.
        /// </summary>
        private static void OpenHuntPrey(ZDO zdo, Player player, int page, string pending = null)
        {
            var attractor = SettlementBanner.FindNear(zdo.GetPosition(), 1f);
            if (attractor == null || player == null) return;
            List<(string prefab, string token, string icon)> all = VikingNpc.HuntPreyList();
            var skipped = VikingNpc.ParseFarmSkip(pending ?? zdo.GetString(VikingNpc.HuntSkipKey, ""));
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(all.Count / 8f));
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var options = new List<VikingDialog.Option>();
            foreach (var (prefab, token, icon) in all.Skip(page * 8).Take(8))
            {
                bool hunted = !skipped.Contains(prefab);
                options.Add(new VikingDialog.Option(
                    token + ": " + (hunted ? "$vnpc_on" : "$vnpc_off"), true,
                    () =>
                    {
                        var updated = new HashSet<string>(skipped);
                        if (hunted) updated.Add(prefab); else updated.Remove(prefab);
                        string list = string.Join("|", updated);
                        attractor.NetView.InvokeRPC("VNPC_HuntSkip", list);
                        OpenHuntPrey(zdo, player, page, list);
                    })
                   .WithIcon(icon));
            }
            if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true,
                () => OpenHuntPrey(zdo, player, page - 1, pending)));
            if (page + 1 < pageCount) options.Add(new VikingDialog.Option("$vnpc_resource_next", true,
                () => OpenHuntPrey(zdo, player, page + 1, pending)));
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => Open(attractor, player)));
            VikingDialog.Open(attractor.transform, Settlements.NameOf(zdo) + " — $vnpc_hunt_prey",
                $"$vnpc_hunt_prey_hint ({page + 1}/{pageCount})", options);
        }

        /// <summary>Aufstellung "in der Nähe" als lesbarer Text; ≤0 = immer.</summary>
        private static string NearLabel(int near) =>
            near > 0 ? $"$vnpc_keep_near_within {near} $vnpc_m"
                     : "$vnpc_keep_near_always";

        /// <summary>
        /// Writes a keep radius both to the banner by RPC and to the server. The server gets the
        /// radius clamped at 0 and -1 for the near value.
        /// </summary>
        private static void Set(SettlementBanner banner, Player player, int radius)
        {
            if (banner == null || banner.NetView == null || !banner.NetView.IsValid()) return;
            banner.NetView.InvokeRPC("VNPC_KeepLoaded", radius);
            KeepLoaded.RequestSet(banner.NetView.GetZDO().m_uid, Mathf.Max(0, radius), -1);
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    radius > 0 ? $"$vnpc_keep_msg_on {radius} $vnpc_m. $vnpc_keep_msg_load"
                               : "$vnpc_keep_msg_off");
            }
        }

        // Jobs pro Aufgabe zählen — derselbe Weltscan wie der Bericht für die Siedlung.
        private static string JobCounts(ZDO banner)
        {
            // Counts the jobs of every viking object found by the world scan whose stored base
            // matches this banner's id. User id and id are compared separately, and the id is cast
            // to uint to match the stored long.
            var counts = new Dictionary<VikingJob, int>();
            foreach (var m in WorldScan.Of("VNPC_Viking"))
            {
                if (m.GetLong(VikingNpc.BaseUserKey, 0L) != banner.m_uid.UserID ||
                    (uint)m.GetLong(VikingNpc.BaseIdKey, 0L) != banner.m_uid.ID) continue;
                // Each viking may hold several jobs, so one viking can raise several counts. None
                // entries are skipped.
                foreach (var job in VikingNpc.ParseJobs(m.GetString(VikingNpc.JobsKey, ""),
                    m.GetInt(VikingNpc.JobKey, 0)))
                {
                    if (job == VikingJob.None) continue;
                    counts[job] = counts.TryGetValue(job, out int n) ? n + 1 : 1;
                }
            }
            // The result is sorted by count, largest first. For example, three farmers and one
            // miner read "farmer 3 · miner 1".
            return counts.Count == 0 ? ""
                : "$vnpc_jobs_count: " + string.Join(" · ",
                    counts.OrderByDescending(pair => pair.Value)
                          .Select(pair => $"{VikingNpc.JobToken(pair.Key)} {pair.Value}"));
        }

        /// <summary>
        /// Maps a tab id to its label token. AllPages and any unknown value fall through to the
        /// overview label.
        /// </summary>
        private static string PageToken(int page)
        {
            switch (page)
            {
                case TabWorld: return "$vnpc_tab_world";
                case TabOrder: return "$vnpc_tab_order";
                case TabWork: return "$vnpc_tab_work";
                default: return "$vnpc_tab_overview";
            }
        }
    }
}
