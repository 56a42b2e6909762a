// Stand-in for the kinematic character controller that the game's motor wraps.
using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour { }
}
