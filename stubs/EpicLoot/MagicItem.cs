// Stand-in for the Epic Loot mod: an item's magic effects, read from the item's own data. An enchanted item carries one
// entry per effect in ItemDrop.ItemData.m_customData: key "EpicLoot.<EffectType>" (e.g. "EpicLoot.IncreaseHealth"),
// value the effect's number in invariant culture (e.g. "15"). An item with no such entry is not magic.
using System.Collections.Generic;
using System.Globalization;

namespace EpicLoot
{
    public class MagicItem
    {
        public const string DataKeyPrefix = "EpicLoot.";

        public Dictionary<string, float> Effects { get; } = new Dictionary<string, float>();

        /// <summary>The sum of the item's effects of this type, times <paramref name="scale"/>.
        /// The stand-in keeps no effect that applies to all types, so <paramref name="ignoreAllEffects"/> changes nothing.</summary>
        public float GetTotalEffectValue(string effectType, float scale = 1f, bool ignoreAllEffects = false) =>
            Effects.TryGetValue(effectType, out float value) ? value * scale : 0f;
    }

    public static class ItemDataExtensions
    {
        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData)
        {
            if (itemData?.m_customData == null) return null;
            MagicItem magic = null;
            foreach (KeyValuePair<string, string> entry in itemData.m_customData)
            {
                if (!entry.Key.StartsWith(MagicItem.DataKeyPrefix)
                    || !float.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) continue;
                magic ??= new MagicItem();
                magic.Effects[entry.Key.Substring(MagicItem.DataKeyPrefix.Length)] = value;
            }
            return magic;
        }
    }
}
