/*
 * Drives a falling trickle of sand attached to a parent transform, built from three world-space
 * child particle systems and an optional camera-facing ribbon mesh. Attach creates the layers
 * through Layer, then Apply turns the master Rate into per-layer emission rates and starts or
 * stops each system. LateUpdate runs Apply again whenever Rate moves, and once Ribbon or SetRibbon
 * has built the ribbon it rebuilds the ribbon's vertices every frame. Release zeroes Rate,
 * detaches the object and destroys it after a delay; the static Live counter goes up in Attach and
 * down in OnDestroy.
 */
using RoR2;
using UnityEngine;

namespace GaaraMod
{
    /// <summary>
    /// A trickle of sand built from three particle layers:
    ///   core — dense gravity grains, the body of the column
    ///   fine — lighter, longer-lived grains
    ///   dust — faint mist
    /// An optional ribbon can be added to draw the falling stream.
    /// </summary>
    public sealed class SandTrickle : MonoBehaviour
    {
        // live count
        public static int Live;
        /// <summary>
        /// Set only by Attach, so a component added any other way has no layers for Apply to drive.
        /// </summary>
        private ParticleSystem core, fine, dust;
        /// <summary>
        /// Particles per second at Rate 1, shared by every trickle; a change reaches a trickle the
        /// next time its Apply runs.
        /// </summary>
        public static float CoreRate = 70f, FineRate = 110f, DustRate = 5f;
        public float Rate = 1f;         // master multiplier, 0 = off
        public float Scale = 1f;
        /// <summary>
        /// The Rate last passed through Apply; −1 marks that Apply has not run yet.
        /// </summary>
        float applied = -1f;

