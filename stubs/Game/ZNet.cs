// Stands in for the game's network host: ZNet with the world's id and this peer's ZDOMan.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer = true;
    public long m_worldUID;
    public bool m_isServer = true, m_isDedicated;

    // Brings up this peer's ZDOMan with a random session id, so ZNetViews made later get ZDOs.
    void Awake() => new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));

    public long GetWorldUID() => m_worldUID;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;

    // This world runs alone: no other peers are connected.
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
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
