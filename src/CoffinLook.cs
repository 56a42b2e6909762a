/*
 * Draws and animates the sand coffin around one CoffinActor's victim. On its first LateUpdate it
 * measures the victim's hurtboxes and model renderers, then builds a dynamic wrap mesh, ribbon
 * meshes, particle systems and sand drips. After that, every LateUpdate rebuilds those meshes from
 * a procedural surface: non-heavy victims get the upright tear shape from Tear, heavy ones the
 * squat shape from P with a folded lip. The actor's fields drive the phases: rise over RiseT, idle
 * breathing, a countdown to actor.crushAt that squeezes the coffin and the victim's model, then
 * Burst and Collapse, or a fade and crumble when crushAt is set below -1. Static per-frame
 * counters share sounds, shakes and grain budgets among all coffins, and Live counts built coffins
 * so crowds thin out drips and mesh refreshes.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace GaaraMod
{
    /// <summary>
    /// The crushing coffin. It stands on the ground (footPosition) around the victim,
    /// with a tapered tail hanging below the body, squeezes during the crush and
    /// then bursts into pouring sand.
    /// </summary>
    public sealed class CoffinLook : MonoBehaviour
    {
        /// <summary>
        /// The CoffinActor this look follows; if it goes missing, the next LateUpdate calls
        /// Cleanup.
        /// </summary>
        public CoffinActor actor;
        /// <summary>
        /// Number of coffins that have run Build and not yet been destroyed. Build increments it
        /// and OnDestroy decrements it only when built, so the two stay paired. Drip rate, grain
        /// convergence and idle mesh refresh all read it to throttle crowds.
        /// </summary>
        public static int Live;

        /// <summary>
        /// Runtime switch for the width cap and tail blunting in Build: any value above 0.5 turns
        /// them on. It also gates the only assignment of ds and dh.
        /// </summary>
        public static float MasterOn = 1f;
        /// <summary>
        /// Target radius as a fraction of bodyH, applied only once bodyH exceeds CapFrom.
        /// </summary>
        public static float WidthCap = 0.48f;
        public static float CapFrom = 3.2f;
        /// <summary>
        /// Reference radius and height: ds is the larger radius divided by RefR and dh is h divided
        /// by RefH, each held at least 1.
        /// </summary>
        public static float RefR = 1.7f;
        public static float RefH = 5.8f;
        /// <summary>
        /// Margin added to a hurtbox extent. A width-capped radius never shrinks below min(own
        /// radius, extent + Floor).
        /// </summary>
        public static float Floor = 0.25f;
        /// <summary>Footprint/height above this is a slab and is not width-capped.</summary>
        public static float LongRatio = 1.12f;
        /// <summary>
        /// Fraction of the tail kept for blunt coffins; BluntMin is the blunt tail's tip width,
        /// replacing 0.14.
        /// </summary>
        public static float BluntTail = 0.6f;
        public static float BluntMin = 0.45f;
        /// <summary>
        /// Values above 0.5 select the cubic snap and the high-frequency shiver during the crush,
        /// and call BurialFx.Pressure on burst.
        /// </summary>
        public static float BurialV2 = 1f;
        /// <summary>
        /// Values above 0.5 hand the drips to StreamPour on burst instead of releasing them.
        /// </summary>
        public static float PourOn = 1f;
        /// <summary>
        /// Seconds the coffin takes to rise. rise = age / RiseT drives the growth ease, the seal
        /// puff and the breathing.
        /// </summary>
        public static float RiseT = 0.45f;
        /// <summary>
        /// Shader property ID, cached once, for the fade value pushed through the property block
        /// every frame.
        /// </summary>
        static int FadeId = Shader.PropertyToID("_Fade");
        /// <summary>
        /// With BurialV2 on, snap runs from crush = SnapFrom to SnapFrom + SnapLen (0.78 to 0.95),
        /// and the squeeze factor falls to SnapR as snap reaches 1.
        /// </summary>
        public static float SnapFrom = 0.78f;
        public static float SnapLen = 0.17f;
        public static float SnapR = 0.78f;
        public static float TailPow = 1.25f;
        public static float MeshTail = 0.45f;
        /// <summary>
        /// UPRIGHT: the tail's length, a fraction of the victim's height, hanging below
        /// the body.
        /// </summary>
        public static float TailLen = 0.95f;
        /// <summary>
        /// Depth of the crush folds: at full crushFold the radius loses FoldDepth times 0.55 to
        /// 1.15 of itself, depending on the Fold pattern.
        /// </summary>
        public static float FoldDepth = 0.55f;
        Renderer fallR;
        /// <summary>
        /// Vertices for the falling ribbon: 11 pairs, matching the 10 quads FallStream indexes.
        /// </summary>
        Vector3[] fv = new Vector3[22];
        Vector2[] fuv = new Vector2[22];
        /// <summary>
        /// Secondary drips. Upright coffins get two on the tail, heavy ones get three around the
        /// base. The list is emptied whenever they are released or passed on.
        /// </summary>
        readonly List<SandTrickle> grips = new List<SandTrickle>();
        /// <summary>1 while standing, 0 when reclaimed.</summary>
        float fade = 1f;
        /// <summary>
        /// burst is set by Burst and routes LateUpdate into Collapse. gone is set by Cleanup and
        /// stops all updates. cracked ensures the material swap and anticipation sounds happen
        /// once.
        /// </summary>
        bool burst, gone, cracked;
        /// <summary>
        /// Three ribbon meshes; their vertex arrays in sv and suv hold HS pairs each.
        /// </summary>
        readonly Mesh[] streams = new Mesh[3];
        readonly Renderer[] streamR = new Renderer[3];
        Vector3[][] sv = new Vector3[3][];
        Vector2[][] suv = new Vector2[3][];
        /// <summary>
        /// seed is derived from the actor's start time and offsets every noise lookup, so coffins
        /// that start at different times differ in shape. burstT is the Time.time of the burst that
        /// Collapse measures from.
        /// </summary>
        float seed, burstT;

        bool built;
        bool sealedFx;
        /// <summary>
        /// Victim's footPosition height when built; FallStream drops to it and StreamPour pours
        /// onto it.
        /// </summary>
        float groundY;
        Mesh fallM;
        Renderer wrapR;
        Vector3[] wv0;
        /// <summary>
        /// Set once within 0.067 s of crushAt, so that coffin's camera shake fires only once.
        /// </summary>
        bool punched;
        Mesh wrap;
        Vector3[] wv;
        Vector2[] wuv;
        /// <summary>
        /// Wrap grid: NR+2 rings of NS+1 vertices, the extra ring being either the upright top or
        /// the heavy lip, with the seam column duplicated so UVs can wrap. HS is the vertex-pair
        /// count of each stream ribbon.
        /// </summary>
        const int NR = 30, NS = 30, HS = 40;
        /// <summary>
        /// Strand grid: SN strands, SR+1 rings each, SS+1 vertices per ring. Strands hard-codes the
        /// same 8, 10 and 6.
        /// </summary>
        const int SN = 8, SR = 9, SS = 5;
        MaterialPropertyBlock mpb;
        /// <summary>
        /// World position of the coffin's local origin. LateUpdate copies it to the transform, so
        /// every mesh vertex is an offset from it.
        /// </summary>
        Vector3 baseP;
        /// <summary>
        /// Offset from the victim's transform to baseP, fixed in Build, which lets an upright
        /// coffin track a moving victim.
        /// </summary>
        Vector3 follow;
        bool upright;
        bool blunt;
        /// <summary>
        /// Half-length random direction. It pushes the tail sideways and the body top along it,
        /// giving each coffin its own lean.
        /// </summary>
        Vector2 leanDir;
        float rx, rz, h;
        /// <summary>
        /// tailL is the tail length in world units; tb is the fraction of h the tail takes up, i.e.
        /// where Tear switches from tail to body.
        /// </summary>
        float tailL, tb;
        SandTrickle drip;
        ParticleSystem swirl, trickle, jets;
        float lastJet;
        /// <summary>
        /// crushFold equals snap during the crush and adds angle-dependent folds. crushRip, up to
        /// 1.7, adds a fast travelling ripple in Tear.
        /// </summary>
        float crushFold, crushRip;
        /// <summary>
        /// Vertical scale about the pivot height, lowered to 0.95 by press and pulsed by the crush
        /// pulse.
        /// </summary>
        float ySc = 1f;
        static Material streamMat;
        static Material coffinMat;
        static bool pourWarm;
        /// <summary>
        /// Static counters shared by all coffins and reset on the first coffin to use them in a new
        /// frame; they cap how many bursts, shakes and sounds happen per frame.
        /// </summary>
        static int burstFrame, burstsThisFrame;
        static int jetsThisFrame, shakeN;
        /// <summary>
        /// Last frames the anticipation sounds, jet counter, shake counter and burst sounds were
        /// handled, compared against Time.frameCount.
        /// </summary>
        static int anticipFrame = -1, jetFrame = -1, shakeFrame = -1, sfxFrame = -1;
        Vector3 burstC, pourFrom;
        float burstR;
        /// <summary>
        /// 0 to 2, from the burst order in its frame; it offsets Collapse's every-other-frame grain
        /// emission so coffins bursting together alternate.
        /// </summary>
        int pourStagger;
        Vector3 pendC;
        float pendR, pendSc;
        /// <summary>
        /// When pendFrame is positive and reached, LateUpdate spawns debris and 12 grains at pendC
        /// and clears it.
        /// </summary>
        int pendFrame = -1;
        /// <summary>
        /// Frame from which Collapse may hide the wrap; int.MaxValue keeps it shown until Burst
        /// sets it.
        /// </summary>
        int hideFrame = int.MaxValue;
        Transform sqT;
        Vector3 sqBase;
        /// <summary>
        /// Captured on the first SqueezePrisoner call: the victim's model transform and its
        /// original localScale, restored in Collapse, Cleanup and OnDestroy.
        /// </summary>
        bool sqSet;

        /// <summary>
        /// Shared ribbon material, created on first access from the first texture Media finds,
        /// falling back to Fx.Cloud, with a mid-grey tint.
        /// </summary>
        public static Material StreamMat
        {
            get
            {
                if (!streamMat)
                {
                    Texture2D tex = Media.Texture("Gaara_streak.png")
                        ?? Media.Texture("Storm_3garspl1_snd02_b_0.png");
                    streamMat = Fx.AlphaTex(tex ? tex : Fx.Cloud);
                    streamMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 1));
                }
                return streamMat;
            }
        }

        /// <summary>
        /// Shared wrap material: a copy of SandPalette.FlowSand with the rim removed and, if the
        /// shader has _RampInfo, that ramp set to 0.
        /// </summary>
        public static Material CoffinMat
        {
            get
            {
                if (!coffinMat)
                {
                    coffinMat = new Material(SandPalette.FlowSand);
                    SandGrains.NoRim(coffinMat);
                    if (coffinMat.HasProperty("_RampInfo"))
                        coffinMat.SetFloat("_RampInfo", 0f);
                }
                return coffinMat;
            }
        }

        /// <summary>
        /// Crush timing compares actor.crushAt against this: the run's fixed time when a run
        /// exists, otherwise Unity's fixedTime. Visual animation uses Time.time instead.
        /// </summary>
        float Now => Run.instance ? Run.instance.fixedTime : Time.fixedTime;

        /// <summary>
        /// Runs once, from the first LateUpdate. It fits the coffin to the victim, allocates every
        /// mesh and effect, and fires the opening puffs and sound. If the victim has no
        /// CharacterBody it returns after the warm-ups, leaving wrap null, so LateUpdate does
        /// nothing further.
        /// </summary>
        void Build()
        {
            built = true;
            Live++;
            BurialFx.Warm();
            SandGrains.WarmChunks();
            // Static flag: the first Build in the process starts one pour 60 units below this
            // coffin with an empty drip list and stagger 99, onto a floor 10 units lower still.
            if (PourOn > 0.5f && !pourWarm) { pourWarm = true; Vector3 pw = transform.position + Vector3.down * 60; StreamPour.Begin(pw, 0.5f, pw.y - 10f, new List<SandTrickle>(), 99); }
            var vb = actor.victim ? actor.victim.GetComponent<CharacterBody>() : null;
            if (!vb) return;
            // Two extents: the hurtboxes are where the game decides you were hit, the
            // model renderers are what the enemy looks like.
            Bounds hb = new Bounds(vb.corePosition, Vector3.one * 0.5f);
            // With no valid hurtbox collider, hb stays the 0.5-unit cube around corePosition.
            bool got = false;
            var hg = vb.hurtBoxGroup;
            if (hg)
                foreach (var box in hg.hurtBoxes)
                    if (box && box.collider)
                    {
                        if (!got) { hb = box.collider.bounds; got = true; }
                        else hb.Encapsulate(box.collider.bounds);
                    }
            Transform model = vb.modelLocator ? vb.modelLocator.modelTransform : null;
            // rb starts as hb, so with no usable renderer both extents are the hurtbox.
            Bounds rb = hb;
            bool gotR = false;
            if (model)
                foreach (var rend in model.GetComponentsInChildren<Renderer>())
                {
                    if (!rend || !rend.enabled || rend is ParticleSystemRenderer) continue;
                    var b = rend.bounds;
                    if (b.size.sqrMagnitude > 900f) continue; // a warband/field render, not one body
                    if (!gotR) { rb = b; gotR = true; } else rb.Encapsulate(b);
                }
            // Both cross-section axes follow the renderer bounds, capped at 2.2x the hurtbox.
            float rxv = Mathf.Max(hb.extents.x, Mathf.Min(rb.extents.x, hb.extents.x * 2.2f));
            // Example: hurtbox extent 0.5 and renderer extent 1.5 give min(1.5, 1.1) = 1.1, then
            // max(0.5, 1.1) = 1.1, so rxv = 1.1.
            float rzv = Mathf.Max(hb.extents.z, Mathf.Min(rb.extents.z, hb.extents.z * 2.2f));
            // Provisional radii and height; the heavy assignment and the upright block below both
            // replace them.
            rx = rxv * 1.05f + 0.25f;
            rz = rzv * 1.05f + 0.25f;
            h = actor.heavy ? hb.size.y * 0.58f : (hb.size.y * 0.8f + 0.1f);
            if (actor.heavy) { rx *= 1f; rz *= 1f; }
            groundY = vb.footPosition.y;
            // The coffin stands on the ground: grounded and heavy victims get footPosition,
            // airborne ones start just under their hurtboxes.
            baseP = new Vector3(hb.center.x,
                (vb.characterMotor && vb.characterMotor.isGrounded) || actor.heavy ? vb.footPosition.y : hb.min.y - 0.10f,
                hb.center.z);

            // Seed in [0, 50) from the actor's start time. It also sets the strand random
            // generator and BurialFx's release value.
            seed = (actor.startTime * 37f) % 50f;
            // Heavy coffins use the hurtbox only, 0.35 wider per side and 0.46 of its height tall.
            if (actor.heavy) { rx = hb.extents.x * 1.05f + 0.35f; rz = hb.extents.z * 1.05f + 0.35f; h = hb.size.y * 0.46f; }
            if (!actor.heavy)
            {
                // The height is the body, the tail is added underneath it.
                upright = true;
                // The top is the renderer top, but no lower than the hurtbox top and no higher
                // than 1.4 hurtbox heights above its bottom.
                float topY = Mathf.Max(hb.max.y, Mathf.Min(model ? rb.max.y : hb.max.y, hb.min.y + hb.size.y * 1.4f));
                float ay = Mathf.Min(hb.min.y, vb.footPosition.y);
                rx = rxv * 1.02f + 0.26f; rz = rzv * 1.02f + 0.26f;
                // Example: hurtbox y 0 to 2, renderer top 2.5, feet at 0: topY 2.5, bodyH 2.95,
                // tailL 1.9, h 4.85, tb ≈ 0.39, and baseP.y = -0.12 - 1.9 = -2.02.
                float bodyH = topY - ay + 0.45f;
                tailL = TailLen * hb.size.y;
                h = bodyH + tailL;
                tb = tailL / h;
                // The body's base stays where it always was; the tail hangs below it.
                baseP.y = (ay - 0.12f) - tailL * 1;
                follow = baseP - vb.transform.position;
                Vector2 dir = Random.insideUnitCircle.normalized;
                leanDir = dir * 0.5f;
                float rxUncapped = rx;
                float rzUncapped = rz;

                if (MasterOn > 0.5f)
                {
                    // Tall victims get a shorter, blunter tail; tall and wide ones are also
                    // squeezed toward WidthCap of their height, never below hurtbox + Floor.
                    float maxR = Mathf.Max(rx, rz);
                    float capR = WidthCap * bodyH;
                    bool longb = Mathf.Max(hb.size.x, hb.size.z) > hb.size.y * LongRatio;
                    // Blunting keeps BluntTail of the tail and raises the base by the removed
                    // length, so the body bottom does not move; follow is recomputed for the new
                    // base.
                    if (bodyH > CapFrom) { blunt = true; float bt = tailL * BluntTail; baseP.y += (tailL - bt); tailL = bt; h = bodyH + tailL; tb = tailL / h; follow = baseP - vb.transform.position; }
                    // Example: bodyH 3.5 gives capR 1.68. A radius of 2.1 then scales by 0.8, but
                    // each axis stays at least min(own radius, hurtbox extent + Floor). Slabs
                    // (longb) skip this.
                    if (bodyH > CapFrom && maxR > capR && !longb) { float sc = capR / maxR; rx = Mathf.Max(rx * sc, Mathf.Min(rx, hb.extents.x + Floor)); rz = Mathf.Max(rz * sc, Mathf.Min(rz, hb.extents.z + Floor)); }
                    // Example: rx 2.1 gives ds = 2.1 / 1.7 ≈ 1.24; h 4.85 is below RefH, so dh
                    // stays 1. Tear and Fold scale noise frequency by ds and dh and damp amplitude
                    // by 1/ds.
                    ds = Mathf.Max(1f, Mathf.Max(rx, rz) / RefR);
                    dh = Mathf.Max(1f, h / RefH);
                }

                // rxUncapped and rzUncapped hold the radii before the width cap, so the trace shows both.
                Combat.Trace?.Invoke("COFFIN_FIT victim=" + vb.name
                    + " hb=" + hb.size.ToString("0.00") + " rb=" + (gotR ? rb.size.ToString("0.00") : "-")
                    + " bodyH=" + bodyH.ToString("0.00") + " h=" + h.ToString("0.00")
                    + " rx " + rxUncapped.ToString("0.00") + "->" + rx.ToString("0.00")
                    + " rz " + rzUncapped.ToString("0.00") + "->" + rz.ToString("0.00")
                    + " ds=" + ds.ToString("0.00") + " dh=" + dh.ToString("0.00")
                    + " master=" + MasterOn);
            }

            // One property block is reused for every renderer, each frame.
            mpb = new MaterialPropertyBlock();

            var go = new GameObject("CoffinWrap");
            go.transform.SetParent(transform, false);
            wrap = new Mesh { name = "GaaraCoffinWrap" };
            wrap.MarkDynamic();
            // 32 rings of 31 vertices. The arrays start at zero and LateUpdate fills them before
            // the mesh is used.
            int nr = NR + 2, ns = NS + 1;
            wv = new Vector3[nr * ns];
            wuv = new Vector2[wv.Length];
            var idx = new List<int>();
            for (int a = 0; a < nr - 1; a++)
                for (int s = 0; s < NS; s++)
                {
                    // Each quad joins segments s and s+1 on rings a and a+1 as two triangles;
                    // index a*ns+s is the layout LateUpdate writes.
                    int p0 = a * ns + s, p1 = p0 + ns;
                    idx.AddRange(new[] { p0, p1, p0 + 1, p0 + 1, p1, p1 + 1 });
                }
            wrap.vertices = wv;
            wrap.SetTriangles(idx, 0);
            go.AddComponent<MeshFilter>().sharedMesh = wrap;
            wrapR = go.AddComponent<MeshRenderer>();
            wrapR.sharedMaterial = CoffinMat;

            // Three ribbon meshes, each HS vertex pairs joined into a strip of HS-1 quads.
            for (int i = 0; i < 3; i++)
            {
                var g = new GameObject("CoffinStream" + i);
                g.transform.SetParent(transform, false);
                streams[i] = new Mesh { name = "GaaraCoffinStream" };
                streams[i].MarkDynamic();
                sv[i] = new Vector3[HS * 2];
                suv[i] = new Vector2[HS * 2];
                var ix = new List<int>();
                for (int s = 0; s < HS - 1; s++)
                {
                    int p0 = s * 2;
                    ix.AddRange(new[] { p0, p0 + 2, p0 + 1, p0 + 1, p0 + 2, p0 + 3 });
                }
                streams[i].vertices = sv[i];
                streams[i].SetTriangles(ix, 0);
                g.AddComponent<MeshFilter>().sharedMesh = streams[i];
                streamR[i] = g.AddComponent<MeshRenderer>();
                // Heavy coffins draw their ribbons with the sand material, others with the streak
                // texture.
                streamR[i].sharedMaterial = actor.heavy ? SandPalette.FlowSand : StreamMat;
                // Two layered quads do not need to cast — the base already does.
                streamR[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            float r = Mathf.Max(rx, rz);
            // Grain systems emit only through Emit. Swirl grains size with √r and drift up
            // (gravity -0.15), trickle and jet grains fall.
            swirl = MakePS("swirl", SandVfx.Grains, SandPalette.Grain, 0.12f * Mathf.Sqrt(r), 0.30f * Mathf.Sqrt(r), 0.55f, 200, -0.15f);
            trickle = MakePS("trickle", SandVfx.Grains, SandPalette.Grain, 0.08f, 0.2f, 0.8f, 120, 1.4f);
            jets = MakePS("jets", SandVfx.Grains, SandPalette.Grain, 0.12f, 0.3f, 0.5f, 300, 0.9f);

            // Each drip runs slower while many coffins are live; one victim gets the full rate.
            int crowd = Mathf.Max(1, Live);
            // Example: up to 3 live coffins give 1, 6 give 0.5, and 10 or more stop at 0.35.
            float dripRate = Mathf.Clamp(3f / crowd, 0.35f, 1f);
            if (upright)
            {
                // The main drip sits just above the tail tip and starts at rate 0; LateUpdate
                // turns it on once the rise finishes.
                drip = SandTrickle.Attach(transform, TipLocal(), 0.12f + 0.06f * Mathf.Sqrt(r), 1.1f, dripRate);
                drip.Ribbon(1.4f, 0.12f + 0.04f * Mathf.Sqrt(r));
                drip.CoreRateMul = 3.2f;
                drip.Rate = 0f;
                // Two more drips down the tail at 38% and 58% when the crowd allows it.
                if (dripRate > 0.5f)
                    for (int gi = 0; gi < 2; gi++)
                    {
                        // Tail drips sit at 38% and 58% of tb, on the tail surface with no
                        // squeeze, noise time or jitter, pulled 3% toward the axis.
                        float ga = seed + gi * 2.6f + 1f;
                        float gt = tb * (gi == 0 ? 0.38f : 0.58f);
                        Vector3 at = Tear(ga, gt, 1f, h, 0f, 0f);
                        SandTrickle grip = SandTrickle.Attach(transform, at * 0.97f, 0.06f + 0.025f * Mathf.Sqrt(r), 0.8f, dripRate * 0.7f);
                        if (gi == 1) grip.Ribbon(0.7f, 0.05f + 0.02f * Mathf.Sqrt(r));
                        grip.Rate = 0f;
                        grips.Add(grip);
                    }
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    // Heavy coffins hang three trickles 120° apart (2.094 rad) at 4% of height and
                    // 90% of radius.
                    float ang = i * 2.094f + seed;
                    SandTrickle t = SandTrickle.Attach(transform, new Vector3(Mathf.Cos(ang) * rx * 0.9f, h * 0.04f, Mathf.Sin(ang) * rz * 0.9f), 0.25f * Mathf.Sqrt(r), 1.1f, dripRate * 0.7f);
                    t.Rate = 0f;
                    grips.Add(t);
                }
            }

            // The anticipation: six puffs of sand drawn up off the ground in a ring.
            for (int i = 0; i < 6; i++)
            {
                // Puffs sit on the base ellipse every 60°, sized by √r and pushed upward.
                float a = i * Mathf.PI / 3f;
                SandVfx.Puff(baseP + new Vector3(Mathf.Cos(a) * rx, 0, Mathf.Sin(a) * rz), 0.7f * Mathf.Sqrt(r), Vector3.up, 2, 5, 0.8f);
            }
            Snd.Sfx("S_SandTrap", base.gameObject);
        }

        /// <summary>
        /// Makes a looping world-space grain system under the coffin that emits only on explicit
        /// Emit calls, since rate is 0 and shape is off. It is stopped and cleared while
        /// configured, then played.
        /// </summary>
        ParticleSystem MakePS(string name, Material mat, Color c, float sa, float sb, float life, int max, float grav)
        {
            var go = new GameObject("Coffin_" + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(sa, sb);
            main.startColor = c;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = grav;
            main.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
            var em = ps.emission;
            em.rateOverTime = 0;
            var sh = ps.shape;
            sh.enabled = false;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = 5; tsa.numTilesY = 4;
            // Each particle picks a random tile of the 5×4 sheet; the flat frame-over-time curve
            // keeps that tile for its life.
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f);
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)));
            SandGrains.Apply(ps, 0.7f);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Emits one particle at a world position with its velocity jittered by up to spread in any
        /// direction; a destroyed system is ignored.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 at, Vector3 vel, float spread)
        {
            if (!ps) return;
            var e = new ParticleSystem.EmitParams();
            e.position = at;
            e.velocity = vel + Random.insideUnitSphere * spread;
            ps.Emit(e, 1);
        }

        /// <summary>
        /// Default 1 for both scales; only the upright branch of Build with MasterOn set assigns
        /// them.
        /// </summary>
        float ds = 1f, dh = 1f;
        /// <summary>
        /// Perlin noise offset by the seed, so each coffin samples its own region; results lie in
        /// roughly 0 to 1.
        /// </summary>
        float N(float x, float y) { return Mathf.PerlinNoise(x + seed, y + seed * 0.7f); }

        /// <summary>
        /// Radius curve over height t in 0..1: a square-root rise to 0.84 by 0.05, a smooth swell
        /// to 1 at 0.66, an easing to 0.78 at 0.88, then an elliptical cap closing to 0 at t = 1.
        /// </summary>
        static float Profile2(float t)
        {
            if (t < 0.05f) return Mathf.Sqrt(Mathf.Clamp01(t / 0.05f)) * 0.84f;
            if (t < 0.66f) return Mathf.Lerp(0.84f, 1f, Mathf.SmoothStep(0f, 1f, (t - 0.05f) / 0.61f));
            if (t < 0.88f) return Mathf.Lerp(1f, 0.78f, Mathf.SmoothStep(0f, 1f, (t - 0.66f) / 0.22f));
            return 0.78f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((t - 0.88f) / 0.12f, 2f)));
        }

        /// <summary>
        /// Sum of five narrow Gaussian bands near t = 0.14, 0.31, 0.48, 0.65 and 0.82, each shifted
        /// by up to 0.035 with angle so bands tilt around the coffin, scaled to about 0.085 at a
        /// band peak.
        /// </summary>
        float Wraps(float ang, float t)
        {
            float sum = 0f;
            for (int i = 0; i < 5; i++)
            {
                float at = 0.14f + i * 0.17f + 0.035f * Mathf.Cos(ang + i * 1.7f + seed);
                float d = (t - at) / 0.03f;
                sum += Mathf.Exp(-d * d);
            }
            return sum * 0.085f;
        }

        /// <summary>
        /// Heavy coffin radius curve: 1.12 at the base narrowing to 1 by t 0.15, to 0.9 by 0.75,
        /// easing to 0.84 at the top. Above 0.88 a cap factor drops it to 0.55 at t 1, leaving an
        /// open top for the lip.
        /// </summary>
        static float Profile(float t)
        {
            if (t < 0.15f) return Mathf.Lerp(1.12f, 1f, t / 0.15f);
            if (t < 0.75f) return Mathf.Lerp(1f, 0.9f, (t - 0.15f) / 0.6f);
            return Mathf.Lerp(0.9f, 0.84f, Mathf.SmoothStep(0f, 1f, (t - 0.75f) / 0.25f))
                * (t > 0.88f ? 0.55f + 0.45f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((t - 0.88f) / 0.12f, 2f))) : 1f);
        }

        /// <summary>
        /// Surface point of the coffin in local space for angle ang (radians) and height fraction
        /// t. Upright coffins delegate to Tear. Heavy ones combine Profile, two noise wobbles and a
        /// ripple (±17%, ±7%, ±2.5%), two swelling bands at t 0.28 and 0.68, the squeeze and the
        /// crush folds, plus random jitter.
        /// </summary>
        Vector3 P(float ang, float t, float squeezeR, float hh, float time, float jitter)
        {
            if (upright) return Tear(ang, t, squeezeR, hh, time, jitter);
            float wob = 1f + 0.17f * (N(ang * 1.3f + time * 0.25f, t * 2.2f - time * 0.35f) - 0.5f) * 2f
                + 0.07f * (N(ang * 4.5f, t * 7f - time * 1.3f) - 0.5f) * 2f
                + 0.025f * Mathf.Sin(t * 19f - time * 3f + ang * 2f);
            float lean = N(ang * 1.3f + 3f, 1.7f + time * 0.04f);
            // Stretches height by up to ±12% toward the top, varying with angle, so the rim is
            // uneven.
            float stretch = 1f + 0.12f * (lean - 0.5f) * 2f * t;
            float bands = 0.09f * Mathf.Exp(-Mathf.Pow((t - 0.28f) / 0.09f, 2f)) + 0.1f * Mathf.Exp(-Mathf.Pow((t - 0.68f) / 0.1f, 2f));
            float rr = Profile(t) * wob * squeezeR * (1f + bands + 0.03f * Mathf.Sin(t * 7f + ang * 2f - time * 0.4f));
            if (crushFold > 0f)
                rr *= 1f - crushFold * FoldDepth * 0.8f * (0.55f + 0.6f * Fold(ang, t));
            return new Vector3(Mathf.Cos(ang) * rx * rr, t * hh * stretch * (1f - crushFold * 0.3f * Fold(ang + 2f, t)), Mathf.Sin(ang) * rz * rr)
                + Random.insideUnitSphere * jitter;
        }

        /// <summary>
        /// Tear at angle 0 and t 0 gives the closed tip of the tail, where the cap factor makes the
        /// width 0; the drip goes 2% of the tail length above it.
        /// </summary>
        Vector3 TipLocal()
        {
            Vector3 tip = Tear(0f, 0f, 1f, h, 0f, 0f);
            return new Vector3(tip.x, tip.y + tailL * 0.02f, tip.z);
        }

        /// <summary>
        /// Fold pattern in 0..1 from two sine waves over angle and height, scaled by ds and dh like
        /// the noise. The 0.35 power flattens the peaks of the first wave into broad ridges.
        /// </summary>
        float Fold(float ang, float yy)
        {
            ang *= ds;
            yy *= dh;
            float f1 = Mathf.Sin(ang * 3f + yy * 7f + seed), f2 = Mathf.Sin(ang * 5f - yy * 4f + seed * 1.7f);
            return Mathf.Pow(Mathf.Abs(f1), 0.35f) * 0.6f + 0.4f * (f2 * 0.5f + 0.5f);
        }

        /// <summary>
        /// Upright surface point. Height t runs from the tail tip (0) through tb to the body top
        /// (1), and every y is scaled about pivot, 45% up the body, by ySc and crush compression.
        /// Noise terms are sampled at ds/dh-scaled coordinates and damped by 1/√ds or 1/ds, so big
        /// coffins get finer but not deeper texture.
        /// </summary>
        Vector3 Tear(float ang, float t, float sq, float hh, float time, float jitter)
        {
            float pivot = hh * (tb + (1f - tb) * 0.45f);
            float da = ang * ds;
            float dt = t * dh;
            float inv = 1f / ds;
            float invS = 1f / Mathf.Sqrt(ds);
            float wob = 1f + 0.12f * invS * (N(da * 1.1f + time * 0.12f, dt * 3f - time * 0.1f) - 0.5f) * 2f
                + 0.05f * invS * (N(da * 3.3f - time * 0.2f, dt * 8f) - 0.5f) * 2f
                + 0.02f * inv * Mathf.Sin(t * hh * 4.5f + da * 1.5f + N(da, dt) * 3f - time * 0.5f)
                + 0.03f * inv * Mathf.Sin(t * hh * 6.5f + N(da * 0.8f + 5f, dt * 2f) * 2.5f - time * 0.35f)
                + 0.045f * inv * Mathf.Pow(Mathf.Abs(Mathf.Sin(dt * 9.42f + 0.4f * Mathf.Sin(da * 2f + seed) - time * 0.08f)), 7f);
            // Crush ripple: a wave moving at 16 rad/s that narrows the radius by up to 0.14 ×
            // crushRip.
            float rip = 1f - crushRip * (0.5f + 0.5f * Mathf.Sin(t * hh * 6f + da * 3f - time * 16f)) * 0.14f;
            if (crushFold > 0f)
            {
                // Twists the angle up to ±0.225 rad between bottom and top as the fold grows.
                ang += crushFold * 0.45f * (t - 0.5f);
                rip *= 1f - crushFold * FoldDepth * (0.55f + 0.6f * Fold(ang, t));
            }
            float w, y;
            if (t < tb)
            {
                // The tail: narrow tip widening into the body, leaning a little.
                float p = t / tb;
                y = tailL * p;
                float tip = blunt ? BluntMin : 0.14f;
                // Width grows from the tip value to 1 along p, with a softer power for blunt
                // tails; the 0.92 keeps the tail just inside the body.
                w = 0.92f * (tip + (1f - tip) * Mathf.Pow(p, blunt ? 0.6f : 0.9f));
                float cap = blunt ? 0.22f : 0.1f;
                if (p < cap)
                    w *= Mathf.Sqrt(1f - Mathf.Pow(1f - p / cap, 2f));
                float n = N(da * 0.9f + 7f, p * 1.6f * dh - time * 0.06f) - 0.5f;
                float ripple = 0.045f * Mathf.Sin(p * tailL * 7f + N(da * 0.7f, p * dh) * 2.5f - time * 0.3f);
                w *= 1f + 0.22f * invS * n * (1f - p * 0.5f) + ripple * inv;
                // Sideways lean strongest at the tip and gone where the tail meets the body; it
                // uses leanDir rotated 90°, unlike the body's drift.
                float lean = (1f - p) * (1f - p) * tailL * 0.16f;
                return new Vector3(Mathf.Cos(ang) * rx * w * sq * wob * rip + leanDir.y * lean * 1.6f,
                    pivot + (y - pivot) * ySc * (1f - crushFold * 0.72f),
                    Mathf.Sin(ang) * rz * w * sq * wob * rip - leanDir.x * lean * 1.6f) + Random.insideUnitSphere * jitter;
            }
            // u is the position within the body, 0 at the tail joint and 1 at the top; the 0.01
            // floor guards against tb reaching 1.
            float u = (t - tb) / Mathf.Max(0.01f, 1f - tb);
            y = t * hh;
            float bulge = blunt ? 0.38f : 0.55f;
            // Body width: rises to 1.07 at the bulge (earlier for blunt), narrows to 0.86 at u
            // 0.86, then an elliptical cap closes the top to 0.
            w = u < bulge ? Mathf.Lerp(blunt ? 1f : 0.9f, 1.07f, Mathf.SmoothStep(0f, 1f, u / bulge))
                : u < 0.86f ? Mathf.Lerp(1.07f, 0.86f, Mathf.SmoothStep(0f, 1f, (u - bulge) / (0.86f - bulge)))
                : 0.86f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((u - 0.86f) / 0.14f, 2f)));
            // The top drifts along leanDir by up to 4% of h, growing with u².
            float drift = u * u * 0.04f * h;
            return new Vector3(Mathf.Cos(ang) * rx * w * sq * wob * rip + leanDir.x * drift,
                pivot + (y - pivot) * ySc * (1f - crushFold * (0.38f + 0.2f * Fold(ang + 1f, u))),
                Mathf.Sin(ang) * rz * w * sq * wob * rip + leanDir.y * drift) + Random.insideUnitSphere * jitter;
        }

        float[] strandLen, strandAng, strandRad;
        Mesh strandM; Vector3[] stv; Vector2[] stuv; Renderer strandR;

        /// <summary>
        /// Allocates the strand mesh: SN tubes of SR+1 rings by SS+1 vertices, joined into quads.
        /// It picks each strand's angle, length factor (full on every third) and thickness from a
        /// generator seeded by the coffin seed, so the same seed gives the same strands.
        /// </summary>
        void BuildStrands()
        {
            var go = new GameObject("CoffinStrands");
            go.transform.SetParent(transform, false);
            strandM = new Mesh { name = "GaaraCoffinStrands" };
            strandM.MarkDynamic();
            stv = new Vector3[SN * (SR + 1) * (SS + 1)];
            stuv = new Vector2[stv.Length];
            var idx = new List<int>();
            strandLen = new float[SN];
            strandAng = new float[SN];
            strandRad = new float[SN];
            var rng = new System.Random((int)(seed * 100f));
            for (int k = 0; k < SN; k++)
            {
                strandAng[k] = k * 6.2832f / SN + (float)rng.NextDouble() * 0.5f;
                strandLen[k] = k % 3 == 0 ? 1f : 0.55f + 0.4f * (float)rng.NextDouble();
                strandRad[k] = 0.7f + 0.6f * (float)rng.NextDouble();
                int first = k * (SR + 1) * (SS + 1);
                for (int i = 0; i < SR; i++)
                    for (int j = 0; j < SS; j++)
                    {
                        int p0 = first + i * (SS + 1) + j, p1 = p0 + SS + 1;
                        idx.AddRange(new[] { p0, p1, p0 + 1, p0 + 1, p1, p1 + 1 });
                    }
            }
            strandM.vertices = stv;
            strandM.SetTriangles(idx, 0);
            go.AddComponent<MeshFilter>().sharedMesh = strandM;
            strandR = go.AddComponent<MeshRenderer>();
            strandR.sharedMaterial = CoffinMat;
            strandR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Rebuilds the strand tubes when the strand mesh exists. Each root is on the tail near its
        /// tip, raised 5% of the tail. A strand hangs down for root.y × its length factor × grow,
        /// curls inward by up to 65% of the root's horizontal offset, sways over time, and tapers
        /// to a 0.004 radius at its end.
        /// </summary>
        void Strands(float sq, float hh, float time, float grow)
        {
            if (!strandM) return;
            float rEnd = Mathf.Max(rx, rz);
            float thick = 0.085f * Mathf.Sqrt(rEnd) * Mathf.Clamp(sq, 0.5f, 1.2f);
            for (int k = 0; k < 8; k++)
            {
                Vector3 root = Tear(strandAng[k], tb * 0.1f, sq * 0.85f, hh, time, 0f);
                root.y += tailL * 0.05f;
                float len = root.y * strandLen[k] * grow;
                Vector3 inward = -new Vector3(root.x, 0f, root.z) * 0.65f;
                for (int i = 0; i <= 9; i++)
                {
                    float y = i / 9f;
                    Vector3 sp = root + Vector3.down * len * y + inward * y * y
                        + new Vector3(Mathf.Sin(time * 1.3f + k * 1.7f + y * 3f), 0f, Mathf.Cos(time * 1.1f + k * 2.3f + y * 2.5f)) * 0.06f * tailL * y * y;
                    float rr = thick * strandRad[k] * Mathf.Pow(1f - y, 1.15f) + 0.004f;
                    for (int j = 0; j <= 5; j++)
                    {
                        float a = j / 5f * 6.2832f;
                        // Flat index k × 60 + i × 6 + j, matching the 10 × 6 vertices per strand
                        // that BuildStrands laid out.
                        int v = k * 10 * 6 + i * 6 + j;
                        stv[v] = sp + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rr;
                        stuv[v] = new Vector2(j / 5f, y * 2f - time * 0.30f);
                    }
                }
            }
            strandM.vertices = stv; strandM.uv = stuv;
            strandM.RecalculateNormals(); strandM.RecalculateBounds();
        }

        /// <summary>
        /// Drives the coffin every frame. It handles pending debris, then Collapse after a burst,
        /// Cleanup without an actor, and lazy Build. Then it tracks the victim, works out the rise,
        /// squeeze and crush or fade phase, and rebuilds the wrap, ribbons, strands and particles.
        /// Burst returns early in its frame, so the meshes are not rebuilt then.
        /// </summary>
        void LateUpdate()
        {
            if (pendFrame > 0 && Time.frameCount >= pendFrame)
            {
                pendFrame = -1;
                Fx.Debris(pendC, pendR * 0.5f, 3, 9f * Mathf.Sqrt(pendSc), 0.55f * pendSc, 0.7f, null);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 d = Random.onUnitSphere;
                    d.y = Mathf.Abs(d.y) * 0.6f;
                    Grains.Emit(pendC + d * pendR * 0.7f, d * Random.Range(6f, 11f) * Mathf.Sqrt(pendSc), Random.Range(0.1f, 0.22f) * Mathf.Sqrt(pendSc), Random.Range(0.4f, 0.7f));
                }
            }
            // After a burst only Collapse runs, until it destroys the wrap; from then on the wrap
            // check below ends each frame.
            if (burst && wrap) { Collapse(); return; }
            if (!actor) { Cleanup(); return; }
            if (!built) Build();
            if (!wrap || gone) return;

            float age = actor.Age;
            float now = Now;
            float time = Time.time;
            var vb = actor.victim ? actor.victim.GetComponent<CharacterBody>() : null;
            if (vb && upright)
            {
                Vector3 target = vb.transform.position + follow;
                // Exponential follow at rate 30/s: at 60 fps each frame closes 1 − e^−0.5 ≈ 39% of
                // the gap to the victim.
                baseP = Vector3.Lerp(baseP, target, 1f - Mathf.Exp(-Time.deltaTime * 30f));
            }
            else if (vb && !actor.heavy && vb.characterMotor == null)
            {
                Vector3 vp = vb.transform.position;
                baseP = new Vector3(vp.x, baseP.y, vp.z);
            }
            transform.position = baseP;
            // Identity rotation makes local mesh axes world axes, which the camera-facing ribbons
            // rely on.
            transform.rotation = Quaternion.identity;

            float rise = Mathf.Clamp01(age / RiseT);
            // Ease-out of the rise: rise 0.5 gives 0.75. Heavy coffins grow their height with it;
            // upright ones scale uniformly about the pivot instead.
            float ease = 1f - (1f - rise) * (1f - rise);
            float sq = 1f;
            float hh = upright ? h : h * ease;
            float jitter = 0f;
            if (rise >= 1f && !sealedFx)
            {
                sealedFx = true;
                SandVfx.Puff(baseP + Vector3.up * h, 0.6f * Mathf.Sqrt(Mathf.Max(rx, rz)), Vector3.up, 3, 6, 0.8f);
            }
            if (rise >= 1f)
                sq = 1f - (age < RiseT + 0.15f ? 0.07f * Mathf.Sin((age - RiseT) / 0.15f * Mathf.PI) : 0f) - 0.025f * (Mathf.Sin(age * 3.1f) * 0.5f + 0.5f);

            float crush = -1f;
            if (actor.crushAt >= 0f)
            {
                // crush goes from 0, Contract seconds before crushAt, to 1 at crushAt; if half of
                // Contract remains, crush is 0.5.
                crush = Mathf.Clamp01(1f - (actor.crushAt - now) / CoffinActor.Contract);
                float press = Mathf.Clamp01(crush / 0.6f);
                // press is a smoothstep of crush over its first 60%; crush 0.3 gives 0.5 → 0.5.
                press = press * press * (3f - 2f * press);
                float snap = Mathf.Clamp01((crush - 0.6f) / 0.34f);
                snap = snap * snap * (3f - 2f * snap);
                bool v2 = BurialV2 > 0.5f;
                if (v2)
                {
                    // Cubic snap: crush 0.865 gives (0.085 / 0.17)³ = 0.125, so the collapse
                    // starts gently and ends sharply.
                    snap = Mathf.Clamp01((crush - SnapFrom) / SnapLen);
                    snap = snap * snap * snap;
                }
                // Three throbs over the crush, up to 6% narrower, fading as snap grows; v2 adds a
                // fast shiver once crush passes 0.45.
                float pulse = press * (1f - snap) * 0.06f * Mathf.Pow(Mathf.Sin(crush / 0.7f * Mathf.PI * 3f), 2f);
                if (v2)
                    pulse += press * (1f - snap) * 0.025f * Mathf.Sin(time * 70f + seed) * Mathf.Clamp01((crush - 0.45f) * 5f);
                sq *= Mathf.Lerp(1f, 0.88f, press) * Mathf.Lerp(1f, v2 ? SnapR : 0.9f, snap) * (1f - pulse);
                crushRip = press * 1.7f * (1f - 0.4f * snap);
                ySc = Mathf.Lerp(1f, 0.95f, press) * (1f - pulse * 0.5f);
                crushFold = snap;
                // Past 8 live coffins, about half the frames draw the converging grains.
                if (press > 0.05f && snap < 1f && (Live <= 8 || Random.value < 0.5f))
                {
                    float rr = Mathf.Max(rx, rz);
                    Grains.Converge(baseP + Vector3.up * h * (upright ? tb + (1f - tb) * 0.45f : 0.45f), rr * 1.9f, snap > 0f ? 5 : 3, 0.2f);
                }
                // The victim's model shrinks with the coffin, down to 0.9 × 0.72 ≈ 0.65 of its
                // scale at full snap.
                SqueezePrisoner(vb, Mathf.Lerp(1f, 0.9f, press) * Mathf.Lerp(1f, 0.72f, snap));
                hh *= upright ? 1f : Mathf.Lerp(1f, 0.88f, press);
                jitter = (0.012f * press + 0.05f * snap) * Mathf.Max(rx, rz);
                if (drip) drip.Rate = 0f;
                // Past crush 0.2 the wrap switches to the sandball material, if that loads. The
                // anticipation sounds play only if no coffin played them in the last 3 frames.
                if (crush > 0.2f && !cracked)
                {
                    cracked = true;
                    Material mat = Rigs.Mat("Gaara_sandball.png");
                    if (mat) wrapR.sharedMaterial = mat;
                    if (Time.frameCount != anticipFrame && Time.frameCount - anticipFrame > 3)
                    {
                        anticipFrame = Time.frameCount;
                        SandVfx.SfxAt("S_RockDeep", baseP + Vector3.up * h * 0.5f);
                        SandVfx.SfxAt("S_SandTrap", baseP + Vector3.up * h * 0.5f);
                    }
                }
                // The first coffin to crush in a frame resets the shared jet counter.
                if (Time.frameCount != jetFrame)
                {
                    jetFrame = Time.frameCount;
                    jetsThisFrame = 0;
                }
                // About four frames at 60 fps before crushAt, the squeeze tightens 8% and this
                // coffin's shake fires once, sized by ShakeShare.
                if (actor.crushAt - now < 0.067f)
                {
                    sq *= 0.92f;
                    if (!punched)
                    {
                        punched = true;
                        float share = ShakeShare();
                        if (share > 0f)
                            ShakeEmitter.CreateSimpleShakeEmitter(baseP + Vector3.up * h * 0.5f, new Wave { amplitude = 1.4f * share, frequency = 30f }, 0.2f, 35f, true);
                    }
                }
                // At crushAt the coffin bursts and skips the rest of this frame's rebuild.
                if (now >= actor.crushAt && !burst)
                {
                    Burst(vb);
                    return;
                }
            }
            else if (actor.crushAt < -1f && fade > 0f)
            {
                if (fade >= 1f)
                {
                    Crumble();
                    if (drip) { drip.Release(3f); drip = null; }
                    foreach (var g in grips)
                        if (g) g.Release(3f);
                    grips.Clear();
                }
                fade = Mathf.MoveTowards(fade, 0f, Time.deltaTime / 0.45f);
                hh *= Mathf.Lerp(0.4f, 1f, fade);
            }
            else if (crush < 0f && rise >= 1f)
            {
                if (drip) drip.Rate = 1f;
                foreach (var g in grips)
                    if (g) g.Rate = 0.7f;
            }

            // A crowd of idle coffins refreshes its meshes every other frame.
            if (Live > 6 && crush < 0f && rise >= 1f && ((Time.frameCount + GetInstanceID()) & 1) == 0) return;

            if (upright)
            {
                // Upright fills all 32 rings, t = a/31, so the top ring closes the tear shape.
                for (int a = 0; a <= NR + 1; a++)
                {
                    float t = a / 31f;
                    float grow = Mathf.Lerp(0.35f, 1f, ease);
                    float pivot = hh * (tb + (1f - tb) * 0.45f);
                    for (int s = 0; s <= NS; s++)
                    {
                        float ang = s / 30f * 6.2832f;
                        Vector3 p = P(ang, t, sq, hh, time, jitter);
                        // Scales the point about the pivot, from 35% at spawn to full size as ease
                        // reaches 1.
                        p = new Vector3(p.x * grow, pivot + (p.y - pivot) * grow, p.z * grow);
                        wv[a * 31 + s] = p;
                        wuv[a * 31 + s] = new Vector2(s / 30f * (rx + rz) * 3f + time * 0.05f, t * hh * 0.9f - time * 0.12f);
                    }
                }
            }
            else
            {
                // Heavy fills 31 rings, t = a/30; ring 31 becomes the lip below.
                for (int a = 0; a <= NR; a++)
                {
                    float t = a / 30f;
                    for (int s = 0; s <= NS; s++)
                    {
                        float ang = s / 30f * 6.2832f;
                        wv[a * 31 + s] = P(ang, t, sq, hh, time, jitter);
                        wuv[a * 31 + s] = new Vector2(s / 30f * (rx + rz) * 3f + time * 0.05f, t * hh * 0.9f - time * 0.1f);
                    }
                }
            }
            if (!upright)
            {
                // A lip folded in under the top ring.
                int top = NR * (NS + 1), lip = top + NS + 1;
                for (int s = 0; s <= NS; s++)
                {
                    Vector3 rim = wv[top + s];
                    wv[lip + s] = new Vector3(rim.x * 0.85f, rim.y - 0.04f * hh, rim.z * 0.85f);
                    wuv[lip + s] = wuv[top + s] + new Vector2(0f, 0.15f);
                }
            }
            wrap.vertices = wv;
            wrap.uv = wuv;
            // Normals and bounds must follow every vertex change, otherwise lighting and culling
            // would use the previous shape.
            wrap.RecalculateNormals();
            wrap.RecalculateBounds();

            if (upright)
            {
                // Three camera-facing ribbons hang from the tail. Their length grows over 0.5 s
                // after the rise and shrinks to 0 by crush 0.5, and their width tapers to 0 at the
                // end.
                Camera cam = Fx.Cam();
                Vector3 eye = cam ? cam.transform.position : baseP + Vector3.back * 6f;
                float reach = Mathf.Clamp01((age - RiseT) / 0.5f);
                for (int i = 0; i < 3; i++)
                {
                    float ang = i * 2.094f + seed * 0.3f;
                    float len = tailL * (0.55f + 0.25f * i / 2f) * reach * (crush >= 0f ? 1f - Mathf.Clamp01(crush * 2f) : 1f);
                    float wid = 0.07f * Mathf.Sqrt(Mathf.Max(rx, rz)) * (1f + 0.4f * (i == 1 ? 1f : 0f));
                    Vector3 root = Tear(ang, tb * 0.3f, sq * 0.8f, hh, time, 0f);
                    for (int s = 0; s < HS; s++)
                    {
                        float f = s / 39f;
                        Vector3 lp = root + Vector3.down * len * f
                            + new Vector3(Mathf.Sin(time * 1.4f + i + f * 4f), 0f, Mathf.Cos(time * 1.1f + i * 2f + f * 3f)) * 0.08f * f * tailL * 0.3f;
                        Vector3 wp = baseP + lp;
                        // The side vector is horizontal and perpendicular to the view direction,
                        // so the flat strip faces the camera; with no camera a point 6 units back
                        // stands in for the eye.
                        Vector3 side = Vector3.Cross(Vector3.up, eye - wp).normalized * wid * Mathf.Pow(1f - f, 1.3f) * 0.5f;
                        sv[i][s * 2] = lp - side;
                        sv[i][s * 2 + 1] = lp + side;
                        float v = f * 2.5f - time * 1.8f - i * 0.3f;
                        suv[i][s * 2] = new Vector2(0f, v);
                        suv[i][s * 2 + 1] = new Vector2(1f, v);
                    }
                    streams[i].vertices = sv[i];
                    streams[i].uv = suv[i];
                    streams[i].RecalculateBounds();
                }
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    // Heavy ribbons spiral about 1.25 turns (7.85 rad) up the wall, turning 2.5
                    // times faster during the crush and thinning to 60% width.
                    float ang0 = i * 2.094f + time * (actor.heavy ? 0.35f : 1.4f + 0.3f * i) * (crush >= 0f ? 2.5f : 1f);
                    float wid = (actor.heavy ? 0.32f : 0.09f) * Mathf.Sqrt(Mathf.Max(rx, rz)) * (crush >= 0f ? 0.6f : 1f);
                    // Each ribbon's length grows with ease, the later ones slightly behind.
                    float span = Mathf.Clamp01(ease * 1.3f - i * 0.1f);
                    for (int s = 0; s < HS; s++)
                    {
                        float f = s / 39f * span;
                        float ang = ang0 + f * 7.85f;
                        float t = Mathf.Clamp01(0.03f + f * 0.97f);
                        // Sampled 7% outside the wall and lifted outward a little more so the
                        // ribbon lies on the surface.
                        Vector3 p = P(ang, t, sq * 1.07f, hh, time, 0f);
                        Vector3 outward = new Vector3(p.x, 0f, p.z).normalized;
                        Vector3 up = Vector3.up * wid * 0.5f;
                        Vector3 lift = outward * 0.04f;
                        sv[i][s * 2] = p + lift - up + outward * 0.02f;
                        sv[i][s * 2 + 1] = p + lift + up + outward * 0.02f;
                        float v = f * 3f - time * 1.6f;
                        suv[i][s * 2] = new Vector2(0f, v);
                        suv[i][s * 2 + 1] = new Vector2(1f, v);
                    }
                    streams[i].vertices = sv[i];
                    streams[i].uv = suv[i];
                    streams[i].RecalculateBounds();
                }
            }

            if (rise < 1f)
            {
                // During the rise, five swirl grains per frame start on the growing surface with a
                // tangential velocity of 4 and a strong upward push.
                for (int i = 0; i < 5; i++)
                {
                    float ang = Random.value * 6.283f;
                    Vector3 p = P(ang, Random.value * ease, 1.1f, h, time, 0f);
                    Emit(swirl, baseP + p, new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 4f + Vector3.up * h * 1.5f, 0.4f);
                }
            }
            else if (crush < 0f && Random.value < Time.deltaTime * 14f)
            {
                float ang = Random.value * 6.283f;
                Vector3 p = P(ang, 1f, sq, hh, time, 0f);
                Emit(trickle, baseP + p * 1.02f, new Vector3(p.x, 0f, p.z).normalized * 0.6f, 0.2f);
            }

            if (actor.heavy || upright)
                foreach (var sr in streamR)
                    if (sr) sr.enabled = false;
            if (upright)
            {
                float grow = Mathf.Lerp(0.35f, 1f, ease);
                Strands(sq * grow, hh, time, Mathf.Clamp01((age - RiseT * 0.5f) / 0.5f));
                if (strandR) strandR.enabled = true;
            }
            // Fade reaches the wrap and ribbon shaders through the shared property block, set
            // every rebuild.
            mpb.SetFloat(FadeId, fade);
            wrapR.SetPropertyBlock(mpb);
            foreach (var sr in streamR)
                if (sr) sr.SetPropertyBlock(mpb);
        }

        /// <summary>Full shake for the first coffin in a frame, a quarter for the next two, none after.</summary>
        static float ShakeShare()
        {
            // Resets the count on the first call in a new frame; with no shakes before it in that
            // frame, a coffin gets the full amplitude.
            if (Time.frameCount != shakeFrame)
            {
                shakeFrame = Time.frameCount;
                shakeN = 0;
            }
            int n = shakeN++;
            if (n == 0) return 1f;
            return n < 3 ? 0.25f : 0f;
        }

        /// <summary>
        /// Camera-facing ribbon from just above the base down to groundY. It builds its mesh on
        /// first call, shows only while the coffin is over 0.25 above ground, not crushing and
        /// mostly visible, and with 50% chance drops a grain at the ground. Vertices are offsets
        /// from baseP, matching the local origin.
        /// </summary>
        void FallStream(float time, float crush)
        {
            float drop = baseP.y - groundY;
            if (!fallM)
            {
                var go = new GameObject("CoffinFall");
                go.transform.SetParent(transform, false);
                fallM = new Mesh { name = "GaaraCoffinFall" };
                fallM.MarkDynamic();
                var ix = new List<int>();
                for (int s = 0; s < 10; s++)
                {
                    int p0 = s * 2;
                    ix.AddRange(new[] { p0, p0 + 2, p0 + 1, p0 + 1, p0 + 2, p0 + 3 });
                }
                fallM.vertices = fv;
                fallM.SetTriangles(ix, 0);
                go.AddComponent<MeshFilter>().sharedMesh = fallM;
                fallR = go.AddComponent<MeshRenderer>();
                fallR.sharedMaterial = StreamMat;
                fallR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            bool show = drop > 0.25f && crush < 0f && fade > 0.5f;
            fallR.enabled = show;
            if (!show) return;
            Camera cam = Fx.Cam();
            Vector3 eye = cam ? cam.transform.position : baseP + Vector3.back * 5f;
            float wid = 0.16f * Mathf.Sqrt(Mathf.Max(rx, rz));
            for (int i = 0; i <= 10; i++)
            {
                float f = i / 10f;
                Vector3 p = baseP + Vector3.up * 0.12f + Vector3.down * (drop + 0.1f) * f;
                Vector3 side = Vector3.Cross(Vector3.up, eye - p).normalized * wid * (1f - 0.5f * f) * 0.5f;
                fv[i * 2] = p - side - baseP;
                fv[i * 2 + 1] = p + side - baseP;
                float v = f * 1.5f - time * 2.4f;
                fuv[i * 2] = new Vector2(0f, v);
                fuv[i * 2 + 1] = new Vector2(1f, v);
            }
            fallM.vertices = fv;
            fallM.uv = fuv;
            fallM.RecalculateBounds();
            if (Random.value < 0.5f)
                Grains.Emit(new Vector3(baseP.x, groundY + 0.05f, baseP.z) + Random.insideUnitSphere * 0.2f, Random.insideUnitSphere * 1.2f + Vector3.up * 0.6f, 0.1f, 0.35f);
        }

        /// <summary>
        /// Ends the crush: hides the fall ribbon, releases the burial effect at the body's middle,
        /// and plays one shared set of sounds per frame and a shake sized by ShakeShare. It stops
        /// the grain systems and passes the drips to a pour or releases them, then records where
        /// Collapse should pour grains from.
        /// </summary>
        void Burst(CharacterBody vb)
        {
            if (fallR) fallR.enabled = false;
            burst = true;
            burstT = Time.time;
            float r = Mathf.Max(rx, rz);
            float mid = h * (tb + (1f - tb) * 0.45f);
            Vector3 c = baseP + Vector3.up * (upright ? mid : h * 0.45f);
            if (Time.frameCount != burstFrame)
            {
                burstFrame = Time.frameCount;
                burstsThisFrame = 0;
            }
            // True for the first three bursts in a frame; it only feeds the trace.
            bool full = burstsThisFrame++ < 3;
            // Lowered lifetime and alpha caps apply to the effects spawned until they return to -1
            // below.
            SandVfx.LifeCap = 0.35f;
            SandVfx.AlphaCap = 0.30f;
            BurialFx.Release(c, r, upright ? h - tailL : h, !upright, (int)(seed * 1000f));
            // One set of burst sounds per frame, however many coffins burst in it.
            if (Time.frameCount != sfxFrame)
            {
                sfxFrame = Time.frameCount;
                SandVfx.SfxAt("S_CmbL", c);
                SandVfx.SfxAt("S_RockBreak", c);
                SandVfx.SfxAt("S_RockBig", c);
                SandVfx.SfxAt("S_DmgSandL", c);
                SandVfx.SfxAt("S_GroundHit", c);
                SandVfx.SfxAt("S_Exp2", c);
                Combat.Trace?.Invoke("BURIAL_SFX frame=" + Time.frameCount + " t=" + Time.time.ToString("0.0000")
                    + " events=S_CmbL,S_RockBreak,S_RockBig,S_DmgSandL,S_GroundHit,S_Exp2");
            }
            float share = ShakeShare();
            if (share > 0f)
                ShakeEmitter.CreateSimpleShakeEmitter(c, new Wave { amplitude = 1.6f * share, frequency = 26f }, 0.35f, 40f, true);
            Combat.Trace?.Invoke("BURIAL_CRUSH coffin=" + GetInstanceID()
                + " victim=" + (vb ? vb.name : "-")
                + " frame=" + Time.frameCount
                + " t=" + Time.time.ToString("0.0000")
                + " full=" + full
                + " shake=" + share.ToString("0.00"));
            SandVfx.LifeCap = -1f;
            SandVfx.AlphaCap = -1f;
            // The wrap stays drawn this frame and Collapse hides it from the next.
            hideFrame = Time.frameCount + 1;
            if (strandR) strandR.enabled = false;
            foreach (var sr in streamR)
                if (sr) sr.enabled = false;
            if (swirl) swirl.Stop();
            if (trickle) trickle.Stop();
            if (BurialV2 > 0.5f)
                BurialFx.Pressure(c, r, upright ? h - tailL : h, !upright);
            // Drip ownership passes to StreamPour: drip is nulled and grips cleared, so the
            // releases below only act when pouring is off.
            if (PourOn > 0.5f)
            {
                var pour = new List<SandTrickle>();
                if (drip) pour.Add(drip);
                pour.AddRange(grips);
                StreamPour.Begin(c, r, groundY, pour, burstsThisFrame);
                drip = null;
                grips.Clear();
            }
            if (drip) { drip.Release(2.6f); drip = null; }
            foreach (var g in grips)
                if (g) g.Release(2.6f);
            grips.Clear();
            burstC = c;
            burstR = r;
            pourFrom = c;
            // burstsThisFrame was already incremented, so the first burst in a frame gets 1, the
            // next 2, then 0.
            pourStagger = burstsThisFrame % 3;
        }

        /// <summary>
        /// Runs each frame after a burst for 0.7 s. Every other frame it drops grains from the
        /// burst centre, 7 at first down to 1 (k 0.5 gives 4). It restores the victim's scale from
        /// 0.72 to 1 over 0.2 s, then destroys the wrap mesh, which stops further calls.
        /// </summary>
        void Collapse()
        {
            if (wrapR && wrapR.enabled && Time.frameCount >= hideFrame) wrapR.enabled = false;
            float age = Time.time - burstT;
            float k = Mathf.Clamp01(age / 0.7f);
            if ((Time.frameCount + pourStagger) % 2 == 0 && k < 1f)
            {
                int n = Mathf.RoundToInt(Mathf.Lerp(7f, 1f, k));
                for (int i = 0; i < n; i++)
                {
                    Vector2 o = Random.insideUnitCircle * burstR * 0.7f;
                    Grains.Emit(pourFrom + new Vector3(o.x, Random.Range(-0.3f, 0.5f), o.y),
                        Vector3.down * Random.Range(0.5f, 2f) + new Vector3(o.x, 0f, o.y),
                        Random.Range(0.05f, 0.11f), Random.Range(0.6f, 1.2f));
                }
            }
            var vb = actor && actor.victim ? actor.victim.GetComponent<CharacterBody>() : null;
            SqueezePrisoner(vb, Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(age / 0.2f)));
            if (k >= 1f)
            {
                SqueezePrisoner(vb, 1f);
                Destroy(wrap);
                wrap = null;
            }
        }

        /// <summary>
        /// Scales the victim's model by s relative to its scale at first call. If no model is found
        /// yet, nothing is captured and the next call tries again.
        /// </summary>
        void SqueezePrisoner(CharacterBody vb, float s)
        {
            if (!sqSet)
            {
                Transform model = vb && vb.modelLocator ? vb.modelLocator.modelTransform : null;
                if (!model) return;
                sqT = model;
                sqBase = model.localScale;
                sqSet = true;
            }
            if (sqT) sqT.localScale = sqBase * s;
        }

        /// <summary>
        /// Breaks the standing coffin apart: eight points within 0.7 of its radius around
        /// mid-height, a crumble sized 0.8 to 2.5, grain systems stopped, and a return effect
        /// toward the actor's owner.
        /// </summary>
        void Crumble()
        {
            Vector3 c = baseP + Vector3.up * h * 0.5f;
            var pts = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                pts.Add(c + Random.insideUnitSphere * Mathf.Max(rx, rz) * 0.7f);
            SandVfx.Crumble(pts, Mathf.Clamp(Mathf.Max(rx, rz), 0.8f, 2.5f), true);
            if (swirl) swirl.Stop();
            if (trickle) trickle.Stop();
            SandVfx.Return(c, actor ? actor.owner : null);
        }

        /// <summary>
        /// Called once the actor is gone: puts the model's scale back, releases the drips, crumbles
        /// a coffin that was built and neither burst nor gone, hides its renderers and removes this
        /// component, which leads to OnDestroy.
        /// </summary>
        void Cleanup()
        {
            if (sqSet && sqT) sqT.localScale = sqBase;
            if (drip) { drip.Release(3f); drip = null; }
            foreach (var g in grips)
                if (g) g.Release(3f);
            grips.Clear();
            if (!gone && built && wrap && !burst) Crumble();
            gone = true;
            if (wrapR) wrapR.enabled = false;
            foreach (var sr in streamR)
                if (sr) sr.enabled = false;
            Destroy(gameObject.GetComponent<CoffinLook>());
        }

        /// <summary>
        /// Final restore of the model scale and release of the wrap and stream meshes; Live drops
        /// only for a coffin that was built, pairing with Build's increment.
        /// </summary>
        void OnDestroy()
        {
            if (sqSet && sqT) sqT.localScale = sqBase;
            if (built) Live--;
            if (wrap) Destroy(wrap);
            foreach (var m in streams)
                if (m) Destroy(m);
        }
    }
}
