using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace GaaraMod
{
    /// <summary>
    /// The rampart's look: a sand bank, thick at its foot and tapering to a lip at its crest, that rises
    /// out of the ground, dents and sheds grains where it is hit, spills sand while it holds, and then
    /// either folds over onto the ground or sinks back and streams into the gourd.
    /// Collision is BastionActor's; this is only the look.
    /// </summary>
    public sealed class BastionLook : MonoBehaviour
    {
        public BastionActor actor;
        Mesh mesh;
        Vector3[] baseV, v;
        Vector2[] uv;
        Renderer rend;
        MaterialPropertyBlock mpb;
        static readonly int fadeId = Shader.PropertyToID("_Fade");
        static Material WallMat => SandPalette.FlowSand;
        bool burst, crumbled, collapsedFx, impactFx;
        float lastSpill;
        float flowT;
        int nx, ny, faceN;
        float[] ground;          // per-column ground height (world-relative)
        ParticleSystem trickle;  // the quicksand spill
        Mesh streakM;            // the skim streaks layer: quads pinned to the body's surface, falling UV
        Renderer streakR;
        const int SK = 9, SY = 12;
        Vector2[] streakUV;

        void Start()
        {
            var go = new GameObject("BastionBody");
            go.transform.SetParent(transform, false);
            rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = WallMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mpb = new MaterialPropertyBlock();
            // e.g. width 20 gives 28 columns and height 10 gives 11 rows. The clamps bound the
            // per-frame vertex loop.
            nx = Mathf.Clamp(Mathf.RoundToInt(actor.width * 1.4f), 22, 72);
            ny = Mathf.Clamp(Mathf.RoundToInt(actor.height * 1.1f), 10, 28);
            // the ground under the plinth, sampled along its width — so the foot rests on the floor
            ground = new float[nx + 1];
            for (int i = 0; i <= nx; i++)
            {
                float x = ((float)i / nx - 0.5f) * actor.width;
                var wp = actor.center + actor.rot * new Vector3(x, 0, 0);
                // The ray starts height/2+3 above the center and runs height+15, so it reaches
                // height/2+12 below the center. A miss leaves that column at the center's height.
                ground[i] = Physics.Raycast(wp + Vector3.up * (actor.height * 0.5f + 3f), Vector3.down, out var hit,
                    actor.height + 15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point.y - actor.center.y : 0f;
            }
            // MakeMesh reads nx, ny and ground (through GroundAt), so those are set first. The seed
            // follows the start time, so each wall gets its own crest.
            mesh = MakeMesh(actor.width * 0.96f, actor.height, actor.Thick * 0.8f, (int)(actor.startTime * 13));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            mesh.MarkDynamic();
            baseV = mesh.vertices;
            // v is a working copy rebuilt from the rest shape in baseV every frame, so dents and
            // the bow never accumulate.
            v = (Vector3[])baseV.Clone();
            uv = mesh.uv;
            // BuildStreaks reads baseV through Surface, so it must run after baseV is taken from
            // the mesh.
            BuildStreaks();
            Snd.Sfx("S_Goheki", gameObject);       // the wall's own voice
            Snd.Sfx("S_GroundHit", gameObject);    // the low thud
            SandVfx.SfxAt("S_Sabaku", actor.center); // the gust as it breaks the surface
        }

        void LateUpdate()
        {
            if (!actor || mesh == null)
            {
                return;
            }

            float age = actor.Age, end = actor.LookEnd, t = Time.time;
            float rise = Mathf.Clamp01(age / BastionActor.Rise);
            // Cubic easeOut, e.g. at age 0.3 the linear 0.5 becomes 0.875.
            rise = 1f - (1f - rise) * (1f - rise) * (1f - rise);   // heavy easeOut — it slows as it settles
            bool falling = actor.collapseAt >= 0f;
            float fall = falling ? Mathf.Clamp01((age - actor.collapseAt) / BastionActor.CollapseT) : 0f;
            float sink = falling ? 0f : Mathf.Clamp01((age - end) / BastionActor.Crumble);   // the timed dissolve (skipped while it's falling)
            Vector3 right = actor.rot * Vector3.right, fwd = actor.rot * Vector3.forward;

            if (!burst && age > 0.02f)   // body clear of the ground: the sand BLOWS, that's the entrance
            {
                burst = true;
                for (int i = -4; i <= 4; i++)
                {
                    SandVfx.Puff(actor.center + right * i * (actor.width * 0.11f) + Vector3.up * 0.5f, 2.4f, Vector3.up, 3, 8, 1.2f);
                }

                Fx.Debris(actor.center + Vector3.up, actor.width * 0.3f, 10, 10f, 1.6f, 1.2f);
                RoR2.ShakeEmitter.CreateSimpleShakeEmitter(actor.center,
                    new Wave { amplitude = 1.6f, frequency = 16f }, 0.6f, 60f, true);
            }

            // it RISES (easeOut) from below the ground, and sinks back on the timed dissolve
            float entrance = -(actor.height + 3f) * (1f - rise) - actor.height * 0.9f * sink * sink;
            // THE LAST BOW: a brisk pitch over (~0.3s, easeIn), then a sink and a settle.
            float prLand = falling ? Mathf.Clamp01((age - actor.collapseAt) / BastionActor.FallT) : 0f;
            float bow = prLand * prLand;                                    // the pitch accelerates into the fold
            // vs starts once the pitch is done at 0.32s and runs for 0.5s. By its end the body is
            // 40% as tall and 4% wider.
            float vs = falling ? Mathf.Clamp01((age - actor.collapseAt - BastionActor.FallT) / 0.5f) : 0f;

            for (int i = 0; i < baseV.Length; i++)
            {
                Vector3 p = baseV[i];
                // hn is 0 at and below y 0, which covers the sunk root, so the foot neither
                // breathes nor bows.
                float hn = Mathf.Clamp01(p.y / actor.height);               // the foot stays put (carved root)
                p.y += entrance;
                p += new Vector3(0, 0, Mathf.Sign(p.z) * 0.025f * Mathf.Sin(t * 0.6f + p.x * 0.3f + p.y * 0.2f) * hn);  // it breathes
                for (int h = 0; h < actor.Hits.Count; h++)
                {
                    Vector4 hit = actor.Hits[h];
                    float ht = t - hit.w;
                    if (ht > 1.4f)
                    {
                        continue;
                    }

                    float dd = (p.x - hit.x) * (p.x - hit.x) + (p.y - hit.y) * (p.y - hit.y);
                    // A dd over 9 means more than 3 units from the hit in x and y.
                    if (dd > 9f)
                    {
                        continue;
                    }

                    // Dent envelope: in over 0.08s, out over 1.2s, gone by 1.28s, which is why
                    // hits older than 1.4s are skipped. Depth peaks at 1.6 on the hit point and is
                    // about 0.59 at dd 3. The opposite face gets 70%.
                    float tr = (ht < 0.08f ? ht / 0.08f : Mathf.Clamp01(1f - (ht - 0.08f) / 1.2f))
                               * 1.6f * Mathf.Exp(-dd / 3f) * (Mathf.Sign(p.z) == hit.z ? 1f : 0.7f);
                    // Subtracting along the face's own sign pushes the face in toward the core.
                    p.z -= Mathf.Sign(p.z) * tr;
                }

                // THE LAST BOW: the body leans back onto its fold (rotation in the YZ plane),
                // and settles a touch shorter + a touch wider as it lies down.
                if (falling)
                {
                    float bowRad = bow * 82f * Mathf.Deg2Rad;
                    float py = p.y * (1f - 0.5f * bow), pz = p.z;
                    // This is not a pure rotation: only 20% of z feeds back into y.
                    p.y = py * Mathf.Cos(bowRad) + pz * Mathf.Sin(bowRad) * 0.20f;
                    p.z = pz * Mathf.Cos(bowRad) - py * Mathf.Sin(bowRad);
                    p.y *= 1f - 0.6f * vs;
                    p.x *= 1f + 0.04f * vs;
                }

                v[i] = p;
            }

            // Flow runs at 0.5/s when the rise starts and eases to 0.05. It stops while the wall
            // stands, then resumes at 0.28 on the fold or 0.3 on the sink.
            flowT += Time.deltaTime * (rise < 1 ? 0.45f * (1 - rise) + 0.05f : (falling ? 0.28f : (sink > 0 ? 0.3f : 0)));
            for (int i = 0; i < uv.Length; i++)   // the sand flows: porosity drifts down the wall
            {
                // This is taken from baseV, not v, so the texture drifts the same however the body
                // deforms. It replaces the y*0.3 set in MakeMesh.
                uv[i].y = baseV[i].y * 0.16f + flowT;
            }

            mesh.vertices = v;
            mesh.uv = uv;
            // Vertices move every frame, so normals and bounds must follow, or lighting and
            // culling keep the rest shape.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            if (streakM)
            {
                if (streakR)
                {
                    streakR.transform.localPosition = Vector3.up * entrance;   // the child follows the entrance
                }

                for (int i = 0; i < streakUV.Length; i++)
                {
                    // Each row has two vertices and each streak SY+1 rows, so i/2 % (SY+1) is the
                    // row. The *3 matches the build-time yy*3 before the scroll.
                    streakUV[i].y = (i / 2 % (SY + 1)) / (float)SY * 3f - t * 0.8f;   // falling grains WITHIN each streak
                }

                streakM.uv = streakUV;
            }

            // FORCE SHOWS: trickle grains spawn AT the impacted points, pulled toward their strokes.
            for (int h = 0; h < actor.Hits.Count; h++)
            {
                Vector4 hit = actor.Hits[h];
                float ht = t - hit.w;
                // This is a 60% roll per frame, so the grain count per hit scales with frame rate.
                if (ht <= 0.1f || ht >= 1.1f || Random.value >= 0.6f)
                {
                    continue;
                }

                Vector3 hitW = actor.center + actor.rot * new Vector3(hit.x, hit.y, hit.z * actor.Thick * 0.5f);
                Vector3 spawn = hitW + actor.rot * new Vector3(Random.Range(-2f, 2f), Random.Range(0.5f, 2.5f), hit.z * 0.4f);
                // Aimed to reach the hit point in about 0.35s, before gravity.
                Grains.Emit(spawn, (hitW - spawn) / 0.35f, 0.2f, 0.35f);
            }

            if (rise >= 1 && sink <= 0 && !falling)   // the sand spills while it holds — alive, not a sticker
            {
                if (!trickle)
                {
                    trickle = MakeTrickle();
                }

                // At most one grain a frame: about 14 per second while frames are shorter than
                // 1/14s (a 0.23 chance at 60 fps), one per frame beyond that.
                int ev = (Random.value < Time.deltaTime * 14f) ? 1 : 0;
                var ep = new ParticleSystem.EmitParams();
                for (int k = 0; k < ev; k++)
                {
                    float s = Random.Range(-0.47f, 0.47f) * actor.width, side = Random.value < 0.5f ? 1f : -1f;
                    ep.position = actor.center + right * s + Vector3.up * (actor.height * Random.Range(0.8f, 0.97f))
                                  + fwd * side * actor.Thick * 0.45f;                          // from the lip, never the full height
                    ep.velocity = fwd * side * Random.Range(0.3f, 1.2f);             // already leaving the face
                    trickle.Emit(ep, 1);
                }

                // lastSpill starts at 0, so the first puff comes as soon as the wall stands.
                if (t - lastSpill > 1.8f)
                {
                    lastSpill = t;   // THE SPILL: a small puff at the foot, every 1.8s
                    SandVfx.Puff(actor.center + right * Random.Range(-0.45f, 0.45f) * actor.width + Vector3.up * 0.5f, 1.4f, Vector3.up * 0.3f, 1, 4, 1.2f);
                }
            }

            if (falling && !collapsedFx)   // the fold starts: the settle sound
            {
                collapsedFx = true;
                if (trickle)
                {
                    trickle.Stop();
                }

                Snd.Sfx("S_Sand4", gameObject);
                SandVfx.SfxAt("S_RockDeep", actor.center + Vector3.up * actor.height * 0.6f);
                Combat.Trace?.Invoke("RAMPART_COLLAPSE look start t=" + t.ToString("0.000"));
            }
            // 0.32s is where prLand reaches 1, so the pitch has finished and the body is down.
            if (falling && !impactFx && age - actor.collapseAt >= BastionActor.FallT)
            {
                // THE LAND: the body meets the ground — dust and a grain bloom along the landing line,
                // a forward skim baked into the burst, one shake, bass on the impact frame.
                // Fires once, ~0.3s into the bow.
                impactFx = true;
                // The bow swings the crest toward local -z (p.z loses py*sin), so the body lands
                // on the -fwd side.
                Vector3 lf = -fwd;   // ahead, downrange, in the ground plane
                Vector3 land = actor.center + lf * (actor.Thick * 0.5f + BastionActor.CollapseAhead * 0.75f);
                for (int k = -6; k <= 6; k++)
                {
                    Vector3 at = land + right * k * (actor.width * 0.075f) + Vector3.up * 0.5f;
                    SandVfx.Puff(at, 2.6f, (lf + Vector3.up * 0.3f).normalized, 2, 10, 1.4f);
                    for (int i = 0; i < 10; i++)
                    {
                        Grains.Emit(at + Random.insideUnitSphere,
                            lf * Random.Range(4f, 10f) + Vector3.up * Random.Range(3f, 9f) + right * Random.Range(-4f, 4f),
                            Random.Range(0.2f, 0.45f), Random.Range(0.6f, 1f));
                    }
                }
                Fx.Debris(land + Vector3.up * 1.5f, actor.width * 0.4f, 12, 11f, 1.6f, 1.1f);
                SandVfx.SfxAt("S_CmbL", land);
                SandVfx.SfxAt("S_RockBig", land);
                SandVfx.SfxAt("S_GroundHit", land);
                SandVfx.SfxAt("S_Exp2", land);
                RoR2.ShakeEmitter.CreateSimpleShakeEmitter(land, new Wave { amplitude = 2.6f, frequency = 14f }, 0.7f, 70f, true);
                Combat.Trace?.Invoke("RAMPART_COLLAPSE impact look t=" + t.ToString("0.000"));
            }

            if (sink > 0 || (falling && fall >= 1))   // the RETURN (or the fold's end): the wall goes back to what it was
            {
                // Runs once; later frames of the sink or fold skip it.
                if (!crumbled)
                {
                    crumbled = true;
                    if (trickle)
                    {
                        trickle.Stop();
                    }

                    // A folded body lies low and downrange, so its return starts at 15% height,
                    // pushed ahead. A sinking one starts at mid-height.
                    Vector3 ret = actor.center + Vector3.up * actor.height * (falling ? 0.15f : 0.5f) - fwd * (falling ? BastionActor.CollapseAhead * 0.4f : 0f);
                    SandVfx.Return(ret, actor.owner);
                    var ownerBody = actor.owner ? actor.owner.GetComponent<CharacterBody>() : null;
                    var cv = ownerBody ? CharVisual.Find(ownerBody) : null;
                    var mouth = cv ? cv.GourdMouth : null;
                    if (mouth)
                    {
                        for (int k = -2; k <= 2; k++)   // five streams into the gourd — STATIC source: a drift, not a sucking-in
                        {
                            Vector3 src = ret + right * (k * actor.width * 0.18f);
                            // src is declared inside the loop, so each stream's closure keeps its
                            // own point. mouth is re-checked inside the lambda, and the stream
                            // falls back to src once it is gone.
                            SandTube.Make(
                                SandTube.Arc(() => src, () => mouth ? mouth.position : src,
                                    4f + Mathf.Abs(k), default),
                                0.45f + 0.05f * Mathf.Abs(k), 0.16f, 0f,
                                0.4f, 0.05f, 0.25f).grainRate = 0.6f;
                        }
                    }

                    var flat = new List<Vector3>();
                    for (int i = 0; i < 14; i++)
                    {
                        flat.Add(actor.center + right * ((i / 13f - 0.5f) * actor.width)
                                              + Vector3.up * (actor.height * Random.Range(0.1f, 0.6f)));
                    }

                    SandVfx.Crumble(flat, 2.2f, true); if (!falling) { Snd.Sfx("S_Sand4", gameObject); }   // the settle — only for the dissolve path
                }
            }

            float fade = falling
                ? (1f - Mathf.Clamp01((fall - 0.75f) / 0.25f) * 0f)
                : 1f - sink;   // the dissolving wall fades as it sinks; a falling body holds at full

            // 0.95s is the fold's length, where fall reaches 1. The fade-out takes 0.4s more.
            if (falling && age > actor.collapseAt + BastionActor.CollapseT)
            {
                fade = 1f - Mathf.Clamp01((age - actor.collapseAt - BastionActor.CollapseT) / 0.4f);   // after the fold, it fades out
            }

            var cam = Fx.Cam();          // never hide the player — fade it when the camera is close
            // The camera is tested in the wall's own frame, against a box: half width+6 across,
            // half thickness+20 deep, up to height+6.
            if (cam && Quaternion.Inverse(actor.rot) * (cam.transform.position - actor.center) is var lc
                && Mathf.Abs(lc.x) < actor.width * 0.5f + 6f && Mathf.Abs(lc.z) < actor.Thick * 0.5f + 20f && lc.y < actor.height + 6f)
            {
                fade *= 0.4f;
            }

            mpb.SetFloat(fadeId, fade);
            rend.SetPropertyBlock(mpb);
            if (streakR)
            {
                // rise passes 0.3 at about age 0.07s.
                streakR.enabled = !falling && rise > 0.3f && age < 1.05f;   // the streaks only show during the rise
                streakR.SetPropertyBlock(mpb);
            }
        }

        void BuildStreaks()
        {
            var go = new GameObject("BastionStreaks");
            go.transform.SetParent(transform, false);
            streakM = new Mesh { name = "GaaraBastionStreaks" };
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int f = 0; f < 2; f++)
            {
                for (int s = 0; s < SK; s++)
                {
                    float cx = ((s + 0.5f) / SK - 0.5f) * (actor.width * 0.9f) + (Mathf.PerlinNoise(s * 1.7f, f) - 0.5f) * 3f;
                    float halfW = 0.7f + 0.5f * Mathf.PerlinNoise(s, 3f);   // streak width, varied per streak
                    int b = verts.Count;
                    for (int r = 0; r <= SY; r++)
                    {
                        float yy = r / (float)SY;
                        // Two vertices per row, halfW either side of the streak's center. halfW is the
                        // half-width, 0.7 to 1.2.
                        foreach (float sd in new[] { -halfW, halfW })
                        {
                            verts.Add(Surface(cx + sd, yy, f == 0 ? 1f : -1f));
                            uvs.Add(new Vector2(sd > 0 ? 1f : 0f, yy * 3f));
                        }
                    }

                    for (int r = 0; r < SY; r++)
                    {
                        int q = b + r * 2;
                        if (f == 0)
                        {
                            tris.AddRange(new[] { q, q + 2, q + 1, q + 1, q + 2, q + 3 });
                        }
                        else
                        {
                            // Reversed winding so the back streaks face out from the back face.
                            tris.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 });
                        }
                    }
                }
            }

            streakM.SetVertices(verts);
            streakM.SetUVs(0, uvs);
            streakM.SetTriangles(tris, 0);
            streakM.RecalculateBounds();
            streakUV = uvs.ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = streakM;
            streakR = go.AddComponent<MeshRenderer>();
            streakR.sharedMaterial = CoffinLook.StreamMat;
            streakR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>A point on the body's face (front or back by sz) at x and row height yy; the nearest grid column wins.</summary>
        Vector3 Surface(float x, float yy, float sz)
        {
            int best = 0;
            float bd = 1e9f;
            // The body mesh holds the outer face first, then the inner one, each (nx+1)*(ny+1)
            // vertices in rows of nx+1. off skips to the inner face. With nx 28 and ny 11 that is
            // 348 vertices per face.
            int off = (nx + 1) * (ny + 1), baseO = sz > 0 ? 0 : off, row = Mathf.Clamp(Mathf.RoundToInt(yy * ny), 0, ny);
            for (int c = 0; c <= nx; c++)
            {
                float d = Mathf.Abs(baseV[baseO + row * (nx + 1) + c].x - x);
                if (d < bd)
                {
                    bd = d;
                    best = baseO + row * (nx + 1) + c;
                }
            }

            var q = baseV[best];
            // Lifted 0.08 off the face, along its sign, so the streak sits just outside the body.
            return new Vector3(x, q.y, q.z + sz * 0.08f);
        }

        ParticleSystem MakeTrickle()
        {
            var go = new GameObject("BastionTrickle");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its settings change, then played at the
            // end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);   // small flecks
            main.startColor = SandPalette.Grain;
            main.maxParticles = 600;
            // World space, so grains already emitted don't ride along as the wall moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.1f);
            var em = ps.emission;
            em.rateOverTime = 0f;                  // emitted by hand, in the behaviour above
            var sh = ps.shape;
            sh.enabled = false;
            var rd = ps.GetComponent<ParticleSystemRenderer>();
            rd.sharedMaterial = SandVfx.Grains;
            rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var ts = ps.textureSheetAnimation;     // a random grain frame per particle, held for its life
            ts.enabled = true;
            ts.numTilesX = 5;
            ts.numTilesY = 4;
            // 0 to 19.99 picks one of the 5x4=20 tiles. Staying under 20 keeps the index in range.
            ts.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f);
            // A flat zero curve holds the start frame for the particle's whole life.
            ts.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)));
            ps.Play();
            return ps;
        }

        Mesh MakeMesh(float w, float h, float thick, int seed)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            int NB = 5;   // the raised carved bands
            float N(float xx, float yy2, float freq)
            {
                float a = Mathf.PerlinNoise(xx * freq + seed * 0.37f, yy2 * freq + seed * 0.11f);
                float b = Mathf.PerlinNoise(xx * freq * 2.3f + 7.1f, yy2 * freq * 2.3f + 3.3f);
                return a * 0.7f + b * 0.3f;
            }

            // the crest: waviness + local gradation + a whole-column ripple;
            // no two columns read as copies, and the crown is never a constant.
            float Top(float x)
            {
                // The edge term dips the crest to 65% at either end and leaves it full at the
                // middle. At t 0.75, |2t-1|^4 is 0.0625, giving 0.978.
                float t = x / w + 0.5f;
                float rg = 0.06f * Mathf.Max(0f, Mathf.Sin(x * 1.1f + seed));
                return h * (0.86f + 0.10f * N(x, 0f, 0.12f) + 0.06f * (N(x * 3.1f, 4f, 0.5f) - 0.5f) * 2f + rg)
                          * (1f - 0.35f * Mathf.Pow(Mathf.Abs(t * 2f - 1f), 4f));
            }

            float Bands(float x)
            {
                float s = 0f;
                for (int k = 0; k < NB; k++)
                {
                    // Five Gaussian bands spread over 90% of the width, each about 0.06*w wide.
                    float cx = ((k + 0.5f) / NB - 0.5f) * w * 0.9f;
                    float u = (x - cx) / (w * 0.06f);
                    s += Mathf.Exp(-u * u * 0.8f);
                }

                return s;
            }
            float GroundAt(float x)   // the ground this column rests on, along the plinth
            {
                // t maps x in [-w/2, w/2] to [0, nx]. i2 is clamped to nx so the right edge never
                // reads past the array.
                float t = ((x / w) + 0.5f) * nx;
                int i = Mathf.Clamp((int)t, 0, nx), i2 = Mathf.Min(nx, i + 1);
                return Mathf.Lerp(ground[i], ground[i2], t - i);
            }

            for (int sf = 0; sf < 2; sf++)   // 0 = outer (sand side), 1 = inner (platform side)
            {
                float sign = sf == 0 ? 1f : -1f;
                int start = verts.Count;
                for (int rI = 0; rI <= ny; rI++)
                {
                    for (int cI = 0; cI <= nx; cI++)
                    {
                        float x = ((float)cI / nx - 0.5f) * w;
                        float yy = (float)rI / ny;
                        // The root is 1.5 below the sampled ground, so the foot stays buried on an
                        // uneven floor.
                        float rootY = GroundAt(x) - 1.5f;   // sunk into the ground — a recessed root
                        float topY = Top(x);
                        float y = rootY + (topY - rootY) * yy;
                        float prof = Mathf.Lerp(1.35f, 0.32f, Mathf.Pow(yy, 0.85f));   // base thick, crest thin
                        // Adds a bulge in the top 14%, highest at yy 0.93 and zero at the crest.
                        // The inner face gets half.
                        float lip = yy > 0.86f ? 0.35f * thick * Mathf.Sin((yy - 0.86f) / 0.14f * Mathf.PI) * (sf == 0 ? 1f : 0.5f) : 0f;
                        float surf = thick * prof * (0.85f + 0.3f * N(x + sign * 5f, y, 0.12f))   // the CONTINUOUS intaglio — the whole face heaves; no seams anywhere
                                     + thick * 1f * Bands(x) * Mathf.Lerp(1.2f, 0.35f, yy) * (1f - yy * 0.3f)
                                     + lip
                                     + 0.15f * (N(x * 1.7f, y * 0.4f, 0.5f) - 0.5f);
                        // The outer face sits at +z and the inner at -z. The breathing, the dents
                        // (hit.z is compared to this sign) and Surface's front/back all key off
                        // it.
                        verts.Add(new Vector3(x, y, sign * surf));
                        uvs.Add(new Vector2(x * 0.3f, y * 0.3f));
                    }
                }

                for (int rI = 0; rI < ny; rI++)
                {
                    for (int cI = 0; cI < nx; cI++)
                    {
                        int a = start + rI * (nx + 1) + cI, b2 = a + (nx + 1);
                        if (sf == 0)
                        {
                            tris.AddRange(new[] { a, b2, a + 1, a + 1, b2, b2 + 1 });
                        }
                        else
                        {
                            // Reversed winding so the inner face faces -z.
                            tris.AddRange(new[] { a, a + 1, b2, a + 1, b2 + 1, b2 });
                        }
                    }
                }
            }

            // side / top edges: stitch the outer and inner faces together
            int TOP = ny * (nx + 1), OTH = (nx + 1) * (ny + 1) + ny * (nx + 1);
            for (int cI = 0; cI < nx; cI++)   // crest edge
            {
                int a = TOP + cI, b2 = OTH + cI;
                tris.AddRange(new[] { a, a + 1, b2, a + 1, b2 + 1, b2 });
            }

            for (int rI = 0; rI < ny; rI++)   // left + right edges
            {
                // L and L2 are the left column on the outer and inner faces. Rt and R2 are the
                // right column, nx further on.
                int L = rI * (nx + 1), L2 = (nx + 1) * (ny + 1) + rI * (nx + 1);
                tris.AddRange(new[] { L, L + nx + 1, L2, L2, L + nx + 1, L2 + nx + 1 });
                int Rt = L + nx, R2 = L2 + nx;
                tris.AddRange(new[] { Rt, R2, Rt + nx + 1, R2, R2 + nx + 1, Rt + nx + 1 });
            }

            var m = new Mesh { name = "GaaraBastion" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Meshes made with new Mesh are not freed with their GameObject.
        void OnDestroy() { if (mesh) Destroy(mesh); if (streakM) Destroy(streakM); }
    }
}
