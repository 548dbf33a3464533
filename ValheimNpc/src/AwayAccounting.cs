/*
 * Settles what a player's settlement made and ate while nobody had it loaded. Tick is called
 * repeatedly with throttle and first-run state that the caller holds. The first tick after load
 * compares the current network time with the timestamp stored on the banner's ZDO and, if enough
 * in-game days passed, runs Settle. Settle credits each non-hostile resident's job yield to nearby
 * eligible chests and removes one food item per resident per day. Every tick then re-stamps the
 * banner.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    internal static class AwayAccounting
    {
        /// <summary>
        /// Gap between Tick bodies, so the stored last-seen stamp lags real time by at most this
        /// much.
        /// </summary>
        private const float SeenStepSeconds = 30f;
        /// <summary>
        /// ZDO key holding ZNet time in ticks from the owner's latest Tick, read back on the next
        /// load to measure the absence.
        /// </summary>
        internal static readonly int LastSeenKey = "vnpc_away_seen".GetStableHashCode();

        /// <summary>
        /// Items per in-game day for each job; a job missing here yields nothing while away.
        /// </summary>
        private static readonly Dictionary<VikingJob, (string item, int perDay)[]> Yield =
            new()
            {
                { VikingJob.Woodcutter, new[] { ("Wood", 30) } },
                { VikingJob.Miner,      new[] { ("Stone", 30) } },
                { VikingJob.Hunter,     new[] { ("RawMeat", 4), ("LeatherScraps", 4), ("DeerHide", 2) } },
                { VikingJob.Fisher,     new[] { ("Fish1", 3) } },
                { VikingJob.Gatherer,   new[] { ("Raspberry", 8), ("Mushroom", 4) } },
            };

        internal static void Tick(SettlementBanner banner, ref float nextAt, ref bool settled)
        {
            // Only the valid owner of the banner's ZNetView acts, so one peer settles and stamps
            // the banner.
            if (Time.time < nextAt || banner == null || banner.NetView == null
                || !banner.NetView.IsValid() || !banner.NetView.IsOwner()
                || ZNet.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            nextAt = Time.time + SeenStepSeconds;

            ZDO zdo = banner.NetView.GetZDO();

            // NPC-поселения (вечный местный мир) проценты не берут — ни счётчик, ни расчёт.
            if (NpcSettlements.IsNpcBanner(zdo))
            {
                return;
            }

            long now = ZNet.instance.GetTime().Ticks;

            // settled belongs to the caller, so the settlement runs once per caller state even
            // though Tick repeats.
            if (!settled)
            {
                settled = true;
                long lastSeen = zdo.GetLong(LastSeenKey, 0L);

                // attended is true when KeepLoaded's radius key is positive and its near key is
                // zero, and then no away settlement is made.
                bool attended = zdo.GetInt(KeepLoaded.RadiusKey, 0) > 0
                    && zdo.GetInt(KeepLoaded.NearKey, 0) == 0;

                if (Plugin.AwayProduction.Value && lastSeen > 0L && !attended)
                {
                    // Elapsed seconds over the in-game day length, floored at 60 s and 1800 s
                    // without EnvMan; e.g. 9000 s with 1800 s days gives 5 days, then capped by
                    // AwayMaxDays.
                    double days = System.TimeSpan.FromTicks(now - lastSeen).TotalSeconds
                        / Mathf.Max(60f, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f);

                    // Gaps under a quarter day are ignored, e.g. 400 s at 1800 s per day is about
                    // 0.22.
                    if (days >= 0.25)
                    {
                        Settle(zdo, (float)System.Math.Min(days, Plugin.AwayMaxDays.Value));
                    }
                }
            }

            // Runs after the settlement check, since writing now first would make the gap zero.
            zdo.Set(LastSeenKey, now);
        }

        private static void Settle(ZDO banner, float days)
        {
            Vector3 banPos = banner.GetPosition();
            float banRadius = Settlements.RadiusOf(banner);

            // Chests within the banner radius plus 15 units, leaving out ones in use, ignored,
            // owned by a faction, or tagged Treasury or DoNotTouch; Distinct keeps each container
            // once.
            List<Container> chests = AreaScan.Components<Container>(banPos, banRadius + 15f,
                    LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.UseGlobal)
                .Where(c => c != null && VikingNpc.IsStorageChest(c) && !c.IsInUse() && !Plugin.IsIgnoredContainer(c)
                    && NpcSettlements.PieceFaction(c) == VikingFaction.None
                    && ChestTags.ModeOf(ChestTags.RuleZdo(c)) != ChestTags.Mode.Treasury
                    && ChestTags.ModeOf(ChestTags.RuleZdo(c)) != ChestTags.Mode.DoNotTouch)
                .Distinct().ToList();
            if (chests.Count == 0)
            {
                return;
            }

            // Residents are viking ZDOs whose base user and base id match the banner's uid and
            // whose HostileToKey is zero.
            List<ZDO> bascule = WorldScan.Of("VNPC_Viking")
                .Where(v => v.GetLong(VikingNpc.BaseUserKey, 0L) == banner.m_uid.UserID
                    && (uint)v.GetLong(VikingNpc.BaseIdKey, 0L) == banner.m_uid.ID
                    && v.GetLong(VikingNpc.HostileToKey, 0L) == 0L).ToList();
            if (bascule.Count == 0)
            {
                return;
            }

            Dictionary<string, int> loot = new();
            foreach (ZDO viking in bascule)
            {
                string order = viking.GetString(VikingNpc.JobsKey, "");
                int legacy = viking.GetInt(VikingNpc.JobKey, 0);

                // Both the job list string and the single job int go to ParseJobs, and a resident
                // with several jobs yields for each.
                foreach (VikingJob job in VikingNpc.ParseJobs(order, legacy))
                {
                    if (Yield.TryGetValue(job, out var prod))
                    {
                        foreach ((string item, int perDay) in prod)
                        {
                            // Rounded per resident and item before summing: two woodcutters over
                            // 2.5 days give 75 + 75 = 150 wood, while a hunter's 2 hides over 0.3
                            // days round 0.6 up to 1.
                            loot[item] = (loot.TryGetValue(item, out int got) ? got : 0)
                                + Mathf.RoundToInt(perDay * days);
                        }
                    }
                }
            }

            var deposited = new List<string>();
            foreach (var kvp in loot)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kvp.Key);
                if (prefab == null || kvp.Value <= 0)
                {
                    continue;
                }
                int allowance = SettlementResourceLimits.Limit(banner, kvp.Key);
                // A limit of zero or less means no cap; otherwise only the room left is added,
                // e.g. limit 200, stock 180, produced 75 gives 20.
                int target = allowance <= 0 ? kvp.Value
                    : Mathf.Min(kvp.Value, Mathf.Max(0, allowance - SettlementResourceLimits.Stock(banner, kvp.Key)));
                int put = Put(chests, prefab, target);
                if (put > 0)
                {
                    deposited.Add($"{kvp.Key} {put}");
                }
            }

            // One meal per resident per day, rounded once for the whole settlement.
            int meals = Mathf.RoundToInt(bascule.Count * days);
            int eaten = Eat(chests, meals);

            Plugin.Log.LogInfo($"Расчёт за отсутствие «{Settlements.NameOf(banner)}»: {days:0.0} дн., жителей {bascule.Count}; добыто: "
                + (deposited.Count > 0 ? string.Join(", ", deposited) : "ничего") + $"; съедено {eaten} из {meals}");
            // The on-screen message appears only if something was deposited or eaten; the log line
            // is always written.
            if (deposited.Count > 0 || eaten > 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize($"{Settlements.NameOf(banner)}: $vnpc_away_done {days:0.0} $vnpc_unit_day"));
            }
        }

        /// <summary>
        /// Fills chests that already hold most of the item first, in chunks of at most one max
        /// stack, moving on when a chest refuses a chunk, and returns how many were placed; 150
        /// wood with stack size 50 is three chunks.
        /// </summary>
        private static int Put(List<Container> chests, GameObject prefab, int amount)
        {
            int left = amount;
            var sample = prefab.GetComponent<ItemDrop>().m_itemData;

            foreach (Container c in chests.OrderByDescending(c => c.GetInventory().CountItems(sample.m_shared.m_name)))
            {
                if (left <= 0)
                {
                    break;
                }
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    continue;                       // НИКОГДА без захвата владения: гонка с клиентом = дюп
                }
                nv.ClaimOwnership();

                var inv = c.GetInventory();
                while (left > 0)
                {
                    int chunk = Mathf.Min(left, Mathf.Max(1, sample.m_shared.m_maxStackSize));
                    if (!inv.CanAddItem(prefab, chunk))
                    {
                        break;
                    }
                    inv.AddItem(prefab, chunk);
                    left -= chunk;
                }
            }
            return amount - left;
        }

        /// <summary>
        /// Removes edible consumables from chests in list order until meals are met and returns the
        /// count, which may fall short; each item counts as one meal.
        /// </summary>
        private static int Eat(List<Container> chests, int meals)
        {
            int eaten = 0;
            foreach (Container c in chests)
            {
                if (eaten >= meals)
                {
                    break;
                }
                var inv = c.GetInventory();
                // The item list is copied with ToList so removing items does not change the
                // sequence being walked.
                foreach (var food in inv.GetAllItems().Where(i => i.m_shared.m_food > 0f && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable).ToList())
                {
                    if (eaten >= meals)
                    {
                        break;
                    }
                    ZNetView nv = c.GetComponent<ZNetView>();
                    if (nv == null)
                    {
                        // A container without a valid ZNetView is left untouched and the next
                        // chest is tried.
                        break;
                    }
                    if (!nv.IsValid())
                    {
                        break;
                    }
                    nv.ClaimOwnership();
                    int take = Mathf.Min(food.m_stack, meals - eaten);
                    inv.RemoveItem(food, take);
                    eaten += take;
                }
            }
            return eaten;
        }
    }
}
