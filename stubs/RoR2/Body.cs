// Stand-in for the game's character bodies: body, health, damage, team, hurt boxes, motor, input, buffs, death.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : NetworkBehaviour { }
    public partial class HealthComponent : NetworkBehaviour { }
    public partial class DamageInfo { }
    [System.Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, Stun1s = 0x20, DoT = 0x40, AOE = 0x10000 }
    [System.Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [System.Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }
    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, 0, 0);
    }
    public enum DamageColorIndex { Default, Bleed, Heal, Item, WeakPoint }
    public partial class TeamComponent : NetworkBehaviour { }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public partial class HurtBox : MonoBehaviour { }
    public partial class HurtBoxGroup : MonoBehaviour { }
    public partial class CharacterMotor : NetworkBehaviour { }
    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState { }
    }
    public partial class BuffDef : ScriptableObject { }
    public enum BuffIndex { None = -1 }
    public partial class DotController : NetworkBehaviour { }
    public partial class CharacterDeathBehavior : MonoBehaviour { }
    public partial class SetStateOnHurt : NetworkBehaviour { }
    public partial class FriendlyFireManager { }
    public static partial class GlobalEventManager { }
    public partial class CharacterMaster : NetworkBehaviour { }
    public enum BodyIndex { None = -1 }
    public enum HullClassification { Human, Golem, BeetleQueen }
    public static partial class Util { }
    public partial struct LayerIndex { }
}
