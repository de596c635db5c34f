// Stands in for the game's network host: ZNet with the world's id, this peer's ZDOMan, the
// connected peers, the clock and the world's simulation distance.
using System.Collections.Generic;
using System.Linq;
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

    // The world's time: the seconds the server's game has run (a client keeps the offset to the
    // time the server last sent).
    double m_netTimeOffset;
    public double GetTimeSeconds() => Time.timeAsDouble + m_netTimeOffset;
    public bool IsSaving() => m_saving;
    public bool InPasswordDialog() => m_passwordDialog;
    public bool InConnectingScreen() => m_connectingScreen;

    // How many zones around each player are simulated, and whether the classic square is used.
    public struct SimulationDistance { public int NearSimulationDistance; public bool IsClassic; }
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 2, IsClassic = true };
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    // The server loads the world: a load that failed is marked.
    public void ServerLoadWorld() => m_loadError = !m_isServer;

    // A peer connects: it joins the peers, its connection takes the calls of the routed network,
    // the object data and the peer's player, and this peer's ZDOMan sends it data.
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance?.RPC_RoutedRPC(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => ZDOMan.instance?.RPC_ZDOData(rpc, pkg));
        peer.m_rpc.Register<ZPackage>("DestroyZDO", (rpc, pkg) => ZDOMan.instance?.RPC_DestroyZDO(rpc, pkg));
        peer.m_rpc.Register<double>("NetTime", (rpc, time) => { if (!m_isServer) m_netTimeOffset = time - Time.timeAsDouble; });
        peer.m_rpc.Register<string, ZDOID, ZPackage>("PeerInfo", (rpc, name, character, at) =>
            (peer.m_playerName, peer.m_characterID, peer.m_refPos) = (name, character, new Vector3(at.ReadSingle(), at.ReadSingle(), at.ReadSingle())));
        ZDOMan.instance?.AddPeer(peer);
        m_sentRefPos = null;
    }

    long m_online;
    Vector3? m_sentRefPos;

    // Each frame: the first time, a server listens on the wire and a client connects to it; then
    // the packets come in (a server takes a packet from an unknown game as a new peer), this
    // player's name and place go to the peers when they changed, the server's time to its peers,
    // and the ZDOs go out.
    void Update()
    {
        long self = ZDOMan.GetSessionID();
        if (m_online == 0L)
        {
            m_online = self;
            Wire.Open(self);
            if (m_isServer) Wire.Server = self;
            else if (Wire.Server != 0L) OnNewConnection(new ZNetPeer(Wire.Server));
        }
        // What a peer sent before it left still arrives; then the peers gone are dropped.
        while (Wire.Receive(self, out long from, out byte[] data))
        {
            var peer = GetPeer(from);
            if (peer == null && m_isServer && Wire.IsOpen(from)) OnNewConnection(peer = new ZNetPeer(from));
            peer?.m_rpc.Receive(data);
        }
        foreach (var gone in m_peers.Where(p => !Wire.IsOpen(p.m_uid)).ToArray()) Disconnect(gone);
        var player = Player.m_localPlayer;
        var at = player != null ? player.transform.position : Vector3.zero;
        if (m_sentRefPos != at)
        {
            m_sentRefPos = at;
            var pkg = new ZPackage();
            pkg.Write(at.x); pkg.Write(at.y); pkg.Write(at.z);
            foreach (var peer in m_peers) peer.m_rpc.Invoke("PeerInfo", player != null ? player.GetPlayerName() : "", LocalPlayerCharacterID, pkg);
        }
        if (m_isServer) foreach (var peer in m_peers) peer.m_rpc.Invoke("NetTime", GetTimeSeconds());
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    public long GetWorldUID() => m_worldUID;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;

    // The peers connected: a client's one peer is the server.
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Count > 0 ? m_peers[0] : null;
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public bool IsDedicated() => m_isDedicated;

    // Leaving the world takes the network down: no ZDOMan any more.
    public void Shutdown() => ZDOMan.instance = null;

    // A peer that left: its connection closes and nothing more is sent to it.
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.m_connected = false;
        ZDOMan.instance?.m_peers.RemoveAll(p => p.m_peer == peer);
    }

    public void OnDestroy()
    {
        Wire.Close(m_online);
        if (instance == this) instance = null;
    }
}
