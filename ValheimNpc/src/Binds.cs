/*
 * Binds four actions (squad menu, roster, summon, and this binds menu) to two inputs each: a
 * keyboard shortcut config entry and a gamepad combo stored as a string. Pressed fires on either
 * input. Update either advances an active capture or opens the binds dialog. From that dialog,
 * Open leads to OpenAction, which leads to StartCapture. The capture state lives in static fields
 * until UpdateCapture stores a new binding, or a timeout or Escape ends it. FinishCapture then
 * clears that state and returns to the action's dialog. All hotkeys are suppressed while a capture
 * runs, so the key being bound cannot also trigger its old action.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    internal static partial class Binds
    {
        /// <summary>
        /// Uses the same '+'-joined button-name format that UpdateCapture writes into the gamepad
        /// config entries.
        /// </summary>
        internal const string DefaultBindsCombo = "JoyButtonY+JoyButtonA+JoyDPadUp";

        /// <summary>
        /// The order here is the row order of the binds dialog built by Open.
        /// </summary>
        private static readonly ActionId[] Actions = { ActionId.SquadMenu, ActionId.Roster, ActionId.Summon, ActionId.Binds };
        /// <summary>
        /// These are the only pad buttons polled during capture. Their order also fixes the order
        /// inside a saved combo, whatever order they were pressed in.
        /// </summary>
        private static readonly string[] PadButtons =
        {
            "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY",
            "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
            "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyLStick", "JoyRStick", "JoyBack", "JoyStart"
        };
        private static readonly Dictionary<string, string[]> s_parsed = new Dictionary<string, string[]>();
        private static readonly HashSet<string> s_captureHeld = new HashSet<string>();
        /// <summary>
        /// Buttons seen held during the current pad capture, capped at three.
        /// </summary>
        private static readonly HashSet<string> s_captureSet = new HashSet<string>();

        /// <summary>
        /// The action being rebound. Non-null means a capture is running: Pressed then returns
        /// false and Update routes every frame to UpdateCapture.
        /// </summary>
        private static ActionId? s_capture;
        private static bool s_captureGamepad;
        /// <summary>
        /// Time.time deadline, 12 seconds after StartCapture, after which the capture gives up
        /// unchanged.
        /// </summary>
        private static float s_captureUntil;

        internal enum ActionId
        {
            SquadMenu = 0,
            Roster = 1,
            Summon = 2,
            Binds = 3,
        }

        internal static bool Pressed(ActionId action) =>
            !Capturing && (Plugin.HotkeyDown(Keyboard(action).Value) || ComboDown(Gamepad(action).Value));
        internal static bool Capturing => s_capture != null;

        /// <summary>
        /// Any value other than the first three falls to the default arm, so Binds and unknown
        /// values share the Binds entry.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> Keyboard(ActionId action)
        {
            switch (action)
            {
                case ActionId.SquadMenu: return Plugin.SquadMenuHotkey;
                case ActionId.Roster: return Plugin.RosterHotkey;
                case ActionId.Summon: return Plugin.SummonHotkey;
                default: return Plugin.BindsHotkey;
            }
        }

        private static ConfigEntry<string> Gamepad(ActionId action)
        {
            switch (action)
            {
                case ActionId.SquadMenu: return Plugin.PadSquadMenu;
                case ActionId.Roster: return Plugin.PadRoster;
                case ActionId.Summon: return Plugin.PadSummon;
                default: return Plugin.PadBinds;
            }
        }

        /// <summary>
        /// True only on the frame a combo completes: every button held and at least one newly down
        /// this frame. With Y and A held, pressing DPadUp fires once; keeping all three held
        /// returns false afterwards. An empty combo never fires.
        /// </summary>
        private static bool ComboDown(string combo)
        {
            string[] buttons = Parse(combo);
            return buttons.Length != 0
                && buttons.All(b => ZInput.GetButton(b))
                && buttons.Any(b => ZInput.GetButtonDown(b));
        }

        internal static void Update()
        {
            // During capture nothing else runs, so the Binds hotkey cannot reopen the menu
            // mid-capture.
            if (Capturing)
            {
                UpdateCapture();
                return;
            }
            // Opens only for a local player who, according to VikingSpawner, is not typing or in
            // another menu.
            if (Pressed(ActionId.Binds) && Player.m_localPlayer != null && !VikingSpawner.IsTypingOrInMenu())
                Open();
        }

        internal static void Open()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            var options = new List<VikingDialog.Option>();
            foreach (ActionId action in Actions)
            {
                // Each option's callback gets its own copy of the action.
                ActionId chosen = action;
                options.Add(new VikingDialog.Option(
                    ActionToken(action) + ": " + KeyLabel(action) + " · " + PadLabel(Gamepad(action).Value),
                    true,
                    () => OpenAction(chosen)));
            }
            // A null callback leaves the dialog without doing anything.
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
            VikingDialog.Open(player.transform, "$vnpc_binds_title", "$vnpc_binds_body", options, null);
        }

        private static void OpenAction(ActionId action)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // Clear pad is enabled only when a combo is stored. Clear and default reopen this
            // dialog so the body shows the new values.
            var options = new List<VikingDialog.Option>
            {
                new VikingDialog.Option("$vnpc_binds_set_key", true, () => StartCapture(action, false)),
                new VikingDialog.Option("$vnpc_binds_set_pad", true, () => StartCapture(action, true)),
                new VikingDialog.Option("$vnpc_binds_clear_pad", !string.IsNullOrEmpty(Gamepad(action).Value), () =>
                {
                    Gamepad(action).Value = "";
                    OpenAction(action);
                }),
                new VikingDialog.Option("$vnpc_binds_default", true, () =>
                {
                    // DefaultValue is typed object, so it is cast back to each entry's value type.
                    Keyboard(action).Value = (KeyboardShortcut)Keyboard(action).DefaultValue;
                    Gamepad(action).Value = (string)Gamepad(action).DefaultValue;
                    OpenAction(action);
                }),
                new VikingDialog.Option("$vnpc_opt_back", true, Open)
            };
            VikingDialog.Open(player.transform, ActionToken(action),
                "$vnpc_binds_key: " + KeyLabel(action) + "\n$vnpc_binds_pad: " + PadLabel(Gamepad(action).Value),
                options, null);
        }

        /// <summary>
        /// Resets the capture sets so buttons from an earlier attempt do not leak in. The prompt
        /// has no options, so only UpdateCapture, the timeout or Escape ends it.
        /// </summary>
        private static void StartCapture(ActionId action, bool gamepad)
        {
            s_capture = action;
            s_captureGamepad = gamepad;
            s_captureUntil = Time.time + 12f;
            s_captureHeld.Clear();
            s_captureSet.Clear();
            Player player = Player.m_localPlayer;
            if (player != null)
                VikingDialog.Open(player.transform, ActionToken(action),
                    gamepad ? "$vnpc_binds_press_pad" : "$vnpc_binds_press_key",
                    new List<VikingDialog.Option>(), null);
        }

        /// <summary>
        /// s_capture is cleared before reopening so hotkeys work again. Success, timeout and Escape
        /// all land back in the action's dialog.
        /// </summary>
        private static void FinishCapture()
        {
            ActionId action = s_capture.Value;
            s_capture = null;
            VikingDialog.Close();
            OpenAction(action);
        }

        private static void UpdateCapture()
        {
            ActionId action = s_capture.Value;
            // Timeout or Escape ends the capture without touching either binding.
            if (Time.time > s_captureUntil || ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                FinishCapture();
                return;
            }
            // Pad capture collects every listed button held on any frame. It commits once all are
            // released, so holding Y, then A, then releasing both saves "JoyButtonA+JoyButtonY" in
            // PadButtons order.
            if (s_captureGamepad)
            {
                bool anyHeld = false;
                foreach (string button in PadButtons)
                {
                    if (ZInput.GetButton(button))
                    {
                        anyHeld = true;
                        if (s_captureSet.Count < 3)
                            s_captureSet.Add(button);
                    }
                }
                if (!anyHeld && s_captureSet.Count > 0)
                {
                    Gamepad(action).Value = string.Join("+", PadButtons.Where(b => s_captureSet.Contains(b)));
                    FinishCapture();
                }
                return;
            }
            // Keyboard capture takes the first KeyCode, in enum order, that went down this frame,
            // skipping None, Escape and codes from Mouse0 upward (mouse and joystick).
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key == KeyCode.Escape)
                    continue;
                // Modifiers are skipped as main keys so that pressing Ctrl and then K records
                // Ctrl+K rather than stopping at Ctrl.
                if (key >= KeyCode.Mouse0 || IsModifier(key) || !ZInput.GetKeyDown(key, false))
                    continue;
                // Whatever modifiers are held at that moment become the shortcut's modifier keys.
                var modifiers = new List<KeyCode>();
                foreach (KeyCode modifier in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt })
                {
                    if (ZInput.GetKey(modifier, false))
                        modifiers.Add(modifier);
                }
                ConfigEntry<KeyboardShortcut> entry = Keyboard(action);
                // Backspace or Delete clears the shortcut instead of binding itself.
                entry.Value = key == KeyCode.Backspace || key == KeyCode.Delete
                    ? KeyboardShortcut.Empty
                    : new KeyboardShortcut(key, modifiers.ToArray());
                FinishCapture();
                return;
            }
        }

        private static bool IsModifier(KeyCode key) =>
            key == KeyCode.LeftControl || key == KeyCode.RightControl
            || key == KeyCode.LeftShift || key == KeyCode.RightShift
            || key == KeyCode.LeftAlt || key == KeyCode.RightAlt;

        private static string ActionToken(ActionId action)
        {
            switch (action)
            {
                case ActionId.SquadMenu: return "$vnpc_binds_squad";
                case ActionId.Roster: return "$vnpc_binds_roster";
                case ActionId.Summon: return "$vnpc_binds_summon";
                default: return "$vnpc_binds_binds";
            }
        }

        /// <summary>
        /// A shortcut cleared to Empty has MainKey None and shows the none token.
        /// </summary>
        private static string KeyLabel(ActionId action)
        {
            KeyboardShortcut shortcut = Keyboard(action).Value;
            return shortcut.MainKey != KeyCode.None ? shortcut.ToString() : "$vnpc_binds_none";
        }

        /// <summary>
        /// Builds a token per button by dropping the first three characters, so "JoyDPadUp" becomes
        /// "$vnpc_pad_dpadup".
        /// </summary>
        private static string PadLabel(string combo)
        {
            string[] buttons = Parse(combo);
            if (buttons.Length == 0)
                return "$vnpc_binds_none";
            return string.Join(" + ", buttons.Select(b => "$vnpc_pad_" + b.Substring(3).ToLowerInvariant()));
        }
    }
}
