using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// A player's standing, −100…100 with named tiers: oathbreaker, stranger, friend, brother, jarl, legend.
/// The number lives in the player's custom data (saved with the character). Changes for a player
/// on another client go to that client over the VNPC_Trust RPC. Payment deadlines are remembered
/// there as well, and one missed while away costs standing at the next login.
/// </summary>
internal static class Reputation
{
    public const int Min = -100;
    public const int Max = 100;

    public const string TrustRpc = "VNPC_Trust";
    private const string TrustKey = "vnpc_trust";
    private const string DebtsKey = "vnpc_debts";

    private struct Debt
    {
        public long WorldUid;
        public ZDOID Npc;
        public long NpcUid;
        public long DeadlineTicks;
        public int Amount;
    }

    /// <summary>The player's standing, 0 if none is stored yet.</summary>
    public static int Get(Player player)
    {
        if (player != null && player.m_customData.TryGetValue(TrustKey, out string s) && int.TryParse(s, out int v)) return v;
        return 0;
    }

    /// <summary>Days a payment contract holds: 1 at stranger, +1 per 25 trust (so 5 at legend).</summary>
    public static int ContractDays(int trust)
    {
        if (trust < 0) return 1;
        // Trust 60 gives 1 + 60/25 = 3 days, and 100 gives 5.
        return 1 + Mathf.Max(0, trust) / 25;
    }

    public static string Title(int trust)
    {
        if (trust < 0) return "$vnpc_title_oathbreaker";
        if (trust < 25) return "$vnpc_title_stranger";
        if (trust < 50) return "$vnpc_title_friend";
        if (trust < 75) return "$vnpc_title_brother";
        // Clamping caps trust at Max, so legend is reached only at exactly 100.
        if (trust < Max) return "$vnpc_title_jarl";
        return "$vnpc_title_legend";
    }

    /// <summary>Move a player's standing and tell them. For the local player it is applied and saved
    /// to their character at once. Otherwise it is sent to that player's client as an RPC.</summary>
    public static void Change(Player player, int delta, string reasonToken)
    {
        if (player == null || delta == 0) return;
        if (player == Player.m_localPlayer) { ApplyLocal(player, delta, reasonToken); return; }
        ZNetView nv = player.GetComponent<ZNetView>();
        // If the player has no ZNetView, the change is not sent.
        if (nv != null) nv.InvokeRPC(TrustRpc, delta, reasonToken);
    }

