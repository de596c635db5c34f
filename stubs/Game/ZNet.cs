// Stands in for the game's network host: ZNet with the world's id, this peer's ZDOMan, the
// connected peers, the clock and the world's simulation distance.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer = true;
    public static bool m_loadError;
    public long m_worldUID;
    public bool m_isServer = true, m_isDedicated, m_saving, m_passwordDialog, m_connectingScreen;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;

    // Brings up this peer's ZDOMan with a random session id, so ZNetViews made later get ZDOs.
    void Awake()
    {
        instance = this;
        new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));
    }

    // The world's time: the seconds the game has run.
    public double GetTimeSeconds() => Time.timeAsDouble;
    public bool IsSaving() => m_saving;
    public bool InPasswordDialog() => m_passwordDialog;
    public bool InConnectingScreen() => m_connectingScreen;

    // How many zones around each player are simulated, and whether the classic square is used.
    public struct SimulationDistance { public int NearSimulationDistance; public bool IsClassic; }
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 2, IsClassic = true };
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    // The server loads the world: a load that failed is marked.
    public void ServerLoadWorld() => m_loadError = !m_isServer;

    // A peer connects: it joins the peers and this peer's ZDOMan sends it data.
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZDOMan.instance?.AddPeer(peer);
    }

    public long GetWorldUID() => m_worldUID;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;

    // This world runs alone: no other peers are connected.
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Count > 0 ? m_peers[0] : null;
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public bool IsDedicated() => m_isDedicated;

    // Leaving the world takes the network down: no ZDOMan any more.
    public void Shutdown() => ZDOMan.instance = null;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
