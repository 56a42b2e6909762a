/*
 * Implements a secondary attack that fires a seeded cone of sand pellets, and the component that
 * flies each pellet. On the authority, SandShower.OnEnter picks a random seed and an aim point,
 * and OnSerialize sends both to other peers. When FixedUpdate reaches the fire time, each peer
 * rebuilds the same pellet directions, sizes, speeds and delays from System.Random(seed). Fire
 * passes every pellet to SandShot.Launch, which builds a GameObject with a grain mesh and a trail.
 * The shot then moves itself in FixedUpdate, sphere-casting each step, and Hit deals damage only
 * where the server is active.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    /// <summary>
    /// One activation of the volley. It fires at most once, when fixedAge reaches fireAt, and the
    /// authority returns to the main state once fixedAge reaches duration.
    /// </summary>
    public sealed class SandShower : EntityStates.BaseSkillState
    {
        /// <summary>
        /// With attack speed 2, duration is 0.42 / 2 = 0.21 s and the volley leaves at 0.21 * 0.42
        /// ≈ 0.088 s.
        /// </summary>
        public static float BaseDuration = 0.42f, FireFrac = 0.42f;
        /// <summary>
        /// Range limits both the aim trace and the distance a pellet may travel before
        /// SandShot.FixedUpdate retires it. Speed is each pellet's base speed before its random
        /// scaling.
        /// </summary>
        public static float Speed = 105f, Range = 120f;
        /// <summary>
        /// Maximum tilt, in degrees, from the aim line for pellets after the second.
        /// </summary>
        public static float Spread = 4.2f;
        /// <summary>
        /// Window length handed to VoiceProbe.ObserveShower along with the id of the voice line
        /// just played.
        /// </summary>
        public static float ShowerLen = 2.84f;
        /// <summary>
        /// Drawn on the authority in [1, int.MaxValue) and serialized. Every peer therefore seeds
        /// an identical System.Random for the pellet pattern.
        /// </summary>
        public int seed;
        public Vector3 aimPoint;
        private Gesture gest;
        private float duration, fireAt;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.1, so a zero or negative stat cannot divide by zero; at
            // worst the state lasts 4.2 s.
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            fireAt = duration * FireFrac;
            // Only the authority chooses seed and aim point; other peers receive them in
            // OnDeserialize before running this code.
            if (base.isAuthority)
            {
                seed = Random.Range(1, int.MaxValue);
                // aim trace: enemy hurtbox or world, else distant point
                Ray r = GetAimRay();
                // If the trace hits, every pellet converges on the hit point. Otherwise they
                // converge on the point Range metres down the aim ray.
                aimPoint = Combat.AimHit(r, characterBody, Range, out RaycastHit hit, true) ? hit.point
                    : r.origin + r.direction * Range;
            }
            // Turns the body to face the aim point horizontally.
            if (characterDirection) characterDirection.forward = Aim.Flat(aimPoint - characterBody.corePosition);
            // Both timers outlast the state slightly, so the aim pose does not drop the instant
            // the state ends.
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.3f, false);
            CharVisual.Find(characterBody);
            ShowerFormation.For(characterBody)?.Cast();
            Snd.Sfx("S_Sand1", gameObject);
            // One voice line per activation: the probe owning this body gates a repeat within its window.
            VoiceProbe vp = VoiceProbe.For(characterBody);
            // A line plays only when a probe exists, its shower window is not blocked and
            // Snd.Voice reports success. The probe then records that line's id and window.
            if (vp && !vp.ShowerBlocked && Snd.Voice(characterBody, "Shower", 1.4f, false, 0, false))
            {
                vp.ObserveShower(Snd.LastVoiceId, ShowerLen);
                Plugin.Log.LogInfo($"GAARA_VOICE post shower id={Snd.LastVoiceId} t={Time.time:0.00}");
                // The early return skips the gating trace below, which is logged only when no line
                // was played.
                return;
            }
            Combat.Trace?.Invoke($"SHOWER_VOICE gated blocked={(vp && vp.ShowerBlocked)} readyAt={(vp ? vp.ShowerReadyAt.ToString("0.00") : "-")} t={Time.time:0.00}");
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fire runs on every peer, not only the authority, because each peer builds its own
            // pellets from the shared seed. Damage is restricted to the server inside
            // SandShot.Hit.
            if (!fired && fixedAge >= fireAt) { fired = true; Fire(); }
            if (base.isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        private void Fire()
        {
            // The flattened aim direction and its horizontal perpendicular place the default
            // muzzle beside the body.
            Vector3 horiz = Aim.Flat(GetAimRay().direction);
            Vector3 right = Vector3.Cross(Vector3.up, horiz);
            // The default mouth sits 0.6 right, 0.6 up and 0.25 forward of the body centre. An
            // active formation replaces it with its own mouth and plays its volley.
            Vector3 mouth = characterBody.corePosition + right * 0.6f + Vector3.up * 0.6f + horiz * 0.25f;
            ShowerFormation f = ShowerFormation.For(characterBody);
            if (f && f.Active) { mouth = f.Mouth; f.Volley(); }
            // Each pellet draws from this generator in a fixed order: offset, roll, size, then
            // speed. Peers stay in agreement only while that order and the pellet count match.
            var rng = new System.Random(seed);
            // At least one pellet is fired even if the configured count is zero or negative.
            int n = Mathf.Max(1, Tuning.M2Pellets.Value);
            // The crit roll happens only on the server, the one peer whose pellets deal damage.
            bool crit = NetworkServer.active && characterBody.RollCrit();
            // Direction runs from the offset mouth to the aim point, so pellets still meet the
            // crosshair target.
            Vector3 dir = (aimPoint - mouth).normalized;
            SandVfx.Puff(mouth + dir * 0.3f, 0.45f, dir, 0, 6, 0.4f);
            Snd.Sfx("S_ThrowSand3", gameObject);
            for (int i = 0; i < n; i++)
            {
                // The first two pellets stay close to the aim line; the rest spread across the cone.
                float off = i < 2 ? (float)rng.NextDouble() * 0.6f : Spread * Mathf.Sqrt((float)rng.NextDouble());
                // The tilt by off degrees about an axis perpendicular to dir is then rolled by a
                // random angle around dir. Vector3.right stands in as the axis when dir is nearly
                // vertical and the cross product vanishes.
                Vector3 d = Quaternion.AngleAxis((float)rng.NextDouble() * 360f, dir)
                            * Quaternion.AngleAxis(off, Vector3.Cross(dir, Vector3.up).sqrMagnitude > 1e-4f ? Vector3.Cross(dir, Vector3.up).normalized : Vector3.right)
                            * dir;
                // Pellet 8 waits 0.128 s. SandShot keeps it hidden and unmoving until its delay
                // runs out.
                float delay = i * 0.016f;  // staggered release
                float size = 0.8f + (float)rng.NextDouble() * 0.45f;
                // Speed varies between 0.92 and 1.08 of base, i.e. 96.6 to 113.4.
                float spd = Speed * (0.92f + (float)rng.NextDouble() * 0.16f);
                // The small origin jitter uses UnityEngine.Random, so it is not part of the seeded
                // pattern.
                SandShot.Launch(characterBody, mouth + Random.insideUnitSphere * 0.12f, d, spd, size, delay, crit, i);
            }
            Combat.Trace?.Invoke($"M2_FIRE pellets={n} dist={(aimPoint - mouth).magnitude:0.0} seed={seed}");
        }
        public override void OnExit()
        {
            CharVisual v = CharVisual.Find(characterBody);
            if (v && gest != null) v.EndGesture(gest, 0.12f);
            base.OnExit();
        }
        /// <summary>
        /// Until the volley leaves, only PrioritySkill or higher can interrupt the state; after
        /// that, anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fixedAge < fireAt ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        /// <summary>
        /// Seed and aim point are written after the base data and must be read back in the same
        /// order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(seed); w.Write(aimPoint); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); seed = r.ReadInt32(); aimPoint = r.ReadVector3(); }
    }

    /// <summary>One pellet: fast, range-limited, sphere-cast each physics step, bursting on impact.</summary>
    public sealed class SandShot : MonoBehaviour
    {
        /// <summary>
        /// Process-wide counters: Fired rises on every launch, and Hits on every successful damage
        /// call.
        /// </summary>
        public static int Fired, Hits;
        /// <summary>
        /// Buffer shared by all shots for their sphere casts. Each step sees at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private static Mesh clump, shard;
        private static Material mat, trailMat, shardMat;
        private CharacterBody owner;
        private Vector3 pos, vel;
        private float travelled, delay, size;
        /// <summary>
        /// server is captured at launch. Once live is false, the shot stops moving and cannot hit
        /// again.
        /// </summary>
        private bool crit, server, live;
        private int index;
        private TrailRenderer trail;
        private GameObject vis;

        public static void Launch(CharacterBody owner, Vector3 origin, Vector3 dir, float speed,
            float size, float delay, bool crit, int index)
        {
            var go = new GameObject("GaaraSandShot");
            var s = go.AddComponent<SandShot>();
            s.owner = owner; s.pos = origin; s.vel = dir * speed; s.size = size; s.delay = delay;
            s.crit = crit; s.index = index; s.server = NetworkServer.active;
            // Facing the travel direction lines the shard's stretched z axis up with its flight.
            go.transform.position = origin; go.transform.rotation = Quaternion.LookRotation(dir);
            Fired++;
            // A small sand grain stretched along the direction of travel.
            var v = new GameObject("shard");
            v.transform.SetParent(go.transform, false);
            // At size 1 the grain measures 0.15 by 0.15 by 1.2.
            v.transform.localScale = new Vector3(0.15f, 0.15f, 1.2f) * size;
            v.AddComponent<MeshFilter>().sharedMesh = Shard;
            var mr = v.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ShardMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.trail = go.AddComponent<TrailRenderer>();
            // A short, quickly fading comet tail.
            s.trail.time = 0.12f; s.trail.startWidth = 0.26f * size; s.trail.endWidth = 0.01f;
            s.trail.sharedMaterial = TrailMat;
            s.trail.startColor = new Color(SandPalette.Mid.r, SandPalette.Mid.g, SandPalette.Mid.b, 0.45f);
            s.trail.endColor = new Color(SandPalette.Dark.r, SandPalette.Dark.g, SandPalette.Dark.b, 0f);
            s.trail.minVertexDistance = 0.2f;
            // A delayed pellet starts hidden with its trail off; FixedUpdate reveals it when the
            // delay expires.
            s.vis = v; v.SetActive(delay <= 0f); s.trail.emitting = delay <= 0f;
            s.live = true;
            // The object is destroyed after 3 s in any case. At about 105 m/s a pellet covers
            // Range in roughly 1.14 s, so the range check usually ends it first.
            Destroy(go, 3f);
        }

        /// <summary>
        /// Built once with the fixed seed 11, so the blob shape is the same on every run and peer.
        /// </summary>
        private static Mesh Clump
        {
            get
            {
                if (clump) return clump;
                clump = new Mesh();
                var rng = new System.Random(11);
                var v = new System.Collections.Generic.List<Vector3>();
                var tris = new System.Collections.Generic.List<int>();
                var uv = new System.Collections.Generic.List<Vector2>();
                // Seven rings of six vertices each (42 in total); the last column duplicates the
                // first so the UVs can wrap.
                int rings = 6, seg = 5;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = Mathf.PI * r / rings, b = Mathf.PI * 2f * s / seg;
                        // The pole rings keep w = 1 and collapse to single points. The inner rings
                        // are scaled between 0.78 and 1.16.
                        float w = r == 0 || r == rings ? 1f : 0.78f + (float)rng.NextDouble() * 0.38f;
                        // somewhere between sphere and soft blob
                        v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b) * w, Mathf.Sin(a) * Mathf.Sin(b) * w,
                            Mathf.Cos(a) * (r < rings/2 ? 1.25f : 0.8f)));
                        uv.Add(new Vector2(s / (float)seg, r / (float)rings));
                    }
                for (int r = 0; r < rings; r++) for (int s = 0; s < seg; s++)
                { int a = r*(seg+1)+s, c = a+seg+1; tris.AddRange(new[]{a, c, a+1, a+1, c, c+1}); }
                clump.SetVertices(v); clump.SetUVs(0, uv); clump.SetTriangles(tris, 0);
                clump.RecalculateNormals(); clump.RecalculateBounds();
                return clump;
            }
        }
        // A tapered grain: irregular rings along the travel axis, closed at the base by a centre cap.
        private static Mesh Shard
        {
            get
            {
                if (shard) return shard;
                shard = new Mesh { name = "GaaraSandShard" };
                var rng = new System.Random(5);
                var v = new System.Collections.Generic.List<Vector3>();
                var tris = new System.Collections.Generic.List<int>();
                var uv = new System.Collections.Generic.List<Vector2>();
                int seg = 5;
                // Rings run from the tip at z 0.62 to the base at -0.38; a radius of 0 makes the
                // first ring the point.
                float[] ringZ = { 0.62f, 0.18f, -0.12f, -0.38f }, rad = { 0f, 1f, 0.78f, 0.32f };
                for (int ring = 0; ring < ringZ.Length; ring++)
                {
                    for (int i = 0; i <= seg; i++)
                    {
                        // Ring 2 is twisted by 0.3 rad, and odd vertices are pulled in to 0.8
                        // along x, breaking the symmetry.
                        float a = i * 6.2832f / seg + (ring == 2 ? 0.3f : 0f);
                        // The tip ring has amp 0, so all six of its vertices meet at (0, 0, 0.62).
                        float amp = ring == 0 ? 0f : 0.82f + (float)rng.NextDouble() * 0.30f;
                        v.Add(new Vector3(
                            Mathf.Cos(a) * rad[ring] * amp * (i % 2 == 0 ? 1f : 0.8f),
                            Mathf.Sin(a) * rad[ring] * amp,
                            ringZ[ring] + (ring == 1 ? ((float)rng.NextDouble() - 0.5f) * 0.08f : 0f)));
                        // Dividing by 3 maps the four rings to v values from 0 to 1.
                        uv.Add(new Vector2(i / (float)seg, ring / 3f));
                    }
                }
                // Three bands of five quads give 30 side triangles.
                for (int ring = 0; ring < ringZ.Length - 1; ring++)
                    for (int i = 0; i < seg; i++)
                    {
                        int a = ring*(seg+1)+i, b = a+seg+1;
                        tris.AddRange(new[]{a, b, a+1, a+1, b, b+1});
                    }
                int cap = v.Count;                                  // blunt centre cap closes the base
                v.Add(new Vector3(0f, 0f, -0.44f)); uv.Add(new Vector2(.5f,1f));
                // With four rings of six vertices, the base ring starts at index 18 and the cap
                // vertex is index 24.
                int baseRing = (ringZ.Length - 1) * (seg + 1);
                // A fan of five triangles joins the base ring to the cap vertex.
                for (int i = 0; i < seg; i++) tris.AddRange(new[]{ baseRing + i, cap, baseRing + i + 1 });
                shard.SetVertices(v); shard.SetUVs(0, uv); shard.SetTriangles(tris, 0);
                shard.RecalculateNormals(); shard.RecalculateBounds();
                return shard;
            }
        }

        private static Material ShardMat
        {
            get
            {
                // A copy of the sand material tinted a brightened light sand color.
                if (shardMat) return shardMat;
                // The tint is applied to a copy, so the shared sand material keeps its own colour.
                shardMat = new Material(Mat);
                shardMat.color = new Color(SandPalette.Light.r * 1.12f, SandPalette.Light.g * 1.10f,
                                           SandPalette.Light.b * 1.05f);
                return shardMat;
            }
        }

        // One shared grain material across every shot.
        private static Material Mat
        {
            get
            {
                if (mat) return mat;
                // Loaded on first use and cached for all later shots.
                return mat = Rigs.Mat("Gaara_sandspike.png");
            }
        }

        /// <summary>
        /// Trails reuse the coffin stream material.
        /// </summary>
        private static Material TrailMat => CoffinLook.StreamMat;

        // One shared grain system for all shots.
        private static ParticleSystem grainPS;
        private static ParticleSystem GrainPS
        {
            get
            {
                if (grainPS) return grainPS;
                var go = new GameObject("GaaraM2Grains");
                // Persisting across scene loads keeps the cached static pointing at a live system.
                Object.DontDestroyOnLoad(go);
                grainPS = go.AddComponent<ParticleSystem>();
                // The system is stopped and cleared before its modules are configured, then played
                // at the end.
                grainPS.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = grainPS.main;
                main.loop = true; main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.25f, .45f);       // short-lived puffs
                main.startSize = new ParticleSystem.MinMaxCurve(.10f, .26f);
                main.startColor = SandPalette.Grain;
                // World space keeps shed grains where they were emitted after the shot moves on;
                // at most 900 exist at once.
                main.maxParticles = 900; main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = .8f;
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                // The rate is zero, so particles appear only through explicit Emit calls.
                var em = grainPS.emission; em.rateOverTime = 0f;

                var shape = grainPS.shape; shape.enabled = false;
                var rend = grainPS.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = SandVfx.Grains;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var ta = grainPS.textureSheetAnimation;
                // Five by four tiles give 20 frames, so the start-frame range ends just below 20.
                ta.enabled = true; ta.numTilesX = 5; ta.numTilesY = 4;
                // Each grain picks a random frame and keeps it.
                ta.startFrame = new ParticleSystem.MinMaxCurve(0f, 19.99f);
                // A flat zero curve keeps the frame from advancing during a grain's life.
                ta.frameOverTime = new ParticleSystem.MinMaxCurve(0f, new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 0)));

                grainPS.Play(); return grainPS;
            }
        }

        private void Update()
        {
            // Render interpolation along the stepped path; collision stays on fixed snapshots.
            if (live && delay <= 0f)
                transform.position = pos + vel * Mathf.Clamp(Time.time - lastFixed, 0f, Time.fixedDeltaTime);
        }
        private float lastFixed;

        private void FixedUpdate()
        {
            if (!live) return;
            // The delay counts down in fixed steps. On the step it expires, the grain appears, its
            // trail is cleared so it does not streak from the spawn point, and it moves that same
            // step.
            if (delay > 0f) { delay -= Time.fixedDeltaTime; if (delay > 0f) return; vis.SetActive(true); trail.Clear(); trail.emitting = true; }
            Vector3 move = vel * Time.fixedDeltaTime;
            float step = move.magnitude;
            // Guarding the divisor avoids dividing by zero when velocity is zero.
            Vector3 dir = move / Mathf.Max(1e-4f, step);
            // A 0.3-radius sweep over this step's movement checks world and precise hurtbox
            // layers, with trigger colliders included.
            int n = Physics.SphereCastNonAlloc(pos, 0.3f, dir, hits, step,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            // nearest valid collider wins: targetable hurtboxes, or solid world not belonging to the owner
            float best = float.MaxValue; int bi = -1;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                // Null colliders and hits no nearer than the current best are skipped.
                if (!h.collider || h.distance >= best) continue;
                var hb = h.collider.GetComponent<HurtBox>();
                // A hurtbox counts only when there is an owner and Combat.Target accepts it for
                // that owner.
                if (hb && (!owner || !Combat.Target(hb, owner))) continue;
                // A non-hurtbox collider counts only if it is solid and not part of the owner's
                // hierarchy.
                if (!hb && (h.collider.isTrigger || (owner && h.collider.transform.IsChildOf(owner.transform))))
                    continue;
                best = h.distance; bi = i;
            }
            // The nearest valid hit ends the flight, and the shot does not move on this step.
            if (bi >= 0) { Hit(hits[bi]); return; }
            pos += move; travelled += step; transform.position = pos; lastFixed = Time.time;
            // Tiny grains shed along the path through the shared system.
            var gp = GrainPS;
            // On 60% of steps one grain is shed at a random spot back along the stretch just
            // travelled.
            if (Random.value < 0.6f)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos - move * Random.value + Random.insideUnitSphere * 0.06f * size,
                    velocity = vel * 0.08f + Random.insideUnitSphere * 0.8f,
                };
                gp.Emit(ep, 1);
            }
            // Past Range (120 m) the shot retires; the 0.15 s delay lets its trail fade out.
            if (travelled > SandShower.Range) { live = false; Destroy(gameObject, 0.15f); }
        }

        private void Hit(RaycastHit h)
        {
            live = false;
            // A distance of 0 means the sweep started inside the collider, where Unity reports a
            // zero point, so the current position is used instead.
            Vector3 at = h.distance > 0f ? h.point : pos;
            transform.position = at;
            var hb = h.collider.GetComponent<HurtBox>();
            // Only the server deals damage, and only to a hurtbox that has a health component.
            if (server && hb && owner && hb.healthComponent)
            {
                Combat.Source = "M2";
                // Knockback points along the flight direction with magnitude 120. Sanded is
                // applied only when Deal reports that damage landed.
                if (Combat.Deal(owner, hb, at, Tuning.M2Damage.Value, Tuning.M2Proc.Value, crit, vel.normalized * 120f,
                    DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary))
                { Hits++; Sanded.Apply(hb.healthComponent.body); }
            }
            Vector3 nrm = -vel.normalized;
            // Hurtbox hits get a larger puff with more pieces than world hits.
            SandVfx.Puff(at, hb ? 0.45f : 0.38f, nrm, hb ? 2 : 1, hb ? 5 : 3, 1.2f);
            // Seven grains spray back along the reversed flight direction with an upward bias.
            for (int k = 0; k < 7; k++)
                Grains.Emit(at, (nrm + Random.insideUnitSphere * 0.9f).normalized * Random.Range(3f, 7f) + Vector3.up * 1.5f,
                    Random.Range(0.06f, 0.14f), 0.5f);
            // Only pellets with indices 0, 3, 6 and so on play an impact sound, which limits
            // sounds per volley.
            if (index % 3 == 0) SandVfx.SfxAt(hb ? "S_DmgSand" : "S_SandHit", at);
            if (vis) vis.SetActive(false);
            // The short delay lets the trail finish before the object is removed.
            Destroy(gameObject, 0.2f);
        }
    }
}
