/*
 * Caps the weight of any inventory named with the backpack key. Harmony prefixes on drag-drop,
 * quick move and stack-all compute the weight a move would add and ask Backpack.Fits. A prefix
 * returning true lets the game's method run; returning false skips it and sets the result the
 * caller sees. A postfix rewrites the container weight label as current over maximum.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    // Имя инвентаря — локализованный ключ; строгие сравнения вести с Is(), не с равенством строк.
    internal static class Backpack
    {
        public const string InventoryName = "$vnpc_backpack";
        public static bool Is(Inventory inventory)
            => inventory != null && inventory.GetName() == InventoryName;

        public static float MaxWeight => Plugin.BackpackMaxWeight.Value;

        public static bool Fits(Inventory backpack, float addedWeight, float removedWeight = 0f)
        {
            // The 0.01 margin absorbs float error in summed weights; removedWeight covers an item
            // leaving in a swap, e.g. 95 − 4 + 8 = 99 fits a 100 cap.
            if (backpack.GetTotalWeight() - removedWeight + addedWeight <= MaxWeight + 0.01f)
            {
                return true;
            }
            // Fits shows the too-heavy message on every refusal, so callers call it only when
            // about to block.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$vnpc_msg_too_heavy"), Mathf.RoundToInt(MaxWeight)));
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class BackpackDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory backpack = __instance.GetInventory();
            // Moves within the backpack leave its weight unchanged, so only drops from another
            // inventory are checked.
            if (!Backpack.Is(backpack) || fromInventory == backpack || item == null)
            {
                return true;
            }

            ItemDrop.ItemData onTarget = backpack.GetItemAt(pos.x, pos.y);
            // A swap is a whole-stack drop on a slot with an item that cannot merge with it (other
            // name, other quality for multi-quality items, or unstackable); that item leaves, so
            // its weight is subtracted.
            bool swap = onTarget != null && onTarget != item
                && item.m_stack == amount
                && (onTarget.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && onTarget.m_quality != item.m_quality)
                    || onTarget.m_shared.m_maxStackSize == 1);

            if (Backpack.Fits(backpack, item.GetWeight(amount), swap ? onTarget.GetWeight() : 0f))
            {
                return true;
            }
            // Reports the drop as failed and skips the game's drop.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class BackpackQuickMovePatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Quick move counts the whole item's weight.
            return !Backpack.Is(__instance) || fromInventory == __instance || item == null
                || Backpack.Fits(__instance, item.GetWeight());
        }
    }

    // Слить сундук в котомку: StackAll только добавляет имеющиеся предметы;
    // чужие вещи не суммируются.
    [HarmonyPatch(typeof(Inventory), "StackAll")]
    internal static class BackpackStackAllPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
        {
            if (!Backpack.Is(__instance) || fromInventory == null)
            {
                return true;
            }

            float added = 0f;
            foreach (ItemDrop.ItemData x in fromInventory.GetAllItems())
            {
                // Items with no match already in the backpack add no weight.
                if (__instance.ContainsItemByName(x.m_shared.m_name))
                {
                    added += x.GetWeight();
                }
            }
            if (Backpack.Fits(__instance, added))
            {
                return true;
            }
            // Zero tells the caller nothing was stacked.
            __result = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainerWeight")]
    internal static class BackpackWeightTextPatch
    {
        /// <summary>
        /// ___m_currentContainer is the private field Harmony injects by name; weight is rounded up
        /// and the cap rounded, so 100.2 against 100 shows red 101/100.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            if (___m_currentContainer == null || !Backpack.Is(___m_currentContainer.GetInventory()))
            {
                return;
            }
            int weight = Mathf.CeilToInt(___m_currentContainer.GetInventory().GetTotalWeight());
            int max = Mathf.RoundToInt(Backpack.MaxWeight);
            __instance.m_containerWeight.text = weight > max
                ? $"<color=red>{weight}/{max}</color>"
                : $"{weight}/{max}";
        }
    }
}
