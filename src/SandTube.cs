/*
 * Draws a short-lived sand stream as a mesh tube along a path supplied by the caller, plus loose
 * grains from one shared particle system. Make builds the tube object, fixes its grid of rings and
 * triangles, and schedules its destruction. LateUpdate then rebuilds every vertex each frame from
 * the path, so Arc paths can follow endpoints that move. Grains lazily creates a single
 * world-space particle system that emits only through explicit calls from the tube and from
 * Converge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaaraMod
{
    // A tapering sand tube along a path given by a delegate over u:[0,1]. The drawn part
    // is [u-len, u]; the head travels to the end, then the tail drains up to it.
    public sealed class SandTube : MonoBehaviour
    {
        /// <summary>
        /// Counts tubes created by Make that have not yet been destroyed.
        /// </summary>
        public static int Live;
        /// <summary>
        /// N segments run along the path and M around it. Each has one extra row or column of
        /// vertices, so the seam gets its own uv.
        /// </summary>
        const int N = 24, M = 9;
        /// <summary>
        /// Must return a world-space point for any u in 0..1. It is called several times per ring
        /// every frame.
        /// </summary>
        public Func<float, Vector3> Path;
        public float startU;
        /// <summary>
        /// Timing starts at the first LateUpdate, not in Make.
        /// </summary>
        float t0; bool started;
        Mesh mesh; Vector3[] v; Vector2[] uv;
        MeshRenderer mr;
        float seed;

        /// <summary>
        /// travel is the seconds the head takes to reach the end, len is the drawn length in path
        /// units, and radius is the base radius.
        /// </summary>
        public float travel = 0.12f, len = 0.55f, radius = 0.1f;
        public float drainAfter = 0.05f, drainT = 0.12f;
        public float grainRate = 1f;

        public static SandTube Make(Func<float, Vector3> path, float travel, float radius,
            float startU = 0f, float len = 0.55f, float drainAfter = 0.05f, float drainT = 0.12f)
        {
            var go = new GameObject("GaaraSandTube");
            var t = go.AddComponent<SandTube>();
            // travel and drainT get small floors, so LateUpdate never divides by zero.
            t.Path = path; t.travel = Mathf.Max(0.02f, travel); t.radius = radius;
            t.startU = Mathf.Clamp01(startU); t.len = len;
            t.drainAfter = drainAfter; t.drainT = Mathf.Max(0.03f, drainT);
            t.mesh = new Mesh { name = "GaaraSandTube" };
            t.mesh.MarkDynamic();
            // 25 rings of 10 vertices give 250 vertices. The loop below adds two triangles per
            // quad, 432 triangles in all.
            t.v = new Vector3[(N + 1) * (M + 1)];
            t.uv = new Vector2[t.v.Length];
            var tri = new List<int>();
            for (int i = 0; i < N; i++) for (int j = 0; j < M; j++)
            {
                int a = i * (M + 1) + j, b = a + (M + 1);
                tri.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
            t.mesh.vertices = t.v; t.mesh.SetTriangles(tri, 0);
            go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
            t.mr = go.AddComponent<MeshRenderer>();
            t.mr.sharedMaterial = SandPalette.SoftSand;
            t.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.seed = UnityEngine.Random.value * 50f;
            Live++;
            // Covers travel, the wait and the drain plus 0.3 s; with the defaults that is
            // 0.12+0.05+0.12+0.3 = 0.59 s.
            Destroy(go, t.travel + t.drainAfter + t.drainT + 0.3f);
            return t;
        }

        void LateUpdate()
        {
            if (!started) { started = true; t0 = Time.time; }
            if (Path == null) return;
            float el = Time.time - t0;
            // For example, at raw 0.5 the quintic gives 0.5 and the ease-out 0.75, which blend to
            // 0.575 of the way from startU to 1.
            float raw = Mathf.Clamp01(el / travel);
            // quintic has flat ends; mix with a quadratic ease-out
            float u = Mathf.Lerp(startU, 1f,
                (raw * raw * raw * (raw * (raw * 6f - 15f) + 10f)) * 0.7f + (1f - (1f - raw) * (1f - raw)) * 0.3f);
            // The tail trails the head by len but never goes below 0, so the tube is shorter while
            // it starts.
            float tail = Mathf.Max(0f, u - len);
            // Drain: the tail runs up to the head.
            float deplete = Mathf.Clamp01((el - travel - drainAfter) / drainT);
            // Squaring deplete makes the tail start slowly and then speed up; at deplete 1 the
            // tail reaches 1.
            if (deplete > 0f) tail = Mathf.Lerp(tail, 1f, deplete * deplete);
            // Once head and tail nearly meet, the renderer is hidden and the mesh is not rebuilt.
            if (u - tail < 0.004f) { mr.enabled = false; return; }
            mr.enabled = true;
            float tm = Time.time;
            // Vertices are in world space, so the object itself sits at the origin.
            transform.position = Vector3.zero; transform.rotation = Quaternion.identity;
            Vector3 prevN = Vector3.up;
            for (int i = 0; i <= N; i++)
            {
                float f = i / (float)N;
                // Rings are spaced evenly in u between tail and head, not evenly in distance.
                float w = Mathf.Lerp(tail, u, f);
                Vector3 p = Path(w);
                // A central difference over ±0.01, clamped at the path ends. A zero result falls
                // back to forward so there is a direction to normalize.
                Vector3 t = (Path(Mathf.Min(1f, w + 0.01f)) - Path(Mathf.Max(0f, w - 0.01f)));
                if (t.sqrMagnitude < 1e-8f) t = Vector3.forward;
                t.Normalize();
                // The previous ring's up vector is reused to limit twisting. Vector3.right replaces
                // it when it is almost parallel to the tangent, where the cross product
                // degenerates.
                Vector3 nrm = Vector3.Cross(t, Mathf.Abs(Vector3.Dot(prevN, t)) > 0.95f ? Vector3.right : prevN).normalized, bin = Vector3.Cross(t, nrm);
                // Carrying -bin forward gives the same nrm on the next ring, so a straight path does not twist.
                prevN = Vector3.Cross(nrm, t);
                // The square root of the sine tapers both ends, the clamp keeps the end rings from
                // collapsing, and the Lerp thickens the head end. f=0.5 gives 0.9, f=0 about 0.23
                // and f=1 about 0.41.
                float taper = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp(f, 0.04f, 0.96f)), 0.5f)
                            * Mathf.Lerp(0.65f, 1.15f, f);
                for (int k = 0; k <= M; k++)
                {
                    float ang = k / (float)M * 6.2832f;
                    // Scrolling Perlin noise adds up to about ±0.16 and a travelling sine ±0.05,
                    // keeping the radius near 0.79 to 1.21 times radius*taper.
                    float bob = 1.0f + 0.16f * (Mathf.PerlinNoise(w * 7f - tm * 5f + seed, ang * 0.9f) - 0.5f) * 2f
                                     + 0.05f * Mathf.Sin(ang * 2f + w * 20f - tm * 14f);
                    v[i * (M + 1) + k] = p + (nrm * Mathf.Cos(ang) + bin * Mathf.Sin(ang)) * radius * taper * bob;
                    // U goes once around the ring. V repeats five times per path unit and scrolls
                    // with time, which makes the texture flow.
                    uv[i * (M + 1) + k] = new Vector2(k / (float)M, w * 5f - tm * 3f);
                }
            }
            mesh.vertices = v; mesh.uv = uv;
            // Normals and bounds are recomputed after the vertices move, so lighting and culling
            // match the new shape.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Grains are emitted until the drain completes. The count follows frame time, about
            // 60*grainRate per second with at least one per frame; at 30 fps with grainRate 1 that
            // is two per frame.
            if (grainRate > 0f && deplete < 1f)
                for (int s = Mathf.Max(1, Mathf.RoundToInt(Time.deltaTime * 60f * grainRate)), k = 0; k < s; k++)
                {
                    float w = UnityEngine.Random.Range(tail, u);
                    Vector3 p = Path(w);
                    // Grains leave along the path's forward direction at 2 to 5 units per second,
                    // with some scatter and a slight downward push.
                    Vector3 dir = (Path(Mathf.Min(1f, w + 0.02f)) - p).normalized;
                    Grains.Emit(p + UnityEngine.Random.insideUnitSphere * radius * 0.9f,
                        dir * UnityEngine.Random.Range(2f, 5f) + UnityEngine.Random.insideUnitSphere * 0.4f
                        + Vector3.down * 0.3f, UnityEngine.Random.Range(0.05f, 0.12f), UnityEngine.Random.Range(0.2f, 0.4f));
                }
        }

        void OnDestroy()
        {
            Live--;
            // The mesh was created at runtime, so it is destroyed together with the tube.
            if (mesh) Destroy(mesh);
        }

        // Helper curves: endpoints via delegates so they can track a moving owner.
        public static Func<float, Vector3> Arc(Func<Vector3> a, Func<Vector3> b, float lift, Vector3 side = default)
        => u => { var A = a(); var B = b(); var m = (A + B) * 0.5f + Vector3.up * lift + side;
                  // A quadratic Bezier from a to b, with its control point at their midpoint
                  // raised by lift and moved by side. The endpoints are read again on every call.
                  // At u 0.5 the point is the midpoint plus half of lift and half of side.
                  return Vector3.Lerp(Vector3.Lerp(A, m, u), Vector3.Lerp(m, B, u), u); };
    }

    // One shared particle system for all sand grains.
    public static class Grains
    {
        static ParticleSystem ps;
        static ParticleSystem PS
        {
            get
            {
                // Built on first use, and again if the object has been destroyed.
                // DontDestroyOnLoad keeps it across scene loads.
                if (!ps)
                {
                    var go = new GameObject("GaaraP2Grains");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    ps = go.AddComponent<ParticleSystem>();
                    // Stopped and cleared while its modules are set, then played at the end.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = ps.main;
                    main.loop = true; main.playOnAwake = false;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.18f);
                    main.startColor = SandPalette.Grain;
                    main.maxParticles = 1500;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.gravityModifier = 0.9f;
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                    // With a zero rate and no shape, particles appear only through Emit calls, at
                    // the positions passed in.
                    var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                    var shape = ps.shape; shape.enabled = false;
                    var r = go.GetComponent<ParticleSystemRenderer>();
                    r.sharedMaterial = SandVfx.Grains;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // A 5x4 sheet: each grain starts on one of 20 frames and keeps it.
                    var tsa = ps.textureSheetAnimation;
                    tsa.enabled = true; tsa.numTilesX = 5; tsa.numTilesY = 4;
                    // Each grain starts on a random one of the 20 tiles. The flat zero
                    // frame-over-time curve means that tile never advances.
                    tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f);
                    tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(
                        new Keyframe(0, 0), new Keyframe(1, 0)));
                    SandGrains.Apply(ps, 0.6f);
                    ps.Play();
                }
                return ps;
            }
        }
        public static void Emit(Vector3 at, Vector3 vel, float size = -1f, float life = -1f)
        {
            var ep = new ParticleSystem.EmitParams { position = at, velocity = vel };
            // A size or life of zero or less keeps the system's random start ranges.
            if (size > 0f) ep.startSize = size;
            if (life > 0f) ep.startLifetime = life;
            PS.Emit(ep, 1);
        }
        public static void Converge(Vector3 to, float radius, int n, float secs)
        {
            for (int i = 0; i < n; i++)
            {
                // Folding y to abs(y)*0.5-0.2 puts it between -0.2 and 0.3 before normalizing, so
                // the starts lie mostly around the target's level.
                Vector3 dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.5f - 0.2f;
                Vector3 start = to + dir.normalized * radius * UnityEngine.Random.Range(0.7f, 1.1f);
                var ep = new ParticleSystem.EmitParams
                {
                    position = start, velocity = (to - start) / Mathf.Max(0.05f, secs),
                    startLifetime = secs, startSize = UnityEngine.Random.Range(0.08f, 0.2f)
                };
                PS.Emit(ep, 1);
            }
        }
    }
}
