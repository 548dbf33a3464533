/*
 * Finds and builds the NPC's work tasks around stations and chests: feeding fuel and ore to
 * smelters, fireplaces and cooking stations, repairing damaged pieces, depositing backpack goods
 * and withdrawing supplies. FindStokerTask gathers every open need in the zone, then prefers one
 * the backpack can already cover, then a withdraw from a chest, and otherwise records why nothing
 * could be done. Deposits are decided by NeedsDeposit and carried out by FindDepositTask, and
 * m_depositing stays set across calls until the backpack holds nothing to deposit or no target is
 * found. Chest choice runs through ChestsAround, OnlyMyJobChests, ChestFor, ChestSuits and
 * ItemKind. The static buffers s_stationPieces and s_unreachableChests are cleared before each
 * use, and SilentChests.Depth is raised around chest searches and lowered again in finally blocks.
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
        /// With millsOnly set, only smelters that pass IsMill are considered and fireplaces and
        /// cooking stations are skipped. Each need records a station, an item name and a count; the
        /// first usable need becomes the task. Returns null both when nothing is wanted and when
        /// nothing can be supplied, but sets m_workProblem only in the second case.
        /// </summary>
        private WorkTask FindStokerTask(bool millsOnly = false) {
            var needs = new List<Need>();
            foreach (Smelter station in FindInZone<Smelter>())
            {
                ZNetView view = station.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                if (millsOnly && !IsMill(station)) {
                    continue;
                }
                ZDO zdo = view.GetZDO();
                // divert is true only when the station has conversions and every one of them
                // outputs an item already at its settlement limit. It then stops the fuel request,
                // while ore is still limited separately below. An empty conversion list gives
                // false.
                bool divert = station.m_conversion.Count > 0 && station.m_conversion.All(conversion =>
                    conversion.m_to != null &&
                    SettlementResourceLimits.IsAtLimit(this, conversion.m_to, station.transform.position));
                if (station.m_fuelItem != null)
                {
                    // The stored fuel is rounded up before subtracting, so a maxFuel of 10 holding
                    // 3.2 wants 10 - 4 = 6.
                    int wanted = station.m_maxFuel - Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f));
                    if (wanted > 0 && !divert)
                    {
                        needs.Add(new Need { Station = station, Item = station.m_fuelItem.m_itemData.m_shared.m_name, IsFuel = true, Count = wanted });
                    }
                }
                // Free input slots are the ore capacity minus what is already queued, e.g.
                // m_maxOre 10 with 7 queued leaves 3.
                int free = station.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0);
                if (free > 0)
                {
                    foreach (Smelter.ItemConversion conversion in station.m_conversion)
                    {
                        if (conversion.m_from == null)
                        {
                            continue;
                        }
                        // Inputs listed in ValuableWood are fed only when the StokerValuableWood
                        // setting is on.
                        if (!Plugin.StokerValuableWood.Value && ValuableWood.Contains(conversion.m_from.gameObject.name))
                        {
                            continue;
                        }
                        // The input count is capped by how much more of the output the settlement
                        // may hold: with 10 free slots and a remaining allowance of 3, the need is
                        // 3. A conversion with no output uses all free slots.
                        int count = conversion.m_to == null ? free : Mathf.Min(free, SettlementResourceLimits.Remaining(this, conversion.m_to, station.transform.position));
                        if (count > 0)
                        {
                            needs.Add(new Need { Station = station, Item = conversion.m_from.m_itemData.m_shared.m_name, PrefabName = conversion.m_from.gameObject.name, Count = count });
                        }
                    }
                }
            }
            // Fireplaces come from StationsInZone, so ones found only as pieces are included too.
            // Infinite, non-refillable and fuel-less fireplaces are skipped.
            if (!millsOnly) foreach (Fireplace station in StationsInZone<Fireplace>())
            {
                ZNetView view = station.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || station.m_infiniteFuel || !station.m_canRefill || station.m_fuelItem == null)
                {
                    continue;
                }
                float burning = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Unlike smelters, the missing fuel is rounded down, so a maxFuel of 10 burning
                // 7.5 asks for 2.
                int wanted = Mathf.FloorToInt(station.m_maxFuel - burning);
                if (wanted <= 0 && Mathf.CeilToInt(burning) < station.m_maxFuel && burning < (float)station.m_maxFuel * 0.5f)
                {
                    wanted = 1;
                }
                if (wanted > 0)
                {
                    needs.Add(new Need { Station = station, Item = station.m_fuelItem.m_itemData.m_shared.m_name, IsFuel = true, Count = wanted });
                }
            }
            if (!millsOnly) foreach (CookingStation station in StationsInZone<CookingStation>())
            {
                ZNetView view = station.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !station.m_useFuel || station.m_fuelItem == null)
                {
                    continue;
                }
                // Cooking stations use the same round-up rule as smelters, and only when they burn
                // fuel.
                int wanted = station.m_maxFuel - Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                if (wanted > 0)
                {
                    needs.Add(new Need { Station = station, Item = station.m_fuelItem.m_itemData.m_shared.m_name, IsFuel = true, Count = wanted });
                }
            }
            if (needs.Count == 0)
            {
                return null;
            }
            // Needs are tried nearest first; the first one whose item the backpack already holds
            // becomes a Feed task, with the reach widened to at least 2.6 by StationReach.
            foreach (Need need in needs.OrderBy(n => Vector3.Distance(n.Station.transform.position, transform.position)))
            {
                if (BackpackCount(need.Item) > 0)
                {
                    return new WorkTask { Kind = TaskKind.Feed, Target = need.Station, Point = need.Station.transform.position, Reach = StationReach(need.Station, 2.6f), Item = need.Item, PrefabName = need.PrefabName, IsFuel = need.IsFuel, Count = need.Count };
                }
            }
            // Withdrawals follow the unsorted order of the list, so smelter needs come before
            // fireplaces and cooking stations. Each trip is capped at 20, e.g. a need of 35
            // fetches 20.
            foreach (Need need in needs)
            {
                WorkTask withdraw = FindWithdrawTask(need.Item, Mathf.Min(need.Count, 20));
                if (withdraw != null)
                {
                    return withdraw;
                }
            }
            // Reached only when neither the backpack nor any reachable chest of his holds a needed
            // item.
            m_workProblem = ExplainStokerShortage(needs);
            return null;
        }

        /// <summary>
        /// Stations within the zone, found both by component and by piece, without duplicates.
        /// </summary>
        List<T> StationsInZone<T>() where T : Component
        {
            // The HashSet merges the stations found directly with those found through pieces, so a
            // station reached both ways is listed once. The blacklist test below applies only to
            // stations found through pieces.
            var found = new HashSet<T>(FindInZone<T>());
            s_stationPieces.Clear();
            Piece.GetAllPiecesInRadius(WorkCenter, ZoneRadius, s_stationPieces);
            foreach (Piece piece in s_stationPieces)
            {
                // The station component may sit on a child of the piece, hence the search in
                // children.
                T station = piece != null ? piece.GetComponentInChildren<T>() : null;
                if (station != null && !IsBlacklisted(station))
                {
                    found.Add(station);
                }
            }
            return found.ToList();
        }

        /// <summary>
        /// The reach is the horizontal distance from the station's origin to the farthest edge of
        /// any solid, enabled collider, plus 1.2, clamped between the given reach and 6. A collider
        /// centred 0.5 off on x with an x extent of 1.5 gives 2.0, so 3.2. With no such collider
        /// the result is the given reach.
        /// </summary>
        static float StationReach(Component station, float reach)
        {
            Vector3 at = station.transform.position;
            float width = 0f;
            foreach (Collider collider in station.GetComponentsInChildren<Collider>())
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                {
                    continue;
                }
                Bounds b = collider.bounds;
                width = Mathf.Max(width, Mathf.Abs(b.center.x - at.x) + b.extents.x, Mathf.Abs(b.center.z - at.z) + b.extents.z);
            }
            return Mathf.Clamp(width + 1.2f, reach, 6f);
        }

        /// <summary>
        /// Status report to the log, at most once a minute, naming what he's missing; returns the problem to show.
        /// </summary>
        string ExplainStokerShortage(List<Need> needs)
        {
            // Collects his faction's blacklisted chests through ChestsAround, which fills the
            // shared buffer alongside its normal result.
            s_unreachableChests.Clear();
            ChestsAround(out _, s_unreachableChests);
            var seen = new List<string>();
            bool hasStock = false;
            // Fuel needs sort first, so the reported problem names a missing fuel when there is
            // one. needs must not be empty; FindStokerTask returns before calling this when it is.
            Need first = needs.OrderByDescending(need => need.IsFuel).First();
            string problem = first.IsFuel ? "$vnpc_problem_no_fuel_item " + first.Item : "$vnpc_problem_no_input " + first.Item;
            foreach (var group in needs.GroupBy(need => need.Item))
            {
                // Only blacklisted chests are searched here, because chests he can reach were
                // already tried by FindWithdrawTask.
                Container chest = s_unreachableChests.FirstOrDefault(chest => chest != null && chest.GetInventory().CountItems(group.Key) > 0);
                string at = string.Join(", ", group.Select(need => Utils.GetPrefabName(need.Station.gameObject)).Distinct());
                string where = chest != null
                     ? $"есть {chest.GetInventory().CountItems(group.Key)} в сундуке у ({chest.transform.position.x:0}, {chest.transform.position.y:0.0}, {chest.transform.position.z:0}), куда недавно не дошёл"
                     : "в сундуках нет";
                // If any needed item lies in a chest he failed to reach, that is reported in place
                // of the missing item.
                hasStock |= chest != null;
                seen.Add($"{group.Key} для {at} — {where}");
            }
            // The log line is written at most once every 60 seconds, but the problem string is
            // returned on every call.
            if (Time.time >= m_stokerLogAt)
            {
                m_stokerLogAt = Time.time + 60f;
                Plugin.Log.LogInfo($"Истопник {GetDisplayName()}: взять нечего — {string.Join("; ", seen)}");
            }
            return hasStock ? "$vnpc_problem_chest_unreachable" : problem;
        }

        /// <summary>
        /// Health is read from the synced ZDO and defaults to full. A piece with m_health 400 needs
        /// repair below 380.
        /// </summary>
        static bool NeedsRepair(WearNTear piece)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid()
                && view.GetZDO().GetFloat(ZDOVars.s_health, piece.m_health) < piece.m_health * 0.95f;
        }

        /// <summary>
        /// Repairs the nearest piece in the work zone below ninety-five percent health, with a hammer,
        /// or bare-handed when allowed.
        /// </summary>
        WorkTask FindRepairTask(bool bareHands = false)
        {
            // The score is constant, so the first hammer found is used: character inventory first,
            // then backpack.
            ItemDrop.ItemData hammer = BestTool(item => item.m_shared.m_name == "$item_hammer", item => 1f);
            if (hammer == null && !bareHands)
            {
                m_workProblem = "$vnpc_problem_no_hammer";
                return null;
            }
            // The nearest damaged piece is chosen before the hammer is equipped, so no tool is
            // swapped when nothing needs repair.
            WearNTear piece = Nearest(FindInZone<WearNTear>().Where(NeedsRepair));
            if (piece == null)
            {
                return null;
            }
            if (hammer != null)
            {
                EnsureTool(hammer);
            }
            return new WorkTask { Kind = TaskKind.Repair, Target = piece, Point = piece.transform.position, Reach = 3f };
        }

        /// <summary>
        /// A container the NPCs may deposit into and withdraw from: a chest piece that is neither private,
        /// a dining table nor an unfinished build site.
        /// </summary>
        static bool IsChest(Container container) => IsChestPiece(container) && !IsPrivateChest(container) && !DiningTables.IsTable(container) && !Blueprints.IsSite(container);

        /// <summary>
        /// Unlike IsChestPiece, this does not reject containers that are in use or ignored by
        /// configuration, and it does not exclude private chests or dining tables.
        /// </summary>
        internal static bool IsStorageChest(Container container) =>
            container != null
            && container.GetComponent<Piece>() != null
            && container.GetInventory() != null
            && !Blueprints.IsSite(container)
            && container.GetComponentInParent<Vagon>() == null
            && container.GetComponentInParent<Ship>() == null;

        /// <summary>
        /// Null when he has no backpack, so callers must check.
        /// </summary>
        internal Inventory BackpackInventory => m_backpack != null ? m_backpack.GetInventory() : null;

        /// <summary>
        /// A built container outside carts and ships, not in use by anyone and not ignored by configuration.
        /// </summary>
        static bool IsChestPiece(Container container)
        {
            // A container without a ZNetView still counts as free.
            if (container == null || container.GetComponent<Piece>() == null || container.GetInventory() == null
                || container.GetComponentInParent<Vagon>() != null || container.GetComponentInParent<Ship>() != null)
            {
                return false;
            }
            ZNetView view = container.GetComponent<ZNetView>();
            // A missing ZDO gives null, which is not 1, so the container is treated as free.
            bool free = view == null || view.GetZDO()?.GetInt(ZDOVars.s_inUse, 0) != 1;
            return free && !Plugin.IsIgnoredContainer(container);
        }

        /// <summary>
        /// Once depositing has started, it continues as long as anything depositable is left, even
        /// after the thresholds are no longer met.
        /// </summary>
        private bool NeedsDeposit()
        {
            var inventory = m_backpack != null ? m_backpack.GetInventory() : null;
            if (inventory == null || !HasDepositableItems())
            {
                m_depositing = false;
                return false;
            }
            if (m_depositing)
            {
                return true;
            }
            int produce = inventory.GetAllItems().Where(item => !IsKeptItem(item) && !IsNeededSupply(item)).Sum(item => item.m_stack);
            // Deposit starts at three quarters of the configured backpack weight, e.g. 225 of 300,
            // at one or no empty slot, or at 50 depositable items in total.
            return inventory.GetTotalWeight() >= Plugin.BackpackMaxWeight.Value * 0.75f || inventory.GetEmptySlots() <= 1 || produce >= 50;
        }

        /// <summary>
        /// Gear, tools and anything using the pickaxe skill stay in the backpack and are never
        /// deposited.
        /// </summary>
        static bool IsKeptItem(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return IsGear(item) || type == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        bool HasDepositableItems()
        {
            var inventory = m_backpack != null ? m_backpack.GetInventory() : null;
            return inventory != null && inventory.GetAllItems().Any(item => !IsKeptItem(item) && !IsNeededSupply(item));
        }

        /// <summary>
        /// Items an NPC keeps in his own backpack rather than depositing, if he should have any: by job.
        /// </summary>
        int KeepInBag(string name)
        {
            var jobs = GetJobs();
            // Jobs are checked in this order, so a farmer who is also a woodcutter keeps the
            // farmer's amount of a seed that both use.
            if (jobs.Contains(VikingJob.Farmer) && Crops.Values.Any(crop => crop.Seed == name))
            {
                return FarmerSeedCarry;
            }
            if (jobs.Contains(VikingJob.Woodcutter) && Trees.Values.Any(tree => tree.Seed == name))
            {
                return TreeSeedCarry;
            }
            if (jobs.Contains(VikingJob.Medic) && name == "$vnpc_bandage")
            {
                return 5;
            }
            return 0;
        }

        /// <summary>
        /// Returns true for items he should keep carrying, which removes them from depositing.
        /// </summary>
        bool IsNeededSupply(ItemDrop.ItemData item)
        {
            var jobs = GetJobs();
            int keep = KeepInBag(item.m_shared.m_name);
            if (keep > 0)
            {
                // The whole stack is kept while its count is within the allowance: a medic with 5
                // bandages keeps them, while one with 8 counts them as depositable.
                return BackpackCount(item.m_shared.m_name) <= keep;
            }
            // Cooks, keepers and brewers keep every item in m_supplies.
            if (jobs.Contains(VikingJob.Cook) || jobs.Contains(VikingJob.Keeper) || jobs.Contains(VikingJob.Brewer))
            {
                if (m_supplies.Contains(item.m_shared.m_name))
                {
                    return true;
                }
            }
            // A reservation lasts until its stored time and is removed the first time it is read
            // after expiring.
            if (m_reservedSupply.TryGetValue(item.m_shared.m_name, out float until))
            {
                if (Time.time < until)
                {
                    return true;
                }
                m_reservedSupply.Remove(item.m_shared.m_name);
            }
            // A stoker holds on to the item his current task uses.
            return jobs.Contains(VikingJob.Stoker) && m_task != null && m_task.Item == item.m_shared.m_name;
        }

        /// <summary>
        /// His faction's chests around the deposit point, or else around the work zone and his home.
        /// </summary>
        List<Container> ChestsAround(out bool anyUnreachable, List<Container> blacklisted = null)
        {
            // The HashSet removes chests found by more than one scan.
            var found = new HashSet<Container>();
            void Scan(Vector3 center, float radius)
            {
                foreach (Container container in AreaScan.Components<Container>(center, radius, WorkMask, QueryTriggerInteraction.UseGlobal))
                {
                    if (IsChest(container))
                    {
                        found.Add(container);
                    }
                }
            }
            anyUnreachable = false;
            // When a deposit centre is set, only the settlement radius around it is scanned;
            // otherwise the work zone and 15 around his home.
            if (m_depositCenter is Vector3 center)
            {
                Scan(center, Settlements.Radius);
            }
            else
            {
                Scan(WorkCenter, ZoneRadius);
                if (HasHome())
                {
                    Scan(HomePosition, 15f);
                }
            }
            var storage = new List<Container>();
            var faction = Faction();
            foreach (Container container in found)
            {
                // Chests of other factions are dropped before the blacklist test, so they never
                // make anyUnreachable true.
                if (NpcSettlements.PieceFaction(container) != faction)
                {
                    continue;
                }
                if (IsBlacklisted(container))
                {
                    anyUnreachable = true;
                    blacklisted?.Add(container);
                }
                else
                {
                    storage.Add(container);
                }
            }
            // Blacklisted chests are added to the caller's list before the job-label filter, so
            // that list may include chests labelled for other jobs.
            return OnlyMyJobChests(storage);
        }

        /// <summary>
        /// The chests labelled for one of his jobs; failing those, the unlabelled ones.
        /// </summary>
        List<Container> OnlyMyJobChests(List<Container> chests)
        {
            // Chests labelled only for other jobs are never returned. With one chest labelled for
            // his job and three unlabelled, only the labelled one is returned; with none for his
            // job, the three unlabelled ones are.
            var mine = GetJobs();
            var ours = new List<Container>();
            var unlabelled = new List<Container>();
            foreach (Container chest in chests)
            {
                HashSet<VikingJob> jobs = ChestJobs(chest);
                if (jobs == null)
                {
                    unlabelled.Add(chest);
                }
                else if (mine.Any(jobs.Contains))
                {
                    ours.Add(chest);
                }
            }
            return ours.Count > 0 ? ours : unlabelled;
        }

        /// <summary>
        /// A settlement's dining table, for an item people eat off rather than store away.
        /// </summary>
        Container DiningTableFor(ItemDrop.ItemData item)
        {
            // The depth counter is lowered in finally, so it stays balanced even if the search
            // throws.
            SilentChests.Depth++;
            try { return Nearest(FindInZone<Container>().Where(c => DiningTables.IsTable(c) && IsChestPiece(c) && !IsBlacklisted(c) && NpcSettlements.PieceFaction(c) == Faction() && c.GetInventory().CanAddItem(item))); }
            finally { SilentChests.Depth--; }
        }

        WorkTask FindDepositTask()
        {
            List<Container> chests = ChestsAround(out bool unreachable);
            // By item rather than by stack, so eight logs seek one chest and not eight.
            WorkTask task = null;
            float best = float.MaxValue;
            var seen = new HashSet<string>();
            // Requires m_backpack; NeedsDeposit returns false without one.
            foreach (ItemDrop.ItemData item in m_backpack.GetInventory().GetAllItems().Where(i => !IsKeptItem(i) && !IsNeededSupply(i)))
            {
                if (!seen.Add(item.m_shared.m_name))
                {
                    continue;
                }
                // Food goes onto a dining table when one takes it, anything else into a chest.
                Container container = IsFoodItem(item) ? DiningTableFor(item) : null;
                // Food that no dining table can take falls back to the chest search.
                container = container ?? ChestFor(item, chests);
                if (container == null)
                {
                    continue;
                }
                // Among all depositable items, the one whose target container is nearest wins.
                float distance = Vector3.Distance(container.transform.position, transform.position);
                if (distance < best)
                {
                    best = distance;
                    task = new WorkTask { Kind = TaskKind.PutItem, Target = container, Point = container.transform.position, Reach = ChestReach, Item = item.m_shared.m_name };
                }
            }
            if (task == null)
            {
                m_depositing = false;
                // With chests present, strict sorting plus free space means nothing matched the
                // sorting rules; otherwise the chests are taken to be full. With none, blacklisted
                // ones mean a reach problem.
                bool room = chests.Any(chest => chest.GetInventory().GetEmptySlots() > 0);
                m_workProblem = chests.Count > 0
                    ? (Plugin.StrictChestSorting.Value && room ? "$vnpc_problem_no_fitting_chest" : "$vnpc_problem_chests_full")
                    : (unreachable ? "$vnpc_problem_chest_unreachable" : "$vnpc_problem_no_chest");
                return null;
            }
            // Setting the latch keeps NeedsDeposit true on later calls until the backpack is
            // emptied.
            m_depositing = true;
            return task;
        }

        /// <summary>
        /// The chest an item is deposited into.
        /// </summary>
        Container ChestFor(ItemDrop.ItemData item, List<Container> chests)
        {
            SilentChests.Depth++;
            try { return ChestForInner(item, chests); }
            finally { SilentChests.Depth--; }
        }

        private static bool ChestSuits(Container chest, ItemDrop.ItemData item)
        {
            // A non-empty label decides alone: private chests take nothing, others take what the
            // label accepts.
            ChestLabel label = LabelOf(chest);
            if (label != null && !label.Empty)
            {
                return !label.Private && LabelAccepts(label, item);
            }
            string kind = ItemKind(item);
            Inventory inventory = chest.GetInventory();
            // An unlabelled chest suits an item only when its kind makes up more than half the
            // chest's items: with 5 items of which 3 are wood, 3 * 2 = 6 > 5 accepts wood. An
            // empty chest never suits.
            return inventory.NrOfItems() > 0 && inventory.GetAllItems().Count(other => ItemKind(other) == kind) * 2 > inventory.NrOfItems();
        }

        static string ItemKind(ItemDrop.ItemData item)
        {
            // The lower-cased drop prefab name is used, or the shared name if the item has no
            // prefab.
            string prefab = (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name).ToLowerInvariant();
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.Trophy)
            {
                return "trophy";
            }
            // Order matters: trophies are checked first, then seeds, so a name ending in "cone"
            // counts as seeds even if edible. Food comes before the ore, wood, stone and hide name
            // lists.
            if (prefab.Contains("seed") || prefab.EndsWith("cone"))
            {
                return "seeds";
            }
            if (item.m_shared.m_food > 0f || type == ItemDrop.ItemData.ItemType.Consumable)
            {
                return "food";
            }
            if (OreNames.Any(prefab.Contains))
            {
                return "ore";
            }
            if (WoodNames.Any(prefab.Contains))
            {
                return "wood";
            }
            if (StoneNames.Any(prefab.Contains))
            {
                return "stone";
            }
            if (HideNames.Any(prefab.Contains))
            {
                return "hide";
            }
            // Anything else is grouped by its item type name.
            return type.ToString();
        }

        WorkTask FindWithdrawTask(string item, int count)
        {
            // Picks the nearest of his chests holding at least one of the item. count is the
            // amount requested, not what that chest holds.
            Container chest = Nearest(ChestsAround(out _).Where(chest => chest.GetInventory().CountItems(item) > 0));
            return chest == null ? null : new WorkTask { Kind = TaskKind.Withdraw, Target = chest, Point = chest.transform.position, Reach = ChestReach, Item = item, Count = count };
        }

        /// <summary>
        /// Zero when he has no backpack or it has no inventory.
        /// </summary>
        int BackpackCount(string item) => m_backpack?.GetInventory()?.CountItems(item) ?? 0;

        /// <summary>
        /// Best item matching a predicate from his inventory and backpack, ranked by score,
        /// other than the tool already in hand.
        /// </summary>
        ItemDrop.ItemData BestTool(Func<ItemDrop.ItemData, bool> match, Func<ItemDrop.ItemData, float> score)
        {
            IEnumerable<ItemDrop.ItemData> items = m_character.GetInventory().GetAllItems();
            if (m_backpack?.GetInventory() != null)
            {
                items = items.Concat(m_backpack.GetInventory().GetAllItems());
            }
            // OrderByDescending is stable, so equal scores keep character-inventory items ahead of
            // backpack items.
            return items.Where(item => item != m_workTool && match(item)).OrderByDescending(score).FirstOrDefault();
        }

        void EnsureTool(ItemDrop.ItemData tool)
        {
            // Nothing changes when a tool with the same name is already held and equipped.
            if (m_workTool != null && m_workTool.m_shared.m_name == tool.m_shared.m_name && m_character.IsItemEquiped(m_workTool))
            {
                return;
            }
            RemoveWorkTool(false);
            // A clone of the chosen tool, not the item itself, is added and equipped. If the
            // inventory refuses the clone, nothing is equipped and m_workTool is not set here.
            ItemDrop.ItemData item = tool.Clone();
            item.m_equipped = false;
            if (m_character.GetInventory().AddItem(item))
            {
                m_character.EquipItem(item, false);
                m_workTool = item;
            }
        }
    }
}
