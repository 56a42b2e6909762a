using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Reflection;

namespace GaaraMod
{
    // A sand layer under his feet: while flying, holding jump rises and holding the
    // sprint key for a moment descends. Gravity is switched off with the anti-gravity
    // granter count, and the vertical speed is set after the engine's own step while
    // the horizontal speed keeps following the walk input.
    //
    // A toggle from the ground starts with a short lift: a half sine over LiftT whose
    // area is LiftH, so the body rises that far and arrives with zero vertical speed.
    public sealed class GaaraFlight : NetworkBehaviour
    {
        /// <summary>
        /// Sprint must be held longer than this, 0.18 s by default, before descent starts, so a
        /// short tap never descends.
        /// </summary>
        public static float DescendHold = 0.18f;
        public static float LiftDelay = 0.04f;
        /// <summary>
        /// Peak lift speed is LiftH*π/(2*LiftT): 1.1*3.1416/0.68 ≈ 5.1 per second. The sine's area
        /// over LiftT equals LiftH exactly.
        /// </summary>
        public static float LiftT = 0.34f;
        public static float LiftH = 1.1f;

        public static int Toggles;
        /// <summary>
        /// -9 keeps the lift window shut, because Time.time + 9 - LiftDelay always exceeds LiftT.
        /// </summary>
        private float liftT0 = -9f;
        private float predictUntil = -1f;
        private bool syncFlying;       // the server's answer, which dirties the channel
        private bool predicted;        // what this client has already asked for
        private bool antiGrav;         // whether this client has already granted gravity off
        private float descendHeld;

        private CharacterBody body;
        private CharacterMotor motor;

        public static GaaraFlight For(CharacterBody b)
            => b && b.TryGetComponent<GaaraFlight>(out var f) ? f : null;
        public static bool IsFlying(CharacterBody b)
            => For(b) is { } f && f.Flying;

        private bool LocalAuthority => body && body.hasEffectiveAuthority;

        // The owning client trusts its own prediction until the window closes.
        public bool Flying => LocalAuthority && Time.time < predictUntil ? predicted : syncFlying;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        // Applied after the engine's own step, with the velocity from before it.
        public static void Install()
        {
            On.RoR2.CharacterMotor.PreMove += (orig, m, dt) =>
            {
                var me = m && m.TryGetComponent<GaaraFlight>(out var f) ? f : null;
                // Read before orig runs, because orig overwrites the velocity.
                var prev = m ? m.velocity : Vector3.zero;
                orig(m, dt);
                // Only the side with authority over the motor steers it.
                if (me && m.hasEffectiveAuthority && me.Flying) me.Fly(m, prev, dt);
            };
        }

        // Local, with a prediction window until the server's answer arrives.
        public void Toggle()
        {
            // This reads Flying, so a second tap inside the prediction window flips the prediction
            // rather than the older server value.
            var now = !Flying;
            Toggles++;
            if (LocalAuthority)
            {
                predicted = now;
                predictUntil = Time.time + 0.75f;
                // The lift only plays for a toggle to on made while grounded.
                liftT0 = now && motor && motor.isGrounded ? Time.time : -9f;
            }
            if (NetworkServer.active) ServerSet(now);
        }

        // The one writer.
        public void ServerSet(bool on)
        {
            if (!NetworkServer.active) return;
            syncFlying = on;
            // Dirty bit 1 makes the networking send this object's OnSerialize state to clients.
            SetDirtyBit(1u);
            Combat.Trace?.Invoke("FLIGHT " + (syncFlying ? "on" : "off"));
        }

        private void FixedUpdate()
        {
            // One anti-gravity grant while flying, released when it stops.
            var want = Flying && motor;
            // The count changes only when want changes, so this component adds at most one grant
            // and removes only its own.
            if (want != antiGrav && motor)
            {
                var p = motor.gravityParameters;
                p.channeledAntiGravityGranterCount += want ? 1 : -1;
                // The parameters are a struct copy, and assigning them back is what applies the
                // change.
                motor.gravityParameters = p;
                antiGrav = want;
            }
            // A dead body stops flying.
            if (NetworkServer.active && syncFlying && body && body.healthComponent && !body.healthComponent.alive)
                ServerSet(false);
        }

