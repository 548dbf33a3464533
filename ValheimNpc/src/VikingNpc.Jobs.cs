/*
 * Runs periodic chores for a viking NPC: a torch for a hired guard at night, removal of stray
 * torches, a daily evening bath, culling of oversized tame herds, and the requests a worker makes
 * to the settlement. Each update throttles itself with its own Time.time deadline field. Daily
 * limits are stored under ZDO keys (BathDayKey, RequestKey, RequestDayKey), so they live on the
 * networked object rather than in fields. Bath and cull do their work by building a WorkTask.
 * Whenever the hands change, m_gearSignature is set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimNpc;

public partial class VikingNpc
{
    /// <summary>
    /// The torch is cloned from the ObjectDB "Torch" prefab rather than taken from storage.
    /// m_nightTorch tracks that spawned item until it is removed again.
    /// </summary>
    private void UpdateNightTorch()
    {
        // A torch is wanted only by a hired guard in Home mode at night who is awake, not downed,
        // not seated, has no target creature and is not defending.
        bool wantTorch = IsHired() && GetJob() == VikingJob.Guard && m_modeCache == VikingMode.Home
                         && !IsSleeping() && !IsDowned() && !IsSeated() && EnvMan.IsNight() && m_ai.GetTargetCreature() == null
                         && !IsDefending();

        if (m_nightTorch != null)
        {
            // If something else has replaced the torch in hand, the spawned item is deleted and
            // forgotten. Returning here means a new torch can be made no earlier than the next
            // pass.
            if (!m_character.IsItemEquiped(m_nightTorch)) { m_character.GetInventory().RemoveItem(m_nightTorch); m_nightTorch = null; return; }
            // back to the weapon in daylight, a fight or a defence, once no swing is in progress
            if (!wantTorch && !m_character.InAttack())
            {
                m_character.UnequipItem(m_nightTorch, false);
                m_character.GetInventory().RemoveItem(m_nightTorch);
                m_nightTorch = null;
                m_gearSignature = null;
            }
            return;
        }

        // With no tracked torch and none wanted, leftover torches are cleared. DropStrayTorch
        // applies its own 2-second throttle.
        if (!wantTorch && !m_character.InAttack()) DropStrayTorch();
        // The InAttack check keeps the hands from being swapped mid-swing, both here and when
        // putting the torch away above.
        if (!wantTorch || m_character.InAttack()) return;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Torch") : null;
        ItemDrop torch = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (torch == null) return;
        ItemDrop.ItemData item = torch.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_equipped = false;
        // Durability is forced to at least 1, so a prefab whose max durability is 0 still yields a
        // usable torch.
        item.m_durability = Mathf.Max(1f, item.GetMaxDurability());

        ItemDrop.ItemData currentRight = s_rightItem(m_character);
        ItemDrop.ItemData currentLeft = s_leftItem(m_character);
        // A one-handed weapon stays in the right hand. The left item, and any other right-hand
        // item, is unequipped before the torch is added.
        bool keepRightHand = currentRight != null && currentRight.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
        if (currentLeft != null) m_character.UnequipItem(currentLeft, false);
        if (!keepRightHand && currentRight != null) m_character.UnequipItem(currentRight, false);
        // a full inventory refuses the add (logged once)
        if (!m_character.GetInventory().AddItem(item) || !m_character.EquipItem(item, false))
        {
            // The add may succeed while the equip fails, so the item is removed in both failure
            // cases. This keeps an unequipped torch out of the inventory.
            m_character.GetInventory().RemoveItem(item);
            m_gearSignature = null;                    // put the weapon back next pass
            if (!m_torchLogged)
            {
                m_torchLogged = true;
                Plugin.Log.LogWarning($"Факел стражника {GetDisplayName()}: не удалось взять (в руках: {currentRight?.m_shared.m_name ?? "—"} / {currentLeft?.m_shared.m_name ?? "—"})");
            }

            return;
        }

        m_nightTorch = item;
    }

    // ---- strays: torches carried off while the backpack holds none are taken off and removed ----

    private void DropStrayTorch()
    {
        if (Time.time < m_strayTorchAt) return;
        // The deadline is set before the backpack check, so the scan below runs at most once every
        // 2 seconds.
        m_strayTorchAt = Time.time + 2f;
        Inventory chest = m_backpack != null ? m_backpack.GetInventory() : null;
        if (chest != null && chest.GetAllItems().Any(item => item.m_shared.m_name == "$item_torch")) return;

        // ToList takes a snapshot, because removing items while enumerating the live inventory
        // list would break the enumeration.
        foreach (ItemDrop.ItemData stray in m_character.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_torch").ToList())
        {
            m_character.UnequipItem(stray, false);
            m_character.GetInventory().RemoveItem(stray);
            m_gearSignature = null;
        }
    }

    // ---- bath: any reachable chair whose prefab name says "bath" or "tub" ----

    // workers other than guards take a bath once a day in the evening.

    private static bool IsBath(Chair chair)
    {
        // the prefab's name decides
        if (chair == null) return false;
        // Matching is a case-insensitive substring test. A prefab named "HotTub" lowercases to
        // "hottub" and counts through "tub".
        string name = Utils.GetPrefabName(chair.gameObject).ToLowerInvariant();
        return name.Contains("bath") || name.Contains("tub");
    }

    /// <summary>
    /// True while the current task is sitting on a bath chair, both while walking there and while
    /// seated.
    /// </summary>
    private bool IsBathing() => m_task is { Kind: TaskKind.Sit, Target: Chair chair } && IsBath(chair);

    private void UpdateBath()
    {
        if (!IsWorker() || !HasBase() || IsSleeping() || IsDowned() || GetJob() == VikingJob.Guard) return;
        int day = GameDay(Now);

        // m_seat is the chair actually occupied. The first pass on a game day writes that day to
        // the ZDO, so the mood bonus cannot repeat that day. Later passes only wait for the leave
        // time.
        if (m_seat != null && IsBath(m_seat))
        {
            // bathing: one soak a day buys the mood (+15, once), then after a while he gets out
            if (Zdo.GetInt(BathDayKey, -1) != day)
            {
                Zdo.Set(BathDayKey, day);
                ChangeMood(15f);
                Say($"$vnpc_say_bath_{Random.Range(1, 5)}");
                // Seated at Time.time 100, he stands up via StopWork on the first pass at or after
                // some time between 145 and 180.
                m_bathLeaveAt = Time.time + Random.Range(45f, 80f);
            }
            else if (m_bathLeaveAt > 0f && Time.time >= m_bathLeaveAt) { m_bathLeaveAt = 0f; StopWork(); }
            return;
        }

        // Skips the search if he has already bathed today, is on his way to a bath, is drinking,
        // or the 20-second search throttle has not expired.
        if (Zdo.GetInt(BathDayKey, -1) == day || IsBathing() || m_task is { Kind: TaskKind.Drink } || Time.time < m_bathSearchAt) return;
        // The bath window runs from EveningStart as a fraction of the day until night begins.
        if (EnvMan.instance == null || EnvMan.IsNight() || EnvMan.instance.GetDayFraction() < EveningStart) return;
        // The throttle starts only once the evening window is reached. Any later bail-out still
        // costs 20 seconds.
        m_bathSearchAt = Time.time + 20f;
        if (m_modeCache != VikingMode.Home || !HasDestination() || IsGoingHome() || IsResting() || IsExhausted()
            || IsDefending() || IsFeasting() || m_ai.GetTargetCreature() != null) return;

        Chair chairToBath = FindFreeBath();
        if (chairToBath == null) return;
        StopWork();
        // Records this viking as the chair's taker in the shared s_chairTakers map before the task
        // is set.
        s_chairTakers[chairToBath] = this;
        m_task = new WorkTask { Kind = TaskKind.Sit, Target = chairToBath, Point = chairToBath.m_attachPoint.position, Reach = 1.2f, StartedAt = Time.time };
    }

    private Chair FindFreeBath()
    {
        // The mask is built lazily. A value of 0 means it has not been computed yet.
        if (s_chairMask == 0) s_chairMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
        // A chair with several colliders appears several times in the overlap. seen.Add returns
        // true only the first time, so each chair is tested once.
        HashSet<Chair> seen = new();
        return Physics.OverlapSphere(WorkCenter, ZoneRadius, s_chairMask)
            .Select(collider => collider.GetComponentInParent<Chair>())
            .Where(chair => chair != null && seen.Add(chair) && chair.m_attachPoint != null && IsBath(chair)
                            && !IsBlacklisted(chair) && !ChairTakenByOther(chair) && !PlayerOnChair(chair))
            .OrderBy(chair => Vector3.Distance(chair.m_attachPoint.position, transform.position))
            .FirstOrDefault();
    }

    // ---- herding: the viking may cull tame animals when there's more of one herd than the limit (0 — never) ----

    private WorkTask FindCullTask()
    {
        int limit = Plugin.HerdLimit.Value;
        // A limit of 0 or less turns culling off entirely. Otherwise a herd is scanned at most
        // every 30 seconds.
        if (limit <= 0 || Time.time < m_cullAt) return null;
        m_cullAt = Time.time + 30f;

        // Herds are grouped by prefab name among tamed, living, non-player, non-viking creatures
        // that have a Tameable and stand inside the zone.
        Dictionary<string, List<Character>> herds = new();
        foreach (Character animal in global::Character.GetAllCharacters())
        {
            if (animal == null || animal.IsPlayer() || !animal.IsTamed() || animal.IsDead()) continue;
            if (IsViking(animal)) continue;
            if (animal.GetComponent<Tameable>() == null) continue;
            if (!InZone(animal.transform.position)) continue;
            string prefab = Utils.GetPrefabName(animal.gameObject);
            if (!herds.TryGetValue(prefab, out List<Character> herd)) herds[prefab] = herd = new List<Character>();
            herd.Add(animal);
        }

        // Only the first oversized herd with a cullable member yields a task, so at most one
        // animal is culled per scan. With a limit of 5 and 7 boars, one boar goes per 30-second
        // scan until 5 remain, provided enough of them are cullable.
        foreach (List<Character> herd in herds.Values.Where(herd => herd.Count > limit))
        {
            // the nearest cullable animal first
            Character victim = herd.Where(IsCullable).OrderBy(animal => Vector3.Distance(animal.transform.position, transform.position)).FirstOrDefault();
            // Valid drops the task if the victim dies or is destroyed first. Act strikes once and
            // returns true.
            if (victim != null)
                return new WorkTask
                {
                    Kind = TaskKind.Custom, Target = victim, Point = victim.transform.position, Reach = 2f, Cooldown = 1.5f,
                    Valid = () => victim != null && !victim.IsDead(),
                    Act = _ => { Cull(victim); return true; },
                };
        }

        return null;
    }

    // never a young one still growing up; otherwise only animals without a name of their own
    // (none, or one of the random starting names)
    private static bool IsCullable(Character animal)
    {
        // Having a Growup component is what marks an animal as still young here.
        if (animal.GetComponent<Growup>() != null) return false;
        ZNetView nview = animal.GetComponent<ZNetView>();
        // The name comes from the tamed-name ZDO value. It is treated as empty when there is no
        // valid net view.
        string name = nview != null && nview.IsValid() ? nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
        if (string.IsNullOrEmpty(name)) return true;
        Tameable tame = animal.GetComponent<Tameable>();
        // A stored name that matches the localized form of one of the random starting names still
        // counts as unnamed. Any other name protects the animal.
        return tame != null && tame.m_randomStartingName.Any(random => Localization.instance.Localize(random) == name);
    }

    private void Cull(Character animal)
    {
        if (animal == null || animal.IsDead()) return;
        m_ai.LookTowards(animal.transform.position - transform.position);
        m_zanim.SetTrigger("interact");
        // a blow well above the animal's max health
        HitData hit = new();
        // For an animal with 200 max health, the slash damage is 200 × 10 + 1000 = 3000.
        hit.m_damage.m_slash = animal.GetMaxHealth() * 10f + 1000f;
        hit.m_point = animal.GetCenterPoint();
        hit.m_dir = (animal.transform.position - transform.position).normalized;
        // The attacker is set so the hit is credited to this viking's character.
        hit.SetAttacker(m_character);
        animal.Damage(hit);
        Say($"$vnpc_say_cull_{Random.Range(1, 4)}");
    }

    // ---- requests: bed / mead / food / warmth / tool. A met request raises loyalty and mood. ----

    // The open request, with a mark for the dialog; null when there is none.
    internal string RequestLine()
    {
        // Non-workers and objects with an invalid net view never show a request.
        string kind = m_nview.IsValid() && IsWorker() ? Zdo.GetString(RequestKey, "") : "";
        // A stored kind of "mead" yields the tinted line "$vnpc_request: $vnpc_request_mead".
        return string.IsNullOrEmpty(kind) ? null : "<color=#ffd070>$vnpc_request: $vnpc_request_" + kind + "</color>";
    }

    private void UpdateRequests()
    {
        // Requests are checked at most every 20 seconds, and only for awake workers who have a
        // base.
        if (!IsWorker() || !HasBase() || IsSleeping() || Time.time < m_requestAt) return;
        m_requestAt = Time.time + 20f;

        string kind = Zdo.GetString(RequestKey, "");
        int day = GameDay(Now);
        if (!string.IsNullOrEmpty(kind))
        {
            // A request that has been met clears the kind and records the day, which starts the
            // 3-day gap checked below, and grants +3 loyalty and +10 mood.
            if (RequestMet(kind))
            {
                Zdo.Set(RequestKey, ""); Zdo.Set(RequestDayKey, day);
                ChangeLoyalty(3); ChangeMood(10f);
                Say($"$vnpc_say_request_thanks_{Random.Range(1, 4)}");
                MessageOwner("$vnpc_msg_request_done", false, false);
            }
            else if (day - Zdo.GetInt(RequestDayKey, day) >= 4)
            {
                // An unmet request lapses after 4 game days. One asked on day 10 is dropped on day
                // 14 with −5 mood. A missing day value defaults to today, so it never lapses at
                // once.
                Zdo.Set(RequestKey, ""); Zdo.Set(RequestDayKey, day);
                ChangeMood(-5f);
                Say("$vnpc_say_request_forgot");
            }

            return;
        }

        // A new request needs 3 days since the last one, daytime, and a 10% roll on each 20-second
        // check. The default of −100 lets a viking who has never asked ask right away.
        if (day - Zdo.GetInt(RequestDayKey, -100) < 3 || EnvMan.IsNight() || Random.value > 0.1f) return;
        List<string> open = RequestKinds.Where(k => !RequestMet(k)).ToList();
        if (open.Count == 0) return;                                 // everything is in place — nothing to ask for
        // The kind is picked at random from only the kinds that are currently unmet.
        string asked = open[Random.Range(0, open.Count)];
        Zdo.Set(RequestKey, asked); Zdo.Set(RequestDayKey, day);
        Say("$vnpc_say_request_" + asked);
        MessageOwner("$vnpc_msg_request: $vnpc_request_" + asked, false, false);
    }

    /// <summary>
    /// Thresholds are 3 mead or 10 food across the settlement's chests. An unknown kind counts as
    /// met, so a stale key is cleared on the next check.
    /// </summary>
    private bool RequestMet(string kind) => kind switch
    {
        "bed" => BedUsable(),
        "mead" => SettlementStock(IsMeadItem) >= 3,
        "food" => SettlementStock(IsFoodItem) >= 10,
        "warm" => HasWarmth(),
        "tool" => !NeedsTool(),
        _ => true,
    };

    /// <summary>
    /// Sums stack sizes over every container in the zone that passes IsChest. Two chests holding 2
    /// and 1 mead give 3, which meets the mead request.
    /// </summary>
    private int SettlementStock(Func<ItemDrop.ItemData, bool> match)
        => FindInZone<Container>().Where(IsChest).Sum(chest => chest.GetInventory().GetAllItems().Where(match).Sum(item => item.m_stack));

    // If the settlement has no tool at all for one of the viking's jobs, that's what to ask for.
    private bool NeedsTool()
    {
        // Each BestTool call uses a constant score of 0 only as a test of whether any matching
        // tool exists. A need counts only for jobs the viking actually has.
        bool needAxe = HasJob(VikingJob.Woodcutter) && BestTool(item => item.m_shared.m_damages.m_chop > 0f && (item.m_shared.m_skillType is Skills.SkillType.Axes or Skills.SkillType.WoodCutting), item => 0f) == null;
        bool needPick = HasJob(VikingJob.Miner) && BestTool(item => item.m_shared.m_damages.m_pickaxe > 0f, item => 0f) == null;
        bool needHammer = HasJob(VikingJob.Repairer) && BestTool(item => item.m_shared.m_name == "$item_hammer", item => 0f) == null;
        return needAxe || needPick || needHammer;
    }
}
