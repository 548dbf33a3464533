/*
 * Builds the list of goods a player can order. Enabled recipes whose item the player knows come
 * first, each priced at three times the summed per-piece value of one craft's resources. Then
 * every known material not already listed, except coins, trophies and items with no sell price, is
 * offered in stacks of up to ten at three times its value per piece. A set of prefab names keeps
 * each item once, with recipes taking precedence. The result is sorted by category in enum order,
 * then by localized name; CategoryToken and CategoryIcon map a category to its localization token
 * and icon.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Что можно заказать у фактора (OrderWindow): всё, что игрок уже умеет делать (известные рецепты)
    /// или видел (известные материалы). Цена — втрое дороже материалов, привезут назавтра.
    /// </summary>
    internal static class OrderCatalog
    {
        private const int PriceFactor = 3;
        private const int MaterialStack = 10;

        internal enum Category { Weapons, Armor, Tools, Ammo, Food, Materials, Other }

        /// <summary>
        /// Listed in enum order, which matches the sort order Build uses.
        /// </summary>
        internal static readonly Category[] Categories =
            { Category.Weapons, Category.Armor, Category.Tools, Category.Ammo, Category.Food, Category.Materials, Category.Other };

        internal sealed class Entry
        {
            public string Prefab;
            public ItemDrop.ItemData Item;
            public int Stack;
            public int Price;
            public Category Category;
        }

        /// <summary>
        /// For example, Ammo gives "$vnpc_ocat_ammo".
        /// </summary>
        internal static string CategoryToken(Category category) => "$vnpc_ocat_" + category.ToString().ToLowerInvariant();

        internal static Sprite CategoryIcon(Category category)
        {
            switch (category)
            {
                case Category.Weapons: return VikingUi.Icon("SwordBronze|AxeBronze|Club");
                case Category.Armor: return VikingUi.Icon("ArmorBronzeChest|ArmorLeatherChest");
                case Category.Tools: return VikingUi.Icon("Hammer");
                case Category.Ammo: return VikingUi.Icon("ArrowWood");
                case Category.Food: return VikingUi.Icon("Honey");
                case Category.Materials: return VikingUi.Icon("Wood");
                default: return VikingUi.Icon("Coins");
            }
        }

        private static Category CategoryOf(ItemDrop.ItemData item)
        {
            // Chosen by item type alone; Bow counts as a weapon while arrows and bolts fall under
            // Ammo, and any unmatched type goes to Other.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    return Category.Weapons;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Category.Food;
                case ItemDrop.ItemData.ItemType.Material:
                    return Category.Materials;
                default:
                    return Category.Other;
            }
        }

        /// <summary>Цена одной штуки материала: как у торговца, не меньше монеты.</summary>
        private static int Value(ItemDrop.ItemData item) => Mathf.Max(1, VikingNpc.SellPrice(item, int.MaxValue));

        /// <summary>Каталог для игрока, по категориям и имени.</summary>
        internal static List<Entry> Build(Player player)
        {
            List<Entry> entries = new List<Entry>();
            // Without a player or ObjectDB the list is empty.
            if (player == null || ObjectDB.instance == null) return entries;
            HashSet<string> added = new HashSet<string>();

            // Известные рецепты: цена — материалы на одну выработку.
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Skips disabled recipes and those without an output item or a resource list.
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_resources == null) continue;
                ItemDrop.ItemData item = recipe.m_item.m_itemData;
                // added.Add returns false for a prefab already listed, so when several recipes
                // make the same item only the first in m_recipes is kept.
                if (!player.IsRecipeKnown(item.m_shared.m_name) || !added.Add(recipe.m_item.gameObject.name)) continue;
                // Null resources and zero amounts are ignored; e.g. 2 pieces of value 1 plus 1
                // piece of value 2 give cost 4 and price 12.
                int cost = recipe.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amount > 0)
                    .Sum(r => r.m_amount * Value(r.m_resItem.m_itemData));
                // A recipe with no usable resources has cost 0 and is dropped.
                if (cost <= 0) continue;
                entries.Add(new Entry
                {
                    Prefab = recipe.m_item.gameObject.name, Item = item, Stack = Mathf.Max(1, recipe.m_amount),
                    Price = cost * PriceFactor, Category = CategoryOf(item)
                });
            }

            // Виденные материалы без рецепта (кроме монет и трофеев): пачкой.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Prefabs already listed from a recipe are skipped.
                if (drop == null || added.Contains(prefab.name)) continue;
                ItemDrop.ItemData item = drop.m_itemData;
                if (item.m_shared.m_name == "$item_coins" || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                    || !player.IsKnownMaterial(item.m_shared.m_name) || VikingNpc.SellPrice(item, int.MaxValue) <= 0) continue;
                added.Add(prefab.name);
                // For example, a max stack of 50 gives 10 and a max stack of 1 gives 1; value 2
                // with stack 10 gives price 2 × 10 × 3 = 60.
                int stack = Mathf.Clamp(item.m_shared.m_maxStackSize, 1, MaterialStack);
                entries.Add(new Entry
                {
                    Prefab = prefab.name, Item = item, Stack = stack,
                    Price = Value(item) * stack * PriceFactor, Category = CategoryOf(item)
                });
            }

            // Weapons sort first and Other last; within a category, entries are ordered by name
            // after localization, using the default string comparer.
            return entries.OrderBy(e => e.Category)
                .ThenBy(e => Localization.instance.Localize(e.Item.m_shared.m_name)).ToList();
        }
    }
}
