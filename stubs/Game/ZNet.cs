// Stand-in for the game's networking: ZNet (a server with its local player), peers, ZDOs, ZDOMan, ZPackage and routed RPCs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ISocket m_socket;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public Vector3 GetRefPos() => m_refPos;
    /// <summary>The routed calls sent to this remote peer, in order.</summary>
    public readonly List<(string method, object[] args)> m_routed = new List<(string, object[])>();
    // A peer is ready once its connection is up.
    public bool IsReady() => m_socket != null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_dedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    public string m_worldName = "world";
    public int m_simulationDistance = 4;
    private static long s_uid;
    private double m_netTime;

    private void Awake()
    {
        instance = this;
        s_uid = ZDOMan.GetSessionID();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(m_isServer);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { m_netTime += Time.deltaTime; }

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : (m_peers.Count > 0 ? m_peers[0] : null);
    /// <summary>
    /// Nothing in this stub fills the admin list, so every host gives false, while the game's
    /// server loads the list from its admin list file.
    /// </summary>
    public bool IsAdmin(string hostName) => ListContainsId(m_adminList, hostName);
    private bool ListContainsId(List<string> list, string id) => list.Contains(id);
    public string GetWorldName() => m_worldName;
    public int GetSyncedSimulationDistance() => m_simulationDistance;

    /// <summary>Host side: a remote peer joins with its player, as the server's handshake adds it.</summary>
    public ZNetPeer Connect(long uid, string playerName)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName, m_characterID = new ZDOID(uid, 1) };
        m_peers.Add(peer);
        return peer;
    }
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    // The point around which the world keeps zones loaded: the local player's position.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    /// <summary>
    /// Only logs in this stub, while the game writes the world and its ZDOs to disk.
    /// </summary>
    private void SaveWorld(bool sync) { Debug.Log("World saved"); }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public long GetServerPeerID() => GetUID();

    /// <summary>The players of the session: the local ones, each with its character's id.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (var p in Player.GetAllPlayers())
        {
            var view = p.GetComponent<ZNetView>();
            list.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None, m_position = p.transform.position, m_publicPosition = true });
        }
        foreach (var peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos, m_publicPosition = true });
        return list;
    }
}

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's data: key/values stored by key hash, with owner and position.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public ObjectType Type;
    public bool Persistent;
    public bool Created = true;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    /// <summary>
    /// Values are only stored here: setting one neither raises a data revision nor queues the
    /// object for sending, as the game's ZDO does.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetRotation(Quaternion r) => m_rotation = r;

    /// <summary>The pair of keys a ZDOID is stored under (its user and its id).</summary>
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    public void Set(KeyValuePair<int, int> hash, ZDOID id) { m_values[hash.Key] = id.UserID; m_values[hash.Value] = (long)id.ID; }
    public ZDOID GetZDOID(KeyValuePair<int, int> hash) =>
        m_values.TryGetValue(hash.Key, out var u) && m_values.TryGetValue(hash.Value, out var i) ? new ZDOID((long)u, (uint)(long)i) : ZDOID.None;
    public void Set(string name, byte[] v) => m_values[name.GetStableHashCode()] = v;
    public void Set(int hash, byte[] v) => m_values[hash] = v;
    public byte[] GetByteArray(string name, byte[] def = null) => Get(name.GetStableHashCode(), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);
    public void Set(int hash, Quaternion v) => m_values[hash] = v;
    public Quaternion GetQuaternion(int hash, Quaternion def) => Get(hash, def);
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int p) => m_prefab = p;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(int hash, int v, bool okForNotOwner = false) => m_values[hash] = v;
    public void Set(string name, float v) => m_values[name.GetStableHashCode()] = v;
    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(string name, long v) => m_values[name.GetStableHashCode()] = v;
    public void Set(int hash, long v) => m_values[hash] = v;
    public void Set(string name, bool v) => m_values[name.GetStableHashCode()] = v ? 1 : 0;
    public void Set(int hash, bool v) => m_values[hash] = v ? 1 : 0;
    public void Set(string name, string v) => m_values[name.GetStableHashCode()] = v;
    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(string name, Vector3 v) => m_values[name.GetStableHashCode()] = v;
    public void Set(int hash, Vector3 v) => m_values[hash] = v;
    public void Set(string name, Quaternion v) => m_values[name.GetStableHashCode()] = v;
    public int GetInt(string name, int def = 0) => Get(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(string name, float def = 0f) => Get(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public long GetLong(string name, long def = 0) => Get(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0) => Get(hash, def);
    public bool GetBool(string name, bool def = false) => Get(name.GetStableHashCode(), def ? 1 : 0) != 0;
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0;
    public string GetString(string name, string def = "") => Get(name.GetStableHashCode(), def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(string name, Vector3 def) => Get(name.GetStableHashCode(), def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public Quaternion GetQuaternion(string name, Quaternion def) => Get(name.GetStableHashCode(), def);
}

/// <summary>Keeps every ZDO of the world by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    private uint m_nextId;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextId) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    // The ZDOs whose zone lies within `area` zones of the given one.
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var z in m_objectsByID.Values)
        {
            var s = ZoneSystem.GetZone(z.GetPosition());
            if (Math.Abs(s.x - sector.x) <= area && Math.Abs(s.y - sector.y) <= area) sectorObjects.Add(z);
        }
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : (m_objectsByID.TryGetValue(id, out var z) ? z : null);
    /// <summary>
    /// Empty in this stub, while the game queues the object to be sent to that peer at once.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        var inst = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (inst) ZNetScene.instance.Forget(inst);
    }

    // Walks all ZDOs of a prefab in one pass; returns true once done (the game spreads this over calls).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values) if (z.GetPrefab() == hash && !zdos.Contains(z)) zdos.Add(z);
        index = m_objectsByID.Count;
        return true;
    }
}

/// <summary>Serialises values for real (binary).</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(uint v) => m_writer.Write(v);
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage p) => Write(p.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
}

/// <summary>Routed RPCs inside the one process: a call to the server's id, to the local id or to everybody reaches the local handler;
/// a call to a remote peer (or everybody) is kept in that peer's list.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    // The id calls leave from: this process's own, or a remote peer's while the host plays that peer's end.
    private long m_id;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void SetUID(long uid) => m_id = uid;
    public long GetServerPeerID() => ZNet.GetUID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    /// <summary>
    /// Arguments are cast from the objects handed in rather than read from a package as in the
    /// game, so each must already be of the registered type: an int passed for a long throws
    /// InvalidCastException on unboxing.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers())
                if (target == Everybody || target == peer.m_uid) peer.m_routed.Add((method, Copy(args)));
        if (target == Everybody || target == ZNet.GetUID()) HandleRoutedRPC(m_id != 0 ? m_id : ZNet.GetUID(), method, args);
    }

    /// <summary>A routed call arriving here from a peer (the local one, or a remote peer as the host hands it in).</summary>
    public void HandleRoutedRPC(long sender, string method, params object[] args)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, Copy(args));
    }

    private static object[] Copy(object[] args)
    {
        var copy = new object[args.Length];
        // Each handler and each peer's list gets its own copy of a ZPackage argument, read from
        // its start, as a package sent over the network would be; other arguments are passed on as
        // the same objects.
        for (int i = 0; i < args.Length; i++) copy[i] = args[i] is ZPackage p ? new ZPackage(p.GetArray()) : args[i];
        return copy;
    }
    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(GetServerPeerID(), method, args);
}
