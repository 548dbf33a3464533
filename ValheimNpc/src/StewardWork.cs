/*
 * Runs a hired steward NPC: it picks one duty at a time from a fixed priority chain (pay wages,
 * move coins into the treasury, find beds for homeless workers, reconcile feuding mates) and
 * builds a status report for a banner stand point. The steward and its settlement mates are
 * matched by comparing base positions on the horizontal plane within 4 units, so workers tied to
 * the same stand point count as one settlement. Wage debt is kept as the last paid day in each
 * NPC's ZDO. The steward takes coins from the treasury chests and then sends an RPC, and the paid
 * NPC's owner moves that day forward. Each finder returns a WorkTask whose Valid and Act closures
 * capture the chosen chest or NPC; the settle and peace finders also set their own cooldown
 * timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
        internal static VikingNpc StewardAt(Vector3 standPoint)
        {
            // Returns the first match in All, so if two stewards share one base point, the one
            // that comes earlier in All is the steward. The 4-unit distance ignores height.
            return All.FirstOrDefault(npc => npc != null && npc.m_nview != null && npc.m_nview.IsValid()
                && npc.IsHired() && npc.HasJob(VikingJob.Steward) && npc.HasBase() && !npc.IsDowned()
                && Utils.DistanceXZ(npc.BasePosition, standPoint) < 4f);
        }

        // Староста — он только в одном экземпляре: второго на той же точке жилья нет.
        private bool HasStewardHere()
        {
            // Without a base or a worker role there is no settlement to compare, so this NPC
            // cannot count as a second steward.
            if (!HasBase() || !IsWorker()) return false;
            // The NPC that StewardAt returns gets false here, and any other steward on the same
            // point gets true.
            VikingNpc first = StewardAt(BasePosition);
            return first != null && first != this;
        }

        private List<VikingNpc> SettlementMates()
        {
            // The caller matches its own base, so it is included in the list, and so are other
            // stewards; the 4-unit test matches the one in StewardAt.
            return All.Where(npc => npc != null && npc.m_nview != null && npc.m_nview.IsValid() && npc.IsHired()
                && npc.IsWorker() && npc.HasBase() && Utils.DistanceXZ(npc.BasePosition, BasePosition) < 4f).ToList();
        }

        private List<Container> MyTreasury()
        {
            // With no base this returns an empty list, so payday and coin collection find nothing
            // to do.
            return HasBase()
                ? TreasuryChests(BasePosition, MyRadius)
                : new List<Container>();
        }

        // --- Планировщик: что на сегодня первее ---

        private WorkTask FindStewardTask()
        {
            if (!HasBase()) { m_workProblem = "$vnpc_problem_no_banner"; return null; }
            // The ?? chain sets the priority: a later finder runs only when every earlier one
            // returned null. A finder can set m_workProblem and still return null, and the chain
            // then goes on to the next finder.
            return FindPaydayTask() ?? FindCollectCoinsTask() ?? FindSettleInTask() ?? FindPeaceTask();
        }

        private WorkTask FindPaydayTask()
        {
            if (!WagesOn) return null;
            // Skips the trip when no mate who is paid a wage owes any days.
            if (SettlementMates().Where(npc => npc.PaysWage() && npc.WageDueDays() > 0).ToList().Count == 0) return null;
            // Only treasury chests that hold coins are offered to Nearest; if none are left, the
            // problem text is set instead.
            Container chest = Nearest(MyTreasury().Where(c => c.GetInventory().CountItems("$item_coins") > 0).ToList());
            if (chest == null) { m_workProblem = "$vnpc_problem_treasury_empty"; return null; }
            // The chest is only where the steward walks to; Act pays from every treasury chest
            // through PayEveryone.
            return new WorkTask
            {
                Kind = TaskKind.Custom, Target = chest, Point = chest.transform.position, Reach = ChestReach,
                Cooldown = 3f,
                Valid = () => chest != null,
                Act = task =>
                {
                    int paid = PayEveryone();
                    // Act returns true whether or not anyone was paid; the cheer and the line are
                    // played only when at least one NPC received wages.
                    if (paid > 0)
                    {
                        m_zanim.SetTrigger("emote_cheer");
                        // The integer Random.Range excludes its upper bound, so this picks variant
                        // 1, 2 or 3.
                        Say($"$vnpc_say_payday_{UnityEngine.Random.Range(1, 4)}");
                        Plugin.Log.LogInfo($"Староста {GetDisplayName()}: выдал жалованье ({paid} чел.)");
                    }
                    return true;
                },
            };
        }

        // Выдаёт жалованье всем, кому положено, по очереди; возвращает число получивших.
        private int PayEveryone()
        {
            List<Container> chests = MyTreasury();
            int paid = 0;
            foreach (VikingNpc npc in SettlementMates().Where(npc => npc.PaysWage() && npc.WageDueDays() > 0))
            {
                // Coins owed for the whole debt. For example, 3 days due at 5 coins a day gives
                // need = 15.
                int need = npc.WageDueDays() * Plugin.WageCoins.Value;
                int got = 0;
                foreach (Container chest in chests)
                {
                    // Takes what is still missing or what the chest holds, whichever is less;
                    // empty chests and a fully covered need are skipped.
                    int take = Mathf.Min(need - got, chest.GetInventory().CountItems("$item_coins"));
                    if (take <= 0) continue;
                    // Ownership of the chest is claimed before its inventory is changed.
                    chest.GetComponent<ZNetView>().ClaimOwnership();
                    chest.GetInventory().RemoveItem("$item_coins", take);
                    got += take;
                    if (got >= need) break;
                }
                // Coins are converted back into whole days. For example, 12 coins collected at 5
                // per day gives a wage of 2, and the 2 extra coins are already removed from the
                // chests.
                int wage = got / Plugin.WageCoins.Value; // рваная сумма сгорает
                // A wage of 0 means the chests together held less than one day's pay, so mates
                // later in the list would get nothing and the loop stops.
                if (wage <= 0) break;
                // The RPC carries whole days, not coins; the NPC's owner updates its paid day in
                // RPC_WagePaid.
                npc.m_nview.InvokeRPC("VNPC_WagePaid", wage);
                paid++;
            }
            return paid;
        }

        // Долг по жалованью в днях, не больше недели.
        internal int WageDueDays()
        {
            // If the view is invalid or no paid day was ever stored, last is 0 and no wage is
            // owed.
            int last = m_nview.IsValid() ? Zdo.GetInt(PaidDayKey, 0) : 0;
            // Days since the last payment, capped at MaxWageArrears. A stored day that is later
            // than Today clamps to 0.
            return last > 0 ? Mathf.Clamp(Today() - last, 0, MaxWageArrears) : 0;
        }

        private void RPC_WagePaid(long sender, int days)
        {
            // Only the ZDO owner writes the paid day, and non-positive day counts are ignored.
            if (!m_nview.IsOwner() || days <= 0) return;
            int today = Today();
            int due = WageDueDays();
            // Starting from the capped debt window, the paid day moves forward by the days paid,
            // but never past today. Example: today 20, stored day 10, cap 7 gives due 7; max(10,
            // 13) = 13, plus 2 paid days makes 15, so 5 days are still due.
            Zdo.Set(PaidDayKey, Mathf.Max(Zdo.GetInt(PaidDayKey, 0), today - due) + Mathf.Min(days, due));
            // The "paid" line is spoken only when a strike had been announced and OnStrike now
            // returns false.
            if (m_strikeAnnounced && !OnStrike())
            {
                m_strikeAnnounced = false;
                Say($"$vnpc_say_paid_{UnityEngine.Random.Range(1, 3)}");
            }
        }

        private WorkTask FindCollectCoinsTask()
        {
            List<Container> treasury = MyTreasury();
            // Without any treasury chest there is nowhere to put coins, so collection is skipped.
            if (treasury.Count == 0) return null;
            // Candidates are chests in the radius that are outside the treasury, belong to the
            // steward's faction, are not in use, hold coins and are not blacklisted.
            Container source = Nearest(FindInRadius<Container>(BasePosition, MyRadius)
                .Where(c => IsChest(c) && !treasury.Contains(c) && NpcSettlements.PieceFaction(c) == Faction()
                    && !c.IsInUse() && c.GetInventory().CountItems("$item_coins") > 0 && !IsBlacklisted(c)).ToList());
            if (source == null) return null;
            return new WorkTask
            {
                Kind = TaskKind.Custom, Target = source, Point = source.transform.position, Reach = ChestReach,
                Cooldown = 2f,
                Valid = () => source != null && source.GetInventory().CountItems("$item_coins") > 0,
                Act = task =>
                {
                    // The depot is chosen when Act runs, as the treasury chest nearest to where
                    // the steward stands at that moment.
                    Container depot = MyTreasury().OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
                    int count = source.GetInventory().CountItems("$item_coins");
                    // Returning true ends the task even if there was nothing to move.
                    if (depot == null || count <= 0) return true;
                    source.GetComponent<ZNetView>().ClaimOwnership();
                    depot.GetComponent<ZNetView>().ClaimOwnership();
                    int stashed = 0;
                    // Adds coins in stacks of at most 999. For example, 1500 coins go in as 999
                    // and then 501, and the loop stops at the first AddItem call that returns
                    // null.
                    while (stashed < count)
                    {
                        int stack = Mathf.Min(count - stashed, 999);
                        if (depot.GetInventory().AddItem("Coins", stack, 1, 0, 0L, "", false) == null) break;
                        stashed += stack;
                    }
                    if (stashed > 0)
                    {
                        // Coins are removed from the source only after they were added to the
                        // depot, and only as many as were counted as stashed.
                        source.GetInventory().RemoveItem("$item_coins", stashed);
                        Plugin.Log.LogInfo($"Староста {GetDisplayName()}: {stashed} монет — в казну");
                    }
                    else Blacklist(source); // казна полна — сундук в чёрный список
                    return true;
                },
            };
        }

        private WorkTask FindSettleInTask()
        {
            // m_stewardSettleAt throttles how often the steward looks for homeless mates.
            if (Time.time < m_stewardSettleAt) return null;
            // Picks the homeless mate nearest to the steward, leaving out the steward itself and
            // anyone asleep or downed.
            VikingNpc homeless = SettlementMates().Where(npc => npc != this && !npc.HasHome() && !npc.IsSleeping() && !npc.IsDowned())
                .OrderBy(npc => Vector3.Distance(npc.transform.position, transform.position)).FirstOrDefault();
            if (homeless == null) return null;
            // The 30-second wait starts as soon as a target is found, whether or not the task
            // later succeeds.
            m_stewardSettleAt = Time.time + 30f;
            return new WorkTask
            {
                Kind = TaskKind.Custom, Target = homeless, Point = homeless.transform.position, Reach = 3f,
                Cooldown = 3f,
                Valid = () => homeless != null && homeless.m_nview.IsValid() && !homeless.HasHome(),
                Act = task =>
                {
                    m_ai.LookTowards(homeless.transform.position - transform.position);
                    m_zanim.SetTrigger("emote_point");
                    // The homeless NPC's owner then tries to claim a bed in RPC_SettleIn.
                    homeless.m_nview.InvokeRPC("VNPC_SettleIn");
                    Say($"$vnpc_say_settle_{UnityEngine.Random.Range(1, 3)}");
                    return true;
                },
            };
        }

        private void RPC_SettleIn(long sender)
        {
            // The request is ignored on non-owners, by an NPC that already has a home, and by one
            // without a base.
            if (!m_nview.IsOwner() || HasHome() || !HasBase()) return;
            // A claimed bed raises mood by 10, capped at 100; for example, 95 becomes 100.
            if (TryClaimBedNear(BasePosition, MyRadius, true)) { Zdo.Set(MoodKey, Mathf.Min(100f, Mood() + 10f)); return; }
            Say("$vnpc_say_settle_nobed");
        }

        private WorkTask FindPeaceTask()
        {
            // Peacemaking runs only when relations are enabled and the StewardPeaceEverySeconds
            // wait has passed.
            if (!Plugin.RelationsEnabled.Value || Time.time < m_stewardPeaceAt) return null;
            List<VikingNpc> mates = SettlementMates();
            foreach (VikingNpc mate in mates)
            {
                if (mate == this || mate.IsSleeping() || mate.IsDowned()) continue;
                // Only how mate rates the other is checked; a score of -50 or lower counts as a
                // feud.
                VikingNpc enemy = mates.FirstOrDefault(other => other != mate && other.m_nview.IsValid() && mate.RelationTo(other.NetView.GetZDO().m_uid) <= -50f);
                if (enemy == null) continue;
                // The first feuding pair in list order wins, and the cooldown starts once that
                // pair is found.
                m_stewardPeaceAt = Time.time + StewardPeaceEverySeconds;
                // The pair is copied into locals that the closures below capture.
                VikingNpc first = mate, second = enemy;
                return new WorkTask
                {
                    Kind = TaskKind.Custom, Target = first, Point = first.transform.position, Reach = 3f,
                    Cooldown = 3f,
                    Valid = () => first != null && first.m_nview.IsValid() && second != null && second.m_nview.IsValid(),
                    Act = task =>
                    {
                        m_ai.LookTowards(first.transform.position - transform.position);
                        m_zanim.SetTrigger("emote_toast");
                        // Each side gets an RPC that names the other side's uid together with 30,
                        // so the records on both sides are touched.
                        first.m_nview.InvokeRPC("VNPC_Relate", second.NetView.GetZDO().m_uid, 30f);
                        second.m_nview.InvokeRPC("VNPC_Relate", first.NetView.GetZDO().m_uid, 30f);
                        Say($"$vnpc_say_peace_{UnityEngine.Random.Range(1, 3)}");
                        Plugin.Log.LogInfo($"Староста {GetDisplayName()}: мирит {first.GetDisplayName()} и {second.GetDisplayName()}");
                        return true;
                    },
                };
            }
            // No feud was found, so no cooldown is set and the next call searches again.
            return null;
        }

        // --- Отчёт старосты ---

        internal static List<string> StewardReport(Vector3 standPoint, int foodPortions)
        {
            List<string> lines = new List<string>();
            VikingNpc steward = StewardAt(standPoint);
            // Without a steward at this stand point, the report is a single grey line.
            if (steward == null)
            {
                lines.Add("<color=#a0a0a0>$vnpc_steward_none</color>");
                return lines;
            }
            List<VikingNpc> mates = steward.SettlementMates();
            // The head count is at least 1, so the food division below never divides by zero;
            // mates include the steward.
            int count = Mathf.Max(1, mates.Count);
            if (WagesOn)
            {
                // Coins are summed over the treasury chests around the given stand point, which
                // StewardAt placed within 4 units of the steward's base.
                int coins = TreasuryChests(standPoint, steward.MyRadius).Sum(c => c.GetInventory().CountItems("$item_coins"));
                int daily = mates.Count(npc => npc.PaysWage()) * Plugin.WageCoins.Value;
                // Integer days of wages left. Example: 100 coins with 3 paid mates at 5 coins each
                // is 15 a day, so 6 days; with no paid mates it shows ∞.
                string days = daily > 0 ? (coins / daily).ToString() : "∞";
                lines.Add($"$vnpc_steward_treasury: {coins} $vnpc_coins ({days} $vnpc_unit_day)");
            }
            if (Plugin.FoodNeeds.Value)
            {
                int need = count * Mathf.Max(1, Plugin.FoodGluttony.Value);
                // Example: 30 portions, 4 mates and a gluttony of 2 gives need = 8, so 30 / 8 = 3
                // days.
                lines.Add($"$vnpc_steward_food: {foodPortions} ({foodPortions / need} $vnpc_unit_day)");
            }
            // With food needs on, a mate counts as hungry if it has not eaten today and has gone
            // FoodHungryDays or more without food; otherwise the mead drought limit of each NPC
            // decides.
            List<string> hungry = mates.Where(npc => Plugin.FoodNeeds.Value
                ? (!npc.AteToday() && npc.DaysWithoutFood() >= FoodHungryDays)
                : npc.DaysWithoutMead() >= npc.MeadDryDaysFor())
                .Select(npc => npc.GetDisplayName()).ToList();
            List<string> strikes = mates.Where(npc => npc.OnStrike()).Select(npc => npc.GetDisplayName()).ToList();
            List<string> homeless = mates.Where(npc => !npc.HasHome()).Select(npc => npc.GetDisplayName()).ToList();
            // The hungry line is added every time, while the strike and homeless lines appear only
            // when those lists are not empty.
            lines.Add(hungry.Count == 0 ? "$vnpc_steward_hungry_none" : "<color=#ff9060>$vnpc_steward_hungry: " + string.Join(", ", hungry) + "</color>");
            if (strikes.Count > 0) lines.Add("<color=#ff9060>$vnpc_steward_strike: " + string.Join(", ", strikes) + "</color>");
            if (homeless.Count > 0) lines.Add("<color=#ffd070>$vnpc_steward_homeless: " + string.Join(", ", homeless) + "</color>");
            return lines;
        }
    }
}
