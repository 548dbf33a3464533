/*
 * Hired vikings are listed for their player across the network, including ones far off and not
 * loaded. Request stores a callback under a fresh id and sends the id and player id as a routed
 * RPC. RPC_Request answers only on the server: it first returns loans past their term, then
 * describes each matching viking and writes a two-part packet back to the sender. RPC_List reads
 * that packet back into entries, matches it to the stored callback by id, and calls it.
 * RegisterRpcs must run before either side can send or answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Every hired viking as the server knows it, sent to the owning client on request. This includes
/// vikings that are far off and not loaded.
/// </summary>
internal static class Roster
{
    /// <summary>
    /// One roster row; Describe or DescribeTrader fills it on the server, and RPC_List rebuilds it
    /// on the client from the packet.
    /// </summary>
    public sealed class Entry
    {
        public ZDOID Id; public string Name; public string Traits; public int Loyalty; public int Level;
        public bool Worker; public string Role; public string Place; public string State; public int Severity;
        public float Health; public float MaxHealth; public Vector3 Position;
        /// <summary>Whether the roster may dismiss them.</summary>
        public bool Dismissable;
        /// <summary>Home position, and whether they can be called right now.</summary>
        public Vector3 BasePosition;
        public bool Callable;
    }

    /// <summary>
    /// Callbacks waiting for an answer, keyed by request id; an entry is removed only when its
    /// answer arrives.
    /// </summary>
    private static readonly Dictionary<int, Action<List<Entry>>> s_pending = new Dictionary<int, Action<List<Entry>>>();
    /// <summary>
    /// Counter behind request ids; the first request gets id 1.
    /// </summary>
    private static int s_nextRequest;

    public static void RegisterRpcs()
    {
        // These names must match the strings Request and RPC_Request pass to InvokeRoutedRPC.
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_RosterRequest", RPC_Request);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_RosterList", RPC_List);
    }

    /// <summary>
    /// Outside a world nothing is sent and the callback is never called.
    /// </summary>
    public static void Request(Player player, Action<List<Entry>> callback)
    {
        if (ZRoutedRpc.instance == null) return; // not in a world
        int id = ++s_nextRequest;
        s_pending[id] = callback;
        ZPackage pkg = new ZPackage();
        pkg.Write(id);
        // The server reads this id second and rejects the request unless the sender matches it.
        pkg.Write(player.GetPlayerID());
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_RosterRequest", pkg);
    }

    /// <summary>Server: a viking whose body is loaded, here or near a client, is left alone. Otherwise
    /// this peer takes ownership. Returns whether this peer owns it now.</summary>
    private static bool ClaimIfUnloaded(ZDO zdo)
    {
        // Owner 0 means no owner, so peer stays null, loaded is false and the viking is claimed; a
        // remote owner that GetPeer cannot find also counts as unloaded.
        long local = ZDOMan.GetSessionID();
        long owner = zdo.GetOwner();
        ZNetPeer peer = owner == 0 || owner == local ? null : ZNet.instance.GetPeer(owner);
        bool loaded = owner == local
            ? ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo.m_uid) != null
            : peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos());
        if (loaded) return false;
        // Ownership is taken so this peer's later changes to the ZDO are its own.
        if (owner != local) zdo.SetOwner(local);
        return true;
    }

    private static void RPC_Request(long sender, ZPackage request)
    {
        // Any peer other than the server ignores the request.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        int id = request.ReadInt();
        long playerId = request.ReadLong();
        // The request is dropped unless RpcAuth.SenderIs accepts the sender for this player id.
        if (!RpcAuth.SenderIs(sender, playerId)) return;

        // One scan serves both the loan pass and the filter below.
        List<ZDO> all = WorldScan.Of("VNPC_Viking");
        // Game-time ticks. A lent viking whose term reads 0 counts as overdue, and
        // ReturnOverdueZdo runs only on vikings this peer could claim.
        long now = ZNet.instance.GetTime().Ticks;
        // Loans past their term go back to the lender first.
        foreach (ZDO zdo in all.Where(z => z.GetLong(VikingNpc.LentFromKey, 0) != 0 &&
                 z.GetLong(VikingNpc.LentUntilKey, 0) <= now))
            if (ClaimIfUnloaded(zdo)) VikingNpc.ReturnOverdueZdo(zdo, now);
        // Both the owner and the lender get the row; vikings with any hostile target set are left
        // out for everyone.
        List<ZDO> list = all.Where(zdo => (zdo.GetLong(VikingNpc.OwnerIdKey, 0) == playerId ||
            zdo.GetLong(VikingNpc.LentFromKey, 0) == playerId) &&
            zdo.GetLong(VikingNpc.HostileToKey, 0) == 0).ToList();

        // Write order here must match the read order in RPC_List field for field: id, count, then
        // fourteen fields per row.
        ZPackage answer = new ZPackage();
        answer.Write(id);
        answer.Write(list.Count);
        List<Entry> entries = new List<Entry>(list.Count);
        foreach (ZDO zdo in list)
        {
            // Describe leaves Id and Dismissable unset, so both are filled here.
            Entry e = Describe(zdo, now);
            e.Id = zdo.m_uid;
            e.Dismissable = VikingNpc.CanDismiss(zdo);
            // Seen by the lender, the state names whoever is stored in OwnerNameKey, and Callable
            // from Describe is overridden so the lender can neither call nor dismiss them.
            if (zdo.GetLong(VikingNpc.LentFromKey, 0) == playerId)
            {
                e.State = "$vnpc_status_lent " + zdo.GetString(VikingNpc.OwnerNameKey, ""); // their own, out on loan
                e.Dismissable = false;
                e.Callable = false;
            }
            answer.Write(zdo.m_uid);
            answer.Write(e.Name); answer.Write(e.Traits); answer.Write(e.Loyalty); answer.Write(e.Level);
            answer.Write(e.Worker); answer.Write(e.Role); answer.Write(e.Place); answer.Write(e.State); answer.Write(e.Severity);
            answer.Write(e.Health); answer.Write(e.MaxHealth); answer.Write(e.Position); answer.Write(e.Dismissable);
            entries.Add(e);
        }
        // Second part, same packet: home positions and who can be called.
        answer.Write(1);
        // The second part follows a marker of 1 and its own count; RPC_List reads it only if bytes
        // remain, so a packet without it still parses.
        answer.Write(entries.Count);
        foreach (Entry e in entries)
        {
            answer.Write(e.Id); answer.Write(e.BasePosition); answer.Write(e.Callable);
        }
        // The answer goes back only to the peer that asked.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_RosterList", answer);
    }

    private static void RPC_List(long sender, ZPackage answer)
    {
        // Unknown ids, such as an answer that was already handled, are ignored.
        int id = answer.ReadInt();
        if (!s_pending.TryGetValue(id, out Action<List<Entry>> callback)) return;
        s_pending.Remove(id);
        List<Entry> entries = new List<Entry>();
        int count = answer.ReadInt();
        for (int i = 0; i < count; i++)
            entries.Add(new Entry
            {
                Id = answer.ReadZDOID(), Name = answer.ReadString(), Traits = answer.ReadString(), Loyalty = answer.ReadInt(), Level = answer.ReadInt(),
                Worker = answer.ReadBool(), Role = answer.ReadString(), Place = answer.ReadString(), State = answer.ReadString(), Severity = answer.ReadInt(),
                Health = answer.ReadSingle(), MaxHealth = answer.ReadSingle(), Position = answer.ReadVector3(), Dismissable = answer.ReadBool()
            });
        // Without the second part, BasePosition stays zero and Callable stays false on every
        // entry.
        if (answer.GetPos() < answer.Size() && answer.ReadInt() == 1) // the second part may be missing
        {
            int with = answer.ReadInt();
            for (int i = 0; i < with; i++)
            {
                ZDOID worker = answer.ReadZDOID();
                Vector3 basePosition = answer.ReadVector3();
                bool callable = answer.ReadBool();
                // Rows are matched by Id, so second-part ids with no row are skipped.
                Entry entry = entries.FirstOrDefault(member => member.Id == worker);
                if (entry != null) { entry.BasePosition = basePosition; entry.Callable = callable; }
            }
        }
        // Runs once per request, on the thread that handles the RPC.
        callback(entries);
    }

    /// <summary>
    /// Stored values win; max health falls back to the tier's value, and health falls back to max
    /// health.
    /// </summary>
    private static Entry Describe(ZDO zdo, long now)
    {
        string name = zdo.GetString(VikingNpc.NameKey, "");
        float maxHealth = zdo.GetFloat(ZDOVars.s_maxHealth, Tiers.MaxHealth(zdo.GetInt(VikingNpc.TierKey, 0)));
        VikingJob job = (VikingJob)zdo.GetInt(VikingNpc.JobKey, 0);
        // Any job other than None makes the viking a worker, even without the worker flag.
        bool worker = zdo.GetBool(VikingNpc.WorkerKey, false) || job != VikingJob.None;
        VikingMode mode = (VikingMode)zdo.GetInt(VikingNpc.ModeKey, 0);
        // Following needs both a follow or formation mode and a non-empty follow target.
        bool following = (mode == VikingMode.Follow || mode == VikingMode.Formation)
            && !string.IsNullOrEmpty(zdo.GetString(VikingNpc.FollowKey, ""));
        int missed = zdo.GetInt(VikingNpc.MissedNightsKey, 0);
        int debt = zdo.GetInt(VikingNpc.DebtKey, 0);
        string place;
        // If the stored banner ZDO is missing or no longer a banner, the saved base name or a
        // generic token is shown instead.
        if (zdo.GetBool(VikingNpc.HasBaseKey, false))
        {
            ZDO banner = ZDOMan.instance.GetZDO(new ZDOID(
                zdo.GetLong(VikingNpc.BaseUserKey, 0), (uint)zdo.GetLong(VikingNpc.BaseIdKey, 0)));
            place = Settlements.IsBanner(banner) ? Settlements.NameOf(banner)
                : zdo.GetString(VikingNpc.BaseNameKey, "$vnpc_settlement");
        }
        else place = following ? "$vnpc_place_with_you" : zdo.GetLong(VikingNpc.BedIdKey, 0) != 0 ? "$vnpc_place_own_bed" : "—";

        // Severity next to the state: 0 nothing, 1 wants looking in on, 2 won't wait.
        int severity = 0; string state;
        // Traders return early; they get the place computed above but their own state and role.
        if (zdo.GetBool(VikingNpc.TraderKey, false)) return DescribeTrader(zdo, name, place, maxHealth);
        // The first matching check sets the state. For example, a downed worker with 3 missed
        // nights shows downed, not exhausted, with severity 2.
        if (zdo.GetBool(VikingNpc.DownedKey, false)) { state = "$vnpc_status_downed"; severity = 2; }
        else if (zdo.GetLong(VikingNpc.RestUntilKey, 0) > now) state = "$vnpc_status_resting";
        else if (zdo.GetLong(VikingNpc.JoinAfterRestKey, 0) != 0) state = "$vnpc_status_waiting_join";
        else if (worker && missed >= 3) { state = "$vnpc_status_exhausted"; severity = 2; }
        else if (zdo.GetBool(VikingNpc.SleepingKey, false)) state = "$vnpc_status_sleeping";
        else if (zdo.GetBool(VikingNpc.GoingHomeKey, false)) state = "$vnpc_status_going_home";
        else if (zdo.GetInt(VikingNpc.FieldKindKey, 0) == 1 || zdo.GetInt(VikingNpc.FieldKindKey, 0) == 2)
            state = zdo.GetInt(VikingNpc.FieldKindKey, 0) == 1 ? "$vnpc_status_chopping" : "$vnpc_status_breaking";
        else if (following)
            state = zdo.GetBool(VikingNpc.BaseRestKey, false) ? "$vnpc_status_base_rest"
                : mode == VikingMode.Formation ? "$vnpc_status_formation"
                : "$vnpc_status_follow";
        else if (mode == VikingMode.Stay) state = "$vnpc_status_stay";
        else if (mode == VikingMode.Patrol) state = "$vnpc_status_patrol";
        else if (mode == VikingMode.Relax) state = "$vnpc_status_relax";
        else if (worker && job == VikingJob.None) state = "$vnpc_status_worker";
        else state = worker ? "$vnpc_status_at_work" : "$vnpc_status_home";
        // Only 1 or 2 missed nights add a suffix. For example, a worker with 2 missed nights and
        // debt 5 ends with both suffixes and severity 1, while 3 or more missed nights add nothing
        // here.
        if (missed > 0 && missed < 3) { state += string.Format(" · $vnpc_sleepless_short {0}", missed); severity = Mathf.Max(severity, 1); }
        if (debt > 0) { state += string.Format(" · $vnpc_debt_short {0}", debt); severity = Mathf.Max(severity, 1); }

        // A worker's role comes from the job list, with the current job passed to ParseJobs; a
        // companion's role comes from the combat role, falling back to a plain companion token.
        string role = worker
            ? (job != VikingJob.None ? VikingNpc.JobsLabel(VikingNpc.ParseJobs(zdo.GetString(VikingNpc.JobsKey, ""), (int)job), false) : "$vnpc_role_worker")
            : (CombatRole)zdo.GetInt(VikingNpc.CombatRoleKey, 0) == CombatRole.None ? "$vnpc_role_companion"
            : VikingNpc.CombatRoleToken((CombatRole)zdo.GetInt(VikingNpc.CombatRoleKey, 0));
        // Callable: a worker with a base, at home, and free (not downed, asleep, heading home, resting or ill).
        bool callable = worker && zdo.GetBool(VikingNpc.HasBaseKey, false) &&
            mode == VikingMode.Home &&
            !zdo.GetBool(VikingNpc.DownedKey, false) && !zdo.GetBool(VikingNpc.SleepingKey, false) &&
            !zdo.GetBool(VikingNpc.GoingHomeKey, false) && zdo.GetLong(VikingNpc.RestUntilKey, 0) <= now &&
            zdo.GetLong(VikingNpc.JoinAfterRestKey, 0) == 0 &&
            (!Plugin.MedicalSystem.Value || (!zdo.GetBool(VikingNpc.BleedingKey, false) &&
            zdo.GetLong(VikingNpc.SickUntilKey, 0) <= now &&
            zdo.GetLong(VikingNpc.FakeSickUntilKey, 0) <= now &&
            zdo.GetLong(VikingNpc.RecoveryUntilKey, 0) == 0));
        // Bleeding, sickness and recovery block calling only when MedicalSystem is enabled.
        // Loyalty is clamped to 0…100, level is at least 1, and an empty name becomes a generic
        // token.
        return new Entry
        {
            Name = string.IsNullOrEmpty(name) ? "$vnpc_viking" : name,
            Traits = VikingNpc.TraitsTokens(VikingNpc.ParseTraits(zdo.GetString(VikingNpc.TraitsKey, ""))),
            Loyalty = Mathf.Clamp(zdo.GetInt(VikingNpc.LoyaltyKey, 50), 0, 100),
            Level = Mathf.Max(1, zdo.GetInt(VikingNpc.LevelKey, 1)),
            Worker = worker, Role = role, Place = place, State = state, Severity = severity,
            MaxHealth = maxHealth,
            Health = zdo.GetFloat(ZDOVars.s_health, maxHealth),
            Position = zdo.GetPosition(),
            BasePosition = zdo.GetVec3(VikingNpc.BaseKey, Vector3.zero),
            Callable = callable
        };
    }

    /// <summary>A trader's row.</summary>
    private static Entry DescribeTrader(ZDO zdo, string name, string place, float maxHealth)
    {
        // Days of unpaid trader fees, each costing the rate from TraderDailyRate.
        int debt = zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0);
        int rate = VikingNpc.TraderDailyRate(zdo);
        int severity = 0;
        string state;
        // Downed outranks collecting, and collecting outranks a missing shop; the last two also
        // set the place to the player's side.
        if (zdo.GetBool(VikingNpc.DownedKey, false)) { state = "$vnpc_status_downed"; severity = 2; }
        else if (zdo.GetInt(VikingNpc.TraderStageKey, 0) > 0)
        {
            // The remaining grace is shown in days to one decimal.
            state = string.Format("$vnpc_status_collecting · $vnpc_trader_kill_in {0:0.0} $vnpc_unit_day",
                TraderDebts.Days(zdo.GetLong(VikingNpc.TraderGraceKey, 0)));
            place = "$vnpc_place_with_you"; severity = 2;
        }
        else if (!zdo.GetBool(VikingNpc.HasBaseKey, false)) { state = "$vnpc_trade_no_shop"; place = "$vnpc_place_with_you"; severity = 1; }
        else state = zdo.GetBool(VikingNpc.SleepingKey, false) ? "$vnpc_status_sleeping" : "$vnpc_status_trading";
        // The suffix shows days out of 30 and coins owed as days times rate; for example, 22 days
        // at rate 10 shows 22/30 and 220 coins, and since 22 is at least 20, severity rises to at
        // least 1.
        if (debt > 0)
        {
            state += string.Format(" · $vnpc_trader_debt: {0}/{1} $vnpc_unit_day ({2} $vnpc_coins)",
                debt, 30, debt * rate);
            if (debt >= 20) severity = Mathf.Max(severity, 1);
        }
        // Trader rows always count as workers and leave BasePosition zero and Callable false.
        return new Entry
        {
            Name = string.IsNullOrEmpty(name) ? "$vnpc_viking" : name,
            Traits = VikingNpc.TraitsTokens(VikingNpc.ParseTraits(zdo.GetString(VikingNpc.TraitsKey, ""))),
            Loyalty = Mathf.Clamp(zdo.GetInt(VikingNpc.LoyaltyKey, 50), 0, 100),
            Level = Mathf.Max(1, zdo.GetInt(VikingNpc.LevelKey, 1)),
            Worker = true,
            Role = string.Format("$vnpc_role_trader ({0} $vnpc_coins $vnpc_trader_per_day)", rate),
            Place = place, State = state, Severity = severity,
            MaxHealth = maxHealth, Health = zdo.GetFloat(ZDOVars.s_health, maxHealth),
            Position = zdo.GetPosition()
        };
    }
}
