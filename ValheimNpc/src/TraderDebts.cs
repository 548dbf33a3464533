using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Server-side bookkeeping for hired traders. Each in-game day a trader stationed at a banner spends
/// away from its owner adds a day of debt, after prepaid days are used up. The owner is warned as
/// the debt grows, and when it reaches the limit the trader starts collecting and is brought back
/// to the owner.
/// </summary>
internal static class TraderDebts
{
    public const int MaxDebtDays = 30;
    public const int WarnFromDays = 20; // the owner is warned from this many debt days on
    public const float FirstGraceDays = 3f;
    public const float NextGraceDays = 1f;
    private const float ServerTickSeconds = 10f;
    private const float RecallDistance = 60f;
    private static float s_nextTick;

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<long, string>("VNPC_TraderNotice", RPC_Notice);
    }

    /// <summary>
    /// Falls back to 1800 seconds when there is no EnvMan.
    /// </summary>
    private static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d;
    /// <summary>
    /// 1800 seconds is 18,000,000,000 ticks.
    /// </summary>
    public static long DayTicks => TimeSpan.FromSeconds(DayLength).Ticks;
    /// <summary>
    /// Grace lasts one day once the trader has kills, three days before that.
    /// </summary>
    public static long CycleTicks(int kills) { return (long)(DayTicks * (kills > 0 ? 1f : 3f)); }
    public static double Days(long ticks) { return (double)ticks / DayTicks; }

    /// <summary>
    /// Counts the days passed since the last check as debt, and while collecting drains the grace
    /// time by the real time elapsed. Returns true when the debt has reached its limit and the owner
    /// is online.
    /// </summary>
    public static bool Advance(ZDO zdo, long now)
    {
        // Traders with a nonzero faction never build debt.
        if (EnvMan.instance == null || zdo.GetInt(VikingNpc.FactionKey, 0) != 0) return false;
        bool online = IsOnline(zdo.GetString(VikingNpc.OwnerNameKey, ""));
        int stage = zdo.GetInt(VikingNpc.TraderStageKey, 0);
        int day = EnvMan.instance.GetDay();
        // A trader seen for the first time starts from today, so no debt is charged for earlier
        // days.
        int last = zdo.GetInt(VikingNpc.TraderLastDayKey, day);
        if (day != last)
        {
            // The day is stored even when nothing is counted, so days passed offline, collecting
            // or without a banner are never charged later.
            zdo.Set(VikingNpc.TraderLastDayKey, day);
            // A day that went backwards only resets the marker.
            if (online && stage == 0 && day > last && zdo.GetBool(VikingNpc.HasBaseKey, false))
            {
                int fresh = day - last;
                int prepaid = zdo.GetInt(VikingNpc.TraderPrepaidKey, 0);
                if (prepaid > 0)
                {
                    // With 2 prepaid and 5 fresh days, prepaid drops to 0 and 3 days become debt.
                    int used = Mathf.Min(prepaid, fresh);
                    zdo.Set(VikingNpc.TraderPrepaidKey, prepaid - used);
                    fresh -= used;
                }
                int debt = zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0);
                int total = Mathf.Min(MaxDebtDays, debt + fresh);
                zdo.Set(VikingNpc.TraderDebtDaysKey, total);
                // Warns only when the debt changed and lies from 20 to 29. At 25 the owner reads 5
                // days left (25/30).
                if (total >= WarnFromDays && total < MaxDebtDays && total != debt)
                    Notice(zdo.GetLong(VikingNpc.OwnerIdKey, 0L), $"{zdo.GetString(VikingNpc.NameKey, "")}: $vnpc_trader_warn {MaxDebtDays - total} $vnpc_unit_day ({total}/{MaxDebtDays})");
            }
        }
        if (stage > 0)
        {
            long tick = zdo.GetLong(VikingNpc.TraderTickKey, now);
            // Elapsed time is capped at 60 seconds, so a long server pause drains at most one
            // minute of grace.
            long delta = Math.Max(0L, Math.Min(now - tick, TimeSpan.FromSeconds(60d).Ticks));
            zdo.Set(VikingNpc.TraderTickKey, now);
            long grace = zdo.GetLong(VikingNpc.TraderGraceKey, 0L);
            // Grace runs down only while the owner is online.
            if (online && grace > 0L) zdo.Set(VikingNpc.TraderGraceKey, Math.Max(0L, grace - delta));
            return false;
        }
        // Only reached at stage 0, so a trader already collecting is never restarted.
        return online && zdo.GetInt(VikingNpc.TraderDebtDaysKey, 0) >= MaxDebtDays;
    }

    /// <summary>
    /// Switches the trader to collecting, arms the grace timer if none is running, sets it to follow
    /// its owner and tells the owner how long until it arrives.
    /// </summary>
    public static void StartCollecting(ZDO zdo, long now)
    {
        string owner = zdo.GetString(VikingNpc.OwnerNameKey, "");
        zdo.Set(VikingNpc.TraderStageKey, 1, false);
        // A grace timer still running is kept, so restarting does not reset it.
        if (zdo.GetLong(VikingNpc.TraderGraceKey, 0L) <= 0L)
            zdo.Set(VikingNpc.TraderGraceKey, CycleTicks(zdo.GetInt(VikingNpc.TraderKillsKey, 0)));
        zdo.Set(VikingNpc.TraderTickKey, now);
        zdo.Set(VikingNpc.ModeKey, 0, false);
        zdo.Set(VikingNpc.FollowKey, owner);
        zdo.Set(VikingNpc.GoingHomeKey, false);
        zdo.Set(VikingNpc.SleepingKey, false);
        Notice(zdo.GetLong(VikingNpc.OwnerIdKey, 0L), $"{zdo.GetString(VikingNpc.NameKey, "")}: $vnpc_trader_coming {Days(zdo.GetLong(VikingNpc.TraderGraceKey, 0L)):0.#} $vnpc_unit_day");
    }

    private static bool BannerStands(ZDO zdo)
    {
        // Looks within 4 meters of the stored base, or of the trader itself if none is stored.
        ZDO banner = Settlements.FindBannerZdo(zdo.GetVec3(VikingNpc.BaseKey, zdo.GetPosition()), 4f);
        if (banner == null) return false;
        // Re-records the banner's id when the one found differs from the stored one.
        if (zdo.GetLong(VikingNpc.BaseUserKey, 0L) != banner.m_uid.UserID || zdo.GetLong(VikingNpc.BaseIdKey, 0L) != banner.m_uid.ID)
        {
            zdo.Set(VikingNpc.BaseUserKey, banner.m_uid.UserID);
            zdo.Set(VikingNpc.BaseIdKey, (long)banner.m_uid.ID);
        }
        return true;
    }

    public static void LoseBanner(ZDO zdo)
    {
        zdo.Set(VikingNpc.HasBaseKey, false);
        zdo.Set(VikingNpc.BedUserKey, 0L);
        zdo.Set(VikingNpc.BedIdKey, 0L);
        zdo.Set(VikingNpc.SleepingKey, false);
        zdo.Set(VikingNpc.GoingHomeKey, false);
        zdo.Set(VikingNpc.ModeKey, 0, false);
        zdo.Set(VikingNpc.FollowKey, zdo.GetString(VikingNpc.OwnerNameKey, ""));
    }

    public static void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || EnvMan.instance == null || Time.time < s_nextTick) return;
        s_nextTick = Time.time + ServerTickSeconds;
        List<ZDO> zdos = WorldScan.Of("VNPC_Viking");
        long now = ZNet.instance.GetTime().Ticks;
        foreach (ZDO zdo in zdos)
        {
            // Skips non-traders, unowned traders and hostile ones.
            if (!zdo.GetBool(VikingNpc.TraderKey, false) || zdo.GetLong(VikingNpc.OwnerIdKey, 0L) == 0L || zdo.GetLong(VikingNpc.HostileToKey, 0L) != 0L) continue;
            long owner = zdo.GetOwner();
            ZNetPeer peer = owner != 0L && owner != ZDOMan.GetSessionID() ? ZNet.instance.GetPeer(owner) : null;
            bool loaded = owner == ZDOMan.GetSessionID() ? ZNetScene.instance.FindInstance(zdo.m_uid) != null : peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos());
            if (!loaded)
            {
                // The server takes ownership of traders nobody has loaded, so its writes below
                // apply.
                if (owner != ZDOMan.GetSessionID()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (zdo.GetBool(VikingNpc.HasBaseKey, false) && !BannerStands(zdo))
                {
                    LoseBanner(zdo);
                    Notice(zdo.GetLong(VikingNpc.OwnerIdKey, 0L), $"{zdo.GetString(VikingNpc.NameKey, "")}: $vnpc_trader_banner_lost");
                }
                if (Advance(zdo, now)) StartCollecting(zdo, now);
            }
            // Runs for loaded traders too; they are moved by RPC instead.
            if (zdo.GetInt(VikingNpc.TraderStageKey, 0) > 0 || !zdo.GetBool(VikingNpc.HasBaseKey, false)) BringToOwner(zdo, loaded, now);
        }
    }

    /// <summary>
    /// Moves a trader that is far from its owner to a spot a few meters beside the owner, through a
    /// recall RPC when it is loaded or by moving its ZDO directly when it is not.
    /// </summary>
    private static void BringToOwner(ZDO zdo, bool loaded, long now)
    {
        if (!OwnerPosition(zdo.GetString(VikingNpc.OwnerNameKey, ""), out Vector3 owner)) return;
        // A trader within 60 meters of its owner is left where it is.
        if (Vector3.Distance(zdo.GetPosition(), owner) < RecallDistance) return;
        Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * 3f;
        Vector3 spot = owner + new Vector3(ring.x, 0.3f, ring.y);
        // Lifts the spot onto solid ground but never below the owner's height.
        if (ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000)) spot.y = Mathf.Max(owner.y, h) + 0.3f;
        if (loaded)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "VNPC_Recall", zdo.GetLong(VikingNpc.OwnerIdKey, 0L), spot);
            return;
        }
        zdo.SetPosition(spot);
        zdo.Set(VikingNpc.SleepingKey, false);
        zdo.Set(VikingNpc.GoingHomeKey, false);
        zdo.Set(VikingNpc.PortalPendingKey, true);
        zdo.Set(VikingNpc.PortalPosKey, spot);
        zdo.Set(ZDOVars.s_patrol, false);
    }

    private static bool IsOnline(string name)
    {
        if (string.IsNullOrEmpty(name) || ZNet.instance == null) return false;
        // Covers a host whose own player may not be in the player list.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == name) return true;
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) if (info.m_name == name) return true;
        return false;
    }

    private static bool OwnerPosition(string name, out Vector3 position)
    {
        foreach (Player player in Player.GetAllPlayers()) if (player.GetPlayerName() == name) { position = player.transform.position; return true; }
        // Owners whose player object is not present here fall back to the peer's reference
        // position.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady() && peer.m_playerName == name) { position = peer.m_refPos; return true; }
        position = Vector3.zero;
        return false;
    }

    /// <summary>Sends the notice to everybody; only the client whose local player has the given id shows it.</summary>
    public static void Notice(long playerId, string text)
    {
        // Id 0 means no owner, and nothing is sent.
        if (ZRoutedRpc.instance != null && playerId != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VNPC_TraderNotice", playerId, text);
    }

    private static void RPC_Notice(long sender, long playerId, string text)
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.GetPlayerID() == playerId) player.Message(MessageHud.MessageType.Center, text);
    }
}
