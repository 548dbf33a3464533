using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Окно облика: хозяин листает внешность викинга (пол, волосы, борода, цвета, рост, сложение,
    /// одежда, шапка, узор щита) и на второй странице — «выглядит как» и окраску брони.
    /// Каждый выбор сразу уходит викингу через RequestSetLook: тот пишет его в свой ZDO и переодевается.
    /// </summary>
    internal static class LookWindow
    {
        private const float Width = 720f;
        private const float Height = 640f;
        private const float RowHeight = 44f;
        /// <summary>
        /// The window closes once the player is farther than this from the viking.
        /// </summary>
        private const float MaxDistance = 10f;

        private static readonly string[] LookAsCaptions = { "$vnpc_look_as_helmet", "$vnpc_look_as_chest", "$vnpc_look_as_legs", "$vnpc_look_as_cape" };
        private static readonly string[] TintCaptions = { "$vnpc_look_tint_helmet", "$vnpc_look_tint_chest", "$vnpc_look_tint_legs", "$vnpc_look_tint_cape" };

        // Краски для брони; нулевой цвет — без окраски.
        private static readonly Vector3[] TintColors =
        {
            Vector3.zero,
            new Vector3(0.65f, 0.15f, 0.12f), new Vector3(0.80f, 0.45f, 0.15f), new Vector3(0.85f, 0.75f, 0.30f),
            new Vector3(0.25f, 0.50f, 0.20f), new Vector3(0.15f, 0.30f, 0.60f), new Vector3(0.40f, 0.20f, 0.50f),
            new Vector3(0.45f, 0.30f, 0.18f), new Vector3(0.90f, 0.88f, 0.82f), new Vector3(0.15f, 0.15f, 0.15f),
        };

        private static GameObject s_panel;
        private static VikingNpc s_npc;
        private static LookState s_look;
        private static bool s_armorPage;
        private static RectTransform s_rows;

        /// <summary>Открыть облик викинга.</summary>
        public static void Open(VikingNpc npc)
        {
            // Closing first keeps a single window and releases the previous input block.
            Close();
            // These checks run after Close, so a failed open leaves nothing open.
            if (GUIManager.CustomGUIFront == null || npc == null || !npc.NetView.IsValid() || Player.m_localPlayer == null) return;
            VikingDialog.Close();
            s_npc = npc;
            s_look = npc.ReadLook();
            // Set before any edit, so every look sent back carries HasGender.
            s_look.HasGender = true;
            s_armorPage = false;

            s_panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Width, Height, false);
            Transform p = s_panel.transform;
            VikingUi.ApplyScale(p, Height);
            VikingUi.Label(p, string.Format(Localization.instance.Localize("$vnpc_look_title"), npc.GetDisplayName()),
                new Vector2(0f, -22f), new Vector2(Width - 60f, 36f), 24, VikingUi.Orange, TextAnchor.MiddleCenter, true);
            VikingUi.Label(p, "$vnpc_look_hint", new Vector2(0f, -58f), new Vector2(Width - 80f, 40f), 14, VikingUi.Beige, TextAnchor.MiddleCenter, false);
            s_rows = VikingUi.Rect(p, "Rows", new Vector2(0f, -104f), new Vector2(Width - 60f, 530f));
            Build();
            // Input is blocked here and released only in Close when a panel existed, so block and
            // release stay paired.
            GUIManager.BlockInput(true);
        }

        /// <summary>Закрыть окно облика.</summary>
        public static void Close()
        {
            if (s_panel != null)
            {
                UnityEngine.Object.Destroy(s_panel);
                s_panel = null;
                GUIManager.BlockInput(false);
            }
            s_npc = null;
            s_look = null;
        }

        /// <summary>Закрыться, если викинга нет, игрок погиб или отошёл, или по Escape.</summary>
        public static void Update()
        {
            if (s_panel == null) return;
            Player player = Player.m_localPlayer;
            if (s_npc == null || !s_npc.NetView.IsValid() || player == null || player.IsDead()
                || Vector3.Distance(player.transform.position, s_npc.transform.position) > MaxDistance
                || ZInput.GetKeyDown(KeyCode.Escape))
                Close();
        }

        // Перестроить строки текущей страницы и нижние кнопки.
        private static void Build()
        {
            // The page is cleared and rebuilt after every change, so labels always show the
            // current look.
            VikingUi.Clear(s_rows);
            int row = 0;
            if (!s_armorPage)
            {
                LookState l = s_look;
                // The direction is ignored; both arrows toggle gender.
                Choice(row++, "$vnpc_look_gender", l.Female ? "$vnpc_look_female" : "$vnpc_look_male", true, _ => l.Female = !l.Female);
                // Values run 0..HairCount, and 0 is shown as none.
                Choice(row++, "$vnpc_look_hair", Numbered(l.Hair, VikingNpc.HairCount), true,
                    d => l.Hair = Cycle(l.Hair, d, VikingNpc.HairCount + 1));
                // Beard is disabled for female looks, but its stored value is kept.
                Choice(row++, "$vnpc_look_beard", l.Female ? "$vnpc_look_none" : Numbered(l.Beard, VikingNpc.BeardCount), !l.Female,
                    d => l.Beard = Cycle(l.Beard, d, VikingNpc.BeardCount + 1));
                ColorChoice(row++, "$vnpc_look_haircolor", HairColors(), l.HairColor, false, c => l.HairColor = c);
                ColorChoice(row++, "$vnpc_look_skin", SkinColors(), l.SkinColor, false, c => l.SkinColor = c);
                // Each click moves 0.02 within 0.9..1.1. From 1.10, another step clamps back to
                // 1.10.
                Choice(row++, "$vnpc_look_height", Percent(l.Height), true, d => l.Height = Step(l.Height, d, 0.9f, 1.1f));
                Choice(row++, "$vnpc_look_build", Percent(l.Build), true, d => l.Build = Step(l.Build, d, 0.88f, 1.12f));
                // Outfit 0 is automatic, so stored values index Outfits from 1.
                Choice(row++, "$vnpc_look_outfit", l.Outfit == 0 ? "$vnpc_look_auto" : VikingNpc.LookAsName(VikingNpc.Outfits[l.Outfit - 1]), true,
                    d => l.Outfit = Cycle(l.Outfit, d, VikingNpc.Outfits.Length + 1));
                // The two extra values are 0 for automatic and 1 for no hat.
                Choice(row++, "$vnpc_look_hat", HatName(l.Hat), true, d => l.Hat = Cycle(l.Hat, d, VikingNpc.Hats.Length + 2));
                int variants = s_npc.ShieldVariants();
                // Shields with no style variants get no row.
                if (variants > 0)
                    Choice(row++, "$vnpc_look_shield", l.ShieldStyle == 0 ? "$vnpc_look_shield_auto" : Numbered(l.ShieldStyle, variants), true,
                        d => l.ShieldStyle = Cycle(l.ShieldStyle, d, variants + 1));
            }
            else
            {
                for (int i = 0; i < VikingNpc.TintSlots; i++)
                {
                    int slot = i;
                    // "" shows the worn item and "-" shows none; the rest are real prefab names.
                    List<string> choices = new List<string> { "", "-" };
                    choices.AddRange(VikingNpc.LookAsChoices(slot));
                    // A stored prefab not in the list falls back to entry 0, the worn item.
                    int at = Mathf.Max(0, choices.IndexOf(s_look.LookAs[slot] ?? ""));
                    Choice(row++, LookAsCaptions[slot], LookAsValue(choices[at]), true,
                        d => s_look.LookAs[slot] = choices[Cycle(at, d, choices.Count)]);
                }
                for (int i = 0; i < VikingNpc.TintSlots; i++)
                {
                    int slot = i;
                    ColorChoice(row++, TintCaptions[slot], TintColors.ToList(), s_look.Tints[slot], true, c => s_look.Tints[slot] = c);
                }
            }
            // нижние кнопки — под строками, в самом низу окна
            VikingUi.WideButton(s_rows, s_armorPage ? "$vnpc_look_page_body" : "$vnpc_look_page_armor", new Vector2(-140f, -480f), 240f, 42f, true,
                () => { s_armorPage = !s_armorPage; Build(); });
            VikingUi.WideButton(s_rows, "$vnpc_look_done", new Vector2(140f, -480f), 200f, 42f, true, Close);
        }

        // Строка выбора: подпись, «‹», значение, «›»; шаг меняет облик, отдаёт его викингу и перерисовывает страницу.
        private static void Choice(int index, string caption, string value, bool enabled, Action<int> step)
        {
            // Rows stack downward, so index 3 sits at y = -132.
            float y = -index * RowHeight;
            float width = s_rows.sizeDelta.x;
            VikingUi.Label(s_rows, caption, new Vector2(-width / 2f + 120f, y), new Vector2(230f, RowHeight - 6f), 16, VikingUi.Beige, TextAnchor.MiddleLeft, false);
            VikingUi.WideButton(s_rows, "‹", new Vector2(-20f, y), 44f, RowHeight - 8f, enabled, () => Apply(step, -1));
            VikingUi.Label(s_rows, value, new Vector2(130f, y), new Vector2(240f, RowHeight - 6f), 16, enabled ? Color.white : VikingUi.Muted, TextAnchor.MiddleCenter, true);
            VikingUi.WideButton(s_rows, "›", new Vector2(280f, y), 44f, RowHeight - 8f, enabled, () => Apply(step, 1));
        }

        // Строка выбора цвета из палитры; рядом с номером — образец цвета.
        private static void ColorChoice(int index, string caption, List<Vector3> palette, Vector3 current, bool zeroIsNone, Action<Vector3> set)
        {
            // The stored colour snaps to the nearest palette entry, so an off-palette colour shows
            // its nearest match.
            int at = Nearest(palette, current);
            // With zeroIsNone, entry 0 is none and the rest count from 1. For the 10 tints, entry
            // 3 reads "3 / 9". Otherwise entry 3 of 10 reads "4 / 10".
            string value = zeroIsNone && palette[at] == Vector3.zero ? "$vnpc_look_none" : Numbered(at + (zeroIsNone ? 0 : 1), palette.Count - (zeroIsNone ? 1 : 0));
            Choice(index, caption, value, true, d => set(palette[Cycle(at, d, palette.Count)]));
            if (!(zeroIsNone && palette[at] == Vector3.zero))
            {
                Vector3 c = palette[at];
                VikingUi.Box(s_rows, new Vector2(50f, -index * RowHeight - 8f), new Vector2(24f, 24f), new Color(c.x, c.y, c.z, 1f));
            }
        }

        private static void Apply(Action<int> step, int direction)
        {
            if (s_npc == null || s_look == null) return;
            // The step changes s_look in place; the whole look is then sent and the page rebuilt
            // from it.
            step(direction);
            s_npc.RequestSetLook(s_look);
            Build();
        }

        /// <summary>
        /// C# % keeps the sign, hence the extra + count. For example, Cycle(0, -1, 5) = 4. A count
        /// of zero or less gives 0.
        /// </summary>
        private static int Cycle(int value, int direction, int count) => count <= 0 ? 0 : ((value + direction) % count + count) % count;

        private static float Step(float value, int direction, float min, float max) =>
            Mathf.Clamp(Mathf.Round((value + direction * 0.02f) * 100f) / 100f, min, max);

        private static string Percent(float value) => $"{Mathf.RoundToInt(value * 100f)}%";

        /// <summary>
        /// Zero or below shows none.
        /// </summary>
        private static string Numbered(int value, int count) => value <= 0 ? "$vnpc_look_none" : $"{value} / {count}";

        // 0 — по работе, 1 — без шапки, дальше шапки из таблицы викинга.
        private static string HatName(int hat)
        {
            if (hat == 0) return "$vnpc_look_auto";
            if (hat == 1) return "$vnpc_look_none";
            // Hat values start at 2 because 0 and 1 are automatic and none.
            string hatItem = VikingNpc.Hats[hat - 2];
            // An item that can't be resolved is named by its raw entry.
            return VikingNpc.LookAsName(VikingNpc.ResolveItem(hatItem) ?? hatItem);
        }

        // Цвета волос всех краёв и седые; цвета кожи всех краёв.
        private static List<Vector3> HairColors() =>
            VikingNpc.HairByOrigin.SelectMany(palette => palette).Append(VikingNpc.GreyHair).Append(VikingNpc.WhiteHair).Distinct().ToList();

        private static List<Vector3> SkinColors() => VikingNpc.SkinByOrigin.SelectMany(palette => palette).Distinct().ToList();

        private static string LookAsValue(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "$vnpc_look_as_worn";
            if (prefab == "-") return "$vnpc_look_none";
            return VikingNpc.LookAsName(prefab);
        }

        private static int Nearest(List<Vector3> palette, Vector3 color)
        {
            // The first of equally near entries wins.
            int best = 0;
            for (int i = 1; i < palette.Count; i++)
                if ((palette[i] - color).sqrMagnitude < (palette[best] - color).sqrMagnitude) best = i;
            return best;
        }
    }
}
