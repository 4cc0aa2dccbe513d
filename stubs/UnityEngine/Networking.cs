// Stand-in for Unity's UNet (UnityEngine.Networking): one process that is host, server and client at once.
// Nothing is replicated; Spawn gives a net id and runs the start callbacks; writers and readers really serialize.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StandIn;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public readonly uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static NetworkInstanceId Invalid => new(uint.MaxValue);
        public bool IsEmpty() => Value == 0;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }
    public struct NetworkHash128
    {
        public ulong lo, hi;
        public bool IsValid() => lo != 0 || hi != 0;
        /// <summary>
        /// UNet reads the text as hex digits. This stub instead hashes its characters into lo and
        /// stores the text length in hi, so any string gives a value and ToString does not give the
        /// text back.
        /// </summary>
        public static NetworkHash128 Parse(string text) { ulong h = 1469598103934665603UL; foreach (char c in text ?? "") h = (h ^ c) * 1099511628211UL; return new NetworkHash128 { lo = h, hi = (ulong)(text?.Length ?? 0) }; }
        public override string ToString() => $"{hi:x16}{lo:x16}";
    }

    public class NetworkConnection
    {
        public int connectionId;
        public bool isReady = true;
        public string address = "localhost";
        public readonly HashSet<NetworkInstanceId> clientOwnedObjects = new();
        public List<PlayerController> playerControllers { get; } = new();
        /// <summary>
        /// Nothing is sent, and success is always reported, unlike UNet, which queues the message
        /// for the remote peer.
        /// </summary>
        public virtual bool Send(short msgType, MessageBase msg) => true;
        public virtual void Disconnect() { }
    }
    public class PlayerController { public short playerControllerId; public NetworkIdentity unetView; public GameObject gameObject; }
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }
    public class NetworkMessage { public short msgType; public NetworkConnection conn; public NetworkReader reader; public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; } }
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);
    public enum QosType { Reliable, Unreliable, UnreliableSequenced, ReliableSequenced, StateUpdate, AllCostDelivery }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        public NetworkInstanceId netId { get; internal set; }
        public NetworkHash128 assetId { get; set; }
        public bool serverOnly { get; set; }
        public bool localPlayerAuthority { get; set; }
        public bool isServer => NetworkServer.active && spawned;
        public bool isClient => NetworkClient.active;
        /// <summary>
        /// This is always true here, as on NetworkBehaviour. UNet makes it true only on the side
        /// that has authority over the object.
        /// </summary>
        public bool hasAuthority => true;
        public bool isLocalPlayer { get; set; }
        public NetworkConnection connectionToClient => NetworkServer.localConnection;
        public NetworkConnection connectionToServer => NetworkServer.localConnection;
        public NetworkConnection clientAuthorityOwner => NetworkServer.localConnection;
        public short playerControllerId { get; set; } = -1;
        internal bool spawned;
        public bool AssignClientAuthority(NetworkConnection c) => true;
        public bool RemoveClientAuthority(NetworkConnection c) => true;
        internal void Spawn()
        {
            if (spawned) return;
            spawned = true;
            netId = new NetworkInstanceId(++nextId);
            NetworkServer.objects[netId] = this;
            foreach (var nb in GetComponents<NetworkBehaviour>()) { nb.OnStartServer(); nb.OnStartClient(); nb.OnStartAuthority(); }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// This is true whenever the server is active, even before the object is spawned. That
        /// differs from NetworkIdentity.isServer above, and from UNet, where it follows the
        /// identity.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => true;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default;
        public short playerControllerId => netIdentity ? netIdentity.playerControllerId : (short)-1;
        public NetworkConnection connectionToClient => NetworkServer.localConnection;
        public NetworkConnection connectionToServer => NetworkServer.localConnection;
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint bits) => syncVarDirtyBits |= bits;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnNetworkDestroy() { }
        public virtual void PreStartClient() { }
        public virtual bool OnCheckObserver(NetworkConnection conn) => true;
        public virtual int GetNetworkChannel() => 0;
        public virtual float GetNetworkSendInterval() => 0.1f;
        /// <summary>
        /// The bit is marked dirty even when the new value equals the old one, whereas UNet skips
        /// an equal value.
        /// </summary>
        protected void SetSyncVar<T>(T value, ref T field, uint bit) { field = value; SetDirtyBit(bit); }
        /// <summary>
        /// netIdField is left untouched here, while UNet stores the new object's net id in it.
        /// </summary>
        protected void SetSyncVarGameObject(GameObject value, ref GameObject field, uint bit, ref NetworkInstanceId netIdField) { field = value; SetDirtyBit(bit); }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new();
        public static bool active { get; set; } = true;
        public static bool localClientActive => true;
        public static bool dontListen { get; set; } = true;
        public static NetworkConnection localConnection { get; } = new();
        public static List<NetworkConnection> connections { get; } = new() { localConnection };
        public static List<NetworkConnection> localConnections => connections;
        public static void Spawn(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id) { Debug.LogError($"SpawnObject {obj.name} has no NetworkIdentity. Please add a NetworkIdentity to {obj.name}"); return; }
            id.Spawn();
        }
        public static void Spawn(GameObject obj, NetworkHash128 assetId) => Spawn(obj);
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) { Spawn(obj); return true; }
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player) { Spawn(obj); return true; }
        public static void Destroy(GameObject obj) { if (obj) { Forget(obj); Object.Destroy(obj); } }
        public static void UnSpawn(GameObject obj) { if (obj) Forget(obj); }
        static void Forget(GameObject obj)
        {
            var id = obj.GetComponent<NetworkIdentity>();
            if (id && id.spawned) { foreach (var nb in obj.GetComponents<NetworkBehaviour>()) nb.OnNetworkDestroy(); objects.Remove(id.netId); id.spawned = false; }
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var i) && i ? i.gameObject : null;
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var id = player.GetComponent<NetworkIdentity>();
            if (id) { id.isLocalPlayer = true; id.playerControllerId = playerControllerId; }
            Spawn(player);
            conn.playerControllers.Add(new PlayerController { playerControllerId = playerControllerId, unetView = id, gameObject = player });
            if (id) foreach (var nb in player.GetComponents<NetworkBehaviour>()) nb.OnStartLocalPlayer();
            return true;
        }
        public static bool ReplacePlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId) => AddPlayerForConnection(conn, player, playerControllerId);
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        public static bool SendToAll(short msgType, MessageBase msg) { NetworkClient.Deliver(msgType, msg, NetworkClient.handlers); return true; }
        /// <summary>
        /// The connection id is ignored, so every send reaches the same client handler table.
        /// </summary>
        public static bool SendToClient(int connectionId, short msgType, MessageBase msg) => SendToAll(msgType, msg);
        public static void SendToClientOfPlayer(GameObject player, short msgType, MessageBase msg) => SendToAll(msgType, msg);
        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId) => SendToAll(msgType, msg);
        public static void SetClientReady(NetworkConnection conn) { }
        public static void Shutdown() => active = false;
    }

    public class NetworkClient
    {
        public static bool active { get; set; } = true;
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        public static List<NetworkClient> allClients { get; } = new() { new NetworkClient() };
        public NetworkConnection connection => NetworkServer.localConnection;
        public bool isConnected => true;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) { Deliver(msgType, msg, NetworkServer.handlers); return true; }
        public bool SendByChannel(short msgType, MessageBase msg, int channelId) => Send(msgType, msg);
        public bool SendUnreliable(short msgType, MessageBase msg) => Send(msgType, msg);
        // A message sent to the other side arrives at once: it is serialized and handed to the registered handler.
        internal static void Deliver(short msgType, MessageBase msg, Dictionary<short, NetworkMessageDelegate> to)
        {
            if (!to.TryGetValue(msgType, out var h)) return;
            var w = new NetworkWriter(); msg.Serialize(w);
            h(new NetworkMessage { msgType = msgType, conn = NetworkServer.localConnection, reader = new NetworkReader(w) });
        }
    }
    public static class ClientScene
    {
        public static bool ready => true;
        public static NetworkConnection readyConnection => NetworkServer.localConnection;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
        public static Dictionary<NetworkHash128, GameObject> prefabs { get; } = new();
        public static void RegisterPrefab(GameObject prefab) { var id = prefab ? prefab.GetComponent<NetworkIdentity>() : null; if (id) prefabs[id.assetId] = prefab; }
        public static void RegisterPrefab(GameObject prefab, NetworkHash128 newAssetId) { prefabs[newAssetId] = prefab; }
    }

    public class NetworkWriter
    {
        readonly MemoryStream s = new();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(s, Encoding.UTF8, true); }
        public NetworkWriter(byte[] buffer) : this() { w.Write(buffer); }
        public short Position => (short)s.Position;
        public byte[] ToArray() => s.ToArray();
        public byte[] AsArray() => s.ToArray();
        public void SeekZero() { s.SetLength(0); }
        /// <summary>
        /// UNet also reserves a size field ahead of the type and has FinishMessage fill it in. Here
        /// only the type is written, and FinishMessage does nothing.
        /// </summary>
        public void StartMessage(short msgType) { SeekZero(); Write(msgType); }
        public void FinishMessage() { }
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(sbyte v) => w.Write(v);
        public void Write(char v) => w.Write((ushort)v);
        public void Write(short v) => w.Write(v);
        public void Write(ushort v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(long v) => w.Write(v);
        public void Write(ulong v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(double v) => w.Write(v);
        public void Write(decimal v) => w.Write(v);
        public void Write(string v) { w.Write(v != null); if (v != null) w.Write(v); }
        public void Write(byte[] buffer, int count) { w.Write(buffer, 0, count); }
        public void Write(byte[] buffer, int offset, int count) { w.Write(buffer, offset, count); }
        public void WriteBytesAndSize(byte[] b, int count) { w.Write((ushort)(b == null ? 0 : count)); if (b != null) w.Write(b, 0, count); }
        public void WriteBytesFull(byte[] b) => WriteBytesAndSize(b, b?.Length ?? 0);
        /// <summary>
        /// This always writes four bytes, and the 64-bit version below always writes eight, unlike
        /// UNet's variable-length packing that shrinks small values. The matching reads follow this
        /// stub, not UNet.
        /// </summary>
        public void WritePackedUInt32(uint v) => w.Write(v);
        public void WritePackedUInt64(ulong v) => w.Write(v);
        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Vector4 v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Color v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Color32 v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Rect v) { Write(v.x); Write(v.y); Write(v.width); Write(v.height); }
        public void Write(Ray v) { Write(v.origin); Write(v.direction); }
        public void Write(Matrix4x4 v) { for (int i = 0; i < 16; i++) Write(v[i]); }
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
        public void Write(NetworkHash128 v) { w.Write(v.lo); w.Write(v.hi); }
        public void Write(Transform v) => Write(v ? v.gameObject : null);
        public void Write(GameObject v) { var id = v ? v.GetComponent<NetworkIdentity>() : null; Write(id ? id.netId : default); }
        public void Write(NetworkIdentity v) => Write(v ? v.netId : default);
        public void Write(MessageBase msg) => msg.Serialize(this);
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        readonly MemoryStream s;
        public NetworkReader() : this(Array.Empty<byte>()) { }
        public NetworkReader(byte[] buffer) { s = new MemoryStream(buffer ?? Array.Empty<byte>()); r = new BinaryReader(s, Encoding.UTF8); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)s.Position;
        public int Length => (int)s.Length;
        public void SeekZero() => s.Position = 0;
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public char ReadChar() => (char)r.ReadUInt16();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        public decimal ReadDecimal() => r.ReadDecimal();
        public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
        public byte[] ReadBytes(int count) => r.ReadBytes(count);
        public byte[] ReadBytesAndSize() { int n = r.ReadUInt16(); return r.ReadBytes(n); }
        public uint ReadPackedUInt32() => r.ReadUInt32();
        public ulong ReadPackedUInt64() => r.ReadUInt64();
        public Vector2 ReadVector2() => new(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Rect ReadRect() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Ray ReadRay() => new(ReadVector3(), ReadVector3());
        public Matrix4x4 ReadMatrix4x4() { var m = new Matrix4x4(); for (int i = 0; i < 16; i++) m[i] = ReadSingle(); return m; }
        public NetworkInstanceId ReadNetworkId() => new(r.ReadUInt32());
        public NetworkHash128 ReadNetworkHash128() => new() { lo = r.ReadUInt64(), hi = r.ReadUInt64() };
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(ReadNetworkId());
        public Transform ReadTransform() { var g = ReadGameObject(); return g ? g.transform : null; }
        public NetworkIdentity ReadNetworkIdentity() { var g = ReadGameObject(); return g ? g.GetComponent<NetworkIdentity>() : null; }
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(this); return m; }
    }

    /// <summary>
    /// These attributes are only markers here. A SyncVar hook is never called, and a method marked
    /// Command or ClientRpc just runs where it is called, whereas UNet sends such calls to the
    /// server or to the clients.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Class)] public sealed class NetworkSettingsAttribute : Attribute { public int channel; public float sendInterval = 0.1f; }
}
