using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Припасы NPC-поселения: что его жители наработали и что торговец поселения продаёт сверх своего товара.
    /// Хранятся в ZDO знамени строкой "префаб:число;…"; раз в день поселение пополняет их до предела по размеру.
    /// </summary>
    internal static class NpcUpkeep
    {
        internal static readonly int GoodsKey = "vnpc_npc_goods".GetStableHashCode();
        internal static readonly int GoodsDayKey = "vnpc_npc_goods_day".GetStableHashCode();

        // Что производят вольные бонды и изгои за день (на один размер поселения).
        private static readonly (string Prefab, int PerDay)[] FreeholderGoods =
        {
            ("Wood", 10), ("Stone", 6), ("Raspberry", 6), ("Honey", 2), ("Resin", 4), ("LeatherScraps", 3), ("DeerHide", 2)
        };
        private static readonly (string Prefab, int PerDay)[] OutlawGoods =
        {
            ("Wood", 6), ("LeatherScraps", 4), ("DeerHide", 2), ("Coal", 3)
        };

        /// <summary>Припасы поселения по префабам (пусто, если знамени нет).</summary>
        internal static Dictionary<string, int> ReadGoods(ZDO settlement)
        {
            Dictionary<string, int> goods = new Dictionary<string, int>();
            if (settlement == null) return goods;
            foreach (string entry in settlement.GetString(GoodsKey, "").Split(';'))
            {
                // LastIndexOf lets a prefab name hold ':'. An empty name or a count that is not
                // positive drops the entry.
                int colon = entry.LastIndexOf(':');
                if (colon <= 0) continue;
                if (int.TryParse(entry.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                    goods[entry.Substring(0, colon)] = count;
            }
            return goods;
        }

        private static void WriteGoods(ZDO settlement, Dictionary<string, int> goods)
        {
            // Zero counts are dropped, and numbers use the invariant culture so ReadGoods can
            // parse them on any locale.
            settlement.Set(GoodsKey, string.Join(";", goods.Where(pair => pair.Value > 0)
                .Select(pair => pair.Key + ":" + pair.Value.ToString(CultureInfo.InvariantCulture))));
        }

        /// <summary>Забирает проданное игроку (на хозяине знамени).</summary>
        internal static void TakeGoods(ZDO settlement, string prefab, int count)
        {
            if (settlement == null || string.IsNullOrEmpty(prefab) || count <= 0) return;
            Dictionary<string, int> goods = ReadGoods(settlement);
            // Unknown prefabs are ignored. The count floors at 0, and WriteGoods then removes the
            // entry.
            if (!goods.TryGetValue(prefab, out int have)) return;
            goods[prefab] = Mathf.Max(0, have - count);
            WriteGoods(settlement, goods);
        }

        /// <summary>Раз в игровой день: дневная выработка, не больше пятидневной на склад.</summary>
        internal static void Restock(ZDO settlement)
        {
            if (settlement == null || ZNet.instance == null) return;
            int today = VikingNpc.Today();
            // The day is stored before adding, so a second call on the same day does nothing. A
            // default of -1 makes the first call restock.
            if (settlement.GetInt(GoodsDayKey, -1) == today) return;
            settlement.Set(GoodsDayKey, today);
            int size = Mathf.Clamp(settlement.GetInt(NpcSettlements.NpcSizeKey, 1), 1, 3);
            Dictionary<string, int> goods = ReadGoods(settlement);
            foreach ((string prefab, int perDay) in NpcSettlements.FactionOf(settlement) == VikingFaction.Outlaws ? OutlawGoods : FreeholderGoods)
            {
                goods.TryGetValue(prefab, out int have);
                // Adds one day's output but caps at five days. Freeholder Wood at size 2: 20 per
                // day, cap 100, so 95 becomes 100. Stock above the cap is lowered to it.
                goods[prefab] = Mathf.Min(have + perDay * size, perDay * size * 5);
            }
            WriteGoods(settlement, goods);
        }
    }
}
