// Stand-in for the extra-slots mod: two more skill slots on a body and their input actions.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public partial class ExtraSkillLocator : MonoBehaviour { }
    public static partial class RewiredAction { }
}
