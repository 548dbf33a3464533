/*
 * Records a one-minute combat log on demand. Start patches two Character damage methods with its
 * own Harmony instance. The first prefix stores each hit's total damage keyed by the HitData
 * object. The second runs when damage is applied: it looks up that stored value, logs a detail
 * line and adds the hit to a per-pair total. Once the time is up, Update unpatches, logs the pair
 * summary sorted by hit count and clears pending hits; Running is true exactly while the patches
 * are in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    // A one-minute combat log: every hit involving a player or a viking is
    // logged with its damage before and after defences, then a summary by pair.
    internal static class CombatLog
    {
        private const float Seconds = 60f;
        /// <summary>
        /// Caps the detail lines per session; pair totals keep counting after the cap.
        /// </summary>
        private const int MaxLines = 250;

        private static Harmony s_harmony;
        private static float s_until;
        private static int s_lines;
        /// <summary>
        /// Raw total damage per hit, keyed by the HitData reference, kept from RPC_Damage until
        /// ApplyDamage consumes it.
        /// </summary>
        private static readonly Dictionary<HitData, float> s_raw = new Dictionary<HitData, float>();
        /// <summary>
        /// Per attacker-kind → target-kind key: hit count, summed damage before defences and summed
        /// damage after.
        /// </summary>
        private static readonly Dictionary<string, ValueTuple<int, float, float>> s_pairs =
            new Dictionary<string, ValueTuple<int, float, float>>();

        internal static bool Running { get { return s_harmony != null; } }

        internal static string Start()
        {
            // Calling Start again while a session runs leaves that session untouched.
            if (Running) return "$vnpc_test_combat_busy";
            s_lines = 0;
            s_raw.Clear();
            s_pairs.Clear();
            s_harmony = new Harmony("com.valheimnpc.vikings.combatlog");
            s_harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(CombatLog), "BeforeDamage") { priority = Priority.First });
            s_harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                prefix: new HarmonyMethod(typeof(CombatLog), "BeforeApply") { priority = Priority.Last });
            // Real time is used, so the minute does not stretch or shrink with the game's time
            // scale.
            s_until = Time.realtimeSinceStartup + Seconds;
            // The start line also lists every loaded plugin with its version, sorted by name.
            IEnumerable<string> mods = Chainloader.PluginInfos.Values
                .Select(delegate(BepInEx.PluginInfo info) { return info.Metadata.Name + " " + info.Metadata.Version; })
                .OrderBy(delegate(string name) { return name; });
            Plugin.Log.LogInfo(string.Format("Журнал боя: начат на {0:0} с, уровень мира {1}, моды: {2}",
                Seconds, Game.m_worldLevel, string.Join(", ", mods)));
            return "$vnpc_test_combat_started";
        }

        // Once the minute is out, removes the patches and logs the summary.
        internal static void Update()
        {
            if (!Running || Time.realtimeSinceStartup < s_until) return;
            s_harmony.UnpatchSelf();
            s_harmony = null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format("Журнал боя: итог за {0:0} с (удары | в среднем до защиты → дошло | кто → кого)", Seconds));
            // Averages are sums over the count, e.g. 4 hits totalling 100 raw and 60 applied print
            // 25.0 → 15.0. Every row has a count of at least 1, since rows are made only by hits.
            foreach (KeyValuePair<string, ValueTuple<int, float, float>> row in
                s_pairs.OrderByDescending(delegate(KeyValuePair<string, ValueTuple<int, float, float>> q) { return q.Value.Item1; }))
                sb.AppendLine(string.Format("  {0,4} | {1,7:0.0} → {2,6:0.0} | {3}", row.Value.Item1,
                    row.Value.Item2 / row.Value.Item1, row.Value.Item3 / row.Value.Item1, row.Key));
            Plugin.Log.LogInfo(sb.ToString());
            // s_pairs is kept until the next Start clears it.
            s_raw.Clear();
        }

        /// <summary>
        /// Only the total is stored; a second RPC_Damage for the same HitData object overwrites it.
        /// </summary>
        private static void BeforeDamage(HitData hit) { if (hit != null) s_raw[hit] = hit.GetTotalDamage(); }

        private static void BeforeApply(Character __instance, HitData hit, HitData.DamageModifier mod)
        {
            try
            {
                Character attacker = hit != null ? hit.GetAttacker() : null;
                // Skipped unless the target or the attacker is a player or viking; a hit without
                // an attacker counts only if the target is one.
                if (!__instance.IsPlayer() && !VikingNpc.IsViking(__instance)
                    && (attacker == null || (!attacker.IsPlayer() && !VikingNpc.IsViking(attacker)))) return;
                float before;
                // Hits with no stored raw value are ignored; a matched entry is removed, so each
                // hit is counted once.
                if (!s_raw.TryGetValue(hit, out before)) return;
                s_raw.Remove(hit);
                float after = hit.GetTotalDamage();
                string attackerName = attacker != null ? Name(attacker) : "?";
                string targetName = Name(__instance);
                string who = Kind(attacker) + " → " + Kind(__instance);
                ValueTuple<int, float, float> pair;
                // A missing pair leaves the tuple at zeros, so the first hit stores (1, before,
                // after).
                s_pairs.TryGetValue(who, out pair);
                s_pairs[who] = new ValueTuple<int, float, float>(pair.Item1 + 1, pair.Item2 + before, pair.Item3 + after);
                if (s_lines >= MaxLines) return;
                s_lines++;
                string weapon = attacker is Humanoid && ((Humanoid)attacker).GetCurrentWeapon() != null
                    ? Localization.instance.Localize(((Humanoid)attacker).GetCurrentWeapon().m_shared.m_name) : "-";
                string arm;
                VikingNpc viking;
                // A viking's armour comes from its own GetArmor, a player's from GetBodyArmor;
                // other targets show none.
                arm = VikingNpc.TryGet(__instance, out viking) ? string.Format(", броня {0:0}", viking.GetArmor())
                    : (__instance.IsPlayer() ? string.Format(", броня {0:0}", __instance.GetBodyArmor()) : "");
                Plugin.Log.LogInfo(string.Format("Удар: {0} ({1}) → {2} ★{3}: {4:0.0} → {5:0.0} ({6}), ",
                        attackerName, weapon, targetName, __instance.GetLevel() - 1, before, after, mod)
                    + string.Format("здоровье {0:0}/{1:0}{2}; сопротивления: {3}",
                        __instance.GetHealth(), __instance.GetMaxHealth(), arm, Resists(__instance)));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Журнал боя: " + e.Message); }
        }

        private static string Name(Character character)
        {
            VikingNpc viking;
            return VikingNpc.TryGet(character, out viking) ? viking.GetDisplayName()
                : Localization.instance.Localize(character.m_name);
        }

        /// <summary>
        /// Groups the summary: players together, creatures by localized name, hired vikings
        /// together, and every other viking under its own name.
        /// </summary>
        private static string Kind(Character character)
        {
            if (character == null) return "?";
            if (character.IsPlayer()) return "игрок";
            if (!VikingNpc.IsViking(character)) return Localization.instance.Localize(character.m_name);
            VikingNpc viking;
            return VikingNpc.TryGet(character, out viking) && viking.IsHired() ? "свой викинг"
                : "чужой викинг " + Name(character);
        }

        private static string Resists(Character character)
        {
            // Lists only those of the eight types whose modifier is not Normal, with a fixed word
            // when all are normal.
            HitData.DamageModifiers mods = character.GetDamageModifiers(null);
            List<string> txt = new List<string>();
            foreach (HitData.DamageType type in new[] {
                HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                HitData.DamageType.Poison, HitData.DamageType.Spirit })
            {
                HitData.DamageModifier mod = mods.GetModifier(type);
                if (mod != HitData.DamageModifier.Normal) txt.Add(type + " " + mod);
            }
            return txt.Count > 0 ? string.Join(", ", txt) : "нет";
        }
    }
}
