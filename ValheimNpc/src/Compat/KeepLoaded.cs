/*
 * Keeps settlement areas simulated on the server while no player stands near them. Tick runs after
 * every ZoneSystem update: every 5 s Scan rebuilds the kept areas and their zone set from
 * settlement banner ZDOs, every second it refreshes each area's Alone flag, and every 0.1 s it
 * pokes the kept zones so they stay loaded. While any zone is kept, the scene patch swaps in its
 * own object pass that adds the kept zones' objects, and the ownership patch hands their
 * persistent objects back to the server. Routed RPCs let a client change a banner's settings and
 * ask for a summary, with timeouts per request.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

internal static class KeepLoaded
{
    /// <summary>
    /// One kept settlement; Alone is true while no player is within 64 m of Center.
    /// </summary>
    internal sealed class Area
    {
        public Vector3 Center;
        public float Radius;
        public string Name;
        public List<Vector2s> Zones;
        public bool Alone;
    }

    /// <summary>
    /// Client-side copy of a server summary, filled by RPC_Info in the same order RPC_InfoRequest
    /// writes it.
    /// </summary>
    internal sealed class Info
    {
        public int Max;
        public float MaxRadius;
        public bool Dedicated;
        public int Waiting;
        public int Miners;
        public float MinerZone;

        public readonly List<(Vector3 Center, float Radius, string Name)> Active = new List<(Vector3, float, string)>();
    }

    /// <summary>
    /// Banner ZDO keys: a radius above zero marks the banner as kept, Near is a distance in metres
    /// (0 keeps it regardless of players), and Since holds network-time ticks that set its place in
    /// the queue.
    /// </summary>
    internal static readonly int RadiusKey = "vnpc_keep_radius".GetStableHashCode();
    internal static readonly int NearKey = "vnpc_keep_near".GetStableHashCode();
    internal static readonly int[] NearChoices = { 0, 300, 500, 1000 };
    internal static readonly int SinceKey = "vnpc_keep_since".GetStableHashCode();

    private static readonly List<Area> s_areas = new List<Area>();
    private static readonly HashSet<Vector2s> s_zones = new HashSet<Vector2s>(); // участки всех удерживаемых поселений
    /// <summary>
    /// Scratch buffers reused on every call, so each user clears them first.
    /// </summary>
    private static readonly List<ZDO> s_temp = new List<ZDO>();
    private static readonly HashSet<ZoneSystem.SectorIndex> s_visited = new HashSet<ZoneSystem.SectorIndex>();
    /// <summary>
    /// Outstanding info requests by id; after the 3 s deadline UpdatePending calls the callback
    /// with null and drops the entry.
    /// </summary>
    private static readonly Dictionary<int, (Action<Info> callback, float deadline)> s_pending = new Dictionary<int, (Action<Info> callback, float deadline)>();
    private static int s_nextRequest;
    private static int s_waiting;
    private static int s_dormant;
    private static float s_scanAt;
    private static float s_aloneAt;
    private static float s_pokeAt;
    /// <summary>
    /// Negative means no login notice is scheduled.
    /// </summary>
    private static float s_loginNoticeAt = -1f;
    /// <summary>
    /// Last summary written to the log, so the log only gets a line when the summary changes.
    /// </summary>
    private static string s_lastLog;

    private static readonly Func<ZoneSystem, Vector2s, bool> s_pokeLocalZone = AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));   // приватный: будит участок для загрузки
    /// <summary>
    /// Appends the ZDOs of one zone to the list, using the sector set to skip sectors already
    /// visited in the same pass.
    /// </summary>
    private static readonly Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> s_findObjects = AccessTools.MethodDelegate<Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(AccessTools.Method(typeof(ZDOMan), "FindObjects", new[] { typeof(Vector2s), typeof(List<ZDO>), typeof(HashSet<ZoneSystem.SectorIndex>) }));
    private static readonly Func<ZDOMan, Vector3, long, bool> s_inPeerActiveArea = AccessTools.MethodDelegate<Func<ZDOMan, Vector3, long, bool>>(AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea"));
    private static readonly int s_playerPrefab = "Player".GetStableHashCode();

    /// <summary>
    /// The patches fall back to normal game behaviour while this is false.
    /// </summary>
    internal static bool Active => s_zones.Count > 0;

    private static bool IsServer
    {
        get { return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null && ZoneSystem.instance != null; }
    }

    /// <summary>
    /// Pending timeouts and the login notice run on every peer; the rest runs only on a connected
    /// server with the settlement module on. Otherwise the lists are emptied so Active turns false
    /// and the patches step aside.
    /// </summary>
    internal static void Tick()
    {
        UpdatePending();
        UpdateLoginNotice();
        if (!VikingModules.Settlement || !IsServer || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
        {
            if (s_zones.Count > 0)
            {
                s_areas.Clear();
                s_zones.Clear();
            }
            return;
        }

        if (Time.time >= s_scanAt)
        {
            s_scanAt = Time.time + 5f;
            Scan();
        }
        if (Time.time >= s_aloneAt)
        {
            s_aloneAt = Time.time + 1f;
            foreach (var area in s_areas)
                area.Alone = !AnyPlayerNear(area.Center, PlayerNearDistance);
        }

        if (Time.time < s_pokeAt)
            return;
        s_pokeAt = Time.time + 0.1f;
        bool pokedMiss = false;
        // Loaded zones are poked on every pass; for unloaded ones pokedMiss takes the poke's
        // result, so a poke that returns false lets the next unloaded zone try in the same pass.
        foreach (var zone in s_zones)
        {
            if (ZoneSystem.instance.IsZoneLoaded(zone))
                s_pokeLocalZone(ZoneSystem.instance, zone);
            else if (!pokedMiss) // незагруженные участки — не больше одного за тик
                pokedMiss = s_pokeLocalZone(ZoneSystem.instance, zone);
        }
    }

    /// <summary>
    /// Distance that counts as a player being near for the Alone flag.
    /// </summary>
    private const float PlayerNearDistance = 64f;

    /// <summary>
    /// Rebuilds everything from scratch. Banners go in Since order, then by id. A dormant banner is
    /// skipped before the limit check, so it takes no slot; once max areas exist the rest only
    /// count as waiting. The clamp keeps the radius at least the settlement's own radius, and the
    /// upper bound never drops below it: stored 200, own 40, setting 100 gives 100, but with a
    /// setting of 30 the bound becomes 40 and so does the radius.
    /// </summary>
    internal static void Scan()
    {
        s_areas.Clear();
        s_zones.Clear();
        s_waiting = 0;
        s_dormant = 0;
        int max = Plugin.KeepLoadedMax.Value;
        float maxRadius = Plugin.KeepLoadedMaxRadius.Value;
        foreach (var zdo in WorldScan.Of("vnpc_settlement_banner")
            .Where(zdo => zdo.GetInt(RadiusKey, 0) > 0)
            .OrderBy(zdo => zdo.GetLong(SinceKey, 0L)).ThenBy(zdo => zdo.m_uid.ID).ToList()) // раньше объявленные — раньше в очереди до лимита; по id — за порядком перечня
        {
            int near = zdo.GetInt(NearKey, 0);
            if (near > 0 && !AnyPlayerNear(zdo.GetPosition(), near)) // рядом никого в пределах заданной дальности — не держим
            { s_dormant++; continue; }
            if (s_areas.Count >= max)
            { s_waiting++; continue; }
            float radius = Mathf.Clamp(zdo.GetInt(RadiusKey, 0), Settlements.RadiusOf(zdo), Mathf.Max(maxRadius, Settlements.RadiusOf(zdo)));
            var area = new Area { Center = zdo.GetPosition(), Radius = radius, Name = Settlements.NameOf(zdo), Zones = ZonesInCircle(zdo.GetPosition(), radius) };
            area.Alone = !AnyPlayerNear(area.Center, PlayerNearDistance);
            s_areas.Add(area);
            foreach (var zone in area.Zones)
                s_zones.Add(zone);
        }

        // The line is null only when nothing is kept, waiting or dormant; that case logs a fixed
        // message once.
        string line = s_areas.Count == 0 && s_waiting == 0 && s_dormant == 0 ? null
            : $"Живут без игроков: {s_areas.Count} поселений (" + string.Join(", ", s_areas.Select(a => $"{Localization.instance?.Localize(a.Name) ?? a.Name} {a.Radius:0} м")) + $"), участков мира: {s_zones.Count}"
              + (s_waiting > 0 ? $", ждут места сверх лимита: {s_waiting}" : "")
              + (s_dormant > 0 ? $", не держатся — рядом никого (режим «пока ты рядом»): {s_dormant}" : "")
              + " — это дополнительная нагрузка на " + (ZNet.instance.IsDedicated() ? "сервер" : "игру");
        if (line != s_lastLog)
        {
            s_lastLog = line;
            Plugin.Log.LogInfo(line ?? "Поселений, живущих без игроков, нет");
        }
    }

    /// <summary>
    /// A zone counts when the nearest point of its square lies within the radius, not just its
    /// centre. span adds one zone of margin around ceil(radius/size). With size 64 and radius 100,
    /// span is 3 and 7×7 zones are tested; a zone 96 m away along x has gx = 96 − 32 = 64 ≤ 100, so
    /// it is included.
    /// </summary>
    internal static List<Vector2s> ZonesInCircle(Vector3 center, float radius)
    {
        var zones = new List<Vector2s>();
        float size = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneSize : 64f;
        float half = size / 2f;
        var origin = ZoneSystem.GetZone(center);
        int span = Mathf.CeilToInt(radius / size) + 1;
        for (int dy = -span; dy <= span; dy++)
            for (int dx = -span; dx <= span; dx++)
            {
                var zone = new Vector2s(origin.x + dx, origin.y + dy);
                var pos = ZoneSystem.GetZonePos(zone);
                float gx = Mathf.Max(Mathf.Abs(center.x - pos.x) - half, 0f);
                float gz = Mathf.Max(Mathf.Abs(center.z - pos.z) - half, 0f); // до границы собственного квадрата
                if (gx * gx + gz * gz <= radius * radius)
                    zones.Add(zone);
            }
        return zones;
    }

    /// <summary>
    /// Counts the zones in one player's near simulation area by testing every offset in the square
    /// around a zero centre. It returns 25 when the systems are missing and never less than 1. In
    /// classic mode the whole square counts, so a near distance of 2 gives 25.
    /// </summary>
    internal static int PlayerZones()
    {
        if (ZNet.instance == null || ZoneSystem.instance == null)
            return 25;
        var sim = ZNet.instance.GetSyncedSimulationDistance();
        int near = sim.NearSimulationDistance;
        int count = 0;
        var center = new Vector2s(0, 0);
        for (int dy = -near; dy <= near; dy++)
            for (int dx = -near; dx <= near; dx++)
                if (InNearArea(center, new Vector2s(dx, dy), sim))
                    count++;
        return Mathf.Max(1, count);
    }

    /// <summary>
    /// The centre zone is always in. Other zones must be within the near distance on both axes, and
    /// outside classic mode they must also pass the game's radius test.
    /// </summary>
    private static bool InNearArea(Vector2s center, Vector2s zone, SimulationDistance sim)
    {
        int dx = Math.Abs(zone.x - center.x);
        int dy = Math.Abs(zone.y - center.y);
        if (dx == 0 && dy == 0)
            return true;
        int radius = sim.NearSimulationDistance;
        return Math.Max(dx, dy) <= radius && (sim.IsClassic || ZoneSystem.instance.ZonesWithinRadius(center, zone, radius, false));
    }

    /// <summary>
    /// The 32 m margin lets points just past an alone area's edge still count as inside it.
    /// </summary>
    internal static bool InAloneArea(Vector3 point)
    {
        foreach (var area in s_areas)
            if (area.Alone && Utils.DistanceXZ(area.Center, point) <= area.Radius + 32f)
                return true;
        return false;
    }

    /// <summary>
    /// With no network it returns true. A client can only see its own player, so only that position
    /// is checked; the server checks every peer.
    /// </summary>
    internal static bool SomeoneNear(Vector3 point, float distance)
    {
        if (ZNet.instance == null)
            return true;
        if (!ZNet.instance.IsServer())
            return Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, point) < distance;
        return AnyPlayerNear(point, distance);
    }

    /// <summary>
    /// The host's own position counts only on a non-dedicated server with a local player. Peers
    /// count only once ready. Both tests use a strict less-than.
    /// </summary>
    private static bool AnyPlayerNear(Vector3 point, float distance)
    {
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null && Utils.DistanceXZ(ZNet.instance.GetReferencePosition(), point) < distance)
            return true;
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && Utils.DistanceXZ(peer.GetRefPos(), point) < distance)
                return true;
        return false;
    }

    /// <summary>
    /// A work centre within 5 m of an alone area's centre is capped to that area's radius;
    /// otherwise there is no cap.
    /// </summary>
    internal static float WorkCap(Vector3 workCenter)
    {
        foreach (var area in s_areas)
            if (area.Alone && Utils.DistanceXZ(area.Center, workCenter) < 5f)
                return area.Radius;
        return float.MaxValue;
    }

    /// <summary>
    /// Zones already in the player's near area are skipped because FindSectorObjects has already
    /// gathered them. Zones whose kept neighbours are not yet loaded are skipped too. Afterwards,
    /// player ZDOs added by this pass (from nearBefore on) are removed, walking backwards so
    /// indices stay valid, so kept zones never create player objects.
    /// </summary>
    internal static void AddKeptObjects(Vector2s playerZone, SimulationDistance sim, List<ZDO> near)
    {
        s_visited.Clear();
        int nearBefore = near.Count;
        foreach (var zone in s_zones)
        {
            if (InNearArea(playerZone, zone, sim) || !TerrainReady(zone))
                continue;
            s_findObjects(ZDOMan.instance, zone, near, s_visited);
        }
        for (int i = near.Count - 1; i >= nearBefore; i--)
            if (near[i].GetPrefab() == s_playerPrefab)
                near.RemoveAt(i);
    }

    /// <summary>
    /// The zone and each of its eight neighbours that is also kept must be loaded; neighbours
    /// outside the kept set are ignored.
    /// </summary>
    private static bool TerrainReady(Vector2s zone)
    {
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                var nb = new Vector2s(zone.x + dx, zone.y + dy);
                if (nb != zone && !s_zones.Contains(nb))
                    continue;
                if (!ZoneSystem.instance.IsZoneLoaded(nb))
                    return false;
            }
        return true;
    }

    /// <summary>
    /// Takes server ownership of persistent objects in kept zones. It skips objects the server
    /// already owns and objects whose owner still has them in its active area. Objects with owner 0
    /// are claimed.
    /// </summary>
    internal static void ClaimKeptObjects()
    {
        s_temp.Clear();
        s_visited.Clear();
        foreach (var zone in s_zones)
            s_findObjects(ZDOMan.instance, zone, s_temp, s_visited);
        long session = ZDOMan.GetSessionID();
        foreach (var zdo in s_temp)
        {
            if (!zdo.Persistent)
                continue;
            long owner = zdo.GetOwner();
            if (owner == session)
                continue;
            if (owner != 0 && s_inPeerActiveArea(ZDOMan.instance, zdo.GetPosition(), owner)) // владелец рядом с объектом — оставляем ему
                continue;
            zdo.SetOwner(session);
        }
        s_temp.Clear();
    }

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_KeepInfoRequest", RPC_InfoRequest);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_KeepInfo", RPC_Info);
        ZRoutedRpc.instance.Register<ZDOID, int, int>("VNPC_KeepSet", RPC_KeepSet);
    }

    /// <summary>
    /// A negative radius or near leaves that setting unchanged, because RPC_KeepSet only applies
    /// values of 0 or more.
    /// </summary>
    internal static void RequestSet(ZDOID banner, int radius, int near)
    {
        if (ZRoutedRpc.instance == null || banner.IsNone())
            return;
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_KeepSet", banner, radius, near);
    }

    /// <summary>
    /// Setting radius 0 clears Since, so turning the banner on again puts it at the back of the
    /// queue. Turning it on from 0 stamps the current network time, while changing a radius that is
    /// already positive keeps its place. The rescan runs at once, and s_scanAt = 0 makes the next
    /// Tick scan again.
    /// </summary>
    private static void RPC_KeepSet(long sender, ZDOID id, int radius, int near)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            return;
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null)
            return;
        if (radius >= 0)
        {
            int before = zdo.GetInt(RadiusKey, 0);
            zdo.Set(RadiusKey, radius);
            if (radius == 0)
                zdo.Set(SinceKey, 0L);                      // выключено — в очередь заново
            else if (before <= 0)
                zdo.Set(SinceKey, ZNet.instance.GetTime().Ticks); // включено впервые
        }
        if (near >= 0)
            zdo.Set(NearKey, Mathf.Clamp(near, 0, 5000));
        s_scanAt = 0f;
        Scan();
    }

    /// <summary>
    /// The package holds the request id, whether a stand point was given, and the point, which is
    /// zero when absent; the flag tells the server to count miners.
    /// </summary>
    public static void RequestInfo(Action<Info> callback, Vector3? standPoint = null) { s_nextRequest++; s_pending[s_nextRequest] = (callback, Time.time + 3f); var pkg = new ZPackage(); pkg.Write(s_nextRequest); pkg.Write(standPoint.HasValue); pkg.Write(standPoint ?? Vector3.zero); ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_KeepInfoRequest", pkg); }

    /// <summary>
    /// Counts vikings that have an owner, are not hostile and have a base within 4 m of standPoint,
    /// and whose job list includes Miner. zone becomes the largest base work span plus that
    /// viking's search bonus.
    /// </summary>
    private static int CountMiners(Vector3 standPoint, out float zone) { zone = 0f; int miners = 0; var all = WorldScan.Of("VNPC_Viking"); float span = Mathf.Max(Settlements.Radius, Plugin.FarWorkRadius.Value); for (int j = 0; j < all.Count; j++) { var z = all[j]; if (z.GetLong(VikingNpc.OwnerIdKey, 0L) == 0L || z.GetLong(VikingNpc.HostileToKey, 0L) != 0L || !z.GetBool(VikingNpc.HasBaseKey, false) || Vector3.Distance(z.GetVec3(VikingNpc.BaseKey, Vector3.zero), standPoint) > 4f) continue; if (VikingNpc.ParseJobs(z.GetString(VikingNpc.JobsKey, ""), z.GetInt(VikingNpc.JobKey, 0)).Contains(VikingJob.Miner)) { miners++; zone = Mathf.Max(zone, span + z.GetInt(VikingNpc.SearchBonusKey, 0)); } } return miners; }
    /// <summary>
    /// Rescans first so the reply reflects current banners. The reply goes back only to the sender,
    /// with fields in the order RPC_Info reads them.
    /// </summary>
    private static void RPC_InfoRequest(long sender, ZPackage request)
    {
        if (!IsServer)
            return;
        int requestId = request.ReadInt();
        bool wantMiners = request.ReadBool();
        Vector3 standPoint = request.ReadVector3();
        Scan();
        int miners = 0; float minerZone = 0f;
        if (wantMiners)
            miners = CountMiners(standPoint, out minerZone);
        var pkg = new ZPackage();
        pkg.Write(requestId);
        pkg.Write(Plugin.KeepLoadedMax.Value);
        pkg.Write(Plugin.KeepLoadedMaxRadius.Value);
        pkg.Write(ZNet.instance.IsDedicated());
        pkg.Write(miners);
        pkg.Write(minerZone);
        pkg.Write(s_waiting);
        pkg.Write(s_areas.Count);
        foreach (var area in s_areas)
        {
            pkg.Write(area.Center);
            pkg.Write(area.Radius);
            pkg.Write(area.Name);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_KeepInfo", pkg);
    }

    /// <summary>
    /// An unknown id, or one that already timed out and got null, is ignored.
    /// </summary>
    private static void RPC_Info(long sender, ZPackage answer)
    {
        int requestId = answer.ReadInt();
        if (!s_pending.TryGetValue(requestId, out var pending))
            return;
        s_pending.Remove(requestId);
        var info = new Info { Max = answer.ReadInt(), MaxRadius = answer.ReadSingle(), Dedicated = answer.ReadBool(), Miners = answer.ReadInt(), MinerZone = answer.ReadSingle(), Waiting = answer.ReadInt() };
        int count = answer.ReadInt();
        for (int i = 0; i < count; i++)
            info.Active.Add((answer.ReadVector3(), answer.ReadSingle(), answer.ReadString()));
        pending.callback(info);
    }

    /// <summary>
    /// The expired ids are copied to a list first, because the dictionary cannot change while it is
    /// enumerated.
    /// </summary>
    private static void UpdatePending()
    {
        if (s_pending.Count == 0)
            return;
        foreach (var id in s_pending.Where(entry => Time.time > entry.Value.deadline).Select(entry => entry.Key).ToList())
        {
            var callback = s_pending[id].callback;
            s_pending.Remove(id);
            callback(null);
        }
    }

    /// <summary>
    /// The notice fires 8 s after the local player spawns.
    /// </summary>
    internal static void ScheduleLoginNotice()
    {
        s_loginNoticeAt = Time.time + 8f;
    }

    /// <summary>
    /// s_loginNoticeAt is reset before the request, so the notice fires once per spawn. A message
    /// appears only if the server reports at least one active area and the player still exists when
    /// the reply arrives.
    /// </summary>
    private static void UpdateLoginNotice()
    {
        if (s_loginNoticeAt < 0f || Time.time < s_loginNoticeAt || Player.m_localPlayer == null || ZRoutedRpc.instance == null)
            return;
        s_loginNoticeAt = -1f;
        RequestInfo(info =>
        {
            if (info != null && info.Active.Count > 0 && Player.m_localPlayer != null)
            {
                string where = info.Dedicated ? "$vnpc_keep_login_server" : "$vnpc_keep_login_game";
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, $"$vnpc_keep_login: {info.Active.Count}. {where}");
            }
        });
    }
}

[HarmonyPatch(typeof(ZoneSystem), "Update")]
internal static class KeepLoadedZonesPatch
{
    private static void Postfix() => KeepLoaded.Tick();
}

/// <summary>
/// Prepare leaves the patch out when the settlement module is off at patch time. While zones are
/// kept, the prefix clears the scene's temporary lists, gathers the player's sector objects, adds
/// the kept objects, then creates and removes objects itself; returning false skips the game's own
/// body.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
internal static class KeepLoadedObjectsPatch
{
    private static bool Prepare() => VikingModules.Settlement;

    private static bool Prefix(ZNetScene __instance)
    {
        if (!KeepLoaded.Active)
            return true; // обычная жизнь мира — обычная игра, без вопросов

        var near = s_near(__instance);
        var distant = s_distant(__instance);
        var playerZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        var sim = ZNet.instance.GetSyncedSimulationDistance();
        near.Clear();
        distant.Clear();
        ZDOMan.instance.FindSectorObjects(playerZone, sim, near, distant);
        KeepLoaded.AddKeptObjects(playerZone, sim, near);
        s_create(__instance, near, distant);
        s_remove(__instance, near, distant);
        return false;
    }

    private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> s_near = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
    private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> s_distant = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
    private static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> s_create = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "CreateObjects"));       // игровое: поднять новые объекты
    private static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> s_remove = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"));       // и убрать вышедшие
}

/// <summary>
/// After the game releases objects near this session's peer, the kept objects are claimed back so
/// they keep being simulated here.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
internal static class KeepLoadedOwnershipPatch
{
    private static bool Prepare() => VikingModules.Settlement;

    private static void Postfix(long uid)
    {
        if (KeepLoaded.Active && uid == ZDOMan.GetSessionID())
            KeepLoaded.ClaimKeptObjects();
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class KeepLoadedLoginPatch
{
    private static bool Prepare() => VikingModules.Settlement;

    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            KeepLoaded.ScheduleLoginNotice();
    }
}
