/*
 * Converts building files from other mods into this mod's house template text. Convert parses a
 * semicolon-separated .blueprint or a whitespace-separated .vbuild file into prefab, position and
 * rotation entries. It filters and caps them, then shifts every part so the footprint is centred
 * on X and Z with the lowest part at height zero. The result goes to HouseTemplates.Serialize.
 * IsForeign uses the file extension to decide which files take this path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Схемы чужих модов (.blueprint и .vbuild) для готовых домов.
    /// Части центрируются по середине габаритов, низ — по самой нижней части.
    /// </summary>
    internal static class ForeignSchematics
    {
        internal static readonly string[] Extensions = { ".blueprint", ".vbuild" };

        internal static bool IsForeign(string path)
        {
            return Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>
        /// Parses with the invariant culture, so a decimal point is read the same in every locale,
        /// and rejects NaN and infinities.
        /// </summary>
        private static bool F(string text, out float value)
        {
            return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static string Convert(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(path);
            var raw = new List<(string Prefab, Vector3 Position, Quaternion Rotation)>();
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);

            if (extension == ".blueprint")
            {
                // In a .blueprint file only lines after a #Pieces header are parts. A file with no
                // # lines at all has every line read as a part.
                bool legacy = !lines.Any(l => l.TrimStart().StartsWith("#"));
                foreach (string raw0 in lines)
                {
                    string line = raw0.Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith("#"))
                    {
                        if (line.StartsWith("#Name:", StringComparison.OrdinalIgnoreCase) && line.Length > 6)
                            name = line.Substring(6).Trim();
                        // Each header line re-decides the section: #Pieces turns part reading on,
                        // and any other header such as #Name turns it off.
                        legacy = line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!legacy) continue;
                    // Field 0 is the prefab, fields 2–4 the position and fields 5–8 the rotation
                    // as x, y, z, w. Field 1 is not read. Lines with fewer than 9 fields or a bad
                    // number are skipped.
                    string[] parts = line.Split(';');
                    if (parts.Length < 9) continue;
                    if (!F(parts[2], out float x) || !F(parts[3], out float y) || !F(parts[4], out float z)) continue;
                    if (!F(parts[5], out float qx) || !F(parts[6], out float qy) || !F(parts[7], out float qz) || !F(parts[8], out float qw)) continue;
                    raw.Add((parts[0].Trim(), new Vector3(x, y, z), Normalized(qx, qy, qz, qw)));
                }
            }
            else if (extension == ".vbuild")
            {
                foreach (string raw0 in lines)
                {
                    // A .vbuild line holds the prefab, then rotation x y z w, then position x y z,
                    // so at least 8 tokens are needed.
                    string[] p = raw0.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 8) continue;
                    if (!F(p[1], out float qx) || !F(p[2], out float qy) || !F(p[3], out float qz) || !F(p[4], out float qw)) continue;
                    if (!F(p[5], out float x) || !F(p[6], out float y) || !F(p[7], out float z)) continue;
                    raw.Add((p[0], new Vector3(x, y, z), Normalized(qx, qy, qz, qw)));
                }
            }

            // Drops empty names and names containing '|', then keeps only the first 1500 parts in
            // file order.
            raw = raw.Where(p => p.Prefab.Length > 0 && p.Prefab.IndexOf('|') < 0).Take(1500).ToList();
            // Null means the file yielded no usable parts.
            if (raw.Count == 0) return null;

            float x0 = raw.Min(p => p.Position.x), x1 = raw.Max(p => p.Position.x);
            float z0 = raw.Min(p => p.Position.z), z1 = raw.Max(p => p.Position.z);
            float bottom = raw.Min(p => p.Position.y);
            // Example: parts spanning x from -4 to 6 and z from 0 to 2, with lowest y 31, give
            // center (1, 31, 1). Each part's y then becomes its height above the lowest piece.
            Vector3 center = new Vector3((x0 + x1) / 2f, bottom, (z0 + z1) / 2f);
            const float maxHalfSize = 50f;
            var template = new HouseTemplates.Template
            {
                Name = name.Length > 60 ? name.Substring(0, 60) : name,
                Factions = HouseTemplates.For.All,
                HalfSize = new Vector2(Mathf.Clamp((x1 - x0) / 2f + 1f, 1.5f, maxHalfSize),
                                       Mathf.Clamp((z1 - z0) / 2f + 1f, 1.5f, maxHalfSize))
            };
            foreach (var (prefab, position, rotation) in raw)
            {
                // Prefabs that cannot be found go to Static, and found ones are split by
                // ArchitectStone.IsLive. Each prefab with a Bed component adds one to Beds.
                GameObject go = NpcModules.Prefab(prefab);
                var part = new HouseTemplates.Part { Prefab = prefab, Position = position - center, Euler = rotation.eulerAngles };
                (go != null && ArchitectStone.IsLive(go) ? template.Live : template.Static).Add(part);
                if (go != null && go.GetComponent<Bed>() != null) template.Beds++;
            }
            return HouseTemplates.Serialize(template, false);
        }

        private static Quaternion Normalized(float x, float y, float z, float w)
        {
            // A near-zero quaternion becomes identity rather than being divided by almost nothing;
            // any other is scaled to unit length.
            float magnitude = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            return magnitude > 1e-4f ? new Quaternion(x / magnitude, y / magnitude, z / magnitude, w / magnitude) : Quaternion.identity;
        }
    }
}
