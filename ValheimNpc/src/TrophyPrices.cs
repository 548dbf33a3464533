namespace ValheimNpc;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Цена трофея для викинга: по здоровью существа, с которого он падает (здоровье / 15, от 3 до 60).
// Трофеи боссов цены не имеют.
internal static class TrophyPrices
{
    /// <summary>
    /// Built once and never rebuilt, so prefabs registered later get no price.
    /// </summary>
    private static Dictionary<string, int> s_prices;

    public static int Get(ItemDrop.ItemData item)
    {
        // Non-trophies, unknown trophies and boss trophies all cost 0.
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return 0;
        Build();
        return s_prices.TryGetValue(item.m_shared.m_name, out int price) ? price : 0;
    }

    private static void Build()
    {
        // Nothing is built until ZNetScene exists, and nothing is rebuilt after the first build.
        if (s_prices != null || ZNetScene.instance == null) return;
        s_prices = new Dictionary<string, int>();
        var bossTrophyNames = new HashSet<string>();
        // обходим список всех префабов
        foreach (GameObject go in ZNetScene.instance.m_prefabs)
        {
            var character = go != null ? go.GetComponent<Character>() : null;
            var drop = go != null ? go.GetComponent<CharacterDrop>() : null;
            if (character == null || drop == null) continue;
            foreach (CharacterDrop.Drop trophy in drop.m_drops)
            {
                var item = trophy.m_prefab != null ? trophy.m_prefab.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                string name = item.m_itemData.m_shared.m_name;
                if (character.m_boss) { bossTrophyNames.Add(name); continue; }
                // при одном трофее у нескольких существ берётся наибольшая цена
                int tribute = Mathf.Clamp(Mathf.RoundToInt(character.m_health / 15f), 3, 60);
                s_prices[name] = s_prices.TryGetValue(name, out int seen) ? Mathf.Max(seen, tribute) : tribute;
            }
        }
        // трофеи боссов убираем, даже если то же имя падает и с обычного существа
        foreach (string name in bossTrophyNames) s_prices.Remove(name);
    }
}
