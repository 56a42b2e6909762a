// Stand-in for Unity's networking layer: this process is the host; dirty bits and serialisation write and read real bytes.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public bool IsEmpty() => Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A script on a networked object. On this host every object is the server's and ours.</summary>
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default;
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkServer.active;
        public bool hasAuthority => netIdentity ? netIdentity.hasAuthority : NetworkServer.active;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        /// <summary>The bits set since the last send; the fields they stand for go out on the next update.</summary>
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        static uint nextId = 1;
        static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();
        uint id;
        [SerializeField] bool m_LocalPlayerAuthority;
        /// <summary>Given on spawn (or first asked); a copy made by Instantiate gets its own.</summary>
        public NetworkInstanceId netId
        {
            get { if (id == 0) { id = nextId++; live[id] = this; } return new NetworkInstanceId(id); }
        }
        public bool localPlayerAuthority { get => m_LocalPlayerAuthority; set => m_LocalPlayerAuthority = value; }
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkServer.active;
        /// <summary>The host owns every object, the local player's body included.</summary>
        public bool hasAuthority => NetworkServer.active;
        public bool isSpawned { get; internal set; }
        internal static NetworkIdentity Find(uint id) => live.TryGetValue(id, out var n) && n ? n : null;
        void OnDestroy() { if (id != 0) live.Remove(id); }
    }

    public static partial class NetworkServer
    {
        /// <summary>True once the host has started the server.</summary>
        public static bool active { get; set; }
        public static void Spawn(GameObject obj)
        {
            var ni = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!ni) { Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity"); return; }
            if (!active) { Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active"); return; }
            _ = ni.netId;
            ni.isSpawned = true;
        }
        public static void Destroy(GameObject obj)
        {
            if (obj) Object.Destroy(obj);
        }
    }

    /// <summary>Writes values as little-endian bytes; GameObjects go as their network id (or, lacking one, their instance id).</summary>
    public partial class NetworkWriter
    {
        byte[] buf = new byte[64];
        int pos, length;
        public short Position => (short)pos;
        public void SeekZero() => pos = 0;
        public byte[] ToArray() { var a = new byte[length]; Array.Copy(buf, a, length); return a; }
        public byte[] AsArray() => buf;

        void Raw(ulong v, int bytes)
        {
            if (pos + bytes > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + bytes));
            for (int i = 0; i < bytes; i++) buf[pos++] = (byte)(v >> (8 * i));
            length = Math.Max(length, pos);
        }
        public void Write(byte v) => Raw(v, 1);
        public void Write(sbyte v) => Raw((byte)v, 1);
        public void Write(bool v) => Raw(v ? 1u : 0u, 1);
        public void Write(char v) => Raw(v, 2);
        public void Write(short v) => Raw((ushort)v, 2);
        public void Write(ushort v) => Raw(v, 2);
        public void Write(int v) => Raw((uint)v, 4);
        public void Write(uint v) => Raw(v, 4);
        public void Write(long v) => Raw((ulong)v, 8);
        public void Write(ulong v) => Raw(v, 8);
        public void Write(float v) => Raw((uint)BitConverter.SingleToInt32Bits(v), 4);
        public void Write(double v) => Raw((ulong)BitConverter.DoubleToInt64Bits(v), 8);
        /// <summary>A string: its UTF-8 length as a ushort, then the bytes; null is written as empty.</summary>
        public void Write(string v)
        {
            var b = Encoding.UTF8.GetBytes(v ?? "");
            Write((ushort)b.Length);
            Write(b, b.Length);
        }
        public void Write(byte[] buffer, int count) { for (int i = 0; i < count; i++) Write(buffer[i]); }
        public void WriteBytesAndSize(byte[] buffer, int count) { Write((ushort)count); Write(buffer, count); }
        public void WriteBytesFull(byte[] buffer) => WriteBytesAndSize(buffer, buffer?.Length ?? 0);
        /// <summary>7 bits a byte, high bit set while more follow.</summary>
        public void WritePackedUInt32(uint v)
        {
            do { byte b = (byte)(v & 0x7F); v >>= 7; Write(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
        }
        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Vector4 v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Color v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);
        public void Write(NetworkIdentity v) => Write(v ? v.gameObject : null);
        public void Write(Transform v) => Write(v ? v.gameObject : null);
        /// <summary>0 for none, the network id when it has a NetworkIdentity, else minus its instance id.</summary>
        public void Write(GameObject v)
        {
            var ni = v ? v.GetComponent<NetworkIdentity>() : null;
            Write(!v ? 0 : ni ? (int)ni.netId.Value : -v.GetInstanceID());
        }
    }

    public partial class NetworkReader
    {
        readonly byte[] buf;
        int pos;
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { buf = buffer ?? new byte[0]; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)pos;
        public int Length => buf.Length;
        public void SeekZero() => pos = 0;

        ulong Raw(int bytes)
        {
            if (pos + bytes > buf.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end (" + pos + "+" + bytes + " of " + buf.Length + ")");
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v |= (ulong)buf[pos++] << (8 * i);
            return v;
        }
        public byte ReadByte() => (byte)Raw(1);
        public sbyte ReadSByte() => (sbyte)Raw(1);
        public bool ReadBoolean() => Raw(1) != 0;
        public char ReadChar() => (char)Raw(2);
        public short ReadInt16() => (short)Raw(2);
        public ushort ReadUInt16() => (ushort)Raw(2);
        public int ReadInt32() => (int)Raw(4);
        public uint ReadUInt32() => (uint)Raw(4);
        public long ReadInt64() => (long)Raw(8);
        public ulong ReadUInt64() => Raw(8);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Raw(4));
        public double ReadDouble() => BitConverter.Int64BitsToDouble((long)Raw(8));
        public string ReadString() => Encoding.UTF8.GetString(ReadBytes(ReadUInt16()));
        public byte[] ReadBytes(int count)
        {
            var b = new byte[count];
            for (int i = 0; i < count; i++) b[i] = ReadByte();
            return b;
        }
        public byte[] ReadBytesAndSize() => ReadBytes(ReadUInt16());
        public uint ReadPackedUInt32()
        {
            uint v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
        }
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkIdentity ReadNetworkIdentity() { var g = ReadGameObject(); return g ? g.GetComponent<NetworkIdentity>() : null; }
        public Transform ReadTransform() { var g = ReadGameObject(); return g ? g.transform : null; }
        /// <summary>Finds the written object again among the live ones; null when it is gone.</summary>
        public GameObject ReadGameObject()
        {
            int id = ReadInt32();
            if (id > 0) { var ni = NetworkIdentity.Find((uint)id); return ni ? ni.gameObject : null; }
            if (id < 0) foreach (var g in Engine.AllObjects()) if (g.GetInstanceID() == -id) return g;
            return null;
        }
    }
}
