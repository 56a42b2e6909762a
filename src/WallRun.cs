using RoR2;
using UnityEngine;

namespace GaaraMod
{
    // Sand holds him to walls: moving into a wall in the air sticks him to it and carries
    // him along it at WallSpeed, scaled by movement speed. The direction is the move input
    // laid onto the wall; input straight into the wall, or none, holds him standing.
    // Landing, flight, steering away, losing the wall or a path steeper downward than
    // WallMinimumAngle ends the run. A jump press on the wall pushes off it.
    //
    // Every peer works the run out from what it sees (grounded, flight, the move input and
    // the world), as GaaraRemoteMotion does for velocity, so nothing is sent; only the side
    // with authority over the motor steers it.
    public sealed class WallRun : MonoBehaviour
    {
        const float Reach = 1.5f;     // from the body's core to the wall
        const float Hold = 0.6f;      // the core's distance from the wall while on it
        const float Rearm = 0.3f;     // after leaving, so the push-off does not stick again at once
        const float PushOff = 0.6f;   // share of the jump power that goes out from the wall

        private bool running;
        private bool standing;
        private Vector3 travel;
        private Vector3 normal;
        private Vector3 contact;
        private float leftAt = -9f;
        private float pushedAt = -9f;
        private bool jumpWas;
        private bool antiGrav;

        private CharacterBody body;
        private CharacterMotor motor;

        public bool ViewRunning => running;
        public bool ViewStanding => running && standing;
        /// <summary>Along the wall, never zero or along the normal: LookRotation takes it as forward.</summary>
        public Vector3 ViewTravel => travel;
        public Vector3 ViewNormal => normal;
        public Vector3 ViewContact => contact;

        /// <summary>
        /// The press that pushed off is still on its way to GaaraMain for a moment, so the wall
        /// keeps it briefly after the run ends.
        /// </summary>
        public bool OwnsJump() => running || Time.fixedTime - pushedAt < 0.1f;

        private bool LocalAuthority => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        // Applied after the engine's own step, as GaaraFlight's is.
        public static void Install()
        {
            On.RoR2.CharacterMotor.PreMove += (orig, m, dt) =>
            {
                var me = m && m.TryGetComponent<WallRun>(out var w) ? w : null;
                orig(m, dt);
                if (me && m.hasEffectiveAuthority) me.Steer(m, dt);
            };
        }

        private void FixedUpdate()
        {
            // Elsewhere the run is read from the synced input and position; a move off the wall is
            // taken as the owner's push-off.
            if (!LocalAuthority && body)
            {
                var motion = GaaraRemoteMotion.For(body);
                if (running && motion && Vector3.Dot(motion.Velocity, normal) > 2f) Stop();
                Track(motor && motor.isGrounded, body.inputBank ? body.inputBank.moveVector : Vector3.zero);
            }
            Grant(running && LocalAuthority);
        }

        private void OnDisable()
        {
            running = false;
            Grant(false);
        }

        // One anti-gravity grant while steering the run, released when it stops.
        private void Grant(bool want)
        {
            if (want == antiGrav || !motor) return;
            var p = motor.gravityParameters;
            p.channeledAntiGravityGranterCount += want ? 1 : -1;
            motor.gravityParameters = p;
            antiGrav = want;
        }

        private void Steer(CharacterMotor m, float dt)
        {
            var ib = body ? body.inputBank : null;
            if (!ib) { if (running) Stop(); return; }
            // The edge is tracked on every step, so a jump still held from the ground is not a press.
            bool jump = ib.jump.down;
            bool pressed = jump && !jumpWas;
            jumpWas = jump;
            if (running && pressed)
            {
                Stop();
                pushedAt = Time.fixedTime;
                m.velocity = (normal * PushOff + Vector3.up) * body.jumpPower;
                return;
            }
            Track(m.isGrounded, ib.moveVector);
            if (!running) return;
            float speed = Tuning.WallSpeed.Value * (body.baseMoveSpeed > 0f ? body.moveSpeed / body.baseMoveSpeed : 1f);
            // The normal part only keeps the core at Hold from the wall, so he neither drifts off
            // nor sinks in.
            float gap = Vector3.Dot(body.corePosition - contact, normal) - Hold;
            var stick = -normal * Mathf.Clamp(gap / Mathf.Max(dt, 1e-4f), -speed, speed);
            m.velocity = (standing ? Vector3.zero : travel * speed) + stick;
        }

        // Starts, keeps or ends the run from this step's grounded state and move input.
        private void Track(bool grounded, Vector3 move)
        {
            bool dead = body && body.healthComponent && !body.healthComponent.alive;
            if (!body || grounded || dead || GaaraFlight.IsFlying(body) || Time.fixedTime - leftAt < Rearm)
            {
                if (running) Stop();
                return;
            }
            // On the wall the probe looks back into it, so running along it keeps contact; off it,
            // the probe looks where he is moving.
            if (!running && move.sqrMagnitude < 0.01f) return;
            var dir = running ? -normal : move.normalized;
            if (!Physics.Raycast(body.corePosition, dir, out var hit, Reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                // Floors and ceilings are not walls.
                || Mathf.Abs(hit.normal.y) >= 0.5f)
            {
                if (running) Stop();
                return;
            }
            var n = hit.normal;
            // Steering away from the wall leaves it.
            if (running && Vector3.Dot(move, n) > 0.5f) { Stop(); return; }
            var along = Vector3.ProjectOnPlane(move, n);
            var t = along.sqrMagnitude >= 0.04f ? along.normalized : Vector3.zero;
            if (t != Vector3.zero && t.y < Mathf.Sin(Tuning.WallMinimumAngle.Value * Mathf.Deg2Rad))
            {
                if (running) Stop();
                return;
            }
            standing = t == Vector3.zero;
            if (standing)
            {
                // Standing keeps the last heading laid onto this wall, or faces up the wall.
                t = running ? Vector3.ProjectOnPlane(travel, n) : Vector3.zero;
                t = t.sqrMagnitude > 1e-4f ? t.normalized : Vector3.ProjectOnPlane(Vector3.up, n).normalized;
            }
            if (!running) Combat.Trace?.Invoke("WALLRUN on");
            running = true;
            travel = t;
            normal = n;
            contact = hit.point;
        }

        private void Stop()
        {
            running = false;
            leftAt = Time.fixedTime;
            Combat.Trace?.Invoke("WALLRUN off");
        }
    }
}
