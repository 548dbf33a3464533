// Stand-in for the Jotunn library: ItemManager registers the mods' items and their recipes in ObjectDB (and the item
// prefabs in ZNetScene) when the game starts, or at once when the game is already running.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ??= new ItemManager();

        private readonly List<CustomItem> m_items = new List<CustomItem>();

        private ItemManager()
        {
            GameHooks.Apply();
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogWarning("Custom item has no prefab with an ItemDrop");
                return false;
            }
            if (m_items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning($"Custom item {customItem.ItemPrefab.name} already exists");
                return false;
            }
            m_items.Add(customItem);
            if (ObjectDB.instance != null) Register(ObjectDB.instance, customItem);
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (CustomItem item in m_items) Register(db, item);
        }

        private static void Register(ObjectDB db, CustomItem item)
        {
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            if (ZNetScene.instance != null) PrefabManager.Register(ZNetScene.instance, item.ItemPrefab);
            if (item.ItemConfig == null) return;
            item.Recipe ??= item.ItemConfig.GetRecipe(item.ItemDrop);
            if (!db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
        }
    }
}
