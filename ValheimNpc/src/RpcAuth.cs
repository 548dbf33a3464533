using System.Collections.Generic;

namespace ValheimNpc;

/// <summary>
/// Проверка сетевых вызовов: вызов от имени чужого игрока отбрасывается (IT, 84).
/// Проверяется по отправителю; это страховка от чужого, не полная защита.
/// </summary>
internal static class RpcAuth
{
    /// <summary>
    /// Capped at 100 senders, which bounds both the set and the log. Past the cap, no more warnings
    /// are written.
    /// </summary>
    private static readonly HashSet<long> s_warned = new HashSet<long>(); // раз на отправителя

    internal static bool SenderIs(long sender, long playerId)
    {
        // With no network objects, or when the sender is this session, the call is accepted.
        if (ZNet.instance == null || ZDOMan.instance == null || sender == ZDOMan.GetSessionID())
        {
            return true; // локальный вызов — без сети, без проверок
        }
        bool serverSide = ZNet.instance.IsServer();
        if (!serverSide)
        {
            // On a client, the server peer is accepted for any playerId.
            ZNetPeer server = ZNet.instance.GetServerPeer(); // от хоста к гостю всегда верно (IT, 84)
            if (server != null && server.m_uid == sender)
            {
                return true;
            }
        }
        long owner = PlayerIdOf(sender); // по отправителю (IT, 84)
        // An owner of 0 means the sender could not be mapped to a player. The call then passes.
        if (owner == 0 || owner == playerId)
        {
            return true;
        }
        // The count is checked first so that Add is skipped once the cap is reached.
        if (s_warned.Count < 100 && s_warned.Add(sender))
        {
            Plugin.Log.LogWarning($"Сетевой вызов от {sender} от имени чужого игрока ({playerId}, а он — {owner}) — отброшен");
        }
        return false;
    }

    /// <summary>Id игрока, от чьего имени пришёл вызов: на сервере — по персонажу пира;
    /// не нашёлся — по владельцу ZDO одного из игроков (IT, 84).</summary>
    private static long PlayerIdOf(long sender)
    {
        if (ZNet.instance.IsServer())
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && !peer.m_characterID.IsNone())
            {
                ZDO ch = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (ch != null)
                {
                    return ch.GetLong(ZDOVars.s_playerID, 0L);
                }
            }
        }
        // The first player whose ZDO the sender owns is taken.
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView zv = player != null ? player.GetComponent<ZNetView>() : null;
            if (zv != null && zv.IsValid() && zv.GetZDO().GetOwner() == sender)
            {
                return player.GetPlayerID();
            }
        }
        return 0;
    }

    /// <summary>
    /// These wrappers run rpc only when the check passes. A rejected call does nothing and returns
    /// nothing.
    /// </summary>
    internal static System.Action<long, long> Own(System.Action<long, long> rpc)
        => (sender, playerId) => { if (SenderIs(sender, playerId)) rpc(sender, playerId); };

    internal static System.Action<long, long, T1> Own<T1>(System.Action<long, long, T1> rpc)
        => (sender, playerId, a) => { if (SenderIs(sender, playerId)) rpc(sender, playerId, a); };

    internal static System.Action<long, long, T1, T2> Own<T1, T2>(System.Action<long, long, T1, T2> rpc)
        => (sender, playerId, a, b) => { if (SenderIs(sender, playerId)) rpc(sender, playerId, a, b); };

    internal static RoutedMethod<long, T1, T2, T3>.Method Own<T1, T2, T3>(RoutedMethod<long, T1, T2, T3>.Method rpc)
        => (sender, playerId, a, b, c) => { if (SenderIs(sender, playerId)) rpc(sender, playerId, a, b, c); };
}
