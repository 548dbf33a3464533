// Stand-in for the game itself: ZNet, the network root. Here the local game is its own server with no other peers,
// and the network time advances with the frame loop's Time.
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull,
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance { get; private set; }

    /// <summary>The world starts on day 1, in the morning.</summary>
    private double m_netTime = 1.3 * 1800.0;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private float m_saveTimer;
    private float m_autoSaveInterval = 1800f;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(true);
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer >= m_autoSaveInterval)
        {
            m_saveTimer = 0f;
            Save(false); // the game's autosave
        }
    }

    public bool IsServer() => true;
    public bool IsDedicated() => false;

    public static long GetUID() => ZDOMan.GetSessionID();
    public static ConnectionStatus GetConnectionStatus() => instance != null ? ConnectionStatus.Connected : ConnectionStatus.None;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => null;

    public long GetWorldUID() => WorldGenerator.instance.m_world.m_uid;
    public string GetWorldName() => WorldGenerator.instance.m_world.m_name;

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(2, 4, true);

    /// <summary>Where the world is loaded around: the local player, or the origin while there is none.</summary>
    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : Vector3.zero;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        Player player = Player.m_localPlayer;
        if (player != null)
            list.Add(new PlayerInfo { m_name = player.GetPlayerName(), m_host = "local", m_characterID = player.GetZDOID(), m_publicPosition = true, m_position = player.transform.position });
        return list;
    }

    /// <summary>Saves the world (the world lives in memory; the call is the moment patches hook).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    public void Save(bool sync)
    {
    }
}

/// <summary>A connected client (there are none in a single-player world).</summary>
public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>How far around the player zones are loaded and simulated.</summary>
public class SimulationDistance
{
    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }

    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }
}
