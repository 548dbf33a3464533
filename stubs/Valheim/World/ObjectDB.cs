// Stand-in for the game itself: ObjectDB, the registry of item prefabs, recipes and status effects.
// Its Awake first takes in the vanilla prefabs (VanillaPrefabs, loaded at the main menu), so patches on Awake find them there.
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.TakeIn(ZNetScene.instance, this); // the game's own prefabs, before Awake's patches run
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash)
                return item;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash)
                return se;
        return null;
    }
}

/// <summary>How an item is made: the item, how many, where and from what.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
