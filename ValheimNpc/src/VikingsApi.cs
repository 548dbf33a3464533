namespace ValheimNpc;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// API для других модов: чтение данных викингов и события найма, ухода со службы и роста уровня.
// Данные всегда берутся из текущего NPC, а не кэшируются отдельно.
public static class VikingsApi
{
    /// <summary>
    /// Hired carries the hiring player's id as a long.
    /// </summary>
    public static event Action<Character, long> Hired;
    public static event Action<Character> LeftService;
    public static event Action<Character, int> LevelUp;

    /// <summary>
    /// Null entries are skipped. The sequence is lazy and re-reads VikingNpc.All on each
    /// enumeration.
    /// </summary>
    public static IEnumerable<Character> GetVikings() =>
        VikingNpc.All.Where(npc => npc != null).Select(npc => npc.Character);

    public static bool IsViking(Character character) => VikingNpc.IsViking(character);

    /// <summary>
    /// Non-vikings get 0 here, 0 from GetLevel and None from GetFaction.
    /// </summary>
    public static long GetOwner(Character character) =>
        VikingNpc.TryGet(character, out var npc) ? npc.GetOwnerId() : 0;

    public static bool IsWorker(Character character) =>
        VikingNpc.TryGet(character, out var npc) && npc.IsWorker();

    public static int GetLevel(Character character) =>
        VikingNpc.TryGet(character, out var npc) ? npc.GetLevel() : 0;

    public static VikingFaction GetFaction(Character character) =>
        VikingNpc.TryGet(character, out var npc) ? npc.Faction() : VikingFaction.None;

    // Стабильные ключи работы, чтобы внешний мод не разбирал локализованное имя.
    public static IReadOnlyList<string> GetJobs(Character character)
    {
        // A non-viking gets a new empty list, never null.
        if (!VikingNpc.TryGet(character, out var npc)) return new List<string>();
        return npc.GetJobs().Select(job => job.ToString()).ToList();
    }

    // Упавший обработчик чужого мода не ломает игру: ошибка только пишется в лог.
    internal static void RaiseHired(Character viking, long player) => Safe(() => Hired?.Invoke(viking, player));

    internal static void RaiseLeftService(Character viking) => Safe(() => LeftService?.Invoke(viking));

    internal static void RaiseLevelUp(Character viking, int level) => Safe(() => LevelUp?.Invoke(viking, level));

    /// <summary>
    /// A throwing handler stops the multicast invoke, so later subscribers of that event are not
    /// called. Only the message is logged, not the stack trace.
    /// </summary>
    private static void Safe(Action action)
    {
        try { action(); }
        catch (Exception exception) { Plugin.Log.LogWarning("Чужой мод упал в событии VikingsApi: " + exception.Message); }
    }
}
