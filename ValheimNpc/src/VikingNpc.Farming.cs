/*
 * Lets a farmer NPC sow crops on tilled ground and lets an NPC clear trees, rocks or pieces around
 * a chosen point. Sowing is driven by repeated calls to FindTilledPlantTask. Each search reads
 * seed counts from the backpack and nearby chests, walks tilled cells from nearest to farthest,
 * tests offsets with CanSowAt and picks a crop with PickCropFor. It returns a plant task, a
 * chest-withdraw task, or null plus a stored problem. Field work starts in StartField, which saves
 * kind, centre and radius in the ZDO; UpdateFieldWork reads them back, keeps taking the next
 * target from FindFieldTask, and calls FinishField when the radius is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Семена деревьев и имя префаба того, что остаётся от саженца, по алфавиту на языке игры.
        /// </summary>
        internal static List<(string seed, string prototype)> TreeSeeds()
        {
            // Builds the list from the sapling's Piece: the first build resource gives the
            // prototype name. Trees without a sapling, a Piece or any resources are left out.
            List<(string, string)> entries = new List<(string, string)>();
            foreach (Crop tree in Trees.Values)
            {
                Piece piece = tree.Sapling != null ? tree.Sapling.GetComponent<Piece>() : null;
                ItemDrop produce = piece != null && piece.m_resources.Length != 0 ? piece.m_resources[0].m_resItem : null;
                // If several trees share a seed, only the first one seen is kept. The linear Any
                // check is enough for the small crop tables.
                if (produce != null && !entries.Any(entry => entry.Item1 == tree.Seed))
                {
                    entries.Add((tree.Seed, produce.gameObject.name));
                }
            }
            // Sorts by the localized seed name with a case-insensitive current-culture compare, so
            // the order follows the game language, not the raw tokens.
            return entries.OrderBy(entry => Localization.instance.Localize(entry.Item1), StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Семена грядочных культур и имя префаба первого ресурса их посадки, по алфавиту на языке игры.
        /// </summary>
        internal static List<(string seed, string prototype)> FarmSeeds()
        {
            // Works the same way as TreeSeeds, but over Crops instead of Trees.
            List<(string, string)> entries = new List<(string, string)>();
            foreach (Crop crop in Crops.Values)
            {
                Piece piece = crop.Sapling != null ? crop.Sapling.GetComponent<Piece>() : null;
                ItemDrop produce = piece != null && piece.m_resources.Length != 0 ? piece.m_resources[0].m_resItem : null;
                if (produce != null && !entries.Any(entry => entry.Item1 == crop.Seed))
                {
                    entries.Add((crop.Seed, produce.gameObject.name));
                }
            }
            return entries.OrderBy(entry => Localization.instance.Localize(entry.Item1), StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Подпись семени: «семя → урожай», если урожай называется иначе, чем само семя.</summary>
        internal static string FarmSeedCaption(string seed)
        {
            // Crops is keyed by the prefab that carries the Pickable, so the key can be looked up
            // in ZNetScene. While the scene is missing, every entry is skipped and the plain seed
            // comes back.
            foreach (KeyValuePair<string, Crop> entry in Crops)
            {
                if (entry.Value.Seed != seed || ZNetScene.instance == null)
                {
                    continue;
                }
                // Any missing link in this chain gives null, and that entry is skipped. When
                // several crops share the seed, the first one whose produce name differs from the
                // seed decides the caption.
                string produce = ZNetScene.instance.GetPrefab(entry.Key)?.GetComponent<Pickable>()?.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(produce) && produce != seed)
                {
                    return $"{seed} → {produce}";
                }
            }
            return seed;
        }

        /// <summary>Какие семена есть в сумке и в доступных сундуках; заодно запоминает, если нужные лежат только в недоступном сундуке.</summary>
        private Dictionary<string, (int packed, int chests)> AvailableCropSeeds()
        {
            // Returns (backpack count, usable chest count) per seed. A seed is listed only if at
            // least one of the two counts is above zero.
            Dictionary<string, (int packed, int chests)> available = new Dictionary<string, (int packed, int chests)>();
            // The list is cleared and then passed to ChestsAround. It is read further down to find
            // seeds lying in chests the NPC cannot reach.
            s_unreachableChests.Clear();
            List<Container> chests = ChestsAround(out bool exact, s_unreachableChests);
            // Reset on every call, so an out-of-reach message from an earlier search never
            // outlives the chests it described.
            m_seedsOutOfReach = null;
            HashSet<string> skip = FarmSkipped();
            // Distinct is needed because several crops can share one seed item; otherwise the same
            // seed would be counted twice.
            foreach (string seed in Crops.Values.Select(crop => crop.Seed).Distinct())
            {
                if (skip.Contains(seed)) { continue; }
                int packed = BackpackCount(seed);
                int stowed = chests.Sum(chest => chest.GetInventory().CountItems(seed));
                // Seeds whose name lacks "seed" (case-sensitive) keep a reserve in the chests. For
                // example, 12 in chests with a reserve of 10 leaves 2, and 5 leaves 0. The
                // backpack count is never reduced.
                if (!seed.Contains("seed"))
                {
                    stowed = Mathf.Max(0, stowed - Plugin.FarmSeedReserve.Value);
                }
                if (packed > 0 || stowed > 0)
                {
                    available[seed] = (packed, stowed);
                    continue;
                }
                // Only the first unavailable seed found in an unreachable chest is recorded.
                if (m_seedsOutOfReach != null) { continue; }
                // The null check skips chests destroyed since they were listed.
                Container near = s_unreachableChests.FirstOrDefault(chest => chest != null && chest.GetInventory().CountItems(seed) > 0);
                if (near != null)
                {
                    Vector3 p = near.transform.position;
                    // The position is shown as whole x and z with y to one decimal. NoTilledSeeds
                    // later reports this text.
                    m_seedsOutOfReach = $"{seed} в сундуке у ({p.x:0}, {p.y:0.0}, {p.z:0})";
                }
            }
            return available;
        }

        /// <summary>
        /// Ищет свободное место на вскопанной земле и то, что там посеять. Если семян в сумке нет,
        /// идёт за ними к сундуку.
        /// </summary>
        private WorkTask FindTilledPlantTask()
        {
            // While the next search is not yet due, the last problem is shown again, so the status
            // does not blink off between searches.
            if (Time.time < m_tilledSearchAt)
            {
                if (m_tilledProblem != null)
                {
                    m_workProblem = m_tilledProblem;
                }
                return null;
            }
            // Without a result, the next search is five seconds away. Every path that yields a
            // task sets this to zero so the next call searches again at once.
            m_tilledSearchAt = Time.time + 5f;
            m_tilledProblem = null;
            List<Vector3> cells = TilledCells();
            // With no tilled ground there is nothing to report, so no problem is set.
            if (cells.Count == 0)
            {
                return null;
            }
            Dictionary<string, (int packed, int chests)> seeds = AvailableCropSeeds();
            // ToList copies the expired entries first, because removing keys from a dictionary
            // while enumerating it would throw.
            foreach (KeyValuePair<Vector3Int, float> entry in m_badSowSpots.Where(pair => pair.Value < Time.time).ToList())
            {
                m_badSowSpots.Remove(entry.Key);
            }
            // Meadows is used when no world generator exists. The biome comes from WorkCenter, not
            // from each sowing point.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(WorkCenter) : Heightmap.Biome.Meadows;
            int checks = 0;
            bool freeSpot = false;
            // Nearest cells come first, so the farmer works outward from where it stands.
            foreach (Vector3 cell in cells.OrderBy(cell => Utils.DistanceXZ(cell, transform.position)))
            {
                foreach (Vector2 offset in s_sowOffsets)
                {
                    Vector3 point = cell + new Vector3(offset.x, 0f, offset.y);
                    // The key rounds to a quarter-metre grid in XZ. For example, x = 10.13 gives
                    // 40.52, which rounds to 41. Height is ignored, so one key covers the whole
                    // column.
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(point.x * 4f), 0, Mathf.RoundToInt(point.z * 4f));
                    if (m_badSowSpots.ContainsKey(key))
                    {
                        continue;
                    }
                    // Only spots not already marked bad count toward the per-search limit.
                    if (++checks > SpotChecksPerSearch)
                    {
                        if (!freeSpot)
                        {
                            // Проверок на этот раз хватит: поиск продолжится со следующего кадра.
                            m_tilledSearchAt = 0f;
                            m_searchUnfinished = true;
                            return null;
                        }
                        // A free spot was found but nothing was sown in this batch, so the seed
                        // problem is reported.
                        return NoTilledSeeds(freeSpot);
                    }
                    // The point is dropped to ground height before testing, so the 0.4 m height
                    // check in CanSowAt applies to the ground itself.
                    point.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y;
                    if (!CanSowAt(point, 0.5f))
                    {
                        // Spots that fail the basic 0.5 m test are skipped for 90 seconds.
                        m_badSowSpots[key] = Time.time + 90f;
                        continue;
                    }
                    freeSpot = true;
                    // One free spot is enough to know the problem is seeds, not space.
                    if (seeds.Count == 0)
                    {
                        return NoTilledSeeds(freeSpot);
                    }
                    string crop = PickCropFor(point, seeds, biome);
                    // A crop with a larger growth radius may not fit where 0.5 m did. Such a spot
                    // is not marked bad, because a different crop might still fit.
                    if (crop == null || !CanSowAt(point, GrowRadius(crop)))
                    {
                        continue;
                    }
                    string want = Crops[crop].Seed;
                    // Logs at most once every 30 seconds.
                    if (Time.time >= m_sowLogAt)
                    {
                        m_sowLogAt = Time.time + 30f;
                        Plugin.Log.LogInfo($"Фермер {GetDisplayName()}: сеет {crop} на вскопанном у ({point.x:0.0}, {point.z:0.0}), семена {want}: в сумке {seeds[want].packed}, в сундуках {seeds[want].chests}");
                    }
                    // Seeds are in the backpack, so the farmer plants right away within 1.2 m
                    // reach. The crop key is stored as Item.
                    if (seeds[want].packed > 0)
                    {
                        m_tilledSearchAt = 0f;
                        return new WorkTask { Kind = TaskKind.Plant, Point = point, Item = crop, Reach = 1.2f };
                    }
                    // Семян в сумке нет – сначала за ними к сундуку.
                    WorkTask withdraw = FindWithdrawTask(want, FarmerSeedCarry);
                    if (withdraw != null)
                    {
                        m_tilledSearchAt = 0f;
                        return withdraw;
                    }
                }
            }
            // The loop ended without a task, so the seed problem or the no-space log is handled
            // here.
            LogNoFreeSpot(checks, cells.Count, freeSpot);
            return NoTilledSeeds(freeSpot);
        }

        /// <summary>
        /// Passes only cultivated, uncovered, dry, marker-approved ground with no collider inside
        /// the growth sphere.
        /// </summary>
        private static bool CanSowAt(Vector3 point, float growRadius)
        {
            // The layer mask is built once and cached. Zero marks it as not yet built.
            if (s_growSpaceMask == 0)
            {
                s_growSpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            Heightmap heightmap = Heightmap.FindHeightmap(point);
            if (heightmap == null || !heightmap.IsCultivated(point) || UnderRoof(point))
            {
                return false;
            }
            // Не у самой воды и не там, где точка заметно выше или ниже земли.
            if (ZoneSystem.instance != null)
            {
                float ground = ZoneSystem.instance.GetGroundHeight(point);
                // Ground less than 0.2 m above the water is rejected; for example, water at 30 and
                // ground at 30.1 fails. So does a point more than 0.4 m from the ground.
                if (ground < ZoneSystem.instance.m_waterLevel + 0.2f || Mathf.Abs(point.y - ground) > 0.4f)
                {
                    return false;
                }
            }
            // Над точкой постройка – не сеем.
            if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit roof, 3f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore) && roof.point.y > point.y + 0.15f)
            {
                return false;
            }
            if (!FieldMarkers.Allows(point))
            {
                return false;
            }
            // The sphere is lifted 0.1 m so the ground itself is not hit. Triggers are ignored.
            return !Physics.CheckSphere(point + Vector3.up * 0.1f, growRadius, s_growSpaceMask, QueryTriggerInteraction.Ignore);
        }

        private static float GrowRadius(string crop)
        {
            // A plant's own radius is used, but never less than 0.5 m; for example, 0.3 becomes
            // 0.5. Without a Plant component the radius is 0.5.
            Plant plant = Crops[crop].Sapling.GetComponent<Plant>();
            return plant != null ? Mathf.Max(0.5f, plant.m_growRadius) : 0.5f;
        }

        /// <summary>
        /// Что сеять в точке: культуру зоны поселения, иначе ту же, что растёт ближе всех рядом, иначе лучшую
        /// из тех, на которые есть семена.
        /// </summary>
        private string PickCropFor(Vector3 point, Dictionary<string, (int packed, int chests)> seeds, Heightmap.Biome biome)
        {
            // Рядом уже растёт известная культура – сеем её же.
            string neighbour = null;
            // Starting at 2.5 m, the search radius, means only plants strictly closer in XZ can
            // become the neighbour.
            float nearest = 2.5f;
            foreach (Collider collider in Physics.OverlapSphere(point, 2.5f, s_growSpaceMask, QueryTriggerInteraction.Ignore))
            {
                // Both growing plants and ripe Pickables count. Each can resolve to a crop key.
                Component plant = (Component)collider.GetComponentInParent<Plant>() ?? collider.GetComponentInParent<Pickable>();
                if (plant == null)
                {
                    continue;
                }
                string prefabName = Utils.GetPrefabName(plant.gameObject);
                // The prefab name can match either a Crops key (the Pickable) or a sapling name.
                // No match gives a null key.
                string crop = Crops.FirstOrDefault(entry => entry.Key == prefabName || entry.Value.Sapling.name == prefabName).Key;
                float distance = Utils.DistanceXZ(plant.transform.position, point);
                if (crop != null && distance < nearest)
                {
                    nearest = distance;
                    neighbour = crop;
                }
            }
            string zoneSeed = SettlementZones.CropSeedAt(point);
            // A zone crop overrides everything else. If the zone's seed is not available, the
            // result is null; this does not fall back to the neighbour.
            if (zoneSeed != null)
            {
                return Crops.Keys.Where(crop => Crops[crop].Seed == zoneSeed).FirstOrDefault(crop => seeds.ContainsKey(Crops[crop].Seed));
            }
            if (neighbour != null && seeds.ContainsKey(Crops[neighbour].Seed))
            {
                return neighbour;
            }
            // Fallback order: seeds whose name contains "seed" first, then growth multiplier times
            // CropFitness, then SettlementFitness for the biome.
            return Crops.Keys
                .Where(crop => seeds.ContainsKey(Crops[crop].Seed))
                .OrderByDescending(crop => Crops[crop].Seed.Contains("seed"))
                .ThenByDescending(crop => Plugin.TreeGrowthMultiplier.Value * CropFitness(crop))
                .ThenByDescending(crop => SettlementFitness(crop, biome))
                .FirstOrDefault();
        }

        /// <summary>
        /// Если свободного места на вскопанном не нашлось, пишет в консоль, сколько проверено. Не чаще раза в минуту.
        /// </summary>
        private void LogNoFreeSpot(int checks, int cells, bool freeSpot)
        {
            // Logs only when not a single free spot was seen, and at most once a minute. The timer
            // is shared with NoTilledSeeds.
            if (freeSpot || Time.time < m_noSpotLogAt)
            {
                return;
            }
            m_noSpotLogAt = Time.time + 60f;
            Plugin.Log.LogInfo($"Фермер {GetDisplayName()}: на вскопанном свободного места не нашлось — проверено {checks}, пропущено занятых {m_badSowSpots.Count}, клеток {cells}");
        }

        /// <summary>
        /// Место есть, а сеять нечем: запоминает причину, при необходимости сообщает о ней и откладывает
        /// следующий поиск.
        /// </summary>
        private WorkTask NoTilledSeeds(bool freeSpot)
        {
            // Without a free spot, no problem is set and null is returned.
            if (!freeSpot)
            {
                return null;
            }
            if (m_seedsOutOfReach != null)
            {
                // Семена есть, но в сундуке, до которого не дойти.
                m_workProblem = "$vnpc_problem_chest_unreachable";
                // Saved so the throttled calls in FindTilledPlantTask keep showing it until the
                // next search.
                m_tilledProblem = m_workProblem;
                if (Time.time >= m_noSpotLogAt)
                {
                    m_noSpotLogAt = Time.time + 60f;
                    Plugin.Log.LogInfo($"Фермер {GetDisplayName()}: есть где сеять, но семена ({m_seedsOutOfReach}) — там, куда он недавно не дошёл");
                }
                // An out-of-reach chest is retried after 10 seconds. Missing seeds wait 20
                // seconds, and the NPC says so at most every 300 seconds.
                m_tilledSearchAt = Time.time + 10f;
                return null;
            }
            m_workProblem = "$vnpc_problem_no_seeds_tilled";
            m_tilledProblem = m_workProblem;
            if (Time.time >= m_noTilledSeedsSayAt)
            {
                m_noTilledSeedsSayAt = Time.time + 300f;
                Say("$vnpc_say_no_seeds_tilled");
            }
            m_tilledSearchAt = Time.time + 20f;
            return null;
        }

        /// <summary>Место, где посеять не вышло, минуту не проверяется.</summary>
        private void ForgetSowSpot(Vector3 point)
        {
            // Uses the same quarter-metre key as FindTilledPlantTask, so such spots are skipped
            // there. It lasts 60 seconds, against 90 for spots that fail CanSowAt.
            m_badSowSpots[new Vector3Int(Mathf.RoundToInt(point.x * 4f), 0, Mathf.RoundToInt(point.z * 4f))] = Time.time + 60f;
        }

        /// <summary>
        /// Read from the ZDO, so the flag is shared over the network. It is false while the view is
        /// invalid.
        /// </summary>
        public bool IsMimicking() =>
            m_nview.IsValid() && Zdo.GetBool(MimicKey);

        /// <summary>
        /// The field kind is stored in the ZDO as an int. The view being invalid reads as None.
        /// </summary>
        private FieldKind CurrentField =>
            m_nview.IsValid() ? (FieldKind)Zdo.GetInt(FieldKindKey) : FieldKind.None;

        internal bool IsFieldWorking() => CurrentField != FieldKind.None;

        private string FieldStatusToken()
        {
            switch (CurrentField)
            {
                case FieldKind.Chop: return "$vnpc_status_chopping";
                case FieldKind.Break: return "$vnpc_status_breaking";
                // Mimic shows the helping status only while a task is running. Otherwise there is
                // no field status.
                case FieldKind.Mimic: return m_task != null ? "$vnpc_status_helping" : null;
                default: return null;
            }
        }

        /// <summary>
        /// Запускает работу вокруг выбранной точки: «порубить» или «разобрать». Для «разобрать» нужен объект,
        /// на который указал хозяин; постройки самого хозяина не трогаются.
        /// </summary>
        private string StartField(FieldKind kind, Vector3 point, ZDOID targetId)
        {
            // The target is looked up whatever the kind, so a Chop aimed at the owner's own piece
            // is refused as well.
            MonoBehaviour named = FindBreakable(targetId);
            if (kind == FieldKind.Break && named == null)
            {
                return "$vnpc_reply_break_nothing";
            }
            if (named != null && IsPieceOf(named, GetOwnerId()))
            {
                return "$vnpc_reply_break_yours";
            }
            // If the player pointed more than 6 m away from the target, work centres on the
            // target; for example, a point 10 m off moves the centre onto the object.
            Vector3 center = named != null && Vector3.Distance(point, named.transform.position) > 6f
                ? named.transform.position : point;
            // Chop uses ChopRadius. Break uses BreakWoodRadius for wood targets and BreakRadius
            // otherwise.
            float radius = kind == FieldKind.Chop ? ChopRadius : IsWood(named) ? BreakWoodRadius : BreakRadius;
            // Cleared first so any reason left by FindFieldTask belongs to this attempt only.
            m_workProblem = null;
            WorkTask task = FindFieldTask(kind, center, radius, named);
            if (task == null)
            {
                return m_workProblem ?? (kind == FieldKind.Chop ? "$vnpc_reply_chop_nothing" : "$vnpc_reply_break_nothing");
            }
            // Kind, centre and radius go into the ZDO, and UpdateFieldWork reads them back on
            // later frames. They are written only once a first task exists.
            Zdo.Set(FieldKindKey, (int)kind);
            Zdo.Set(FieldCenterKey, center);
            Zdo.Set(FieldRadiusKey, radius);
            HoldAt(VikingMode.Stay, center);
            task.StartedAt = Time.time;
            m_task = task;
            return kind == FieldKind.Chop ? "$vnpc_reply_chop" : "$vnpc_reply_break";
        }

        private void ClearField()
        {
            // Writes only when a field is active, avoiding a needless ZDO write.
            if (CurrentField != FieldKind.None)
            {
                Zdo.Set(FieldKindKey, (int)FieldKind.None);
            }
        }

        /// <summary>
        /// Продолжает работу вокруг точки и, когда в радиусе больше нечего делать, завершает её.
        /// </summary>
        private void UpdateFieldWork()
        {
            FieldKind kind = CurrentField;
            // Nothing happens without a field or while downed; the field stays saved.
            if (kind == FieldKind.None || IsDowned())
            {
                return;
            }
            // A combat target pauses field work. The field stays active and resumes after the
            // fight.
            if (m_ai.GetTargetCreature() != null)
            {
                if (m_task != null)
                {
                    StopWork();
                }
                return;
            }
            if (m_lootTarget != null)
            {
                return;
            }
            // A hit target is given 40 seconds. After that it is blacklisted and dropped so the
            // next one is chosen; until then the right tool is kept in hand.
            if (m_task != null && m_task.Target != null)
            {
                if (Time.time - m_task.StartedAt > 40f)
                {
                    Blacklist(m_task.Target);
                    m_task = null;
                }
                else
                {
                    if (m_task.Tool != null)
                    {
                        EnsureTool(m_task.Tool);
                    }
                    return;
                }
            }
            // Reached when there is no task or its target is gone. Clearing the problem lets
            // FinishField report the latest reason.
            m_task = null;
            m_workProblem = null;
            // Falls back to the NPC's own position and a 4 m radius if the ZDO lacks the keys.
            WorkTask next = FindFieldTask(kind, Zdo.GetVec3(FieldCenterKey, transform.position), Zdo.GetFloat(FieldRadiusKey, 4f));
            if (next != null)
            {
                next.StartedAt = Time.time;
                m_task = next;
                return;
            }
            FinishField(kind);
        }

        private void FinishField(FieldKind kind)
        {
            // Mimic fields end here without changing mode. Other kinds return the NPC to following
            // its owner.
            ClearField();
            RemoveWorkTool(true);
            if (kind == FieldKind.Mimic)
            {
                return;
            }
            Player owner = Player.GetPlayer(GetOwnerId());
            Zdo.Set(ModeKey, (int)VikingMode.Follow);
            Zdo.Set(FollowKey, Zdo.GetString(OwnerNameKey));
            m_ai.ResetPatrolPoint();
            // The owner may not be loaded, in which case the follow target is null; the follow
            // name still holds the owner's name.
            m_ai.SetFollowTarget(owner != null ? owner.gameObject : null);
            RefreshCache();
            // Reports the reason the last search stopped, or a plain done message.
            MessageOwner(m_workProblem ?? "$vnpc_reply_field_done");
        }

        /// <summary>
        /// Из всех разбираемых объектов в сфере берёт ближайший, для которого в сумке есть подходящий
        /// инструмент; <paramref name="preferred"/> идёт первым. Если подходящего нет, причина остаётся в
        /// <see cref="m_workProblem"/>.
        /// </summary>
        private WorkTask FindFieldTask(FieldKind kind, Vector3 center, float radius, MonoBehaviour preferred = null)
        {
            if (kind == FieldKind.Chop)
            {
                // Chopping is handed to FindHitTask. The preferred target applies only to
                // breaking.
                return FindHitTask(true, center, radius);
            }
            // One entry per object, keeping its nearest collider, because an object can have
            // several colliders in the sphere.
            Dictionary<MonoBehaviour, (Collider collider, float distance)> breakables = new Dictionary<MonoBehaviour, (Collider, float)>();
            foreach (Collider collider in Physics.OverlapSphere(center, radius, WorkMask))
            {
                // Skips triggers, objects that are not breakable types, blacklisted ones and the
                // owner's own pieces.
                if (collider.isTrigger || !(collider.GetComponentInParent<IDestructible>() is MonoBehaviour behaviour) ||
                    !IsBreakableType(behaviour) || IsBlacklisted(behaviour) || IsPieceOf(behaviour, GetOwnerId()))
                {
                    continue;
                }
                // Distance is measured from the closest point on the bounds, so a large rock near
                // the edge still ranks by its near side.
                float distance = Vector3.Distance(collider.ClosestPointOnBounds(center), center);
                if (!breakables.TryGetValue(behaviour, out (Collider collider, float distance) current)
                    || distance < current.distance)
                {
                    breakables[behaviour] = (collider, distance);
                }
            }
            string lastProblem = null;
            foreach (KeyValuePair<MonoBehaviour, (Collider collider, float distance)> entry in breakables
                         .OrderBy(entry => entry.Key == preferred ? -1f : entry.Value.distance))
            {
                ItemDrop.ItemData tool = ToolFor(entry.Key, out string problem);
                if (tool == null)
                {
                    // Keeps the first reason met; a later target's reason never replaces it.
                    lastProblem = lastProblem ?? problem;
                    continue;
                }
                bool hasStand = false;
                Vector3 stand = Vector3.zero;
                if (entry.Key is TreeBase tree)
                {
                    // For trees, plans a place to stand clear of the fall.
                    PlanFall(tree, out hasStand, out stand);
                }
                EnsureTool(tool);
                // The first target with a usable tool becomes the task. Trees get 2.3 m reach,
                // everything else 1.5 m.
                return new WorkTask
                {
                    Kind = TaskKind.Hit,
                    Target = entry.Key,
                    Collider = entry.Value.collider,
                    Reach = entry.Key is TreeBase ? 2.3f : 1.5f,
                    HasStand = hasStand,
                    Stand = stand,
                    Tool = tool
                };
            }
            // If nothing was breakable, this clears the problem to null. Otherwise it holds the
            // first reason seen.
            m_workProblem = lastProblem;
            return null;
        }

        /// <summary>
        /// Инструмент из сумки для этой цели: топор для дерева, кирка для камня, для построек – по материалу,
        /// иначе лучшее оружие ближнего боя. Если подходящего нет, в <paramref name="problem"/> причина.
        /// </summary>
        private ItemDrop.ItemData ToolFor(MonoBehaviour target, out string problem)
        {
            problem = null;
            if (IsWood(target))
            {
                ItemDrop.ItemData axe = BestAxe();
                // Wood needs an axe of at least the target's tier. No weapon is used instead, so a
                // weak axe returns null with a reason.
                problem = axe == null ? "$vnpc_problem_no_axe" : axe.m_shared.m_toolTier < MinToolTier(target, true) ? "$vnpc_problem_weak_tool" : null;
                return problem == null ? axe : null;
            }
            if (IsRock(target))
            {
                ItemDrop.ItemData pickaxe = BestPickaxe();
                problem = pickaxe == null ? "$vnpc_problem_no_pickaxe" : pickaxe.m_shared.m_toolTier < MinToolTier(target, false) ? "$vnpc_problem_weak_tool" : null;
                return problem == null ? pickaxe : null;
            }
            // For a WearNTear piece, stone, marble, ashstone and ancient materials take a pickaxe;
            // others take an axe. If that tool is missing, a melee weapon is used instead.
            if (target is WearNTear piece)
            {
                // Каменные постройки – киркой, остальные – топором.
                ItemDrop.ItemData tool = piece.m_materialType == WearNTear.MaterialType.Stone
                    || piece.m_materialType == WearNTear.MaterialType.Marble
                    || piece.m_materialType == WearNTear.MaterialType.Ashstone
                    || piece.m_materialType == WearNTear.MaterialType.Ancient
                    ? BestPickaxe() : BestAxe();
                if (tool != null)
                {
                    return tool;
                }
            }
            // Fallback: the melee, non-torch weapon with the highest total damage.
            ItemDrop.ItemData weapon = BestTool(item => item.IsWeapon() && !IsRangedOrMagic(item)
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch,
                item => item.m_shared.m_damages.GetTotalDamage());
            problem = weapon == null ? "$vnpc_problem_no_weapon" : null;
            return weapon;
        }

        /// <summary>Лучший топор: сначала по уровню инструмента, потом по рубящему урону.</summary>
        private ItemDrop.ItemData BestAxe() => BestTool(item =>
            item.m_shared.m_damages.m_chop > 0f && (item.m_shared.m_skillType == Skills.SkillType.Axes || item.m_shared.m_skillType == Skills.SkillType.WoodCutting),
            item => item.m_shared.m_toolTier * 1000 + item.m_shared.m_damages.m_chop);

        /// <summary>Лучшая кирка: сначала по уровню инструмента, потом по урону киркой.</summary>
        private ItemDrop.ItemData BestPickaxe() => BestTool(item =>
            item.m_shared.m_damages.m_pickaxe > 0f,
            item => item.m_shared.m_toolTier * 1000 + item.m_shared.m_damages.m_pickaxe);

        /// <summary>
        /// Bows, crossbows and both magic skills are excluded when a melee weapon is needed.
        /// </summary>
        private static bool IsRangedOrMagic(ItemDrop.ItemData item)
        {
            Skills.SkillType skill = item.m_shared.m_skillType;
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows
                || skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        private static bool IsBreakableType(MonoBehaviour target) =>
            target is TreeBase || target is TreeLog || target is MineRock || target is MineRock5
            || target is Destructible || target is WearNTear;

        /// <summary>
        /// Дерево, бревно или <c>Destructible</c>, в имени которого есть «stub» (пень).
        /// </summary>
        private static bool IsWood(MonoBehaviour target) =>
            target is TreeBase || target is TreeLog
            || (target is Destructible && target.gameObject.name.ToLowerInvariant().Contains("stub"));

        private static bool IsRock(MonoBehaviour target) =>
            target is MineRock || target is MineRock5
            || (target is Destructible && target.gameObject.name.ToLowerInvariant().Contains("rock"));

        /// <summary>
        /// <c>true</c> – этот объект поставил сам игрок <paramref name="playerId"/>.
        /// </summary>
        internal static bool IsPieceOf(MonoBehaviour target, long playerId)
        {
            Piece piece = target != null ? target.GetComponent<Piece>() : null;
            // Player id 0 never matches, so an unknown owner protects nothing.
            return piece != null && playerId != 0L && piece.GetCreator() == playerId;
        }

        /// <summary>
        /// Разбираемый объект по его id или <c>null</c>.
        /// </summary>
        private static MonoBehaviour FindBreakable(ZDOID id)
        {
            // An empty id, no scene, an unloaded instance or a non-breakable component all give
            // null.
            GameObject instance = id != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            MonoBehaviour behaviour = instance != null ? instance.GetComponent<IDestructible>() as MonoBehaviour : null;
            return behaviour != null && IsBreakableType(behaviour) ? behaviour : null;
        }
    }
}
