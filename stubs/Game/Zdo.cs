// Stands in for the game's networked object data: ZDO (values keyed by a stable hash of their
// name, with owner and revision counters), ZDOMan (this peer's session and every ZDO by id),
// ZNetView (the component that ties a GameObject to its ZDO and delivers its RPCs) and the
// ZDOVars value names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    int m_prefab;
    Vector3 m_position;
    long m_owner;

    internal ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    // DataRevision counts value changes, OwnerRevision owner changes.
    public uint DataRevision { get; private set; }
    public ushort OwnerRevision { get; private set; }

    public void IncreaseDataRevision() => DataRevision++;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        OwnerRevision++;
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        IncreaseDataRevision();
    }
    public int GetPrefab() => m_prefab;

    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out var old) && Equals(old, value)) return;
        m_values[hash] = value;
        IncreaseDataRevision();
    }

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public bool GetByteArray(int hash, out byte[] value)
    {
        value = Get<byte[]>(hash, null);
        return value != null;
    }

    // A bool is kept as the int 1 or 0, so GetInt reads it too.
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(int hash, byte[] bytes) => SetValue(hash, bytes);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    // The kinds of value a ZDO holds, by the code each goes on the wire under.
    static readonly Type[] ValueTypes = { typeof(int), typeof(long), typeof(float), typeof(string), typeof(byte[]) };

    // What goes on the wire after the id and owner: revisions, prefab, position and every value.
    internal byte[] Serialize()
    {
        var pkg = new ZPackage();
        pkg.Write(OwnerRevision); pkg.Write(DataRevision); pkg.Write(m_prefab);
        pkg.Write(m_position.x); pkg.Write(m_position.y); pkg.Write(m_position.z);
        pkg.Write(m_values.Count);
        foreach (var (hash, value) in m_values)
        {
            pkg.Write(hash);
            pkg.Write((byte)Array.IndexOf(ValueTypes, value.GetType()));
            ZRoutedRpc.Write(pkg, value);
        }
        return pkg.GetArray();
    }

    // A record from a peer: a newer owner revision brings its owner, a newer data revision its values.
    internal void Deserialize(long owner, ZPackage pkg)
    {
        ushort ownerRevision = pkg.ReadUShort();
        uint dataRevision = pkg.ReadUInt();
        int prefab = pkg.ReadInt();
        var position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        if (m_prefab == 0) (m_prefab, m_position) = (prefab, position);
        if (ownerRevision > OwnerRevision) (m_owner, OwnerRevision) = (owner, ownerRevision);
        if (dataRevision <= DataRevision) return;
        (DataRevision, m_position) = (dataRevision, position);
        m_values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int hash = pkg.ReadInt();
            m_values[hash] = ZRoutedRpc.Read(pkg, ValueTypes[pkg.ReadByte()]);
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.GetValueOrDefault(id);

    public float m_releaseZDOTimer;
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    // A peer this ZDOMan sends data to, with the owner and data revisions it has of each ZDO.
    public class ZDOPeer { public ZNetPeer m_peer; public Dictionary<ZDOID, (ushort, uint)> m_known = new Dictionary<ZDOID, (ushort, uint)>(); }
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public List<ZDO> m_portalObjects = new List<ZDO>();

    // Each frame: ownership settled, then what each peer lacks goes out.
    public void Update(float dt)
    {
        ReleaseZDOS(dt);
        var destroyed = new ZPackage();
        m_destroySendList.ForEach(destroyed.Write);
        foreach (var peer in m_peers)
        {
            var changed = m_objectsByID.Values.Where(z => !peer.m_known.TryGetValue(z.m_uid, out var k) || k != (z.OwnerRevision, z.DataRevision)).ToList();
            if (changed.Count > 0) peer.m_peer.m_rpc.Invoke("ZDOData", Records(changed, peer));
            if (m_destroySendList.Count > 0) peer.m_peer.m_rpc.Invoke("DestroyZDO", destroyed);
        }
        m_destroySendList.Clear();
    }

    // A ZDO data package: the count, then per record the id, the owner and the rest of the ZDO.
    static ZPackage Records(List<ZDO> zdos, ZDOPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(zdos.Count);
        foreach (var zdo in zdos)
        {
            pkg.Write(zdo.m_uid); pkg.Write(zdo.GetOwner()); pkg.Write(zdo.Serialize());
            peer.m_known[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
        }
        return pkg;
    }

    // Every two seconds the server gives the ZDOs without an owner here (none, or one that left)
    // to the peer near them, itself first, and lets go of its own far ones.
    public void ReleaseZDOS(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < 2f) return;
        m_releaseZDOTimer = 0f;
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        if (Player.m_localPlayer != null) ReleaseNearbyZDOS(Player.m_localPlayer.transform.position, m_sessionID);
        foreach (var peer in m_peers) ReleaseNearbyZDOS(peer.m_peer.GetRefPos(), peer.m_peer.m_uid);
    }

    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        foreach (var zdo in m_objectsByID.Values)
        {
            var at = ZoneSystem.GetZone(zdo.GetPosition());
            bool near = Math.Abs(at.x - zone.x) <= 1 && Math.Abs(at.y - zone.y) <= 1;
            bool ownerHere = zdo.GetOwner() == m_sessionID || m_peers.Any(p => p.m_peer.m_uid == zdo.GetOwner());
            if (near) { if (!ownerHere) zdo.SetOwner(uid); }
            else if (zdo.GetOwner() == uid && uid == m_sessionID) zdo.SetOwner(0L);
        }
    }

    // This peer's own ZDO goes, and the peers are told on the next update.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_deadZDOs.Add(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
    }

    // A ZDO destroyed elsewhere: it goes, and so does its live object; the server tells its other peers.
    public void HandleDestroyedZDO(ZDOID uid)
    {
        m_deadZDOs.Add(uid);
        if (!m_objectsByID.Remove(uid)) return;
        if (ZNet.instance == null || ZNet.instance.IsServer()) m_destroySendList.Add(uid);
        var go = ZNetScene.instance?.FindInstance(uid);
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    // The ZDOs lying in a zone, each zone visited once per search.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (!visited.Add(new ZoneSystem.SectorIndex(sector.x, sector.y))) return;
        foreach (var zdo in m_objectsByID.Values)
        {
            var at = ZoneSystem.GetZone(zdo.GetPosition());
            if (at.x == sector.x && at.y == sector.y) objects.Add(zdo);
        }
    }

    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });

    // Whether point lies in the zones around the peer's position (this peer's player for itself).
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        var peer = ZNet.instance?.GetPeer(uid);
        Vector3 at = peer != null ? peer.GetRefPos() : uid == m_sessionID && Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : point;
        if (peer == null && uid != m_sessionID) return false;
        Vector2s a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(at);
        return Math.Abs(a.x - b.x) <= 1 && Math.Abs(a.y - b.y) <= 1;
    }

    public void AddIfPortal(ZDO zdo)
    {
        if (zdo.GetPrefab() == "portal_wood".GetStableHashCode() && !m_portalObjects.Contains(zdo)) m_portalObjects.Add(zdo);
    }

    // ZDO records from a peer (as Update writes them): each ZDO takes what is newer, a ZDO new here
    // gets its live object, and the sender is known to hold what it sent.
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var from = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var id = pkg.ReadZDOID();
            long owner = pkg.ReadLong();
            var data = new ZPackage(pkg.ReadByteArray());
            if (m_deadZDOs.Contains(id)) continue;
            var zdo = GetZDO(id);
            bool isNew = zdo == null;
            if (isNew) m_objectsByID.Add(id, zdo = new ZDO(id, Vector3.zero, 0));
            zdo.Deserialize(owner, data);
            if (from != null) from.m_known[id] = (zdo.OwnerRevision, zdo.DataRevision);
            AddIfPortal(zdo);
            if (isNew) ZNetScene.instance?.CreateObject(zdo);
        }
    }

    public void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        while (pkg.GetPos() < pkg.Size()) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    // Sends a ZDO to a peer (or every peer) on the next update, even when it has it.
    public void ForceSendZDO(long peerID, ZDOID id) => m_peers.Find(p => p.m_peer.m_uid == peerID)?.m_known.Remove(id);
    public void ForceSendZDO(ZDOID id) => m_peers.ForEach(p => p.m_known.Remove(id));

    // A new ZDO made and owned by this peer.
    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefab);
        zdo.SetOwner(m_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set while making objects that must stay offline (previews): their views get no ZDO.
    public static bool m_forceDisableInit;
    // A ghost view belongs to an object shown only here (a preview); it is not networked.
    public bool m_ghost;
    ZDO m_zdo;

    // The ZDO a peer sent, for the object ZNetScene makes of it.
    public static ZDO m_initZDO;

    // Without a ZDOMan (no network up) the view has no ZDO and is not valid, as in the game. A new
    // ZDO names the prefab the object was made from.
    void Awake()
    {
        m_ghost = m_forceDisableInit;
        if (m_initZDO != null) m_zdo = m_initZDO;
        else if (!m_forceDisableInit) m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
    }

    // The owner keeps its ZDO at the object's place, as the game's transform sync does.
    void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
    }

    // The ZDO stays with ZDOMan; this view just lets go of it.
    public void OnDestroy() => ResetZDO();
    public void ResetZDO() => m_zdo = null;

    // RPC handlers by the stable hash of their name; each takes the sender and the arguments.
    public Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    readonly Dictionary<int, Type[]> m_routed = new Dictionary<int, Type[]>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
        m_routed[name.GetStableHashCode()] = new[] { typeof(T) };
    }

    // Without a target the call goes to the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? 0L, method, parameters);

    // A routed call on this object's ZDO, to one peer or to everybody (0).
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    // A routed call aimed at this object: its arguments are read in the handler's parameter types.
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_routed.TryGetValue(rpcData.m_methodHash, out var types) && m_functions.TryGetValue(rpcData.m_methodHash, out var f))
            f(rpcData.m_senderPeerID, Array.ConvertAll(types, t => ZRoutedRpc.Read(rpcData.m_parameters, t)));
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_snow = "snow".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}
