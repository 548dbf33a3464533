using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Общий снимок области: коллайдеры в сфере (Physics.OverlapSphere) держатся KeepSeconds, и викинги,
    /// ищущие вокруг той же точки тем же радиусом и маской, берут готовый снимок вместо нового запроса.
    /// </summary>
    internal static class AreaScan
    {
        /// <summary>
        /// A snapshot older than 1 s is never reused.
        /// </summary>
        private const float KeepSeconds = 1f;
        /// <summary>
        /// Once this many areas are held, stale entries are dropped first. If none are stale,
        /// everything is cleared.
        /// </summary>
        private const int MaxSnapshots = 256;

        /// <summary>
        /// Reuse needs the same center, radius, mask and trigger mode exactly; a center that
        /// differs by any amount starts a new query.
        /// </summary>
        private static readonly Dictionary<(Vector3 center, float radius, int mask, QueryTriggerInteraction trigger), (float at, Collider[] colliders)> s_snapshots =
            new Dictionary<(Vector3, float, int, QueryTriggerInteraction), (float, Collider[])>();

        /// <summary>Сколько раз спрашивали область.</summary>
        internal static int Scans { get; private set; }

        /// <summary>Сколько из них ответил готовый снимок.</summary>
        internal static int Hits { get; private set; }

        /// <summary>Компоненты T (у коллайдера или его родителей) в сфере, каждый один раз; список свой у каждого вызова.</summary>
        internal static List<T> Components<T>(Vector3 center, float radius, int mask, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal)
            where T : Component
        {
            var result = new List<T>();
            var seen = new HashSet<T>();
            foreach (Collider collider in Snapshot(center, radius, mask, trigger))
            {
                // Colliders destroyed after the snapshot was taken compare equal to null.
                if (collider == null)
                {
                    continue;
                }
                T found = collider.GetComponentInParent<T>();
                // A component reached through several colliders is returned once.
                if (found != null && seen.Add(found))
                {
                    result.Add(found);
                }
            }
            return result;
        }

        /// <summary>Пары (T, коллайдер) в сфере: по одной на каждый коллайдер, у которого есть T.</summary>
        internal static List<(T, Collider)> Pairs<T>(Vector3 center, float radius, int mask, QueryTriggerInteraction trigger = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<(T, Collider)>();
            foreach (Collider collider in Snapshot(center, radius, mask, trigger))
            {
                if (collider == null)
                {
                    continue;
                }
                T found = collider.GetComponentInParent<T>();
                // When T is a Unity object, destroyed instances are skipped too.
                if (found != null && !(found is Object unity && unity == null))
                {
                    result.Add((found, collider));
                }
            }
            return result;
        }

        /// <summary>Забыть все снимки: следующий поиск увидит область заново (например, добыча только что убита).</summary>
        internal static void Clear()
        {
            s_snapshots.Clear();
        }

        private static Collider[] Snapshot(Vector3 center, float radius, int mask, QueryTriggerInteraction trigger)
        {
            Scans++;
            var key = (center, radius, mask, trigger);
            if (s_snapshots.TryGetValue(key, out var snapshot) && Time.time - snapshot.at < KeepSeconds)
            {
                Hits++;
                // The cached array is shared with every caller, which is why the public methods
                // copy into their own lists.
                return snapshot.colliders;
            }
            if (s_snapshots.Count >= MaxSnapshots)
            {
                var stale = new List<(Vector3, float, int, QueryTriggerInteraction)>();
                foreach (var pair in s_snapshots)
                {
                    if (Time.time - pair.Value.at >= KeepSeconds)
                    {
                        stale.Add(pair.Key);
                    }
                }
                foreach (var old in stale)
                {
                    s_snapshots.Remove(old);
                }
                if (s_snapshots.Count >= MaxSnapshots)
                {
                    s_snapshots.Clear();
                }
            }
            Collider[] colliders = Physics.OverlapSphere(center, radius, mask, trigger);
            s_snapshots[key] = (Time.time, colliders);
            return colliders;
        }
    }
}
