/*
 * Draws and animates a travelling sand wall for a WaveActor: a mesh swept from a spline profile,
 * debris models riding it, four particle systems, sounds and camera shake, and a quicksand field
 * left along the path. Start builds everything once from the actor's width, height, seed and
 * distance. Each LateUpdate reads the actor's age, height and front, derives the collapse phases,
 * and rescans the ground every 0.05 s. It then rewrites the mesh, places the debris, emits
 * particles and refreshes the field. The gFront and gBack ground heights filled by SampleGround
 * feed the mesh, debris and particles alike. The profile and materials are static and shared by
 * every instance.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GaaraMod
{
    /// <summary>
    /// The towering wall of sand.  A side profile is swept across the wave's width, and every vertex follows the
    /// actor's front and height.  The wall rises out of the ground and travels.  It then collapses, sinks, and leaves
    /// a quicksand field behind.
    /// </summary>
    public sealed class WaveLook : MonoBehaviour
    {
        /// <summary>
        /// Drives everything here: Age, HeightAt, FrontAt, origin, Rot, dir, width, height and
        /// speed are read every frame. It must be assigned before Start runs, because Start reads
        /// seed, width and dist; once it is gone, LateUpdate removes this component.
        /// </summary>
        public WaveActor actor;

        // ---- wave body -------------------------------------------
        private Mesh mesh; private MeshFilter mf; private Renderer rend; private MaterialPropertyBlock mpb;
        /// <summary>
        /// Vertex columns run from 0 to NX, which gives 131 columns; column xi maps to lateral x =
        /// xi/NX*2-1, so xi 65 is the centre line. SampleGround's stride of 4 runs over this same
        /// range.
        /// </summary>
        private const int NX = 130;                                // columns across
        /// <summary>
        /// Starting at -1 makes the first LateUpdate scan the ground at once, since Time.time minus
        /// -1 always exceeds 0.05.
        /// </summary>
        private float lastGround = -1f;
        // Sand material for the wave body, tinted with the sand colour; _RampInfo is set where the shader has it.
        public static Material SoftMat
        {
            // Built once and shared by every instance; Unity's overloaded null check also rebuilds
            // it if the material has been destroyed.
            get
            {
                if (!softMat)
                {
                    // The constructor copies the source material, so the tint and ramp setting
                    // below leave the Rigs material itself unchanged.
                    softMat = new Material(Rigs.Mat("Gaara_sandtile.png"));
                    if (softMat.HasProperty("_RampInfo")) softMat.SetFloat("_RampInfo", 1f);
                    softMat.color = Rigs.SandTint;
                }
                return softMat;
            }
        }
        /// <summary>Outline * along-wave profile (x lateral, y height), counter-clockwise with the flat bottom: side
        /// dip -> hump -> hook bevel -> dune-swell peak -> back -> lee leaning over the void -> re-entry at the dip.</summary>
        private static readonly Vector2[] Ctrl =
        {
            new Vector2(-0.98f,-0.18f), new Vector2(-0.80f, 0.22f), new Vector2(-0.48f, 0.62f), new Vector2(-0.22f, 0.90f),
            new Vector2( 0.02f, 1.00f), new Vector2( 0.26f, 1.06f), new Vector2( 0.52f, 0.98f), new Vector2( 0.70f, 0.80f),
            new Vector2( 0.66f, 0.60f), new Vector2( 0.46f, 0.55f), new Vector2( 0.16f, 0.46f), new Vector2( 0.07f, 0.24f),
            new Vector2( 0.12f, 0.04f), new Vector2( 0.18f,-0.22f),
        };
        /// <summary>
        /// Ctrl has 14 points, giving 13 segments of 4 samples plus the final point, so 53 profile
        /// points; arc holds the cumulative length along them, with arc[0] = 0.
        /// </summary>
        private static Vector2[] prof;            // Catmull-Rom sampled x4
        private static float[] arc;
        /// <summary>
        /// Row count per column, copied from prof.Length once the profile exists; vertex (xi, yi)
        /// sits at index xi*NP+yi.
        /// </summary>
        private int NP;
        private Vector3[] verts; private Vector2[] uvs;
        /// <summary>
        /// A column's stored height also seeds its next raycast and is kept when that ray misses,
        /// so columns over holes hold their last known height.
        /// </summary>
        private float[] gFront, gBack;            // ground height per lateral column, kept continuous across corrections

        /// <summary>
        /// Shifts every Perlin lookup of this wave; for example seed 1000 gives 3 * 0.173 = 0.519.
        /// </summary>
        private float seedF;                                       // decorrelates the active seed's noise
        private static int fadeId = Shader.PropertyToID("_Fade");

        // ---- dust / foot shower (the signatures) -----------------
        private ParticleSystem spray, dust, trickle, foot;
        /// <summary>
        /// The field grid has FX+1 = 31 vertices across and FZ+1 rows; fieldBase keeps the raycast
        /// positions and fieldVerts the animated copy written each frame.
        /// </summary>
        private Mesh fieldMesh; private Renderer fieldRend; private Vector3[] fieldBase, fieldVerts; private int FX = 30, FZ;

        // ---- debris models (Enemy-set override materials) --------
        private List<Transform> streaks = new List<Transform>(), rocks = new List<Transform>();
        /// <summary>
        /// These renderers get the same fade property block as the wave body, so rocks fade with
        /// it.
        /// </summary>
        private List<Renderer> rockRends = new List<Renderer>();

        // ---- timing ----------------------------------------------
        private float lastShake, lastRock;
        /// <summary>
        /// One-shot flags: erupted for the opening burst, settledFx for the puff once travel ends.
        /// </summary>
        private bool erupted, settledFx;

        // ---- look ------------------------------------------------
        private static Material streakMat, rockMat, softMat, fieldMat;
        /// <summary>
        /// Per-vertex colours of the field; only alpha varies and it carries every fade factor.
        /// </summary>
        private Color[] fieldCols;
        public static int CollapseFrames;
        /// <summary>Collapse length in seconds.</summary>
        public static float CollapseT = 3.6f;
        /// <summary>
        /// Built lazily and shared; it falls back to Fx.Cloud when the sand texture is missing, and
        /// queue 2990 draws it just before Unity's transparent queue at 3000.
        /// </summary>
        private static Material FieldMat
        {
            get
            {
                if (!fieldMat)
                {
                    Texture2D cloud = Media.Texture("Gaara_sandtile.png");
                    fieldMat = Fx.AlphaTex(cloud ? cloud : Fx.Cloud);
                    fieldMat.SetColor("_TintColor", new Color(0.56f, 0.50f, 0.42f, 1f));
                    fieldMat.renderQueue = 2990;
                }
                return fieldMat;
            }
        }

        /// <summary>Evaluates the spline once and caches profile plus arc length for every instance.</summary>
        private static void BuildProfile()
        {
            // prof is static, so the spline is evaluated once per process and reused by every
            // wave.
            if (prof != null) return;
            var ps = new List<Vector2>(); int SEG = 4;
            for (int i = 0; i < Ctrl.Length - 1; i++)
            {
                // Neighbour indices are clamped, so the first and last segments reuse their
                // endpoint as the missing outer control point.
                Vector2 p0 = Ctrl[Mathf.Max(0, i - 1)], p1 = Ctrl[i], p2 = Ctrl[i + 1], p3 = Ctrl[Mathf.Min(Ctrl.Length - 1, i + 2)];
                // Uniform Catmull-Rom with t = 0, 0.25, 0.5, 0.75; t = 1 is left out because it
                // equals the next segment's start, and the last control point is appended after
                // the loop.
                for (int s = 0; s < SEG; s++) { float t = s / (float)SEG, t2 = t * t, t3 = t2 * t;
                    ps.Add(0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3)); }
            }
            ps.Add(Ctrl[Ctrl.Length - 1]);
            prof = ps.ToArray(); arc = new float[prof.Length];
            // Running sum of chord lengths; it drives the noise phase and the V coordinate along
            // the profile.
            for (int i = 1; i < prof.Length; i++) arc[i] = arc[i - 1] + Vector2.Distance(prof[i], prof[i - 1]);
        }
        void Start()
        {
            // BuildProfile must run before NP and the vertex arrays are sized.
            BuildProfile(); NP = prof.Length;
            seedF = (actor.seed % 997) * 0.173f;

            // The child keeps an identity local pose, so the mesh inherits the root transform that
            // LateUpdate sets to the actor's origin and rotation.
            var bodyGo = new GameObject("GaaraWaveBody"); bodyGo.transform.SetParent(transform, false);
            mf = bodyGo.AddComponent<MeshFilter>(); rend = bodyGo.AddComponent<MeshRenderer>();
            rend.sharedMaterial = SoftMat; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mpb = new MaterialPropertyBlock();
            // Marked dynamic because positions and UVs are rewritten every visible frame.
            mesh = new Mesh { name = "GaaraWave" }; mesh.MarkDynamic();
            verts = new Vector3[(NX + 1) * NP]; uvs = new Vector2[verts.Length];
            var tris = new List<int>();
            // One quad joins column x to x+1 and rows y to y+1, as two triangles: NX*(NP-1)*2 =
            // 13,520 triangles. Only positions and UVs change later.
            for (int x = 0; x < NX; x++) for (int y = 0; y < NP - 1; y++)
            {
                int a = x * NP + y, b = a + NP; tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
            }
            // Positions start at zero; the first visible LateUpdate fills them in.
            mesh.vertices = verts; mesh.SetTriangles(tris, 0); mf.sharedMesh = mesh;
            gFront = new float[NX + 1]; gBack = new float[NX + 1];

            // The static debris materials are set only by the first wave that finds them empty.
            if (!streakMat) streakMat = CoffinLook.StreamMat;
            if (!rockMat) rockMat = Rigs.Mat("Gaara_sandtile.png");

            // Scale debris emission with the real footprint.
            int nStreaks = Mathf.Clamp(Mathf.RoundToInt(16f * actor.width / 30f), 16, 40);
            // Counts grow with width and are clamped: width 30 gives 16 streaks and 7 rocks, width
            // 60 gives 32 and 14, and width 100 hits the caps of 40 and 18.
            int nRocks = Mathf.Clamp(Mathf.RoundToInt(7f * actor.width / 30f), 7, 18);
            for (int i = 0; i < nStreaks; i++)
            {
                // Even indices use one model and odd indices the other; LateUpdate uses the same
                // parity for their yaw.
                GameObject g = Rigs.InstantiateModel(i % 2 == 0 ? "GWave1" : "GWave2", transform);
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>()) { r.sharedMaterial = streakMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
                streaks.Add(g.transform);
            }
            for (int i = 0; i < nRocks; i++)
            {
                GameObject g = Rigs.InstantiateModel("GRock", transform);
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>()) { r.sharedMaterial = rockMat; rockRends.Add(r); }
                rocks.Add(g.transform);
            }

            // Signature FX.
            float fs = Mathf.Max(1f, actor.width / 30f);
            // fs never drops below 1, so narrow waves keep the base particle caps; width 60 gives
            // fs 2 and a spray cap of 1800.
            spray = MakePS("spray", SandVfx.Grains, SandPalette.Grain, 0.8f, 2.4f, 1.2f, Mathf.RoundToInt(900f * fs), 1.3f, sheet: true);
            dust = MakePS("dust", SandVfx.Dust, new Color(SandVfx.Pale.r, SandVfx.Pale.g, SandVfx.Pale.b, 0.36f), 6.0f, 12f, 1.7f, Mathf.RoundToInt(400f * fs), -0.04f, sheet: false);
            foot = MakePS("foot", SandVfx.DustTan, new Color(SandVfx.Tan.r, SandVfx.Tan.g, SandVfx.Tan.b, 0.5f), 3.0f, 6f, 1.2f, Mathf.RoundToInt(220f * fs), -0.02f, sheet: false);
            trickle = MakePS("trickle", SandVfx.Grains, SandPalette.Grain, 0.6f, 1.5f, 0.8f, Mathf.RoundToInt(700f * fs), 0.2f, sheet: true);

            // The field is raycast once, here, along the whole path; later frames only animate it.
            BuildField();

            Snd.Sfx("S_Exp2", gameObject);
            SandVfx.SfxAt("S_GroundHit", actor.origin + actor.dir * WaveActor.StartZ);
            SandVfx.SfxAt("S_Sabaku", actor.origin + actor.dir * WaveActor.StartZ);
        }

        /// <summary>
        /// Each system loops in world space with rateOverTime 0 and no shape, so it shows only the
        /// particles that Emit pushes in. It is stopped while its modules are set up and played at
        /// the end.
        /// </summary>
        private ParticleSystem MakePS(string name, Material mat, Color c, float sizeA, float sizeB, float life, int max, float gravity, bool sheet)
        {
            var go = new GameObject("GaaraWave_" + name); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Each particle lives between 60% and 100% of life.
            main.loop = true; main.playOnAwake = false; main.startLifetime = new ParticleSystem.MinMaxCurve(life * .6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeA, sizeB); main.startColor = c; main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = false;
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to full by 10% of the lifetime, is 0.7 at 60% and reaches 0 at
            // death.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .10f), new GradientAlphaKey(.7f, .6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Size scales linearly from 0.75 to 1.4 times its start size over the lifetime.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .75f, 1f, 1.4f));
            if (sheet)
            {
                // A 5 by 4 sheet; each particle gets a random start frame and the flat frame curve
                // keeps it there, so grains vary without animating.
                var tsa = ps.textureSheetAnimation; tsa.enabled = true; tsa.numTilesX = 5; tsa.numTilesY = 4;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 0)));
                tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f); tsa.cycleCount = 1;
            }
            ps.Play(); return ps;
        }

        /// <summary>
        /// Emits one particle at a time so each gets its own random offset and velocity; a missing
        /// system or n &lt;= 0 emits nothing.
        /// </summary>
        private static void Emit(ParticleSystem ps, Vector3 at, Vector3 vel, int n, float jitter, float spread)
        {
            if (!ps || n <= 0) return;
            ParticleSystem.EmitParams ep = default;
            for (int i = 0; i < n; i++) { ep.position = at + Random.insideUnitSphere * jitter; ep.velocity = vel + Random.insideUnitSphere * spread; ps.Emit(ep, 1); }
        }

        /// <summary>Staggered trigger noise in [0,1]; x is the lateral coordinate.</summary>
        private float Noise(float x, float t) { return Mathf.PerlinNoise(x + seedF, t + seedF * .37f); }

        /// <summary>
        /// Local frame of the wave: x lateral, y height, z along the path; the mesh uses the same
        /// coordinates because the root copies origin and Rot.
        /// </summary>
        private Vector3 ToWorld(float x, float y, float z) { return actor.origin + actor.Rot * new Vector3(x, y, z); }

        /// <summary>Does the ground exist at local (x, nearY+h, z)?  Also returns its local height.</summary>
        private bool Ground(float x, float z, float nearY, out float y)
        {
            // The ray starts 3.5 above the hint and reaches 12 down, so it finds ground from 3.5
            // above to 8.5 below it; only the world layer counts and triggers are ignored.
            if (Physics.Raycast(ToWorld(x, nearY + 3.5f, z), Vector3.down, out RaycastHit hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.55f)
            {
                // The hit point goes back into the wave's local frame, so the stored value is a
                // height relative to origin.
                y = (Quaternion.Inverse(actor.Rot) * (hit.point - actor.origin)).y;
                return true;
            }
            // On a miss the hint is returned, so callers keep their previous height.
            y = nearY; return false;
        }

        /// <summary>
        /// Scans two rows: the front at distance front, and the back BackLen*H behind it.
        /// </summary>
        private void SampleGround(float front, float H)
        {
            float half = actor.width * .5f;
            // Only every fourth column and the last are raycast. The columns in between are filled
            // in by interpolation below, which keeps each scan to a few dozen rays.
            for (int i = 0; i <= NX; i = i < NX && i + 4 > NX ? NX : i + 4)
            {
                // Column i to lateral position: i 0 is -half, i 130 is +half.
                float x = i / (float)NX * 2f - 1f, lx = x * half;
                if (Ground(lx, front, gFront[i], out float y1)) gFront[i] = y1;
                // gBack holds the back row, where the profile's rear foot meets the ground.
                if (Ground(lx, front - WaveActor.BackLen * H, gBack[i], out float y2)) gBack[i] = y2;
            }
            // resample to every column so the V stays continuous
            for (int i = 0; i < NX; i++) if (i % 4 != 0)
            {
                // Lerps between the raycast columns around i; for example i 6 uses a 4, d 8 and f
                // 0.5, and i 129 uses a 128, d 130 and f 0.5.
                int a = (i / 4) * 4, d = Mathf.Min(NX, a + 4); float f = (i - a) / (float)Mathf.Max(1, d - a);
                gFront[i] = Mathf.Lerp(gFront[a], gFront[d], f); gBack[i] = Mathf.Lerp(gBack[a], gBack[d], f);
            }
        }

        /// <summary>
        /// Runs after every Update, so the actor has already advanced for this frame.
        /// </summary>
        void LateUpdate()
        {
            // Only this component is removed when the actor is gone; no further frames are drawn.
            if (!actor) { Destroy(gameObject.GetComponent<WaveLook>()); return; }
            // b is the normalised wall height from HeightAt, and front the distance of the crest
            // along the path.
            float t = actor.Age, b = actor.HeightAt(t), front = actor.FrontAt(t), H = actor.height, half = actor.width * .5f;
            float now = Time.time;

            // 0 until TravelEnd, then climbs to 1 over CollapseT seconds; 1.8 s past TravelEnd
            // with CollapseT 3.6 gives 0.5.
            float endT = t > actor.TravelEnd ? Mathf.Clamp01((t - actor.TravelEnd) / CollapseT) : 0f;
            // crashK is complete at endT 0.35, about 1.26 s in; dissK starts only at endT 0.7 and
            // completes at 1.
            float crashK = Smooth(endT / 0.35f);                // the wall falls forward and breaks
            float dissK = Smooth((endT - 0.7f) / 0.3f);         // and sinks into the ground
            if (endT > 0f)
            {
                // The wall falls: height drops from 1.0 to 0.07 and the front slides forward.
                b = Mathf.Lerp(1f, 0.07f, Smooth(endT / 0.8f));
                // The front slides 8 units, fully by endT 0.7; at endT 0.35, Smooth(0.5) = 0.5
                // gives +4.
                front += 8f * Smooth(endT / 0.7f);
            }
            // 0 throughout travel, then rises to 1 over WaveActor.Settle seconds after TravelEnd.
            float settleK = Mathf.Clamp01((t - actor.TravelEnd) / WaveActor.Settle);
            // Fades the quicksand field out over the last 0.8 s before SettleEnd + field.
            float fieldFadeK = Mathf.Clamp01((t - actor.SettleEnd - actor.field + 0.8f) / 0.8f);

            // The root follows the actor every frame, so local mesh coordinates match the ToWorld
            // transform.
            transform.position = actor.origin; transform.rotation = actor.Rot;

            // ---- ground, rescanned on a stagger ---------------
            if (now - lastGround > 0.05f)
            {
                // The time is stored before the scan, so scans stay at least 0.05 s apart.
                lastGround = now;
                // Scaling by max(0.3, b) keeps the back row at least 0.3*H*BackLen behind the
                // front, even while the wall is low.
                SampleGround(front, H * Mathf.Max(0.3f, b));
            }

            // ---- the eruption: a burst of sand ripping upward as the ground splits -------
            if (!erupted && t > 0.02f)
            {
                // Fires once, on the first frame past 0.02 s.
                erupted = true;
                for (int i = 0; i < 7; i++)
                {
                    // Seven puffs from -0.9 to +0.9 of the half-width along the start line.
                    float fx = (i / 6f * 2f - 1f) * half * 0.9f;
                    SandVfx.Puff(ToWorld(fx, 0.3f, WaveActor.StartZ), 2.2f, Vector3.up, 4, 8, 1.2f);
                }
                Fx.Debris(ToWorld(0f, 0.5f, WaveActor.StartZ), half * 0.6f, 10, 9f, 1.4f, 1.2f, null);
                ShakeEmitter.CreateSimpleShakeEmitter(ToWorld(0f, 0f, WaveActor.StartZ), new Wave { amplitude = 2.2f, frequency = 18f }, 0.6f, 45f, true);
            }

            // Below b 0.01 the mesh is left as it was and its renderer is turned off.
            bool visible = b > 0.01f;

            if (visible)
            {
                for (int xi = 0; xi <= NX; xi++)
                {
                    float x = xi / (float)NX * 2f - 1f, absx = Mathf.Abs(x), lateral = x * half;
                    // Column height is EdgeHeight times a slow noise factor of about 0.72 to 1.14,
                    // plus spikes of up to about 0.23 where a faster noise passes 0.45.
                    float Y = H * b * WaveActor.EdgeHeight(x) * (0.72f + 0.42f * Noise(lateral * .085f, now * .38f)
                        + 0.42f * Mathf.Max(0, Noise(lateral * .3f + 5f, now * .9f) - 0.45f));
                    // 0 inside |x| < 0.8 and 1 at the ends; squared, it pushes the ends forward by
                    // up to 0.35H, and |x| 0.9 gives 0.0875H.
                    float tear = Mathf.InverseLerp(0.8f, 1f, absx);
                    // Columns lag behind the centre by Lag*H*Sq(x) and wobble by up to ±0.125H
                    // along the path.
                    float Z = -WaveActor.Lag * H * WaveActor.Sq(x) + (Noise(lateral * .06f + 11f, now * .6f) - 0.5f) * H * .25f + tear * tear * H * .35f;
                    // Stretch of the front face: 1 before TravelEnd. In the collapse it rises to
                    // 1.9 by endT 0.25 and eases back to 1.36 by endT 0.8.
                    float lee = 1f + (endT > 0f ? .9f * Smooth(endT / .25f) * (1f - .6f * Smooth((endT - .3f) / .5f)) : settleK * .9f);
                    // bottomK is 1 for the whole collapse. While rising it goes from 0.35 at b = 0
                    // to 1 at b = 1, so the bottom row sinks about 0.23 units at b = 0 and not at
                    // all at full height.
                    float bottomK = Mathf.Lerp(.35f, 1f, endT > 0f ? 1f : b);

                    for (int yi = 0; yi < NP; yi++)
                    {
                        Vector2 p = prof[yi]; float lf = p.x < 0f ? 1f : 0f;
                        // Points ahead of the origin scale with H*b*lee; points behind span
                        // BackLen/1.1 of H and shrink to 55% at b 0. The rear-most point at x
                        // -0.98 sits 0.98*H*BackLen/1.1 back at full height.
                        float X = p.x > 0f ? p.x * H * b * lee : p.x * H * (WaveActor.BackLen / 1.1f) * Mathf.Lerp(.55f, 1f, b);
                        // Crashing flattens everything above y 0.3: at crashK 1 the peak at y 1.06
                        // keeps 1 - 0.4*0.76 = 0.696 of its height.
                        float Ym = p.y * Y * (1f - .4f * crashK * Mathf.Clamp01(p.y - .3f));
                        // Ground is blended from the front row at p.x >= 0 to the back row at p.x
                        // = -1.1; dissK sinks the whole body 1.6 units.
                        float gh = Mathf.Lerp(gFront[xi], gBack[xi], Mathf.Clamp01(-p.x / 1.1f)) - 1.6f * dissK;
                        // In the collapse the front stretches up to 2.6 times and the back up to
                        // 1.9 times.
                        if (endT > 0f) { float extra = p.x > 0f ? 1f + 1.6f * Smooth(endT / .6f) : 1f + 0.9f * Smooth(endT / .8f); X *= extra; }

                        // Central difference along the profile, one-sided at the first and last
                        // row.
                        Vector2 dh = prof[Mathf.Min(NP - 1, yi + 1)] - prof[Mathf.Max(0, yi - 1)];
                        // The tangent turned 90 degrees gives the profile normal; nrm.y displaces
                        // height and nrm.x displaces along the path.
                        Vector2 nrm = new Vector2(-dh.y, dh.x).normalized;
                        // 0 at the base and full from p.y 0.25; it holds up with max(b,
                        // 0.5(1-endT)) and is boosted by up to 2.2 times at endT 0.5.
                        float bevelK = Mathf.Clamp01(p.y * 4f) * Mathf.Max(b, 0.5f * (1f - endT)) * (1f + 1.2f * endT * (1f - endT) * 4f);
                        // Two noise layers scroll along arc over time, so bulges travel across the
                        // profile; points with p.x < 0.1 get twice the coarse amplitude and an
                        // extra sine ripple.
                        float displace = H * ((p.x < .1f ? .3f : .15f) * (Noise(lateral * .11f + 3f, arc[yi] * 1.9f - now * 1.5f) - 0.45f)
                                              + .09f * (Noise(lateral * .37f + 9f, arc[yi] * 5.5f - now * 2.8f) - 0.5f)
                                              + (p.x < .1f ? 0.035f * Mathf.Sin(arc[yi] * 14f - now * 9f + lateral * 0.25f) : 0f)) * bevelK;

                        // The bottom row sinks a little while the wall is still rising.
                        float convergeY = -0.35f * (1f - bottomK) * (p.y <= .05f ? 1f : 0f);

                        // Local coordinates: the root already carries origin and Rot, so no
                        // ToWorld here.
                        verts[xi * NP + yi] = new Vector3(lateral, gh + Ym + nrm.y * displace + convergeY, front + Z + X + nrm.x * displace);
                        // UVs run along the profile and scroll over time, so the texture flows up the face.
                        uvs[xi * NP + yi] = new Vector2(lateral * .2f, arc[yi] * H * .2f - now * 2.6f + lf * 0f);
                    }
                }
                // Normals are recomputed because the shape changes every frame; bounds are
                // recomputed so culling follows the moving wall.
                mesh.vertices = verts; mesh.uv = uvs; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            }
            // Toggled only on change to avoid setting the renderer every frame.
            if (rend.enabled != visible) rend.enabled = visible;
            // Stays 1 until endT 0.82, then fades to 0 at endT 1.
            float liveK = endT > 0f ? 1f - Smooth((endT - .82f) / .18f) : 1f;
            // While rising, fade is b*3, so the body is opaque from b 1/3; in the collapse only
            // liveK applies. Rocks share the same block.
            mpb.SetFloat(fadeId, Mathf.Clamp01((endT > 0f ? 1f : b) * 3f) * liveK);
            rend.SetPropertyBlock(mpb);
            foreach (Renderer r in rockRends) if (r) r.SetPropertyBlock(mpb);

            // ---- debris riding the wave -----------------------
            for (int i = 0; i < streaks.Count; i++)
            {
                Transform g = streaks[i];
                // Streaks vanish once the collapse passes endT 0.25.
                if (!visible || endT > .25f) { g.gameObject.SetActive(false); continue; }
                g.gameObject.SetActive(true);
                // Spread over ±0.9 with a ±0.02 offset by parity; with 16 streaks, i 0 sits at
                // -0.824.
                float x = (i + .5f) / streaks.Count * 1.8f - .9f + (i % 2 == 0 ? .02f : -.02f), lat = x * half;
                // Each streak cycles about every 0.91 s, with phase offset by index.
                float u = Mathf.Repeat(now * 1.1f + i * .43f, 1f);
                float Y = H * b * WaveActor.EdgeHeight(x);
                float Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                // Nearest mesh column, clamped so it stays a valid index into the ground arrays.
                int xi = Mathf.Clamp(Mathf.RoundToInt((x * .5f + .5f) * NX), 0, NX);
                float sink = 0.12f + 0.8f * u;                    // spawned inside the sheet
                float gh = Mathf.Lerp(gBack[xi], gFront[xi], sink);
                // As u grows a streak slides from the back slope toward the crest, rising with
                // sink.
                float zPos = front + Z - H * WaveActor.BackLen * b * (1f - sink) * .95f - 0.7f;
                g.localPosition = new Vector3(lat, gh + Y * sink, zPos);
                g.localRotation = Quaternion.Euler(30f + 25f * u, (i % 2 == 0 ? 180f : 0f) + (i % 3 - 1) * 10f, 0f);
                // Scale swells and shrinks over each cycle through sin(uπ), never below 0.01.
                float s = Y * .34f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI) + 0.010f;
                g.localScale = new Vector3(s * 1.2f, s * 1.4f, s * 1.2f);
            }
            // ---- rocks popping up and settling back ------------
            for (int i = 0; i < rocks.Count; i++)
            {
                Transform g = rocks[i];
                // Rocks also hide while the wall is below 30% height.
                if (!visible || b < .3f || endT > .3f) { g.gameObject.SetActive(false); continue; }
                g.gameObject.SetActive(true);
                float x = (i + .5f) / rocks.Count * 1.6f - .8f, lat = x * half;
                // About a 1.82 s cycle per rock.
                float u = Mathf.Repeat(now * .55f + i * .29f, 1f);
                float Y = H * b * WaveActor.EdgeHeight(x);
                float Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                float phase = u * Mathf.PI * 2f;
                // x stays within ±0.8, so this index lands between columns 13 and 117 without
                // clamping.
                float ghR = gFront[Mathf.RoundToInt((x * .5f + .5f) * NX)];
                // Circular bob: height 0.62 ± 0.22 of the column, forward and back by 0.12H.
                g.localPosition = new Vector3(lat, ghR + Y * (0.62f + 0.22f * Mathf.Sin(phase)), front + Z + H * .12f * Mathf.Cos(phase));
                g.localRotation = Quaternion.Euler(u * 720f + i * 40f, i * 70f, u * 300f);
                float s = 1.2f + (i % 3) * 0.5f; g.localScale = Vector3.one * s;
            }

            // ---- foot shower: the ground ahead of the crest flung forward ------
            float dt = Time.deltaTime;
            Vector3 fwd = actor.dir;
            // The collapse shower runs from endT 0 to 0.95.
            if (visible && endT > 0f && endT < 0.95f)
            {
                // During the collapse the showers keep running and fade out towards its end.
                float fs2 = Mathf.Max(1f, actor.width / 30f) * .8f;
                float fk = 1f - endT;                           // fades out as the collapse nears completion at t=1
                // Per-second rates times frame time; at 60 fps with fk 1 and fs2 0.8,
                // 220*0.0167*0.8 ≈ 2.9 gives 3 grains.
                int nSpray = Mathf.RoundToInt(dt * 220f * fk * fs2);
                // The random half adds rounding jitter, so a rate below one per frame still emits
                // on some frames.
                int nDust = Mathf.RoundToInt(dt * 34f * fk * fs2 + Random.value * .5f);
                int nFoot = Mathf.RoundToInt(dt * 90f * fk * fs2);
                for (int i = 0; i < nSpray; i++)
                {
                    float x = Random.Range(-.9f, .9f), lat = x * half;
                    int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Y = H * b * WaveActor.EdgeHeight(x);
                    Emit(spray, ToWorld(lat, gFront[xi] + Y * Random.Range(.55f, 1f), front + H * b * Random.Range(.1f, .5f)),
                         fwd * Random.Range(1f, 4f) + Vector3.up * Random.Range(-1f, 1.5f), 1, .5f, 1.6f);
                }
                for (int i = 0; i < nDust; i++)
                {
                    float x = Random.Range(-.95f, .95f), lat = x * half; int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    Emit(dust, ToWorld(lat, gFront[xi] + Random.Range(0.3f, 2f), front + H * b * 0.6f + Random.Range(0f, 4f)),
                         fwd * Random.Range(2f, 6f) + Vector3.up * Random.Range(.3f, 1.2f), 1, 2f, 3.2f);
                }
                for (int i = 0; i < nFoot; i++)
                {
                    float x = Random.Range(-.9f, .9f), lat = x * half; int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Y = H * b * WaveActor.EdgeHeight(x);
                    Emit(foot, ToWorld(lat, gBack[xi] + Y * Random.Range(.6f, 1.05f), front - Random.Range(0f, H * .4f)),
                         Random.insideUnitSphere * 2f + Vector3.up * 1.2f + fwd * 1.5f, 1, .8f, 2.2f);
                }
                // rock sounds at the front
                if (now - lastRock > 0.5f && endT < 0.6f)
                {
                    lastRock = now;
                    SandVfx.SfxAt(Random.value < .5f ? "S_Sand4" : "S_RockDeep", ToWorld(Random.Range(-half, half) * .6f, 2f, front));
                }
            }
            // ---- grain trails: hundreds of fast grains arcing over and down the face -------
            if (visible && settleK < 1f && endT <= 0f)
            {
                float fs = Mathf.Max(1f, actor.width / 30f) * .85f;
                // All rates scale with b, so a low wall sheds little.
                int nSpray = Mathf.RoundToInt(dt * 260f * b * fs);          // dust heads shed off the crest
                int nDust = Mathf.RoundToInt(dt * 48f * b * fs + Random.value * 0.6f);  // the break puff
                int nFoot = Mathf.RoundToInt(dt * 22f * b * fs + Random.value * 0.6f);  // low dust at the foot
                int nTrickle = Mathf.RoundToInt(dt * 320f * b * fs);        // flowing back behind

                for (int i = 0; i < nSpray; i++)
                {
                    float x = Random.Range(-.92f, .92f), lat = x * half;
                    int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Y = H * b * WaveActor.EdgeHeight(x);
                    float Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                    // Spray leaves the crest faster than the wave moves and flies upward.
                    Emit(spray, ToWorld(lat, gFront[xi] + Y * 1.04f, front + Z + H * b * 0.3f),
                         fwd * (actor.speed + Random.Range(5f, 10f)) + Vector3.up * Random.Range(5f, 11f), 1, .6f, 2f);
                }
                for (int i = 0; i < nDust; i++)
                {
                    float x = Random.Range(-.9f, .9f), lat = x * half; int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Y = H * b * WaveActor.EdgeHeight(x), Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                    // 45% of break puffs hang behind the crest and drift up; the rest are pushed
                    // ahead at 0.8 of the wave's speed.
                    bool up = Random.value < .45f;
                    Emit(dust, ToWorld(lat, gFront[xi] + Y * Random.Range(.7f, 1.1f), front + Z + H * b * (up ? Random.Range(-.7f, -.2f) : Random.Range(-.1f, .4f))),
                         up ? fwd * actor.speed * .25f + Vector3.up * 3f : fwd * actor.speed * .8f + Vector3.up * 2.5f, 1, 1.5f, 2.5f);
                }
                for (int i = 0; i < nFoot; i++)
                {
                    float x = Random.Range(-.95f, .95f), lat = x * half; int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                    Emit(foot, ToWorld(lat, gFront[xi] + .8f, front + Z + H * b * 0.3f),
                         fwd * (actor.speed + 3f) + Vector3.up * 1.5f, 1, 1f, 2.5f);
                }
                for (int i = 0; i < nTrickle; i++)
                {
                    float x = Random.Range(-.9f, .9f), lat = x * half; int xi = Mathf.RoundToInt((x * .5f + .5f) * NX);
                    float Y = H * b * WaveActor.EdgeHeight(x), Z = -WaveActor.Lag * H * WaveActor.Sq(x);
                    float along = Random.Range(.2f, .9f);
                    // Trickle starts on the back slope, between 20% and 90% of the way up.
                    Emit(trickle, ToWorld(lat, gBack[xi] + Y * along, front + Z - H * WaveActor.BackLen * (1f - along) * .9f - .6f),
                         fwd * (actor.speed * .8f) + Vector3.up * 7f, 1, .5f, 1.2f);
                }

                if (now - lastShake > 0.3f)
                {
                    // Shake every 0.3 s, with strength proportional to b.
                    lastShake = now; ShakeEmitter.CreateSimpleShakeEmitter(ToWorld(0f, 0f, front), new Wave { amplitude = 1.1f * b, frequency = 14f }, 0.45f, 40f, true);
                }
                // lastRock is shared with the collapse branch, so both phases keep one sound
                // timer.
                if (now - lastRock > 0.45f && t > .55f)
                {
                    lastRock = now; SandVfx.SfxAt(Random.value < .5f ? "S_RockBig" : "S_RockDeep", ToWorld(Random.Range(-half, half) * .6f, 2f, front));
                    // the dune ripping open at the feet ahead of the front
                    if (Random.value < 0.5f) SandVfx.SfxAt("S_Reppu", ToWorld(0f, 4f, front));
                }
            }

            // ---- the settling dust puff --------------------
            if (settleK > 0f && !settledFx)
            {
                // Fires once, on the first frame past TravelEnd.
                settledFx = true;
                // Six puffs across ±0.85 of the half-width, 2 units ahead of the front.
                for (int i = 0; i < 6; i++) { float x = (i / 5f * 2f - 1f) * half * .85f; SandVfx.Puff(ToWorld(x, 1.5f, front + 2f), 2.6f, actor.dir + Vector3.up * .4f, 4, 8, 1.2f); }
                SandVfx.SfxAt("S_Sand4", ToWorld(0f, 2f, front));
                SandVfx.SfxAt("S_GroundHit", ToWorld(0f, 1f, front));
            }

            // ---- the quicksand field ------------------------
            UpdateField(t, front, fieldFadeK);
        }

        private void BuildField()
        {
            // The field runs from 7 units out to dist + 4.
            float from = 7f, to = actor.dist + 4f;
            float depthC = to - from;
            // Rows every 1.5 units, at least 4; dist 40 gives depth 37, FZ 25 and 31*26 = 806
            // vertices.
            FZ = Mathf.Max(4, Mathf.RoundToInt(depthC / 1.5f));

            int n = (FX + 1) * (FZ + 1);
            fieldBase = new Vector3[n]; fieldVerts = new Vector3[n];
            Vector2[] uv = new Vector2[n];
            List<int> tris = new List<int>();
            float half = actor.width * .5f;
            bool[] has = new bool[n];
            for (int i = 0; i <= FX; i++)
            {
                // The height hint carries along z within each column, so each ray starts near the
                // slope found by the last one.
                float prevY = 0f;
                for (int j = 0; j <= FZ; j++)
                {
                    // Lateral extent shrinks with EdgeHeight(x)*1.05, and z is bent back by the
                    // wave's lag, so rows follow the wave's shape.
                    float x = (i / (float)FX * 2f - 1f), lat = x * half * WaveActor.EdgeHeight(x) * 1.05f;
                    float z = from + depthC * j / FZ - WaveActor.Lag * actor.height * WaveActor.Sq(x);
                    bool hit = Ground(lat, z, prevY, out float y);
                    if (hit) prevY = y;
                    // Misses are flagged but still stored, at the carried height.
                    has[j * (FX + 1) + i] = hit;
                    fieldBase[j * (FX + 1) + i] = new Vector3(lat, y, z);
                    // World-scaled UVs keep the sand tiling the same size on every field.
                    uv[j * (FX + 1) + i] = new Vector2(lat * .14f, z * .14f);
                }
            }
            // The field is indexed row-major (j*(FX+1)+i), unlike the wave's column-major layout.
            for (int j = 0; j < FZ; j++) for (int i = 0; i < FX; i++)
            {
                int a = j * (FX + 1) + i, b = a + FX + 1;
                // A quad is kept only when all four corners hit ground and its diagonal rises no
                // more than 2.5 units.
                if (!has[a] || !has[b] || !has[a + 1] || !has[b + 1]) continue;
                if (Mathf.Abs(fieldBase[a].y - fieldBase[b + 1].y) > 2.5f) continue;
                tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            var go = new GameObject("GaaraQuicksand"); go.transform.SetParent(transform, false);
            fieldMesh = new Mesh { name = "GaaraQuicksand" }; fieldMesh.MarkDynamic(); fieldMesh.vertices = fieldBase; fieldMesh.uv = uv; fieldMesh.SetTriangles(tris, 0); fieldMesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = fieldMesh;
            fieldRend = go.AddComponent<MeshRenderer>(); fieldRend.sharedMaterial = FieldMat; fieldRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Hidden until UpdateField turns it on.
            fieldRend.enabled = false;
            fieldCols = new Color[n];
        }

        /// <summary>
        /// endK is the fade computed in LateUpdate: 0 until 0.8 s before SettleEnd + field, 1
        /// after.
        /// </summary>
        private void UpdateField(float t, float front, float endK)
        {
            // Nothing happens before 0.33 s.
            if (!fieldRend || t < 0.33f) return;
            fieldRend.enabled = endK < 1f;
            if (!fieldRend.enabled) return;
            float now = Time.time;
            for (int i = 0; i < fieldBase.Length; i++)
            {
                Vector3 p = fieldBase[i];
                // 0 within 1 unit of the front and 1 from 7 units behind, so sand shows only in
                // the wake.
                float behind = Mathf.Clamp01((front - p.z - 1f) / 6f);
                // Fraction of the half-width; edge fades from 0.55 to 0.95 of it.
                float radial = Mathf.Abs(p.x) / Mathf.Max(1f, actor.width * .5f);
                float edge = 1f - Mathf.SmoothStep(0.55f, 0.95f, radial);
                // Two Perlin octaves weighted 0.7 and 0.3, offset by seedF so each wave gets its
                // own patches.
                float churn = Mathf.PerlinNoise(p.x * .11f + seedF, p.z * .11f) * .7f + Mathf.PerlinNoise(p.x * .37f + 3f, p.z * .37f + seedF) * .3f;
                float rough = Mathf.SmoothStep(.32f, .62f, churn);     // which patches hold soft sand at all
                // Lifted 0.06 above the ground, plus a travelling ripple of 0.05 only where rough.
                fieldVerts[i] = new Vector3(p.x, p.y + 0.06f + 0.05f * Mathf.Sin(p.x * .8f + p.z * .5f - now * 1.6f) * rough, p.z);
                // At full rough, centre, well behind and no fade, alpha is 0.85.
                fieldCols[i] = new Color(1f, 1f, 1f, .85f * rough * edge * behind * (1f - endK));
            }
            fieldMesh.vertices = fieldVerts; fieldMesh.colors = fieldCols; fieldMesh.RecalculateBounds();
            // Chance dt*6 per frame, about six bubbles a second, only before the fade starts.
            if (Random.value < Time.deltaTime * 6f && endK <= 0f)
            {
                // a bubble rising through the sand
                Vector3 a = fieldBase[Random.Range(0, fieldBase.Length)];
                // Bubbles rise only more than 4 units behind the front.
                if (front - a.z > 4f) SandVfx.Puff(ToWorld(a.x, a.y + .2f, a.z), .8f, Vector3.up, 1, 4, 1f);
            }
        }

        /// <summary>
        /// Clamped smoothstep 3x² - 2x³; Smooth(0.5) = 0.5 and anything past 1 stays 1.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// The runtime meshes are destroyed here; the materials are static and shared, so they
        /// stay.
        /// </summary>
        void OnDestroy() { if (mesh) Object.Destroy(mesh); if (fieldMesh) Object.Destroy(fieldMesh); }
    }
}
