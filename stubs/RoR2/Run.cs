// Stand-in for the game's run: the current run and its clock.
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance;
        /// <summary>Seconds of fixed time since the run started.</summary>
        public float fixedTime;
        void Awake() => instance = this;
        void FixedUpdate() => fixedTime += UnityEngine.Time.fixedDeltaTime;
        void OnDestroy() { if (instance == this) instance = null; }
    }
}
