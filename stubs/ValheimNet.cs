// Stand-in for Valheim's networking and persistence: ZPackage byte packets, ZDO key/value objects
// and their manager, in-process ZRpc peers, ZNet, ZNetView, ZNetScene, the zone system and world
// saves. Methods that the mod patches keep the game's shapes and are never inlined.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// Imitates the game's network layer inside one process. ZPackage writes and reads values through a
/// BinaryWriter and a BinaryReader over one MemoryStream. ZDO keeps typed maps under string hashes
/// and raises its revision on each change, and ZDOMan holds every ZDO by id. ZRpc.Pair links two
/// ends: Invoke queues a copied call for the other end, ZNet.Update drains those queues through
/// ZRpc.Pump, and a received ZDOData package is applied by ZDOMan.RPC_ZDOData, which then asks
/// ZNetScene to spawn instances. ZNetScene passes a loaded ZDO to the next ZNetView.Awake through
/// the static m_initZDO, so it sets that field right before Instantiate and clears it after. A save
/// copies the persistent ZDOs first, then writes them with the save number to a .new file that
/// replaces the world file.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 31 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A little-endian byte packet read back in the order it was written.</summary>
public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }

    private void Load(byte[] data) { writer.Write(data); stream.Position = 0; }
    public void Clear() { stream.SetLength(0); stream.Position = 0; }
    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) => stream.Position = position;
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(ulong value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(byte value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(ZPackage value) => Write(value.GetArray());
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(Vector2i value) { writer.Write(value.x); writer.Write(value.y); }
    public void Write(Quaternion value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); writer.Write(value.w); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(reader.ReadInt32());
    public byte[] ReadByteArray(int length)
    {
        if (length < 0 || length > stream.Length - stream.Position) throw new EndOfStreamException();
        return reader.ReadBytes(length);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public void ReadPackage(ref ZPackage pkg) => pkg = ReadPackage();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

/// <summary>A networked object's state: typed values under hashed keys, an owner and a position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> arrays = new Dictionary<int, byte[]>();

    private void Changed() => DataRevision++;
    private static void Put<T>(Dictionary<int, T> map, int key, T value) => map[key] = value;
    private static T Get<T>(Dictionary<int, T> map, int key, T fallback) => map.TryGetValue(key, out var value) ? value : fallback;

    public int GetPrefab() => prefab;
    public void SetPrefab(int value) { prefab = value; Changed(); }
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) { position = value; Changed(); }
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) { rotation = value; Changed(); }
    public Vector2i GetSector() => ZoneSystem.GetZone(position);

    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void SetLocal() => SetOwner(ZNet.GetUID());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }
    internal void SetOwnerInternal(long uid) => owner = uid;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) { Put(ints, hash, value); Changed(); }
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { Put(longs, hash, value); Changed(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { Put(floats, hash, value); Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) { Put(vectors, hash, value); Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) { Put(strings, hash, value ?? ""); Changed(); }
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) { Put(arrays, hash, value); Changed(); }
    public void Set(string name, ZDOID value) { Set(name + "_u", value.UserID); Set(name + "_i", (long)value.ID); }

    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(ints, hash, fallback);
    public long GetLong(string name, long fallback = 0L) => GetLong(name.GetStableHashCode(), fallback);
    public long GetLong(int hash, long fallback = 0L) => Get(longs, hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => GetFloat(name.GetStableHashCode(), fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(floats, hash, fallback);
    public bool GetBool(string name, bool fallback = false) => GetBool(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(ints, hash, fallback ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 fallback) => GetVec3(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(vectors, hash, fallback);
    public string GetString(string name, string fallback = "") => GetString(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(strings, hash, fallback);
    public byte[] GetByteArray(string name, byte[] fallback = null) => GetByteArray(name.GetStableHashCode(), fallback);
    public byte[] GetByteArray(int hash, byte[] fallback = null) => Get(arrays, hash, fallback);
    public ZDOID GetZDOID(string name) => new ZDOID(GetLong(name + "_u"), (uint)GetLong(name + "_i"));

    public bool RemoveInt(string name) { var done = ints.Remove(name.GetStableHashCode()); if (done) Changed(); return done; }
    public bool RemoveLong(string name) { var done = longs.Remove(name.GetStableHashCode()); if (done) Changed(); return done; }
    public bool RemoveFloat(string name) { var done = floats.Remove(name.GetStableHashCode()); if (done) Changed(); return done; }
    public bool RemoveString(string name) => RemoveString(name.GetStableHashCode());
    public bool RemoveString(int hash) { var done = strings.Remove(hash); if (done) Changed(); return done; }
    public bool RemoveByteArray(string name) => RemoveByteArray(name.GetStableHashCode());
    public bool RemoveByteArray(int hash) { var done = arrays.Remove(hash); if (done) Changed(); return done; }

    public void Serialize(ZPackage package)
    {
        package.Write(prefab); package.Write(owner); package.Write(position); package.Write(rotation);
        package.Write(Persistent); package.Write(DataRevision); package.Write(OwnerRevision);
        WriteMap(package, ints, package.Write);
        WriteMap(package, longs, package.Write);
        WriteMap(package, floats, package.Write);
        WriteMap(package, strings, package.Write);
        WriteMap(package, vectors, package.Write);
        WriteMap(package, arrays, package.Write);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage package)
    {
        prefab = package.ReadInt(); owner = package.ReadLong(); position = package.ReadVector3(); rotation = package.ReadQuaternion();
        Persistent = package.ReadBool(); DataRevision = package.ReadUInt(); OwnerRevision = package.ReadUInt();
        ReadMap(package, ints, package.ReadInt);
        ReadMap(package, longs, package.ReadLong);
        ReadMap(package, floats, package.ReadSingle);
        ReadMap(package, strings, package.ReadString);
        ReadMap(package, vectors, package.ReadVector3);
        ReadMap(package, arrays, package.ReadByteArray);
    }

    private static void WriteMap<T>(ZPackage package, Dictionary<int, T> map, Action<T> write)
    {
        package.Write(map.Count);
        foreach (var pair in map) { package.Write(pair.Key); write(pair.Value); }
    }
    private static void ReadMap<T>(ZPackage package, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        for (int count = package.ReadInt(); count > 0; count--) { var key = package.ReadInt(); map[key] = read(); }
    }
}

public readonly struct SimulationDistance
{
    public readonly int NearSimulationDistance, FarSimulationDistance;
    public readonly bool AreaEntered;
    public SimulationDistance(int near, int far, bool areaEntered) { NearSimulationDistance = near; FarSimulationDistance = far; AreaEntered = areaEntered; }
}

/// <summary>All ZDOs of this session, keyed by id, with the sector search and the network receive.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long sessionId;
    private uint nextId;
    /// <summary>Sends of a ZDO to a peer: (peer uid, id). A zero peer is a send to everyone.</summary>
    public readonly List<(long Peer, ZDOID Id)> Sent = new List<(long, ZDOID)>();

    public ZDOMan(long sessionId) { this.sessionId = sessionId; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab) => CreateNewZDO(new ZDOID(sessionId, ++nextId), position, prefab);
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefab = 0)
    {
        var zdo = new ZDO { m_uid = id };
        zdo.SetPrefab(prefab); zdo.SetPosition(position); zdo.SetOwnerInternal(ZNet.GetUID());
        m_objectsByID[id] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public IEnumerable<ZDO> AllZDOs => m_objectsByID.Values;

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = zdo.GetSector();
            var ring = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (ring <= distance.NearSimulationDistance) sectorObjects.Add(zdo);
            else if (ring <= distance.FarSimulationDistance) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    public void ForceSendZDO(ZDOID id) => ForceSendZDO(0L, id);
    public void ForceSendZDO(long peer, ZDOID id)
    {
        var zdo = GetZDO(id);
        if (zdo == null) return;
        Sent.Add((peer, id));
        foreach (var target in ZNet.instance.GetPeers().Where(p => peer == 0L || p.m_uid == peer))
        {
            var package = new ZPackage();
            package.Write(id);
            var data = new ZPackage(); zdo.Serialize(data); package.Write(data);
            package.Write(ZDOID.None);
            target.m_rpc.Invoke("ZDOData", package);
        }
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.Remove(uid)) return;
        ZNetScene.instance?.DestroyInstance(uid);
    }

    /// <summary>Copies every persistent ZDO for the save thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ZDO> PrepareSave()
    {
        var copies = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values.Where(z => z.Persistent))
        {
            var data = new ZPackage(); zdo.Serialize(data);
            var copy = new ZDO { m_uid = zdo.m_uid };
            data.SetPos(0); copy.Deserialize(data);
            copies.Add(copy);
        }
        return copies;
    }

    public void Load(ZPackage package)
    {
        m_objectsByID.Clear();
        nextId = (uint)package.ReadLong();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            var zdo = new ZDO { m_uid = package.ReadZDOID() };
            zdo.Deserialize(package.ReadPackage());
            // Owners are not kept across sessions: the server that loads the world holds it.
            zdo.SetOwnerInternal(ZNet.GetUID());
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
    public static void Save(ZPackage package, List<ZDO> zdos, uint next)
    {
        package.Write((long)next);
        package.Write(zdos.Count);
        foreach (var zdo in zdos) { package.Write(zdo.m_uid); var data = new ZPackage(); zdo.Serialize(data); package.Write(data); }
    }
    internal uint NextId => nextId;

    /// <summary>Applies ZDO data from a peer: pairs of id and serialized ZDO, ended by ZDOID.None.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int applied = 0, skipped = 0, created = 0;
        ZDO zdo = null;
        var data = new ZPackage();
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            pkg.ReadPackage(ref data);
            zdo = GetZDO(id);
            if (zdo == null) { zdo = new ZDO { m_uid = id }; m_objectsByID[id] = zdo; created++; }
            else if (zdo.IsOwner() && rpc != null) { skipped++; continue; }
            zdo.Deserialize(data);
            applied++;
        }
        if (applied + skipped + created > 0) ZNetScene.instance?.CreateObjects();
    }
}

/// <summary>An in-process connection end. Invoke delivers to the paired end on its next Pump.</summary>
public class ZRpc
{
    private static readonly List<ZRpc> Open = new List<ZRpc>();
    private readonly Dictionary<string, Action<ZRpc, object[]>> handlers = new Dictionary<string, Action<ZRpc, object[]>>();
    private readonly Queue<(string Method, object[] Args)> inbox = new Queue<(string, object[])>();
    private ZRpc remote;

    /// <summary>Two connected ends, as a socket gives each side.</summary>
    public static (ZRpc, ZRpc) Pair()
    {
        var a = new ZRpc(); var b = new ZRpc();
        a.remote = b; b.remote = a;
        Open.Add(a); Open.Add(b);
        return (a, b);
    }
    public void Close() { Open.Remove(this); Open.Remove(remote); }

    public void Register(string name, Action<ZRpc> handler) => handlers[name] = (rpc, args) => handler(rpc);
    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = (rpc, args) => handler(rpc, (T)args[0]);
    public void Register<T, U>(string name, Action<ZRpc, T, U> handler) => handlers[name] = (rpc, args) => handler(rpc, (T)args[0], (U)args[1]);

    public void Invoke(string method, params object[] parameters)
    {
        if (remote == null) return;
        // Packages cross as bytes, so the receiver reads a fresh copy from the start.
        var copies = parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).ToArray();
        remote.inbox.Enqueue((method, copies));
    }

    /// <summary>Delivers every queued call on every open connection.</summary>
    public static void Pump()
    {
        for (var rounds = 0; rounds < 8 && Open.Any(r => r.inbox.Count > 0); rounds++)
            foreach (var rpc in Open.ToList())
                while (rpc.inbox.Count > 0)
                {
                    var (method, args) = rpc.inbox.Dequeue();
                    if (rpc.handlers.TryGetValue(method, out var handler)) handler(rpc, args);
                }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ISocket m_socket;
    public ZNetPeer(ZRpc rpc, bool server, long uid, string host = "127.0.0.1")
    {
        m_rpc = rpc; m_server = server; m_uid = uid; m_socket = new Socket(host);
    }
    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;

    public interface ISocket { string GetHostName(); }
    private sealed class Socket : ISocket
    {
        private readonly string host;
        public Socket(string host) { this.host = host; }
        public string GetHostName() => host;
    }
}

public class World
{
    public string m_name;
    public long m_uid;
    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

/// <summary>The session: server or client, its peers, world load and save.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_loadError;
    private static long uid;
    private static bool openServer;
    private bool server = true, dedicated;
    private World world;
    private Thread m_saveThread;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    /// <summary>Starts a session: a server (dedicated or with a local player, open or not) or a client.</summary>
    public void Setup(bool isServer, bool isDedicated, bool isOpen, World loaded)
    {
        instance = this; server = isServer; dedicated = isDedicated; openServer = isOpen; world = loaded;
        uid = Utils.NewUID();
        new ZDOMan(uid);
    }

    public static long GetUID() => uid;
    public static bool IsOpenServer() => openServer;
    public bool IsServer() => server;
    public bool IsDedicated() => dedicated;
    public World GetWorld() => world;
    public long GetWorldUID() => world?.m_uid ?? 0L;
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(2, 4, false);
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long peerUid) => peers.FirstOrDefault(p => p.m_uid == peerUid);
    public ZRpc GetServerRPC() => server ? null : peers.FirstOrDefault(p => p.m_server)?.m_rpc;

    /// <summary>Adds a connected peer and lets every handler register on it, as a handshake ends.</summary>
    public ZNetPeer Connect(ZRpc rpc, bool peerIsServer, long peerUid)
    {
        var peer = new ZNetPeer(rpc, peerIsServer, peerUid);
        peers.Add(peer);
        rpc.Register<ZPackage>("ZDOData", ZDOMan.instance.RPC_ZDOData);
        OnNewConnection(peer);
        return peer;
    }

    /// <summary>
    /// The body is empty here, so a new peer gets only the ZDOData handler that Connect registers;
    /// in Valheim this method registers the peer's handshake and session RPCs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    private string WorldFile => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "worlds", world.m_name + ".db");

    /// <summary>Reads the world's ZDOs and save number; a missing file is a new world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadWorld()
    {
        if (!File.Exists(WorldFile)) return true;
        try
        {
            var package = new ZPackage(File.ReadAllBytes(WorldFile));
            world.m_uid = package.ReadLong();
            SaveSystem.SaveNumber = package.ReadInt();
            ZDOMan.instance.Load(package);
            return true;
        }
        catch (Exception) { m_loadError = true; return false; }
    }

    public void Save(bool sync, bool saveOtherPlayerProfiles, bool waitForNextFrame)
    {
        if (!server || world == null || m_saveThread != null && m_saveThread.IsAlive) return;
        Game.instance?.SavePlayerProfile(false, false);
        pendingSave = ZDOMan.instance.PrepareSave();
        pendingNext = ZDOMan.instance.NextId;
        if (sync) SaveWorldThread();
        else { m_saveThread = new Thread(SaveWorldThread); m_saveThread.Start(); }
    }
    private List<ZDO> pendingSave;
    private uint pendingNext;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorldThread()
    {
        var ok = true;
        try
        {
            var package = new ZPackage();
            package.Write(world.m_uid);
            package.Write(SaveSystem.SaveNumber + 1);
            ZDOMan.Save(package, pendingSave, pendingNext);
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
            File.WriteAllBytes(WorldFile + ".new", package.GetArray());
            File.Move(WorldFile + ".new", WorldFile, true);
            SaveSystem.SaveNumber++;
        }
        catch (IOException) { ok = false; }
        SaveSystem.EndSave(ok);
    }

    /// <summary>
    /// Here this only delivers queued RPC calls; Valheim's ZNet.Update also handles peers and
    /// connections.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => ZRpc.Pump();

    private void OnDestroy() { if (instance == this) instance = null; }
}

