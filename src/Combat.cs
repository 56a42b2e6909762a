/*
 * Server-side combat helpers for the mod's skills: they filter targets by team and friendly-fire
 * rules, turn overlap and ray queries into hurtboxes, and deliver damage. Capsule, sphere, box,
 * cone and forward-arc queries all reduce colliders to hurtboxes through Target. Blast and
 * SpreadDealer hand each victim to Deal, which builds the DamageInfo and fires on-hit events.
 * Capsule, Around and Box share one 512-collider buffer, so each query's results are used before
 * the next query runs. BlastSpread queues targets on a temporary object that deals a few hits per
 * physics step and then destroys itself. The file also holds sand colours and cached sand
 * materials, a hit-flash overlay, the death state, and a local ragdoll corpse built from the
 * visual's bones.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    /// <summary>
    /// Holds sand colours and two sand materials; each material is built on first access and reused
    /// after that.
    /// </summary>
    public static class SandPalette
    {
        public static readonly Color Light = new Color(0.93f, 0.83f, 0.64f);
        public static readonly Color Mid = new Color(0.80f, 0.67f, 0.48f);
        public static readonly Color Dark = new Color(0.56f, 0.44f, 0.30f);
        /// <summary>
        /// Recomputed on every read as the per-channel midpoint of Mid and Dark with alpha 1, so
        /// red is (0.80 + 0.56) * 0.5 = 0.68.
        /// </summary>
        public static Color Grain => new Color((Mid.r + Dark.r) * .5f, (Mid.g + Dark.g) * .5f, (Mid.b + Dark.b) * .5f, 1f);

        static Material softSand, flowSand;
        public static Material SoftSand
        {
            get
            {
                // Unity's bool conversion is false for an unassigned or destroyed material, so the
                // material is rebuilt if something destroyed it.
                if (!softSand)
                {
                    // Copies Rigs' cached material rather than sharing it, so Rigs.ApplySandTint,
                    // which retints only the cached entries, does not change this copy.
                    softSand = new Material(Rigs.Mat("Gaara_sandtile.png"));
                    if (softSand.HasProperty("_RampInfo")) softSand.SetFloat("_RampInfo", 1f);
                    // Made 8% brighter than SandTint at creation time, e.g. red 0.90 * 1.08 =
                    // 0.972; alpha stays at the Color default of 1.
                    softSand.color = new Color(Rigs.SandTint.r * 1.08f, Rigs.SandTint.g * 1.08f, Rigs.SandTint.b * 1.08f);
                }
                return softSand;
            }
        }

        public static Material FlowSand
        {
            get
            {
                if (!flowSand)
                {
                    // A copy of the flow-texture material; unlike SoftSand it keeps the colour Mat
                    // gave the cached material.
                    flowSand = new Material(Rigs.Mat("Gaara_sandflow.png") ?? Rigs.Mat("Gaara_sandtile.png"));
                    if (flowSand.HasProperty("_RampInfo")) flowSand.SetFloat("_RampInfo", 1f);
                }
                return flowSand;
            }
        }

        /// <summary>
        /// Light's colour with the caller's alpha.
        /// </summary>
        public static Color Dust(float a) => new Color(Light.r, Light.g, Light.b, a);
    }

    /// <summary>
    /// Plays a short fading overlay on a body's model, using a material that is loaded once and
    /// shared.
    /// </summary>
    public static class Flash
    {
        /// <summary>
        /// tried makes the load happen at most once, so a load that returns null is not retried and
        /// Hit then does nothing.
        /// </summary>
        static Material mat; static bool tried;
        public static void Hit(CharacterBody b, float dur)
        {
            try
            {
                // Walks body, model locator, model transform and CharacterModel in turn; any
                // missing link ends the call without an effect.
                var t = b && b.modelLocator ? b.modelLocator.modelTransform : null;
                var cm = t ? t.GetComponent<CharacterModel>() : null;
                if (!cm) return;
                if (!tried) { tried = true; mat = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matHuntressFlashBright"); }
                if (!mat) return;
                var o = RoR2.TemporaryOverlayManager.AddOverlay(t.gameObject);
                o.duration = dur;
                o.animateShaderAlpha = true;
                // Overlay alpha falls linearly from 0.4 at the start of the curve's 0 to 1 range
                // down to 0 at its end.
                o.alphaCurve = AnimationCurve.Linear(0f, 0.4f, 1f, 0f);
                o.destroyComponentOnEnd = true;
                o.originalMaterial = mat;
                o.AddToCharacterModel(cm);
            }
            catch (Exception e) { Combat.Trace?.Invoke("FLASH failed " + e.Message); }
        }

        // load the flash material ahead of the first hit
        public static void Warm()
        {
            // Shares the tried flag with Hit, so whichever of the two runs first makes the only
            // load attempt.
            if (!tried) { tried = true; mat = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matHuntressFlashBright"); }
        }
    }

    // shared combat utilities:
    public static class Combat
    {
        /// <summary>
        /// Source labels the damage trace lines written by Deal, and Trace is an optional logger.
        /// The shared buffer drops colliders beyond 512.
        /// </summary>
        public static string Source = ""; public static Action<string> Trace; static readonly Collider[] buffer = new Collider[512];
        /// <summary>
        /// Rejects a hurtbox whose health component is missing, dead or the attacker's own. It also
        /// rejects one whose team matches the attacker's, checked by both the body's team and the
        /// hurtbox's own teamIndex. Anything left goes to the friendly-fire manager.
        /// </summary>
        public static bool Target(HurtBox hurt, CharacterBody attacker)
        { // valid enemy:
            if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent || hurt.healthComponent == attacker.healthComponent) return false;
            // Uses the body's team component, falling back to the hurtbox's teamIndex when the
            // body or its team component is missing.
            var b = hurt.healthComponent.body; var t = b && b.teamComponent ? b.teamComponent.teamIndex : hurt.teamIndex;
            if (t == attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
        }

        // same rules for a body, eg swap targets:
        public static bool TargetBody(CharacterBody victim, CharacterBody attacker)
        {
            // Same checks for a whole body; a victim without a team component is compared as team
            // -1 before the friendly-fire check.
            if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive || !attacker.teamComponent) return false;
            if ((victim.teamComponent ? (int)victim.teamComponent.teamIndex : -1) == (int)attacker.teamComponent.teamIndex) return false;
            return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
        }

        /// <summary>
        /// True when no world-layer collider blocks the segment; triggers are ignored and entity
        /// colliders do not block.
        /// </summary>
        public static bool Visible(Vector3 a, Vector3 b) => !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Gives the hurtbox collider's nearest point to from, or the hurtbox position when it has
        /// no collider, or from itself when there is no hurtbox.
        /// </summary>
        public static Vector3 Point(HurtBox h, Vector3 from) => h && h.collider ? h.collider.ClosestPoint(from) : h ? h.transform.position : from;

        // direct hit: server only:
        public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc, bool crit, Vector3 force, DamageType type = 0, GameObject inflictor = null, DamageColorIndex color = 0, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Only the server deals damage, and only to a target Target accepts; otherwise nothing
            // happens and false is returned.
            if (!NetworkServer.active || !Target(hurt, attacker)) return false;
            // Base damage scales with attacker.damage, e.g. damage 12 and coefficient 2.5 give 30
            // before the game applies its own modifiers.
            var d = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = inflictor ? inflictor : attacker.gameObject,
                damage = attacker.damage * coefficient,
                crit = crit,
                position = position,
                force = force,
                procCoefficient = proc,
                damageType = new DamageTypeCombo(type, 0, damageSource),
                damageColorIndex = color
            };
            var h = hurt.healthComponent;
            // Combined health is read before the hit so the trace can report the actual loss.
            float before = h.combinedHealth;
            h.TakeDamage(d);
            // On-hit and on-hit-all events fire only when TakeDamage did not reject the damage.
            if (!d.rejected) { GlobalEventManager.instance?.OnHitEnemy(d, h.gameObject); GlobalEventManager.instance?.OnHitAll(d, h.gameObject); }
            if (Trace != null) Trace($"DAMAGE source={Source} slot={damageSource} victim={(h.body ? h.body.name : h.name)} team={(h.body && h.body.teamComponent ? h.body.teamComponent.teamIndex.ToString() : "?")} coef={coefficient:0.00} loss={before - h.combinedHealth:0.0} rejected={d.rejected}");
            // True only for an accepted hit, which Blast uses to count landed hits.
            return !d.rejected;
        }

        // victims the swept capsule touches this frame:
        public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude)
        {
            // Trigger colliders are included; c counts only victims newly added to into.
            int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide), c = 0;
            for (int i = 0; i < n; i++)
            {
                var hr = buffer[i].GetComponent<HurtBox>();
                // Target rejects a null or invalid hurtbox before exclude is read, so
                // hr.healthComponent is safe to use here.
                if (!Target(hr, attacker) || exclude.Contains(hr.healthComponent)) continue;
                // The linear scan keeps one hurtbox per health component in into, including
                // entries left by earlier calls that reuse the same list.
                bool dup = false; foreach (var x in into) if (x.healthComponent == hr.healthComponent) { dup = true; break; }
                if (!dup) { into.Add(hr); c++; }
            }
            return c;
        }

        // enemies near a point, nearest victim:
        public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true)
        {
            // Maps each victim to the one hurtbox whose closest point lies nearest origin.
            var nearest = new Dictionary<HealthComponent, HurtBox>();
            int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hr = buffer[i].GetComponent<HurtBox>(); if (!Target(hr, attacker)) continue;
                // Points within 0.5 units of origin (squared distance 0.25) skip the line-of-sight
                // test; others must be unblocked when sight is on.
                var p = buffer[i].ClosestPoint(origin); if (sight && (p - origin).sqrMagnitude > 0.25f && !Visible(origin, p)) continue;
                // A later hurtbox replaces the stored one only if it is strictly closer; on a tie
                // the first one found stays.
                if (nearest.TryGetValue(hr.healthComponent, out var old) && (Point(hr, origin) - origin).sqrMagnitude >= (Point(old, origin) - origin).sqrMagnitude) continue;
                nearest[hr.healthComponent] = hr;
            }
            var list = new List<HurtBox>(nearest.Values);
            // Sorted nearest first by the squared distance to each hurtbox's closest point.
            list.Sort((x, y) => { var dx = (Point(x, origin) - origin).sqrMagnitude; return dx.CompareTo((Point(y, origin) - origin).sqrMagnitude); });
            return list;
        }

        // knockback sphere, damage once per enemy:
        public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = 0, HashSet<HealthComponent> once = null, GameObject inflictor = null, float upward = .35f, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            // Crit is rolled once per blast, so every victim shares the same result.
            if (!NetworkServer.active || !attacker) return 0; bool crit = attacker.RollCrit(); int n = 0;
            foreach (var hr in Around(attacker, center, radius))
            {
                // once lets the caller carry victims across several blasts; HashSet.Add returns
                // false for a victim already present, which skips it.
                if (once != null && !once.Add(hr.healthComponent)) continue;
                // Knockback uses only the horizontal direction from center, or straight up when
                // the victim is within 0.1 units horizontally. With upward 0.35, a horizontal
                // (1,0,0) normalizes to about (0.94, 0.33, 0) times force.
                var pt = Point(hr, center); var dir = pt - center; dir.y = 0; dir = dir.sqrMagnitude < .01f ? Vector3.up : dir.normalized;
                if (Deal(attacker, hr, pt, coefficient, proc, crit, (dir + Vector3.up * upward).normalized * force, type, inflictor, 0, damageSource)) n++;
            } return n;
        }

        // deals a blast's damage a few targets per physics step
        public sealed class SpreadDealer : MonoBehaviour
        {
            /// <summary>
            /// Copied from BlastSpread's arguments; crit was rolled once there, so every deferred
            /// hit shares it.
            /// </summary>
            public CharacterBody attacker;
            public Vector3 center;
            public float coef, proc, force, upward;
            public DamageType type;
            public bool crit;
            public string source;
            public DamageSource damageSource;
            public readonly List<HurtBox> targets = new List<HurtBox>();
            /// <summary>
            /// Takes targets from the front of the list and deals at most PerStep hits per physics
            /// step. Entries that are dead, destroyed or without an attacker are dropped without
            /// counting toward the limit. For example, 15 live targets at PerStep 6 land as 6, 6
            /// and 3 over three steps.
            /// </summary>
            void FixedUpdate()
            {
                int done = 0;
                while (targets.Count > 0 && done < PerStep)
                {
                    var hr = targets[0]; targets.RemoveAt(0);
                    // Checked when the hit is delivered, because a queued target can die or be
                    // destroyed after the query.
                    if (!hr || !hr.healthComponent || !hr.healthComponent.alive || !attacker) continue;
                    done++;
                    var pt = Point(hr, center); var dir = pt - center; dir.y = 0; dir = dir.sqrMagnitude < .01f ? Vector3.up : dir.normalized;
                    // Sets the shared Source label right before each hit so Deal's trace names
                    // this blast, even if other code changed Source since it was queued.
                    Source = source;
                    Deal(attacker, hr, pt, coef, proc, crit, (dir + Vector3.up * upward).normalized * force, type, null, 0, damageSource);
                }
                // Destroys itself when the queue is empty or the attacker is gone; targets still
                // queued then take no damage.
                if (targets.Count == 0 || !attacker) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Read on every step by every SpreadDealer, so changing it also affects dealers already
        /// running.
        /// </summary>
        public static int PerStep = 6;
        /// <summary>
        /// Queries and sorts targets nearest first now, but delivers the damage over later physics
        /// steps through a new SpreadDealer. The return value is the number queued, not the number
        /// that land. A null source falls back to the current Source.
        /// </summary>
        public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force, DamageType type = 0, float upward = .35f, string source = null, DamageSource damageSource = DamageSource.NoneSpecified)
        {
            if (!NetworkServer.active || !attacker) return 0;
            var list = Around(attacker, center, radius); if (list.Count == 0) return 0;
            var go = new GameObject("GaaraBlastSpread"); var s = go.AddComponent<SpreadDealer>();
            s.attacker = attacker; s.center = center; s.coef = coefficient; s.proc = proc; s.force = force; s.type = type; s.upward = upward; s.crit = attacker.RollCrit(); s.source = source ?? Source; s.damageSource=damageSource;
            s.targets.AddRange(list); return list.Count;
        }

        /// <summary>
        /// Ray results buffer; hits beyond 32 are dropped.
        /// </summary>
        static readonly RaycastHit[] rayHits = new RaycastHit[32];

        // crosshair ray, skipping the owner:
        public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true)
        {
            // RaycastNonAlloc results are not ordered by distance, so the loop keeps the nearest
            // acceptable hit itself.
            best = default; float bestD = float.MaxValue;
            int mask = LayerIndex.world.mask | (entities ? LayerIndex.entityPrecise.mask : 0);
            int n = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = rayHits[i];
                if (h.distance >= bestD || !h.collider) continue;
                var hb = h.collider.GetComponent<HurtBox>();
                // A hurtbox must pass Target; any other collider is skipped only when it sits
                // inside the owner's hierarchy.
                if (hb ? !Target(hb, owner) : owner && h.collider.transform.IsChildOf(owner.gameObject.transform)) continue;
                best = h; bestD = h.distance;
            }
            // False when nothing acceptable was hit, leaving best at its default.
            return bestD < float.MaxValue;
        }

        // one hurtbox per victim in the box, bullseye preferred:
        public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into)
        {
            // into is cleared first, so unlike Capsule it holds only this query's victims.
            into.Clear();
            int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hr = buffer[i].GetComponent<HurtBox>(); if (!Target(hr, attacker)) continue;
                // The first hurtbox seen for a victim is kept unless a bullseye hurtbox appears,
                // which replaces it.
                if (!into.ContainsKey(hr.healthComponent) || hr.isBullseye) into[hr.healthComponent] = hr;
            }
            return into.Count;
        }

        /// <summary>
        /// Filters Around by angle, keeping hurtboxes whose closest point lies within halfAngle of
        /// dir, plus any closer than 2.5 units in any direction. For example, halfAngle 30 gives
        /// cos 0.866, so a target 45 degrees off axis (dot 0.707) is left out.
        /// </summary>
        public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight=false)
        {
            var into = new List<HurtBox>(); dir = dir.normalized; float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            foreach (var hr in Around(attacker, origin, range, sight))
            {
                var to = Point(hr, origin) - origin; float m = to.magnitude;
                if (m < 2.5f || Vector3.Dot(to / Mathf.Max(.01f, m), dir) >= cos) into.Add(hr);
            } return into;
        }

        // forward arc with height band:
        public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp)
        {
            // The forward direction is flattened to the horizontal plane, so the arc ignores aim
            // pitch.
            var into = new List<HurtBox>(); fwd.y = 0; fwd = fwd.normalized; float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // The search sphere is centred at the band's mid-height and just covers range
            // horizontally and half the band vertically. For example, range 6 with a band of 0 to
            // 2 gives a centre 1 up and a radius of sqrt(36 + 1), about 6.08.
            foreach (var hr in Around(attacker, origin + Vector3.up * ((minUp + maxUp) * .5f), Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * .25f), false))
            {
                // Height is measured from origin, not from the sphere centre, and is removed
                // before the distance and angle tests.
                var to = Point(hr, origin) - origin; float up = to.y; to.y = 0; float m = to.magnitude;
                if (up < minUp || up > maxUp || m > range) continue;
                // Within 2 units horizontally, any direction is accepted.
                if (m < 2f || Vector3.Dot(to / Mathf.Max(.01f, m), fwd) >= cos) into.Add(hr);
            } return into;
        }

        // floor point under a position:
        public static Vector3 Ground(Vector3 p, float down = 60) { return Physics.Raycast(p + Vector3.up * 3, Vector3.down, out var h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? h.point : p; }

        // can find floor:
        public static bool TryGround(Vector3 p, float down, out Vector3 g)
        {
            // The ray starts 1.5 units above p, so floor slightly above p is still found; on a
            // miss g is p and the result is false.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { g = h.point; return true; }
            g = p; return false;
        }

        // champions, bosses and bodies of mass 700 or more
        public static bool IsHeavy(CharacterBody b)
        {
            if (!b) return false;
            // Either mass source can qualify; a body with neither is heavy only through its
            // champion or boss flag.
            return b.isChampion || b.isBoss || (b.characterMotor && b.characterMotor.mass >= 700f) || (b.rigidbody && b.rigidbody.mass >= 700f);
        }

        /// <summary>
        /// Motor mass first, then rigidbody mass, else 100; b must not be null.
        /// </summary>
        public static float Mass(CharacterBody b) { return b.characterMotor ? b.characterMotor.mass : b.rigidbody ? b.rigidbody.mass : 100f; }
    }

    /// <summary>
    /// Death state that plays a voice line chosen by the shown skin and replaces the death
    /// animation with a local ragdoll made from the character's visual.
    /// </summary>
    public sealed class GaaraDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var v = CharVisual.Find(base.characterBody);
            // The kid voice plays only when a visual exists and its shown skin is a kid skin.
            Snd.Voice(base.characterBody, v && CharVisual.IsKid(v.ShownSkin) ? "DeathKid" : "Death", 3f);
            if (v)
            {
                // The ragdoll takes the remote-motion velocity when that component exists and
                // starts from rest otherwise; a failure is logged so the death state carries on.
                try { Ragdoll.Spawn(v, GaaraRemoteMotion.For(base.characterBody) ? GaaraRemoteMotion.For(base.characterBody).Velocity : Vector3.zero); }
                catch (Exception e) { Plugin.Log.LogWarning("GAARA_RAGDOLL " + e); }
            }
            else Plugin.Log.LogWarning("GAARA_RAGDOLL no visual");
        }

        /// <summary>
        /// Overridden empty, so no death animation plays and the ragdoll stands in for it.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1F) { }
    }

    // local ragdoll corpse:
    public static class Ragdoll
    {
        /// <summary>
        /// Live corpses in spawn order; Spawn keeps at most four.
        /// </summary>
        static readonly Queue<GameObject> corpses = new Queue<GameObject>();
        /// <summary>
        /// Each entry pairs a bone name with its parent bone's name. Parents come before their
        /// children, which the joint step relies on, and the empty parent makes the pelvis the root
        /// body.
        /// </summary>
        static readonly string[][] parts = { new[] { "pelvis", "" }, new[] { "spine1", "pelvis" }, new[] { "head", "spine1" }, new[] { "l upperarm", "spine1" }, new[] { "l forearm", "l upperarm" }, new[] { "r upperarm", "spine1" }, new[] { "r forearm", "r upperarm" }, new[] { "l thigh", "pelvis" }, new[] { "l calf", "l thigh" }, new[] { "r thigh", "pelvis" }, new[] { "r calf", "r thigh" } };

        // physical ragdoll:
        public static void Spawn(CharVisual v, Vector3 velocity)
        {
            // All eleven bones are looked up before anything changes, so one missing bone aborts
            // with the visual untouched.
            var bones = new Dictionary<string, Transform>();
            foreach (var pt in parts)
            {
                var b = v.Bone(pt[0]);
                if (!b) { Plugin.Log.LogWarning("GAARA_RAGDOLL missing bone " + pt[0]); return; }
                bones[pt[0]] = b;
            }
            var rig = v.Presentation;
            // Detaches the rig into world space while keeping its current pose, so it no longer
            // follows the body.
            rig.SetParent(null, true);
            if (v.Anim) v.Anim.Stop();
            // Stops the animation and disables the visual component so neither one overwrites the
            // physics pose.
            v.Dying = true; v.enabled = false;
            // bodies and joints:
            var bodies = new Dictionary<string, Rigidbody>();
            foreach (var pt in parts)
            {
                var bone = bones[pt[0]]; bone.gameObject.layer = LayerIndex.debris.intVal;
                // Pelvis and spine weigh 8, while head and limbs weigh 3.
                var rb = bone.gameObject.AddComponent<Rigidbody>(); rb.mass = pt[0] == "pelvis" || pt[0] == "spine1" ? 8f : 3f; rb.drag = 0.2f; rb.angularDrag = 0.8f;
                // Each part takes 60% of the death velocity plus 1.5 upward, e.g. velocity
                // (10,0,0) gives (6, 1.5, 0).
                rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;
                // child joint gives limb length and direction:
                Transform child = null; foreach (Transform c in bone) { if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; } }
                var col = bone.gameObject.AddComponent<CapsuleCollider>();
                // Capsule length is the distance to the chosen child bone, or 0.18 when there is
                // none. The radius is divided by the bone's x scale, clamped to at least 0.01, to
                // keep the world-space size under scaled bones.
                float len = child ? child.localPosition.magnitude : 0.18f; float s = Mathf.Max(.01f, bone.lossyScale.x);
                col.radius = (pt[0] == "pelvis" || pt[0] == "spine1" ? 0.13f : pt[0] == "head" ? 0.11f : 0.06f) / s;
                // Height is at least the diameter, the shortest a capsule can be.
                col.height = Mathf.Max(col.radius * 2f, len);
                var dir = child ? child.localPosition.normalized : Vector3.up;
                // The axis follows the child direction's largest component: 0 for x, 1 for y, 2
                // for z. For example, (0.2, 0.9, 0.1) gives 1, and ties fall through toward z.
                col.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2 : Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2;
                // Centred halfway to the child so the capsule spans the bone segment.
                col.center = dir * len * .5f;
                bodies[pt[0]] = rb;
                if (pt[1] != "")
                {
                    // Connects to the parent's rigidbody, which already exists because parents
                    // precede children in parts.
                    var cj = bone.gameObject.AddComponent<CharacterJoint>(); cj.connectedBody = bodies[pt[1]]; cj.enableProjection = true;
                    // twist and swing limits:
                    var low = cj.lowTwistLimit; low.limit = -30; cj.lowTwistLimit = low;
                    var hi = cj.highTwistLimit; hi.limit = 30; cj.highTwistLimit = hi;
                    var sw = cj.swing1Limit; sw.limit = 45; cj.swing1Limit = sw;
                }
            }
            // no collision with living bodies:
            foreach (var c in rig.GetComponentsInChildren<Collider>()) foreach (var body in CharacterBody.readOnlyInstancesList)
                { if (!body) continue; foreach (var cc in body.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(c, cc); }
            // Keeps only the four newest corpses, destroying older ones, and each corpse is also
            // destroyed after 14 seconds.
            corpses.Enqueue(rig.gameObject);
            while (corpses.Count > 4) { var old = corpses.Dequeue(); if (old) UnityEngine.Object.Destroy(old); }
            UnityEngine.Object.Destroy(rig.gameObject, 14f);
            Plugin.Log.LogInfo("GAARA_RAGDOLL spawned");
        }
    }
}
