/*
 * Shows a gear panel beside the inventory container window, but only while the open container
 * belongs to a valid viking NPC that the local player owns and that is not a trader. Update checks
 * this on every call, rechecks at most every half second, and rebuilds the whole panel only when
 * the NPC or a signature string changes. The signature is built from each slot's worn item, pin
 * and bag choices. Clicking a row cycles that slot's pin through auto, each matching bag prefab,
 * then "kit", and forces a recheck on the next Update. All state is held in shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNpc
{
    internal static class GearPanel
    {
        /// <summary>
        /// Harmony accessor for InventoryGui's private m_currentContainer field, which holds the
        /// container whose window is open.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> s_container =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Panel width in UI units; labels and rows are sized relative to it.
        /// </summary>
        private const float Width = 330f;
        /// <summary>
        /// Each row uses RowHeight plus a 4-unit gap, so 58 units of vertical space.
        /// </summary>
        private const float RowHeight = 54f;

        /// <summary>
        /// The built panel object, or null while hidden.
        /// </summary>
        private static GameObject s_root;
        /// <summary>
        /// The NPC the current panel was built for; Update compares it to decide whether to
        /// rebuild.
        /// </summary>
        private static VikingNpc s_npc;
        private static string s_signature;
        /// <summary>
        /// Time before which Update skips all work. Setting it to 0, as Cycle does, forces a
        /// recheck on the next call.
        /// </summary>
        private static float s_refreshAt;

        /// <summary>Панель показывается вместе с окном сундука викинга.</summary>
        public static void Update()
        {
            VikingNpc npc = CurrentViking();
            if (npc == null)
            {
                // Not our viking: the panel is destroyed, and the next match starts from a clean
                // state.
                Hide();
                return;
            }

            // Throttle: the same NPC with a live panel is re-examined only twice a second.
            if (npc == s_npc && s_root != null && Time.time < s_refreshAt) return;
            s_refreshAt = Time.time + 0.5f;

            string signature = Signature(npc);
            // A destroyed panel with an unchanged NPC and signature still rebuilds, because s_root
            // is null.
            if (npc != s_npc || signature != s_signature || s_root == null)
            {
                s_npc = npc;
                s_signature = signature;
                Build(npc);
            }
        }

        /// <summary>Открытый сундук, если это наш викинг игрока.</summary>
        private static VikingNpc CurrentViking()
        {
            InventoryGui gui = InventoryGui.instance;
            // Every window, container and player check must pass before the component lookup, so a
            // closed or non-container inventory yields no panel.
            if (gui == null || !InventoryGui.IsVisible() || !gui.IsContainerOpen() || Player.m_localPlayer == null) return null;

            Container container = s_container(gui);
            VikingNpc npc = container != null ? container.GetComponent<VikingNpc>() : null;
            if (npc == null || !npc.NetView.IsValid() || !npc.IsOwnedBy(Player.m_localPlayer) || npc.IsTrader()) return null;
            return npc;
        }

        private static void Hide()
        {
            if (s_root != null)
            {
                UnityEngine.Object.Destroy(s_root);
                s_root = null;
            }

            // Clearing s_npc makes the next viking count as new, so it always triggers a build.
            s_npc = null;
        }

        // ---------- что висит на слоте ----------

        /// <summary>Висящий в слоте предмет — для оружия это текущее оружие в руках.</summary>
        private static ItemDrop.ItemData Worn(VikingNpc npc, ItemDrop.ItemData.ItemType slot)
        {
            // For the weapon slot, only a held weapon with a drop prefab counts. Bare hands or a
            // non-weapon give null and an empty row.
            if (slot == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                return npc.Character.GetCurrentWeapon() is ItemDrop.ItemData weapon && weapon.IsWeapon() && weapon.m_dropPrefab != null
                    ? weapon
                    : null;

            // For armour slots, the first equipped item of that exact type is used.
            return npc.Character.GetInventory().GetEquippedItems()
                .FirstOrDefault(item => item.m_shared.m_itemType == slot);
        }

        /// <summary>Сначала оружие, потом слоты снаряжения.</summary>
        private static IEnumerable<ItemDrop.ItemData.ItemType> Slots()
        {
            // The weapon row always comes first. This order fixes row positions, signature order
            // and the order of Cycle's options per slot.
            return new[] { ItemDrop.ItemData.ItemType.OneHandedWeapon }.Concat(VikingNpc.GearSlots);
        }

        private static List<string> BagChoices(VikingNpc npc, ItemDrop.ItemData.ItemType slot)
        {
            // With no bag there are no choices, so Cycle can offer only auto and "kit".
            if (npc.BagInventory == null) return new List<string>();
            return npc.BagInventory.GetAllItems()
                .Where(item =>
                {
                    if (item.m_dropPrefab == null) return false;
                    // The weapon slot accepts any weapon except items using the pickaxe skill.
                    // Other slots need an exact item type match.
                    return slot == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        ? item.IsWeapon() && item.m_shared.m_skillType != Skills.SkillType.Pickaxes
                        : item.m_shared.m_itemType == slot;
                })
                .Select(item => item.m_dropPrefab.name)
                .Distinct()
                .ToList();
        }

        /// <summary>Всё, что влияет на внешний вид панели. Не совпало — перестраиваем.</summary>
        private static string Signature(VikingNpc npc)
        {
            // One part per slot, in the form "type:worn prefab:pin:choice+choice", joined with
            // "|". A missing worn item or pin leaves its field empty. Any change to equipment,
            // pins or bag contents therefore changes the string.
            var parts = new List<string>();
            foreach (ItemDrop.ItemData.ItemType slot in Slots())
            {
                ItemDrop.ItemData worn = Worn(npc, slot);
                parts.Add($"{(int)slot}:{worn?.m_dropPrefab?.name}" +
                          $":{npc.NetView.GetZDO().GetString(VikingNpc.GearPinKey(slot))}:{string.Join("+", BagChoices(npc, slot))}");
            }

            return string.Join("|", parts);
        }

        // ---------- сборка ----------

        private static void Build(VikingNpc npc)
        {
            // Only one panel exists at a time, so the old one is destroyed before the rebuild.
            if (s_root != null) UnityEngine.Object.Destroy(s_root);

            RectTransform container = InventoryGui.instance.m_container;
            s_root = new GameObject("VNPC_GearPanel", typeof(RectTransform), typeof(Image));
            s_root.transform.SetParent(container, false);

            var rect = (RectTransform)s_root.transform;
            // Pivot в углу: панель растёт вправо и вниз, в то время как её укреплённый край остаётся на месте.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Anchored to the container's top-right corner with a top-left pivot, so the panel
            // sits 12 units to the right of the container window.
            rect.anchoredPosition = new Vector2(12f, 0f);

            Image background = s_root.GetComponent<Image>();
            background.sprite = VikingUi.Rounded();
            background.type = Image.Type.Sliced;
            background.color = new Color(0.08f, 0.06f, 0.04f, 0.92f);

            Transform parent = s_root.transform;
            // Running top offset, growing more negative downward. Each element subtracts its
            // height, and the final value sets the panel height.
            float y = -10f;

            VikingUi.Label(parent, "$vnpc_gear_title", new Vector2(0f, y), new Vector2(Width - 20f, 28f), 20, VikingUi.Orange);
            y -= 34f;

            foreach (ItemDrop.ItemData.ItemType slot in Slots())
            {
                Row(parent, npc, slot, y);
                y -= RowHeight + 4f;
            }

            Text hint = VikingUi.Label(parent, "$vnpc_gear_hint", new Vector2(0f, y - 2f), new Vector2(Width - 24f, 20f),
                12, VikingUi.Muted, TextAnchor.MiddleCenter, wrap: false);
            // The hint gets at least 20 units of height, more if its preferred text height is
            // larger.
            float hintHeight = Mathf.Max(20f, hint.preferredHeight);
            hint.rectTransform.sizeDelta = new Vector2(Width - 24f, hintHeight);
            y -= hintHeight + 12f;

            // Height is the total space used. Example with one row: the title leaves y at -44, the
            // row takes it to -102, and a 20-unit hint takes it to -134, giving a height of 134.
            rect.sizeDelta = new Vector2(Width, -y);
        }

        private static void Row(Transform root, VikingNpc npc, ItemDrop.ItemData.ItemType slot, float y)
        {
            ItemDrop.ItemData worn = Worn(npc, slot);

            Image row = VikingUi.Box(root, new Vector2(0f, y), new Vector2(Width - 20f, RowHeight), VikingUi.CardColor);
            row.raycastTarget = true;
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            // The lambda captures this row's npc and slot, so each button cycles only its own
            // slot.
            button.onClick.AddListener(() => Cycle(npc, slot));

            string pin = npc.NetView.GetZDO().GetString(VikingNpc.GearPinKey(slot));
            bool equipped;
            if (slot == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                // Выданным считается оружие, такое же лежит в мешке.
                equipped = worn != null && npc.BagInventory != null &&
                           npc.BagInventory.GetAllItems().Any(item => item.m_dropPrefab == worn.m_dropPrefab);
            }
            else
            {
                // Armour counts as given according to a per-slot flag stored on the NPC's ZDO.
                equipped = npc.NetView.GetZDO().GetBool(VikingNpc.GearGivenKey(slot));
            }

            // The icon is shown at 75% alpha when the worn item is the NPC's own. It is opaque
            // when the item was given or the slot is empty.
            VikingUi.IconImage(row.transform, worn?.GetIcon(), new Vector2(-125f, -6f), 42f).color = equipped || worn == null
                ? Color.white
                : new Color(1f, 1f, 1f, 0.75f);

            string name = worn != null ? Localization.instance.Localize(worn.m_shared.m_name) : Localization.instance.Localize("$vnpc_gear_empty");
            VikingUi.Label(row.transform, Localization.instance.Localize(SlotToken(slot)) + ": <b>" + name + "</b>",
                new Vector2(28f, -6f), new Vector2(230f, 22f), 15, Color.white, TextAnchor.MiddleLeft, wrap: false);

            // Status is empty for an empty slot. The pin line reads "kit" as own gear, an empty
            // pin as auto, and anything else as a specific item.
            string status = worn == null ? "" : equipped ? "$vnpc_gear_yours" : "$vnpc_gear_own";
            string pinLine = pin == "kit" ? "$vnpc_gear_pin_own" : string.IsNullOrEmpty(pin) ? "$vnpc_gear_pin_auto" : "$vnpc_gear_pin_item";
            VikingUi.Label(row.transform, Localization.instance.Localize(status) + "  ·  " + Localization.instance.Localize(pinLine),
                new Vector2(28f, -28f), new Vector2(230f, 20f), 12, equipped ? VikingUi.Good : VikingUi.Muted,
                TextAnchor.MiddleLeft, wrap: false);
        }

        private static string SlotToken(ItemDrop.ItemData.ItemType slot)
        {
            if (slot == ItemDrop.ItemData.ItemType.Helmet) return "$vnpc_gear_slot_helmet";
            if (slot == ItemDrop.ItemData.ItemType.Chest) return "$vnpc_gear_slot_chest";
            if (slot == ItemDrop.ItemData.ItemType.Legs) return "$vnpc_gear_slot_legs";
            if (slot == ItemDrop.ItemData.ItemType.Shoulder) return "$vnpc_gear_slot_cape";
            if (slot == ItemDrop.ItemData.ItemType.OneHandedWeapon) return "$vnpc_gear_slot_weapon";
            // Any slot type not listed above falls through to the shield label.
            return "$vnpc_gear_slot_shield";
        }

        /// <summary>По кругу: «авто» → каждый подходящий по порядку → «своё» → «авто».</summary>
        private static void Cycle(VikingNpc npc, ItemDrop.ItemData.ItemType slot)
        {
            if (npc == null || !npc.NetView.IsValid()) return;

            // The auto pin is the empty string and always comes first; "kit" always comes last.
            var options = new List<string> { "" };
            options.AddRange(BagChoices(npc, slot));
            options.Add("kit");

            string current = npc.NetView.GetZDO().GetString(VikingNpc.GearPinKey(slot));
            int index = options.IndexOf(current); // нет в списке — начнём с первого
            // Example: with options ["", "A", "B", "kit"], "B" becomes "kit", and "kit" wraps to
            // (3+1)%4 = 0, which is "". A pin no longer in the bag gives index -1, which also
            // moves to "".
            string next = options[(index + 1) % options.Count];

            npc.RequestGearPin(slot, next);
            // Forces the next Update to re-read the pin and rebuild if the signature changed.
            s_refreshAt = 0f;
        }
    }
}