        /// <summary>
        /// budget scales each layer's particle cap, for example 0.5 gives core 75, fine 130 and
        /// dust 12, and Layer raises any cap below 8 to 8.
        /// </summary>
        public static SandTrickle Attach(Transform parent, Vector3 localPos, float radius,
            float scale = 1f, float budget = 1f)
        {
            var go = new GameObject("GaaraSandTrickle");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var t = go.AddComponent<SandTrickle>();
            t.Scale = scale;

            // Core: 0.3–2 s lifetime, sizes 0.05–0.11 times scale, gravity 1.05, emitted over the
            // full radius.
            t.core = t.Layer("core", SandVfx.Grains,
                new Color(SandPalette.Grain.r, SandPalette.Grain.g, SandPalette.Grain.b, 1f),
                0.3f, 2.0f, 0.05f * scale, 0.11f * scale, 1.05f, radius,
                Mathf.RoundToInt(150 * budget), speed: 0.3f, spread: 0.12f, noise: 0);
            // Fine grains are 8 percent brighter, partly transparent, smaller and longer-lived,
            // spawn over 1.2 times the radius and drift with noise.
            t.fine = t.Layer("fine", SandVfx.Grains,
                new Color(SandPalette.Grain.r * 1.08f, SandPalette.Grain.g * 1.08f,
                    SandPalette.Grain.b * 1.08f, 0.85f),
                0.6f, 2.8f, 0.016f * scale, 0.04f * scale, 0.7f, radius * 1.2f,
                Mathf.RoundToInt(260 * budget), speed: 0.15f, spread: 0.35f, noise: 0.55f);
            // Dust uses a near-transparent tint, almost no gravity and the widest spawn disc, 1.4
            // times the radius.
            t.dust = t.Layer("dust", SandVfx.Dust,
                new Color(0.78f, 0.66f, 0.48f, 0.05f),
                1.2f, 2.6f, 0.3f * scale, 0.6f * scale, 0.05f, radius * 1.4f,
                Mathf.RoundToInt(24 * budget), speed: 2.2f, spread: 0.5f, noise: 0.25f);

            // Dust grows as it drifts away from the fall and slows in the air
            var ds = t.dust.sizeOverLifetime;
            ds.enabled = true;
            // Replaces the shrinking curve Layer gave this layer: dust starts at half size and
            // grows to 2.2 times by the end of its life.
            ds.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 2.2f)));
            var lv = t.dust.limitVelocityOverLifetime;
            lv.enabled = true;
            // Caps dust speed at 0.6 and damps any excess by 15 percent per step, so the fast 2.2
            // start speed bleeds off quickly.
            lv.limit = 0.6f;
            lv.dampen = 0.15f;

            // Matched by the decrement in OnDestroy.
            Live++;
            t.Apply();
            return t;
        }

        /// <summary>
        /// Makes one child particle system; l0–l1 is the lifetime range, s0–s1 the size range, and
        /// start speed runs from 0.3 × speed to speed.
        /// </summary>
        private ParticleSystem Layer(string name, Material mat, Color c,
            float l0, float l1, float s0, float s1, float grav, float radius, int max,
            float speed, float spread, float noise)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();

            // Set every used module explicitly.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(l0, l1);
            main.startSize = new ParticleSystem.MinMaxCurve(s0, s1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
            main.gravityModifier = grav;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At least eight particles, however small the budget.
            main.maxParticles = Mathf.Max(8, max);
            main.startColor = c;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Mathf.Max(0.01f, radius);
            // A thickness of 1 spawns across the whole disc area, not just its rim.
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0, 0);   // circle lies in the XZ plane

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // A 5 × 4 sheet holds 20 frames; each particle picks a random frame from 0 to 19.99
            // and the flat zero curve keeps that frame for its whole life.
            if (mat == SandVfx.Grains)
            {
                var tex = ps.textureSheetAnimation;
                tex.enabled = true;
                tex.numTilesX = 5;
                tex.numTilesY = 4;
                tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 20f - 0.01f);
                tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f,
                    new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)));
            }

            // 3-D mesh grains for the grain layers
            if (mat == SandVfx.Grains)
            {
                // Core grain sizes stay as given; fine grains are scaled to 90 percent.
                SandGrains.Apply(ps, name == "core" ? 1f : 0.9f);
            }
            // Runs after SandGrains.Apply and always overwrites the size curve: full size, 75
            // percent at 60 percent of life, 30 percent at death.
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(0.6f, 0.75f), new Keyframe(1f, 0.3f)));

            // Fade in, fade out
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha rises from 0 to full in the first 5 percent of life, then eases to 0.8, 0.35
            // and 0; the white colour keys leave startColor's hue untouched.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f),
                    new GradientAlphaKey(0.8f, 0.45f), new GradientAlphaKey(0.35f, 0.8f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = g;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-spread, spread);
            // Random sideways drift only; vertical motion comes from start speed and gravity.
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(-spread, spread);

            // Only fine and dust pass a positive strength, so core grains fall without noise.
            if (noise > 0f)
            {
                var n = ps.noise;
                n.enabled = true;
                n.strength = noise;
                n.frequency = 0.9f;
                n.scrollSpeed = 0.4f;
                n.damping = true;
            }
            return ps;
        }

        // ---- per-frame: emission controls + the falling ribbon ----

        void Apply()
        {
            // Rate is clamped to 0–1; for example Rate 0.5 with CoreRateMul 1.8 gives core 70 ×
            // 0.5 × 1.8 = 63, fine 55 and dust 2.5 particles per second.
            float r = Mathf.Clamp01(Rate);
            applied = r;
            var eA = core.emission; eA.rateOverTime = CoreRate * r * CoreRateMul;
            var eB = fine.emission; eB.rateOverTime = FineRate * r;
            var eC = dust.emission; eC.rateOverTime = DustRate * r;
            foreach (var p in new[] { core, fine, dust })
            {
                // StopEmitting lets live particles finish their fall rather than vanishing.
                if (r > 0f && !p.isEmitting) p.Play();
                else if (r <= 0f && p.isEmitting) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Read only inside Apply, so a new value takes effect the next time Apply runs.
        /// </summary>
        public float CoreRateMul = 1f;

        /// <summary>
        /// Eleven rows down the stream, each with a left and a right edge vertex.
        /// </summary>
        Vector3[] rv = new Vector3[22];
        Vector2[] ruv = new Vector2[22];
        Mesh rib; Renderer ribR;
        float ribLen, ribW;
        public float minPerM;

        /// <summary>
        /// Builds a ribbon of 10 quads between consecutive rows; the vertices are rebuilt every
        /// frame in LateUpdate.
        /// </summary>
        public void Ribbon(float len, float width)
        {
            ribLen = len; ribW = width;
            var go = new GameObject("TrickleRibbon"); go.transform.SetParent(transform, false);
            rib = new Mesh { name = "GaaraTrickleRibbon" };
            rib.MarkDynamic();
            var idx = new System.Collections.Generic.List<int>();
            // Row i uses vertices 2i and 2i + 1 and row i + 1 uses 2i + 2 and 2i + 3, giving two
            // triangles per quad.
            for (int i = 0; i < 10; i++)
            {
                int a = i * 2;
                idx.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
            // Vertices are assigned first so that index 21, the highest used, is valid when the
            // triangles are set.
            rib.vertices = rv;
            rib.SetTriangles(idx, 0);
            go.AddComponent<MeshFilter>().sharedMesh = rib;
            ribR = go.AddComponent<MeshRenderer>();
            ribR.sharedMaterial = CoffinLook.StreamMat;
            ribR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Raises core emission by 80 percent whenever a ribbon exists.
            CoreRateMul = 1.8f;
        }

        /// <summary>
        /// Builds the ribbon on the first call only, then updates length and width and switches to
        /// the darker pour material.
        /// </summary>
        public void SetRibbon(float len, float width)
        {
            if (!rib) Ribbon(len, width);
            ribLen = len; ribW = width;
            // Width floor per metre of camera distance: 20 m away the top row is at least 20 ×
            // 0.0034 = 0.068 wide, and the floor halves toward the bottom.
            minPerM = 0.0034f;
            if (ribR) ribR.sharedMaterial = PourMat;
        }

        // Shared pour material: a tinted copy of the stream material.
        public static Material PourMat
        {
            get
            {
                if (!pourMat)
                {
                    pourMat = new Material(CoffinLook.StreamMat);
                    // One tinted copy is shared by every trickle; the stream material itself is
                    // not changed.
                    pourMat.SetColor("_TintColor", new Color(0.34f, 0.22f, 0.12f));
                }
                return pourMat;
            }
        }
        static Material pourMat;

        /// <summary>
        /// Keeps the spawn-disc ratios Attach used (1, 1.2, 1.4) and skips any layer that has been
        /// destroyed.
        /// </summary>
        public void Retarget(float radius)
        {
            foreach (var p in new[] { core, fine, dust })
            {
                if (!p) continue;
                var sh = p.shape;
                sh.radius = Mathf.Max(0.01f, radius * (p == fine ? 1.2f : p == dust ? 1.4f : 1f));
            }
        }

        void LateUpdate()
        {
            // The second test catches small drops to zero: going from 0.01 to 0 changes Rate by
            // less than 0.02 but must still stop emission.
            if (Mathf.Abs(Rate - applied) > 0.02f || (Rate <= 0f && applied > 0f)) Apply();

            if (!rib) return;
            // Release unparents the object, so a released trickle hides its ribbon even before
            // Rate reaches zero.
            bool on = Rate > 0.05f && transform.parent != null;
            ribR.enabled = on;
            if (!on) return;
            var cam = Fx.Cam();
            // With no camera the ribbon faces a point 5 m behind the emitter along world −Z.
            Vector3 camPos = cam ? cam.transform.position : transform.position + Vector3.back * 5f;
            float t = Time.time;
            for (int i = 0; i <= 10; i++)
            {
                float v = i / 10f;
                // Stream length scales with Rate, so length 2 at Rate 0.5 reaches 1 m down; the
                // wobble is 0.03 times v, zero at the top row and largest at the bottom.
                Vector3 p = transform.position + Vector3.down * ribLen * v * Rate
                    + new Vector3(Mathf.Sin(t * 2.1f + v * 4f), 0f, Mathf.Cos(t * 1.7f + v * 3f)) * 0.03f * v;
                // Width tapers as (1 − v)^1.4, reaching zero at the bottom unless the
                // camera-distance floor holds it open.
                float falloff = Mathf.Pow(1f - v, 1.4f);
                float camMin = minPerM > 0f ? Vector3.Distance(camPos, p) * minPerM * (1f - 0.5f * v) : 0f;
                float width = Mathf.Max(ribW * falloff, camMin);
                // Crossing world up with the direction to the camera turns the ribbon toward the
                // camera around the vertical axis. The edges sit width×0.5 either side.
                Vector3 side = Vector3.Cross(Vector3.up, camPos - p).normalized * width * 0.5f;
                // Edges are stored in this transform's local space because the ribbon mesh is
                // drawn under it.
                rv[i * 2] = transform.InverseTransformPoint(p - side);
                rv[i * 2 + 1] = transform.InverseTransformPoint(p + side);
                // Scroll downward: positive V runs toward the bottom of the stream quad
                float vs = v * 1.6f - t * 2.6f;
                // V is 1.6 times the row position minus 2.6 times the elapsed time, so the texture
                // scrolls continuously along the stream.
                ruv[i * 2] = new Vector2(0f, vs);
                ruv[i * 2 + 1] = new Vector2(1f, vs);
            }
            // Bounds are recomputed because the vertices move every frame.
            rib.vertices = rv; rib.uv = ruv; rib.RecalculateBounds();
        }

        /// <summary>
        /// Emits n core and 2n fine grains at once, whatever Rate is; the caps from Attach still
        /// limit the live count.
        /// </summary>
        public void Burst(int n)
        {
            core.Emit(n);
            fine.Emit(n * 2);
        }

        /// <summary>
        /// World-space particles already in flight keep falling after this; the object, its layers
        /// and the ribbon are destroyed after the delay in seconds.
        /// </summary>
        public void Release(float after = 3f)
        {
            Rate = 0f;
            Apply();
            // Detaches while keeping the world position, so the trickle stops following its former
            // parent.
            transform.SetParent(null, true);
            Destroy(gameObject, after);
        }

        /// <summary>
        /// Keeps Live matched with the increment in Attach.
        /// </summary>
        void OnDestroy() { Live--; }
    }
}
