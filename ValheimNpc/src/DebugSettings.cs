/*
 * Adds a settings entry whose stored value is never read and uses it only to host a custom drawer
 * of test buttons for the mod's features. Each button runs a function that returns a message
 * token, and that token is localized and shown at screen centre to the local player. Rows that act
 * on the world appear only while a local player exists. The spawn and trust rows also need
 * VikingSpawner.CanSpawn(). Module and navigation flags then decide which optional rows are drawn.
 * Labels and the trust value are read again on each draw, so they follow changes made by the
 * buttons.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNpc
{
    internal static class DebugSettings
    {
        public static void Bind(ConfigFile config)
        {
            // The empty string default is only a placeholder, and HideDefaultButton drops the
            // reset control because there is nothing to reset.
            config.Bind(Plugin.Section("8 - Отладка"), "TestTools", "",
                new ConfigDescription(Plugin.Describe("Проверка: поставить викинга или торговца, наслать охотников, доверие, бессонница рабочих. / Test tools."), null,
                    new ConfigurationManagerAttributes { CustomDrawer = Draw, HideDefaultButton = true, Order = -10 }));
        }

        private static void Draw(ConfigEntryBase entry)
        {
            var player = Player.m_localPlayer;
            // Every Begin call here is paired with an End on each branch, including EndVertical at
            // the end, so the IMGUI layout stays balanced.
            GUILayout.BeginVertical();
            if (player != null)
            {
                GUILayout.BeginHorizontal();
                // The label switches to a busy token while the tool reports Running, and because
                // the drawer runs again on each draw the label updates without any refresh call.
                Button(LoadMeter.Running ? "$vnpc_test_meter_busy" : "$vnpc_test_meter", LoadMeter.Start);
                Button(CombatLog.Running ? "$vnpc_test_combat_busy" : "$vnpc_test_combat", CombatLog.Start);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                Button("$vnpc_test_navmap_reset", TestTools.ResetNavMap);
                Button("$vnpc_test_navmap_trails", TestTools.ForgetTrailsNear);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                Button("$vnpc_test_reset_aggro", VikingNpc.ResetAggressionNear);
                GUILayout.EndHorizontal();
            }
            // These messages explain why the spawn rows are missing: no local player yields the
            // need-world text, and a player who cannot spawn yields the need-admin text. The rows
            // above stay visible in both cases once a player exists.
            if (player == null)
            {
                GUILayout.Label(L("$vnpc_test_need_world"));
            }
            else if (!VikingSpawner.CanSpawn())
            {
                GUILayout.Label(L("$vnpc_test_need_admin"));
            }
            else
            {
                GUILayout.BeginHorizontal();
                Button("$vnpc_test_wanderer", TestTools.SpawnWanderer);
                if (VikingModules.Traders) Button("$vnpc_test_trader", TestTools.SpawnTrader);
                if (VikingModules.World) Button("$vnpc_test_bounty", TestTools.SendBounty);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // Reputation.Get is called on every draw, so after a trust button is pressed the
                // new value appears on the next draw.
                GUILayout.Label(L("$vnpc_trust_label") + ": " + Reputation.Get(player), GUILayout.ExpandWidth(false));
                foreach (var delta in new[] { -50, -20, 0, 20, 50, 100 })
                {
                    // Each lambda captures its own per-pass copy, so the value shown on a button
                    // is the value it passes when pressed.
                    int chosen = delta;
                    Button(delta.ToString(), () => TestTools.SetTrust(chosen));
                }
                GUILayout.EndHorizontal();
                if (SmartNavigation.Enabled)
                {
                    GUILayout.BeginHorizontal();
                    Button("$vnpc_test_forget_stairs", TestTools.ForgetStairsNear);
                    Button("$vnpc_test_forget_map", TestTools.ForgetMapNear);
                    Button("$vnpc_test_forget_all", TestTools.ForgetWholeMap);
                    GUILayout.EndHorizontal();
                }
                if (VikingModules.Factions)
                {
                    // Test a settlement without waiting for cold-start
                    // timers: one size on demand.
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L("$vnpc_test_npc_friendly"), GUILayout.ExpandWidth(false));
                    // Sizes run from 1 to 3 inclusive, and each size gets one button whose label
                    // comes from NpcSettlements.SizeToken.
                    for (int index = 1; index <= 3; index++)
                    {
                        int chosen = index;
                        Button(NpcSettlements.SizeToken(VikingFaction.Freeholders, index),
                            () => NpcSettlements.SpawnForTest(VikingFaction.Freeholders, chosen));
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L("$vnpc_test_npc_outlaws"), GUILayout.ExpandWidth(false));
                    for (int index = 1; index <= 3; index++)
                    {
                        int chosen = index;
                        Button(NpcSettlements.SizeToken(VikingFaction.Outlaws, index),
                            () => NpcSettlements.SpawnForTest(VikingFaction.Outlaws, chosen));
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                // One-stop reset so the same home can be retested from
                // scratch.
                Button("$vnpc_test_npc_remove", () => NpcSettlements.RemoveNear(150f));
                GUILayout.EndHorizontal();
                if (VikingModules.Traders)
                {
                    GUILayout.BeginHorizontal();
                    Button("$vnpc_test_trader_debt", () => TestTools.TraderDebt(10));
                    // This row calls the same TraderDebt entry point as the debt button, passing
                    // zero with expire set.
                    Button("$vnpc_test_trader_kill", () => TestTools.TraderDebt(0, expire: true));
                    GUILayout.EndHorizontal();
                }
                if (VikingModules.Settlement)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(L("$vnpc_test_sleepless"), GUILayout.ExpandWidth(false));
                    // Gives four buttons, for the values 0 to 3.
                    for (int n = 0; n <= 3; n++)
                    {
                        int chosen = n;
                        Button(n.ToString(), () => TestTools.SetSleepless(chosen));
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Labels that start with "$" are localization tokens and are translated, while numeric
        /// labels such as "-50" are drawn as given. Pressing the button runs the action at once,
        /// inside the current draw, and its returned string is localized and shown, with nothing
        /// shown if the local player is gone.
        /// </summary>
        private static void Button(string label, Func<string> action)
        {
            if (GUILayout.Button(label.StartsWith("$") ? L(label) : label))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L(action()));
            }
        }

        private static string L(string text)
        {
            // Before the localization system exists, the raw token is returned, so a button still
            // shows a readable key instead of failing.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }
    }
}
