// Stands in for the game's player and network pieces the host needs: the local Player with its
// Inventory, and ZNet with the world's id and this peer's ZDOMan.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
    public float m_health = 25f;
    public bool IsDead() => m_health <= 0f;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = System.Random.Shared.NextInt64(1, long.MaxValue);
    public bool m_teleporting;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;
}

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
