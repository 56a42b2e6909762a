// Stand-in for Unity's networking layer: this process is the host; dirty bits and serialisation write and read real bytes.
namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }
    public partial class NetworkIdentity : MonoBehaviour { }
    public static partial class NetworkServer { }
    public partial class NetworkWriter { }
    public partial class NetworkReader { }
}
