using RoR2;
using UnityEngine;

namespace GaaraMod
{
    //  Everyone else's velocity, worked out from how the body moves between fixed updates.
    //  On a client watching somebody else the motor's own velocity is not the one that
    //  moves the body, so it is measured from the position instead.
    //
    //  One component on the body. Ownership is re-read every frame.
    public sealed class GaaraRemoteMotion : MonoBehaviour
    {
        /// <summary>
        /// When set, every instance reports measured values, even on the body's own authority.
        /// </summary>
        public static bool ForceRemote;

        public int JumpCount { get; private set; }
        public int JumpSerial { get; private set; }
        public float LastJumpAt => lastJumpAt;

        CharacterBody body;
        CharacterMotor motor;
        readonly float[] recentVy = new float[8];
        float lastJumpAt = -10f;
        bool wasGrounded = true;
        Vector3 lastPosition;
        Vector3 raw;
        Vector3 smooth;
        int recentAt;
        bool primed;

        /// <summary>
        /// Returns the existing component or adds one, so repeated calls never stack copies. A null
        /// body gives null.
        /// </summary>
        public static GaaraRemoteMotion For( CharacterBody b )
        {
            if ( !b ) return null;
            var m = b.GetComponent<GaaraRemoteMotion>();
            return m ? m : b.gameObject.AddComponent<GaaraRemoteMotion>();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        public bool Owner => motor ? motor.hasEffectiveAuthority : body && body.hasEffectiveAuthority;
        public bool Remote => ForceRemote || !Owner;
        public Vector3 Velocity => Remote ? smooth : (motor ? motor.velocity : Vector3.zero);
        public Vector3 RawVelocity => Remote ? raw : (motor ? motor.velocity : Vector3.zero);
        //  A body with a motor keeps the CharacterMotor path; a body with no motor of its
        //  own falls back to a short raycast.
        public bool Grounded => motor ? motor.isGrounded : Probe();
        public int Jumps => Remote ? JumpCount : (motor ? motor.jumpCount : 0);
        public bool Sprinting => body && body.isSprinting;

        /// <summary>
        /// Starts 0.3 above the feet and reaches 0.25 below them. Triggers are ignored.
        /// </summary>
        bool Probe() => body && Physics.Raycast( body.footPosition + Vector3.up * 0.3f, Vector3.down,
            0.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore );

        /// <summary>
        /// Re-enabling drops the stored position, so the first update after a gap only records the
        /// position and does not read the gap as speed.
        /// </summary>
        void OnEnable() { primed = false; }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if ( dt <= 0f ) return;
            Vector3 pos = transform.position;
            if ( !primed )
            {
                primed = true;
                lastPosition = pos;
                raw = smooth = Vector3.zero;
                return;
            }
            Vector3 v = ( pos - lastPosition ) / dt;
            lastPosition = pos;
            // Above 150 units per second (22500 is its square) the step counts as a teleport. Both
            // velocities go to zero, and the jump check and history are skipped for this update.
            if ( v.sqrMagnitude > 22500f ) { raw = smooth = Vector3.zero; return; }
            raw = v;
            // Frame-rate independent blend: at 50 Hz the weight toward the new sample is 1 −
            // e^(−0.44) ≈ 0.36.
            smooth = Vector3.Lerp( smooth, v, 1f - Mathf.Exp( -dt * 22f ) );

            //  Vertical is copied rather than smoothed at the moment of touchdown.
            var groundedNow = Grounded;
            if ( groundedNow && !wasGrounded ) smooth.y = v.y;

            //  Against the lowest vertical velocity of the last eight fixed updates rather
            //  than only zero, so a settling rise is not mistaken for a leap.
            float lowestVy = float.MaxValue;
            for ( int i = 0; i < recentVy.Length; i++ ) lowestVy = Mathf.Min( lowestVy, recentVy[i] );
            if ( groundedNow )
            {
                // The 0.2 s wait stops a jump that was just counted from being wiped while the
                // take-off frames still read grounded.
                if ( Time.time - lastJumpAt > 0.2f ) JumpCount = 0;
            }
            else if ( v.y > 2f && v.y - lowestVy > 7f && Time.time - lastJumpAt > 0.25f )
            {
                // A leap must rise faster than 2 and at least 7 above the recent low, e.g. from −6
                // to +3. It must also come no sooner than 0.25 s after the last one. This also
                // works in the air, so double jumps count.
                JumpCount++;
                // Never reset here, so it changes on every detected jump even when JumpCount does
                // not.
                JumpSerial++;
                lastJumpAt = Time.time;
                // Filling the history with this rise means the same ascent cannot qualify again
                // until a new low is recorded.
                for ( int i = 0; i < recentVy.Length; i++ ) recentVy[i] = v.y;
            }
            recentVy[recentAt] = v.y;
            recentAt = ( recentAt + 1 ) % recentVy.Length;
            wasGrounded = groundedNow;
        }
    }
}
