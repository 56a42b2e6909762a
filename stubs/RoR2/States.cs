// Stand-in for the game's entity-state machinery and skills: state machines, states, skill slots, skill definitions.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Runs one state at a time. A queued next state takes over at the start of the next fixed
    /// step (the old one's OnExit still sees it as nextState); then the state's FixedUpdate runs.
    /// </summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        /// <summary>The first state; when unset the machine starts in its main state.</summary>
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject ? gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;

        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= interruptPriority;
        }
        public void SetNextState(EntityState newNextState) { if (newNextState != null) { newNextState.outer = this; nextState = newNextState; } }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }
        /// <summary>Switches now: the old state exits, the new one enters.</summary>
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            newState.outer = this;
            var old = state;
            state = null;
            old?.OnExit();
            if (nextState == newState) nextState = null;
            state = newState;
            newState.OnEnter();
        }

        void Start()
        {
            if (state == null && nextState == null) SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
        }
        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
        void Update() => state?.Update();
        void OnDestroy()
        {
            var s = state;
            state = null;
            try { s?.OnExit(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>One skill slot: the chosen SkillDef of its family, stock and recharge.</summary>
    public partial class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public int stock;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public float rechargeStopwatch;
        /// <summary>
        /// Only the definition's base stock counts here. In the game, bonus stock granted by the
        /// body is added to it.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        /// <summary>
        /// The base interval is used as is in this stub. In the game, the slot's cooldown scale and
        /// flat cooldown reduction, both driven by the body, shorten it.
        /// </summary>
        public float finalRechargeInterval => baseRechargeInterval;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        void Awake()
        {
            var def = _skillFamily ? _skillFamily.defaultSkillDef : null;
            if (def) { Assign(def); stock = maxStock; }
        }

        public void SetBaseSkill(SkillDef def)
        {
            Assign(def);
            if (def && def.fullRestockOnAssign) stock = maxStock;
        }
        void Assign(SkillDef def)
        {
            skillDef = def;
            stateMachine = def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null;
            rechargeStopwatch = 0f;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);
        public void RestockSteplike()
        {
            stock = Mathf.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1));
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock || skillDef.rechargeStock <= 0) return;
            // A cooldown that begins on the skill's end waits while its activation state runs.
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.state != null &&
                stateMachine.state.GetType() == skillDef.activationState.stateType) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= finalRechargeInterval) RestockSteplike();
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }
}
namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse;
        public bool isCombatSkill = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting;
        public Sprite icon;
        public int requiredStock = 1;
        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) => icon;
        public bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        /// <summary>Ready, and its machine has nothing queued and can be interrupted at this skill's priority.</summary>
        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() &&
            skillSlot.stateMachine.CanInterruptState(interruptPriority);

        /// <summary>Queues the activation state on the slot's machine and pays for it.</summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var s = activationState.Instantiate();
            if (s is BaseSkillState bs) bs.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(s, interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
    }
    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
namespace EntityStates
{
    /// <summary>A state of a machine, with shortcuts to its body's parts.</summary>
    public partial class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public RoR2.CharacterBody characterBody => GetComponent<RoR2.CharacterBody>();
        public RoR2.CharacterMotor characterMotor => GetComponent<RoR2.CharacterMotor>();
        public RoR2.CharacterDirection characterDirection => GetComponent<RoR2.CharacterDirection>();
        public RoR2.InputBankTest inputBank => GetComponent<RoR2.InputBankTest>();
        public RoR2.SkillLocator skillLocator => GetComponent<RoR2.SkillLocator>();
        public bool isAuthority => RoR2.Util.HasEffectiveAuthority(gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
        public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        /// <summary>Faces the aim for <paramref name="duration"/> seconds.</summary>
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            var dir = characterDirection;
            if (dir) dir.forward = GetAimRay().direction;
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }
    public partial class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            // Only attack speed is copied here. The game's BaseState also copies damage, crit and
            // move-speed stats from the body when the state enters.
            attackSpeedStat = b.attackSpeed;
        }
    }
    public partial class BaseSkillState : BaseState
    {
        public RoR2.GenericSkill activatorSkillSlot;
    }
    public partial class BaseCharacterMain : BaseState { }
    /// <summary>Turns the input bank into movement, sprint, jumps and skill activations.</summary>
    public partial class GenericCharacterMain : BaseCharacterMain
    {
        public bool jumpInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var ib = inputBank;
            if (!isAuthority || !ib) return;
            var motor = characterMotor;
            if (motor) motor.moveDirection = ib.moveVector;
            if (characterDirection) characterDirection.moveVector = ib.moveVector;
            var body = characterBody;
            // Sprinting lasts while sprint is held and the body moves; a skill that cancels it ends it for this step.
            if (body) body.isSprinting = ib.sprint.down && ib.moveVector.sqrMagnitude >= 0.01f;
            if (!ib.jump.hasPressBeenClaimed) { ib.jump.hasPressBeenClaimed = true; jumpInputReceived = true; }
            var l = skillLocator;
            if (l)
            {
                HandleSkill(l.primary, ref ib.skill1);
                HandleSkill(l.secondary, ref ib.skill2);
                HandleSkill(l.utility, ref ib.skill3);
                HandleSkill(l.special, ref ib.skill4);
            }
            ProcessJump();
        }

        /// <summary>A held button keeps trying; a must-press skill takes only a new press. A tap shorter than a step still gets one try.</summary>
        void HandleSkill(RoR2.GenericSkill slot, ref RoR2.InputBankTest.ButtonState button)
        {
            bool fresh = !button.hasPressBeenClaimed;
            if (slot && (fresh || (button.down && !slot.mustKeyPress)) && slot.ExecuteIfReady()) fresh = false;
            if (!button.down || !fresh) button.hasPressBeenClaimed = true;
        }

        /// <summary>A received jump press jumps while jumps are left: vertical speed becomes the jump power.</summary>
        public virtual void ProcessJump()
        {
            if (!jumpInputReceived) return;
            jumpInputReceived = false;
            var motor = characterMotor; var body = characterBody;
            if (!motor || !body || motor.jumpCount >= body.maxJumpCount) return;
            // Only the vertical speed is changed here, and horizontal velocity is kept. In the
            // game, a jump also sets horizontal velocity from the move direction times the body's
            // move speed and plays jump effects.
            var v = motor.velocity; v.y = body.jumpPower; motor.velocity = v;
            motor.jumpCount++;
            if (motor.Motor) motor.Motor.ForceUnground();
        }
    }
    /// <summary>Death: plays the death animation, stops the body and removes it after a while.</summary>
    public partial class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 3f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) { characterMotor.moveDirection = Vector3.zero; characterMotor.velocity = Vector3.zero; }
            if (characterBody) characterBody.isSprinting = false;
            PlayDeathAnimation();
        }
        /// <summary>
        /// The body is empty in this stub, so no animation plays. In the game, this crossfades the
        /// model's animator into its death animation.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (UnityEngine.Networking.NetworkServer.active && fixedAge >= bodyPreservationDuration) UnityEngine.Object.Destroy(gameObject);
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
    public partial class Idle : EntityState { }
    /// <summary>Stunned: the body stops and returns to its main state when the stun runs out.</summary>
    public partial class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
    /// <summary>A state type kept on prefabs and skill defs; Instantiate makes a fresh state of it.</summary>
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        [SerializeField] private Type _stateType;
        public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
        public Type stateType { get => _stateType; set => _stateType = value; }
        public EntityState Instantiate() =>
            _stateType != null && typeof(EntityState).IsAssignableFrom(_stateType) ? (EntityState)Activator.CreateInstance(_stateType) : null;
    }
}
