// Stand-in for Unity's networking layer: this process is the host; dirty bits and serialisation write and read real bytes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) { Value = value; }
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A script on a networked object. On this host every object is the server's and ours.</summary>
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        /// <summary>The bits set since the last send; the fields they stand for go out on the next update.</summary>
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        static uint nextId = 1;
        static readonly Dictionary<uint, NetworkIdentity> live = new Dictionary<uint, NetworkIdentity>();
        uint id;
        /// <summary>Given on spawn (or first asked); a copy made by Instantiate gets its own.</summary>
        public NetworkInstanceId netId
        {
            get { if (id == 0) { id = nextId++; live[id] = this; } return new NetworkInstanceId(id); }
        }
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
        public byte[] ToArray() { var a = new byte[length]; Array.Copy(buf, a, length); return a; }

        void Raw(ulong v, int bytes)
        {
            if (pos + bytes > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + bytes));
            for (int i = 0; i < bytes; i++) buf[pos++] = (byte)(v >> (8 * i));
            length = Math.Max(length, pos);
        }
        public void Write(byte v) => Raw(v, 1);
        public void Write(bool v) => Raw(v ? 1u : 0u, 1);
        public void Write(int v) => Raw((uint)v, 4);
        public void Write(float v) => Raw((uint)BitConverter.SingleToInt32Bits(v), 4);
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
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

        ulong Raw(int bytes)
        {
            if (pos + bytes > buf.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end (" + pos + "+" + bytes + " of " + buf.Length + ")");
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v |= (ulong)buf[pos++] << (8 * i);
            return v;
        }
        public byte ReadByte() => (byte)Raw(1);
        public bool ReadBoolean() => Raw(1) != 0;
        public int ReadInt32() => (int)Raw(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Raw(4));
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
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
