/*
 * Scores a settlement by scanning the piece colliders within its radius for beds, chests, crafting
 * stations and a burning fireplace, summing food and checking for mead in those chests, and
 * counting the resident workers and their latest feast. The counts are capped and weighted into
 * points, and the points are mapped to a level through Thresholds. Get caches each result per 4 m
 * cell for 60 seconds. HasFeastSupplies runs its own scan of settlement chests and does not use
 * the cache.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// A settlement's level, from its residents, beds, chests, crafting stations, a burning fire,
    /// stored mead and food and a recent feast. Read from the live scene around the banner and
    /// cached for a minute.
    /// </summary>
    internal static class SettlementLevel
    {
        /// <summary>What the buildings, the people and the days since the last feast count for.</summary>
        internal sealed class Info
        {
            /// <summary>
            /// Weighted sum of the counts below, set at the end of Compute; it ranges from 0 to 47.
            /// </summary>
            public int Points;

            public int Residents;
            public int Beds;
            public int Chests;
            public int Stations;
            public int Food;
            public bool Fire;
            public bool Mead;
            /// <summary>
            /// Time.time when computed; Get treats an entry older than 60 seconds as stale.
            /// </summary>
            public float At;

            /// <summary>
            /// Stays 1 unless Compute's threshold loop picks a higher level.
            /// </summary>
            public int Level = 1;

            /// <summary>Days since the settlement's last feast, -1 if holding none yet.</summary>
            public int FeastAgo = -1;
        }

        // points needed for levels 1 to 5
        internal static readonly int[] Thresholds = { 0, 10, 18, 27, 37 };

        // computed results by 4 m cell, reused for a minute
        private static readonly Dictionary<Vector3Int, Info> s_cache = new Dictionary<Vector3Int, Info>();

        /// <summary>
        /// Stand points that round to the same 4 m cell share one cache entry: x = 5.9 gives cell
        /// 1, while x = 6.1 gives cell 2.
        /// </summary>
        private static Vector3Int Key(Vector3 point) =>
            new Vector3Int(Mathf.RoundToInt(point.x / 4f), 0, Mathf.RoundToInt(point.z / 4f));

        internal static Info Get(Vector3 standPoint, bool fresh = false)
        {
            Vector3Int key = Key(standPoint);
            // fresh = true skips the cache, but the new result is still stored for later calls.
            if (!fresh && s_cache.TryGetValue(key, out Info cached) && Time.time - cached.At < 60f) return cached;

            Info info = Compute(standPoint);
            s_cache[key] = info;
            return info;
        }

        private static int s_mask;

        private static Info Compute(Vector3 center)
        {
            var info = new Info { At = Time.time };

            // Built lazily once and shared with HasFeastSupplies, which makes the same check.
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");

            var beds = new HashSet<Bed>();
            var chests = new HashSet<Container>();
            var stations = new HashSet<CraftingStation>();
            bool fire = false;

            // Triggers are included so non-solid pieces count. The HashSets count a piece with
            // several colliders only once.
            foreach (Collider hit in Physics.OverlapSphere(center, Settlements.RadiusAt(center), s_mask,
                         QueryTriggerInteraction.Collide))
            {
                Component component = hit;

                Bed bed = component.GetComponentInParent<Bed>();
                // Beds without a spawn point are not counted.
                if (bed != null && bed.m_spawnPoint != null) beds.Add(bed);

                Container chest = component.GetComponentInParent<Container>();
                if (chest != null && VikingNpc.IsAnyChest(chest)) chests.Add(chest);

                CraftingStation station = component.GetComponentInParent<CraftingStation>();
                if (station != null) stations.Add(station);

                Fireplace flames = component.GetComponentInParent<Fireplace>();
                // Only a fireplace with a valid network view is asked whether it is burning.
                if (flames != null && flames.GetComponent<ZNetView>()?.IsValid() == true && flames.IsBurning())
                    fire = true;
            }

            info.Beds = beds.Count;
            info.Chests = chests.Count;
            info.Stations = stations.Count;
            info.Fire = fire;

            // Food is the total stack size of food items in the counted chests. Mead only needs to
            // be present.
            info.Food = chests.Sum(chest => chest.GetInventory().GetAllItems().Where(VikingNpc.IsFoodItem).Sum(item => item.m_stack));
            info.Mead = chests.Any(chest => chest.GetInventory().GetAllItems().Any(VikingNpc.IsMeadItem));

            List<VikingNpc> people = VikingNpc.All
                .Where(npc => npc.NetView.IsValid() && npc.IsWorker() && npc.IsResidentOf(center)).ToList();
            info.Residents = people.Count;

            // the residents' most recent feast
            int today = VikingNpc.Today();
            // With no residents, -100 makes FeastAgo -1, and so does any negative last-feast day.
            int lastFeast = people.Count > 0 ? people.Max(npc => npc.LastFeastDayPublic()) : -100;
            info.FeastAgo = lastFeast < 0 ? -1 : today - lastFeast;

            // Example: 3 residents, 4 beds, 5 chests, a fire, no mead, 25 food, 2 stations and no
            // feast give 6+4+2+2+0+2+2+0 = 18, which is level 3. The chest count uses integer
            // division, so 5/2 = 2.
            info.Points = Mathf.Min(info.Residents, 10) * 2
                          + Mathf.Min(info.Beds, 10)
                          + Mathf.Min(info.Chests, 10) / 2
                          + (info.Fire ? 2 : 0)
                          + (info.Mead ? 2 : 0)
                          + (info.Food >= 20 ? 2 : 0)
                          + Mathf.Min(info.Stations, 4)
                          + (info.FeastAgo >= 0 && info.FeastAgo <= 7 ? 2 : 0); // a feast within the last week

            // Scans from the top threshold down. Because Thresholds[0] is 0, any non-negative
            // score reaches at least level 1.
            for (int level = Thresholds.Length; level >= 1; level--)
                if (info.Points >= Thresholds[level - 1]) { info.Level = level; break; }

            return info;
        }

        /// <summary>Whether the settlement's chests hold mead and food enough for a feast of this many.</summary>
        internal static bool HasFeastSupplies(Vector3 center, int residents)
        {
            if (s_mask == 0) s_mask = LayerMask.GetMask("piece", "piece_nonsolid");

            var chests = new HashSet<Container>();
            foreach (Collider hit in Physics.OverlapSphere(center, Settlements.RadiusAt(center), s_mask,
                         QueryTriggerInteraction.Collide))
            {
                Container chest = hit.GetComponentInParent<Container>();
                // Uses IsSettlementChest, while Compute uses IsAnyChest, so the set of chests can
                // differ from the one used for scoring.
                if (chest != null && VikingNpc.IsSettlementChest(chest)) chests.Add(chest);
            }

            int mead = chests.Sum(chest => chest.GetInventory().GetAllItems()
                .Where(VikingNpc.IsMeadItem).Sum(item => item.m_stack));
            int food = chests.Sum(chest => chest.GetInventory().GetAllItems()
                .Where(VikingNpc.IsFoodItem).Sum(item => item.m_stack));
            int portions = Plugin.FoodNeeds.Value ? VikingNpc.FoodPortionsPerDay() : 1; // with food needs off, one portion each

            // Zero residents counts as one. With 4 residents and 3 portions a day, it needs at
            // least 4 mead and 12 food.
            return mead >= Mathf.Max(1, residents) && food >= Mathf.Max(1, residents) * portions;
        }

        /// <summary>
        /// Builds the localization token for a level, for example level 3 gives $vnpc_slevel_3.
        /// </summary>
        internal static string LevelToken(int level) => $"$vnpc_slevel_{level}";
    }
}
