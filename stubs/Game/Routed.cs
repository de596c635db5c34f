// Stands in for the game's routed network: ZRoutedRpc (calls by method name to a peer or to
// everybody, passed on through the server), the peer ZNetPeer and its connection ZRpc (calls sent
// on the Wire to the other end's handlers), ZNetScene (prefabs by name and the live object of a
// ZDO) and the sector coordinate Vector2s.
using System;
using System.Collections.Generic;
using UnityEngine;

// A connection to one peer (m_to, its session id). A call is written to a package, its method's
// hash first, and sent on the wire; the other end reads it on its next frame (Receive) and hands
// it to the handler registered under that hash.
public class ZRpc
{
    public long m_to;
    public bool m_connected = true;
    public Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public bool IsConnected() => m_connected;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, Arg<T>(p));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, Arg<T>(p), Arg<U>(p));
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, Arg<T>(p), Arg<U>(p), Arg<V>(p));
    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, Arg<T>(p), Arg<U>(p), Arg<V>(p), Arg<W>(p));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    static T Arg<T>(ZPackage p) => (T)ZRoutedRpc.Read(p, typeof(T));

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_connected) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) ZRoutedRpc.Write(pkg, p);
        Wire.Send(m_to, ZDOMan.GetSessionID(), pkg.GetArray());
    }

    // A packet from the other end: the handler its method names, if any, reads the rest.
    public void Receive(byte[] data)
    {
        var pkg = new ZPackage(data);
        if (m_functions.TryGetValue(pkg.ReadInt(), out var f)) f(this, pkg);
    }
}

public class ZNetPeer
{
    public ZNetPeer(long uid) { m_uid = uid; m_rpc.m_to = uid; }
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool IsReady() => m_rpc != null;
    public Vector3 GetRefPos() => m_refPos;
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static readonly long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    public readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    // This peer's id, the sender of its calls.
    public long m_id => ZDOMan.GetSessionID();
    long m_nextMsgID = 1;

    public bool m_server;
    public ZRoutedRpc()
    {
        instance = this;
        m_server = ZNet.instance == null || ZNet.instance.IsServer();
    }

    public long GetServerPeerID() => ZNet.instance?.GetServerPeer()?.m_uid ?? ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)Read(p, typeof(T)));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)Read(p, typeof(T)), (U)Read(p, typeof(U)));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, (T)Read(p, typeof(T)), (U)Read(p, typeof(U)), (V)Read(p, typeof(V)));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    // The call goes out as a package and comes in through RPC_RoutedRPC, as from the wire; a call
    // for this peer itself is handled here at once, as the game does.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = m_nextMsgID++, m_senderPeerID = ZDOMan.GetSessionID(), m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        foreach (var p in parameters) Write(data.m_parameters, p);
        var pkg = new ZPackage();
        data.Serialize(pkg);
        if (targetPeerID != ZDOMan.GetSessionID()) { RPC_RoutedRPC(null, new ZPackage(pkg.GetArray())); return; }
        var local = new RoutedRPCData();
        local.Deserialize(new ZPackage(pkg.GetArray()));
        HandleRoutedRPC(local);
    }

    // A call made here (rpc null) or come in on a peer's connection: a client sends its own calls
    // for others to the server, the server passes calls on to their target (or every peer but the
    // one it came from), and a call for this peer or everybody is handled here.
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        long self = ZDOMan.GetSessionID();
        if (data.m_targetPeerID != self && ZNet.instance != null && (rpc == null || m_server))
        {
            var wire = new ZPackage(pkg.GetArray());
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != rpc && (!m_server || data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID)) peer.m_rpc.Invoke("RoutedRPC", wire);
        }
        if (data.m_targetPeerID == Everybody || data.m_targetPeerID == self) HandleRoutedRPC(data);
    }

    // Calls on an object go to its ZNetView, others to the handler registered by name.
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            var go = ZNetScene.instance?.FindInstance(data.m_targetZDO);
            go?.GetComponent<ZNetView>()?.HandleRoutedRPC(data);
        }
        else if (m_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, data.m_parameters);
    }

    public static void Write(ZPackage pkg, object value)
    {
        switch (value)
        {
            case bool v: pkg.Write(v); break;
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            default: throw new ArgumentException("cannot send " + value?.GetType());
        }
    }

    public static object Read(ZPackage pkg, Type t) =>
        t == typeof(bool) ? pkg.ReadBool() : t == typeof(int) ? pkg.ReadInt() : t == typeof(uint) ? pkg.ReadUInt()
        : t == typeof(long) ? pkg.ReadLong() : t == typeof(float) ? pkg.ReadSingle() : t == typeof(double) ? pkg.ReadDouble() : t == typeof(string) ? pkg.ReadString()
        : t == typeof(ZDOID) ? pkg.ReadZDOID() : t == typeof(ZPackage) ? pkg.ReadPackage() : t == typeof(byte[]) ? pkg.ReadByteArray()
        : throw new ArgumentException("cannot read " + t);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);

    // The live object whose view holds the ZDO with this id.
    public GameObject FindInstance(ZDOID id)
    {
        foreach (var v in FindObjectsOfType<ZNetView>())
            if (v.GetZDO() != null && v.GetZDO().m_uid == id) return v.gameObject;
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null ? FindInstance(zdo.m_uid)?.GetComponent<ZNetView>() : null;

    // The owner's destroy takes the ZDO with it, for every peer.
    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }

    // A ZDO new to this peer gets its live object, made from the prefab it names.
    public void CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.m_initZDO = zdo;
        try { Instantiate(prefab, zdo.GetPosition(), Quaternion.identity, null).SetActive(true); }
        finally { ZNetView.m_initZDO = null; }
    }
}