public static class SaveSystem
{
    public static int SaveNumber;
    public static int GetSaveNumber() => SaveNumber;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(bool writeOK) { }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static class Utils
{
    /// <summary>Where worlds and characters are written; the host sets it.</summary>
    public static string SaveDataPath = Path.Combine(Path.GetTempPath(), "valheim-stand-in");
    private static readonly System.Random random = new System.Random();
    /// <summary>
    /// The source argument is ignored here, and every source gives SaveDataPath; in Valheim the
    /// folder depends on the file source asked for.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
    public static long NewUID() { lock (random) return random.NextInt64(1, long.MaxValue); }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        var cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

/// <summary>Which ZNetView the next Awake binds to, as ZNetScene sets it while it spawns a loaded ZDO.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent;
    private ZDO zdo;
    private Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();

    internal override void OnCloned(Dictionary<object, object> map) => handlers = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        zdo.Persistent = m_persistent;
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    public bool IsValid() => zdo != null && ZDOMan.instance?.GetZDO(zdo.m_uid) == zdo;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => IsValid() && zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> handler) => handlers[name] = (sender, args) => handler(sender);
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (sender, args) => handler(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> handler) => handlers[name] = (sender, args) => handler(sender, (T)args[0], (U)args[1]);
    /// <summary>In one process every view is local, so a call runs its handler for the caller.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(0L, method, parameters);
    /// <summary>
    /// The target is ignored here, and the handler runs at once with the local uid as the sender;
    /// in Valheim the call is sent to the target peer through ZRoutedRpc.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (handlers.TryGetValue(method, out var handler))
            handler(ZNet.GetUID(), parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).ToArray());
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
    internal void Detach() => zdo = null;
}

