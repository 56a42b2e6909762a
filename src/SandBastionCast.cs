using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod {
    // True Sand Bastion: one key raises a wall ahead at the targeted distance; pressing the key again
    // while your own wall stands collapses it. The network-synced actor lives in BastionActor.cs; this
    // state just plays the cast and picks the mode.
    public sealed class SandBastionCast : BaseSkillState {
        /// <summary>
        /// Both are filled on the authority and reach other peers through OnSerialize.
        /// </summary>
        public Vector3 point, facing; // raise: where to stand it; collapse: the wall's own center/heading
        public byte mode; // 0 raise, 1 collapse
        public static float MinDist = 16f;

        float duration; ActionPlay act;

        public override void OnEnter() {
            base.OnEnter();
            // Your own bastion is already up → this press collapses it.
            BastionActor mine = null;
            // Walls already ending or collapsing don't count, so pressing during a crumble raises
            // a new wall.
            foreach (var a in BastionActor.Active) if (a && a.owner == gameObject && !a.Ending) mine = a;
            if (isAuthority) {
                if (mine) {
                    // Spawn stores rot as LookRotation(-facing), so negating its forward gives
                    // back the original heading.
                    mode = 1; point = mine.center; facing = -(mine.rot * Vector3.forward);
                } else {
                    mode = 0;
                    var ray = GetAimRay();
                    // The ray reaches 30 past the range. A miss falls back to full range along the
                    // aim.
                    point = Combat.AimHit(ray, characterBody, Tuning.BastionRange.Value + 30f, out RaycastHit hit, false)
                        ? hit.point : ray.origin + ray.direction * Tuning.BastionRange.Value;
                    Vector3 to = point - characterBody.footPosition; to.y = 0f;
                    // Aiming straight down at your own feet leaves no horizontal vector, so the
                    // aim direction stands in.
                    if (to.sqrMagnitude < 0.01f) to = Aim.Flat(ray.direction);
                    // The wall's nearest face always sits at least MinDist away from the
                    // caster, even point-blank (scaled to the wall's current thickness).
                    float dist = Mathf.Clamp(to.magnitude,
                        MinDist + BastionActor.ThickFor(Tuning.BastionHeight.Value) * 0.5f, Tuning.BastionRange.Value);
                    // This keeps the aimed point's height above the feet; Spawn then grounds it.
                    point = characterBody.footPosition + to.normalized * dist + Vector3.up * (point.y - characterBody.footPosition.y);
                    facing = Aim.Flat(to);
                }
            }
            if (characterDirection) characterDirection.forward = facing;

            var v = CharVisual.Find(characterBody);
            // The action clip plays only when grounded and not flying, but OnExit still ends it.
            bool canAct = !GaaraFlight.IsFlying(characterBody) && characterMotor && characterMotor.isGrounded;
            if (mode == 0) {
                // Raise: plant the rampart and it rises out of the ground.
                duration = 0.35f;
                if (v && v.Anim && v.Anim["skl2_s"]) { act = new ActionPlay { clip = "skl2_s", startF = 8f, endF = 24f, duration = duration }; if (canAct) v.PlayAction(act); }
                if (v && v.GourdMouth) {
                    var src = v.GourdMouth; var tgt = Combat.Ground(point + Vector3.up * 3f, 30f);
                    SandVfx.Stream(src, tgt, 0.3f, 1.2f);
                    SandTube.Make(SandTube.Arc(() => src ? src.position : tgt, () => tgt, 4f), 0.30f, 0.16f, 0f, 0.60f, 0.05f, 0.20f);
                }
                // Server only; clients get the wall through the networked actor.
                if (NetworkServer.active) BastionActor.Spawn(characterBody, point, facing);
                Snd.Voice(characterBody, "Bastion", 2.5f, true);
            } else {
                // Collapse: the synced actor starts crumbling; damage lands mid-crumble.
                duration = 0.45f;
                if (v && v.Anim && v.Anim["skl1_s"]) { act = new ActionPlay { clip = "skl1_s", startF = 14f, endF = 33f, duration = duration }; if (canAct) v.PlayAction(act); }
                if (NetworkServer.active && mine) mine.Collapse();
            }
            Combat.Trace?.Invoke($"BASTION_CAST mode={(mode == 0 ? "raise" : "collapse")} t={Time.time.ToString("0.000")}");
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the authority leaves the state, after 0.35 s for a raise or 0.45 s for a
            // collapse.
            if (!isAuthority || fixedAge < duration) return;
            outer.SetNextStateToMain();
        }

        public override void OnExit() {
            var v = CharVisual.Find(characterBody);
            if (v && act != null) v.EndAction(act);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        /// <summary>
        /// The write order must match OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(mode); w.Write(point); w.Write(facing); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); mode = r.ReadByte(); point = r.ReadVector3(); facing = r.ReadVector3(); }
    }
}
