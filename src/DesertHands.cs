/*
 * Runs a four-step primary attack as one entity state that re-enters itself for each step. On the
 * authority, OnEnter picks the step from the static chain memory (nextStage, lastEnd), places the
 * strike with Acquire, and sizes its timing from the step's Spec and attack speed. OnSerialize
 * sends step, origin, target, yaw and air to other machines. FixedUpdate fires Strike once on the
 * server at the hit time, while the authority watches for sprint, a new suspension, movement and a
 * queued press. Ending a swing records lastEnd and nextStage, so a press within 0.8 seconds
 * continues the chain.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    //  Primary in four forms, driven as one state. Which form opens depends on how
    //  recently the last one ended; the chain then runs to the fourth and back. The
    //  target is placed by acquisition along the aim when the attack is pressed.
    public sealed class DesertHands : BaseSkillState
    {
        /// <summary>
        /// Per-step tuning. Frame fields are read at 30 per second, and pre and post are seconds
        /// before and after the hit at base speed, both scaled by the attack-speed factor in
        /// OnEnter.
        /// </summary>
        public sealed class Spec
        {
            public string body, sand, model;
            /// <summary>
            /// Body clip frames for the start, hit, end of play and tail end; the tail span plays
            /// at 1.5 times clip rate, so the first step's tail of 11 frames takes 11 / 30 / 1.5 =
            /// 0.244 seconds at factor 1.
            /// </summary>
            public float bStart, bHit, bEnd, bTail;
            public float sHit, sFollow;
            public int[] inst;
            public float[] emerge;
            public Vector3 contact;
            public float pre, post, ease = 1.35f, recoil = 0.6f, followRate = 0.55f, follow = 0.3f, preEase = 1f;
            /// <summary>
            /// Strike's search radius around the target; a lock-on outside the hits is still added
            /// while within 1.8 times this.
            /// </summary>
            public float radius;
            /// <summary>
            /// Heavy steps launch harder (1200 against 250, steeper upward), add Stun1s and pause
            /// the gesture 0.07 rather than 0.04 seconds on a hit.
            /// </summary>
            public bool heavy;
            public string sfxForm, sfxHit;
            public float wind;
        }

        /// <summary>
        /// Indexed by stage; the order is the chain order because nextStage wraps modulo the
        /// length.
        /// </summary>
        public static readonly Spec[] Specs = new[]
        {
            new Spec {
                body = "cmb01", bStart=4, bHit=12, bEnd=20, bTail=31,
                sand = "cma02", model = "SandArm", inst = new[] { 0 }, emerge = new[] { 2f },
                sHit = 12, sFollow = 6, contact = new Vector3(0.09f, 1.24f, 2.79f),
                pre = 0.42f, post = 0.78f, follow = 0.4f, preEase = 1.5f,
                radius = 2.2f, sfxForm = "S_ThrowSand1", sfxHit = "S_CmbS",
                ease = 2.4f, wind = 2.2f, recoil = 0.6f, followRate = 0.5f },
            new Spec {
                body = "cmb00", bStart=0, bHit=5, bEnd=14, bTail=31,
                sand = "cmb06", model = "SandArm", inst = new[] { 0 }, emerge = new[] { 1f },
                sHit = 8, sFollow = 4, contact = new Vector3(-0.33f, 0.16f, 4.45f),
                pre = 0.4f, post = 0.82f, follow = 0.45f, preEase = 1.5f,
                radius = 3.4f, sfxForm = "S_ThrowSand2", sfxHit = "S_CmbS",
                ease = 1.8f, wind = 2.8f, recoil = 0.5f, followRate = 0.75f },
            new Spec {
                body = "cmb03", bStart=2, bHit=11, bEnd=20, bTail=45,
                sand = "cmb03", model = "SandSpike2", inst = new[] { 0, 1, 2, 3 },
                emerge = new[] { 2f, 3f, 4f, 5f },
                sHit = 16, sFollow = 3, contact = new Vector3(-0.01f, 1.05f, 5.25f),
                pre = 0.5f, post = 0.86f, follow = 0.45f, preEase = 1.6f,
                radius = 2.8f, sfxForm = "S_Sand2", sfxHit = "S_DmgSand",
                ease = 3.1f, wind = 1.4f, recoil = 0.4f, followRate = 0.35f },
            new Spec {
                body = "cmb04", bStart=6, bHit=22, bEnd=34, bTail=53,
                sand = "cmb04", model = "SandArm", inst = new[] { 0, 1 },
                emerge = new[] { 12f, 11f },
                sHit = 24, sFollow = 5, contact = new Vector3(0.08f, 1.01f, 5.3f),
                pre = 0.72f, post = 0.95f, follow = 0.62f, preEase = 1.7f,
                radius = 3.8f, heavy = true, sfxForm = "S_Sand4", sfxHit = "S_CmbL",
                ease = 3.5f, wind = 4.2f, recoil = 1.2f, followRate = 0.45f },
        };

        public const int Hits = 4;

        /// <summary>
        /// Fractions of duration: presses queue after BufferFrom, and a queued press ends the swing
        /// at ChainAt; with duration 1.2 that is 0.3 and 1.032 seconds. AirHold caps falling speed
        /// for swings begun airborne.
        /// </summary>
        public static float BufferFrom = 0.25f, ChainAt = 0.86f, AirHold = -2.5f;
        public static float MaxRange = 16f, DefaultRange = 11f;
        /// <summary>
        /// ConeDeg acts as a half-angle and ConePad widens the cone by a fixed amount: at 10 units
        /// along the aim the allowed offset is 1.4 + 10 × tan 9° ≈ 2.98.
        /// </summary>
        public static float ConeDeg = 9f, ConePad = 1.4f;

        //  Intent handed down the chain. Stage counts arrive via serialisation, last-end
        //  time is per machine which is fine because the chain runs on the authority.
        public int stage;
        /// <summary>
        /// Feet position and strike point captured on the authority at enter, then serialized so
        /// every machine spawns the same strike.
        /// </summary>
        public Vector3 origin, target;
        /// <summary>
        /// Degrees about the up axis, 0 along +z, matching the Quaternion.Euler facing in OnEnter.
        /// </summary>
        public float yaw;
        public bool air, chained;
        /// <summary>
        /// Set only on the authority by Acquire and not serialized.
        /// </summary>
        RoR2.HurtBox lockOn;

        /// <summary>
        /// Shared by every instance in the process; lastEnd starts at -9 so the first press is
        /// outside the 0.8 second window and begins at step 0.
        /// </summary>
        static int nextStage;
        static float lastEnd = -9f;

        Spec spec;
        /// <summary>
        /// hitAge is seconds from enter to the strike, duration the whole swing, and enterFixed
        /// anchors the M1Gate time.
        /// </summary>
        float duration, hitAge, enterFixed;
        bool fired, queued;
        /// <summary>
        /// Movement clears the combo slow at most once per swing.
        /// </summary>
        bool slowLifted;
        Gesture gest;
        OneClick click;
        EntityStateMachine bodyEsm;
        /// <summary>
        /// Remembered so only a suspension entered after this swing began cuts it.
        /// </summary>
        EntityState bodyAtEnter;

        public override void OnEnter()
        {
            base.OnEnter();
            if ( isAuthority )
            {
                // The chain resumes only within 0.8 seconds of lastEnd: an end at 10.0 continues
                // on a press at 10.5 and restarts at 11.0. A sprint cut may set lastEnd ahead of
                // now, which also passes.
                stage = Time.time - lastEnd < 0.8f ? nextStage : 0;
                var aim = GetAimRay();
                origin = characterBody.footPosition;
                air = characterMotor && !characterMotor.isGrounded;
                target = Acquire( characterBody, aim, out lockOn );
                Vector3 flat = target - origin;
                flat.y = 0f;
                // A target nearly straight above or below (flat length under 0.2) falls back to
                // the flattened aim so yaw stays defined.
                if ( flat.sqrMagnitude < 0.04f ) flat = Aim.Flat( aim.direction );
                yaw = Mathf.Atan2( flat.x, flat.z ) * Mathf.Rad2Deg;
            }
            // Clamped on every machine, including after a deserialized byte.
            stage = Mathf.Clamp( stage, 0, Specs.Length - 1 );
            spec = Specs[stage];
            // Speed factor with attack speed floored at 0.1. With M1Speed 1 and attack speed 2, s
            // is 0.5, so step 0 strikes at 0.21 and lasts 0.6 seconds.
            float s = Tuning.M1Speed.Value / Mathf.Max( 0.1f, attackSpeedStat );
            hitAge = spec.pre * s;
            duration = ( spec.pre + spec.post ) * s;
            enterFixed = Time.fixedTime;
            click = new OneClick( chained );

            bodyEsm = EntityStateMachine.FindByCustomName( gameObject, "Body" );
            bodyAtEnter = bodyEsm ? bodyEsm.state : null;

            if ( characterDirection )
                characterDirection.forward = Quaternion.Euler( 0f, yaw, 0f ) * Vector3.forward;
            // Aim timer and aim mode outlast the swing by 0.5 and 0.3 seconds.
            characterBody.SetAimTimer( duration + 0.5f );
            StartAimMode( duration + 0.3f, false );
            // Slowed for the swing; cleared on exit unless chaining, or by movement after the
            // strike.
            ComboSlow.Set( characterBody, duration );

            var visual = CharVisual.Find( characterBody );
            if ( visual && visual.Anim && visual.Anim[spec.body] )
            {
                // The clip plays up to the hit plus follow time, capped at duration, and the rest
                // is held. Step 0 at factor 1: play 0.82, hold 0.38, hitFrac 0.42 / 0.82 ≈ 0.51.
                float playS = Mathf.Min( duration, hitAge + spec.follow * s );
                float holdS = Mathf.Max( 0f, duration - playS );
                float tailS = ( spec.bTail - spec.bEnd ) / 30f / 1.5f * s;
                gest = new Gesture
                {
                    commit = false, fullBodyWhenStill = true,
                    clip = spec.body, startF = spec.bStart, endF = spec.bEnd, hitF = spec.bHit,
                    hitFrac = hitAge / playS,
                    preEase = spec.preEase, tailF = spec.bTail, tailSeconds = tailS, holdSeconds = holdS,
                    playSeconds = playS, duration = playS + holdS + tailS + 0.1f,
                    fadeIn = stage == 0 ? 0.05f : 0.03f, fadeOut = 0.14f,
                };
                // Step 0 blends in more slowly (0.1 and fade 0.05) than later steps (0.05 and
                // 0.03).
                visual.PlayGesture( gest, stage == 0 ? 0.1f : 0.05f );
            }
            // Runs wherever the state enters, from the shared origin, yaw and target, timed to
            // hitAge.
            SandStrike.Spawn( spec, characterBody, origin, yaw, target, hitAge, stage );
            // Voice key is Atk1 for step 0, Atk3 for step 3 and Atk2 otherwise.
            PrimaryVoice.Swing( characterBody, stage, 3,
                stage == 3 ? "Atk3" : stage == 0 ? "Atk1" : "Atk2", 0.6f );
        }

        /// <summary>
        /// Scores each nearby hurt box by offset from the aim line over distance along it, plus a
        /// small distance term, and keeps the lowest. A candidate must be at least 1 unit ahead,
        /// within MaxRange of the core, inside the padded cone and visible from the core or the aim
        /// origin. Offset 1 at 10 along and 10 away scores 0.1 + 0.02 = 0.12.
        /// </summary>
        public static Vector3 Acquire( CharacterBody b, Ray aim, out RoR2.HurtBox best )
        {
            best = null;
            float bestScore = float.MaxValue;
            Vector3 from = b.corePosition;
            float tanHalf = Mathf.Tan( ConeDeg * Mathf.Deg2Rad );
            Vector3 bestPoint = Vector3.zero;
            foreach ( var hb in Combat.Around( b, from, MaxRange + 2f, false ) )
            {
                var c = hb.collider ? hb.collider.bounds.center : hb.transform.position;
                Vector3 rel = c - aim.origin;
                float along = Vector3.Dot( rel, aim.direction );
                // Drops anything behind or right at the aim origin, which also keeps the score's
                // division away from tiny values.
                if ( along < 1f ) continue;
                float off = ( rel - aim.direction * along ).magnitude;
                if ( ( c - from ).magnitude > MaxRange ) continue;
                if ( off > ConePad + along * tanHalf ) continue;
                if ( !Combat.Visible( from, c ) && !Combat.Visible( aim.origin, c ) )
                    continue;
                // The distance term only breaks near ties, adding 0.032 even at 16 units.
                float score = off / along + ( c - from ).magnitude * 0.002f;
                if ( score < bestScore ) { bestScore = score; best = hb; bestPoint = c; }
            }
            if ( best ) return bestPoint;
            //  A ground hit within range is where the strike is placed, never the
            //  camera's clip plane.
            if ( Combat.AimHit( aim, b, MaxRange + 20f, out var groundHit, false )
                 && ( groundHit.point - from ).magnitude <= MaxRange )
                return groundHit.point + groundHit.normal * 0.2f;
            // With nothing found, the point lies DefaultRange past the body's projection onto the
            // aim ray, so a camera 4 units behind still yields 11 units ahead of the body.
            return aim.origin + aim.direction * ( Vector3.Dot( from - aim.origin, aim.direction ) + DefaultRange );
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Falls faster than AirHold are held at it only while a swing begun in the air stays
            // airborne; rising and slower falls are left alone.
            if ( isAuthority && air && characterMotor && !characterMotor.isGrounded
                 && characterMotor.velocity.y < AirHold )
            {
                var v = characterMotor.velocity;
                v.y = AirHold;
                characterMotor.velocity = v;
            }
            // fired is set on every machine but Strike runs only on the server. The authority's
            // gate opens at the chain time plus 1.5 fixed steps: enter 5, duration 1.2 gives 6.032
            // + 0.03 at 50 Hz.
            if ( !fired && fixedAge >= hitAge )
            {
                fired = true;
                if ( NetworkServer.active ) Strike();
                if ( isAuthority )
                    M1Gate.Set( characterBody, enterFixed + duration * ChainAt + Time.fixedDeltaTime * 1.5f );
            }
            // Presses count only after BufferFrom of the duration.
            if ( isAuthority && click.Queue( inputBank.skill1, fixedAge > duration * BufferFrom ) )
                queued = true;

            if ( isAuthority && fired )
            {
                //  Sprint meets a swing by ending it. The cancel is checked every fixed
                //  frame after the strike, so it is never waiting on the chain's schedule.
                if ( characterBody.isSprinting )
                {
                    // lastEnd is set to when the swing would have ended, so the 0.8 second window
                    // runs from there and the next press continues the chain.
                    lastEnd = Time.time + Mathf.Max( 0f, duration - fixedAge );
                    nextStage = ( stage + 1 ) % Specs.Length;
                    Combat.Trace?.Invoke( "M1_CUT stage=" + ( stage + 1 ) + " by=sprint t=" + fixedAge.ToString( "0.000" ) );
                    outer.SetNextStateToMain();
                    return;
                }
                //  A suspension entered on the body machine since this swing began ends it.
                if ( bodyEsm && bodyEsm.state is DesertSuspension && bodyEsm.state != bodyAtEnter )
                {
                    Combat.Trace?.Invoke( "M1_CUT stage=" + ( stage + 1 )
                        + " by=suspension t=" + fixedAge.ToString( "0.000" ) );
                    outer.SetNextStateToMain();
                    return;
                }
                //  Moving after the strike lifts the combo slow, but not while the next
                //  press is queued.
                if ( !queued && !slowLifted && inputBank.moveVector.sqrMagnitude > 0.04f )
                {
                    slowLifted = true;
                    ComboSlow.Set( characterBody, 0f );
                    Combat.Trace?.Invoke( "M1_FREE stage=" + ( stage + 1 ) + " by=move t=" + fixedAge.ToString( "0.000" ) );
                }
            }

            // Ends at duration, or early at ChainAt once the strike has happened and a press is
            // queued.
            if ( isAuthority && ( fixedAge >= duration || ( queued && fired && fixedAge >= duration * ChainAt ) ) )
            {
                lastEnd = Time.time;
                nextStage = ( stage + 1 ) % Specs.Length;
                // The next state takes its stage from nextStage in OnEnter, since lastEnd was just
                // set to now.
                if ( queued ) outer.SetNextState( new DesertHands { chained = true } );
                else outer.SetNextStateToMain();
            }
        }

        void Strike()
        {
            var b = characterBody;
            // One coefficient per step and a single crit roll shared by every victim.
            float coef = stage == 0 ? Tuning.M1Hit1.Value : stage == 1 ? Tuning.M1Hit2.Value
                : stage == 2 ? Tuning.M1Hit3.Value : Tuning.M1Hit4.Value;
            bool crit = b.RollCrit();
            var hits = Combat.Around( b, target, spec.radius, false );
            // The lock-on joins the hits if alive, not already present by health component, and
            // within 1.8 times the radius of the target.
            if ( lockOn && lockOn.healthComponent && lockOn.healthComponent.alive
                 && !hits.Exists( x => x.healthComponent == lockOn.healthComponent )
                 && ( Combat.Point( lockOn, target ) - target ).magnitude < spec.radius * 1.8f )
                hits.Add( lockOn );
            int struck = 0;
            Combat.Source = "M1." + ( stage + 1 );
            foreach ( var hb in hits )
            {
                var p = Combat.Point( hb, target );
                // Flat push away from the origin; a victim standing on it is pushed along the
                // facing yaw instead.
                var dir = p - origin; dir.y = 0f;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized
                    : Quaternion.Euler( 0f, yaw, 0f ) * Vector3.forward;
                //  A launch only from the ground.
                var cb = hb.healthComponent.body;
                // Flying, motorless or airborne bodies get no force; grounded ones get a short
                // upward tilt, and a null body also gets the force.
                var force = cb && ( cb.isFlying || !cb.characterMotor || !cb.characterMotor.isGrounded )
                    ? Vector3.zero : ( dir + Vector3.up * ( spec.heavy ? 0.4f : 0.15f ) ).normalized
                        * ( spec.heavy ? 1200f : 250f );
                // Only hits that Combat.Deal reports as landed count and get Sanded.
                if ( Combat.Deal( b, hb, p, coef, Tuning.M1Proc.Value, crit, force,
                    spec.heavy ? DamageType.Stun1s : 0, null, 0, DamageSource.Primary ) )
                {
                    struck++;
                    Sanded.Apply( hb.healthComponent.body );
                }
            }
            //  Stage, candidates and the lock together say why a strike found no victim.
            var lockName = lockOn && lockOn.healthComponent && lockOn.healthComponent.body
                ? lockOn.healthComponent.body.name : "none";
            Combat.Trace?.Invoke( "M1_HIT stage=" + ( stage + 1 ) + " victims=" + struck
                + " candidates=" + hits.Count + " lock=" + lockName
                + " dist=" + ( target - origin ).magnitude.ToString( "0.0" )
                + " air=" + air + " t=" + fixedAge.ToString( "0.000" ) );
            // Hit pause only when at least one victim was struck.
            if ( struck > 0 && gest != null ) gest.Pause( spec.heavy ? 0.07f : 0.04f );
        }

        public override void OnExit()
        {
            var visual = CharVisual.Find( characterBody );
            // Gesture and slow carry into a following DesertHands; any other next state ends both.
            if ( visual && gest != null && !( outer.nextState is DesertHands ) )
                visual.EndGesture( gest, 0.14f );
            if ( !( outer.nextState is DesertHands ) )
                ComboSlow.Set( characterBody, 0f );
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => fired ? InterruptPriority.Any : fixedAge < hitAge ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;

        public override void OnSerialize( NetworkWriter w )
        {
            base.OnSerialize( w );
            // Stage fits in a byte since it is 0 to 3; field order must match OnDeserialize, and
            // chained and lockOn are not sent.
            w.Write( (byte)stage );
            w.Write( origin ); w.Write( target ); w.Write( yaw ); w.Write( air );
        }

        public override void OnDeserialize( NetworkReader r )
        {
            base.OnDeserialize( r );
            stage = r.ReadByte();
            origin = r.ReadVector3(); target = r.ReadVector3(); yaw = r.ReadSingle(); air = r.ReadBoolean();
        }
    }

}
