/*
 * Starts the sand-wave skill: it fixes a flat aim direction and a ground point, turns the caster
 * to face that direction, plays the cast clip and the sand stream, and asks the server for the
 * wave. Only the authority computes dir and origin. The serialize pair carries them to the other
 * copies of this state. FixedUpdate keeps the caster facing dir and, on the authority, returns to
 * the main state after Duration. OnExit closes the cast action if one was prepared.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    // Casts the sand wave: picks the ground in front of the caster, plays the cast animation,
    // streams sand from the gourd and spawns the server-side wave actor.
    public sealed class QuicksandWaterfall : BaseSkillState
    {
        public Vector3 origin;
        public Vector3 dir;
        private const float Duration = 0.95f;
        public const float HighSearch = 250f;
        private static readonly RaycastHit[] highHits = new RaycastHit[32];
        private ActionPlay act;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                // Only the authority samples aim and ground; other copies of this state depend on
                // the values OnDeserialize reads, so both fields must stay in the serialized pair.
                dir = Aim.Flat(GetAimRay().direction);
                Vector3 foot = characterBody.footPosition;
                // The short probe starts 1 unit above the feet and reaches 60; the long HighGround
                // search runs only when that finds nothing.
                origin = Combat.TryGround(foot + Vector3.up, 60f, out Vector3 ground) ? ground : HighGround(foot);
            }
            if (characterDirection) characterDirection.forward = dir;

            CharVisual vis = CharVisual.Find(characterBody);
            bool flying = GaaraFlight.IsFlying(characterBody);
            if (vis && vis.Anim && vis.Anim["spl3_s"])
            {
                act = new ActionPlay { clip = "spl3_s", startF = 0f, endF = 26f, duration = Duration };
                // The clip plays only while flying or grounded, so a falling caster skips it, but
                // act is still kept and handed to EndAction in OnExit.
                if (flying || (characterMotor && characterMotor.isGrounded))
                    vis.PlayAction(act);
            }
            if (vis && vis.GourdMouth)
                SandVfx.Stream(vis.GourdMouth, origin + dir * 6f, 0.35f, 1.6f);
            Snd.Voice(characterBody, "Tsunami", 2.5f, false, -1, false);
            // The wave is its own networked object, created on the server only, and it keeps
            // running after this state ends.
            if (NetworkServer.active)
                WaveActor.Spawn(characterBody, origin, dir);
        }

        // no ground right below: search far down and prefer the nearest walkable surface
        private static Vector3 HighGround(Vector3 from)
        {
            // The ray starts 2.5 units above the point and reaches 250 down against world
            // geometry, ignoring triggers and keeping at most 32 hits in the shared buffer.
            int count = Physics.RaycastNonAlloc(from + Vector3.up * 2.5f, Vector3.down, highHits, HighSearch, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            int nearest = -1;
            int nearestFlat = -1;
            for (int i = 0; i < count; i++)
            {
                if (nearest < 0 || highHits[i].distance < highHits[nearest].distance)
                    nearest = i;
                // A normal with y of at least 0.5 is a slope of 60 degrees or less, and the
                // closest such hit wins over any closer steeper one.
                if (highHits[i].normal.y >= 0.5f && (nearestFlat < 0 || highHits[i].distance < highHits[nearestFlat].distance))
                    nearestFlat = i;
            }
            int pick = nearestFlat >= 0 ? nearestFlat : nearest;
            // With no hit at all, the given point comes back unchanged, so the wave starts at the
            // caster's feet.
            if (pick < 0) return from;
            return highHits[pick].point;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterDirection) characterDirection.forward = dir;
            // Only the authority ends the state, once fixedAge reaches 0.95 s.
            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            CharVisual vis = CharVisual.Find(characterBody);
            if (vis && act != null) vis.EndAction(act);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match OnDeserialize: origin first, then dir.
            writer.Write(origin);
            writer.Write(dir);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            origin = reader.ReadVector3();
            dir = reader.ReadVector3();
        }
    }
}