        /// <summary>
        /// Releases this component's grant so a disabled component doesn't leave gravity switched
        /// off.
        /// </summary>
        private void OnDisable()
        {
            if (antiGrav && motor)
            {
                var p = motor.gravityParameters;
                p.channeledAntiGravityGranterCount--;
                motor.gravityParameters = p;
                antiGrav = false;
            }
        }

        // prev is the velocity before the engine's own step.
        private void Fly(CharacterMotor m, Vector3 prev, float dt)
        {
            var ib = body.inputBank;
            if (!ib) return;
            bool up = ib.jump.down;
            // Any frame without sprint resets the hold timer to zero.
            descendHeld = SprintHeld(ib) ? descendHeld + dt : 0f;
            Descending = descendHeld > DescendHold && !up;
            float vy = up ? Tuning.FlightRise.Value : Descending ? -Tuning.FlightFall.Value : 0f;
            // For the first LiftDelay after liftT0, t is below zero and v stays at zero. After
            // that, t runs from 0 to LiftT through the sine.
            float t = Time.time - liftT0 - LiftDelay;
            if (t > -LiftDelay && t < LiftT && !Descending)
            {
                float v = t < 0f ? 0f : LiftH * Mathf.PI / (2f * LiftT) * Mathf.Sin(Mathf.PI * t / LiftT);
                // Holding jump never makes the lift slower than a normal rise.
                if (up) v = Mathf.Max(v, Tuning.FlightRise.Value);
                // Leave the ground so the floor doesn't eat the lift.
                if (t >= 0f && m.isGrounded) m.Motor.ForceUnground();
                var d = ib.moveVector; d.y = 0f;
                var target = d * body.moveSpeed * Tuning.FlightSpeed.Value;
                var h = Vector3.MoveTowards(
                    new Vector3(prev.x, 0f, prev.z),
                    new Vector3(target.x, 0f, target.z),
                    Tuning.FlightAccel.Value * dt);
                // Returning here skips the normal flight step for the rest of the lift.
                m.velocity = new Vector3(h.x, v, h.z);
                return;
            }
            // Grounded and not rising: let the body rest on the floor.
            if (m.isGrounded && vy <= 0f) return;
            if (m.isGrounded && vy > 0f) m.Motor.ForceUnground();
            var e = ib.moveVector; e.y = 0f;
            var wanted = e * body.moveSpeed * Tuning.FlightSpeed.Value + Vector3.up * vy;
            // Separate horizontal and vertical rates.
            var h2 = Vector3.MoveTowards(
                new Vector3(prev.x, 0f, prev.z),
                new Vector3(wanted.x, 0f, wanted.z),
                Tuning.FlightAccel.Value * dt);
            // Vertical speed eases from its pre-step value at 1.2 times the horizontal rate.
            float newVy = Mathf.MoveTowards(prev.y, vy, Tuning.FlightAccel.Value * 1.2f * dt);
            m.velocity = new Vector3(h2.x, newVy, h2.z);
        }

        // True while the descend key has been held long enough and jump is not.
        public bool Descending { get; private set; }

        // The raw sprint input when the field exists, the sprint button otherwise.
        public static bool RawSprintFound => rawSprint != null;
        /// <summary>
        /// Null when InputBankTest has no such field, and SprintHeld then reads the sprint button.
        /// </summary>
        private static readonly FieldInfo rawSprint = typeof(InputBankTest).GetField("rawSprintInput");
        private static bool SprintHeld(InputBankTest ib)
            => rawSprint != null && rawSprint.GetValue(ib) is InputBankTest.ButtonState b ? b.down : ib.sprint.down;

        /// <summary>
        /// The single flag is written every time, initial state or not, and a change is always
        /// reported.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initialState) { w.Write(syncFlying); return true; }
        public override void OnDeserialize(NetworkReader r, bool initialState)
        {
            bool s = r.ReadBoolean();
            // A changed server verdict closes a still-open local prediction window.
            if (s != syncFlying) predictUntil = Mathf.Min(predictUntil, Time.time);
            syncFlying = s;
        }
    }

    // A tapped skill that toggles flight.
    public sealed class DesertSuspension : EntityStates.BaseSkillState
    {
        const float Duration = 0.06f;    // a tap

        public override void OnEnter()
        {
            base.OnEnter();
            var f = GaaraFlight.For(characterBody);
            if (f) f.Toggle();
            Snd.Sfx("S_Sand1", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority advances the state machine, and fixedAge passes 0.06 s within a
            // few fixed steps.
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.Skill;
    }
}
