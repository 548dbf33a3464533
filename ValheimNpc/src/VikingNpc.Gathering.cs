/*
 * Chooses and prepares this NPC's gathering work: which way to fell a tree, replanting felled
 * trees, scattering saplings beyond the settlement, picking crops and wild pickables, emptying
 * full beehives and planting pending crops. NoteFelled adds entries to m_pendingPlants, which
 * FindReplantTask and FindPlantTask turn into plant or seed-fetch tasks. UpdatePendingPlantsStore
 * loads that list from the ZDO once, then writes it back at most every five seconds. The Crops and
 * Trees tables are built from ZNetScene prefabs, cached in statics, and dropped by CheckPlantTable
 * when the cultivator's piece count changes. Fell plans are cached per tree instance for sixty
 * seconds.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimNpc
{
    // One NPC: a Valheim MonsterAI that also works: felling, planting, picking and honey.
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        // Decided once per tree and kept for a minute.
        private bool PlanFall(TreeBase tree, out bool needStand, out Vector3 stand)
        {
            // The out values are set before any return, so callers get defined values even when no
            // direction works.
            needStand = false;
            stand = Vector3.zero;
            int id = tree.GetInstanceID();
            // A plan is rebuilt only when none is cached or its until time has passed. Failed
            // plans are cached too, so a blocked tree is not examined again for a minute.
            if (!m_fellPlans.TryGetValue(id, out var plan) || plan.until < Time.time)
            {
                plan = MakeFallPlan(tree);
                m_fellPlans[id] = plan;
            }
            if (!plan.ok)
                return false;
            needStand = plan.needStand;
            // 1.8 m behind the trunk, opposite the planned fall line.
            stand = tree.transform.position - plan.dir * StandOffset;
            return true;
        }

        // With no building near, any direction will do. Otherwise try away from the nearest
        // building first, then the eight compass directions, for a clear fall zone and stand spot.
        private (bool ok, bool needStand, Vector3 dir, float until) MakeFallPlan(TreeBase tree)
        {
            // Example: a plan made at Time.time 100 stays valid until 160.
            float until = Time.time + 60f;
            float reach = FallReach(tree);
            Vector3 center = tree.transform.position;
            // The building search covers twice the fall reach, so a tree with a 10 m reach checks
            // 20 m around its trunk.
            if (!NearBuildings(center, reach * 2f))
                return (true, false, Vector3.forward, until);
            var candidates = new List<Vector3>();
            if (NearestBuildingPoint(center, reach * 2f, out var building))
            {
                // Horizontal direction from the nearest building point to the trunk. It is skipped
                // when the two are within 0.1 m horizontally (squared length 0.01), where
                // normalizing would give no usable direction.
                Vector3 away = center - building;
                away.y = 0;
                if (away.sqrMagnitude > 0.01f)
                    candidates.Add(away.normalized);
            }
            // Adds 0, 45, … 315 degrees around the vertical axis. They come after the away
            // direction, so that direction is tried first.
            for (int a = 0; a < 8; a++)
                candidates.Add(Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward);
            foreach (Vector3 dir in candidates)
                if (FallZoneClear(tree, dir, reach) && !NearBuildings(center - dir * StandOffset, 0.6f))
                    return (true, true, dir, until);
            return (false, false, Vector3.zero, until);
        }

        // The fall zone, and the fall zones of trees standing in it, must be free of buildings.
        private static bool FallZoneClear(TreeBase tree, Vector3 dir, float reach)
        {
            // The fall zone is treated as a sphere centred 55% of the reach along dir with half
            // the reach as radius. With reach 10 that is a 5 m sphere centred 5.5 m out, spanning
            // about 0.5 m to 10.5 m from the trunk.
            Vector3 point = tree.transform.position + dir * reach * 0.55f;
            float radius = reach * 0.5f;
            if (NearBuildings(point, radius))
                return false;
            // The set starts with the felled tree so its own colliders are skipped. Adding each
            // neighbour makes later colliders of the same tree fail Add.
            HashSet<TreeBase> own = new HashSet<TreeBase> { tree };
            foreach (Collider collider in Physics.OverlapSphere(point, radius, WorkMask))
            {
                TreeBase neighbor = collider.GetComponentInParent<TreeBase>();
                if (neighbor == null || !own.Add(neighbor))
                    continue; // Each tree counts once, not per collider.
                float neighborReach = FallReach(neighbor);
                // Each neighbour's zone is checked in the same direction dir, using that
                // neighbour's own reach.
                if (NearBuildings(neighbor.transform.position + dir * neighborReach * 0.55f,
                    neighborReach * 0.5f))
                    return false;
            }
            return true;
        }

        private static bool NearestBuildingPoint(Vector3 point, float radius, out Vector3 nearest)
        {
            // Zero marks the mask as not yet built, so it is computed once on first use.
            if (s_pieceMaskWork == 0)
                s_pieceMaskWork = LayerMask.GetMask("piece", "piece_nonsolid");
            // When nothing is found, nearest stays at the query point and the false return tells
            // the caller to ignore it.
            nearest = point;
            float best = Mathf.Infinity;
            foreach (Collider collider in Physics.OverlapSphere(point, radius, s_pieceMaskWork))
            {
                // Only colliders with a WearNTear in their parents count as buildings.
                if (collider.GetComponentInParent<WearNTear>() == null)
                    continue;
                // ClosestPointOnBounds measures to the collider's axis-aligned bounding box, not
                // its exact shape.
                Vector3 closest = collider.ClosestPointOnBounds(point);
                float distance = Vector3.Distance(closest, point);
                if (distance < best)
                {
                    nearest = closest;
                    best = distance;
                }
            }
            return best < Mathf.Infinity;
        }

        private static float FallReach(TreeBase tree)
        {
            // Height starts at the root, so a tree whose renderers all lie lower has height zero
            // and gets the 6 m minimum.
            float top = tree.transform.position.y;
            foreach (Renderer renderer in tree.GetComponentsInChildren<Renderer>())
                top = Mathf.Max(top, renderer.bounds.max.y);
            // Example: renderers reaching 12 m above the root give 12 × 0.9 = 10.8 m. A 40 m tree
            // is capped at 30 m and a 3 m one is raised to 6 m.
            return Mathf.Clamp((top - tree.transform.position.y) * 0.9f, 6f, 30f);
        }

        /// <summary>
        /// Yields null if ObjectDB, the Cultivator prefab, its ItemDrop or its piece table is
        /// missing.
        /// </summary>
        private static List<GameObject> CultivatorPieces() =>
            ObjectDB.instance?.GetItemPrefab("Cultivator")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces;

        // Drop the cached plant tables whenever the cultivator's piece list changes size.
        private static void CheckPlantTable()
        {
            // A missing cultivator counts as size 0. Only the count is compared, so a change that
            // keeps the same count leaves both tables as they are.
            int size = CultivatorPieces()?.Count ?? 0;
            if (size != s_plantTableSize)
            {
                s_plantTableSize = size;
                s_crops = null;
                s_trees = null;
            }
        }

        private static HashSet<GameObject> PlantablePieces()
        {
            List<GameObject> pieces = CultivatorPieces();
            // Null stands for no restriction: Plantable then accepts every sapling.
            return pieces == null || pieces.Count == 0
                ? null : new HashSet<GameObject>(pieces.Where(piece => piece != null));
        }

        /// <summary>
        /// Besides reference equality, a piece with the same object name is accepted.
        /// </summary>
        private static bool Plantable(HashSet<GameObject> allowed, GameObject sapling) =>
            allowed == null || allowed.Contains(sapling) ||
                allowed.Any(piece => piece.name == sapling.name); // Cloned variants of the prefab.

        private static Dictionary<string, Crop> Crops
        {
            get
            {
                CheckPlantTable();
                // Before ZNetScene exists, an empty dictionary is returned but not cached, so the
                // table is built on a later call.
                if (s_crops != null || ZNetScene.instance == null)
                    return s_crops ?? new Dictionary<string, Crop>();
                HashSet<GameObject> allowed = PlantablePieces();
                s_crops = new Dictionary<string, Crop>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Crops are plants that need cultivated ground and have at least one build
                    // resource; the first resource is taken as the seed.
                    if (plant == null || piece == null || !plant.m_needCultivatedGround ||
                        piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null ||
                        !Plantable(allowed, prefab))
                        continue;
                    // Keyed by grown prefab name. When several saplings grow into the same prefab,
                    // the first one found in m_prefabs wins.
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && !s_crops.ContainsKey(grown.name))
                            s_crops[grown.name] = new Crop
                            {
                                Sapling = prefab,
                                Seed = piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name
                            };
                }
                return s_crops;
            }
        }

        private static Dictionary<string, Crop> Trees
        {
            get
            {
                CheckPlantTable();
                if (s_trees != null || ZNetScene.instance == null)
                    return s_trees ?? new Dictionary<string, Crop>();
                HashSet<GameObject> allowed = PlantablePieces();
                s_trees = new Dictionary<string, Crop>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // The reverse of Crops: plants that do not need cultivated ground. Only grown
                    // prefabs with a TreeBase somewhere below them, inactive children included,
                    // are kept.
                    if (plant == null || piece == null || plant.m_needCultivatedGround ||
                        piece.m_resources.Length == 0 || piece.m_resources[0].m_resItem == null ||
                        !Plantable(allowed, prefab))
                        continue;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponentInChildren<TreeBase>(true) != null &&
                            !s_trees.ContainsKey(grown.name))
                            s_trees[grown.name] = new Crop
                            {
                                Sapling = prefab,
                                Seed = piece.m_resources[0].m_resItem.m_itemData.m_shared.m_name
                            };
                }
                return s_trees;
            }
        }

        private void NoteFelled(WorkTask task)
        {
            // Remember where and when the last tree came down.
            if (task != null && task.Kind == TaskKind.Fell && task.TreePrefab != null &&
                task.Target == null)
            {
                m_felledPos = task.TreePos;
                m_felledAt = Time.time;
            }
            // The felled position is recorded for any job. A replant entry is added only for
            // woodcutters, and only for trees the Trees table knows.
            if (task == null || task.Kind != TaskKind.Fell || task.TreePrefab == null ||
                task.Target != null || !HasJob(VikingJob.Woodcutter) ||
                !Trees.ContainsKey(task.TreePrefab))
                return;
            // A pending plant within 1 m of the stump already covers this spot.
            if (m_pendingPlants.Any(plant =>
                Vector3.Distance(plant.Position, task.TreePos) < 1f))
                return;
            // Replant the stump spot within twenty minutes.
            m_pendingPlants.Add(new PendingPlant
            {
                Position = task.TreePos,
                Crop = task.TreePrefab,
                Until = Time.time + 1200f
            });
        }

        private WorkTask FindReplantTask()
        {
            // Expired entries go first, so only live spots are considered.
            m_pendingPlants.RemoveAll(plant => plant.Until < Time.time);
            var skipped = TreeSkipped();
            foreach (PendingPlant plant in m_pendingPlants)
            {
                // Spots that are skipped, blocked or in a no-tree zone stay pending and are tried
                // again until their Until time passes.
                if (!Trees.TryGetValue(plant.Crop, out Crop crop) || skipped.Contains(crop.Seed) ||
                    !SpotClearForSapling(plant.Position) ||
                    SettlementZones.NoTrees(plant.Position))
                    continue;
                if (BackpackCount(crop.Seed) > 0)
                    return new WorkTask
                    {
                        Kind = TaskKind.Plant,
                        Point = plant.Position,
                        Item = plant.Crop,
                        Reach = 1.2f
                    };
                // Without seeds in the backpack, a withdraw task for five seeds is tried before
                // the next pending spot.
                WorkTask fetch = FindWithdrawTask(crop.Seed, 5);
                if (fetch != null)
                    return fetch;
            }
            return null;
        }

        private WorkTask FindFreePlantTask()
        {
            // Scatter saplings outside the settlement zone, at most every 20s.
            if (Time.time < m_freePlantAt || FarRadius <= ZoneRadius + 6f ||
                WorldGenerator.instance == null || ZoneSystem.instance == null)
                return null;
            // The 20 s throttle is set up front. Each successful return resets it to 0 so the next
            // call can search at once.
            m_freePlantAt = Time.time + 20f;
            // A spot saved last round because no path was found is used once more if it now
            // passes. Either way it is cleared here.
            WorkTask confirmed = m_freePlantCandidate;
            if (confirmed != null)
            {
                m_freePlantCandidate = null;
                // A spot kept from last round is checked again: path, seeds and zones may have changed.
                if (Reachable(confirmed.Point) &&
                    BackpackCount(Trees[confirmed.Item].Seed) > 0 &&
                    !SettlementZones.NoTrees(confirmed.Point))
                {
                    m_freePlantAt = 0f;
                    return confirmed;
                }
            }
            var crops = AllowedTrees();
            // Without any seeds, fetch some first.
            if (!crops.Any(tree => BackpackCount(tree.Value.Seed) > 0))
            {
                // Tries each distinct seed in turn and returns the first withdraw task found for
                // TreeSeedCarry seeds.
                foreach (string seed in crops.Select(tree => tree.Value.Seed).Distinct())
                {
                    WorkTask fetch = FindWithdrawTask(seed, TreeSeedCarry);
                    if (fetch != null)
                    {
                        m_freePlantAt = 0f;
                        return fetch;
                    }
                }
                return null;
            }
            float water = ZoneSystem.instance.m_waterLevel;
            // One try per sapling prefab, not per grown variant.
            foreach (KeyValuePair<string, Crop> prototype in
                crops.GroupBy(entry => entry.Value.Sapling)
                    .Select(group => group.First()))
            {
                if (BackpackCount(prototype.Value.Seed) <= 0)
                    continue;
                Plant plant = prototype.Value.Sapling.GetComponent<Plant>();
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // A random distance in the band along a random horizontal direction. Example:
                    // ZoneRadius 20 and FarRadius 40 give points 25–40 m from WorkCenter.
                    float radius = UnityEngine.Random.Range(ZoneRadius + 5f, FarRadius);
                    Vector2 rim = UnityEngine.Random.insideUnitCircle.normalized;
                    Vector3 point = WorkCenter + new Vector3(rim.x, 0f, rim.y) * radius;
                    point.y = ZoneSystem.instance.GetGroundHeight(point);
                    // Points less than 0.5 m above the water level are rejected.
                    if (point.y < water + 0.5f)
                        continue;
                    // m_biome is a biome flag mask. A zero intersection with the biome at the
                    // point means the sapling's biomes do not include it.
                    if (plant != null && (plant.m_biome &
                        WorldGenerator.instance.GetBiome(point)) == 0)
                        continue;
                    // Needs no building within 10 m, a 3 m radius free of trees, logs,
                    // destructibles and plants, and no no-tree zone.
                    if (NearBuildings(point, 10f) || !SpotClearForSapling(point, 3f) ||
                        SettlementZones.NoTrees(point))
                        continue;
                    var task = new WorkTask
                    {
                        Kind = TaskKind.Plant,
                        Point = point,
                        Item = prototype.Key,
                        Reach = 1.2f
                    };
                    if (Reachable(point))
                    {
                        m_freePlantAt = 0f;
                        return task;
                    }
                    // The first spot with no path ends this round. It is kept as the candidate and
                    // checked again after 2 s instead of sampling further.
                    m_freePlantCandidate = task;
                    m_freePlantAt = Time.time + 2f;
                    return null;
                }
            }
            return null;
        }

        // Without a pathfinder every point counts as reachable.
        private bool Reachable(Vector3 point)
        {
            return Pathfinding.instance == null ||
                Pathfinding.instance.HavePath(transform.position, point, m_ai.m_pathAgentType);
        }

        // No tree, log, destructible or plant within the radius.
        private static bool SpotClearForSapling(Vector3 point, float radius = 1.5f)
        {
            // Trigger colliders are ignored, so only solid colliders block a spot.
            foreach (Collider collider in Physics.OverlapSphere(point, radius, WorkMask,
                QueryTriggerInteraction.Ignore))
            {
                if (collider.GetComponentInParent<TreeBase>() != null ||
                    collider.GetComponentInParent<TreeLog>() != null ||
                    collider.GetComponentInParent<Destructible>() != null ||
                    collider.GetComponentInParent<Plant>() != null)
                    return false;
            }
            return true;
        }

        // Pickables whose item is named in the gatherer skip setting are left alone.
        private static bool IsGatherable(Pickable pickable)
        {
            // A null setting is treated as empty, which skips nothing.
            string skipped = Plugin.GathererSkip.Value ?? "";
            // The set is rebuilt only when the setting string changes. Example: "A, b ,," yields
            // the names A and b, matched regardless of case.
            if (s_gatherSkip == null || s_gatherSkipConfig != skipped)
            {
                s_gatherSkipConfig = skipped;
                s_gatherSkip = new HashSet<string>(
                    skipped.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0),
                    StringComparer.OrdinalIgnoreCase);
            }
            // A pickable with no item prefab is always gatherable.
            return pickable.m_itemPrefab == null || !s_gatherSkip.Contains(pickable.m_itemPrefab.name);
        }

        private WorkTask FindPickTask(bool crops)
        {
            // Crop mode searches the farm radius; otherwise the work zone is searched. The
            // equality test against Crops keeps crop picking and wild gathering apart.
            IEnumerable<Pickable> pool = crops
                ? FindInRadius<Pickable>(WorkCenter, FarmReach())
                : FindInZone<Pickable>();
            Pickable pick = Nearest(pool.Where(pickable => pickable.CanBePicked() &&
                Crops.ContainsKey(Utils.GetPrefabName(pickable.gameObject)) == crops &&
                (crops || IsGatherable(pickable)) &&
                HasResourceLimitRoom(pickable)));
            return pick != null
                ? new WorkTask { Kind = TaskKind.Pick, Target = pick, Point = pick.transform.position, Reach = 2f }
                : null;
        }

        private bool HasResourceLimitRoom(Pickable pickable)
        {
            ItemDrop item = pickable != null && pickable.m_itemPrefab != null
                ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            // Pickables without an ItemDrop have no limit to hit.
            return item == null || !SettlementResourceLimits.IsAtLimit(this, item.m_itemData);
        }

        // Honey level read straight from the hive's ZDO; 0 without a valid one.
        private static int HoneyLevel(Beehive hive)
        {
            ZNetView view = hive == null ? null : hive.GetComponent<ZNetView>();
            // Returns 0 for a null hive, a missing ZNetView or an invalid ZDO, so such hives never
            // count as full.
            return view == null || !view.IsValid() ? 0 : view.GetZDO().GetInt(ZDOVars.s_level, 0);
        }

        private WorkTask FindHoneyTask()
        {
            IEnumerable<Beehive> found = FindInZone<Beehive>();
            // With a home, hives within 15 m of it are added, and Distinct removes hives found by
            // both searches.
            if (HasHome())
                found = found.Concat(AreaScan.Components<Beehive>(HomePosition, 15f,
                    WorkMask, QueryTriggerInteraction.UseGlobal)).Distinct();
            // Only hives whose honey has reached m_maxHoney and whose position passes the
            // private-area access check are candidates.
            Beehive hive = Nearest(found.Where(candidate => HoneyLevel(candidate) >= candidate.m_maxHoney &&
                PrivateArea.CheckAccess(candidate.transform.position, 0f, false, false)));
            return hive != null
                ? new WorkTask { Kind = TaskKind.Honey, Target = hive, Point = hive.transform.position, Reach = 2.2f }
                : null;
        }

        private WorkTask FindPlantTask()
        {
            m_pendingPlants.RemoveAll(plant => plant.Until < Time.time);
            // Holds the first seed that could neither be found in the backpack nor fetched, for
            // the report below.
            string blockedSeed = null;
            // Drop pending crops whose seed he is set to skip.
            var skipped = FarmSkipped();
            m_pendingPlants.RemoveAll(plant => Crops.TryGetValue(plant.Crop, out Crop skippedCrop) &&
                skipped.Contains(skippedCrop.Seed));
            // Drop pending crops that no longer match the crop zone they lie in.
            m_pendingPlants.RemoveAll(plant => Crops.TryGetValue(plant.Crop, out Crop planted) &&
                SettlementZones.CropSeedAt(plant.Position) is string zoneSeed && zoneSeed != planted.Seed);
            foreach (PendingPlant plant in m_pendingPlants)
            {
                if (!Crops.TryGetValue(plant.Crop, out Crop crop))
                    continue;
                if (BackpackCount(crop.Seed) > 0)
                    return new WorkTask
                    {
                        Kind = TaskKind.Plant,
                        Point = plant.Position,
                        Item = plant.Crop,
                        Reach = 1.2f
                    };
                // Fetches up to ten seeds. If that fails, the loop moves on to the next pending
                // crop.
                WorkTask fetch = FindWithdrawTask(crop.Seed, 10);
                if (fetch != null)
                    return fetch;
                blockedSeed = blockedSeed ?? crop.Seed;
            }
            if (blockedSeed != null)
            {
                m_workProblem = "$vnpc_problem_no_seeds " + blockedSeed;
                // The problem text is set on every failing call, but the spoken line is broadcast
                // at most once every 300 s.
                if (Time.time >= m_noSeedsSayAt)
                {
                    m_noSeedsSayAt = Time.time + 300f;
                    m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                        "$vnpc_say_no_seeds " + blockedSeed + ".");
                }
            }
            return null;
        }

        private void UpdatePendingPlantsStore()
        {
            if (!m_pendingLoaded)
            {
                // Loading happens once per component. Loaded entries are merged with any already
                // in memory rather than replacing them.
                m_pendingLoaded = true;
                // Entries are separated by ';', and each holds crop|x|y|z|expiry ticks. An empty
                // string gives one empty entry, which fails the five-field check.
                foreach (string entry in Zdo.GetString(PendingPlantsKey, "").Split(';'))
                {
                    string[] bits = entry.Split('|');
                    if (bits.Length == 5 &&
                        float.TryParse(bits[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(bits[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float y) &&
                        float.TryParse(bits[3], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float z) &&
                        long.TryParse(bits[4], out long saveTicks) && saveTicks > Now)
                    {
                        // Expiry is stored as absolute server ticks.
                        Vector3 position = new Vector3(x, y, z);
                        if (!m_pendingPlants.Any(plant =>
                            plant.Crop == bits[0] && Vector3.Distance(plant.Position, position) < 0.5f))
                            m_pendingPlants.Add(new PendingPlant
                            {
                                Crop = bits[0],
                                Position = position,
                                Until = Time.time + (float)TimeSpan.FromTicks(
                                    saveTicks - Now).TotalSeconds
                            });
                    }
                }
            }
            // Saving is throttled to once every five seconds.
            if (Time.time < m_pendingSaveAt)
                return;
            m_pendingSaveAt = Time.time + 5f;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Only unexpired entries are written, with coordinates at two decimals in invariant
            // culture and expiry as absolute ticks from Now.
            string joined = string.Join(";", m_pendingPlants.Where(plant => plant.Until > Time.time)
                .Select(plant => $"{plant.Crop}|{plant.Position.x.ToString("0.00", inv)}" +
                    $"|{plant.Position.y.ToString("0.00", inv)}" +
                    $"|{plant.Position.z.ToString("0.00", inv)}" +
                    $"|{Now + TimeSpan.FromSeconds(plant.Until - Time.time).Ticks}"));
            // The ZDO is written only when the text differs from the last saved value.
            if (joined != m_pendingSaved)
            {
                m_pendingSaved = joined;
                Zdo.Set(PendingPlantsKey, joined);
            }
        }

    }
}
