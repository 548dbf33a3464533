/*
 * Records the short segments the local player walks on foot, one set per world, and keeps them in
 * a text file under the BepInEx config folder. Update first checks for a world change, which saves
 * the old set and loads the new one. It then samples the player every 0.2 s and writes dirty data
 * at most every 120 s. Sample turns consecutive positions into segments, drops duplicates through
 * a key set, and passes each segment to NavMap as a transient trail. Forget removes segments near
 * a point. CollectNear and Around return the segments near a position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Троп игрока: куда он сам ходил пешком. Один открытый мир — одна копия, мир у каждого свой.
    /// </summary>
    internal static class NavTrails
    {
        /// <summary>
        /// Once this count is reached, new segments are no longer stored or saved, but Sample still
        /// passes them to the map.
        /// </summary>
        private const int MaxTrails = 60000;

        private static readonly List<(Vector3 a, Vector3 b)> s_trails = new List<(Vector3, Vector3)>();
        /// <summary>
        /// Holds the Key of every stored segment, and is kept in step with s_trails by Sample,
        /// Forget and EnsureWorld.
        /// </summary>
        private static readonly HashSet<long> s_keys = new HashSet<long>();
        private static string s_world;
        /// <summary>
        /// Cleared only after a successful Save, or when another world is loaded.
        /// </summary>
        private static bool s_dirty;
        private static float s_saveAt;

        private static float s_sampleAt;
        private static Vector3 s_last;
        /// <summary>
        /// False after any sample in which the player was not walking. The next valid sample then
        /// only sets s_last, so no segment bridges the gap.
        /// </summary>
        private static bool s_haveLast;

        public static void Update()
        {
            EnsureWorld();

            if (Time.time >= s_sampleAt)
            {
                s_sampleAt = Time.time + 0.2f;
                Sample();
            }

            // s_saveAt starts at 0, so the first change is written at once. Later changes wait
            // until 120 s after the previous save attempt, and a failed save is retried only after
            // that same interval.
            if (s_dirty && Time.time >= s_saveAt)
            {
                s_saveAt = Time.time + 120f;
                Save();
            }
        }

        private static void Sample()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !p.IsOnGround() || p.IsAttached() || p.IsSwimming() || p.InDebugFlyMode() || p.IsTeleporting())
            {
                s_haveLast = false;
                return;
            }

            Vector3 pos = p.transform.position;
            if (!s_haveLast)
            {
                s_last = pos;
                s_haveLast = true;
                return;
            }

            float distance = Utils.DistanceXZ(pos, s_last);
            // The anchor is left unchanged here, so small steps add up: three 0.2 s samples of
            // 0.15 m each make one 0.45 m segment.
            if (distance < 0.35f)
            {
                return;
            }
            // Walking at 5 m/s covers 1.0 m per 0.2 s sample and is recorded. A 2 m horizontal
            // jump, or a climb of more than 1.2 m, only moves the anchor.
            if (distance > 1.6f || Mathf.Abs(pos.y - s_last.y) > 1.2f)
            {
                // Телепорт, отскок, выход из укрытия — не троп, новая точка отсчета.
                s_last = pos;
                return;
            }

            NavMap map = NavMap.At(pos);
            // A segment is kept only when a map exists at the new position and that map also
            // contains the old one.
            if (map != null && map.Contains(s_last))
            {
                long key = Key(s_last, pos);
                if (s_keys.Add(key) && s_trails.Count < MaxTrails)
                {
                    s_trails.Add((s_last, pos));
                    s_dirty = true;
                }
                // This runs even for duplicates or over the cap, so the map receives every walked
                // segment.
                map.AddTrail(s_last, pos, transient: true);
            }
            s_last = pos;
        }

        /// <summary>Забывается ребро, если хоть один конец вошел в радиус.</summary>
        internal static void Forget(Vector3 point, float radius)
        {
            int before = s_trails.Count;
            s_trails.RemoveAll(trail => Utils.DistanceXZ(trail.a, point) <= radius || Utils.DistanceXZ(trail.b, point) <= radius);
            if (s_trails.Count != before)
            {
                // After a removal the key set is rebuilt from the remaining segments, so a removed
                // segment can be recorded again later.
                s_keys.Clear();
                foreach ((Vector3 a, Vector3 b) in s_trails)
                {
                    s_keys.Add(Key(a, b));
                }
                s_dirty = true;
            }
        }

        /// <summary>Кусок тропы рядом для карты: оба конца ребра в радиусе.</summary>
        internal static void CollectNear(Vector3 around, float radius, List<(Vector3 a, Vector3 b)> result)
        {
            float sqr = radius * radius;
            foreach ((Vector3 a, Vector3 b) in s_trails)
            {
                // Uses full 3D distance; Around measures only the horizontal distance.
                if ((a - around).sqrMagnitude <= sqr && (b - around).sqrMagnitude <= sqr)
                {
                    result.Add((a, b));
                }
            }
        }

        public static IEnumerable<(Vector3 a, Vector3 b)> Around(Vector3 center, float radius)
        {
            // ToList copies the matches, so callers get a snapshot that is not affected by later
            // changes to s_trails.
            return s_trails.Where(trail => Utils.DistanceXZ(trail.a, center) <= radius && Utils.DistanceXZ(trail.b, center) <= radius).ToList();
        }

        private static long Key(Vector3 a, Vector3 b)
        {
            // Coordinates are rounded to half-unit cells (x 1.2 becomes 2, x 1.3 becomes 3) and
            // hashed with three prime multipliers. Multiplication binds tighter than XOR, so each
            // axis is scaled before the terms are combined.
            long ka = Mathf.RoundToInt(a.x * 2f) * 73856093L ^ Mathf.RoundToInt(a.y * 2f) * 19349663L ^ Mathf.RoundToInt(a.z * 2f) * 83492791L;
            long kb = Mathf.RoundToInt(b.x * 2f) * 73856093L ^ Mathf.RoundToInt(b.y * 2f) * 19349663L ^ Mathf.RoundToInt(b.z * 2f) * 83492791L;
            // Putting the smaller key first makes (a, b) and (b, a) share a key. Segments whose
            // endpoints fall in the same cells count as one segment. The multiply and add can
            // overflow and wrap, since the code runs in the default unchecked context.
            return ka < kb ? ka * 31L + kb : kb * 31L + ka;
        }

        private static string FilePath(string world)
        {
            // Splitting on the invalid characters and joining the parts removes them from the
            // world name.
            string safe = string.Concat(world.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimNpc", "trails_" + safe + ".txt");
        }

        private static void EnsureWorld()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world) || world == s_world)
            {
                return;
            }

            // The previous world's unsaved segments are written before the lists are cleared, so a
            // world change does not lose them.
            if (s_world != null && s_dirty)
            {
                Save();
            }

            s_world = world;
            s_trails.Clear();
            s_keys.Clear();
            s_dirty = false;

            try
            {
                string path = FilePath(world);
                if (!File.Exists(path))
                {
                    return;
                }

                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(' ');
                    // A valid line holds exactly six space-separated floats, a.xyz then b.xyz, in
                    // the invariant culture that Save writes. Any other line is skipped, as are
                    // lines containing duplicate segments.
                    if (parts.Length != 6)
                    {
                        continue;
                    }
                    float[] v = new float[6];
                    bool ok = true;
                    for (int i = 0; i < 6 && ok; i++)
                    {
                        ok = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                    }
                    if (ok)
                    {
                        Vector3 a = new Vector3(v[0], v[1], v[2]);
                        Vector3 b = new Vector3(v[3], v[4], v[5]);
                        if (s_keys.Add(Key(a, b)))
                        {
                            s_trails.Add((a, b));
                        }
                    }
                }
                Plugin.Log.LogInfo($"Тропы игрока в мире «{world}»: {s_trails.Count}");
            }
            catch (Exception ex)
            {
                // If reading fails, the segments loaded so far are kept and s_dirty stays false.
                Plugin.Log.LogWarning("Тропы не прочитались: " + ex.Message);
            }
        }

        private static void Save()
        {
            if (s_world == null)
            {
                return;
            }
            try
            {
                string path = FilePath(s_world);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Values are written with two decimals, so reloaded points can differ from the
                // recorded ones by up to 0.005.
                File.WriteAllLines(path, s_trails.Select(t => string.Join(" ", new[] { t.a.x, t.a.y, t.a.z, t.b.x, t.b.y, t.b.z }.Select(v => v.ToString("0.00", inv)))));
                s_dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Тропы не сохранились: " + ex.Message);
            }
        }
    }
}
