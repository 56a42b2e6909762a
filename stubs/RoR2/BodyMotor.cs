// Stand-in for the game's character motor: velocity, gravity with anti-gravity granters, grounding on world colliders, walls, root motion.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() =>
            antiGravityNeutralizerCount > 0 || (environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0);
    }

    /// <summary>
    /// Moves a body once per fixed step (after the states have set its input): PreMove through its
    /// hooks, then velocity * dt + root motion, stopped by valid wall colliders and landed on the world.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public partial class CharacterMotor : NetworkBehaviour
    {
        public float mass = 100f, airControl = 0.25f;
        public bool useGravity = true, isFlying, disableAirControlUntilCollision;
        public Vector3 velocity, rootMotion, moveDirection;
        public int jumpCount;
        public CharacterGravityParameters gravityParameters;
        public bool isGrounded { get; private set; }
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public float walkSpeed => body ? body.moveSpeed : 7f;

        const float StepUp = 0.5f, Snap = 0.3f;
        static readonly RaycastHit[] hits = new RaycastHit[32];

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            var dv = force / mass;
            if (isGrounded && dv.y > 0f && Motor) Motor.ForceUnground();
            velocity += dv;
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        public bool IsColliderValidForCollisions(Collider coll) =>
            On.RoR2.CharacterMotor.ChainIsColliderValidForCollisions(ColliderValidOriginal)(this, coll);
        static bool ColliderValidOriginal(CharacterMotor self, Collider coll) =>
            coll && !coll.isTrigger && !coll.transform.IsChildOf(self.transform);

        static void PreMoveOriginal(CharacterMotor self, float dt) => self.Steer(dt);

        /// <summary>Velocity follows the move direction at the body's acceleration; gravity unless a granter holds it off.</summary>
        void Steer(float dt)
        {
            var b = body;
            float accel = b ? b.acceleration : 80f;
            if (!isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
            var target = moveDirection * walkSpeed;
            if (isFlying) velocity = Vector3.MoveTowards(velocity, target, accel * dt);
            else
            {
                var h = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z), accel * dt);
                velocity = new Vector3(h.x, velocity.y, h.z);
                if (useGravity && gravityParameters.CheckShouldUseGravity()) velocity.y += Physics.gravity.y * dt;
            }
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!hasEffectiveAuthority) return;
            On.RoR2.CharacterMotor.ChainPreMove(PreMoveOriginal)(this, dt);
            Move(velocity * dt + rootMotion);
            rootMotion = Vector3.zero;
        }

        /// <summary>
        /// Moves with a few raycasts and a direct write to transform.position, so the capsule
        /// itself is never swept; the game's CharacterMotor instead hands its velocity to the
        /// KinematicCharacterMotor, which sweeps the capsule and resolves collisions.
        /// </summary>
        void Move(Vector3 delta)
        {
            var kcm = Motor;
            float half = kcm ? kcm.CapsuleHeight * 0.5f : 1f, r = kcm ? kcm.CapsuleRadius : 0.5f;
            var pos = transform.position;
            // Walls: rays along the horizontal move at core and knee height stop at the nearest valid collider.
            var h = new Vector3(delta.x, 0f, delta.z);
            float len = h.magnitude;
            if (len > 1e-5f)
            {
                var dir = h / len;
                float allowed = len;
                foreach (var y in new[] { 0f, -half + 0.35f })
                {
                    int n = Physics.RaycastNonAlloc(pos + Vector3.up * y, dir, hits, len + r, LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < n; i++)
                        if (hits[i].distance - r < allowed && IsColliderValidForCollisions(hits[i].collider))
                        {
                            allowed = Mathf.Max(0f, hits[i].distance - r);
                            disableAirControlUntilCollision = false;
                            float into = Vector3.Dot(velocity, dir);
                            if (into > 0f) velocity -= dir * into;
                        }
                }
                h = dir * allowed;
            }
            var next = pos + h + Vector3.up * delta.y;
            // Ground: the first valid world collider below the feet, searched from a step above them.
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (velocity.y <= 0f && !(kcm && kcm.MustUnground))
            {
                float footNow = pos.y - half, footNext = next.y - half;
                var from = new Vector3(next.x, Mathf.Max(footNow, footNext) + StepUp, next.z);
                float reach = from.y - footNext + (wasGrounded ? Snap : 0.02f);
                int n = Physics.RaycastNonAlloc(from, Vector3.down, hits, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue; int bi = -1;
                for (int i = 0; i < n; i++)
                    if (hits[i].distance < best && IsColliderValidForCollisions(hits[i].collider)) { best = hits[i].distance; bi = i; }
                if (bi >= 0)
                {
                    next.y = hits[bi].point.y + half;
                    isGrounded = true;
                    if (velocity.y < 0f) velocity.y = 0f;
                    if (!wasGrounded) { jumpCount = 0; disableAirControlUntilCollision = false; }
                }
            }
            transform.position = next;
        }
    }
}
