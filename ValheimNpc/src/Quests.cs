/*
 * Keeps at most one giver-issued quest per player, stored as one pipe-separated string in the
 * player's m_customData; Get parses it, and Save writes it and refreshes the minimap pin. Generate
 * makes the same quest for a given giver on a given quest day. Routed RPCs spread kills, releases
 * and giver deaths. Deaths can also be stored as global world keys, so a player who was offline
 * loses the quest at the next Update check. Update is polled with the player. It rebuilds the pin
 * when the minimap changes, and every 5 seconds it checks death, deadline and the giver's
 * position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Values are stored as integers in the serialized quest, so reordering them changes the meaning of
/// saved records.
/// </summary>
public enum QuestKind
{
    Fetch,  // принести N предметов
    Hunt,   // убить N существ
    Trophy, // добыть трофей конкретного врага
    Clear   // зачистить логово (убить N у спавнера)
}

/// <summary>
/// Задание, выданное викингом игроку. Хранится у игрока одной строкой.
/// </summary>
internal sealed class Quest
{
    /// <summary>
    /// Serialized as its UserID and ID parts, and matched on giver death only when GiverUid is 0.
    /// </summary>
    public ZDOID Giver;             // ZDOID выдавшего
    public long GiverUid;           // uid выдавшего; 0 у старых записей
    public string GiverName;
    public Vector3 GiverPos;
    public QuestKind Kind;
    public string Prefab;
    public int Count;
    public int Progress;
    public int Reward;
    /// <summary>
    /// Ticks of ZNet game time, compared against ZNet.instance.GetTime().Ticks in Update.
    /// </summary>
    public long Deadline;

    /// <summary>
    /// The eleven fields follow the order that Parse reads; GiverUid is written last, so ten-field
    /// records stay readable.
    /// </summary>
    public string Serialize()
    {
        // At most two decimals with invariant culture: 1.5 gives "1.5" and 10.0 gives "10".
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        return string.Join("|",
            Giver.UserID.ToString(CultureInfo.InvariantCulture),
            Giver.ID.ToString(CultureInfo.InvariantCulture),
            GiverName,
            $"{F(GiverPos.x)};{F(GiverPos.y)};{F(GiverPos.z)}",
            ((int)Kind).ToString(CultureInfo.InvariantCulture),
            Prefab,
            Count.ToString(CultureInfo.InvariantCulture),
            Progress.ToString(CultureInfo.InvariantCulture),
            Reward.ToString(CultureInfo.InvariantCulture),
            Deadline.ToString(CultureInfo.InvariantCulture),
            GiverUid.ToString(CultureInfo.InvariantCulture));
    }

    public static Quest Parse(string raw)
    {
        // A null string becomes empty, which splits into one field and is rejected.
        string[] p = (raw ?? "").Split('|');
        // Одиннадцатое поле — uid; старые записи (десять полей) его не знают.
        if (p.Length != 10 && p.Length != 11)
        {
            return null;
        }
        // Any bad number, or a position with fewer than three parts, ends in the catch, so corrupt
        // stored data reads as no quest.
        try
        {
            string[] pos = p[3].Split(';');
            return new Quest
            {
                Giver = new ZDOID(
                    long.Parse(p[0], CultureInfo.InvariantCulture),
                    uint.Parse(p[1], CultureInfo.InvariantCulture)),
                GiverName = p[2],
                GiverPos = new Vector3(
                    float.Parse(pos[0], CultureInfo.InvariantCulture),
                    float.Parse(pos[1], CultureInfo.InvariantCulture),
                    float.Parse(pos[2], CultureInfo.InvariantCulture)),
                Kind = (QuestKind)int.Parse(p[4], CultureInfo.InvariantCulture),
                Prefab = p[5],
                Count = int.Parse(p[6], CultureInfo.InvariantCulture),
                Progress = int.Parse(p[7], CultureInfo.InvariantCulture),
                Reward = int.Parse(p[8], CultureInfo.InvariantCulture),
                Deadline = long.Parse(p[9], CultureInfo.InvariantCulture),
                GiverUid = p.Length > 10 ? long.Parse(p[10], CultureInfo.InvariantCulture) : 0L
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Токен локализации цели задания; если префаб не найден — его имя.</summary>
    public string TargetToken()
    {
        // Hunt targets are creatures found in ZNetScene, and the other kinds are items in
        // ObjectDB; either lookup falls back to the raw prefab name.
        if (Kind == QuestKind.Hunt)
        {
            return ZNetScene.instance?.GetPrefab(Prefab)?.GetComponent<Character>()?.m_name ?? Prefab;
        }
        return ObjectDB.instance?.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? Prefab;
    }

    public string Description()
    {
        // Fetch and Clear both use the fetch text.
        return Kind switch
        {
            QuestKind.Hunt => $"$vnpc_quest_hunt {Count} × {TargetToken()} ({Progress}/{Count})",
            QuestKind.Trophy => $"$vnpc_quest_trophy {TargetToken()}",
            _ => $"$vnpc_quest_fetch {Count} × {TargetToken()}"
        };
    }
}

internal static class Quests
{
    private const string DataKey = "vnpc_quest";
    // Глобальные ключи мира: отметка о смерти выдавшего, по uid и по ZDOID.
    private const string DeadUidPrefix = "vnpc_qdead_uid_";
    private const string DeadZdoPrefix = "vnpc_qdead_zdo_";
    /// <summary>
    /// The deadline is two game days, turned into seconds in GenerateSeeded.
    /// </summary>
    private const float DeadlineDays = 2.0f;

    /// <summary>Предметы для сдачи, по тирам биомов.</summary>
    private static readonly (string item, int min, int max)[][] Fetch =
    [
        // луга
        [("Wood", 20, 40), ("Resin", 10, 20), ("Stone", 20, 30), ("LeatherScraps", 10, 15),
         ("RawMeat", 5, 10), ("DeerHide", 5, 10), ("Raspberry", 10, 20), ("Mushroom", 5, 10)],
        // чёрный лес
         [("CopperOre", 10, 20), ("TinOre", 10, 20), ("FineWood", 10, 20), ("RoundLog", 10, 20),
         ("Blueberries", 10, 20), ("TrollHide", 2, 4), ("GreydwarfEye", 10, 20)],
        // болото
        [("IronScrap", 10, 20), ("Guck", 5, 10), ("Bloodbag", 5, 10), ("ElderBark", 10, 20), ("Entrails", 10, 20), ("Chain", 2, 4)],
        // горы
        [("SilverOre", 10, 20), ("WolfPelt", 5, 10), ("FreezeGland", 5, 10), ("Obsidian", 10, 20), ("Crystal", 3, 6)],
        // равнины
        [("BlackMetalScrap", 10, 20), ("Barley", 10, 20), ("Flax", 10, 20), ("Needle", 10, 20), ("LoxPelt", 2, 5), ("Tar", 5, 10)],
        // туманные земли
        [("Sap", 5, 10), ("Softtissue", 5, 10), ("Carapace", 5, 10), ("YggdrasilWood", 10, 20), ("MushroomJotunPuffs", 5, 10)],
        // пепельные земли
        [("Blackwood", 10, 20), ("CharredBone", 10, 20), ("FlametalOreNew", 5, 10), ("AskHide", 3, 6)]
    ];

    /// <summary>Кого можно заказать убить, по тирам.</summary>
    private static readonly (string prefab, int min, int max)[][] Hunt =
    [
        [("Greyling", 5, 8), ("Boar", 4, 6), ("Neck", 3, 5)],
        [("Greydwarf", 6, 10), ("Skeleton", 4, 6), ("Greydwarf_Elite", 2, 3), ("Troll", 1, 1)],
        [("Draugr", 5, 8), ("Blob", 3, 5), ("Leech", 3, 5), ("Wraith", 1, 1)],
        [("Wolf", 3, 5), ("Hatchling", 3, 5), ("Fenring", 1, 2), ("StoneGolem", 1, 1)],
        [("Goblin", 5, 8), ("Deathsquito", 3, 5), ("Lox", 1, 2), ("GoblinBrute", 1, 1)],
        [("Seeker", 3, 5), ("Tick", 3, 5), ("Gjall", 1, 1), ("SeekerBrute", 1, 1)],
        [("Charred_Melee", 4, 6), ("Asksvin", 2, 3), ("Morgen", 1, 1)]
    ];

    /// <summary>Трофеи, которые можно заказать, по тирам.</summary>
    private static readonly string[][] Trophies =
    [
        ["TrophyBoar", "TrophyNeck", "TrophyDeer", "TrophyGreydwarf"],
        ["TrophyGreydwarf", "TrophySkeleton", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyForestTroll"],
        ["TrophyDraugr", "TrophyBlob", "TrophyLeech", "TrophyDraugrElite", "TrophyWraith"],
        ["TrophyWolf", "TrophyHatchling", "TrophyFenring", "TrophySGolem"],
        ["TrophyGoblin", "TrophyDeathsquito", "TrophyLox", "TrophyGoblinBrute"],
        ["TrophySeeker", "TrophyTick", "TrophyGjall", "TrophySeekerBrute"],
        ["TrophyCharredMelee", "TrophyAsksvin", "TrophyMorgen"]
    ];

    /// <summary>
    /// Countdown in seconds for Update's checks; it starts at 0, so the first call checks at once.
    /// </summary>
    private static float s_timer;
    private static Minimap.PinData s_pin;
    /// <summary>
    /// The Minimap that s_pin belongs to, so a new minimap instance forces a new pin.
    /// </summary>
    private static Minimap s_pinMap;

    // ------------------------------------------------------------------
    // Состояние задания хранится у игрока в m_customData одной строкой.
    // ------------------------------------------------------------------

    public static Quest Get(Player player)
    {
        // A missing entry or an unparseable record both give null.
        if (player != null && player.m_customData.TryGetValue(DataKey, out string raw))
        {
            return Quest.Parse(raw);
        }
        return null;
    }

    /// <summary>
    /// The player must not be null; every save also moves, creates or removes the pin.
    /// </summary>
    public static void Save(Player player, Quest quest)
    {
        if (quest == null)
        {
            player.m_customData.Remove(DataKey);
        }
        else
        {
            player.m_customData[DataKey] = quest.Serialize();
        }
        UpdatePin(quest);
    }

    public static Quest Generate(VikingNpc giver)
    {
        // Генератор засевается от выдавшего и дня, чтобы в течение дня
        // задание было одним и тем же; прежнее состояние восстанавливается.
        UnityEngine.Random.State state = UnityEngine.Random.state;
        // The seed is the giver's ZDOID hash times 31 plus the quest day, so the same giver offers
        // the same quest all day. The global Random state is restored in finally, so other
        // callers' sequences are not disturbed.
        UnityEngine.Random.InitState(giver.NetView.GetZDO().m_uid.GetHashCode() * 31 + QuestDay());
        try
        {
            return GenerateSeeded(giver);
        }
        finally
        {
            UnityEngine.Random.state = state;
        }
    }

    /// <summary>Номер игрового дня со сдвигом на 0,15 длины дня; 0, если мир
    /// ещё не готов.</summary>
    private static int QuestDay()
    {
        // With a 1200 s day, time 1380 s gives (1380 − 180) / 1200 = 1, and 1379 s gives day 0, so
        // the day number changes at 0.15 of each day.
        EnvMan e = EnvMan.instance;
        if (e == null || ZNet.instance == null)
        {
            return 0;
        }
        return (int)((ZNet.instance.GetTimeSeconds() - e.m_dayLengthSec * 0.15) / e.m_dayLengthSec);
    }

    private static Quest GenerateSeeded(VikingNpc giver)
    {
        // Tiers above the table size use the last tier.
        int tier = Mathf.Clamp(giver.GetTier(), 0, Fetch.Length - 1);
        var q = new Quest
        {
            Giver = giver.NetView.GetZDO().m_uid,
            GiverUid = giver.Uid,
            GiverName = giver.GetNameToken(),
            GiverPos = giver.transform.position,
            Deadline = (ZNet.instance.GetTime() + TimeSpan.FromSeconds(
                DeadlineDays * (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L))).Ticks
        };

        // Below 0.5 picks fetch, below 0.8 picks hunt, otherwise trophy. If a kind has no existing
        // option it falls through: a ticket of 0.3 with no valid fetch items tries hunt, then
        // trophy.
        float ticket = UnityEngine.Random.value;
        if (ticket < 0.5f &&
            TryPick(Fetch[tier], name => ObjectDB.instance.GetItemPrefab(name) != null, out var f))
        {
            q.Kind = QuestKind.Fetch;
            q.Prefab = f.item;
            // Range's integer upper bound is exclusive, so +1 makes max reachable.
            q.Count = UnityEngine.Random.Range(f.min, f.max + 1);
            // Reward grows with tier; a tier 2 fetch pays 90, a hunt 150 and a trophy 180.
            q.Reward = 30 * (tier + 1);
            return q;
        }

        if (ticket < 0.8f &&
            TryPick(Hunt[tier], name => ZNetScene.instance.GetPrefab(name)?.GetComponent<Character>() != null, out var h))
        {
            q.Kind = QuestKind.Hunt;
            q.Prefab = h.item;
            q.Count = UnityEngine.Random.Range(h.min, h.max + 1);
            q.Reward = 50 * (tier + 1);
            return q;
        }

        string[] candidates = Trophies[tier].Where(name => ObjectDB.instance.GetItemPrefab(name) != null).ToArray();
        if (candidates.Length == 0)
        {
            // Null when no trophy of this tier exists, so callers must handle a null quest.
            return null;
        }
        q.Kind = QuestKind.Trophy;
        q.Prefab = candidates[UnityEngine.Random.Range(0, candidates.Length)];
        q.Count = 1;
        q.Reward = 60 * (tier + 1);
        return q;
    }

    /// <summary>Из вариантов, существующих в этой версии игры, берём случайный.</summary>
    private static bool TryPick(
        (string item, int min, int max)[] options,
        Func<string, bool> exists,
        out (string item, int min, int max) picked)
    {
        (string item, int min, int max)[] valid =
            options.Where(option => exists(option.item)).ToArray();
        // With no valid option, picked is the default tuple and false is returned.
        picked = valid.Length > 0 ? valid[UnityEngine.Random.Range(0, valid.Length)] : default;
        return valid.Length > 0;
    }

    public static void Abandon(Player player)
    {
        // Get accepts a null player, so it can run before the null check.
        var quest = Get(player);
        if (player == null || quest == null)
        {
            return;
        }
        // Clearing first also removes the pin before the release is sent.
        Save(player, null);
        // Broadcast to every peer; only the owner of the giver's object acts on it.
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "VNPC_QuestRelease", quest.GiverUid, player.GetPlayerID());
        // Старые записи без uid освобождаются напрямую по ZDOID выдавшего.
        if (quest.GiverUid == 0L)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, quest.Giver, "VNPC_QuestDone", player.GetPlayerID(), false);
        }
        player.Message(MessageHud.MessageType.Center, "$vnpc_msg_quest_abandoned");
        Reputation.Change(player, Plugin.TrustQuestAbandon.Value, "$vnpc_reason_quest_abandoned");
    }

    /// <summary>
    /// Hunt relies on counted kills; every other kind counts inventory items by the target's
    /// localized name token.
    /// </summary>
    public static bool IsDone(Player player, Quest quest)
    {
        if (quest.Kind == QuestKind.Hunt)
        {
            return quest.Progress >= quest.Count;
        }
        return player.GetInventory().CountItems(quest.TargetToken()) >= quest.Count;
    }

    // ------------------------------------------------------------------
    // RPC: убийства, отказ от задания, смерть выдавшего.
    // ------------------------------------------------------------------

    public static void RegisterRpcs()
    {
        // The names must match the strings passed to InvokeRoutedRPC, and the generic types must
        // match the argument types sent.
        ZRoutedRpc.instance.Register<long, string>("VNPC_QuestKill", RPC_QuestKill);
        ZRoutedRpc.instance.Register<long, long>("VNPC_QuestRelease", RPC_QuestRelease);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_QuestGiverDied", RPC_QuestGiverDied);
    }

    /// <summary>Сообщает всем о смерти выдавшего. При remember ещё и ставит
    /// глобальные ключи, чтобы задание отменилось и у тех, кто сейчас не в
    /// сети.</summary>
    public static void ReportGiverDeath(long giverUid, ZDOID giverId, bool remember)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        if (remember && ZoneSystem.instance != null)
        {
            if (giverUid != 0L)
            {
                // Uid 255 gives the key "vnpc_qdead_uid_00000000000000ff".
                ZoneSystem.instance.SetGlobalKey(DeadUidPrefix + giverUid.ToString("x16", CultureInfo.InvariantCulture));
            }
            // The ZDOID key is written even when a uid exists, and GiverDied also checks it for
            // quests that do have a uid.
            ZoneSystem.instance.SetGlobalKey(DeadZdoPrefix + giverId.UserID.ToString("x16", CultureInfo.InvariantCulture)
                + "_" + giverId.ID.ToString("x8", CultureInfo.InvariantCulture));
        }
        var pkg = new ZPackage();
        // Uid first, then the ZDOID, the same order that RPC_QuestGiverDied reads them.
        pkg.Write(giverUid);
        pkg.Write(giverId);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_QuestGiverDied", pkg);
    }

    private static void RPC_QuestGiverDied(long sender, ZPackage package)
    {
        long uid = package.ReadLong();
        ZDOID id = package.ReadZDOID();
        Player player = Player.m_localPlayer;
        Quest quest = Get(player);
        if (player == null || quest == null)
        {
            return;
        }
        // && binds before ||, so the uid must match when both sides have one, and the ZDOID is
        // compared only for quests with no uid.
        bool same = uid != 0L && quest.GiverUid == uid || quest.GiverUid == 0L && quest.Giver == id;
        if (same)
        {
            CancelForDeadGiver(player);
        }
    }

    /// <summary>Проверяет глобальные ключи смерти: по uid, а затем по ZDOID.</summary>
    private static bool GiverDied(Quest quest)
    {
        if (quest == null || ZoneSystem.instance == null)
        {
            return false;
        }
        if (quest.GiverUid != 0L && ZoneSystem.instance.GetGlobalKey(DeadUidPrefix + quest.GiverUid.ToString("x16", CultureInfo.InvariantCulture)))
        {
            return true;
        }
        return ZoneSystem.instance.GetGlobalKey(DeadZdoPrefix + quest.Giver.UserID.ToString("x16", CultureInfo.InvariantCulture)
            + "_" + quest.Giver.ID.ToString("x8", CultureInfo.InvariantCulture));
    }

    private static void CancelForDeadGiver(Player player)
    {
        Save(player, null);
        player.Message(MessageHud.MessageType.Center, "$vnpc_msg_quest_giver_died");
    }

    private static void RPC_QuestRelease(long sender, long giverUid, long playerId)
    {
        // Records without a uid were already released in Abandon through the direct VNPC_QuestDone
        // call.
        if (giverUid == 0L)
        {
            return;
        }
        // Every client runs this loop, but the owner check means only one peer calls
        // VNPC_QuestDone on the giver.
        foreach (VikingNpc victim in VikingNpc.All)
        {
            // Выдачу снимает только владелец объекта выдавшего.
            if (victim != null && victim.NetView.IsValid() && victim.NetView.IsOwner() && victim.Uid == giverUid)
            {
                victim.NetView.InvokeRPC("VNPC_QuestDone", playerId, false);
            }
        }
    }

    /// <summary>Рассылает всем отчёт об убийстве; засчитывает его тот клиент,
    /// чей игрок убил.</summary>
    public static void ReportKill(long playerId, string prefab)
    {
        // A kill with no player id is not sent.
        if (playerId == 0L || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_QuestKill", playerId, prefab);
    }

    private static void RPC_QuestKill(long sender, long playerId, string prefab)
    {
        // Every client receives the report; only the client whose local player did the kill counts
        // it.
        Player player = Player.m_localPlayer;
        if (player == null || player.GetPlayerID() != playerId)
        {
            return;
        }
        // Тот же отчёт засчитывается и заданиям с доски.
        QuestBoards.OnKill(player, prefab);

        Quest quest = Get(player);
        // Progress stops at Count, so extra kills after completion are ignored.
        if (quest == null || quest.Kind != QuestKind.Hunt || quest.Prefab != prefab || quest.Progress >= quest.Count)
        {
            return;
        }
        quest.Progress++;
        Save(player, quest);

        // The kill that reaches Count shows the done message; earlier kills show progress such as
        // 3/5.
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(
            quest.Progress >= quest.Count
                ? "$vnpc_quest_hunt_done"
                : $"$vnpc_quest_progress: {quest.Progress}/{quest.Count} {quest.TargetToken()}"));
    }

    /// <summary>
    /// При смене миникарты метка создаётся заново. Раз в 5 секунд: отменить
    /// задание, если выдавший умер или срок прошёл, и передвинуть метку, если
    /// выдавший отошёл от неё.
    /// </summary>
    public static void Update(Player player)
    {
        // The old pin reference is dropped and a new pin is built from the stored quest on the new
        // minimap.
        if (Minimap.instance != s_pinMap)
        {
            s_pin = null;
            s_pinMap = Minimap.instance;
            UpdatePin(Get(player));
        }

        s_timer -= Time.deltaTime;
        if (s_timer > 0f)
        {
            return;
        }
        // Checks then run once every 5 seconds of frame time.
        s_timer = 5f;

        Quest quest = Get(player);
        if (quest == null || ZNet.instance == null)
        {
            return;
        }
        // A dead giver is checked before the deadline, so a quest that is both expired and
        // orphaned shows the giver-died message with no reputation change.
        if (GiverDied(quest))
        {
            CancelForDeadGiver(player);
            return;
        }
        if (ZNet.instance.GetTime().Ticks > quest.Deadline)
        {
            Save(player, null);
            player.Message(MessageHud.MessageType.Center, "$vnpc_quest_failed_time");
            // An expired quest costs the same configured trust as abandoning it.
            Reputation.Change(player, Plugin.TrustQuestAbandon.Value, "$vnpc_reason_quest_expired");
            return;
        }

        // If the giver is not loaded nearby, the pin stays at the last stored position.
        VikingNpc giver = VikingNpc.All.FirstOrDefault(npc => npc != null && npc.IsGiverOf(quest));

        // Выдавший отошёл больше чем на 5 м — метка переносится к нему.
        GameObject house = giver?.gameObject;
        // Moves over 5 units rewrite the stored quest, and through Save the pin moves too.
        if (house != null && Vector3.Distance(house.transform.position, quest.GiverPos) > 5f)
        {
            quest.GiverPos = house.transform.position;
            Save(player, quest);
        }
    }

    /// <summary>Сколько осталось до срока задания.</summary>
    public static string TimeLeft(Quest quest)
    {
        return Reputation.FormatTimeLeft(quest.Deadline);
    }

    // ------------------------------------------------------------------
    // Метка на миникарте ведет к тому, кто выдал задание.
    // ------------------------------------------------------------------

    private static void UpdatePin(Quest quest)
    {
        // Without a minimap nothing changes; a later minimap change rebuilds the pin in Update.
        if (Minimap.instance == null)
        {
            return;
        }
        if (quest == null)
        {
            if (s_pin != null)
            {
                Minimap.instance.RemovePin(s_pin);
                s_pin = null;
            }
            return;
        }
        if (s_pin == null)
        {
            // The pin is not saved with the map (save: false), so it exists only while this client
            // keeps it.
            s_pin = Minimap.instance.AddPin(quest.GiverPos, Minimap.PinType.Icon3,
                Localization.instance.Localize("$vnpc_pin_quest"), save: false, isChecked: false);
        }
        else
        {
            // An existing pin is moved in place instead of being removed and added again.
            s_pin.m_pos = quest.GiverPos;
        }
    }
}
