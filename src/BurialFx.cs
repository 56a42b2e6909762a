using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GaaraMod
{
    // The burial effect. A cloud blooms from the impact point, heaps piling ahead of it, along
    // the ground and up its face. It is centred on the point, not on a drawn slab, so it rides
    // the terrain.
    public static class BurialFx
    {
        // Grain systems, created on first use:
        //   billow: big slow motes, the body of the cloud;
        //   streak: stretched in the direction they travel, the wisps rushing past;
        //   cloud : the drift that settles after the bloom.
        private static ParticleSystem billow;   // big slow motes: the body of the cloud
        private static ParticleSystem streak;   // thin fast motes: the wisps rushing through
        private static ParticleSystem cloud;    // the settling drift
        private static int nThisFrame;          // releases that began on the current frame
        // Releases that ran.
        public static int Bursts;
        public static int Breakups;             // clump break-ups that actually ran
        private static Runner runner;

        /// <summary>Deferred callbacks on LateUpdate, the phase the particle logic already runs in.</summary>
        private static void Later(int frames, Action a)
        {
            // The `!runner` test uses Unity's destroyed-object check, so a runner the engine has
            // destroyed is rebuilt here. The pending list is static and survives that.
            if (!runner)
            {
                var go = new GameObject("GaaraBurialFxRunner");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            // The callback runs in the first LateUpdate whose frame count reaches now plus frames.
            pending.Add(new Pending { at = Time.frameCount + frames, run = a });
        }

        /// <summary>
        /// Builds one shared burst system that sits idle in world space and is fed only by Emit.
        /// With stretch set, the billboards are stretched along their velocity.
        /// </summary>
        private static ParticleSystem Make(string name, Material mat, int max, bool stretch)
        {
            var go = new GameObject(name);
            // Kept across scene loads: each system is built once and shared by every burial.
            Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the modules are set, then played at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.loop = true; m.playOnAwake = false;
            m.maxParticles = max;
            // In world space, motes from bursts at different places share one system and never
            // follow its transform.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            m.startColor = Color.white;

            var e = ps.emission;
            // With no rate and no shape, every particle comes from an explicit Emit, so a playing
            // system shows nothing between bursts.
            e.rateOverTime = 0f;
            var sh = ps.shape;
            sh.enabled = false;

            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.sortingFudge = 2f;

            if (stretch)
            {
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.velocityScale = 0.045f;
                rend.lengthScale = 1.6f;
            }
            ps.Play();
            return ps;
        }

        // Opacity over a particle's life: start nearly clear (so it blooms in out of the dust
        // rather than stamping in as a disc), peak early, then thin out and fade, because real
        // sand settles and thins in the air rather than sitting as a solid block.
        private static void Alpha(ParticleSystem ps, float a0, float aPeak, float peakAt, float aMid, float midAt)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Alpha keys sit at 0, peakAt, midAt and 1. For the billow that means clear at birth,
            // full at 4% of its life, 0.55 by 45%, and gone at the end.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(aPeak, peakAt), new GradientAlphaKey(aMid, midAt), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        // The grain types the cloud is built from: the body (billow), the rush of sand
        // streaming off it (streak), the settling drift (cloud), the loosened sand climbing
        // out of it (spout) and the ring at the front (ring).
        private static ParticleSystem Billow
        {
            get
            {
                if (billow) return billow;
                billow = Make("GaaraBurialBillow", SandVfx.Dust, 1400, false);
                var m = billow.main;
                m.gravityModifier = -0.02f;           // drifts, does not fall like sand
                var s = billow.sizeOverLifetime;
                s.enabled = true;                     // bloom out, do not pop in at full size
                // A mote emitted at size 2 is drawn at 0.9 at birth, 2 at a quarter of its life,
                // and 3.4 at the end.
                s.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.7f)));
                var l = billow.limitVelocityOverLifetime;
                l.enabled = true;                     // slow them to a drift, so the body
                l.limit = 0.8f; l.dampen = 0.16f;     // does not leave the dome
                Alpha(billow, 0f, 1f, 0.04f, 0.55f, 0.45f);
                var rot = billow.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                return billow;
            }
        }
        private static ParticleSystem Streak
        {
            get
            {
                if (streak) return streak;
                // Stretched in the direction they are travelling: the jets rushing past.
                streak = Make("GaaraBurialStreak", SandVfx.Wisp, 2400, true);
                var m = streak.main;
                m.gravityModifier = 0.15f;
                var l = streak.limitVelocityOverLifetime;
                l.enabled = true;                     // jets thin out as they widen
                l.limit = 1.5f; l.dampen = 0.11f;
                Alpha(streak, 0.6f, 1f, 0.06f, 0.5f, 0.5f);
                var sz = streak.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.8f), new Keyframe(1f, 1.4f)));
                return streak;
            }
        }
        private static ParticleSystem Cloud
        {
            get
            {
                if (cloud) return cloud;
                cloud = Make("GaaraBurialCloud", SandVfx.DustTan, 900, false);
                var m = cloud.main;
                m.gravityModifier = -0.01f;
                var sz = cloud.sizeOverLifetime;
                sz.enabled = true;                    // swells as it spreads along the ground
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f), new Keyframe(1f, 2.1f)));
                var l = cloud.limitVelocityOverLifetime;
                l.enabled = true;
                l.limit = 0.5f; l.dampen = 0.08f;
                Alpha(cloud, 0f, 1f, 0.12f, 0.6f, 0.5f);
                var nz = cloud.noise;            // flutter, then damp out in the calm air
                nz.enabled = true;
                nz.strength = 0.35f; nz.frequency = 0.4f; nz.scrollSpeed = 0.2f; nz.damping = true;
                var rot = cloud.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                return cloud;
            }
        }
        private static UnityEngine.ParticleSystem spout;  // loosened sand climbing out of the blast
        private static ParticleSystem Spout
        {
            get
            {
                if (spout) return spout;
                spout = Make("GaaraBurialSpout", SandVfx.Dust, 1400, false);
                var m = spout.main;
                m.gravityModifier = 1.1f;             // sand, not dust
                var s = spout.sizeOverLifetime;
                s.enabled = true;                     // loosened sand scatters as it goes
                s.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.5f)));
                var l = spout.limitVelocityOverLifetime;
                l.enabled = true;
                // A high limit with light damping lets the spout climb fast and lose speed only
                // slowly.
                l.limit = 6f; l.dampen = 0.025f;
                Alpha(spout, 0f, 1f, 0.03f, 0.7f, 0.55f);
                var rot = spout.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
                return spout;
            }
        }
        private static UnityEngine.ParticleSystem ring;   // stretched sand at the blast front
        private static ParticleSystem Ring
        {
            get
            {
                if (ring) return ring;
                ring = Make("GaaraBurialRing", SandVfx.Wisp, 1600, true);
                var m = ring.main;
                m.gravityModifier = 0f;
                var rend = ring.GetComponent<ParticleSystemRenderer>();
                // Longer and less speed-dependent than the streak's stretch, so ring motes still
                // read as streaks as they slow.
                rend.velocityScale = 0.02f; rend.lengthScale = 2.4f;
                // Unlike the other systems it starts fully opaque, so the ring is bright from its
                // first frame.
                Alpha(ring, 1f, 1f, 0.2f, 0.6f, 0.6f);
                return ring;
            }
        }

        /// <summary>Create every cloud system now, out of combat, rather than on whichever
        /// frame a burial first asks for one.</summary>
        public static void Warm() { var a = Billow; var b = Streak; var c = Cloud; var d = Spout; var e = Ring; _ = (a, b, c, d, e); }

        // Sand colours: a tan that varies a little from grain to grain, and bone lighter where
        // the light catches it.
        private static Color Sand(float a, float light)
        {
            Color tan = Color.Lerp(new Color(0.7f, 0.52f, 0.34f), new Color(0.9f, 0.76f, 0.55f), light);
            // Weighted brightness. With light 0, the tan (0.7, 0.52, 0.34) gives 0.547, and the
            // 12% pull toward that grey moves red from 0.70 to 0.68.
            float l = tan.r * 0.3f + tan.g * 0.55f + tan.b * 0.15f;   // flat grey at its own brightness
            tan = Color.Lerp(tan, new Color(l, l, l), 0.12f);         // keep most of the warmth
            tan.a = a;
            return tan;
        }

        private static void Emit(ParticleSystem ps, Vector3 p, Vector3 v, float size, float life, Color c)
        {
            // Each mote gets its own random spin angle in degrees, so repeated motes do not line
            // up.
            var ep = new ParticleSystem.EmitParams { position = p, velocity = v, startSize = size,
                startLifetime = life, startColor = c, rotation = UnityEngine.Random.value * 360f };
            ps.Emit(ep, 1);
        }

        // The sand under the target while it is held, in the same grains as the bursts:
        //
        //   Billow : the body of the cloud,
        //   Streak : wisps blown off it.
        //
        // Visual only, and throttled: after the first few calls in a frame the counts drop.
        private static int pThisFrame;
        public static void Pressure(Vector3 c, float r, float h, bool boss)
        {
            // This frame counter is separate from Release's, so held pressure and releases are
            // throttled independently.
            if (Time.frameCount != pframe) { pframe = Time.frameCount; pThisFrame = 0; }
            // Two tiers: the first few calls in a frame at full strength, the rest at a third.
            float tier = pThisFrame++ < 5 ? 1f : 0.34f;
            // The size follows the target, for example r = 2 and h = 2 give 1.7. It always stays
            // between 0.9 and 3, or 4.5 for a boss.
            float size = Mathf.Clamp(Mathf.Sqrt(r * h) * 0.85f, 0.9f, boss ? 4.5f : 3f);
            float s = Mathf.Sqrt(size);
            // At a third strength the counts round to 2 billows and 9 wisps, or 12 wisps for a
            // boss.
            int billows = Mathf.RoundToInt(5 * tier);
            UnityEngine.Vector3 dir2;
            for (int i = 0; i < billows; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Folding y upward and halving it keeps every billow level or rising, never driven
                // into the ground.
                dir.y = Mathf.Abs(dir.y) * 0.5f;
                Emit(Billow, c + dir * r * 0.12f, dir * UnityEngine.Random.Range(14f, 20f) * s, UnityEngine.Random.Range(0.7f, 1f) * size, UnityEngine.Random.Range(0.16f, 0.24f), Tan(UnityEngine.Random.Range(0.55f, 0.7f)));
            }
            int wisps = Mathf.RoundToInt((boss ? 34 : 26) * tier);
            for (int i = 0; i < wisps; i++)
            {
                // The offset makes most wisps rise, though a downward one is still possible.
                dir2 = UnityEngine.Random.onUnitSphere; dir2.y = dir2.y * 0.55f + 0.18f; dir2.Normalize();
                Emit(Streak, c + dir2 * r * 0.2f, dir2 * UnityEngine.Random.Range(28f, 40f) * s, UnityEngine.Random.Range(0.3f, 0.5f) * s, UnityEngine.Random.Range(0.1f, 0.17f), Tan(0.7f));
            }
        }
        // Tan lightened toward bone.
        private static Color Tan(float a) { var t = Color.Lerp(Sand(a, 0.5f), new Color(0.74f, 0.66f, 0.54f), 0.55f); t.a = a; return t; }
        private static int frame = -1;

        /// <summary>Summary of the last release, for tracing.</summary>
        public static string LastInfo = "";
        /// <summary>
        /// Only the immediate bursts happen here. The break-ups, rim, drift and falling grains run
        /// frames later through Later.
        /// </summary>
        public static void Release(Vector3 c, float r, float h, bool boss, int seed)
        {
            if (Time.frameCount != frame) { frame = Time.frameCount; nThisFrame = 0; }
            int idx = nThisFrame++;
            Bursts++;
            // Level of detail: a blast across the map is a few pixels, so scale the counts by
            // how far away it is.
            var cam = Fx.Cam();
            float dist = cam ? Vector3.Distance(cam.transform.position, c) : 20f;
            // At 21 m or closer this gives 1, at 56 m 0.5, and at 91 m or more 0. With no camera,
            // 20 m is assumed, which counts as close.
            float lod = Mathf.Clamp01(1.3f - dist / 70f);         // 1 close, less across the map
            // From the fourth release of a frame on, the core, ring, rim burst and drift thin out.
            var many = idx >= 3;
            // sec lies between 0.2475 and 1. From the sixth release of a frame it drops to 0.45,
            // and distance scales it by 0.55 to 1.
            float sec = (idx < 5 ? 1f : 0.45f) * Mathf.Lerp(0.55f, 1f, lod);
            // Offsetting by idx * 131 keeps two same-seed releases in one frame from sharing a
            // lean and ring angle. Only ySteer, tip, u and the ring twist draw from this
            // generator, in this order, so reordering the draws changes every blast for a given
            // seed. The rest of the scatter uses UnityEngine.Random.
            var rng = new System.Random(seed + idx * 131);
            float size = Mathf.Clamp(Mathf.Sqrt(r * h) * 0.85f, 0.9f, boss ? 4.5f : 3f);
            float ySteer = (float)rng.NextDouble() * 6.283f;          // fountain tips a hair off-axis, per blast
            float tip = ((float)rng.NextDouble() - 0.5f) * 0.5f;      // bounded lean, same for every strand
            // u runs from 0.85 to 1.15, times 1.3 for a boss, and scales the upward speeds.
            float u = (boss ? 1.3f : 1f) * (1f + ((float)rng.NextDouble() - 0.5f) * 0.3f);
            Vector3 lean = new Vector3(Mathf.Cos(ySteer) * tip, 0f, Mathf.Sin(ySteer) * tip);

            // --- The cloud, in order of size ---
            Vector3 dir;
            // 1. The core: a handful of big slow motes at the centre, the bulk of the body.
            int core = Mathf.RoundToInt((boss ? 12 : many ? 5 : 8) * Mathf.Lerp(0.75f, 1f, sec));
            for (int i = 0; i < core; i++)
            {
                dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.6f + 0.05f; dir.Normalize();
                Emit(Billow, c + dir * r * 0.3f, dir * UnityEngine.Random.Range(7f, 12f) * Mathf.Sqrt(size),
                    UnityEngine.Random.Range(0.9f, 1.4f) * size, UnityEngine.Random.Range(0.4f, 0.7f),
                    Sand(UnityEngine.Random.Range(0.6f, 0.8f), UnityEngine.Random.Range(0f, 0.35f)));
            }
            // 2. The spout: plumes of loosened sand climbing nearly straight up, tipped by the
            //    per-blast `lean`.
            int spoutN = boss ? 20 : 15;
            for (int i = 0; i < spoutN; i++)
            {
                dir = (Vector3.up + lean + UnityEngine.Random.insideUnitSphere * 0.22f).normalized;
                float speed = UnityEngine.Random.Range(13f, 22f) * u;
                // The start points step up the column, and the division is by float. With 15
                // strands the last one starts about 0.19 r above the first.
                Emit(Spout, c + dir * r * 0.2f + Vector3.up * r * 0.2f * i / spoutN,
                    dir * speed, UnityEngine.Random.Range(0.6f, 1.05f) * Mathf.Sqrt(size),
                    UnityEngine.Random.Range(0.9f, 1.4f), Sand(UnityEngine.Random.Range(0.7f, 0.9f), UnityEngine.Random.Range(0.1f, 0.5f)));
            }
            // Wisps along the same axis: thin motes stretched along their travel, the jets that
            // read as speed.
            for (int i = 0; i < 10; i++)
            {
                dir = (Vector3.up + lean + UnityEngine.Random.insideUnitSphere * 0.45f).normalized;
                Emit(Streak, c + dir * r * 0.3f, dir * UnityEngine.Random.Range(16f, 24f) * u,
                    UnityEngine.Random.Range(0.4f, 0.65f) * Mathf.Sqrt(size), UnityEngine.Random.Range(0.25f, 0.4f),
                    Sand(0.85f, 0.3f));
            }
            // 3. The heaps: grains pushed up the dome and piled further out.
            int heaps = Mathf.RoundToInt((boss ? 40 : 30) * (idx < 5 ? 1f : 0.6f));
            for (int i = 0; i < heaps; i++)
            {
                dir = (UnityEngine.Random.onUnitSphere + Vector3.up * 1.2f + lean).normalized;
                Grains.Emit(c + dir * r * 0.4f, dir * UnityEngine.Random.Range(9f, 19f) * Mathf.Sqrt(size),
                    UnityEngine.Random.Range(0.07f, 0.16f) * Mathf.Sqrt(size), UnityEngine.Random.Range(0.6f, 1.1f));
            }
            // 4. The ring at the front, where the cloud is still expanding and so still bright.
            int ringN = boss ? 48 : (many ? 22 : 40);
            // The ring plane tilts by up to six degrees about x and about z.
            var twist = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 12f, 0f, ((float)rng.NextDouble() - 0.5f) * 12f);
            float rise = boss ? -h * 0.3f : 0f;                       // a boss's ring sits lower
            float farThrow = many ? 0.7f : 1f;
            for (int i = 0; i < ringN; i++)
            {
                // Starting at ySteer turns the ring by the same per-blast angle as the lean.
                float a = ySteer + i * 6.283f / ringN;
                Vector3 d = twist * new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Emit(Ring, c + Vector3.up * rise + d * r * 0.6f, d * UnityEngine.Random.Range(30f, 34f) * Mathf.Sqrt(size) * farThrow,
                    UnityEngine.Random.Range(0.28f, 0.38f) * size, UnityEngine.Random.Range(0.17f, 0.23f), Sand(1f, 0.85f));
            }

            // 5. Clumps thrown out of the cloud; each breaks up into grains where it would be
            //    at the end of its life.
            int clumpN = Mathf.RoundToInt((boss ? 14 : 10) * (idx < 5 ? 1f : 0.8f));
            var brk = new List<KeyValuePair<Vector3, Vector3>>();
            var lives = new List<float>();
            // Break-up points assume the clump falls at 2.2 times scene gravity, about 21.6 m/s²
            // at Unity's default.
            Vector3 g = Physics.gravity * 2.2f;
            for (int i = 0; i < clumpN; i++)
            {
                dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.5f + 0.1f; dir.Normalize();
                Vector3 from = c + dir * r * 0.5f;
                Vector3 v = dir * UnityEngine.Random.Range(5f, 10f) * Mathf.Sqrt(size) + Vector3.up * UnityEngine.Random.Range(7f, 13f) * u;
                float life = UnityEngine.Random.Range(0.3f, 0.6f);
                SandGrains.Chunk(from, v, UnityEngine.Random.Range(0.22f, 0.42f) * Mathf.Sqrt(r) * (boss ? 1.3f : 1f), life / 0.78f);
                brk.Add(new KeyValuePair<Vector3, Vector3>(from, v)); lives.Add(life);
            }

            // These are the values the deferred bursts read, frames after Release has returned.
            float sec0 = sec;
            Vector3 c0 = c; float r0 = r, s0 = size;

            // Each clump breaks up after its life, at the point it has flown to by then.
            for (int k = 0; k < brk.Count; k++)
            {
                // k is copied because every pass of a for loop shares one variable. Capturing k
                // directly would make every break-up read its final value.
                int kc = k; float t = lives[kc];
                // Frames are counted at this frame's rate: t = 0.45 at 60 fps is 27 frames. The
                // 0.008 floor caps the count at 75 for the longest life, and Max(1, ...) waits at
                // least until the next frame.
                Later(Mathf.Max(1, Mathf.RoundToInt(t / Mathf.Max(0.008f, Time.deltaTime))), () =>
                {
                    Breakups++;
                    // Ballistic position at time t. An upward speed of 10 and t = 0.4 give 4 − 0.5
                    // × 21.6 × 0.16, about 2.27 above the start.
                    Vector3 q = brk[kc].Key + brk[kc].Value * t + 0.5f * g * t * t;
                    Vector3 vel = brk[kc].Value * 0.35f;     // child keeps part of the clump's velocity
                    // That is 7 grains at sec 1 and 2 at the lowest sec.
                    int gn = Mathf.RoundToInt(7 * sec0);
                    for (int i = 0; i < gn; i++)
                        Grains.Emit(q + UnityEngine.Random.insideUnitSphere * 0.2f, vel + UnityEngine.Random.insideUnitSphere * 3f, UnityEngine.Random.Range(0.05f, 0.11f), UnityEngine.Random.Range(0.5f, 1f));
                    Emit(Billow, q, vel * 0.5f, UnityEngine.Random.Range(0.4f, 0.7f) * s0, UnityEngine.Random.Range(0.5f, 0.9f), Sand(0.45f, 0.5f));
                });
            }
            // Only the first three releases of a frame get the rim burst.
            if (!many) Later(1, () =>
            {
                // A second, softer rim burst a frame later around the cloud's brim.
                for (int i = 0; i < 18; i++)
                {
                    var d2 = UnityEngine.Random.onUnitSphere; d2.y = d2.y * 0.8f + 0.15f; d2.Normalize();
                    Emit(Ring, c0 + d2 * r0 * 0.6f, d2 * UnityEngine.Random.Range(22f, 26f) * Mathf.Sqrt(s0), UnityEngine.Random.Range(0.25f, 0.35f) * s0, UnityEngine.Random.Range(0.15f, 0.2f), Sand(0.6f, 0.8f));
                }
            });
            // The drift: a few large faint motes spreading slowly along the ground and settling.
            Later(2, () =>
            {
                // That is 7 motes at sec 1, and about 2 at the lowest sec, or 1 when many.
                int dn = Mathf.RoundToInt((many ? 3 : 7) * sec0);
                for (int i = 0; i < dn; i++)
                {
                    Vector3 dd = UnityEngine.Random.insideUnitSphere; dd.y = Mathf.Abs(dd.y) * 0.5f;
                    Emit(Cloud, c0 + dd * r0 * 1.2f, new Vector3(dd.x, 0f, dd.z) * UnityEngine.Random.Range(2f, 4.5f) + Vector3.up * 0.3f, UnityEngine.Random.Range(1.8f, 2.8f) * s0, UnityEngine.Random.Range(1.2f, 2f), Sand(UnityEngine.Random.Range(0.18f, 0.28f), UnityEngine.Random.Range(0.3f, 0.7f)));
                }
            });
            // Sand raining back down over the dome in five waves, each from higher up.
            for (int w = 0; w < 5; w++)
            {
                // Copied for the same reason as kc.
                int wave = w;
                // The waves land at frames 10, 17, 24, 31 and 38 after the release.
                Later(10 + wave * 7, () =>
                {
                    int fn = Mathf.RoundToInt(12 * sec0);
                    for (int i = 0; i < fn; i++)
                    {
                        Vector2 off = UnityEngine.Random.insideUnitCircle * r0 * 1.4f;
                        // Each wave starts half a radius higher, plus up to 2 m: wave 0 at r above
                        // the centre, wave 4 at 3 r.
                        Grains.Emit(c0 + new Vector3(off.x, r0 * (1f + wave * 0.5f) + UnityEngine.Random.Range(0f, 2f), off.y),
                            Vector3.down * UnityEngine.Random.Range(1f, 3f) + new Vector3(off.x, 0f, off.y) * 0.3f,
                            UnityEngine.Random.Range(0.04f, 0.09f), UnityEngine.Random.Range(0.8f, 1.4f));
                    }
                });
            }
            LastInfo = "idx=" + idx + " r=" + r.ToString("0.00") + " s=" + size.ToString("0.00") + " lod=" + lod.ToString("0.00") +
                " sec=" + sec.ToString("0.00") + " core=" + core + " spout=" + spoutN + " grains=" + heaps + " ring=" + ringN + " clumps=" + clumpN;
            // The `?.` skips tracing when no handler is set.
            Combat.Trace?.Invoke("BURIALFX " + LastInfo);
        }

        // Deferred work, built without coroutines: LateUpdate is the particle phase the rest
        // uses.
        private sealed class Pending { public int at; public Action run; }
        private static readonly List<Pending> pending = new List<Pending>();
        private static int pframe = -1;
        private sealed class Runner : MonoBehaviour
        {
            private void LateUpdate()
            {
                // Walking backwards lets RemoveAt drop an entry without skipping the next one.
                // Callbacks queued during this pass land past i and wait for a later LateUpdate.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    if (Time.frameCount < pending[i].at) continue;
                    // Each callback is removed before it runs, so one that throws is logged once,
                    // never retried, and does not stop the rest.
                    var p = pending[i]; pending.RemoveAt(i);
                    try { p.run(); } catch (Exception e) { Plugin.Log.LogWarning("GAARA_BURIALFX " + e.Message); }
                }
            }
        }
    }
}
