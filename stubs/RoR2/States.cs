// Stand-in for the game's entity-state machinery and skills: state machines, states, skill slots, skill definitions.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour { }
    public partial class GenericSkill : MonoBehaviour
    {
        public int stock;
    }
    public partial class SkillLocator : MonoBehaviour { }
}
namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public Sprite icon;
        public int requiredStock = 1;
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public virtual bool CanExecute(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    }
    public partial class SkillFamily : ScriptableObject { }
}
namespace EntityStates
{
    public partial class EntityState
    {
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }
    }
    public partial class BaseState : EntityState { }
    public partial class BaseSkillState : BaseState { }
    public partial class GenericCharacterMain : BaseCharacterMain
    {
        public virtual void ProcessJump() { }
    }
    public partial class BaseCharacterMain : BaseState { }
    public partial class GenericCharacterDeath : BaseState
    {
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }
    public partial class Idle : EntityState { }
    public partial class StunState : BaseState { }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
    public partial struct SerializableEntityStateType { }
}
