/*
 * Reads Epic Loot enchantment values from the equipment of viking NPCs through reflection and
 * applies them in combat. Active looks up the two Epic Loot methods once. When either is missing,
 * Effect returns 0 and the damage code leaves hits unchanged. Collect sums health, life steal and
 * resistances over the equipped items into a Stats snapshot, which is reused for three seconds.
 * The Character.Damage prefix adds weapon bonuses and heals the attacking viking. The ApplyDamage
 * prefix scales incoming damage by the struck viking's resistances.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Эпические чары викингов. Рейдеры живут на общем Humanoid, поэтому висячие чары
    /// читаются тем же путём, что и у игрока: EpicLoot.ItemDataExtensions.GetMagicItem +
    /// MagicItem.GetTotalEffectValue. Нет мода — патчи ничего не делают.
    /// </summary>
    internal static class EpicLootCompat
    {
        /// <summary>
        /// Upper bound on combined resistance: at most 75% of a damage type is removed, so at least
        /// 25% always gets through.
        /// </summary>
        private const float MaxResistance = 0.75f;
        /// <summary>
        /// Seconds a Stats snapshot stays valid before Collect rebuilds it from the equipment.
        /// </summary>
        private const float CacheSeconds = 3f;

        private static bool s_checked;
        /// <summary>
        /// Both fields are set by Active and stay null when the mod is absent, which is what makes
        /// Active false.
        /// </summary>
        private static MethodInfo s_getMagicItem;
        private static MethodInfo s_totalEffect;

        /// <summary>
        /// Effect names queried for each equipped item in Collect. The Elemental and Physical
        /// entries are group resistances that Keep adds on top of each single-type resistance.
        /// </summary>
        private static readonly string[] ResistEffects = {
            "AddFireResistancePercentage", "AddFrostResistancePercentage",
            "AddLightningResistancePercentage", "AddPoisonResistancePercentage",
            "AddSpiritResistancePercentage", "AddBluntResistancePercentage",
            "AddSlashingResistancePercentage", "AddPiercingResistancePercentage",
            "AddChoppingResistancePercentage", "AddElementalResistancePercentage",
            "AddPhysicalResistancePercentage"
        };

        /// <summary>
        /// Aggregate of one viking's enchantments. Health is the raw summed effect value, LifeSteal
        /// and the Resist entries are fractions (effect percent times 0.01), and At is the
        /// Time.time when the snapshot was built.
        /// </summary>
        internal sealed class Stats
        {
            public float Health, LifeSteal;
            public readonly Dictionary<string, float> Resist = new Dictionary<string, float>();
            public float At;
        }

        internal static bool Active
        {
            get
            {
                // The lookup runs once. s_checked is set before the try, so a failed lookup is not
                // retried and Active stays false afterwards.
                if (!s_checked)
                {
                    s_checked = true;
                    try
                    {
                        Type ext = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
                        Type item = AccessTools.TypeByName("EpicLoot.MagicItem");
                        // Each type must be found and the parameter list must match exactly;
                        // otherwise the field stays null.
                        s_getMagicItem = ext != null
                            ? AccessTools.Method(ext, "GetMagicItem", new[] { typeof(ItemDrop.ItemData) }) : null;
                        s_totalEffect = item != null
                            ? AccessTools.Method(item, "GetTotalEffectValue", new[] { typeof(string), typeof(float), typeof(bool) }) : null;
                        if (s_getMagicItem != null && s_totalEffect != null)
                            Plugin.Log.LogInfo("Epic Loot: чары на викингах включены (здоровье, броня, сопротивления, урон, вампиризм)");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Epic Loot: не удалось подключиться — " + e.Message);
                        s_getMagicItem = null;
                    }
                }
                return s_getMagicItem != null && s_totalEffect != null;
            }
        }

        /// <summary>
        /// Gets the total value of one named effect on an item by calling GetMagicItem and then
        /// GetTotalEffectValue(effect, 1f, true). A null item, a non-magic item, an inactive mod or
        /// any reflection failure gives 0.
        /// </summary>
        internal static float Effect(ItemDrop.ItemData item, string effect)
        {
            if (item == null || !Active) return 0f;
            try
            {
                object magic = s_getMagicItem.Invoke(null, new object[] { item });
                return magic != null ? (float)s_totalEffect.Invoke(magic, new object[] { effect, 1f, true }) : 0f;
            }
            catch (Exception) { return 0f; }
        }

        /// <summary>Множитель брони от чар ModifyArmor.</summary>
        internal static float ArmorFactor(ItemDrop.ItemData item)
        {
            if (!Active) return 1f;
            // Effect values are percents: ModifyArmor 25 gives a factor of 1.25, and no
            // enchantment gives 1.
            return 1f + Effect(item, "ModifyArmor") * 0.01f;
        }

        /// <summary>Собрать агрегат с висячих чар. Кэшируется: набор выдержек дороже счёта урона.</summary>
        internal static Stats Collect(Humanoid humanoid, Stats cached)
        {
            // Returns the caller's snapshot while it is younger than CacheSeconds. The caller must
            // keep the returned object and pass it back for the cache to work.
            if (cached != null && Time.time - cached.At < CacheSeconds)
                return cached;
            var stats = new Stats { At = Time.time };
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetEquippedItems())
            {
                stats.Health += Effect(item, "IncreaseHealth");
                stats.LifeSteal += Effect(item, "LifeSteal") * 0.01f;
                foreach (string key in ResistEffects)
                {
                    float value = Effect(item, key) * 0.01f;
                    // Zero values are not stored, so an unenchanted viking keeps an empty Resist
                    // map and ApplyResistances returns at once.
                    if (value == 0f) continue;
                    float prev;
                    // Adds to any existing total for the key: two items with 10 fire resistance
                    // each give 0.2.
                    stats.Resist[key] = (stats.Resist.TryGetValue(key, out prev) ? prev : 0f) + value;
                }
            }
            return stats;
        }

        // ----- сопротивления (общая категория складывается с одиночной) -----

        /// <summary>Сколько урона проходит: 1 − (выдержка + общая выдержка), с потолком.</summary>
        private static float Keep(Stats stats, string resist, string group)
        {
            float total = 0f;
            float r;
            if (stats.Resist.TryGetValue(resist, out r)) total += r;
            if (stats.Resist.TryGetValue(group, out r)) total += r;
            // Example: fire 0.5 plus elemental 0.4 totals 0.9, which is clamped to 0.75, so 0.25
            // of fire damage is kept. A negative total clamps to 0 and keeps the full damage.
            return 1f - Mathf.Clamp(total, 0f, MaxResistance);
        }

        internal static void ApplyResistances(Stats stats, HitData hit)
        {
            // No Active check is needed here, because Stats built without the mod have no
            // resistance entries.
            if (stats.Resist.Count == 0) return;
            // Elemental types share the elemental group resistance, and physical types including
            // chop share the physical one. Pickaxe and the remaining damage fields are left
            // unchanged.
            hit.m_damage.m_fire *= Keep(stats, "AddFireResistancePercentage", "AddElementalResistancePercentage");
            hit.m_damage.m_frost *= Keep(stats, "AddFrostResistancePercentage", "AddElementalResistancePercentage");
            hit.m_damage.m_lightning *= Keep(stats, "AddLightningResistancePercentage", "AddElementalResistancePercentage");
            hit.m_damage.m_poison *= Keep(stats, "AddPoisonResistancePercentage", "AddElementalResistancePercentage");
            hit.m_damage.m_spirit *= Keep(stats, "AddSpiritResistancePercentage", "AddElementalResistancePercentage");
            hit.m_damage.m_blunt *= Keep(stats, "AddBluntResistancePercentage", "AddPhysicalResistancePercentage");
            hit.m_damage.m_slash *= Keep(stats, "AddSlashingResistancePercentage", "AddPhysicalResistancePercentage");
            hit.m_damage.m_pierce *= Keep(stats, "AddPiercingResistancePercentage", "AddPhysicalResistancePercentage");
            hit.m_damage.m_chop *= Keep(stats, "AddChoppingResistancePercentage", "AddPhysicalResistancePercentage");
        }

        // ----- урон атаки -----

        /// <summary>Надстройки атаки: плюсы к элементам и типам + множители категорий.</summary>
        internal static void ApplyWeapon(ItemDrop.ItemData weapon, HitData hit)
        {
            if (weapon == null || !Active) return;
            // The total is read once before any additions, so every flat bonus is a percent of the
            // original hit. Example: a 100-damage hit with AddFireDamage 20 and AddFrostDamage 10
            // gains 20 fire and 10 frost.
            float hp = hit.m_damage.GetTotalDamage();
            hit.m_damage.m_blunt += hp * Effect(weapon, "AddBluntDamage") * 0.01f;
            hit.m_damage.m_slash += hp * Effect(weapon, "AddSlashingDamage") * 0.01f;
            hit.m_damage.m_pierce += hp * Effect(weapon, "AddPiercingDamage") * 0.01f;
            hit.m_damage.m_fire += hp * Effect(weapon, "AddFireDamage") * 0.01f;
            hit.m_damage.m_frost += hp * Effect(weapon, "AddFrostDamage") * 0.01f;
            hit.m_damage.m_lightning += hp * Effect(weapon, "AddLightningDamage") * 0.01f;
            hit.m_damage.m_poison += hp * Effect(weapon, "AddPoisonDamage") * 0.01f;
            hit.m_damage.m_spirit += hp * Effect(weapon, "AddSpiritDamage") * 0.01f;
            // The category multipliers run after the flat bonuses, so they also scale the damage
            // just added. ModifyPhysicalDamage 50 turns 40 slash into 60. It also scales pickaxe
            // damage, which gets no flat bonus.
            float physical = 1f + Effect(weapon, "ModifyPhysicalDamage") * 0.01f;
            if (!Mathf.Approximately(physical, 1f))
            {
                hit.m_damage.m_blunt *= physical;
                hit.m_damage.m_slash *= physical;
                hit.m_damage.m_pierce *= physical;
                hit.m_damage.m_chop *= physical;
                hit.m_damage.m_pickaxe *= physical;
            }
            float elemental = 1f + Effect(weapon, "ModifyElementalDamage") * 0.01f;
            if (!Mathf.Approximately(elemental, 1f))
            {
                hit.m_damage.m_fire *= elemental;
                hit.m_damage.m_frost *= elemental;
                hit.m_damage.m_lightning *= elemental;
                hit.m_damage.m_poison *= elemental;
                hit.m_damage.m_spirit *= elemental;
            }
        }
    }

    /// <summary>Удар викинга: надстройки оружия и вампиризм.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class EpicLootVikingHitPatch
    {
        /// <summary>
        /// Low priority runs this after most other prefixes. __runOriginal lets it do nothing when
        /// an earlier prefix has already cancelled the hit.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Only hits whose attacker is a known viking are changed. A viking damaging itself is
            // excluded, so it cannot heal from its own hits.
            if (!__runOriginal || hit == null || !EpicLootCompat.Active
                || !VikingNpc.TryGet(hit.GetAttacker(), out VikingNpc viking) || __instance == hit.GetAttacker())
                return;
            EpicLootCompat.ApplyWeapon(viking.Character.GetCurrentWeapon(), hit);
            // The heal is the hit total after weapon bonuses times life steal capped at 1: 80
            // damage with 0.15 life steal heals 12. Dead vikings are not healed.
            float lifeSteal = viking.EpicStats()?.LifeSteal ?? 0f;
            if (lifeSteal > 0f && !viking.Character.IsDead())
                viking.Character.Heal(hit.m_damage.GetTotalDamage() * Mathf.Min(lifeSteal, 1f), true);
        }
    }

    /// <summary>Урон по викингу: сопротивления с чар.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class EpicLootVikingResistPatch
    {
        /// <summary>
        /// High priority runs this before lower-priority ApplyDamage prefixes, so they see damage
        /// already reduced by the viking's resistances.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !EpicLootCompat.Active || !VikingNpc.TryGet(__instance, out VikingNpc viking)) return;
            // EpicStats may return null, and then the hit is left as it is.
            EpicLootCompat.Stats stats = viking.EpicStats();
            if (stats != null) EpicLootCompat.ApplyResistances(stats, hit);
        }
    }
}
