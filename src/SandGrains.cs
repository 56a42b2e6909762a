/*
 * Builds and caches procedural meshes and materials that turn sand particles into small 3-D
 * solids, and runs one shared world-space particle system for sand chips. Grain and ChunkMesh
 * build their meshes from fixed seeds on first access, and Mat and ChunkMat build tinted copies of
 * a palette material whose rim and Fresnel terms NoRim zeroes. Apply changes an existing
 * ParticleSystem so it draws Grain meshes with random 3-D start rotation and tumble. The Chunk
 * overloads emit single particles into a lazily created emitter that survives scene loads and
 * collides with world geometry, and WarmChunks creates that emitter and the grain mesh before the
 * first emit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GaaraMod
{
    // 3-D sand grains: shared meshes and materials for mesh-rendered particles,
    // plus a pooled world-space emitter for sand chips that collide with the world.
    //
    // Mesh = icosahedron with every vertex pulled in by a stable-seed jag factor
    // (20 tris, flat normals).
    public static class SandGrains
    {
        /// <summary>
        /// Caches filled on first access by the properties below; the Unity object truth test also
        /// treats a destroyed mesh or material as missing, so it is rebuilt on the next access.
        /// </summary>
        static Mesh grain, chunk;
        static Material mat, chunkMat;
        /// <summary>
        /// Stays empty until the first NoRim call that reaches its end, then holds that shader's
        /// name and zeroed property names, so the log line is written once per session.
        /// </summary>
        public static string RimLog = "";

        /// <summary>
        /// Each call makes a new mesh; callers reach it only through Grain, which caches one seed-7
        /// instance.
        /// </summary>
        static Mesh Pebble(int seed, float jag)
        {
            // Draws come in a fixed order (three scale factors, then one jag factor per base
            // vertex), so the same seed always gives the same shape.
            var r = new System.Random(seed);
            var mesh = new Mesh { name = "GaaraGrain" + seed };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // t is the golden ratio, about 1.618; the twelve points (±1, ±t, 0) and their cyclic
            // permutations are the corners of a regular icosahedron.
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] baseV =
            {
                new Vector3(-1,t,0), new Vector3(1,t,0), new Vector3(-1,-t,0), new Vector3(1,-t,0),
                new Vector3(0,-1,t), new Vector3(0,1,t), new Vector3(0,-1,-t), new Vector3(0,1,-t),
                new Vector3(t,0,-1), new Vector3(t,0,1), new Vector3(-t,0,-1), new Vector3(-t,0,1),
            };
            // Sixty indices, read in threes as the icosahedron's 20 triangles.
            int[] idx =
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
            };
            // facet-blocky: random anisotropic scale + per-vertex jag
            var sc = new Vector3(
                1f + (float)r.NextDouble() * 0.5f,
                0.7f + (float)r.NextDouble() * 0.3f,
                0.85f + (float)r.NextDouble() * 0.4f);
            // Each corner is pushed onto the unit sphere, then given a radius between 1 − jag/2
            // and 1 + jag/2; with jag 0.45 that is 0.775 to 1.225, before the per-axis scale and
            // the final halving.
            var pv = baseV.Select(p =>
                Vector3.Scale(p.normalized * (1f - jag * 0.5f + jag * (float)r.NextDouble()), sc) * 0.5f).ToArray();
            // Every triangle gets three vertices of its own (60 in all), so RecalculateNormals
            // cannot average across edges and each facet shades flat.
            for (int i = 0; i < idx.Length; i += 3)
            {
                int b = verts.Count;
                verts.Add(pv[idx[i]]);
                verts.Add(pv[idx[i + 1]]);
                verts.Add(pv[idx[i + 2]]);
                tris.AddRange(new[] { b, b + 1, b + 2 });
            }
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Built with seed 7 and jag 0.45.
        /// </summary>
        public static Mesh Grain => grain ? grain : (grain = Pebble(7, 0.45f));

        /// <summary>
        /// Built with seed 23.
        /// </summary>
        public static Mesh ChunkMesh => chunk ? chunk : (chunk = Clump(23));

        // A smooth, noise-lobed sphere used for the chips.
        static Mesh Clump(int seed)
        {
            var r = new System.Random(seed);
            // Two random phases in [0, 6) shift the lobe pattern, so another seed gives another
            // lumpy shape.
            float ph1 = (float)r.NextDouble() * 6f, ph2 = (float)r.NextDouble() * 6f;
            int stacks = 7, slices = 10;   // lots of flat facets, still smooth + round
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Makes stacks+1 rings of slices+1 vertices, 8 × 11 = 88 here; the first and last
            // column sit at the same angle, so the texture seam gets its own vertices.
            for (int i = 0; i <= stacks; i++)
            {
                float phi = Mathf.PI * i / stacks;
                for (int j = 0; j <= slices; j++)
                {
                    float th = 2 * Mathf.PI * j / slices;
                    var n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi),
                        Mathf.Sin(phi) * Mathf.Sin(th));
                    // gently flattened Y
                    float rad = 1f + 0.22f * Mathf.Sin(th * 2 + ph1) * Mathf.Sin(phi * 3 + ph2)
                        + 0.10f * Mathf.Sin(th * 5 + phi * 4);
                    // rad stays between 0.68 and 1.32 (1 ± 0.22 ± 0.10); the result is halved,
                    // then stretched to 1.15 in X and flattened to 0.8 in Y.
                    verts.Add(Vector3.Scale(n * rad * 0.5f, new Vector3(1.15f, 0.8f, 1f)));
                }
            }
            for (int i = 0; i < stacks; i++)
                for (int j = 0; j < slices; j++)
                {
                    // a is the vertex at ring i, column j and b the same column one ring down; for
                    // i = 0, j = 0 this gives triangles (0, 1, 11) and (1, 12, 11), 140 triangles
                    // in all.
                    int a = i * (slices + 1) + j, b = a + slices + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            var mesh = new Mesh { name = "GaaraClump" + seed };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Made once as a copy of SandPalette.SoftSand, so changing it leaves the palette material
        /// as it is.
        /// </summary>
        public static Material Mat
        {
            get
            {
                if (!mat)
                {
                    mat = new Material(SandPalette.SoftSand);
                    // Darkens the palette colour to 78/74/70 percent per channel; alpha becomes 1
                    // because the three-argument Color constructor sets it.
                    mat.color = new Color(SandPalette.SoftSand.color.r * 0.78f, SandPalette.SoftSand.color.g * 0.74f, SandPalette.SoftSand.color.b * 0.7f);
                    NoRim(mat);
                }
                return mat;
            }
        }

        // Same shader as Mat, at a lighter level.
        public static Material ChunkMat
        {
            get
            {
                if (!chunkMat)
                {
                    chunkMat = new Material(SandPalette.SoftSand);
                    // 92/88/84 percent of the palette colour, so chips render lighter than grains.
                    chunkMat.color = new Color(SandPalette.SoftSand.color.r * 0.92f, SandPalette.SoftSand.color.g * 0.88f, SandPalette.SoftSand.color.b * 0.84f);
                    NoRim(chunkMat);
                }
                return chunkMat;
            }
        }

        // Zeroes every Fresnel/Rim property the shader declares, whatever its name.
        public static void NoRim(Material m)
        {
            var sh = m.shader;
            // A material without a shader is left as it is and nothing is logged.
            if (!sh) return;
            var zeroed = new List<string>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                var pn = sh.GetPropertyName(i);
                var pt = sh.GetPropertyType(i);
                // A case-insensitive substring test, so any property whose name contains either
                // word anywhere counts.
                bool rim = pn.IndexOf("Fresnel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           pn.IndexOf("Rim", StringComparison.OrdinalIgnoreCase) >= 0;
                if (rim && (pt == UnityEngine.Rendering.ShaderPropertyType.Float ||
                           pt == UnityEngine.Rendering.ShaderPropertyType.Range))
                { m.SetFloat(pn, 0f); zeroed.Add(pn); continue; }
                if (rim && pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                { m.SetTexture(pn, Texture2D.blackTexture); zeroed.Add(pn); continue; }
                if (rim && pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                { m.SetColor(pn, Color.black); zeroed.Add(pn); }
            }
            // Specular is zeroed as well whenever the shader has this property, whether or not any
            // rim property was found.
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0f);
            // Only the first material to get this far is logged; later materials are still changed
            // but not reported.
            if (RimLog.Length == 0)
            {
                RimLog = sh.name + ": " + string.Join(",", zeroed);
                Plugin.Log?.LogInfo("GAARA_NORIM " + RimLog);
            }
        }

        // Apply(ps) replaces a ParticleSystem's own default mesh/material/alignment
        // with the grain + the grain material, and sets a random 3-D start rotation
        // and tumble.
        public static void Apply(ParticleSystem ps, float sizeScale = 0.8f)
        {
            // A null or destroyed system is skipped.
            if (!ps) return;
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            // The shared mesh and material are assigned, not copied, so every system set up here
            // draws the same cached assets.
            pr.renderMode = ParticleSystemRenderMode.Mesh;
            pr.mesh = Grain;
            pr.sharedMaterial = Mat;

            // From here the grain's whole orientation comes from the rotation below.
            pr.alignment = ParticleSystemRenderSpace.World;
            // A sprite sheet has no meaning on a mesh, so any frame animation the caller set up is
            // turned off.
            var tx = ps.textureSheetAnimation;
            tx.enabled = false;

            var main = ps.main;
            main.startRotation3D = true;
            // Start rotations are in radians; 0 to 6.28 covers a full turn on each axis
            // independently.
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);

            var startSize = main.startSize;
            // Only a random-between-two-constants size is scaled; for example 0.05–0.11 with
            // sizeScale 0.9 becomes 0.045–0.099, and any other curve mode is left unchanged.
            if (startSize.mode == ParticleSystemCurveMode.TwoConstants)
                main.startSize = new ParticleSystem.MinMaxCurve(startSize.constantMin * sizeScale,
                    startSize.constantMax * sizeScale);

            var sol = ps.sizeOverLifetime;
            if (!sol.enabled)   // don't stomp the caller's own size-over-life
            {
                sol.enabled = true;
                // Grains hold full size, shrink to 85 percent at 70 percent of their life, then
                // drop to nothing at death.
                sol.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.85f),
                        new Keyframe(1f, 0f)));
            }

            var ro = ps.rotationOverLifetime;
            ro.enabled = true;
            ro.separateAxes = true;
            // Tumble speeds are random from −4 to 4 radians per second on each axis.
            ro.x = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ro.y = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ro.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
        }

        static ParticleSystem chunks;
        static ParticleSystem Chunks
        {
            get
            {
                // One system serves every Chunk call; it is built on the first access and rebuilt
                // only if it has been destroyed.
                if (chunks) return chunks;
                var go = new GameObject("GaaraSandChunks");
                // Kept across scene loads, so chips already in flight are not cut off by a level
                // change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                chunks = go.AddComponent<ParticleSystem>();
                // Clears anything the new system may have started emitting before the settings
                // below apply.
                chunks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = chunks.main;
                main.loop = true;
                main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
                // Emits past 900 live chips are dropped by the particle system.
                main.maxParticles = 900;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = 2.2f;
                main.startRotation3D = true;
                var em = chunks.emission;
                // With no rate and no shape, particles appear only through Emit, at the position
                // each Chunk call passes.
                em.rateOverTime = 0f;
                var shape = chunks.shape;
                shape.enabled = false;
                var pr = chunks.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = ParticleSystemRenderMode.Mesh;
                pr.mesh = ChunkMesh;
                pr.sharedMaterial = ChunkMat;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var sol = chunks.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.75f, 0.9f), new Keyframe(1f, 0f)));
                var ro = chunks.rotationOverLifetime;
                ro.enabled = true;
                ro.separateAxes = true;
                ro.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
                ro.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
                ro.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
                // A chip must stop where it lands.
                var co = chunks.collision;
                co.enabled = true;
                co.type = ParticleSystemCollisionType.World;
                co.mode = ParticleSystemCollisionMode.Collision3D;
                // Each world hit removes 45 percent of the speed and keeps 20 percent of the
                // rebound, and hits never shorten lifetime, so chips settle and then shrink away
                // on their size curve.
                co.dampen = 0.45f;
                co.bounce = 0.2f;
                co.lifetimeLoss = 0f;
                // Only colliders on the game's world layer stop chips.
                co.collidesWith = RoR2.LayerIndex.world.mask;
                co.quality = ParticleSystemCollisionQuality.Low;
                chunks.Play();
                return chunks;
            }
        }

        /// <summary>
        /// Emits one chip with the given velocity, size and lifetime in seconds, building the
        /// shared system on first use.
        /// </summary>
        public static void Chunk(Vector3 at, Vector3 vel, float size, float life)
        {
            // EmitParams.rotation3D is in degrees, so each axis gets a random angle from 0 to 360.
            var ep = new ParticleSystem.EmitParams
            {
                position = at, velocity = vel, startSize = size, startLifetime = life,
                rotation3D = new Vector3(UnityEngine.Random.value * 360,
                    UnityEngine.Random.value * 360, UnityEngine.Random.value * 360)
            };
            Chunks.Emit(ep, 1);
        }

        /// <summary>
        /// Reading both properties builds the chip emitter (and with it ChunkMesh and ChunkMat) and
        /// the grain mesh, so the first emit does not pay for their creation.
        /// </summary>
        public static void WarmChunks()
        {
            _ = Chunks; _ = Grain;
        }

        // emit with explicit per-emit random 3-D rotation
        public static void Chunk(Vector3 at, Vector3 vel, float size)
        {
            // No startLifetime is given here, so the chip takes the system's own 0.9–1.6 second
            // range.
            var ep = new ParticleSystem.EmitParams
            {
                position = at, velocity = vel, startSize = size,
                rotation3D = new Vector3(UnityEngine.Random.value * 360,
                    UnityEngine.Random.value * 360, UnityEngine.Random.value * 360)
            };
            Chunks.Emit(ep, 1);
        }
    }
}
