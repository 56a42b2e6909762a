// Stand-in for the game's character bodies: body, health, damage, team, hurt boxes, motor, input, buffs, death.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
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
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum HullClassification { Human, Golem, BeetleQueen }

    /// <summary>A character: base and per-level stats, the computed stats, buffs, and its parts.</summary>
    public partial class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public HullClassification hullClassification;
        public bool isChampion;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public Transform aimOriginTransform;
        /// <summary>The loadout's skin for this body; set by the master on spawn, applied by the model's skin controller.</summary>
        public uint skinIndex;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        float lvl = 1f;
        public float level { get => lvl; set { lvl = Mathf.Max(1f, value); statsDirty = true; } }

        public CharacterMaster master { get; internal set; }
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public HurtBoxGroup hurtBoxGroup => GetComponentInChildren<HurtBoxGroup>(true);
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;

        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => characterMotor && characterMotor.Motor ? transform.position + Vector3.down * (characterMotor.Motor.CapsuleHeight * 0.5f) : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public float radius => characterMotor && characterMotor.Motor ? characterMotor.Motor.CapsuleRadius : 1f;
        public float bestFitRadius
        {
            get
            {
                var c = mainHurtBox ? mainHurtBox.collider : null;
                if (!c) return radius;
                var e = c.bounds.extents;
                return Mathf.Max(radius, Mathf.Max(e.x, Mathf.Max(e.y, e.z)));
            }
        }
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        public bool isBoss;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; statsDirty = true; } } }
        public float aimTimer { get; private set; }
        public void SetAimTimer(float duration) => aimTimer = duration;
        public bool RollCrit() => Util.CheckRoll(crit, master);

        bool statsDirty = true;
        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>Stats from base + level growth, then the RecalculateStatsAPI arguments and the slows.</summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            float l = level - 1f;
            var a = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Raise(this, a);
            // Items and every buff other than the three slows count for nothing in these stats,
            // whereas the game's RecalculateStats also folds in items and many other buffs.
            float slow = 0f;
            if (HasBuff(RoR2Content.Buffs.Slow50)) slow += 0.5f;
            if (HasBuff(RoR2Content.Buffs.Slow60)) slow += 0.6f;
            if (HasBuff(RoR2Content.Buffs.Slow80)) slow += 0.8f;
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * l + a.baseHealthAdd) * (1f + a.healthMultAdd);
            regen = (baseRegen + levelRegen * l + a.baseRegenAdd) * (1f + a.regenMultAdd);
            float walk = (baseMoveSpeed + levelMoveSpeed * l + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd) / (1f + a.moveSpeedReductionMultAdd + slow);
            moveSpeed = isSprinting ? walk * sprintingSpeedMultiplier : walk;
            acceleration = baseMoveSpeed > 0f ? baseAcceleration * moveSpeed / baseMoveSpeed : baseAcceleration;
            jumpPower = (baseJumpPower + levelJumpPower * l + a.baseJumpPowerAdd) * (1f + a.jumpPowerMultAdd);
            maxJumpCount = baseJumpCount + a.jumpCountAdd;
            damage = (baseDamage + levelDamage * l + a.baseDamageAdd) * (1f + a.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * l + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * l + a.critAdd;
            armor = baseArmor + levelArmor * l + a.armorAdd;
            // Growing max health grows current health by the same amount, as a level-up does.
            var hc = healthComponent;
            if (hc && oldMax > 0f && maxHealth > oldMax && hc.alive) hc.health += maxHealth - oldMax;
            if (hc) hc.health = Mathf.Min(hc.health, maxHealth);
        }

        // Buffs: a count per buff, and timers for the timed ones.
        public sealed class TimedBuff { public BuffDef buffDef; public float timer; }
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        public BuffDef[] activeBuffDefs => buffs.Where(p => p.Value > 0).Select(p => p.Key).ToArray();
        public int GetBuffCount(BuffDef def) => def && buffs.TryGetValue(def, out var n) ? n : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void AddBuff(BuffDef def)
        {
            if (!def || (!def.canStack && HasBuff(def))) return;
            buffs[def] = GetBuffCount(def) + 1;
            statsDirty = true;
        }
        public void RemoveBuff(BuffDef def)
        {
            if (!HasBuff(def)) return;
            buffs[def]--;
            statsDirty = true;
        }
        /// <summary>A non-stacking buff refreshes its timer; a stacking one adds a stack with its own timer.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            var t = def.canStack ? null : timedBuffs.Find(x => x.buffDef == def);
            if (t != null) { t.timer = Mathf.Max(t.timer, duration); return; }
            if (!def.canStack && HasBuff(def)) return;
            timedBuffs.Add(new TimedBuff { buffDef = def, timer = duration });
            AddBuff(def);
        }

        void Awake()
        {
            RecalculateStats();
            var hc = healthComponent;
            if (hc) hc.health = maxHealth;
        }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(t.buffDef); }
            }
            if (statsDirty) RecalculateStats();
        }
    }

    /// <summary>Facing of the body; turns toward the move input and keeps the model pointed the same way.</summary>
    public partial class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        public float yaw;
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            var m = new Vector3(moveVector.x, 0f, moveVector.z);
            if (m.sqrMagnitude < 1e-4f || (body && body.aimTimer > 0f)) return;
            float want = Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg;
            forward = Quaternion.Euler(0f, Mathf.MoveTowardsAngle(yaw, want, turnSpeed * Time.fixedDeltaTime), 0f) * Vector3.forward;
        }
    }

    /// <summary>Health of a body; damage goes through the On.HealthComponent.TakeDamage hooks.</summary>
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        /// <summary>
        /// Shield and barrier are not kept in this stub, so combined health is health alone; in the
        /// game combinedHealth also adds shield and barrier, and fullCombinedHealth adds full
        /// shield.
        /// </summary>
        public float combinedHealth => health;
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;
        bool dead;

        /// <summary>
        /// Nothing here checks for the server, so damage is applied in any process; the game's
        /// TakeDamage refuses to run on a client.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.ChainTakeDamage(TakeDamageOriginal)(this, damageInfo);

        static void TakeDamageOriginal(HealthComponent self, DamageInfo info) => self.ApplyDamage(info);

        void ApplyDamage(DamageInfo info)
        {
            if (info == null || info.rejected || !alive) return;
            float d = info.damage;
            if (info.crit) d *= 2f;
            var b = body;
            float armor = b ? b.armor : 0f;
            if ((info.damageType.damageType & DamageType.BypassArmor) == 0)
                d *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            health -= d;
            if ((info.damageType.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(health, 1f);
            if (b && b.characterMotor && info.force != Vector3.zero) b.characterMotor.ApplyForce(info.force);
            if (!alive) { health = 0f; Die(); return; }
            if ((info.damageType.damageType & DamageType.Stun1s) != 0)
            {
                var s = GetComponent<SetStateOnHurt>();
                if (s) s.SetStun(1f);
            }
        }

        /// <summary>
        /// killerOverride is ignored here; in the game it names the killer recorded for the death.
        /// </summary>
        public void Suicide(GameObject killerOverride = null)
        {
            if (!alive) return;
            health = 0f;
            Die();
        }

        void Die()
        {
            if (dead) return;
            dead = true;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        void FixedUpdate()
        {
            var b = body;
            if (alive && b && b.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + b.regen * Time.fixedDeltaTime);
        }
    }

    /// <summary>Puts the death state on the death machine and idles the others.</summary>
    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
            var esm = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            var s = deathState.Instantiate();
            if (esm && s != null) esm.SetNextState(s);
            else Destroy(gameObject);
        }
    }

    /// <summary>Stuns a body: its target machine is interrupted with a StunState.</summary>
    public partial class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            if (targetStateMachine.SetInterruptState(new EntityStates.StunState { stunDuration = duration }, EntityStates.InterruptPriority.Stun))
                foreach (var m in idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        /// <summary>One button: the host pushes its state once per frame; a new press stays unclaimed until a fixed step takes it.</summary>
        public partial struct ButtonState
        {
            /// <summary>
            /// The game's ButtonState also offers justPressed and justReleased; this one keeps only
            /// down, wasDown and the claim flag.
            /// </summary>
            public bool down, wasDown;
            bool pending;
            public bool hasPressBeenClaimed { get => !pending; set => pending = !value; }
            public void PushState(bool newState)
            {
                if (newState && !down) pending = true;
                wasDown = down;
                down = newState;
            }
        }
        public Vector3 moveVector;
        Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set { if (value.sqrMagnitude > 1e-8f) aim = value.normalized; } }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
    }

    public partial class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage;
        public bool crit;
        public Vector3 position, force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
    }
    public partial class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn }
    }

    public partial class TeamComponent : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    /// <summary>Teams never hurt their own members; TeamIndex.None hurts everyone.</summary>
    public partial class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldSplashHitProceed(victim, attackerTeamIndex);
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            // No friendly-fire mode is read: a same-team hit is refused here unless the attacker's
            // team is None, while the game lets such hits through when friendly fire is on, as
            // under the Artifact of Chaos.
            var t = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return attackerTeamIndex == TeamIndex.None || t != attackerTeamIndex;
        }
    }

    /// <summary>The on-hit events raised for hits that landed; they set off item effects, and no body here carries items.</summary>
    public partial class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }
    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
    }
    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50"), Slow60 = Make("bdSlow60"), Slow80 = Make("bdSlow80");
            static BuffDef Make(string name)
            {
                var b = ScriptableObject.CreateInstance<BuffDef>();
                b.name = name; b.isDebuff = true;
                return b;
            }
        }
    }

    /// <summary>The controller of a body: spawns it from bodyPrefab with its team and loadout.</summary>
    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool playerControlled;
        public Loadout loadout;
        CharacterBody body;

        /// <summary>Spawns the body with its feet at <paramref name="position"/>.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var b = go.GetComponent<CharacterBody>();
            if (!b) return null;
            go.transform.position += position - b.footPosition;
            b.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            ApplyLoadout(go);
            b.MarkAllStatsDirty();
            return body = b;
        }

        void ApplyLoadout(GameObject go)
        {
            if (loadout == null || loadout.bodyLoadoutManager == null) return;
            var index = BodyCatalog.FindBodyIndex(bodyPrefab);
            var body = go.GetComponent<CharacterBody>();
            if (body) body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(index);
            var slots = go.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var fam = slots[i].skillFamily;
                int v = (int)loadout.bodyLoadoutManager.GetSkillVariant(index, i);
                if (fam && v >= 0 && v < fam.variants.Length) slots[i].SetBaseSkill(fam.variants[v].skillDef);
            }
        }
    }

    public static partial class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        /// <summary>
        /// effectOwnerMaster is ignored, so the owner's luck never adds rerolls, unlike the game's
        /// CheckRoll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOwnerMaster = null) =>
            percentChance > 0f && (percentChance >= 100f || Random.value * 100f < percentChance);
        /// <summary>This process is the host with no remote owners, so the server has authority over every object.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) => gameObject && NetworkServer.active;
    }

    /// <summary>The game's physics layers, each a fixed layer number.</summary>
    public partial struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(int v) { intVal = v; }
        public int mask => 1 << intVal;
        public static readonly LayerIndex body = new LayerIndex(8), world = new LayerIndex(11),
            entityPrecise = new LayerIndex(13), projectile = new LayerIndex(14), debris = new LayerIndex(15),
            collideWithCharacterHullOnly = new LayerIndex(16), noCollision = new LayerIndex(17);
    }
}
