/*
 * Keeps a list for the local player of resting NPCs and the time each should rejoin, stored as
 * text in the player's custom data. Add records an entry. Update runs a pass every five seconds,
 * drops finished or stale entries and, for entries that are due, asks the server to bring the NPC
 * to a spot just behind the player. The server handler checks that the request comes from the
 * NPC's owner and that rest is over. It then either forwards the call to the peer that holds the
 * NPC's ZDO or takes the ZDO over and moves it itself. That handler runs only after RegisterRpcs
 * has registered it.
 */
namespace ValheimNpc;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

// ===== Возврат отдыхающих NPC к хозяину ======================================
// Хозяин запоминает, кого и когда звать обратно. Когда отдых закончился, раз в 5 секунд
// серверу уходит routed RPC: сервер пересылает его владельцу ZDO или переносит NPC сам.
internal static class RestSummons
{
    private const string DataKey = "vnpc_resting";
    /// <summary>
    /// Two hours in ticks (72,000,000,000): an entry this far past its due time is dropped even if
    /// the NPC never arrived.
    /// </summary>
    private static readonly long GiveUpTicks = TimeSpan.FromHours(2.0).Ticks;
    /// <summary>
    /// Counts down by frame time and starts at zero, so the first Update call runs a pass right
    /// away.
    /// </summary>
    private static float s_timer;

    /// <summary>
    /// Any earlier time for the same NPC is overwritten, and the custom data stays the only store.
    /// </summary>
    public static void Add(Player player, ZDOID id, long until)
    {
        var map = Load(player);
        map[id] = until;
        Save(player, map);
    }

    public static void Update()
    {
        s_timer -= Time.deltaTime;
        if (s_timer > 0f) return;
        s_timer = 5f;
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || ZRoutedRpc.instance == null ||
            ZNetScene.instance == null) return;
        var map = Load(player);
        if (map.Count == 0) return;
        long now = ZNet.instance.GetTime().Ticks;
        bool changed = false;
        // The loop runs over a copy so that entries can be removed from map while it runs.
        foreach (var entry in map.ToList())
        {
            GameObject view = ZNetScene.instance.FindInstance(entry.Key);
            ZDO zdo = ZDOMan.instance.GetZDO(entry.Key);
            // An entry counts as finished only while the NPC is loaded here and both rest keys are
            // cleared, so an unloaded NPC keeps its entry.
            bool dutyDone = view != null && zdo != null
                && zdo.GetLong(VikingNpc.JoinAfterRestKey) == 0
                && zdo.GetLong(VikingNpc.RestUntilKey) == 0;
            // For until = T, summons are tried from T onward, and the entry is dropped once now
            // passes T plus two hours.
            if (dutyDone || now > entry.Value + GiveUpTicks)
            {
                map.Remove(entry.Key);
                changed = true;
                continue;
            }
            if (now < entry.Value) continue;
            // NPC уже рядом: звать незачем.
            if (view != null && Vector3.Distance(view.transform.position, player.transform.position) < 60f)
                continue;
            // While the player is airborne, teleporting, indoors or aboard a ship, no summon is
            // sent and the entry is retried on the next pass.
            if (!player.IsOnGround() || player.IsTeleporting() || player.InInterior()
                || player.GetStandingOnShip() != null)
                continue;
            // The target is two metres behind the player, up to 1.5 metres to either side and
            // slightly raised.
            Vector3 pos = player.transform.position
                + player.transform.rotation * new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, -2f)
                + Vector3.up * 0.3f;
            var pkg = new ZPackage();
            pkg.Write(entry.Key);
            pkg.Write(player.GetPlayerID());
            pkg.Write(pos);
            ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_Summon", pkg);
        }
        if (changed) Save(player, map);
    }

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<ZPackage>("VNPC_Summon", RPC_Summon);
    }

    private static void RPC_Summon(long sender, ZPackage package)
    {
        // Обрабатывает только сервер.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        ZDOID id = package.ReadZDOID();
        long playerId = package.ReadLong();
        Vector3 pos = package.ReadVector3();
        // Звать NPC может только сам хозяин.
        if (!IsSentBy(sender, playerId)) return;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        // Both the owner key and the join-after-rest key must name this player.
        if (zdo == null || zdo.GetLong(VikingNpc.OwnerIdKey) != playerId
            || zdo.GetLong(VikingNpc.JoinAfterRestKey) != playerId) return;
        // Отдых ещё не закончился.
        if (zdo.GetLong(VikingNpc.RestUntilKey) > ZNet.instance.GetTime().Ticks) return;
        long owner = zdo.GetOwner();
        ZNetPeer ownerPeer = owner != 0 ? ZNet.instance.GetPeer(owner) : null;
        // If the server owns the ZDO, the NPC must be loaded on the server; if another peer owns
        // it, the NPC's position must lie in that peer's active area.
        bool ownerReady =
            owner != 0
            && (owner == ZDOMan.GetSessionID()
                ? ZNetScene.instance.FindInstance(id) != null
                : ownerPeer != null && ZNetScene.InActiveArea(zdo.GetPosition(), ownerPeer.GetRefPos()));
        if (ownerReady)
        {
            // The call targets the owning peer and the NPC's ZDO, and it carries the player id and
            // position as values rather than the package.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, "VNPC_Summon", playerId, pos);
            return;
        }
        // Владельца ZDO нет: сервер забирает NPC себе и переносит его сам.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.SetPosition(pos);
        zdo.Set(VikingNpc.SleepingKey, false);
        zdo.Set(VikingNpc.GoingHomeKey, false);
        zdo.Set(VikingNpc.PortalPendingKey, false);
    }

    private static bool IsSentBy(long sender, long playerId)
    {
        // The host's own requests arrive with its own session ID, so they are checked against the
        // local player.
        if (sender == ZDOMan.GetSessionID())
            return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId;
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer == null) return false;
        // Other peers are checked through the player id stored on their character ZDO, and a peer
        // with no character fails the check.
        ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
        return character != null && character.GetLong(ZDOVars.s_playerID) == playerId;
    }

    /// <summary>
    /// The format is "userId,serial,until" entries joined by ';'. Malformed parts are skipped, a
    /// later duplicate replaces an earlier one, and missing data gives an empty map.
    /// </summary>
    private static Dictionary<ZDOID, long> Load(Player player)
    {
        var result = new Dictionary<ZDOID, long>();
        string raw;
        if (player == null || !player.m_customData.TryGetValue(DataKey, out raw)
            || string.IsNullOrEmpty(raw)) return result;
        foreach (string part in raw.Split(';'))
        {
            string[] fields = part.Split(',');
            if (fields.Length != 3
                || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long userId)
                || !uint.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint serial)
                || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long until))
                continue;
            result[new ZDOID(userId, serial)] = until;
        }
        return result;
    }

    private static void Save(Player player, Dictionary<ZDOID, long> entries)
    {
        // Invariant culture matches the parsing in Load, so saved text always reads back the same
        // way.
        player.m_customData[DataKey] = string.Join(";", entries.Select(entry =>
            string.Join(",", entry.Key.UserID.ToString(CultureInfo.InvariantCulture),
                entry.Key.ID.ToString(CultureInfo.InvariantCulture),
                entry.Value.ToString(CultureInfo.InvariantCulture))));
    }
}
