using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Зоны, нарисованные в поселении (окно ZoneWindow): «без деревьев» (лесорубы не сажают и рубят),
    /// грядки под один сорт (фермеры сажают только его), «не строить». Хранятся в ZDO знамени (ZonesKey)
    /// строкой "вид|семя|x,z x,z …;…", координаты мировые по X и Z.
    /// </summary>
    internal static class SettlementZones
    {
        /// <summary>
        /// The stable hash keeps the key identical on every peer.
        /// </summary>
        internal static readonly int ZonesKey = "vnpc_zones".GetStableHashCode();

        internal enum ZoneType { NoTrees, Crop, NoBuild }

        internal sealed class Zone
        {
            public ZoneType Type;
            public string Seed = "";
            public List<Vector2> Points = new List<Vector2>();
            public Rect Bounds;

            internal void UpdateBounds()
            {
                // With no points, Bounds is an empty rect and Contains returns false.
                if (Points.Count == 0) { Bounds = new Rect(); return; }
                Bounds = Rect.MinMaxRect(Points.Min(p => p.x), Points.Min(p => p.y), Points.Max(p => p.x), Points.Max(p => p.y));
            }

            /// <summary>Точка (X, Z) внутри многоугольника — чётность пересечений луча.</summary>
            internal bool Contains(Vector2 point)
            {
                // Fewer than 3 points, or a point outside the bounding box, returns false before
                // the loop.
                if (Points.Count < 3 || !Bounds.Contains(point)) return false;
                bool inside = false;
                for (int i = 0, j = Points.Count - 1; i < Points.Count; j = i++)
                {
                    Vector2 a = Points[i], b = Points[j];
                    // The first test guarantees a.y != b.y, so the division never hits zero.
                    if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                        inside = !inside;
                }
                return inside;
            }
        }

        // Разобранные строки зон — по самой строке, чтобы не разбирать каждый кадр.
        private static readonly Dictionary<string, List<Zone>> s_parsed = new Dictionary<string, List<Zone>>();

        /// <summary>Зоны поселения по его знамени (общий список из кэша — не менять).</summary>
        internal static List<Zone> Of(ZDO banner)
        {
            string text = banner != null ? banner.GetString(ZonesKey, "") : "";
            // Cached by the full string, including the empty one (no zones). Callers share the
            // returned list. Past 64 entries the whole cache is cleared, not one entry.
            if (s_parsed.TryGetValue(text, out List<Zone> zones)) return zones;
            if (s_parsed.Count > 64) s_parsed.Clear();
            zones = Parse(text);
            s_parsed[text] = zones;
            return zones;
        }

        internal static string Serialize(List<Zone> zones)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Zone zone in zones)
            {
                // Zones with fewer than 3 points are dropped here and again in Parse.
                if (zone.Points.Count < 3) continue;
                if (sb.Length > 0) sb.Append(';');
                // '|' and ';' are separators, so they are stripped from the seed.
                sb.Append((int)zone.Type).Append('|').Append((zone.Seed ?? "").Replace("|", "").Replace(";", "")).Append('|');
                sb.Append(string.Join(" ", zone.Points.Select(p =>
                    p.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + p.y.ToString("0.##", CultureInfo.InvariantCulture))));
            }
            return sb.ToString();
        }

        private static List<Zone> Parse(string text)
        {
            List<Zone> zones = new List<Zone>();
            foreach (string entry in (text ?? "").Split(';'))
            {
                string[] parts = entry.Split('|');
                // Malformed entries are skipped. The type number is not range-checked.
                if (parts.Length != 3 || !int.TryParse(parts[0], out int type)) continue;
                Zone zone = new Zone { Type = (ZoneType)type, Seed = parts[1] };
                foreach (string pair in parts[2].Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] xz = pair.Split(',');
                    if (xz.Length == 2
                        && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        zone.Points.Add(new Vector2(x, z));
                }
                if (zone.Points.Count < 3) continue;
                zone.UpdateBounds();
                zones.Add(zone);
            }
            return zones;
        }

        /// <summary>Первая зона загруженных поселений, в которую попадает точка, из подходящих.</summary>
        private static Zone At(Vector3 point, System.Func<Zone, bool> which)
        {
            Vector2 flat = new Vector2(point.x, point.z);
            // Overlapping zones resolve to the first banner and zone in load order.
            foreach (ZDO banner in SettlementBanner.LoadedZdos())
                foreach (Zone zone in Of(banner))
                    if (which(zone) && zone.Contains(flat)) return zone;
            return null;
        }

        /// <summary>Точка в зоне «без деревьев»: тут деревья не сажают и не оставляют.</summary>
        internal static bool NoTrees(Vector3 point) => At(point, zone => zone.Type == ZoneType.NoTrees) != null;

        /// <summary>Семя грядочной зоны в этой точке или null, если точка не в грядке.</summary>
        internal static string CropSeedAt(Vector3 point) =>
            At(point, zone => zone.Type == ZoneType.Crop && !string.IsNullOrEmpty(zone.Seed))?.Seed;
    }
}
