// Stand-in for the Jotunn library: the entities a mod hands to the managers (console commands, translations, items).
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A console command; CommandManager registers it on the game's console, which runs it with the words after its name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool IsSecret => false;
        public abstract void Run(string[] args);
    }

    /// <summary>A mod's translations by language; LocalizationManager hands the selected language's lines to the game's Localization.</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!m_translations.TryGetValue(language, out Dictionary<string, string> words))
                m_translations[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in translations)
                words[pair.Key.TrimStart('$')] = pair.Value;
            LocalizationManager.Instance.Apply();
        }
    }

    /// <summary>An item cloned from a vanilla item, with its recipe; ItemManager registers both in ObjectDB when the game starts.</summary>
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
            if (ItemDrop != null && itemConfig != null)
            {
                if (itemConfig.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
                if (itemConfig.Description != null) ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        /// <summary>The item's recipe, made when the item is registered (its ingredients and station must exist by then).</summary>
        internal Recipe Recipe { get; set; }
    }
}
