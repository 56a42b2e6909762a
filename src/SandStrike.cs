using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GaaraMod
{
    /// One sand strike: an animated arm of sand thrown from the origin at a target.
    public sealed class SandStrike : MonoBehaviour
    {
        public static int Spawned, Alive;
        /// <summary>
        /// Indexed by stage, clamped to the last entry, so every stage from 2 on uses 180. An angle
        /// within 0.1 of zero leaves the placement unrotated.
        /// </summary>
        public static float[] SideDeg = { 38f, -38f, 180f, 180f };
        public static float CamFadeNear = 3f, CamFadeFar = 4.5f, CoverAlpha = 0.30f;
        public static float MinScale = 0.75f, MaxScale = 2.6f;
        public static float FormMax = 0.42f, Hold = 0.40f, HeavyHold = 0.62f, Dissolve = 0.44f;
        public static string LastInfo = "";
        private static int fadeId = Shader.PropertyToID("_Fade");

        // Stages below this pull the root towards the target; later stages keep it at the origin.
        public static int ReachStages = 2;
        /// <summary>
        /// Only the newest strike per owner is kept. A new spawn hurries the previous one, if it
        /// still exists.
        /// </summary>
        private static readonly Dictionary<CharacterBody, SandStrike> lastByOwner = new Dictionary<CharacterBody, SandStrike>();
        public static float HurryT = 0.12f;
        private DesertHands.Spec spec;
        private readonly List<Part> parts = new List<Part>();
        private Transform pivot;
        private float t0, hitAge, scale, ts = 1f, formStart;
        private Vector3 target;
        private bool hit, crumbled;
        private CharacterBody owner;
        private float retractFrom = -1f, hurryAge = -1f;
        private float fadeK = 1f;

        public static void Spawn(DesertHands.Spec spec, CharacterBody owner,
            Vector3 origin, float yaw, Vector3 target, float hitAge, int stage)
        {
            try
            {
                if (owner && lastByOwner.TryGetValue(owner, out var prev) && prev)
                    prev.Hurry();
                var o = new GameObject("GaaraSandStrike");
                var s = o.AddComponent<SandStrike>();
                if (owner) lastByOwner[owner] = s;
                s.spec = spec;
                s.owner = owner;
                s.target = target;
                s.hitAge = hitAge;
                s.t0 = Time.time;
                s.origin = origin;
                s.yaw = yaw;
                s.stage = stage;
                s.target0 = target;

                s.pivot = new GameObject("pivot").transform;
                s.pivot.SetParent(o.transform, false);
                // Must run after the pivot exists. It also sets scale, which the sand tube width
                // below reads.
                s.Place(target, out var dy, out var tp, out var cp, out var t, out var shift);
                // lock onto the enemy at the aim point
                s.Lock(owner);

                for (var i = 0; i < spec.inst.Length; i++)
                {
                    var rig = Rigs.InstantiateModel(spec.model, s.pivot);
                    var anim = rig.GetComponent<Animation>();
                    var clip = anim ? anim.GetClip(spec.sand + "_" + spec.inst[i]) : null;
                    // A part whose clip is missing is dropped. spec.emerge is indexed in step with
                    // spec.inst, so it must be at least as long.
                    if (!clip) { Plugin.Log.LogWarning("GAARA_SAND missing clip " + spec.sand + "_" + spec.inst[i]); UnityEngine.Object.Destroy(rig); continue; }
                    // The clip is sampled by hand each frame, so the component must not play it.
                    anim.enabled = false;
                    rig.SetActive(false); // hidden until it emerges
                    s.parts.Add(new Part { rig = rig, clip = clip, emerge = spec.emerge[i],
                        bones = rig.GetComponentsInChildren<Transform>(true),
                        rends = rig.GetComponentsInChildren<Renderer>(true) });
                }
                // time scale relative to the authored wind-up
                s.ts = Mathf.Clamp(hitAge / Mathf.Max(0.01f, spec.pre), 0.45f, 1.2f);
                // the strike forms over a short window ending at the hit
                s.formStart = hitAge - Mathf.Clamp(hitAge * 0.9f, 0.1f, FormMax * Mathf.Min(1f, s.ts));
                s.mpb = new MaterialPropertyBlock();
                Spawned++;
                Alive++;

                // a sand stream from the gourd mouth to the base of the arm
                var cv = CharVisual.Find(owner);
                if (cv && cv.GourdMouth)
                {
                    var gm = cv.GourdMouth;
                    var basePt = s.pivot.TransformPoint(new Vector3(0f, 0.3f, Mathf.Min(2.5f, spec.contact.z * 0.4f)));
                    var pv = s.pivot;
                    // The end points are re-read each frame, so the tube follows the pivot when
                    // Track re-places it. basePt stands in once either transform is gone.
                    SandTube.Make(SandTube.Arc(() => gm ? gm.position : basePt,
                            () => pv ? pv.TransformPoint(new Vector3(0f, 0.3f, Mathf.Min(2.5f, spec.contact.z * 0.4f))) : basePt,
                            0.5f + 0.1f * Vector3.Distance(gm.position, basePt)),
                        Mathf.Max(0.09f, s.formStart + 0.07f),
                        0.09f * Mathf.Clamp(s.scale, 0.9f, 1.5f), 0f, 0.6f);
                }
                if (owner) Snd.Sfx(spec.sfxForm, owner.gameObject);
                // The stage is shown 1-based.
                LastInfo = "stage=" + (stage + 1) + " scale=" + s.scale.ToString("0.00") +
                    " dy=" + (dy * Mathf.Rad2Deg).ToString("0") + " dp=" + ((tp - cp) * Mathf.Rad2Deg).ToString("0")
                    + " dist=" + t.magnitude.ToString("0.0")
                    + " shift=" + shift.ToString("0.0");
                Combat.Trace?.Invoke("SANDSTRIKE " + LastInfo);
            }
            catch (Exception e) { Plugin.Log.LogWarning("GAARA_SANDSTRIKE " + e); }
        }

        private Vector3 target0;
        private void Place(Vector3 tgt, out float dy, out float tp, out float cp,
                            out Vector3 t, out float shift)
        {
            var q0 = Quaternion.Euler(0f, yaw, 0f);
            var c0 = spec.contact;
            shift = 0f;
            // the early stages pull the root along the aim line to within the arm's
            // reach; later stages keep it at the origin
            var root = stage < ReachStages ? ReachRoot(origin,
                    tgt, c0.magnitude * MaxScale, out shift) : origin;
            // This is the target in the yaw frame. dy and tp - cp turn the authored contact point
            // onto it.
            t = Quaternion.Inverse(q0) * (tgt - root);
            dy = Mathf.Atan2(t.x, t.z) - Mathf.Atan2(c0.x, c0.z);
            tp = Mathf.Atan2(t.y, new Vector2(t.x, t.z).magnitude);
            cp = Mathf.Atan2(c0.y, new Vector2(c0.x, c0.z).magnitude);
            var q = Quaternion.AngleAxis(dy * Mathf.Rad2Deg, Vector3.up) *
                    Quaternion.AngleAxis(-(tp - cp) * Mathf.Rad2Deg, Vector3.right);
            // Example: a contact 4 away and a target 6 away give 1.5. A target 12 away clamps to
            // 2.6 and falls short, which is why the reach stages use contact length × MaxScale.
            scale = Mathf.Clamp(t.magnitude / Mathf.Max(0.1f, c0.magnitude), MinScale, MaxScale);
            pivot.position = root;
            pivot.rotation = q0 * q;
            pivot.localScale = Vector3.one * scale;
            // each repetition arrives from its own side around the target
            var side = SideDeg[Mathf.Clamp(stage, 0, SideDeg.Length - 1)];
            if (Mathf.Abs(side) > 0.1f)
            {
                var r = Quaternion.AngleAxis(side, Vector3.up);
                // Rotating about the target keeps the contact on it while the arm comes from
                // another side.
                pivot.position = tgt + r * (pivot.position - tgt);
                pivot.rotation = r * pivot.rotation;
            }
        }

        // the enemy nearest the aim point at spawn - the strike follows it while it stays close
        private HurtBox trackHb;
        private Vector3 trackOff;
        private float trackR;

        // Lock to the living enemy whose hurtbox is closest to the aim point.
        private void Lock(CharacterBody owner)
        {
            if (!owner) return;
            const float R = 1.5f;
            // Candidates come from a 1.5 radius, but only a closest point under 0.35 from the aim
            // point is accepted.
            float best = 0.35f;
            foreach (var h in Combat.Around(owner, target0, R, false))
            {
                if (!h || !h.healthComponent || !h.healthComponent.alive) continue;
                var d = (Combat.Point(h, target0) - target0).magnitude;
                if (d >= best) continue;
                best = d;
                trackHb = h;
            }
            if (!trackHb) return;
            // Keeps the aim point's offset from the enemy centre, so the same spot on it is
            // struck.
            trackOff = target0 - Centre(trackHb);
            // once the enemy is this far from the aim point, tracking stops
            trackR = spec.radius * 1.8f;
        }

        // Centre of the hurtbox's collider bounds, or its transform when it has no collider.
        private static Vector3 Centre(HurtBox h)
        {
            if (!h.collider) return h.transform.position;
            return h.collider.bounds.center;
        }

        private void Track()
        {
            if (!trackHb || !trackHb.healthComponent || !trackHb.healthComponent.alive) return;
            Vector3 cur;
            // Distance is measured from the spawn aim point, not the followed one.
            if ((Combat.Point(trackHb, target0) - target0).magnitude >= trackR) return;
            cur = Centre(trackHb) + trackOff;
            // Moves under 1 cm skip the re-placement.
            if ((cur - target).sqrMagnitude < 0.0001f) return;
            target = cur;
            Place(target, out _, out _, out _, out _, out _);
        }

        /// <summary>
        /// Where the arm root goes for a stage that reaches. While the target is within
        /// reach the root stays at the origin. Otherwise it moves along the flat line
        /// towards the target so the target sits just inside the reach, snaps to the
        /// ground below, and is finally pulled in so the target is never out of reach.
        /// </summary>
        public static Vector3 ReachRoot(Vector3 origin, Vector3 target, float reach, out float shift)
        {
            shift = 0f;
            var to = target - origin;
            if (to.magnitude <= reach) return origin;
            // keep a hair inside the reach
            reach *= 0.99f;
            var flat = new Vector3(to.x, 0f, to.z);
            var f = flat.magnitude;
            var vert = to.y;
            // only move horizontally when the height difference is within reach
            var root = origin;
            if (f > 0.01f && Mathf.Abs(vert) < reach)
                root = origin + flat / f * Mathf.Clamp(
                    f - Mathf.Sqrt(reach * reach - vert * vert), 0f, f);
            // snap the root onto the ground beneath it
            if (Physics.Raycast(root + Vector3.up * 1.5f, Vector3.down, out var gh, 3f,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                root.y = gh.point.y;
            var rest = target - root;
            // Snapping can push the target out of reach. This pull-in may lift the root off the
            // ground again.
            if (rest.magnitude > reach) root = target - rest.normalized * reach;
            shift = (root - origin).magnitude;
            return root;
        }

        /// <summary>
        /// 999 when there are no parts.
        /// </summary>
        private float First { get { var t = 999f; foreach (var p in parts) t = Mathf.Min(t, p.emerge); return t; } }

        /// <summary>
        /// Returns a clip frame. Callers divide by 30 to get seconds.
        /// </summary>
        private float Frame(float age)
        {
            if (age < hitAge)
            {
                // Before the hit the clip is driven by the throw's progress: an
                // optional short wind-up, then an eased run to the hit frame.
                var progress = Mathf.Clamp01((age - formStart) / Mathf.Max(0.01f, hitAge - formStart));
                var lead = First - 0.5f;
                var wind = spec.wind > 0f ? 0.3f : 0f;   // share of the throw spent leaning back
                if (progress < wind)
                    return lead - spec.wind * Mathf.Sin(progress / wind * Mathf.PI * 0.5f);
                var p = (progress - wind) / Mathf.Max(0.01f, 1f - wind);
                return Mathf.Lerp(lead - spec.wind, spec.sHit, Mathf.Pow(p, spec.ease));
            }
            var since = age - hitAge;
            // recoil on the hit, then a follow through the tail after it
            if (since < 0.05f)
                return spec.sHit - spec.recoil * Mathf.Sin(since / 0.05f * Mathf.PI * 0.5f);
            // The tail covers sFollow + recoil frames at about followRate × 30 frames per second.
            // Example: followRate 1 over 6 frames takes 0.2 s.
            var tail = Mathf.Clamp01((since - 0.05f) * 30f * spec.followRate / Mathf.Max(0.5f, spec.sFollow + spec.recoil));
            tail = 1f - (1f - tail) * (1f - tail);
            return Mathf.Lerp(spec.sHit - spec.recoil, spec.sHit + spec.sFollow, tail);
        }

        /// Called when the owner casts again: the hold is cut short and the
        /// strike retracts quickly.
        public void Hurry()
        {
            // Only the first call counts.
            if (hurryAge < 0f) hurryAge = Time.time - t0;
        }

        /// <summary>
        /// A hurry never starts the dissolve before the hit, nor later than normal. Example: hitAge
        /// 0.4 and hold 0.4 end at 0.8. A hurry at 0.2 ends at 0.4; a hurry at 0.6 ends at 0.6.
        /// </summary>
        private float DissolveAt => hurryAge >= 0f
            ? Mathf.Min(hitAge + (spec.heavy ? HeavyHold : Hold) * Mathf.Min(1f, ts), Mathf.Max(hitAge, hurryAge))
            : hitAge + (spec.heavy ? HeavyHold : Hold) * Mathf.Min(1f, ts);

        /// <summary>
        /// Example: ts 0.45 gives 0.6 × 0.44 ≈ 0.26 s.
        /// </summary>
        private float DissolveDur => hurryAge >= 0f ? HurryT : Dissolve * Mathf.Min(1f, Mathf.Max(0.6f, ts));

        private void LateUpdate()
        {
            if (!hit) Track();
            var t = Time.time - t0;
            // hidden while it is being placed and scaled, then revealed
            if (t < formStart) return;
            var frame = Frame(t);
            var dissolve = DissolveAt;
            if (t >= dissolve)
            {
                var rd = Mathf.Clamp01((t - dissolve) / DissolveDur);
                if (retractFrom < 0f) retractFrom = frame; // pick up from wherever the strike is
                // First − 1.5 lies below every part's show threshold of emerge − 1.2, so the arm
                // winds fully back.
                frame = Mathf.Lerp(retractFrom, First - 1.5f, Mathf.Pow(rd, 1.4f));
            }
            foreach (var p in parts)
            {
                // A part not shown before the dissolve never appears.
                if (!p.shown && frame >= p.emerge - 1.2f && t < dissolve)
                {
                    p.shown = true;
                    p.rig.SetActive(true);
                    // Posed before reading bone positions, so the effects spawn where the part
                    // actually is.
                    p.clip.SampleAnimation(p.rig, Mathf.Max(0f, frame) / 30f);
                    var rp = p.bones.Length > 1 ? p.bones[1].position : p.rig.transform.position;
                    Grains.Converge(rp, 1.1f * Mathf.Clamp(scale, 0.8f, 1.6f), 16, .16f);
                    SandVfx.Puff(rp, Mathf.Clamp(scale, 0.8f, 1.8f) * 0.6f, Vector3.up, 0, 5);
                }
                if (!p.shown) continue;
                p.clip.SampleAnimation(p.rig, Mathf.Max(0f, frame) / 30f);
                // Build-in runs over 3.2 frames, starting 1.2 frames before the part's emerge
                // frame.
                var e = Mathf.Clamp01((frame - p.emerge + 1.2f) / 3.2f);
                e = e * e * (3f - 2f * e); // smoothstep
                p.buildIn = e;
                p.rig.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, e);
                // grains boiling off the body while it travels
                if (t < hitAge && Random.value < 0.7f)
                {
                    // Index 0 is the rig's own transform and is skipped.
                    Grains.Emit(p.bones[Random.Range(1, p.bones.Length)].position + Random.insideUnitSphere * 0.2f,
                        Random.insideUnitSphere * 1.5f + Vector3.down, 0.1f, 0.3f);
                }
            }
            // Fires once, at the tracked target as it stands at the hit.
            if (!hit && t >= hitAge)
            {
                hit = true;
                var k = Mathf.Clamp(scale, 0.8f, 1.7f) * (spec.heavy ? 1.3f : 0.9f);
                SandVfx.Impact(target, k, spec.heavy);
                SandVfx.SfxAt(spec.sfxHit, target);
                SandVfx.SfxAt(spec.heavy ? "S_DmgSandL" : "S_DmgSand", target);
                var n = spec.heavy ? 26 : 14;
                for (var i = 0; i < n; i++) // splash upward and outward - it spreads on impact
                {
                    // Evenly spaced around a circle, with up to 0.2 rad of jitter.
                    var a = i * 6.2832f / n + Random.value * 0.2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Grains.Emit(target + d * 0.3f * k, (d * Random.Range(4f, 7f) + Vector3.up * Random.Range(1f, 3f)) * k, Random.Range(0.1f, 0.22f) * k, 0.55f);
                }
                Fx.Debris(target, 0.35f * k, spec.heavy ? 6 : 3, (spec.heavy ? 6f : 4.5f) * k, 0.7f * k, 0.8f);
                var wv = new Wave { amplitude = spec.heavy ? 0.9f : 0.35f, frequency = 24f };
                ShakeEmitter.CreateSimpleShakeEmitter(target, wv, spec.heavy ? 0.25f : 0.12f, 30f, true);
            }
            if (t >= dissolve)
            {
                var dissolved = Mathf.Clamp01((t - dissolve) / DissolveDur);
                if (!crumbled) // crumble once at the bone positions
                {
                    crumbled = true;
                    var heads = new System.Collections.Generic.List<Vector3>();
                    foreach (var q in parts)
                        if (q.shown)
                            for (var i = 1; i < q.bones.Length; i += 2) heads.Add(q.bones[i].position);
                    SandVfx.Crumble(heads, Mathf.Clamp(scale, 0.8f, 1.8f));
                }
                // Shrinks by up to 12% over the dissolve.
                pivot.localScale = Vector3.one * scale * (1f - 0.12f * dissolved);
                // the mesh fades over the second half of the dissolve
                fadeK = 1f - Mathf.Clamp01((dissolved - 0.45f) / 0.55f);
                if (Random.value < 0.8f)
                {
                    foreach (var q in parts)
                        if (q.shown)
                            Grains.Emit(q.bones[Random.Range(1, q.bones.Length)].position,
                                Random.insideUnitSphere * 1.2f + Vector3.down * 2f, 0.14f, 0.6f);
                }
                // Returns before ApplyFade touches the destroyed renderers.
                if (dissolved >= 1f) { Destroy(gameObject); return; }
            }
            ApplyFade();
        }

        private void ApplyFade()
        {
            var cam = Fx.Cam();
            var c = cam ? cam.transform.position : target;
            var toT = target - c;
            var dist = toT.magnitude;
            var ray = new Ray(c, toT / Mathf.Max(0.01f, dist));
            foreach (var p in parts)
            {
                if (!p.shown) continue;
                // Full opacity is reached at 62.5% build-in.
                var k = fadeK * Mathf.Clamp01(p.buildIn * 1.6f); // never half-built, never half-gone
                foreach (var r in p.rends)
                {
                    if (!r) continue;
                    var bounds = r.bounds;
                    // Bounds nearer than 3 give 0 and beyond 4.5 give 1; 3.75 gives 0.5.
                    var f = Mathf.Clamp01((Mathf.Sqrt(bounds.SqrDistance(c)) - CamFadeNear) / (CamFadeFar - CamFadeNear));
                    // A mass between the camera and the throw stays visible but faint - fading
                    // it out entirely looked as wrong as leaving it opaque.
                    var a = 1f;
                    if (bounds.IntersectRay(ray, out var h) && h < dist - 2f && !bounds.Contains(target))
                        a = Mathf.Lerp(CoverAlpha, 1f, Mathf.Clamp01(h / Mathf.Max(1f, dist) - 0.55f) * 2f);
                    mpb.SetFloat(fadeId, k * Mathf.Min(f, a));
                    r.SetPropertyBlock(mpb);
                }
            }
        }

        private MaterialPropertyBlock mpb;
        // spawn inputs, kept for re-placing the strike when the target moves
        private Vector3 origin;
        private float yaw;
        private int stage;

        /// <summary>
        /// Counts down what Spawn counted up.
        /// </summary>
        private void OnDestroy() { Alive--; }

        private sealed class Part
        {
            public GameObject rig;
            public AnimationClip clip;
            public float emerge;
            public bool shown;
            public Transform[] bones;
            public Renderer[] rends;
            public float buildIn; // build-in progress
        }
    }
}
