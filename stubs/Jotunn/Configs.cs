// Stand-in for the Jotunn library: configuration of custom items (their recipe) and the names of the crafting stations.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; } = true;

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>The game's requirement, with the ingredient looked up by its prefab name (null when it does not exist).</summary>
        internal Piece.Requirement GetRequirement()
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null) { Logger.LogWarning($"Could not find requirement item {Item}"); return null; }
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the crafting station (see CraftingStations); empty crafts by hand.</summary>
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal Recipe GetRecipe(ItemDrop item)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            // Each craft always yields one item in this stub. Jotunn's ItemConfig has an Amount
            // that sets this.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            if (!string.IsNullOrEmpty(CraftingStation))
                recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
            recipe.m_resources = (Requirements ?? new RequirementConfig[0]).Select(r => r.GetRequirement()).Where(r => r != null).ToArray();
            return recipe;
        }
    }

    public static class CraftingStations
    {
        public static string Workbench => "piece_workbench";
    }
}