    /// <summary>Apply on the local player's own client only (also used by the RPC handler).</summary>
    public static void ApplyLocal(Player player, int delta, string reasonToken)
    {
        // Remote players are ignored, so an RPC changes standing only on its owner's client.
        if (player == null || player != Player.m_localPlayer) return;
        // The clamp keeps standing in range: 95 + 10 stores 100.
        int now = Mathf.Clamp(Get(player) + delta, Min, Max);
        player.m_customData[TrustKey] = now.ToString(CultureInfo.InvariantCulture);
        string sign = delta > 0 ? "+" : "";
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize($"{reasonToken}: $vnpc_trust {sign}{delta} → {now} ({Title(now)})"));
    }

    public static void AddDebt(Player player, ZDOID npc, long npcUid, long deadlineTicks, int amount)
    {
        List<Debt> debts = Load(player);
        // Only one debt is kept per viking, so a new one replaces the earlier one.
        debts.RemoveAll(d => IsFor(d, npc, npcUid));
        debts.Add(new Debt
        {
            WorldUid = ZNet.instance.GetWorldUID(),
            Npc = npc,
            NpcUid = npcUid,
            DeadlineTicks = deadlineTicks,
            Amount = amount
        });
        Save(player, debts);
    }

    public static void RemoveDebt(Player player, ZDOID npc, long npcUid)
    {
        List<Debt> debts = Load(player);
        if (debts.RemoveAll(d => IsFor(d, npc, npcUid)) > 0) Save(player, debts);
    }

    // Older entries carry no uid and are matched by ZDOID instead.
    private static bool IsFor(Debt debt, ZDOID npc, long npcUid)
    {
        // A uid of 0 marks an older row, so it is matched by ZDOID.
        if (debt.NpcUid == 0) return debt.Npc == npc;
        return debt.NpcUid == npcUid;
    }

    private static ZDO FindNpc(Debt debt)
    {
        if (debt.NpcUid == 0) return ZDOMan.instance.GetZDO(debt.Npc);
        // Rows with a uid are found by scanning all VNPC_Viking ZDOs. If none matches, null is
        // returned and CheckDebts treats the viking as gone.
        foreach (ZDO zdo in WorldScan.Of("VNPC_Viking"))
            if (zdo.GetLong(VikingNpc.UidKey, 0) == debt.NpcUid) return zdo;
        return null;
    }

    /// <summary>On login, debts in this world whose deadline has passed are dropped. If the viking is
    /// gone, hostile to the player, or still owed by them, the broken promise costs standing.</summary>
    public static void CheckDebts(Player player)
    {
        if (player == null || ZNet.instance == null) return;
        List<Debt> debts = Load(player);
        if (debts.Count == 0) return;
        long now = ZNet.instance.GetTime().Ticks;
        long world = ZNet.instance.GetWorldUID();
        long pid = player.GetPlayerID();
        if (debts.RemoveAll(debt =>
        {
            // Debts made in another world wait for that world.
            if (debt.WorldUid != world || debt.DeadlineTicks > now) return false;
            ZDO npc = FindNpc(debt);
            // && binds tighter than ||. The penalty applies if the viking is not found, is hostile
            // to this player, or is owned by this player and still has a debt above 0.
            if (npc == null || npc.GetLong(VikingNpc.HostileToKey, 0) == pid ||
                npc.GetLong(VikingNpc.OwnerIdKey, 0) == pid && npc.GetInt(VikingNpc.DebtKey, 0) > 0)
                ApplyLocal(player, Plugin.TrustBrokenPromise.Value, "$vnpc_reason_broken_promise");
            // Every overdue debt in this world is dropped, whether or not it cost standing, so it
            // is judged only once.
            return true;
        }) > 0) Save(player, debts);
    }

    private static List<Debt> Load(Player player)
    {
        List<Debt> debts = new List<Debt>();
        if (player == null || !player.m_customData.TryGetValue(DebtsKey, out string raw) || string.IsNullOrEmpty(raw)) return debts;
        foreach (string entry in raw.Split(';'))
        {
            string[] p = entry.Split(',');
            // Layout: world uid, user, id, deadline, coins, npc uid; older rows have no npc uid.
            long npcUid = 0;
            // A six-field row is kept only if its npc uid parses; rows of any other length are
            // skipped. Save always writes six fields, so five-field rows exist only from older
            // data.
            if ((p.Length == 5 || (p.Length == 6 &&
                long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out npcUid))) &&
                long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long world) &&
                long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) &&
                uint.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id) &&
                long.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long deadline) &&
                int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                debts.Add(new Debt
                {
                    WorldUid = world,
                    Npc = new ZDOID(user, id),
                    NpcUid = npcUid,
                    DeadlineTicks = deadline,
                    Amount = amount
                });
        }
        return debts;
    }

    private static void Save(Player player, List<Debt> debts)
    {
        // Invariant culture keeps the numbers parseable by Load whatever the locale.
        player.m_customData[DebtsKey] = string.Join(";", debts.Select(d =>
            string.Join(",", d.WorldUid.ToString(CultureInfo.InvariantCulture)
                ,d.Npc.UserID.ToString(CultureInfo.InvariantCulture)
                ,d.Npc.ID.ToString(CultureInfo.InvariantCulture)
                ,d.DeadlineTicks.ToString(CultureInfo.InvariantCulture)
                ,d.Amount.ToString(CultureInfo.InvariantCulture),
                d.NpcUid.ToString(CultureInfo.InvariantCulture))));
    }

    public static string FormatTimeLeft(long deadlineTicks)
    {
        double s = Math.Max(0, TimeSpan.FromTicks(deadlineTicks - ZNet.instance.GetTime().Ticks).TotalSeconds);
        double dayLen = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;
        // Hours are rounded up. With a 1800 s day and 2700 s left, that is 36 hours, shown as 1
        // day 12 hours. A passed deadline shows 0 hours.
        int hours = (int)Math.Ceiling(s / dayLen * 24.0);
        int d = hours / 24, h = hours % 24;
        return d > 0 ? $"{d} $vnpc_unit_day {h} $vnpc_unit_hour" : $"{h} $vnpc_unit_hour";
    }
}
