// A plain stand-in of the game's own classes holding only the members this mod calls, so that its
// code runs; not the real game. This file: the network layer. The local peer is the server, or a
// client of another peer; the world's objects live in ZDOs (in-memory key/value records) and RPCs
// are delivered in process to the local peer, while those meant for other peers are kept in a list.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a); prefab names and ZDO keys use it.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend;
    private static long s_uid;
    private static readonly DateTime s_epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static World s_world;
    /// <summary>The server's peer id when the local peer is a client of it; 0 when the local peer is the server.</summary>
    internal static long s_serverPeer;

    private void Awake()
    {
        instance = this;
        do s_uid = 1 + new System.Random().Next(1, int.MaxValue); while (s_uid == s_serverPeer);
        new ZDOMan(s_uid);
        new ZRoutedRpc(s_uid, s_serverPeer != 0 ? s_serverPeer : s_uid);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => s_uid;
    public bool IsServer() => s_serverPeer == 0;
    public bool IsDedicated() => false;
    public static bool IsOpenServer() => false;
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
    /// <summary>World time follows the engine's clock.</summary>
    public DateTime GetTime() => s_epoch.AddSeconds(Time.time);
    public bool LocalPlayerIsAdminOrHost() => IsServer();
    public static World GetWorldIfIsHost() => s_world;
    /// <summary>A server to join: the one local peer hosts, so none is ever chosen.</summary>
    public static bool HasServerHost() => false;
    public static void ResetServerHost() { }
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) => s_world = world;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, SyncTransform, Attached }
}

/// <summary>Hashes of the game's own ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_relPosHash = "relPos".GetStableHashCode();
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
}

/// <summary>One networked object's record: owner, prefab, pose and a key/value store.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid; m_prefab = prefab; m_position = position; m_owner = owner;
    }

    public bool Persistent { get; set; }
    /// <summary>Counts every change of the data.</summary>
    public uint DataRevision { get; set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    private void Store(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Load<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;

    public void Set(int hash, float value) => Store(hash, value);
    public void Set(int hash, int value) => Store(hash, value);
    /// <summary>A bool is kept as the int 1 or 0.</summary>
    public void Set(int hash, bool value) => Store(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Store(hash, value);
    public void Set(int hash, string value) => Store(hash, value);
    public void Set(int hash, Vector3 value) => Store(hash, value);
    public void Set(int hash, Quaternion value) => Store(hash, value);
    public void Set(int hash, ZDOID value) => Store(hash, value);
    public void Set(int hash, byte[] bytes) => Store(hash, bytes);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    public float GetFloat(int hash, float defaultValue = 0) => Load(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Load(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(int hash, long defaultValue = 0) => Load(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Load(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Load(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Load(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Load(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Load(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void UpdateConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        if (zid.IsNone()) m_connections.Remove(connectionType);
        else m_connections[connectionType] = zid;
        DataRevision++;
    }
}

/// <summary>Keeps every ZDO of the world, loaded or not.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public Action<ZDO> m_onZDODestroyed;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (m_objects.Remove(zdo.m_uid)) m_onZDODestroyed?.Invoke(zdo);
    }

    /// <summary>Every peer is this process, so each ZDO is already where it is wanted.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

/// <summary>
/// Delivers RPCs: routed ones to registered functions, object ones to the object's ZNetView. Calls
/// carry the local peer's id as sender, or another peer's while the host acts as that peer.
/// </summary>
public class ZRoutedRpc
{
    public static long Everybody = 0;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    private readonly long m_id;
    private readonly long m_serverPeer;
    /// <summary>The peer the host acts as while it sends for it; 0 for the local peer.</summary>
    internal long m_actingPeer;
    /// <summary>What was sent on to other peers: to everybody, or to a peer other than the local one.</summary>
    internal readonly List<(long sender, long target, string method, object[] parameters)> m_sent = new List<(long, long, string, object[])>();

    public ZRoutedRpc(long id, long serverPeer) { m_id = id; m_serverPeer = serverPeer; instance = this; }

    internal long Sender => m_actingPeer != 0 ? m_actingPeer : m_id;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>Sent to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => Route(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>
    /// A call sent to everybody or to another peer is kept in the sent list; one sent to everybody
    /// or to the local peer is handled here, as the local peer (what it sends in turn carries its id).
    /// </summary>
    internal void Route(long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        long sender = Sender;
        if (target != m_id) m_sent.Add((sender, target, methodName, parameters));
        if (target != Everybody && target != m_id) return;
        long acting = m_actingPeer;
        m_actingPeer = 0;
        try
        {
            if (targetZDO.IsNone())
            {
                if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f)) f(sender, parameters);
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
            ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view) view.HandleRPC(sender, methodName, parameters);
        }
        finally { m_actingPeer = acting; }
    }

    private long GetServerPeerID() => m_serverPeer;
}

/// <summary>The link between a game object and its ZDO, and the object's RPC endpoint.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    /// <summary>The ZDO that the next ZNetView to wake takes, when ZNetScene re-creates an object.</summary>
    internal static ZDO s_initZDO;
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) =>
        m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3], (K)a[4]);

    /// <summary>Sent to the owner of the object.</summary>
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.Route(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f)) f(sender, parameters);
    }
}

/// <summary>The prefabs of the world and the objects created from ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab && prefab.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    /// <summary>The whole world is loaded at once.</summary>
    public bool IsAreaReady(Vector3 point) => true;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView known) && known == view) m_instances.Remove(zdo); }

    /// <summary>Creates the object a ZDO describes; its ZNetView takes that ZDO.</summary>
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Unloads an object, keeping its ZDO, and creates it again from that ZDO.</summary>
    internal GameObject Reload(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        DestroyImmediate(go);
        return CreateObject(zdo);
    }
}

/// <summary>Binary data as the game stores it in a ZDO.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>The owner writes the object's pose into its ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
    private bool m_useGravity = true;
    private ZDOID m_tempParent;
    private ZDOID m_tempParentCached;
    private bool m_haveTempRelPos;
    private static readonly int s_velHash = "vel".GetStableHashCode();
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_character = GetComponent<Character>();
    }

    private void LateUpdate() => SyncNow();

    public void SyncNow()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        if (m_syncBodyVelocity && m_body) zdo.Set(s_velHash, m_body.linearVelocity);
        if (!m_characterParentSync || !m_character) return;
        // A character on a networked body stores where it stands on that body.
        bool relative = m_character.GetRelativePosition(out ZDOID parent, out string joint, out Vector3 position, out Quaternion rotation, out Vector3 velocity);
        zdo.UpdateConnection(ZDOExtraData.ConnectionType.SyncTransform, relative ? parent : ZDOID.None);
        if (!relative) return;
        zdo.Set(ZDOVars.s_relPosHash, position);
        zdo.Set(ZDOVars.s_attachJointHash, joint);
    }
}

/// <summary>Animation values; the owner shares them through its ZDO.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private const int ZDOSalt = 438569;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetBool(string name, bool value) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOSalt + GetHash(name), value); }
    public void SetFloat(string name, float value) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOSalt + GetHash(name), value); }
}
