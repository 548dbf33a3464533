/*
 * Keeps a sleeping NPC pinned in its bed and runs the hunting side of the NPC. Awake non-hunter
 * workers collect nearby prey into a sighting list and pass it by RPC to a same-owner hunter, who
 * keeps up to 16 reported targets and chases the nearest. Hunters also walk over to NPCs holding
 * sightings to ask for them, or patrol random dry points. The rest of the file covers deed
 * counters, idle chatter, rain shelter, name colours and throttled tutorial prompts. It also
 * steers owned, non-hostile NPCs around Ash Lands lava.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimNpc;

public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
{
    /// <summary>
    /// Runs while asleep: snaps the NPC to the home position and the rotation stored in the ZDO
    /// (falling back to its current rotation) and stops its body. The animator state is logged
    /// once, either as soon as the lying pose is found reset or after 3 seconds of sleep.
    /// </summary>
    private void HoldInBed()
    {
        transform.SetPositionAndRotation(HomePosition, Zdo.GetQuaternion(HomeRotKey, transform.rotation));
        StopBody();
        if (m_bedAnimator == null) m_bedAnimator = GetComponentInChildren<Animator>();

        // True when the animator's downed bool has been switched off by something else, meaning
        // the lying pose was lost.
        bool slid = m_bedAnimator != null && !m_bedAnimator.GetBool(DownedAnimation);
        if ((slid || Time.time - m_sleepPoseSince > 3f) && !m_bedPoseLogged && m_bedAnimator != null)
        {
            m_bedPoseLogged = true;
            AnimatorStateInfo state = m_bedAnimator.GetCurrentAnimatorStateInfo(0);
            Plugin.Log.LogDebug(
                $"Сон {GetDisplayName()}: поза лёжа {(slid ? "была сброшена — ставим заново" : "на месте")}, " +
                $"аниматор {(m_bedAnimator.enabled ? "включён" : "выключен")}, скорость {m_bedAnimator.speed:0.0}, " +
                $"отсечение {m_bedAnimator.cullingMode}, состояние {state.shortNameHash} (кровать: {state.IsName(DownedAnimation)})");
        }

        // Set on every call so that a reset pose is restored on the next update.
        m_zanim.SetBool(DownedAnimation, true);
    }

    /// <summary>
    /// Only the owner reacts; after being woken and stood up, the NPC may not sit again for 10
    /// seconds.
    /// </summary>
    private void OnDamagedWhileSleeping(float damage, Character attacker)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        WakeUp();
        StopSitting();
        m_sitBlockedUntil = Time.time + 10f;
    }

    /// <summary>
    /// Wakes the NPC, then zeroes the stored bed user and bed ids and clears the going-home flag.
    /// </summary>
    private void ClearHome()
    {
        WakeUp();
        Zdo.Set(BedUserKey, 0L);
        Zdo.Set(BedIdKey, 0L);
        Zdo.Set(GoingHomeKey, false);
    }

    /// <summary>
    /// Takes 1.5 times the base radius (or the work radius without a base), raises it to at least
    /// FarWorkRadius, then caps it at the larger of ZoneRadius and the keep-loaded cap. Example:
    /// WorkRadius 20 gives 30; with FarWorkRadius 40 that becomes 40; with ZoneRadius 64 and cap 32
    /// the ceiling is 64, so the result is 40.
    /// </summary>
    private float HuntRange =>
        Mathf.Min(Mathf.Max((HasBase() ? MyRadius : WorkRadius) * 1.5f, Plugin.FarWorkRadius.Value),
            Mathf.Max(ZoneRadius, KeepLoaded.WorkCap(WorkCenter)));

    private bool InHuntRange(Vector3 point) => Vector3.Distance(point, WorkCenter) <= HuntRange;

    private bool LazyHunter => HasTrait(VikingTrait.Lazy);

    /// <summary>
    /// Reported prey is tried first; a Lazy hunter never searches for its own prey.
    /// </summary>
    private bool SpotPrey() => PickKnownPrey() || (!LazyHunter && FindPrey());

    /// <summary>
    /// Returns null when there is no scene, the instance is not loaded or it has no Character.
    /// </summary>
    private static Character FindCharacter(ZDOID id)
    {
        GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        return obj != null ? obj.GetComponent<Character>() : null;
    }

    /// <summary>
    /// At most every 3 seconds, for awake, non-downed workers that are not hunters. Dead or
    /// unloaded entries are pruned first, then new prey within SightingRange is added without
    /// duplicates until MaxSightings is reached.
    /// </summary>
    private void UpdatePreySightings()
    {
        if (!IsWorker() || HasJob(VikingJob.Hunter) || IsSleeping() || IsDowned() || Time.time < m_sightScanAt) return;
        m_sightScanAt = Time.time + 3f;
        m_sightings.RemoveAll(id =>
        {
            Character c = FindCharacter(id);
            return c is null || c.IsDead();
        });

        Vector3 here = transform.position;
        foreach (Character c in global::Character.GetAllCharacters())
        {
            if (m_sightings.Count >= MaxSightings) break;
            if (c != null && !c.IsDead() && IsPrey(c) && Vector3.Distance(c.transform.position, here) <= SightingRange && !m_sightings.Contains(c.GetZDOID()))
                m_sightings.Add(c.GetZDOID());
        }
        if (m_sightings.Count == 0) return;

        // Takes the first match in All order, not the nearest hunter.
        VikingNpc hunter = All.FirstOrDefault(npc => npc != null && npc != this && npc.m_nview.IsValid() && npc.GetOwnerId() == GetOwnerId() &&
                                                     npc.HasJob(VikingJob.Hunter) && !npc.IsDowned() && Vector3.Distance(npc.transform.position, here) <= TellRange);
        if (hunter != null) TellHunter(hunter);
    }

    /// <summary>
    /// Sends the pruned sightings to the hunter and then clears them, so each sighting is handed
    /// over once. The spoken report is limited to one every 20 seconds.
    /// </summary>
    private void TellHunter(VikingNpc hunter)
    {
        m_sightings.RemoveAll(id =>
        {
            Character c = FindCharacter(id);
            return c is null || c.IsDead();
        });
        if (m_sightings.Count == 0 || hunter == null || !hunter.m_nview.IsValid()) return;

        // Layout is the count followed by that many ZDOIDs, which is the order RPC_ReportPrey
        // reads them back.
        ZPackage package = new ZPackage();
        package.Write(m_sightings.Count);
        foreach (ZDOID id in m_sightings) package.Write(id);
        hunter.m_nview.InvokeRPC("VNPC_ReportPrey", package);

        if (Time.time >= m_tellAt)
        {
            m_tellAt = Time.time + 20f;
            // Up to three distinct creature names, joined after the localization token.
            string names = string.Join(", ", m_sightings.Select(FindCharacter).Where(c => c != null).Select(c => c.m_name).Distinct().Take(3));
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", "$vnpc_say_report_prey " + names);
        }
        m_sightings.Clear();
    }

    /// <summary>
    /// Runs on the owner of the NPC holding sightings; the id comes from AskAboutPrey, and the
    /// reply goes back through TellHunter.
    /// </summary>
    private void RPC_AskPrey(long sender, ZDOID hunterId)
    {
        if (!m_nview.IsOwner()) return;
        GameObject obj = ZNetScene.instance.FindInstance(hunterId);
        VikingNpc hunter = obj != null ? obj.GetComponent<VikingNpc>() : null;
        if (hunter != null) TellHunter(hunter);
    }

    /// <summary>
    /// Only an owning hunter accepts reports. Every id is read even once the list is full, so the
    /// package is consumed in full.
    /// </summary>
    private void RPC_ReportPrey(long sender, ZPackage package)
    {
        if (!m_nview.IsOwner() || !HasJob(VikingJob.Hunter)) return;
        int count = package.ReadInt();
        int added = 0;
        for (int i = 0; i < count; i++)
        {
            ZDOID id = package.ReadZDOID();
            // New ids are kept only while fewer than 16 are known; the rest are dropped.
            if (!m_knownPrey.Contains(id) && m_knownPrey.Count < 16) { m_knownPrey.Add(id); added++; }
        }
        // A thanks line (variant 1 to 3, since the integer Range excludes 4) is spoken only when
        // something was added, at most once per 20 seconds.
        if (added > 0 && Time.time >= m_thanksAt)
        {
            m_thanksAt = Time.time + 20f;
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_hunter_thanks_{Random.Range(1, 4)}");
        }
    }

    /// <summary>
    /// Drops known prey that is unloaded, dead, excluded by the settlement, blacklisted or outside
    /// HuntRange. It then takes the remaining one closest to this NPC, removes it from the list and
    /// makes it the current prey.
    /// </summary>
    private bool PickKnownPrey()
    {
        m_knownPrey.RemoveAll(id =>
        {
            Character c = FindCharacter(id);
            return c == null || c.IsDead() || !IsMyPrey(c) || IsBlacklisted(c) || !InHuntRange(c.transform.position);
        });
        Character next = m_knownPrey.Select(FindCharacter).Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (next == null) return false;
        m_knownPrey.Remove(next.GetZDOID());
        m_prey = next;
        m_preySince = Time.time;
        return true;
    }

    /// <summary>
    /// Picks the nearest same-owner NPC that holds sightings, is not downed and stands within
    /// HuntRange of the work centre; the ask task completes within 2.5 m.
    /// </summary>
    private WorkTask FindAskTask()
    {
        VikingNpc hunter = All.Where(npc => npc != null && npc != this && npc.m_nview.IsValid() && npc.GetOwnerId() == GetOwnerId() &&
                                            npc.m_sightings.Count > 0 && !npc.IsDowned() && InHuntRange(npc.transform.position))
            .OrderBy(npc => Vector3.Distance(npc.transform.position, transform.position)).FirstOrDefault();
        return hunter != null ? new WorkTask { Kind = TaskKind.Ask, Target = hunter, Reach = 2.5f, StartedAt = Time.time } : null;
    }

    /// <summary>
    /// Tries up to 6 random points inside HuntRange of the work centre and rejects any whose ground
    /// is at or below water level plus 0.5. Without a ZoneSystem the loop exits at once, so the 30
    /// fallback never takes part in a comparison.
    /// </summary>
    private WorkTask FindPatrolTask()
    {
        if (LazyHunter) return null;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        for (int i = 0; i < 6; i++)
        {
            Vector2 ring = Random.insideUnitCircle * HuntRange;
            Vector3 p = WorkCenter + new Vector3(ring.x, 0f, ring.y);
            if (ZoneSystem.instance == null) break;
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            if (p.y <= water + 0.5f) continue;
            return new WorkTask { Kind = TaskKind.Walk, Point = p, Reach = 3f, StartedAt = Time.time };
        }
        return null;
    }

    /// <summary>
    /// The target here is the NPC holding sightings; it is sent this NPC's id so its RPC_AskPrey
    /// can report back to it.
    /// </summary>
    private void AskAboutPrey(WorkTask task)
    {
        VikingNpc hunter = task.Target as VikingNpc;
        if (hunter == null || !hunter.m_nview.IsValid()) return;
        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_hunter_ask_{Random.Range(1, 4)}");
        hunter.m_nview.InvokeRPC("VNPC_AskPrey", Zdo.m_uid);
    }

    /// <summary>
    /// The parsed skip set is cached for 2 seconds. With no settlement or ZDO manager, a null
    /// string is handed to the parser.
    /// </summary>
    private HashSet<string> HuntSkipped()
    {
        if (m_huntSkip != null && Time.time < m_huntSkipAt) return m_huntSkip;
        m_huntSkipAt = Time.time + 2f;
        ZDOID settlement = GetSettlementId();
        ZDO zdo = settlement.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(settlement);
        m_huntSkip = ParseFarmSkip(zdo?.GetString(HuntSkipKey, ""));
        return m_huntSkip;
    }

    /// <summary>
    /// Matches by prefab name, so excluding one prefab excludes every creature of that type.
    /// </summary>
    private bool IsMyPrey(Character character)
    {
        return IsPrey(character) && !HuntSkipped().Contains(Utils.GetPrefabName(character.gameObject));
    }

    /// <summary>
    /// Parses the comma-separated config, trims entries, drops empty ones and removes
    /// case-insensitive duplicates, keeping the first spelling. The display name comes from the
    /// prefab's Character when the scene can resolve it. Example: "Deer" yields the drops string
    /// "TrophyDeer|RawMeat".
    /// </summary>
    internal static List<(string Prefab, string Name, string Drops)> HuntPreyList()
    {
        var list = new List<(string, string, string)>();
        foreach (string raw in (Plugin.HuntPrey.Value ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(raw) : null;
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            string name = character != null ? character.m_name : raw;
            list.Add((raw, name, "Trophy" + raw + "|RawMeat"));
        }
        return list;
    }

    /// <summary>
    /// Owner-only and only for hired NPCs; a boss kill increments both the kill and the boss-kill
    /// counters.
    /// </summary>
    private void RPC_AddKill(long sender, bool boss)
    {
        if (!m_nview.IsOwner() || !IsHired()) return;
        Zdo.Set(KillsKey, Zdo.GetInt(KillsKey, 0) + 1);
        if (boss) Zdo.Set(BossKillsKey, Zdo.GetInt(BossKillsKey, 0) + 1);
    }

    private void CountWork()
    {
        if (m_nview.IsOwner()) Zdo.Set(WorkDoneKey, Zdo.GetInt(WorkDoneKey, 0) + 1);
    }

    /// <summary>
    /// The stored hire stamp is subtracted from Now as TimeSpan ticks, then divided by the day
    /// length in seconds and truncated. A result of 2.9 days shows as 2; negatives clamp to 0, and
    /// an unset stamp gives 0.
    /// </summary>
    private int DaysServed()
    {
        long hired = m_nview.IsValid() ? Zdo.GetLong(HiredAtKey, 0L) : 0L;
        return hired != 0 ? Mathf.Max(0, (int)(new TimeSpan(Now - hired).TotalSeconds / DayLengthSeconds)) : 0;
    }

    /// <summary>
    /// Each stat takes icon prefab names, the shown value and a label token.
    /// </summary>
    private void AddDeedStats(VikingDialog.Extras extras)
    {
        extras.Stat("TrophyDeer|TrophyBoar", Zdo.GetInt(KillsKey, 0).ToString(), "$vnpc_deed_kills")
            .Stat("TrophyEikthyr|TrophyTheElder", Zdo.GetInt(BossKillsKey, 0).ToString(), "$vnpc_deed_bosses")
            .Stat("Hammer", Zdo.GetInt(WorkDoneKey, 0).ToString(), "$vnpc_deed_work")
            .Stat("Rested", $"{DaysServed()} $vnpc_unit_day", "$vnpc_deed_days");
    }

    /// <summary>
    /// The owner writes the hire stamp on the first call that finds it unset; DaysServed counts
    /// from it. Sleeping NPCs skip the chatter.
    /// </summary>
    private void UpdateIdleChatter()
    {
        if (!IsHired() || IsDowned()) return;
        if (m_nview.IsOwner() && Zdo.GetLong(HiredAtKey, 0L) == 0L) Zdo.Set(HiredAtKey, Now);
        if (IsSleeping()) return;

        // On guard duty at night with no target, a whisper is tried every 240 to 480 seconds; it
        // is only spoken when another awake guard is within 8 m.
        if (GetJob() == VikingJob.Guard && EnvMan.IsNight() && Time.time >= m_whisperAt && m_ai.GetTargetCreature() == null)
        {
            m_whisperAt = Time.time + Random.Range(240f, 480f);
            VikingNpc other = SettlementGuards().FirstOrDefault(g => g != this && !g.IsSleeping() && Vector3.Distance(g.transform.position, transform.position) < 8f);
            if (other != null)
            {
                Say($"$vnpc_say_whisper_{Random.Range(1, 5)}");
                // The reply is scheduled 3 seconds later, but only if this client owns the other
                // guard.
                if (other.m_nview.IsOwner()) other.SayLater($"$vnpc_say_whisper_reply_{Random.Range(1, 4)}", 3f);
            }
        }

        // With a rival nearby, a coin toss is tried every 480 to 900 seconds and happens half the
        // time, with the outcome called 3 seconds later.
        if (m_rivalNear && Time.time >= m_coinAt)
        {
            m_coinAt = Time.time + Random.Range(480f, 900f);
            if (Random.value < 0.5f)
            {
                Say("$vnpc_say_coin_call");
                SayLater(Random.value < 0.5f ? "$vnpc_say_coin_heads" : "$vnpc_say_coin_tails", 3f);
            }
        }
    }

    /// <summary>
    /// Only when it is wet and the NPC has a home; it does nothing once the NPC is in shelter
    /// within 4 m (XZ) of home. Otherwise it anchors to home with a 1 m wander range.
    /// </summary>
    private void ShelterFromRain()
    {
        if (!EnvMan.IsWet() || !HasHome() || (InShelter() && Utils.DistanceXZ(transform.position, HomePosition) < 4f)) return;
        SetAnchor(HomePosition);
        m_ai.m_randomMoveRange = 1f;
        // The day is stored only when the line is spoken, so the 30% roll is repeated on each call
        // until it succeeds once that day.
        if (m_rainSayDay != GameDay(Now) && Random.value < 0.3f)
        {
            m_rainSayDay = GameDay(Now);
            Say($"$vnpc_say_rain_shelter_{Random.Range(1, 4)}");
        }
    }

    /// <summary>
    /// Checked in order: an unsurrendered outlaw is red, Freeholders green, anyone not owned by the
    /// local player white, workers tan. Everyone else is coloured by combat role.
    /// </summary>
    internal Color NameColor()
    {
        VikingFaction faction = Faction();
        if (faction == VikingFaction.Outlaws && !IsSurrendered()) return new Color(1f, 0.4f, 0.35f);
        if (faction == VikingFaction.Freeholders) return new Color(0.6f, 0.9f, 0.55f);
        if (!IsOwnedBy(Player.m_localPlayer)) return Color.white;
        if (IsWorker()) return new Color(0.85f, 0.8f, 0.7f);
        switch (GetCombatRole())
        {
            case CombatRole.Tank: return new Color(0.56f, 0.7f, 1f);
            case CombatRole.Archer: return new Color(0.6f, 0.9f, 0.5f);
            case CombatRole.Healer: return new Color(0.5f, 1f, 0.8f);
            case CombatRole.Mage: return new Color(0.75f, 0.6f, 1f);
            case CombatRole.Berserker: return new Color(1f, 0.5f, 0.4f);
            case CombatRole.Melee: return new Color(0.9f, 0.76f, 0.48f);
            default: return new Color(1f, 0.85f, 0.55f);
        }
    }

    /// <summary>
    /// Runs once per Tutorial instance (compared by reference) and adds only missing entries.
    /// Example: "vnpc_tut_hire" gets the label token "$vnpc_tut_hire_label".
    /// </summary>
    private static void EnsureTutorials()
    {
        if (Tutorial.instance == null || s_tutorialFilled == Tutorial.instance) return;
        s_tutorialFilled = Tutorial.instance;
        foreach (string name in Tutorials)
            if (!Tutorial.instance.m_texts.Any(text => text.m_name == name))
                Tutorial.instance.m_texts.Add(new Tutorial.TutorialText
                {
                    m_name = name,
                    m_label = "$" + name + "_label",
                    m_topic = "$" + name + "_topic",
                    m_text = "$" + name + "_text"
                });
    }

    /// <summary>
    /// Throttled to every 2 seconds and disabled by config; needs a living local player.
    /// </summary>
    internal static void UpdateTutorials()
    {
        if (Time.time < s_tutorialAt || !Plugin.Tutorials.Value) return;
        s_tutorialAt = Time.time + 2f;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || Tutorial.instance == null) return;
        EnsureTutorials();

        Vector3 here = player.transform.position;
        if (All.Any(npc => npc.m_nview.IsValid() && !npc.IsHired() && !npc.IsTrader() && !npc.IsOutlaw() && Vector3.Distance(npc.transform.position, here) < 10f))
            player.ShowTutorial("vnpc_tut_hire");
        if (CountHired(player) > 0) player.ShowTutorial("vnpc_tut_squad");
        if (All.Any(npc => npc.IsOwnedBy(player) && npc.IsWorker())) player.ShowTutorial("vnpc_tut_settlement");
        if (All.Any(npc => npc.m_nview.IsValid() && npc.IsTrader() && Vector3.Distance(npc.transform.position, here) < 10f))
            player.ShowTutorial("vnpc_tut_trader");

        // Only a banner within 40 m that belongs to an NPC settlement counts.
        SettlementBanner banner = SettlementBanner.FindNear(here, 40f);
        if (banner != null && NpcSettlements.IsNpcBanner(banner.NetView.GetZDO())) player.ShowTutorial("vnpc_tut_factions");
        MoreTutorials(player, here);
    }

    /// <summary>
    /// The else-if chain shows at most one of these prompts per call, in the order listed.
    /// </summary>
    private static void MoreTutorials(Player player, Vector3 position)
    {
        var mine = All.Where(npc => npc.m_nview.IsValid() && npc.IsOwnedBy(player) && !npc.IsTrader()).ToList();
        var settlers = mine.Where(npc => npc.IsWorker() && npc.HasBase()).ToList();
        SettlementBanner banner = SettlementBanner.FindNear(position, 15f);
        // A banner within 15 m counts as the player's when it is not an NPC settlement banner.
        bool playersBanner = banner != null && !NpcSettlements.IsNpcBanner(banner.NetView.GetZDO());

        if (mine.Any(npc => npc.IsDowned())) player.ShowTutorial("vnpc_tut_downed");
        else if (mine.Any(npc => npc.OnStrike())) player.ShowTutorial("vnpc_tut_strike");
        else if (Plugin.FoodNeeds.Value && settlers.Any(npc => !npc.AteToday() && npc.DaysWithoutFood() >= FoodHungryDays)) player.ShowTutorial("vnpc_tut_hungry");
        else if (settlers.Any(npc => npc.GetJob() == VikingJob.None)) player.ShowTutorial("vnpc_tut_jobs");
        else if (playersBanner && settlers.Count > 0) player.ShowTutorial("vnpc_tut_banner");
        else if (WagesOn && mine.Count > 0 && player.HaveSeenTutorial("vnpc_tut_squad")) player.ShowTutorial("vnpc_tut_wages");
        else if (Plugin.FoodNeeds.Value && settlers.Count > 0) player.ShowTutorial("vnpc_tut_food");
        else if (settlers.Count >= 3) player.ShowTutorial("vnpc_tut_rooms");
        else if (settlers.Count >= 4 && settlers.All(npc => !npc.HasJob(VikingJob.Steward))) player.ShowTutorial("vnpc_tut_steward");
        else if (mine.Count > 0 && player.HaveSeenTutorial("vnpc_tut_squad") && player.HaveSeenTutorial("vnpc_tut_wages")) player.ShowTutorial("vnpc_tut_look");
        else if (mine.Any(npc => npc.IsCompanion()) && player.HaveSeenTutorial("vnpc_tut_squad")) player.ShowTutorial("vnpc_tut_orders");
        else if (UnityEngine.Object.FindObjectsByType<QuestBoard>(FindObjectsSortMode.None).Any(b => b != null && b.m_nview != null && b.m_nview.IsValid() &&
                                                                                                     Vector3.Distance(b.transform.position, position) < 10f && !NpcSettlements.Has(b.m_nview.GetZDO()))) player.ShowTutorial("vnpc_tut_board");
        else if (player.HaveSeenTutorial("vnpc_tut_trader") && All.Any(npc => npc.IsOwnedBy(player) && npc.IsTrader())) player.ShowTutorial("vnpc_tut_market");
        else if (player.HaveSeenTutorial("vnpc_tut_factions") && settlers.Count > 0) player.ShowTutorial("vnpc_tut_architect");
        else if (HouseTemplates.All.Count > 0 && player.HaveSeenTutorial("vnpc_tut_architect")) player.ShowTutorial("vnpc_tut_blueprint");
    }

    /// <summary>
    /// Records the NPC's position as the last lava-safe point whenever it stands neither in lava
    /// nor on unsupported lava.
    /// </summary>
    private void UpdateLavaSafety()
    {
        if (IsHostile() || m_character.IsDead() || ZoneSystem.instance == null) return;
        var here = transform.position;
        if (m_character.InLava() || LavaDangerAt(here)) return;
        m_lastLavaSafe = here;
        m_haveLavaSafe = true;
    }

    /// <summary>
    /// Owner-only; it acts only when the NPC or the point 2 m ahead is in the Ash Lands. A new
    /// direction is computed when the sense timer expires or the wanted heading turns more than 15
    /// degrees; otherwise the cached choice is reused.
    /// </summary>
    internal void SteerAroundLava(ref Vector3 dir)
    {
        if (IsHostile() || !m_nview.IsOwner() || m_character.IsDead() || m_character.InLava()
            || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
        Vector3 raw = new Vector3(dir.x, 0f, dir.z);
        if (raw.sqrMagnitude < 0.0001f) return;
        raw.Normalize();
        Vector3 here = transform.position;
        var probe = here + raw * 2f;
        if (WorldGenerator.instance.GetBiome(here) != Heightmap.Biome.AshLands
            && WorldGenerator.instance.GetBiome(probe) != Heightmap.Biome.AshLands) return;
        if (Time.time >= m_lavaSenseAt || Vector3.Angle(raw, m_lavaDesired) > 15f)
        {
            m_lavaSenseAt = Time.time + LavaSenseSeconds;
            m_lavaDesired = raw;
            m_lavaChoice = ChooseLavaSafeDirection(here, raw);
        }
        // The vertical component of dir is kept. A zero choice cancels horizontal movement.
        dir = new Vector3(m_lavaChoice.x, dir.y, m_lavaChoice.z);
    }

    /// <summary>
    /// Cancels the move when the NPC stands in unsupported lava or any probe at 0.45, 0.9 or 1.6 m
    /// ahead is dangerous. The log line is limited to one every 30 seconds.
    /// </summary>
    internal void BlockUnsafeLavaStep(ref Vector3 dir)
    {
        if (IsHostile() || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()
            || ZoneSystem.instance == null) return;
        Vector3 step = new Vector3(dir.x, 0f, dir.z);
        if (step.sqrMagnitude < 0.0001f) return;
        step.Normalize();
        var here = transform.position;
        if (!(m_character.InLava() && LavaDangerAt(here)
              || LavaDangerAt(here + step * 0.45f) || LavaDangerAt(here + step * 0.9f)
              || LavaDangerAt(here + step * 1.6f))) return;
        dir = Vector3.zero;
        if (Time.time < m_lavaBlockLogAt) return;
        m_lavaBlockLogAt = Time.time + 30f;
        Plugin.Log.LogInfo($"{GetDisplayName()}: остановился у края лавы");
    }

    /// <summary>
    /// Tries LavaAngles in order and returns the first rotated heading whose probes at 0.8, 1.8 and
    /// 3 m are all clear, or zero when none is.
    /// </summary>
    private Vector3 ChooseLavaSafeDirection(Vector3 position, Vector3 desired)
    {
        foreach (float angle in LavaAngles)
        {
            Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * desired;
            if (!LavaDangerAt(position + candidate * 0.8f) && !LavaDangerAt(position + candidate * 1.8f) && !LavaDangerAt(position + candidate * 3f)) return candidate;
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Lava counts as dangerous only when no supporting surface is found above or just below it.
    /// </summary>
    private bool LavaDangerAt(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsLava(point, false)) return false;
        return !TrySafeLavaSupport(point, out _);
    }

    /// <summary>
    /// The ray starts 1.25 m above the point and runs 2.25 m, so it ends 1 m below. A hit counts
    /// only between 0.8 m below and 1.1 m above the point. Example: for y=10, a hit at 9.5 is
    /// accepted and one at 9.1 is not.
    /// </summary>
    private bool TrySafeLavaSupport(Vector3 point, out float surfaceY)
    {
        if (Physics.Raycast(point + Vector3.up * 1.25f, Vector3.down, out RaycastHit hit, 2.25f, ObstacleMask, QueryTriggerInteraction.Ignore)
            && hit.point.y >= point.y - 0.8f && hit.point.y <= point.y + 1.1f)
        {
            surfaceY = hit.point.y;
            return true;
        }
        surfaceY = point.y;
        return false;
    }
}
