using BepInEx;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;
using HarmonyLib;
using Color = UnityEngine.Color;

namespace ValheimNpc
{
    internal static class IgnoredCreatures
    {
        private static string s_raw;
        private static List<string> s_entries = new List<string>();
        private static readonly Dictionary<Character, bool> s_cache = new Dictionary<Character, bool>();

        /// <summary>Очищенный от пробелов и дубликатов список имён префабов; пересобирается только
        /// когда изменился конфиг (и сбрасывает кэш по персонажам).</summary>
        internal static List<string> Entries
        {
            get
            {
                string raw = Plugin.IgnoredCreatures?.Value ?? "";
                if (raw != s_raw)
                {
                    s_raw = raw;
                    s_entries = raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => part.Trim())
                        .Where(part => part.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Cached answers were computed against the old list.
                    s_cache.Clear();
                }
                return s_entries;
            }
        }

        /// <summary>Совпадение имени префаба с записью списка: без «*» — точное,
        /// с «*» — по шаблону: «Boar*», «*Gobbo», «Spawner*Boar».</summary>
        internal static bool Matches(string entry, string prefab)
        {
            if (entry.IndexOf('*') < 0)
                return string.Equals(entry, prefab, StringComparison.OrdinalIgnoreCase);

            string[] pieces = entry.ToLowerInvariant().Split('*');
            string name = prefab.ToLowerInvariant();
            int pos = 0;
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i].Length == 0)
                    continue;
                // Searching from pos keeps pieces in order and non-overlapping.
                int found = name.IndexOf(pieces[i], pos, StringComparison.Ordinal);
                // Without a leading "*", the first piece must sit at the start of the name.
                if (found < 0 || (i == 0 && found != 0))
                    return false;
                pos = found + pieces[i].Length;
            }
            // A trailing "*" allows any suffix; otherwise the last piece must end exactly at the
            // name's end. "*Gobbo" fails on "GobboX": pos is 5, length 6.
            return pieces[pieces.Length - 1].Length == 0 || pos == name.Length;
        }

        /// <summary>По имени префаба (можно звать для спавнеров, которые ещё не проснулись).</summary>
        internal static bool IsIgnoredPrefab(string prefab) =>
            Entries.Any(entry => Matches(entry, prefab));

        /// <summary>Точка неагрессии существа (не игрок).</summary>
        internal static bool IsIgnored(Character character)
        {
            // Players are never ignored; an empty list skips the cache entirely.
            if (character == null || character.IsPlayer() || Entries.Count == 0)
                return false;
            if (s_cache.TryGetValue(character, out bool cached))
                return cached;
            // Bounds the cache, since entries keyed by characters are otherwise kept until the
            // next clear.
            if (s_cache.Count > 1024)
                s_cache.Clear();
            bool ignored = IsIgnoredPrefab(Utils.GetPrefabName(character.gameObject));
            s_cache[character] = ignored;
            return ignored;
        }

        /// <summary>Столкновение «викинг против существа из списка» — в обе стороны.</summary>
        internal static bool Between(Character a, Character b) =>
            (VikingNpc.IsViking(a) && IsIgnored(b)) || (VikingNpc.IsViking(b) && IsIgnored(a));

        /// <summary>Добавить или убрать префаб из конфига: записывается строка (попадёт в файл и
        /// переживёт перезапуск), потом рассылка по многопользовательскому конфигу сервера.</summary>
        internal static void Toggle(string prefab)
        {
            // Works on a copy so the cached s_entries is not changed in place.
            var list = Entries.ToList();
            // Removing drops every matching entry, wildcards included, so a prefab covered by
            // "Boar*" removes that pattern.
            if (IsIgnoredPrefab(prefab))
                list.RemoveAll(entry => Matches(entry, prefab));
            else
                list.Add(prefab);
            // The new string differs from s_raw, so the next Entries read rebuilds the list and
            // clears the cache.
            Plugin.IgnoredCreatures.Value = string.Join(", ", list);
            Sync();
        }

        /// <summary>Новый список — на всех: рассылается через синхронизацию конфига.</summary>
        private static readonly System.Reflection.MethodInfo s_sync =
            AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");

        private static void Sync()
        {
            try
            {
                // The method is found by reflection and may be null; outside a network session
                // there is no one to send to.
                if (ZNet.instance != null && s_sync != null)
                    s_sync.Invoke(SynchronizationManager.Instance, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("IgnoredCreatures: не разослалась — " + ex.Message);
            }
        }

        /// <summary>Менять список вживую может хозяин мира и администратор.</summary>
        internal static bool CanEdit =>
            ZNet.instance == null || ZNet.instance.IsServer() ||
            SynchronizationManager.Instance.PlayerIsAdmin;
    }
}