/// <summary>The prefab table and the live instance of every ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> named = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        named[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out var prefab) ? prefab : null;
    public List<string> GetPrefabNames() => named.Values.Select(p => p.name).ToList();

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo.m_uid] = view;
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo.m_uid);
    public GameObject FindInstance(ZDO zdo) => FindInstance(zdo.m_uid);
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
    public static bool InActiveArea(Vector2i zone, Vector2i area) => Math.Max(Math.Abs(zone.x - area.x), Math.Abs(zone.y - area.y)) <= 2;
    public static bool InActiveArea(Vector3 position, Vector2i area) => InActiveArea(ZoneSystem.GetZone(position), area);
    public static bool InActiveArea(Vector3 position, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(position), ZoneSystem.GetZone(refPoint));

    /// <summary>Spawns an object for every ZDO whose prefab is known and that has none yet.</summary>
    public void CreateObjects()
    {
        foreach (var zdo in ZDOMan.instance.AllZDOs.ToList())
        {
            if (HaveInstance(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        else UnityEngine.Object.Destroy(go);
    }

    internal void DestroyInstance(ZDOID id)
    {
        if (!instances.Remove(id, out var view) || !view) return;
        UnityEngine.Object.Destroy(view.gameObject);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    private readonly HashSet<string> globalKeys = new HashSet<string>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
}
