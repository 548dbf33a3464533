/*
 * Lets a hired viking eat a meal or honey from its settlement's chests. It also runs timed trait
 * behaviours (Chatterbox, Superstitious, Dreamer, Loner, Veteran) that set fields such as
 * m_lonerPace, m_veteranNear, m_amuletNear and m_inspiredUntil, and NewTraitsPace multiplies those
 * into one pace factor. Rumors take a round trip: AskRumor sends a routed request,
 * RPC_RumorRequest answers it on the server with nearby locations, and RPC_RumorList on the asking
 * client pins one place and has the NPC's owner stamp the rumor day. Static helpers look NPCs up
 * by Character and decide whether two characters are enemies or PvP opponents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc
    {
    // Eats the most plentiful food from the settlement's chests, tables first.
    private bool EatMeal(bool performEffects = true)
    {
        int portions = FoodPortionsPerDay();
        int eaten = 0;
        // Tables sort before other chests and nearer chests before farther ones, so portions are
        // removed in that order.
        List<Container> chests = FoodSources()
            .OrderBy(chest => DiningTables.IsTable(chest) ? 0 : 1)
            .ThenBy(chest => Vector3.Distance(chest.transform.position, transform.position))
            .ToList();
        // Picks one food kind: stacks are summed per shared name and the most plentiful wins, with
        // ties going to the lowest food + stamina + eitr total. For example, 10 raspberries beat 4
        // cooked meat whatever their values, and chosen is null when no chest holds food.
        string chosen = chests
            .SelectMany(chest => chest.GetInventory().GetAllItems().Where(IsFoodItem))
            .GroupBy(item => item.m_shared.m_name)
            .Select(group => new
            {
                Name = group.Key,
                Count = group.Sum(item => item.m_stack),
                Value = group.First().m_shared.m_food + group.First().m_shared.m_foodStamina + group.First().m_shared.m_foodEitr
            })
            .OrderByDescending(food => food.Count)
            .ThenBy(food => food.Value)
            .FirstOrDefault()?.Name;

        foreach (Container chest in chests)
        {
            // Only the chosen kind is taken, so a meal never mixes foods.
            List<ItemDrop.ItemData> food = chest.GetInventory().GetAllItems()
                .Where(item => IsFoodItem(item) && item.m_shared.m_name == chosen)
                .ToList();
            if (food.Count == 0)
            {
                continue;
            }

            // Ownership of the chest's network object is claimed before RemoveItem so this peer is
            // the one changing that inventory.
            chest.GetComponent<ZNetView>().ClaimOwnership();
            foreach (ItemDrop.ItemData item in food)
            {
                // Takes no more than is still needed. For example, with 3 portions and stacks of 2
                // then 5, it takes 2 and then 1.
                int take = Mathf.Min(item.m_stack, portions - eaten);
                chest.GetInventory().RemoveItem(item, take);
                eaten += take;
                if (eaten >= portions)
                {
                    break;
                }
            }
            if (eaten >= portions)
            {
                break;
            }
        }

        // The eat animation also plays for a partial meal.
        if (eaten > 0 && performEffects)
        {
            m_zanim.SetTrigger("eat");
            m_emotePauseUntil = Time.time + 2f;
        }
        // A partial meal keeps its items removed, but no timestamps are written and the caller
        // sees false.
        if (eaten < portions)
        {
            return false;
        }

        // A full meal also counts as the day's mead.
        Zdo.Set(LastFoodKey, Now);
        Zdo.Set(LastMeadKey, Now);
        if (performEffects)
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_food_{UnityEngine.Random.Range(1, 4)}");
        }
        return true;
    }

    // Catches up on a missed meal or mead a short while after being away.
    private void CatchUpAwayMeals()
    {
        // m_awayMealAt has three states. A negative value arms a 20 second delay, zero means idle,
        // and a positive value is the time the catch-up is due.
        if (m_awayMealAt < 0f)
        {
            m_awayMealAt = Time.time + 20f;
            return;
        }

        if (m_awayMealAt == 0f || Time.time < m_awayMealAt)
        {
            return;
        }

        // Cleared before acting, so the catch-up runs once per arming.
        m_awayMealAt = 0f;
        // When food is needed, mead is not checked in this run. EatMeal(false) skips the animation
        // and speech, and a full meal also stamps the mead time.
        if (Plugin.FoodNeeds.Value && !AteToday()
            && DaysWithoutFood() >= FoodHungryDays)
        {
            EatMeal(false);
        } else
        {
            if (!DrankToday() && DaysWithoutMead() >= 1)
            {
                // Takes the first chest in the zone of this NPC's faction that holds honey. One
                // honey counts as the day's mead.
                Container honeyChest = (from container in this.FindInZone<Container>()
                    where IsChest(container) && NpcSettlements.PieceFaction(container) == Faction()
                        && container.GetInventory().GetAllItems().Any(IsHoney)
                    select container).FirstOrDefault();
                ItemDrop.ItemData honey = ((honeyChest != null) ? honeyChest.GetInventory().GetAllItems().FirstOrDefault(IsHoney) : null);
                if (honey != null)
                {
                    honeyChest.GetComponent<ZNetView>().ClaimOwnership();
                    honeyChest.GetInventory().RemoveItem(honey, 1);
                    Zdo.Set(LastMeadKey, Now);
                }
            }
        }
    }

    /// <summary>
    /// Drinks one honey from the given chest with animation and speech. It does nothing when the
    /// chest holds no honey.
    /// </summary>
    private void EatHoney(Container chest)
    {
        ItemDrop.ItemData honey = chest.GetInventory().GetAllItems().FirstOrDefault(IsHoney);
        if (honey == null)
        {
            return;
        }

        chest.GetComponent<ZNetView>().ClaimOwnership();
        chest.GetInventory().RemoveItem(honey, 1);
        Zdo.Set(LastMeadKey, Now);
        m_zanim.SetTrigger("eat");
        m_emotePauseUntil = Time.time + 2f;
        m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_honey_{UnityEngine.Random.Range(1, 4)}");
    }

    private void RPC_Feast(long sender, long playerId)
    {
        // Only the owning peer acts, and only for the hiring player's request, on a worker who has
        // not drunk today and is awake and not downed.
        if (!m_nview.IsOwner() || GetOwnerId() != playerId || !IsWorker() || DrankToday() || IsSleeping() || IsDowned())
        {
            return;
        }

        // Clears the mead retry timer and overtime before switching from work to drinking.
        m_meadRetryAt = 0f;
        ResetOvertime();
        StopWork();
        StartDrinking();
    }

    private bool NightOwlBedTime()
    {
        // Without EnvMan the time of day is taken as 0.5. The result is true from 0.3 of the day
        // up to, but not including, EveningStart.
        float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
        return day >= 0.3f && day < EveningStart;
    }

    private static bool IsThunderstorm()
    {
        string environment = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
        // Matches any environment whose name contains "thunder", ignoring case.
        return environment != null && environment.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool StormScared()
    {
        return HasTrait(VikingTrait.Superstitious) && IsThunderstorm();
    }

    private float NewTraitsPace()
    {
        // The factors multiply. For example, a crowded Loner who is also a Veteran gets 1.15 ×
        // 1.15 ≈ 1.32, or ≈ 1.19 while inspired.
        float pace = 1f;
        if (HasTrait(VikingTrait.Loner))
        {
            pace *= m_lonerPace;
        }
        if (HasTrait(VikingTrait.Veteran))
        {
            pace *= 1.15f;
        }
        else if (m_veteranNear)
        {
            pace *= 0.95f;
        }
        if (HasTrait(VikingTrait.Superstitious) && m_amuletNear)
        {
            pace *= 0.9f;
        }
        if (Time.time < m_inspiredUntil)
        {
            pace *= 0.9f;
        }
        return pace;
    }

    private void UpdateNewTraits()
    {
        // Each update checks its own trait and timer. UpdateVeteran runs for every NPC because it
        // also sets m_veteranNear.
        UpdateChatterbox();
        UpdateSuperstitious();
        UpdateDreamer();
        UpdateLoner();
        UpdateVeteran();
    }

    // Chatterbox: while working, now and then strikes up a chat with a
    // nearby worker, who answers.
    private void UpdateChatterbox()
    {
        if (!HasTrait(VikingTrait.Chatterbox) || !IsWorking() || Time.time < m_chatAt)
        {
            return;
        }

        // The timer is reset before searching, so a failed search still waits the full 90 to 150
        // seconds.
        m_chatAt = Time.time + UnityEngine.Random.Range(90f, 150f);
        // The listener must be owned by this peer, so its AI can be stopped and turned here. It
        // must be an awake, non-downed worker within 6 m, and the first match is taken.
        VikingNpc listener = All.FirstOrDefault(npc => npc != this && npc.m_nview.IsValid() && npc.m_nview.IsOwner()
            && npc.IsWorker() && !npc.IsSleeping() && !npc.IsDowned()
            && Vector3.Distance(npc.transform.position, transform.position) < 6f);
        if (listener == null)
        {
            return;
        }

        m_ai.StopMoving();
        m_ai.LookTowards(listener.transform.position - transform.position);
        m_emotePauseUntil = Time.time + 4f;
        Say($"$vnpc_say_chat_{UnityEngine.Random.Range(1, 7)}");
        listener.m_ai.StopMoving();
        listener.m_ai.LookTowards(transform.position - listener.transform.position);
        listener.m_emotePauseUntil = Time.time + 3f;
        // A Grumpy listener answers from its own set of two lines.
        listener.Say(listener.HasTrait(VikingTrait.Grumpy)
            ? $"$vnpc_say_chat_grumpy_{UnityEngine.Random.Range(1, 3)}"
            : $"$vnpc_say_chat_reply_{UnityEngine.Random.Range(1, 5)}");
    }

    // Superstitious: an item stand with an attachment at the base calms the
    // worker; thunderstorms make them cower and complain.
    private void UpdateSuperstitious()
    {
        if (!HasTrait(VikingTrait.Superstitious))
        {
            return;
        }

        if (Time.time >= m_amuletCheckAt)
        {
            m_amuletCheckAt = Time.time + 30f;
            // Rechecked every 30 seconds. The amulet counts when the NPC has a base and any item
            // stand in its zone has an attachment.
            m_amuletNear = HasBase() && this.FindInZone<ItemStand>().Any(stand =>
                stand != null && stand.HaveAttachment());
        }

        if (IsThunderstorm() && !IsSleeping() && Time.time >= m_stormSayAt)
        {
            m_stormSayAt = Time.time + UnityEngine.Random.Range(40f, 80f);
            // Cowering happens only when idle, meaning no task, no target and not seated. The
            // complaint is said either way.
            if (m_task == null && m_ai.GetTargetCreature() == null && !IsSeated())
            {
                m_ai.StopMoving();
                m_zanim.SetTrigger("emote_cower");
                m_emotePauseUntil = Time.time + 3f;
            }
            Say($"$vnpc_say_storm_{UnityEngine.Random.Range(1, 5)}");
        }
    }

    // Dreamer: once a day, on a dry evening, stops to gaze at the sky and
    // is inspired for a while afterwards.
    private void UpdateDreamer()
    {
        if (!HasTrait(VikingTrait.Dreamer) || EnvMan.instance == null)
        {
            return;
        }

        // While the dream lasts, movement is stopped on every update and the emote pause is held
        // until it ends.
        if (Time.time < m_dreamUntil)
        {
            m_ai.StopMoving();
            m_emotePauseUntil = m_dreamUntil;
            return;
        }

        float day = EnvMan.instance.GetDayFraction();
        int today = GameDay(Now);
        // Window is day fraction 0.68 to 0.74. The day is stored in the ZDO, so each NPC dreams at
        // most once per game day, even across peers and reloads.
        if (day >= 0.68f && day < 0.74f && Zdo.GetInt(DreamDayKey, -1) != today
            && !IsSleeping() && m_ai.GetTargetCreature() == null && !EnvMan.IsWet())
        {
            if (IsWorking() || IsCompanion())
            {
                Zdo.Set(DreamDayKey, today);
                m_dreamUntil = Time.time + 18f;
                // Inspiration lasts 150 seconds after the 18 second gaze ends, and NewTraitsPace
                // reads it.
                m_inspiredUntil = m_dreamUntil + 150f;
                ChangeMood(10f);
                m_ai.StopMoving();
                // Looks opposite the sun direction with the vertical part removed, so the NPC
                // turns horizontally.
                m_ai.LookTowards(Vector3.Scale(-EnvMan.instance.GetSunDirection(), new Vector3(1f, 0f, 1f)));
                Say($"$vnpc_say_dream_{UnityEngine.Random.Range(1, 5)}");
            }
        }
    }

    // Loner / Crowd: nobody nearby -> slower pace; crowded -> faster, and
    // while working sometimes a remark.
    private void UpdateLoner()
    {
        if (!HasTrait(VikingTrait.Loner) || Time.time < m_lonerCheckAt)
        {
            return;
        }

        // Counts every valid, non-downed NPC, not only workers, every 3 seconds.
        m_lonerCheckAt = Time.time + 3f;
        Vector3 position = transform.position;
        int near = All.Count(npc => npc != this && npc.m_nview.IsValid() && !npc.IsDowned()
            && Vector3.Distance(npc.transform.position, position) < 12f);
        int crowded = All.Count(npc => npc != this && npc.m_nview.IsValid() && !npc.IsDowned()
            && Vector3.Distance(npc.transform.position, position) < 8f);
        // For example, nobody within 12 m gives 0.85, three within 8 m give 1.15, and one within 8
        // m gives 1.0.
        m_lonerPace = near == 0 ? 0.85f : crowded >= 3 ? 1.15f : 1f;

        if (crowded >= 3 && IsWorking() && Time.time >= m_crowdSayAt)
        {
            m_crowdSayAt = Time.time + UnityEngine.Random.Range(120f, 240f);
            Say($"$vnpc_say_crowd_{UnityEngine.Random.Range(1, 4)}");
        }
    }

    // Veteran: other workers of the same owner near a veteran note it; the
    // veteran now and then shares a word with those around.
    private void UpdateVeteran()
    {
        if (Time.time >= m_veteranCheckAt)
        {
            m_veteranCheckAt = Time.time + 3f;
            Vector3 position = transform.position;
            // Set for non-veterans with a veteran of the same owner within 15 m. Veterans
            // themselves always get false.
            bool otherVeteran = !HasTrait(VikingTrait.Veteran)
                && All.Any(npc => npc != this && npc.m_nview.IsValid() && !npc.IsDowned()
                    && npc.HasTrait(VikingTrait.Veteran) && npc.GetOwnerId() == GetOwnerId()
                    && Vector3.Distance(npc.transform.position, position) < 15f);
            m_veteranNear = otherVeteran;
        }

        // A veteran remarks every 180 to 360 seconds when any NPC is within 10 m and it is working
        // or a companion.
        if (HasTrait(VikingTrait.Veteran) && Time.time >= m_veteranSayAt
            && All.Any(npc => npc != this && npc.m_nview.IsValid()
                && Vector3.Distance(npc.transform.position, transform.position) < 10f)
            && (IsWorking() || IsCompanion()))
        {
            m_veteranSayAt = Time.time + UnityEngine.Random.Range(180f, 360f);
            Say($"$vnpc_say_veteran_{UnityEngine.Random.Range(1, 6)}");
        }
    }

    private int TaughtXp(int amount)
    {
        // mentorLevel holds this NPC's own level. The bonus needs a same-owner veteran of a higher
        // level within 15 m.
        int mentorLevel = GetLevel();
        bool veteranNear = All.Any(npc => npc != this && npc.m_nview.IsValid()
            && npc.HasTrait(VikingTrait.Veteran) && npc.GetOwnerId() == GetOwnerId()
            && npc.GetLevel() > mentorLevel
            && Vector3.Distance(npc.transform.position, transform.position) < 15f);
        // Rounds up. For example, 5 XP becomes 7.5, which rounds to 8.
        return veteranNear
            ? Mathf.CeilToInt(amount * 1.5f) : amount;
    }

    // Veterans start at level 5 (capped by the configured maximum); a higher
    // level is never overwritten.
    private void ApplyVeteranLevel()
    {
        if (!HasTrait(VikingTrait.Veteran) || GetLevel() >= VeteranStartLevel
            || !m_nview.IsOwner())
        {
            return;
        }
        // The owner writes the level, capped by the configured maximum, then refreshes max health
        // for the new level.
        int rollCap = Mathf.Min(VeteranStartLevel, Plugin.MaxLevel.Value);
        Zdo.Set(LevelKey, rollCap);
        UpdateMaxHealth();
    }

    private bool CanTellRumor()
    {
        // A Chatterbox tells at most one rumor per game day, tracked by RumorDayKey.
        return HasTrait(VikingTrait.Chatterbox) && m_nview.IsValid()
            && Zdo.GetInt(RumorDayKey, -1) != GameDay(Now);
    }

    private VikingDialog.Option RumorOption(Player player)
    {
        return new VikingDialog.Option("$vnpc_opt_rumor", true, () => AskRumor(player));
    }

    private void AskRumor(Player player)
    {
        // The packet carries the NPC's ZDO id and the asking player's position, and
        // RPC_RumorRequest reads them in that order.
        ZPackage request = new ZPackage();
        request.Write(Zdo.m_uid);
        request.Write(player.transform.position);
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_RumorRequest", request);
    }

    internal static void RegisterRumorRpcs()
    {
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_RumorRequest", RPC_RumorRequest);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_RumorList", RPC_RumorList);
    }

    // Server side (ZoneSystem exists only there): the known places near the
    // asking player, nearest first.
    private static void RPC_RumorRequest(long sender, ZPackage request)
    {
        // Returns at once unless this peer is the server with ZoneSystem loaded.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;

        ZDOID speakerId = request.ReadZDOID();
        Vector3 near = request.ReadVector3();

        List<(Vector3 Position, string Name)> found = new List<(Vector3, string)>();
        foreach (KeyValuePair<string, string> place in RumorPlaces)
        {
            // Each RumorPlaces key is a location name, and only its closest instance within
            // RumorRange, measured horizontally, is kept. Its value is the spoken name.
            if (ZoneSystem.instance.FindClosestLocation(place.Key, near, out ZoneSystem.LocationInstance location)
                && Utils.DistanceXZ(location.m_position, near) <= RumorRange)
            {
                found.Add((location.m_position, place.Value));
            }
        }

        ZPackage answer = new ZPackage();
        answer.Write(speakerId);
        // Sends at most the 8 nearest places. The layout is id, count, then a position and name
        // per place, and RPC_RumorList reads it in that order.
        var nearest = found.OrderBy(f => Utils.DistanceXZ(f.Position, near)).Take(8).ToList();
        answer.Write(nearest.Count);
        foreach ((Vector3 position, string name) in nearest)
        {
            answer.Write(position);
            answer.Write(name);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_RumorList", answer);
    }

    // Client side: the speaker tells of the nearest place not yet pinned
    // and pins it on the local player's map.
    private static void RPC_RumorList(long sender, ZPackage answer)
    {
        ZDOID speakerId = answer.ReadZDOID();
        int count = answer.ReadInt();
        List<(Vector3 Position, string Name)> places = new List<(Vector3, string)>();
        for (int i = 0; i < count; i++)
        {
            places.Add((answer.ReadVector3(), answer.ReadString()));
        }

        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(speakerId) : null;
        VikingNpc speaker = instance != null ? instance.GetComponent<VikingNpc>() : null;
        Player player = Player.m_localPlayer;
        if (speaker == null || player == null || Minimap.instance == null) return;

        // Because the list is sorted nearest first, the first place with no existing pin within 25
        // m is chosen.
        var pins = s_minimapPins(Minimap.instance);
        (Vector3 Position, string Name) fresh = places.FirstOrDefault(place =>
            !pins.Any(pin => Utils.DistanceXZ(pin.m_pos, place.Position) < 25f));

        // The owner stamps the rumor day even when there is nothing new to tell.
        speaker.m_nview.InvokeRPC("VNPC_RumorTold");
        // No fresh place leaves the default tuple, whose Name is null.
        if (fresh.Name == null)
        {
            speaker.Say($"$vnpc_say_rumor_none_{UnityEngine.Random.Range(1, 3)}");
            return;
        }

        Minimap.instance.AddPin(fresh.Position, Minimap.PinType.Icon3, Localization.instance.Localize(fresh.Name),
            true, false, player.GetPlayerID(), default(Splatform.PlatformUserID));

        string direction = DirectionToken(fresh.Position - player.transform.position);
        // Rounds to the nearest 50 m. For example, 137 m gives 2.74, which rounds to 3, so 150.
        int rounded = Mathf.RoundToInt(Utils.DistanceXZ(fresh.Position, player.transform.position) / 50f) * 50;
        speaker.Say($"$vnpc_say_rumor {fresh.Name}, {direction}, ~{rounded} $vnpc_m. $vnpc_say_rumor_pin");
    }

    private static string DirectionToken(Vector3 delta)
    {
        // Atan2(x, z) measures degrees clockwise from +z, taking +z as north and +x as east.
        float angle = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        string[] names = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };
        // Adding 360 and taking the remainder gives 0 to 360, and dividing by 45 and rounding
        // gives 0 to 8, with 8 folded back to n. For example, (1,0,1) is 45°, which is sector 1,
        // ne.
        int sector = Mathf.RoundToInt((angle + 360f) % 360f / 45f) % 8;
        return "$vnpc_dir_" + names[sector];
    }

    private void RPC_RumorTold(long sender)
    {
        // Only the owner writes the ZDO.
        if (m_nview.IsOwner()) Zdo.Set(RumorDayKey, GameDay(Now));
    }

    public static IEnumerable<VikingNpc> All => s_byCharacter.Values;

    public static bool TryGet(Character character, out VikingNpc npc)
    {
        npc = null;
        // Null characters return false without touching the registry.
        return character != null && s_byCharacter.TryGetValue(character, out npc);
    }

    public static bool IsViking(Character character)
    {
        return character != null && s_byCharacter.ContainsKey(character);
    }

    public static bool IsDownedCharacter(Character character)
    {
        return character != null && s_downed.Contains(character);
    }

    public static bool AreEnemies(Character a, Character b)
    {
        // Avenging, hunting and assault are checked both ways, so the answer does not depend on
        // argument order.
        return IsAvenging(a, b) || IsAvenging(b, a)
            || IsHuntingEachOther(a, b) || IsHuntingEachOther(b, a)
            || IsAssaultTarget(a, b) || IsAssaultTarget(b, a)
            || IsDuelPair(a, b) || FactionEnemies(a, b);
    }

    public static bool ArePvpOpponents(Character a, Character b)
    {
        if (a is Player player && TryGet(b, out VikingNpc npc))
        {
            return PlayerAndVikingPvp(player, npc);
        }
        return b is Player otherPlayer && TryGet(a, out VikingNpc otherNpc) && PlayerAndVikingPvp(otherPlayer, otherNpc);
    }

    private static bool PlayerAndVikingPvp(Player player, VikingNpc npc)
    {
        // Needs a PvP-enabled player facing a hired NPC.
        if (player == null || npc == null || !player.IsPVPEnabled() || !npc.IsHired())
        {
            return false;
        }
        Player owner = Player.GetPlayer(npc.GetOwnerId());
        // The NPC's owner must be a different player, found by GetPlayer, with PvP enabled too.
        return owner != null && owner != player && owner.IsPVPEnabled();
    }

    private static bool IsAvenging(Character avenger, Character target)
    {
        // An m_hostileToCache of 0 means the NPC holds no grudge.
        if (!TryGet(avenger, out VikingNpc npc) || npc.m_hostileToCache == 0L)
        {
            return false;
        }
        if (target is Player player)
        {
            return player.GetPlayerID() == npc.m_hostileToCache;
        }
        // An NPC counts as a target only when it is hired, not a resident, and owned by the player
        // the grudge is against.
        return TryGet(target, out VikingNpc victim) && victim.IsHired() && !victim.IsNpcResident()
            && victim.GetOwnerId() == npc.m_hostileToCache;
    }

    public Player GetHuntTarget(float maxDistance)
    {
        if (m_hostileToCache == 0L)
        {
            return null;
        }
        Player player = Player.GetPlayer(m_hostileToCache);
        // Returns the grudge player only if found, alive and within maxDistance.
        if (player == null || player.IsDead()
            || !(Vector3.Distance(player.transform.position, transform.position) <= maxDistance))
        {
            return null;
        }
        return player;
    }

    public Humanoid Character => m_character;

    internal Inventory BagInventory => m_backpack != null ? m_backpack.GetInventory() : null;

    public ZNetView NetView => m_nview;

    /// <summary>
    /// Shorthand for the NPC's ZDO, which holds the persisted day and time keys used above.
    /// </summary>
    private ZDO Zdo => m_nview.GetZDO();
    }
}
