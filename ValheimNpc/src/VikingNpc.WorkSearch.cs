/*
 * Picks and keeps work for the NPC on each update. UpdateWork decides whether to keep hunting,
 * give way to combat or looting, keep the current task, or search again. SelectWork walks the
 * NPC's jobs in priority order through FindTaskFor, then falls back to deposit, ask or patrol, and
 * seat tasks. For woodcutters and miners, targets are found by scanning colliders around the work
 * center and filtering them by tool tier, blacklist, water, protection, fall planning and nearby
 * buildings. The methods share m_task, m_prey, m_activeJob and m_workProblem, plus timestamps that
 * space out searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
{
    /// <summary>
    /// Puts the NPC back to having no work: it leaves any seat and its claim, drops the task, prey
    /// and problem text, and removes the work tool. UpdateWork calls this whenever the AI has a
    /// target creature.
    /// </summary>
    private void StopWork()
    {
        StandUp();
        ReleaseChairClaim();
        m_task = null;
        m_prey = null;
        m_workProblem = null;
        RemoveWorkTool(true);
    }

    /// <summary>
    /// Shows the active job only while working and still holding that job, otherwise the first job.
    /// A problem is appended after a comma only while working. Returns null for an NPC with no
    /// jobs.
    /// </summary>
    public string? WorkStatusToken()
    {
        var jobs = GetJobs();
        if (jobs.Count == 0)
        {
            return null;
        }
        var token = JobToken(jobs.Contains(m_activeJob) && IsWorking() ? m_activeJob : jobs[0]);
        return !string.IsNullOrEmpty(m_workProblem) && IsWorking() ? $"{token}, {m_workProblem}" : token;
    }

    private void UpdateWork()
    {
        var jobs = GetJobs();
        // At bed time a medic on night duty who is not watching a cook station acts only as medic,
        // and SelectWork below gets this substituted list too.
        if (IsBedTime() && !IsWatchingCook() && IsMedicOnNightDuty())
        {
            jobs = [VikingJob.Medic];
        }
        // A prey hunt already under way comes before everything else, even a target creature, as
        // long as the current job list still includes Hunter.
        if (m_prey != null && jobs.Contains(VikingJob.Hunter))
        {
            m_activeJob = VikingJob.Hunter;
            UpdateHunt();
            return;
        }
        if (m_ai.GetTargetCreature() != null)
        {
            StopWork();
            return;
        }
        // While there is a loot target, work is neither stopped nor searched.
        if (m_lootTarget != null)
        {
            return;
        }

        // A seated NPC sometimes tries for real work. m_task is cleared and m_noSeat set so that
        // SelectWork cannot hand back a seat or a patrol. If nothing turns up, the seat task is
        // restored unchanged.
        if (m_task is { Kind: TaskKind.Sit } && TaskStillValid(m_task))
        {
            if (IsBathing())
            {
                return;
            }
            if (Time.time < m_seatWorkCheckAt)
            {
                return;
            }
            m_seatWorkCheckAt = Time.time + SeatRecheckSeconds;
            var sat = m_task;
            m_task = null;
            m_noSeat = true;
            SelectWork(jobs);
            m_noSeat = false;
            if (m_task == null && m_prey == null)
            {
                m_task = sat;
                return;
            }
            // Work was found, but a dozing NPC keeps its seat. The found task is dropped in favour
            // of the seat, any prey is discarded, and it retries after 2 seconds instead of the
            // usual interval.
            if (SleepyheadStillDozing())
            {
                m_task = sat;
                m_prey = null;
                m_seatWorkCheckAt = Time.time + 2f;
                return;
            }
            // The newly found task or prey stays in place, and the NPC leaves the seat.
            StandUp();
            ReleaseChairClaim();
            return;
        }

        // While walking or asking, a hunter scans for prey at most once per second, and spotting
        // prey drops the walk for the hunt.
        if (m_task != null && (m_task.Kind == TaskKind.Walk || m_task.Kind == TaskKind.Ask) && jobs.Contains(VikingJob.Hunter) && Time.time >= m_preyScanAt)
        {
            m_preyScanAt = Time.time + 1f;
            if (SpotPrey())
            {
                m_task = null;
                m_activeJob = VikingJob.Hunter;
                UpdateHunt();
                return;
            }
        }

        if (m_task != null && TaskStillValid(m_task))
        {
            // A targeted task still running after 40 seconds counts as stuck. Its target is
            // blacklisted (30 s for containers, 300 s otherwise) and the search waits for the next
            // update. NoTarget tasks never time out this way.
            if (Time.time - m_task.StartedAt > 40f && !m_task.NoTarget)
            {
                Blacklist(m_task.Target);
                m_task = null;
                return;
            }
            // The task's tool is ensured on every update, so it stays equipped while the task
            // lasts.
            if (m_task.Tool != null)
            {
                EnsureTool(m_task.Tool);
            }
            return;
        }
        // From here on the task, if any, is no longer valid, so a seat must be vacated before it
        // is dropped.
        if (m_task is { Kind: TaskKind.Sit })
        {
            StandUp();
            ReleaseChairClaim();
        }
        // NoteFelled gets the finished task before m_task is cleared below.
        NoteFelled(m_task);
        if (m_task != null && m_task.Kind == TaskKind.Cull && m_task.Target == null)
        {
            AreaScan.Clear();
        }
        var hadTask = m_task != null;
        m_task = null;
        // && binds tighter than ||, so this reads (!hadTask && still before m_selectWorkAt) || no
        // search slot. A task that just ended skips the idle wait, but every search still needs
        // Performance.TakeSearch to grant a slot.
        if (!hadTask && Time.time < m_selectWorkAt || !Performance.TakeSearch())
        {
            return;
        }
        m_workProblem = null;
        m_searchUnfinished = false;
        SelectWork(jobs);
        if (m_task == null && m_prey == null)
        {
            // When nothing is found, the retry is 0.5 s if the search was marked unfinished.
            // Otherwise it is IdleRetrySeconds scaled by 0.8–1.2, so 10 s becomes 8–12 s and NPCs
            // don't all search on the same frame.
            m_selectWorkAt = Time.time + (m_searchUnfinished ? 0.5f : Performance.IdleRetrySeconds * UnityEngine.Random.Range(0.8f, 1.2f));
        }
    }

    private void SelectWork(List<VikingJob> jobs)
    {
        // Post-raid repair comes before every job and sets Repairer whether or not the job list
        // contains it.
        if (PostRaidRepairTask() is { } raid)
        {
            m_task = raid;
            m_activeJob = VikingJob.Repairer;
            m_task.StartedAt = Time.time; m_lastTaskTime = Time.time;
            return;
        }
        var sorts = jobs.Contains(VikingJob.Sorter);
        // A non-sorter that needs to deposit goes straight to a deposit task and skips the job
        // loop.
        if (!sorts && NeedsDeposit() && !IsWatchingCook())
        {
            m_task = FindDepositTask();
            return;
        }
        var cause = (string?)null;
        // While watching a cook station, Cook is moved to the front. OrderBy is stable, so the
        // other jobs keep their priority order.
        foreach (var job in IsWatchingCook() ? PrioritizedJobs(jobs).OrderBy(j => j == VikingJob.Cook ? 0 : 1).ToList() : PrioritizedJobs(jobs))
        {
            // The problem is reset for each job so every finder reports its own, and cause keeps
            // only the first non-null one.
            m_workProblem = null;
            if (job == VikingJob.Hunter)
            {
                if (SpotPrey())
                {
                    m_activeJob = job;
                    UpdateHunt();
                    return;
                }
                // Finding no prey leaves m_task null, so the loop moves on to the next job.
                m_workProblem = LazyHunter ? "$vnpc_problem_wait_news" : "$vnpc_problem_no_prey";
            }
            else
            {
                m_task = FindTaskFor(job);
            }
            cause ??= m_workProblem;
            if (m_task != null)
            {
                m_activeJob = job;
                break;
            }
        }
        // With no job task, a non-sorter carrying depositable items tries to deposit, except while
        // watching a cook station.
        if (m_task == null && !sorts && !IsWatchingCook() && HasDepositableItems())
        {
            m_task = FindDepositTask();
            if (m_task != null)
            {
                return;
            }
        }
        if (m_task == null && jobs.Contains(VikingJob.Hunter))
        {
            // Hunters with nothing else to do ask first, then patrol. Patrol is not offered during
            // a seat recheck (m_noSeat).
            m_task = FindAskTask() ?? (m_noSeat ? null : FindPatrolTask());
            if (m_task != null)
            {
                m_activeJob = VikingJob.Hunter;
                cause = "$vnpc_problem_patrol";
            }
        }
        // With no task, the status becomes the first problem met in the loop rather than the last
        // job's.
        m_workProblem = m_task == null ? cause : m_workProblem;
        if (m_task != null)
        {
            m_task.StartedAt = Time.time; m_lastTaskTime = Time.time;
            // Walk and Ask tasks always report patrol as their status, even if found through
            // another path.
            if (m_task.Kind == TaskKind.Walk || m_task.Kind == TaskKind.Ask)
            {
                m_workProblem = "$vnpc_problem_patrol";
            }
            return;
        }
        // The tool is put away only after 15 seconds with no task at all.
        if (Time.time - m_lastTaskTime > 15f) RemoveWorkTool(true);
        m_workProblem ??= "$vnpc_problem_idle";
        // Idle farmers are logged at most once every 60 seconds, and not while a search is
        // unfinished.
        if (jobs.Contains(VikingJob.Farmer) && !m_searchUnfinished && Time.time >= m_farmIdleLogAt)
        {
            m_farmIdleLogAt = Time.time + 60f;
            Plugin.Log.LogInfo($"Фермер {GetDisplayName()} без дела: {Localization.instance.Localize(m_workProblem)}; профессии: {string.Join(", ", jobs)}");
        }
        // This later deposit attempt also runs while watching a cook station, and it leaves the
        // idle problem text in place.
        if (!sorts && HasDepositableItems())
        {
            m_task = FindDepositTask();
            if (m_task != null) { m_task.StartedAt = Time.time; }
        }
        // Sitting is the last resort. It needs more than IdleSeatSeconds since the last task, no
        // prey and no seat recheck in progress.
        if (m_task == null && !m_noSeat && m_prey == null && Time.time - m_lastTaskTime > IdleSeatSeconds)
        {
            m_task = FindSeatTask();
        }
    }

    private WorkTask? FindTaskFor(VikingJob job)
    {
        // Each job chains its finders with ??, so the first non-null task wins. For example, a
        // woodcutter replants first, then chops in the zone, then plants freely, and only then
        // chops far away. Miller reuses the stoker finder with true.
        return job switch
        {
            VikingJob.Woodcutter => FindReplantTask() ?? FindHitTask(true) ?? FindFreePlantTask() ?? FindFarHitTask(true),
            VikingJob.Miner => FindHitTask(false) ?? FindFarHitTask(false),
            VikingJob.Gatherer => FindHoneyTask() ?? FindPickTask(false) ?? FindFarPickTask(),
            VikingJob.Farmer => FindPlantTask() ?? FindPickTask(true) ?? FindTilledPlantTask(),
            VikingJob.Stoker => FindStokerTask(false),
            VikingJob.Repairer => FindBlueprintCarryTask() ?? FindRepairTask(false) ?? FindBlueprintSupplyTask(),
            VikingJob.Cook => FindCookTask(),
            VikingJob.Sorter => FindSortTask(),
            VikingJob.Keeper => FindKeeperTask() ?? FindCullTask(),
            VikingJob.Brewer => FindBrewTask(),
            VikingJob.Medic => FindMedicTask(),
            VikingJob.Trainer => FindTrainerTask(),
            VikingJob.Fisher => FindFishTask(),
            VikingJob.Miller => FindStokerTask(true),
            VikingJob.Steward => FindStewardTask(),
            _ => null
        };
    }

    private static bool IsChestTask(TaskKind kind)
    {
        return kind is TaskKind.Deposit or TaskKind.Withdraw or TaskKind.PutItem or TaskKind.Drink;
    }

    private static bool IsStationTask(TaskKind kind)
    {
        return kind is TaskKind.Feed or TaskKind.CookAdd or TaskKind.CookTake or TaskKind.BrewAdd or TaskKind.BrewTap;
    }

    private bool TaskStillValid(WorkTask task)
    {
        // A targetless task stays valid only for Plant and Walk, or for NoTarget tasks whose Valid
        // delegate is absent or returns true.
        if (task.Target == null)
        {
            return task.Kind == TaskKind.Plant || task.Kind == TaskKind.Walk || (task.NoTarget && (task.Valid == null || task.Valid()));
        }
        // Targeted kinds not listed here are treated as valid for as long as the target exists.
        return task.Kind switch
        {
            TaskKind.Pick => ((Pickable)task.Target).CanBePicked(),
            TaskKind.Honey => HoneyLevel((Beehive)task.Target) > 0,
            TaskKind.Repair => NeedsRepair((WearNTear)task.Target),
            TaskKind.CookTake => s_stationHasDone((CookingStation)task.Target),
            TaskKind.CookWatch => IsWatchingCook() && !ReadyToTake((CookingStation)task.Target),
            TaskKind.FeedAnimal => !((Character)task.Target).IsDead(),
            TaskKind.Sit => SeatStillValid((Chair)task.Target),
            TaskKind.Custom => task.Valid == null || task.Valid(),
            _ => true,
        };
    }

    private void Blacklist(Component? target)
    {
        if (target != null)
        {
            // The expiry time is stored by instance ID, and blacklisting again overwrites it.
            // Containers are retried after 30 s, everything else after 300 s.
            m_blacklist[target.GetInstanceID()] = Time.time + (target is Container ? 30f : 300f);
        }
    }

    private bool IsBlacklisted(Component target)
    {
        // Expired entries are not removed; once their time passes, they are simply ignored.
        return !(target == null) && m_blacklist.TryGetValue(target.GetInstanceID(), out var until) && until > Time.time;
    }

    private bool InZone(Vector3 point)
    {
        return Vector3.Distance(point, WorkCenter) <= ZoneRadius;
    }
    private bool CanWorkFar()
    {
        // Residents never work far. Otherwise only the outdoor jobs (woodcutter, miner, gatherer,
        // hunter, fisher) do.
        return !IsNpcResident() && (HasJob(VikingJob.Woodcutter) || HasJob(VikingJob.Miner) || HasJob(VikingJob.Gatherer) ||
            HasJob(VikingJob.Hunter) || HasJob(VikingJob.Fisher));
    }

    /// <summary>
    /// Configured far radius plus SearchBonus, capped by the larger of ZoneRadius and WorkCap.
    /// Example: zone 20, config 60, bonus 10 and cap 50 give min(70, 50) = 50.
    /// </summary>
    private float FarRadius => Mathf.Min(Mathf.Max(ZoneRadius, Plugin.FarWorkRadius.Value) + SearchBonus, Mathf.Max(ZoneRadius, KeepLoaded.WorkCap(WorkCenter)));

    private bool InWorkArea(Vector3 point)
    {
        return Vector3.Distance(point, WorkCenter) <= (CanWorkFar() ? FarRadius : ZoneRadius);
    }

    private WorkTask? FindFarHitTask(bool woodcutter)
    {
        // Skipped when an earlier finder in this pass already set a problem (for example no axe),
        // when the far ring is 1 m or less past the zone, or during the 6 s cooldown after a
        // failed far search. Far picking shares that cooldown.
        if (m_workProblem != null || FarRadius <= ZoneRadius + 1f || Time.time < m_farSearchAt)
            return null;
        var task = FindHitTask(woodcutter, WorkCenter, FarRadius);
        if (task == null) m_farSearchAt = Time.time + 6f;
        return task;
    }

    private WorkTask? FindFarPickTask()
    {
        if (FarRadius <= ZoneRadius + 1f || Time.time < m_farSearchAt)
            return null;
        // Crops, non-gatherables and items at their resource limit are excluded, and the nearest
        // to the NPC (not to the work center) is taken.
        var picked = Nearest(FindInRadius<Pickable>(WorkCenter, FarRadius).Where(pickable => pickable.CanBePicked() && !Crops.ContainsKey(Utils.GetPrefabName(pickable.gameObject)) && IsGatherable(pickable) && HasResourceLimitRoom(pickable)));
        if (picked == null)
        {
            m_farSearchAt = Time.time + 6f;
            return null;
        }
        return new WorkTask { Kind = TaskKind.Pick, Target = picked, Point = picked.transform.position, Reach = 2f };
    }

    private List<T> FindInRadius<T>(Vector3 center, float radius) where T : Component
    {
        // Blacklisted components are filtered out here, so every zone or radius search skips them.
        var list = AreaScan.Components<T>(center, radius, WorkMask, QueryTriggerInteraction.UseGlobal);
        list.RemoveAll(IsBlacklisted);
        return list;
    }

    private static bool UnderWater(Collider collider)
    {
        if (ZoneSystem.instance == null)
        {
            return false;
        }
        var level = ZoneSystem.instance.m_waterLevel;
        var bounds = collider.bounds;
        // Counts as under water when the collider's top is below water level plus 0.3 m, or when
        // the ground under its center is more than 1.2 m below water level.
        if (bounds.max.y < level + 0.3f)
        {
            return true;
        }
        return ZoneSystem.instance.GetGroundHeight(bounds.center) < level - 1.2f;
    }

    private static bool RockNearBuilding(Collider collider)
    {
        // A value of 0 means the mask has not been built yet. NearBuildings uses the same lazy
        // field.
        if (s_pieceMaskWork == 0)
        {
            s_pieceMaskWork = LayerMask.GetMask("piece", "piece_nonsolid");
        }
        var bounds = collider.bounds;
        // A rock is left alone if any piece lies within 25 m straight above it, or if a WearNTear
        // sits within its bounds padded by 1.5 m.
        if (Physics.Raycast(bounds.center + Vector3.up * (bounds.extents.y + 0.2f), Vector3.up,
                25f, s_pieceMaskWork, QueryTriggerInteraction.Ignore))
        {
            return true;
        }
        foreach (var hit in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 1.5f, Quaternion.identity,
                     s_pieceMaskWork, QueryTriggerInteraction.Ignore))
        {
            if (hit.GetComponentInParent<WearNTear>() != null)
            {
                return true;
            }
        }
        return false;
    }

    private static int WorkMask
    {
        get
        {
            if (s_workMask == 0)
            {
                s_workMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "item");
            }
            return s_workMask;
        }
    }

    private List<T> FindInZone<T>() where T : Component
    {
        return FindInRadius<T>(WorkCenter, ZoneRadius);
    }

    private T? Nearest<T>(IEnumerable<T> items) where T : Component
    {
        // Distance is measured from the NPC, not the work center. Returns null when nothing is
        // left.
        return items.OrderBy(item => Vector3.Distance(item.transform.position, transform.position)).FirstOrDefault();
    }

    private WorkTask? FindHitTask(bool woodcutter)
    {
        return FindHitTask(woodcutter, WorkCenter, ZoneRadius);
    }

    private bool TreeProtected(Vector3 point)
    {
        if (!IsWorker() || ZDOMan.instance == null)
        {
            return false;
        }
        // Only a worker with a settlement is affected. Trees are protected when that settlement's
        // ZDO has the flag set and the point lies within its radius on the XZ plane.
        var peace = GetSettlementId(); var peaceZdo = peace.IsNone() ? null : ZDOMan.instance.GetZDO(peace);
        return peaceZdo != null && peaceZdo.GetBool(ProtectTreesKey) && Utils.DistanceXZ(point, peaceZdo.GetPosition()) <= Settlements.RadiusOf(peaceZdo);
    }

    private WorkTask? FindHitTask(bool woodcutter, Vector3 center, float radius)
    {
        // Tools are scored as tier × 1000 plus damage, so tier wins. A tier 2 axe with 40 chop
        // scores 2040, which beats a tier 1 axe with 90 chop at 1090.
        var tool = woodcutter
            ? BestTool(item => item.m_shared.m_damages.m_chop > 0f && (item.m_shared.m_skillType == Skills.SkillType.WoodCutting || item.m_shared.m_skillType == Skills.SkillType.Axes), item => item.m_shared.m_toolTier * 1000 + item.m_shared.m_damages.m_chop)
            : BestTool(item => item.m_shared.m_damages.m_pickaxe > 0f, item => item.m_shared.m_toolTier * 1000 + item.m_shared.m_damages.m_pickaxe);
        if (tool == null)
        {
            m_workProblem = woodcutter ? "$vnpc_problem_no_axe" : "$vnpc_problem_no_pickaxe";
            return null;
        }
        var toolTier = tool.m_shared.m_toolTier;
        // closest keeps the nearest collider for each object. rejected remembers objects that
        // failed, so an object with many colliders is checked only once.
        var closest = new Dictionary<MonoBehaviour, (Collider Collider, float Distance)>();
        var rejected = new HashSet<MonoBehaviour>();
        IEnumerable<(IDestructible, Collider)> colliders = AreaScan.Pairs<IDestructible>(center, radius, WorkMask, QueryTriggerInteraction.UseGlobal);
        // For 180 s after a tree falls, logs within 18 m of where it fell are also scanned, even
        // outside the radius.
        if (woodcutter && Time.time - m_felledAt < 180f)
        {
            colliders = colliders.Concat(AreaScan.Pairs<IDestructible>(m_felledPos, 18f, WorkMask, QueryTriggerInteraction.UseGlobal).Where(pair => pair.Item1 is TreeLog));
        }
        foreach (var (destructible, collider) in colliders)
        {
            if (collider.isTrigger || destructible is not MonoBehaviour hit || rejected.Contains(hit))
            {
                continue;
            }
            if (!closest.ContainsKey(hit))
            {
                var need = MinToolTier(hit, woodcutter);
                if (need < 0 || need > toolTier || IsBlacklisted(hit) || UnderWater(collider))
                {
                    rejected.Add(hit);
                    continue;
                }
            }
            // Trees are measured from their root transform, other objects from their collider's
            // center.
            var check = hit is TreeBase ? hit.transform.position : collider.bounds.center;
            var d = Vector3.Distance(check, transform.position);

            if (!closest.TryGetValue(hit, out var entry) || d < entry.Distance)
            {
                closest[hit] = (collider, d);
            }
        }

        // Logs always come first, then the rest by distance.
        var candidates = closest.OrderBy(entry => entry.Key is TreeLog ? 0 : 1).ThenBy(entry => entry.Value.Distance);
        MonoBehaviour? target = null;
        Collider? targetCollider = null;
        var hasStand = false;
        var stand = Vector3.zero;
        foreach (var rep in candidates)
        {
            if (OutputAtResourceLimit(rep.Key))
            {
                continue;
            }
            if (woodcutter && rep.Key is TreeBase limited && TreeProtected(limited.transform.position))
            {
                continue;
            }
            // Trees whose fall cannot be planned are skipped. For the tree chosen, PlanFall's
            // stand is what goes into the task.
            if (woodcutter && rep.Key is TreeBase felled && !PlanFall(felled, out hasStand, out stand))
            {
                continue;
            }
            if (!woodcutter && RockNearBuilding(rep.Value.Collider))
            {
                continue;
            }
            target = rep.Key;
            targetCollider = rep.Value.Collider;
            break;
        }
        if (target == null)
        {
            return null;
        }
        EnsureTool(tool);
        // Trees get a longer reach (2.3 vs 1.5), and only trees record a TreePrefab.
        return new WorkTask { Kind = TaskKind.Hit, Target = target, Collider = targetCollider, Reach = target is TreeBase ? 2.3f : 1.5f, HasStand = hasStand, Stand = stand, Tool = tool, TreePrefab = target is TreeBase ? Utils.GetPrefabName(target.gameObject) : null, TreePos = target.transform.position };
    }

    private bool OutputAtResourceLimit(MonoBehaviour target)
    {
        if (target == null || ObjectDB.instance == null)
        {
            return false;
        }
        // Logs are never held back by limits, so fallen wood is always cleared.
        if (target is TreeLog)
        {
            return false;
        }
        var drops = new List<GameObject>();
        if (target is TreeBase tree)
        {
            drops.AddRange(tree.m_dropWhenDestroyed?.GetDropList() ?? []);
            var log = tree.m_logPrefab;
            // Follows the log → sub-log chain for at most 4 levels and collects every drop on the
            // way.
            for (var depth = 0; log != null && depth < 4; depth++)
            {
                var treeLog = log.GetComponent<TreeLog>();
                if (treeLog == null)
                {
                    break;
                }
                if (treeLog.m_dropWhenDestroyed != null)
                {
                    drops.AddRange(treeLog.m_dropWhenDestroyed.m_drops.Select(drop => drop.m_item));
                }
                log = treeLog.m_subLogPrefab;
            }
            // Any single drop at its limit is enough to skip the tree.
            return drops.Where(go => go != null).Select(go => go.GetComponent<ItemDrop>()).Where(drop => drop != null).Any(drop => SettlementResourceLimits.IsAtLimit(this, drop.m_itemData));
        }
        var rock = target as MineRock;
        var rock5 = target as MineRock5;
        var dropItems = rock != null ? rock.m_dropItems?.GetDropList() : rock5?.m_dropItems?.GetDropList();
        var items = (dropItems ?? Enumerable.Empty<GameObject>()).Where(go => go != null).Select(go => go.GetComponent<ItemDrop>()).Where(drop => drop != null).Select(drop => drop.m_itemData).ToList();
        return items.Any(item => SettlementResourceLimits.IsAtLimit(this, item));
    }

    private static int MinToolTier(MonoBehaviour target, bool woodcutter)
    {
        // -1 means the object is not a target for this role. A higher number is the tool tier it
        // needs.
        switch (target)
        {
            case TreeBase treeBase:
                return woodcutter ? treeBase.m_minToolTier : -1;
            case TreeLog treeLog:
                return woodcutter ? treeLog.m_minToolTier : -1;
            case MineRock mineRock:
                return woodcutter ? -1 : mineRock.m_minToolTier;
            case MineRock5 mineRock5:
                return woodcutter ? -1 : mineRock5.m_minToolTier;
            case Destructible destructible:
                var name = destructible.gameObject.name;
                // && binds tighter than ||. A woodcutter takes any name with "stub", or a
                // Tree-type object that is not a bush, shrub, sapling or plant. A miner takes only
                // names containing "rock".
                var tree = woodcutter
                    ? name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0
                      || destructible.m_destructibleType == DestructibleType.Tree
                      && name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) < 0
                      && name.IndexOf("shrub", StringComparison.OrdinalIgnoreCase) < 0
                      && destructible.GetComponent<Plant>() == null
                      && name.IndexOf("sapling", StringComparison.OrdinalIgnoreCase) < 0
                    : name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0;
                return tree ? destructible.m_minToolTier : -1;
        }
        return -1;
    }

    private static bool NearBuildings(Vector3 point, float radius)
    {
        if (s_pieceMaskWork == 0)
        {
            s_pieceMaskWork = LayerMask.GetMask("piece", "piece_nonsolid");
        }
        // Any collider on a piece layer with a WearNTear above it inside the sphere counts as a
        // building.
        foreach (var collider in Physics.OverlapSphere(point, radius, s_pieceMaskWork))
        {
            if (collider.GetComponentInParent<WearNTear>() != null)
            {
                return true;
            }
        }
        return false;
    }
}
