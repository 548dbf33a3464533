using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    // Статические помощники викинга: отладочные цвета, свечение лекаря, расстояния, чужие кровати.
    public partial class VikingNpc
    {
        // Цвета лучей чувств в отладке: свободно, близко, упёрся, яма.
        private static readonly Color RayFree = new Color(0.3f, 1f, 0.3f, 0.9f);
        private static readonly Color RayNear = new Color(1f, 0.85f, 0.2f, 0.9f);
        private static readonly Color RayBlocked = new Color(1f, 0.25f, 0.2f, 0.9f);
        private static readonly Color RayHole = new Color(0.4f, 0.5f, 1f, 0.9f);

        // Тот же цвет с другой прозрачностью.
        private static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        // Огонёк над лекарем: точечный свет; цвет задаёт Tint, место — UpdateHealerGlow.
        private static Transform CreateGlow()
        {
            GameObject glow = new GameObject("vnpc_healer_glow");
            Light light = glow.AddComponent<Light>();
            light.range = 3f;
            light.intensity = 1.5f;
            return glow.transform;
        }

        // Сколько метров до точки от локального игрока (для списков мест).
        private static int Meters(Vector3 position)
        {
            Player player = Player.m_localPlayer;
            // Without a local player, the distance shows as 0.
            return player != null ? Mathf.RoundToInt(Vector3.Distance(player.transform.position, position)) : 0;
        }

        // Викинг, занявший кровать (его ZDO), или null: кровать свободна или он пропал из мира.
        internal static ZDO GetBedClaimant(ZDO bed)
        {
            if (bed == null || ZDOMan.instance == null) return null;
            long user = bed.GetLong(BedClaimUserKey, 0L);
            long id = bed.GetLong(BedClaimIdKey, 0L);
            // Both parts zero means the bed is unclaimed.
            if (user == 0L && id == 0L) return null;
            // The id part is stored as a long in the bed ZDO and narrowed back to uint here.
            return ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id));
        }

        // Глубина вложенных проверок викинга по сундукам (растёт на время CanAddItem/перекладки).
        internal static class SilentChests
        {
            internal static int Depth;
        }

        // Арбалетчику — болты по тиру, если к его арбалету нечем стрелять.
        internal static class VikingCrossbow
        {
            private static readonly string[] Bolts =
            {
                "BoltBone", "BoltBone", "BoltIron", "BoltIron", "BoltBlackmetal", "BoltCarapace",
                "BoltCharred|BoltCarapace", "BoltCharred|BoltCarapace",
            };

            internal static void EnsureAmmo(Inventory inventory, int tier)
            {
                ItemDrop.ItemData crossbow = inventory.GetAllItems().FirstOrDefault(item => item.IsWeapon()
                    && item.m_shared.m_skillType == Skills.SkillType.Crossbows);
                // Only a viking carrying a crossbow-skill weapon gets bolts.
                if (crossbow == null) return;
                string ammo = crossbow.m_shared.m_ammoType;
                // Stops if any ammo with the crossbow's ammo type is already carried, so bolts are
                // not stacked up.
                if (inventory.GetAllItems().Any(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    && item.m_shared.m_ammoType == ammo)) return;
                // Tiers outside the table clamp to its ends; each refill is 50 bolts.
                ItemDrop.ItemData bolts = MakeItem(Bolts[Mathf.Clamp(tier, 0, Bolts.Length - 1)], 50);
                if (bolts != null) inventory.AddItem(bolts);
            }
        }
    }
}
