using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Уживчивость с модом Creature Level and Loot Control (CLLC): он раздаёт всем существам звёзды,
    /// стихийные эффекты и «настои». Викингу уровень считает сам мод (LevelKey), поэтому при CLLC
    /// звёзды сбрасываются, а эффекты CLLC с викинга снимаются.
    /// </summary>
    internal static class ModCompat
    {
        private const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";

        // Ключи ZDO, в которых CLLC хранит выданные существу эффекты.
        private static readonly int[] CllcKeys =
        {
            "CL&LC effect".GetStableHashCode(),
            "CL&LC infusion".GetStableHashCode(),
            "CL&LC extra effect".GetStableHashCode()
        };

        private static bool? s_hasCllc;

        internal static bool HasCllc
        {
            get
            {
                if (s_hasCllc == null) s_hasCllc = Chainloader.PluginInfos.ContainsKey(CllcGuid);
                return s_hasCllc.Value;
            }
        }

        /// <summary>Можно ли викингу носить звёзды существа: без CLLC — как в игре, с ним — нет.</summary>
        internal static bool StarsAllowed(Character character) => character != null && !HasCllc;

        /// <summary>Снимает с викинга эффекты CLLC (на владельце ZDO).</summary>
        internal static void ClearCllcEffects(ZNetView nview, Transform root)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            bool cleared = false;
            foreach (int key in CllcKeys)
            {
                if (zdo.GetInt(key, 0) == 0) continue;
                zdo.Set(key, 0);
                cleared = true;
            }
            if (cleared) Plugin.Log.LogInfo($"CLLC: эффекты сняты с викинга {root.name}");
        }
    }
}
