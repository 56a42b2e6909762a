/*
 * Draws and animates a sand disc under a flying body, and rewrites its meshes every frame.
 * LateUpdate checks GaaraFlight.IsFlying together with the health component. It creates every
 * object through Build on the first flight only, and plays the forming or dissolving effects each
 * time that state changes. formK then eases the disc in or out, and its smoothed value k drives
 * scale, curtain length and the _Fade property. Shape refills the body mesh's vertex and uv arrays
 * from the profile keyframes, and Curtains refills the curtain strips; both write into arrays that
 * Build allocates, so Build must run first.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaaraMod
{
    // The sand disc he stands on while flying: a closed mesh built from one height
    // profile, bent by the horizontal velocity, with hanging curtains, falling grains
    // and a trickle underneath.
    public sealed class SandPlatform : MonoBehaviour
    {
        /// <summary>
        /// Scales the whole profile. The spill ring sits at 1.05 times this, the fall circle at 0.6
        /// times and the curtain anchors at 0.55 times.
        /// </summary>
        public static float Radius = 0.95f;     // feet to the rim
        /// <summary>
        /// Maximum tilt in degrees, reached at a smoothed horizontal speed of 5 or more.
        /// </summary>
        public static float Lean = 11f;
        /// <summary>
        /// Seconds for formK to go from 0 to 1 while flying; dissolving always takes 0.3 seconds.
        /// </summary>
        public static float FormTime = 0.34f;
        public static int Shown;                // how many platforms have been shown, for the check

        /// <summary>
        /// Ring count along the profile, segment count around it, number of curtains, and rows per
        /// curtain.
        /// </summary>
        const int NR = 28, NS = 40, CU = 7, CN = 10;

        /// <summary>
        /// mesh, v and uv are created once in Build and rewritten every frame; ringS holds each
        /// ring's profile position from 0 to 1.
        /// </summary>
        Mesh mesh;
        Vector3[] v;
        Vector2[] uv;
        float[] ringS;
        ParticleSystem fall, spill;
        CharacterBody body;
        CharVisual cv;
        Transform root;
        Renderer bodyR, curtR;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// lastVoice starts far in the past so the first flight always plays the voice line; formK
        /// is formation progress from 0 to 1; spin is the accumulated yaw in degrees; onAt is when
        /// the current flight began.
        /// </summary>
        float lastVoice = -99f, formK, spin, onAt;
        /// <summary>
        /// was holds the flying state from the previous frame, so the start and stop effects fire
        /// only on a change.
        /// </summary>
        bool was, flip;
        SandTrickle trickle;
        Quaternion tilt = Quaternion.identity;
        /// <summary>
        /// Velocity smoothed exponentially, so the lean and the wake do not jump with every change
        /// in speed.
        /// </summary>
        Vector3 velS;
        Mesh curt;
        Vector3[] curtV;
        Vector2[] cuv;

        /// <summary>
        /// Cached shader property id, used for the per-frame fade on both renderers.
        /// </summary>
        static readonly int fadeId = Shader.PropertyToID("_Fade");

        // Profile keyframes: ring position, radius and height.
        static readonly float[] KS = {0, .12f, .25f, .36f, .44f, .50f, .56f, .66f, .76f, .86f, .94f, 1f};
        /// <summary>
        /// Radius climbs from 0 at the top centre to 1.07 at s=.5 and falls back to 0 at the
        /// bottom. The two zero-radius ends collapse their rings to single points, which closes the
        /// mesh.
        /// </summary>
        static readonly float[] KR = {0f, .30f, .62f, .88f, 1.02f, 1.07f, 1.03f, .93f, .79f, .62f, .40f, 0f};
        /// <summary>
        /// Height falls steadily, from a slightly domed top at .075 to the bottom tip at -.75, both
        /// in units of Radius.
        /// </summary>
        static readonly float[] KY = {.075f, .078f, .065f, .035f, -.030f, -.120f, -.230f, -.370f, -.500f, -.620f, -.710f, -.750f};

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        static void Prof(float s, out float r, out float y)
        {
            // Finds the first keyframe i with s at or below KS[i], starting from 1; values past
            // the end stay on the last segment.
            int i = 1; for (; i < KS.Length - 1 && s > KS[i]; i++) { }
            float f = Mathf.InverseLerp(KS[i - 1], KS[i], s);
            // Example: a segment fraction of .25 gives a smoothstep of .156, and .5*.156 + .5*.25
            // = .203, a softer ease than a pure smoothstep.
            f = f * f * (3 - 2 * f) * .5f + f * .5f;     // half smoothstep, half linear
            r = Mathf.Lerp(KR[i - 1], KR[i], f);
            y = Mathf.Lerp(KY[i - 1], KY[i], f);
        }

        void Build()
        {
            root = new GameObject("GaaraSandPlatform").transform;
            var bgo = new GameObject("PlatformBody");
            bgo.transform.SetParent(root, false);
            mesh = new Mesh { name = "GaaraPlatformBody" }; mesh.MarkDynamic();
            // The grid has 29 rings of 41 vertices. The last column repeats the angle 2π so the
            // texture can wrap without a shared seam vertex.
            v = new Vector3[(NR + 1) * (NS + 1)]; uv = new Vector2[v.Length];
            ringS = new float[NR + 1];
            for (int k = 0; k <= NR; k++) ringS[k] = k / (float)NR;
            var tris = new List<int>();
            for (int i = 0; i < NR; i++) for (int j = 0; j < NS; j++)
            {
                // a0 is vertex j on ring i and b0 is the same segment on the next ring; the two
                // triangles fill the quad between them.
                int a0 = i * (NS + 1) + j, b0 = a0 + NS + 1;
                tris.AddRange(new[] { a0, b0, a0 + 1, a0 + 1, b0, b0 + 1 });
            }
            // Fills v with an unbent, time-zero shape, so the winding check below has real normals
            // to read.
            Shape(0f, Vector3.zero);
            mesh.vertices = v; mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
            // Flip the winding if the normals came out facing down.
            if (mesh.normals[44].y < 0) { tris.Reverse(); mesh.SetTriangles(tris, 0); flip = true; }
            bodyR = bgo.AddComponent<MeshRenderer>();
            bgo.AddComponent<MeshFilter>().sharedMesh = mesh;
            bodyR.sharedMaterial = SandPalette.FlowSand;
            bodyR.shadowCastingMode = ShadowCastingMode.Off;

            var cgo = new GameObject("PlatformCurtains");
            cgo.transform.SetParent(root, false);
            curt = new Mesh { name = "GaaraPlatformCurtains" }; curt.MarkDynamic();
            // Two vertices per row, left and right, for 7 curtains of 11 rows each, which is 154
            // vertices; the positions are filled later by Curtains.
            curtV = new Vector3[(CU * (CN + 1)) * 2]; cuv = new Vector2[curtV.Length];
            var ctris = new List<int>();
            for (int c = 0; c < CU; c++) for (int i = 0; i < CN; i++)
            { int a0 = (c * (CN + 1) + i) * 2; ctris.AddRange(new[] { a0, a0 + 2, a0 + 1, a0 + 1, a0 + 2, a0 + 3 }); }
            curt.vertices = curtV; curt.SetTriangles(ctris, 0);
            curtR = cgo.AddComponent<MeshRenderer>();
            cgo.AddComponent<MeshFilter>().sharedMesh = curt;
            curtR.sharedMaterial = CoffinLook.StreamMat;
            curtR.shadowCastingMode = ShadowCastingMode.Off;
            mpb = new MaterialPropertyBlock();

            spill = PS("spill", .4f, .75f, .08f, .20f, .9f, 90);
            var hs = spill.shape; hs.enabled = true; hs.shapeType = ParticleSystemShapeType.Circle;
            // A thin band at the rim, so grains spill from the edge. The 90-degree x rotation lays
            // the circle flat.
            hs.radius = Radius * 1.05f; hs.radiusThickness = .05f; hs.rotation = new Vector3(90, 0, 0);
            spill.transform.localPosition = Vector3.down * .10f;
            var em = spill.emission; em.rateOverTime = 60f;

            fall = PS("fall", .3f, 1.6f, .03f, .09f, 1.1f, 60);
            var hf = fall.shape; hf.enabled = true; hf.shapeType = ParticleSystemShapeType.Circle;
            // The default radius thickness leaves this circle filled, so grains drop from across
            // the underside.
            hf.radius = Radius * .6f; hf.rotation = new Vector3(90, 0, 0);
            fall.transform.localPosition = Vector3.down * Radius * .45f;
            var ef = fall.emission; ef.rateOverTime = 25f;

            trickle = SandTrickle.Attach(root, Vector3.down * (Radius * .7f), Radius * .28f, 1f, 1f);
            trickle.Ribbon(1.4f, .16f);
            // Kept silent until flight starts; LateUpdate switches the rate between 0 and 1.
            trickle.Rate = 0f;
            // Stays hidden until the first flight change activates it.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// l0 and l1 give the lifetime range, s0 and s1 the start size range, grav the gravity
        /// modifier and max the particle cap.
        /// </summary>
        ParticleSystem PS(string name, float l0, float l1, float s0, float s1, float grav, int max)
        {
            var go = new GameObject(name); go.transform.SetParent(root, false);
            // Cleared straight away so nothing plays before LateUpdate calls Play.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.startLifetime = new ParticleSystem.MinMaxCurve(l0, l1);
            m.startSize = new ParticleSystem.MinMaxCurve(s0, s1);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, .3f);
            m.gravityModifier = grav;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 1f), new Keyframe(1, .35f)));
            m.simulationSpace = ParticleSystemSimulationSpace.World;   // grains left behind = trail
            m.maxParticles = max;
            m.startColor = SandPalette.Grain;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var r = go.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = SandVfx.Grains; r.shadowCastingMode = ShadowCastingMode.Off;
            var so = ps.textureSheetAnimation; so.enabled = true; so.numTilesX = 5; so.numTilesY = 4;
            // A random start frame picks one of the 5x4 = 20 tiles, and the flat zero frame curve
            // keeps that tile for the particle's whole life.
            so.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f);
            so.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 0)));
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(.7f, .5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            SandGrains.Apply(ps, 0.7f);
            return ps;
        }

        // The closed disc from the profile, NS segments around, with surface noise, a
        // rolling ring, a noisy mouth and an aft wake growing with speed.
        void Shape(float time, Vector3 localVel)
        {
            // Speed factor, for example 6 m/s gives .5 and anything at 12 or above gives 1. It
            // includes vertical speed, while fwd below ignores it.
            float sp = Mathf.Clamp01(localVel.magnitude / 12f);
            Vector3 fwd = localVel.sqrMagnitude > .01f ? new Vector3(localVel.x, 0f, localVel.z).normalized : Vector3.zero;
            for (int i = 0; i <= NR; i++)
            {
                float s = ringS[i];
                Prof(s, out float bx, out float by);
                // Noise amplitude: .025 on the top cap, rising to .07 at s=.56, then .085 on the
                // underside.
                float dy = s < .30f ? .025f : s < .56f ? Mathf.Lerp(.025f, .07f, (s - .30f) / .26f) : .085f;
                for (int j = 0; j <= NS; j++)
                {
                    float th = j / (float)NS * 6.2832f;
                    Vector3 d = new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th));
                    float p = Mathf.PerlinNoise(th * 1.7f + time * .35f, s * 4f - time * .5f) - .5f;
                    float q = Mathf.PerlinNoise(th * 5.3f - time * .8f, s * 9f + 3f) - .5f;
                    // Widening only below s=.56, with a sine envelope that peaks at s=.78 with an
                    // amplitude of .16.
                    float mouth = s > .56f ? .16f * (Mathf.PerlinNoise(th * .9f + 5f, time * .15f) - .5f) * 2f * Mathf.Sin((s - .56f) / .44f * Mathf.PI) : 0f;
                    // A slow ring rolling along the outer part of the surface.
                    float roll = s > .3f ? .025f * Mathf.Sin(s * 16f - time * 1.3f + p * 4f) : 0f;
                    float f = 1f + dy * (p * 1.8f + q * .3f) * 2f + mouth + roll;
                    // Positive on the trailing side, opposite the motion, and zero or less ahead
                    // of it.
                    float aft = -Vector3.Dot(d, fwd);
                    // Stretches the trailing side by up to 10% at full speed, and by only 3% on
                    // the top cap.
                    float len = 1f + .10f * sp * Mathf.Max(0f, aft) * (s > .3f ? 1f : .3f);
                    // Height comes from the profile, not from f, so the noise only moves vertices
                    // outward or inward.
                    float h = by * Radius
                        - (s > .35f ? .08f * sp * Mathf.Max(0f, aft) : 0f)
                        + (s > .36f && s < .60f ? .05f * q : 0f);
                    int idx = i * (NS + 1) + j;
                    v[idx] = d * (bx * Radius * f * len) + Vector3.up * h;
                    // u wraps five times around the disc and the top flows faster than the rest; v
                    // tiles five times along the profile, and the lower half also scrolls
                    // downward.
                    uv[idx] = new Vector2(j / (float)NS * 5f + (s < .45f ? time * .18f : time * .08f), s * 5f - (s > .5f ? time * .35f : 0f));
                }
            }
        }

        // Camera-facing ribbons of falling sand: one long one in the middle and six
        // shorter ones around it.
        void Curtains(float time, float k)
        {
            var cam = Fx.Cam();
            // Without a camera, it faces a point 5 units behind the disc.
            Vector3 c = cam ? cam.transform.position : root.position - root.forward * 5f;
            for (int cu = 0; cu < CU; cu++)
            {
                // Curtain 0 hangs below the tip; the other six are spaced 60 degrees apart around
                // the underside, offset by .4 radians.
                float th = cu == 0 ? 0f : (cu - 1) * 6.2832f / (CU - 1) + .4f;
                Vector3 o = cu == 0 ? new Vector3(0f, -1.12f * Radius, 0f) : new Vector3(Mathf.Cos(th) * .55f * Radius, -.52f * Radius, Mathf.Sin(th) * .55f * Radius);
                float len = (cu == 0 ? 1.1f : .45f + .35f * Mathf.PerlinNoise(cu * 3.1f, time * .4f)) * k;
                float w = cu == 0 ? .30f : .18f;
                for (int i = 0; i <= CN; i++)
                {
                    float t = i / (float)CN;
                    // Each row drops straight down in world space from its anchor, with a small
                    // sway that grows toward the bottom.
                    Vector3 P = root.TransformPoint(o) + Vector3.down * (len * t)
                        + new Vector3(Mathf.Sin(time * 2f + cu + t * 3f), 0, Mathf.Cos(time * 1.7f + cu * 2f + t * 2f)) * .04f * t;
                    Vector3 to = c - P;
                    // Horizontal and perpendicular to the line to the camera, so each strip turns
                    // around the vertical axis to face it. Its width narrows to zero at the
                    // bottom.
                    Vector3 side = Vector3.Cross(Vector3.up, to).normalized * w * Mathf.Pow(1 - t, 1.6f) * .5f;
                    int a0 = (cu * (CN + 1) + i) * 2;
                    // Built in world space, then converted into the root's space, because the mesh
                    // is drawn under root's moving transform.
                    curtV[a0] = root.InverseTransformPoint(P - side);
                    curtV[a0 + 1] = root.InverseTransformPoint(P + side);
                    // The texture scrolls down 2.2 units per second, offset per curtain so the
                    // strips don't move in step.
                    float vv = t * 1.4f - time * 2.2f - cu * .37f;
                    cuv[a0] = new Vector2(0, vv); cuv[a0 + 1] = new Vector2(1, vv);
                }
            }
            curt.vertices = curtV; curt.uv = cuv;
            curt.RecalculateBounds();
        }

        void LateUpdate()
        {
            // Once the body is gone, the disc is removed along with this component.
            if (!body) { if (root) Destroy(root.gameObject); Destroy(this); return; }
            bool flying = GaaraFlight.IsFlying(body) && body.healthComponent && body.healthComponent.alive;
            if (!cv) cv = CharVisual.Find(body);
            // Built only on the first flight; after that, root is reused and switched on or off.
            if (flying && !root) Build();
            if (!root) return;

            if (flying != was)
            {
                was = flying;
                if (flying)
                {
                    Shown++;
                    onAt = Time.time;
                    root.gameObject.SetActive(true); formK = 0f;
                    spill.Play(); fall.Play(); trickle.Rate = 1f;
                    // At most one voice line every 25 seconds.
                    if (Time.time - lastVoice > 25f) { lastVoice = Time.time; Snd.Voice(body, "Fly", 1.6f, false, -1, false); }
                    // Sand gathers at the feet and streams from the gourd mouth down to them.
                    Vector3 feet = body.footPosition;
                    for (int kk = 0; kk < 3; kk++) Grains.Converge(feet + Vector3.up * .05f, 1.3f, 14, .16f);
                    var gm = cv ? cv.GourdMouth : null;
                    if (gm) SandTube.Make(SandTube.Arc(() => gm ? gm.position : feet, () => body ? body.footPosition : feet, .25f, default), .13f, .10f, 0f, .7f, .04f, .14f);
                    Snd.Sfx("S_SandTrap", body.gameObject);
                    Combat.Trace?.Invoke("PLATFORM on t=" + Time.time.ToString("0.000") + " grounded=" + (body.characterMotor && body.characterMotor.isGrounded));
                }
                else
                {
                    spill.Stop(); fall.Stop(); trickle.Rate = 0f;
                    Vector3 c0 = root.position;
                    SandVfx.Return(c0, body.gameObject);
                    // The sand streams back from the disc into the gourd mouth.
                    var gm = cv ? cv.GourdMouth : null;
                    if (gm) SandTube.Make(SandTube.Arc(() => c0, () => gm ? gm.position : c0, .4f, default), .2f, .10f, 0f, .7f, .02f, .16f);
                    var ring = new List<Vector3>();
                    // Ten points, .628 radians apart, which covers a full circle at 0.8 times the
                    // radius.
                    for (int i = 0; i < 10; i++) { float ang = i * .628f; ring.Add(root.position + new Vector3(Mathf.Cos(ang), -.2f, Mathf.Sin(ang)) * Radius * .8f); }
                    SandVfx.Crumble(ring, .8f, true);
                    Snd.Sfx("S_Sand2", body.gameObject);
                }
            }
            // Example: with FormTime .34, formK reaches 1 in .34 seconds while flying, and returns
            // to 0 in .3 seconds after flight ends.
            formK = Mathf.MoveTowards(formK, flying ? 1f : 0f, Time.deltaTime / (flying ? FormTime : .3f));
            // Hidden only after the dissolve has fully run out.
            if (!flying && formK <= 0) { root.gameObject.SetActive(false); return; }

            var m = GaaraRemoteMotion.For(body);
            Vector3 vel = m ? m.Velocity : Vector3.zero;
            // Exponential smoothing at rate 6, frame-rate independent.
            velS = Vector3.Lerp(velS, vel, 1f - Mathf.Exp(-Time.deltaTime * 6f));
            Vector3 hv = new Vector3(velS.x, 0f, velS.z);
            // Yaw from the body's facing, which every client agrees on.
            var facing = body.characterDirection ? Quaternion.LookRotation(Aim.Flat(body.characterDirection.forward)) : Quaternion.identity;
            // The axis is horizontal and perpendicular to the motion, so the disc tips toward the
            // direction of travel.
            Vector3 axis = Vector3.Cross(Vector3.up, hv.sqrMagnitude > .01f ? hv.normalized : Vector3.forward);
            // Example: a horizontal speed of 2.5 gives a lean of .5 * 11 = 5.5 degrees.
            float leanDeg = Mathf.Clamp01(hv.magnitude / 5f) * Lean;
            tilt = Quaternion.Slerp(tilt, Quaternion.AngleAxis(leanDeg, axis), 1f - Mathf.Exp(-Time.deltaTime * 5f));
            // Smoothstep of formK, which eases the start and end of forming.
            float k = formK * formK * (3 - 2 * formK);
            spin += Time.deltaTime * 12f;
            // While forming, the height stays at .1 until k passes .15 and then grows to 1, so the
            // disc spreads flat before thickening. When dissolving, both scales shrink linearly
            // with k.
            float vScale = flying ? Mathf.Lerp(.1f, 1f, Mathf.Clamp01((k - .15f) / .85f)) : Mathf.Lerp(.25f, 1f, k);
            float hScale = flying ? Mathf.Lerp(.55f, 1f, Mathf.Clamp01(k / .6f)) : Mathf.Lerp(.4f, 1f, k);
            // Just under his feet, growing as it forms and shrinking as it goes.
            root.position = body.footPosition - Vector3.up * (.085f * vScale + .015f);
            root.rotation = tilt * facing * Quaternion.Euler(0, spin, 0);
            root.localScale = new Vector3(hScale, vScale, hScale);
            // Profile conditioned in the disc's own space.
            Vector3 vLocal = Quaternion.Inverse(root.rotation) * velS;
            Shape(Time.time, vLocal);
            mesh.vertices = v; mesh.uv = uv; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Curtains grow in shortly after formation.
            Curtains(Time.time, flying ? Mathf.Clamp01((Time.time - onAt - .1f) / .4f) : k);
            if (flying && Time.time - onAt < .2f) Grains.Converge(body.footPosition, 1f, 3, .12f);
            // Fully opaque once k reaches about .67.
            mpb.SetFloat(fadeId, Mathf.Clamp01(k * 1.5f));
            bodyR.SetPropertyBlock(mpb); curtR.SetPropertyBlock(mpb);
            // Example: 5 m/s gives 80 particles per second.
            var em = spill.emission; em.rateOverTime = 50f + hv.magnitude * 6f;
        }

        /// <summary>
        /// Runtime meshes are not freed with their GameObjects, so both are destroyed here
        /// explicitly.
        /// </summary>
        void OnDestroy()
        { if (root) Destroy(root.gameObject); if (mesh) Destroy(mesh); if (curt) Destroy(curt); }
    }
}
