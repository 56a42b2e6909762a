// Stand-in for the kinematic character controller that the game's motor wraps.
using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>The capsule of a character and the grounding switches the motor reads.</summary>
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public float CapsuleRadius = 0.5f, CapsuleHeight = 2f;
        internal float mustUngroundUntil = -1f;
        public bool MustUnground => Time.fixedTime < mustUngroundUntil;

        /// <summary>Keeps the character off the ground for <paramref name="time"/> seconds.</summary>
        public void ForceUnground(float time = 0.1f) => mustUngroundUntil = Mathf.Max(mustUngroundUntil, Time.fixedTime + time);

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
