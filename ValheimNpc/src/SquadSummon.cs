/*
 * Brings the local player's companion vikings to the player through a three-step networked
 * exchange. Summon sends a query with a fresh request id. The server's RPC_Query scans world
 * records for eligible vikings owned by that player and replies only to the sender. RPC_List on
 * the client filters them by distance and teleport rules, picks standing spots behind the player
 * with SafeSpot, and broadcasts a recall, which RPC_Recall on the server applies either through
 * each viking's current owner or by editing its record directly. A second path,
 * QueuePortalTransfer followed by repeated Update calls, waits for the player to arrive at a
 * portal destination and then sends the same recall for a fixed member list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

internal static class SquadSummon
{
    /// <summary>
    /// Companions closer than this many metres count as nearby for SquadNearby.
    /// </summary>
    private const float NearbyRange = 50f;
    /// <summary>
    /// Members closer than this to the player when the reply arrives are treated as already present
    /// and are not recalled.
    /// </summary>
    private const float AlreadyHere = 4f;
    /// <summary>
    /// A member flagged no-teleport is only recalled within this distance; beyond it, the member is
    /// left where it is and named in a message.
    /// </summary>
    private const float NoTeleportRange = 60f;

    /// <summary>
    /// Request id counter; it is pre-incremented, so the first id used is 1.
    /// </summary>
    private static int s_nextRequest;
    /// <summary>
    /// Summon ignores calls while Time.time is below this; each accepted summon pushes it 3 s
    /// ahead.
    /// </summary>
    private static float s_busyUntil;
    /// <summary>
    /// Maps request id to player id for queries awaiting a reply; RPC_List drops a reply whose id
    /// is absent or whose player is not the local player, and removes the entry once it is used.
    /// </summary>
    private static readonly Dictionary<int, long> s_pending = new();

    /// <summary>
    /// Registers the query, list and recall handlers on every peer; the query and recall handlers
    /// return at once unless this peer is the server.
    /// </summary>
    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_SquadQuery", RPC_Query);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_SquadList", RPC_List);
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_SquadRecall", RPC_Recall);
    }

    /// <summary>
    /// Holds at most one pending portal transfer; a later QueuePortalTransfer call replaces it.
    /// </summary>
    private static PortalTransfer s_portalTransfer;

    /// <summary>
    /// Duplicate ids are removed first; with no player or no members nothing is queued and any
    /// existing transfer is kept. The transfer expires 35 s after queueing.
    /// </summary>
    internal static void QueuePortalTransfer(Player player, Vector3 destination, IEnumerable<ZDOID> members)
    {
        List<ZDOID> list = members.Distinct().ToList();
        if (player == null || list.Count == 0) return;
        s_portalTransfer = new PortalTransfer
        {
            PlayerId = player.GetPlayerID(),
            Destination = destination,
            Members = list,
            Deadline = Time.time + 35f
        };
    }

    /// <summary>
    /// Polled repeatedly, and each call advances the queued transfer by at most one stage. Expired
    /// transfers are dropped. The player must be the same local player, not teleporting, within 20
    /// m of the destination, with the area around them loaded; the first call that sees this only
    /// records the arrival time, and the recall goes out on a later call once 0.75 s have passed
    /// since then.
    /// </summary>
    internal static void Update()
    {
        PortalTransfer transfer = s_portalTransfer;
        if (transfer == null) return;
        if (Time.time >= transfer.Deadline)
        {
            s_portalTransfer = null;
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || player.GetPlayerID() != transfer.PlayerId ||
            player.IsTeleporting()) return;
        if (Vector3.Distance(player.transform.position, transfer.Destination) > 20f ||
            ZNetScene.instance == null ||
            !ZNetScene.instance.IsAreaReady(player.transform.position)) return;
        // ArrivedAt starts at -1, so a negative value means arrival has not been seen yet.
        if (transfer.ArrivedAt < 0f)
        {
            transfer.ArrivedAt = Time.time;
            return;
        }
        if (Time.time - transfer.ArrivedAt < .75f || ZRoutedRpc.instance == null) return;

        ZPackage package = new ZPackage();
        package.Write(transfer.PlayerId);
        package.Write(transfer.Members.Count);
        // Spots already handed out, so SafeSpot keeps each member at least 0.9 m from the others.
        List<Vector3> taken = new();
        foreach (ZDOID id in transfer.Members)
        {
            Vector3 spot = SafeSpot(player, taken);
            taken.Add(spot);
            package.Write(id);
            package.Write(spot);
        }
        // Cleared before sending, so one transfer produces one recall.
        s_portalTransfer = null;
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_SquadRecall", new object[] { package });
    }

    private sealed class PortalTransfer
    {
        public long PlayerId;
        public Vector3 Destination;
        public List<ZDOID> Members;
        public float Deadline;
        public float ArrivedAt = -1f;
    }

    /// <summary>
    /// True when at least one valid companion owned by the player is under NearbyRange metres away;
    /// only vikings listed in VikingNpc.All are considered.
    /// </summary>
    public static bool SquadNearby(Player player) =>
        VikingNpc.All.Any(npc => npc != null && npc.NetView.IsValid() && npc.IsOwnedBy(player) && npc.IsCompanion() && Vector3.Distance(npc.transform.position, player.transform.position) < NearbyRange);

    /// <summary>
    /// Throttled to one request per 3 s and refused with a message while teleporting or on a ship.
    /// The query carries the request id and the player id, and the answer arrives in RPC_List.
    /// </summary>
    public static void Summon(Player player)
    {
        if (Time.time < s_busyUntil || ZRoutedRpc.instance == null) return;
        if (player.IsTeleporting() || player.GetStandingOnShip() != null || player.IsAttachedToShip())
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_summon_cant_here");
            return;
        }
        s_busyUntil = Time.time + 3f;
        int request = ++s_nextRequest;
        s_pending[request] = player.GetPlayerID();
        ZPackage package = new();
        package.Write(request);
        package.Write(player.GetPlayerID());
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_SquadQuery", new object[] { package });
    }

    /// <summary>
    /// Server side of the query. Keeps records owned by the player that are not hostile, not
    /// workers or traders, have no job, are not in home mode, have a rest deadline already passed,
    /// and have no join-after-rest mark. The answer lists each record's id, stored position,
    /// no-teleport flag and name, and is routed to the sender only.
    /// </summary>
    private static void RPC_Query(long sender, ZPackage request)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        int request_id = request.ReadInt();
        long playerId = request.ReadLong();
        List<ZDO> all = WorldScan.Of("VNPC_Viking");
        // Rest deadlines are compared as network-time ticks, so a stored 0 or any past tick passes
        // the filter.
        long now = ZNet.instance.GetTime().Ticks;
        List<ZDO> to_come_back = all.Where(zdo => zdo.GetLong(VikingNpc.OwnerIdKey) == playerId &&
            zdo.GetLong(VikingNpc.HostileToKey) == 0 &&
            !zdo.GetBool(VikingNpc.WorkerKey) &&
            !zdo.GetBool(VikingNpc.TraderKey) &&
            zdo.GetInt(VikingNpc.JobKey) == (int)VikingJob.None &&
            zdo.GetInt(VikingNpc.ModeKey) != (int)VikingMode.Home &&
            zdo.GetLong(VikingNpc.RestUntilKey) <= now &&
            zdo.GetLong(VikingNpc.JoinAfterRestKey) == 0).ToList();

        ZPackage answer = new();
        answer.Write(request_id);
        answer.Write(to_come_back.Count);
        foreach (ZDO zdo in to_come_back)
        {
            answer.Write(zdo.m_uid);
            answer.Write(zdo.GetPosition());
            answer.Write(zdo.GetBool(VikingNpc.NoTeleportKey));
            answer.Write(zdo.GetString(VikingNpc.NameKey));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VNPC_SquadList", new object[] { answer });
    }

    /// <summary>
    /// Client side of the answer. Members within AlreadyHere metres are dropped; distant
    /// no-teleport members are reported and dropped; while the local player is downed and the
    /// configured range is positive, only members within that range remain. Each remaining member
    /// gets one spot, and the list is sent as a recall.
    /// </summary>
    private static void RPC_List(long sender, ZPackage answer)
    {
        int request = answer.ReadInt();
        Player player = Player.m_localPlayer;
        if (!s_pending.TryGetValue(request, out long playerId) ||
            player == null || player.GetPlayerID() != playerId) return;
        s_pending.Remove(request);

        int count = answer.ReadInt();
        List<Member> all = new();
        for (int i = 0; i < count; i++)
            all.Add(new Member
            {
                Id = answer.ReadZDOID(),
                Position = answer.ReadVector3(),
                NoTeleport = answer.ReadBool(),
                Name = answer.ReadString()
            });

        Vector3 here = player.transform.position;
        // Example: a member 3 m away counts as already here and is skipped; one 10 m away stays a
        // candidate.
        List<Member> candidates = all.Where(member => Vector3.Distance(member.Position, here) >= AlreadyHere).ToList();
        List<Member> stayLocal = candidates.Where(member => member.NoTeleport && Vector3.Distance(member.Position, here) > NoTeleportRange).ToList();
        if (stayLocal.Count > 0)
        {
            candidates = candidates.Except(stayLocal).ToList();
            // Empty names are left out of the message, but those members are still excluded from
            // the recall.
            string names = string.Join(", ", stayLocal.Select(member => member.Name).Where(name => name.Length > 0));
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$vnpc_msg_summon_no_teleport: " + names));
            if (candidates.Count == 0) return;
        }
        // Example: with a range of 30, candidates at 20 m and 45 m leave only the first; if every
        // candidate is beyond the range, a too-far message is shown and nothing is sent.
        float downedRange = Plugin.DownedSummonRange.Value;
        if (PlayerDowned.LocalDowned && downedRange > 0)
        {
            int before = candidates.Count;
            candidates = candidates.Where(member =>
                Vector3.Distance(member.Position, here) <= downedRange).ToList();
            if (candidates.Count == 0 && before > 0)
            {
                player.Message(MessageHud.MessageType.Center, "$vnpc_msg_summon_too_far_downed");
                return;
            }
        }
        // Reaching this point with no candidates means the server returned nobody, or every member
        // was already within AlreadyHere.
        if (candidates.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center,
                all.Count == 0 ? "$vnpc_msg_summon_none" : "$vnpc_msg_summon_already");
            return;
        }

        // The recall begins with the player id, which the server checks against the sender.
        ZPackage recall = new();
        recall.Write(playerId);
        recall.Write(candidates.Count);
        List<Vector3> taken = new();
        for (int i = 0; i < candidates.Count; i++)
        {
            Vector3 spot = SafeSpot(player, taken);
            taken.Add(spot);
            recall.Write(candidates[i].Id);
            recall.Write(spot);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_SquadRecall", new object[] { recall });
        // The localized text is used as a format string, with the candidate count as argument 0.
        player.Message(MessageHud.MessageType.Center,
            string.Format(Localization.instance.Localize("$vnpc_msg_summon_coming"), candidates.Count));
    }

    private sealed class Member
    {
        public ZDOID Id;
        public Vector3 Position;
        public bool NoTeleport;
        public string Name = "";
    }

    /// <summary>
    /// Searches for a free standing spot behind the player. Rings at 1.6, 2.3 and 3 m are tried in
    /// order, each at 12 angles alternating around straight back: 0, -30, +30, -60, +60, up to -180
    /// degrees. A probe is rejected if the line from head height is blocked, no ground is found
    /// below it, the ground is steeper than about 45 degrees or more than 1.5 m above or below the
    /// player, a body-sized capsule does not fit, or it lies within 0.9 m of a taken spot. If every
    /// probe fails, a point 0.2 m above the player is returned.
    /// </summary>
    private static Vector3 SafeSpot(Player player, List<Vector3> taken)
    {
        Vector3 origin = player.transform.position;
        Vector3 eye = origin + Vector3.up * 1.2f;
        int groundMask = VikingNpc.NavGroundMask;
        int obstacleMask = VikingNpc.NavObstacleMask;
        Vector3 back = -player.transform.forward;
        back.y = 0;
        // When the player faces almost straight up or down, the flattened backward vector is near
        // zero, so world back is used instead.
        if (back.sqrMagnitude < .01f) back = Vector3.back;
        back.Normalize();

        foreach (float distance in new[] { 1.6f, 2.3f, 3f })
        for (int i = 0; i < 12; i++)
        {
            float angle = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 30f;
            Vector3 probe = origin + Quaternion.Euler(0, angle, 0) * back * distance;
            if (Physics.Linecast(eye, probe + Vector3.up * 1.2f, obstacleMask,
                    QueryTriggerInteraction.Ignore))
                continue;
            if (!Physics.Raycast(probe + Vector3.up * 1.6f, Vector3.down,
                    out RaycastHit hit, 3.2f, groundMask, QueryTriggerInteraction.Ignore))
                continue;
            if (hit.normal.y < .7f || Mathf.Abs(hit.point.y - origin.y) > 1.5f)
                continue;
            Vector3 feet = hit.point;
            if (Physics.CheckCapsule(feet + Vector3.up * .5f, feet + Vector3.up * 1.5f, .35f,
                    obstacleMask, QueryTriggerInteraction.Ignore))
                continue;
            if (taken.Any(spot => Vector3.Distance(spot, feet) < .9f))
                continue;
            // The spot is lifted 0.1 m so the viking is placed just above the hit surface.
            return feet + Vector3.up * .1f;
        }
        return origin + Vector3.up * .2f;
    }

    /// <summary>
    /// Server side of the recall. The sender must match the player id in the package, and each
    /// record must still belong to that player and not be hostile. If the record's owner has the
    /// viking loaded (the server itself with a live instance, or a peer whose active area covers
    /// the position), that owner is asked to recall it via VNPC_Recall. Otherwise the server takes
    /// ownership, writes the new position, resets the sleep, going-home, portal, mode, follow and
    /// patrol fields, and then sets the owner to 0.
    /// </summary>
    private static void RPC_Recall(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        long playerId = package.ReadLong();
        if (!RpcAuth.SenderIs(sender, playerId)) return;
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = package.ReadZDOID();
            Vector3 spot = package.ReadVector3();
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetLong(VikingNpc.OwnerIdKey) != playerId ||
                zdo.GetLong(VikingNpc.HostileToKey) != 0) continue;
            zdo.Persistent = true;
            long me = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            ZNetPeer ownerPeer = owner != 0 && owner != me ? ZNet.instance.GetPeer(owner) : null;
            bool ownerLoaded = owner == me
                ? ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null
                : ownerPeer != null && ZNetScene.InActiveArea(zdo.GetPosition(), ownerPeer.GetRefPos());
            if (ownerLoaded)
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, "VNPC_Recall",
                    new object[] { playerId, spot });
            else
            {
                zdo.SetOwner(me);
                zdo.SetPosition(spot);
                zdo.Set(VikingNpc.SleepingKey, false);
                zdo.Set(VikingNpc.GoingHomeKey, false);
                zdo.Set(VikingNpc.PortalPendingKey, false);
                // Formation mode is kept; any other mode becomes Follow.
                if (zdo.GetInt(VikingNpc.ModeKey) != (int)VikingMode.Formation)
                    zdo.Set(VikingNpc.ModeKey, (int)VikingMode.Follow);
                // The follow target is the owner name stored in the record.
                zdo.Set(VikingNpc.FollowKey, zdo.GetString(VikingNpc.OwnerNameKey));
                zdo.Set(ZDOVars.s_patrol, false);
                zdo.SetOwner(0);
            }
        }
    }
}
