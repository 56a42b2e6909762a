/*
 * Runs one sand wave as a networked object whose motion is a pure function of its age. FrontAt and
 * HeightAt turn the age into the face's forward distance and a height factor, and TravelEnd,
 * SettleEnd and End mark the phases. Spawn copies tuning values and the owner into a fresh
 * instance on the server, and the serialize pair sends them to clients. On the server, FixedUpdate
 * works in wave-local space, with z along dir and x sideways. It damages each target once as the
 * face passes, pulls freshly hit light targets along with the flow and, every half second, slows
 * grounded targets in the field behind the face. Start attaches WaveLook on every instance.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod
{
    // Sand wave. Server-authoritative: the actor owns the wall, rises from the spawn point,
    // then advances along dir at a fixed speed, settles, and leaves a slowing field behind.
    public sealed class WaveActor : NetworkBehaviour
    {
        /// <summary>
        /// Build must run before Spawn, which instantiates this prefab.
        /// </summary>
        public static GameObject Prefab;

        /// <summary>
        /// Rise and Settle are durations in seconds; StartZ and RiseTravel are forward distances
        /// along dir.
        /// </summary>
        public const float Rise = 0.55f;
        public const float Settle = 0.7f;
        public const float StartZ = 9f;
        public const float RiseTravel = 7f;
        public const float BackLen = 0.62f;
        public const float Lag = 0.12f;

        public Vector3 origin;
        public Vector3 dir;
        public float startTime;
        public float width, height, dist, speed, field;
        public int seed;
        public TeamIndex team;
        public GameObject owner;
        private CharacterBody ownerBody;
        private bool crit;

        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        // bodies carried by this wave, keyed by body, with the time of their last contact
        private readonly Dictionary<CharacterBody, float> carry = new Dictionary<CharacterBody, float>();
        private static readonly List<CharacterBody> tmp = new List<CharacterBody>();
        private float nextField;

        /// <summary>
        /// Spawn stamps startTime with this same clock, so Age and all the phase times below are
        /// measured on it.
        /// </summary>
        static float Now => Run.instance ? Run.instance.fixedTime : Time.fixedTime;

        public float Age => Now - startTime;
        // when the horizontal progress completes (rise from ground then straight run)
        public float TravelEnd => Rise + Mathf.Max(0f, dist - StartZ - RiseTravel) / Mathf.Max(1f, speed);
        // when the wave has finished settling
        public float SettleEnd => TravelEnd + Settle;
        // the whole thing, including the lingering field
        public float End => SettleEnd + field;
        public Quaternion Rot => Quaternion.LookRotation(dir);

        /// <summary>Forward distance of the front at time a: eases out from the start offset
        /// while rising, then moves straight at speed, with a short straggle after travel ends.</summary>
        public float FrontAt(float a)
        {
            if (a < Rise)
            {
                float t = a / Rise;
                // At t = 1 this gives 9 + 6.3 + 0.7 = 16, which equals StartZ + RiseTravel, so the
                // straight run continues without a jump.
                return StartZ + RiseTravel * t * t * (3f - 2f * t) * 0.9f + Settle * t;
            }
            // The straggle term is zero at TravelEnd and back to zero at SettleEnd. With speed 20,
            // it adds 0.35 * 20 * 0.35 * 0.5 ≈ 1.2 units at 0.35 s into the settle.
            return Mathf.Min(dist, StartZ + RiseTravel + (a - Rise) * speed)
                + (a > TravelEnd ? (a - TravelEnd) * speed * 0.35f * Mathf.Clamp01(1f - (a - TravelEnd) / Settle) : 0f);
        }

        /// <summary>Height factor: rises from 0 to the full wall, holds while travelling,
        /// then falls off during the settle.</summary>
        public float HeightAt(float a)
        {
            if (a < Rise)
            {
                float t = a / Rise;
                // This is a cubic ease-out, so at half the rise the factor is already 1 - 0.125 =
                // 0.875.
                return 1f - (1f - t) * (1f - t) * (1f - t);
            }
            if (a < TravelEnd) return 1f;
            float f = Mathf.Clamp01((a - TravelEnd) / Settle);
            // Halfway through the settle the factor is 1 - 0.25 = 0.75, and it reaches 0 at
            // SettleEnd.
            return Mathf.Max(0f, 1f - f * f);
        }

        public static void Build()
        {
            GameObject template = new GameObject("GaaraSandWave");
            template.AddComponent<NetworkIdentity>();
            // no collider: damage is the segment test in FixedUpdate, not a hitbox on this prefab
            template.AddComponent<WaveActor>();
            Prefab = R2API.PrefabAPI.InstantiateClone(template, "GaaraSandWave", true);
            DestroyImmediate(template);
            Plugin.NetworkPrefabs.Add(Prefab);
        }

        /// <summary>
        /// These static diagnostics are shared by every wave and are updated only by server code.
        /// </summary>
        public static int Spawned, Hits, Carried, FieldSlows;
        public static string LastInfo = "";

        public static void Spawn(CharacterBody owner, Vector3 origin, Vector3 dir)
        {
            if (!NetworkServer.active || !owner) return;
            GameObject go = Instantiate(Prefab, origin, Quaternion.LookRotation(dir));
            WaveActor a = go.GetComponent<WaveActor>();
            a.origin = origin;
            a.dir = dir;
            a.startTime = Now;
            a.team = owner.teamComponent.teamIndex;
            a.owner = owner.gameObject;
            a.ownerBody = owner;
            // Random.Range with ints excludes the upper bound, so the seed lies in 1 to 99998.
            a.seed = Random.Range(1, 99999);
            // Tuning is read once here, so later changes to the settings leave waves already
            // spawned unchanged.
            a.width = Tuning.WaveWidth.Value;
            a.height = Tuning.WaveHeight.Value;
            a.dist = Tuning.WaveDistance.Value;
            a.speed = Tuning.WaveSpeed.Value;
            a.field = Tuning.FieldDuration.Value;
            // rolled once per wave, not per frame
            a.crit = owner.RollCrit();
            NetworkServer.Spawn(go);
            Spawned++;
            Combat.Trace?.Invoke("WAVE spawn origin=" + origin + " dir=" + dir);
        }

        private void Start()
        {
            // Only Spawn sets ownerBody, and only on the server; clients resolve it from the
            // synced owner.
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            transform.position = origin;
            transform.rotation = Rot;
            gameObject.AddComponent<WaveLook>().actor = this;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float a = Age;
            // The object is destroyed 0.2 s after End, or at once if the owner is gone.
            if (a >= End + 0.2f || !owner)
            {
                NetworkServer.Destroy(gameObject);
                return;
            }
            // Without a resolved owner body, a tick does no damage, carrying or slowing.
            if (!ownerBody) return;
            float front = FrontAt(a);
            float hFactor = HeightAt(a);
            float h = height * hFactor;

            Quaternion toLocal = Quaternion.Inverse(Rot);
            tmp.Clear();
            // Both passes below iterate this snapshot, held in one static list that every wave
            // reuses.
            tmp.AddRange(CharacterBody.readOnlyInstancesList);

            // damage band: from 0.95 of the current height behind the face to 0.2 ahead of it
            if (a > 0.2f && a < TravelEnd + 0.35f && hFactor > 0.15f)
            {
                for (int i = 0; i < tmp.Count; i++)
                {
                    CharacterBody b = tmp[i];
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (!Combat.TargetBody(b, ownerBody)) continue;
                    Vector3 l = toLocal * (b.corePosition - origin);
                    float rad = Mathf.Min(b.bestFitRadius, 2.5f);
                    float half = width * 0.5f;
                    // EdgeWidth returns 1, so the accepted half-width is half the wave width plus
                    // the target's radius.
                    float edgeW = half * EdgeWidth(l.x / half) + rad;
                    // The face trails toward the sides. At x = 0 there is no lag, while at the
                    // edge it sits 0.12 * height back, for example 1.2 units for a height of 10.
                    float cross = -Lag * height * Sq(Mathf.Clamp(l.x / half, -1f, 1f));
                    float fz = front + cross;
                    if (Mathf.Abs(l.x) <= edgeW && l.z <= fz + 0.2f * h + rad && l.z >= fz - 0.95f * h - 2f)
                    {
                        float ground = Combat.TryGround(b.corePosition + Vector3.up * 0.5f, 40f, out Vector3 groundPt) ? groundPt.y : origin.y;
                        float stand = Mathf.Max(ground, origin.y - 2f);
                        float up = b.corePosition.y - stand;
                        // The height allowance never drops below half the wall. With height 10 and
                        // a factor of 0.3, a target up to 5 + WaveReach + radius above its
                        // standing point is still hit.
                        if (up > height * Mathf.Max(hFactor, 0.5f) + Tuning.WaveReach.Value + rad)
                            Combat.Trace?.Invoke("WAVE_MISS_HIGH " + b.name + " up=" + up.ToString("0.0"));
                        else
                        {
                            bool coffined = CoffinActor.IsCoffined(b.gameObject);
                            bool heavy = Combat.IsHeavy(b);
                            // The hit set limits each health component to one damage event per
                            // wave; carry entries are written only on that first hit.
                            if (hit.Add(b.healthComponent))
                            {
                                Combat.Source = "R.Wave";
                                // Heavy or coffined targets get no knockback, and any other force
                                // is scaled by Combat.Mass.
                                Vector3 force = (heavy || coffined) ? Vector3.zero : (dir * 14f + Vector3.up * 9f) * Combat.Mass(b);
                                Combat.Deal(ownerBody, b.mainHurtBox, b.corePosition, Tuning.WaveDamage.Value, Tuning.WaveProc.Value, crit, force, DamageType.Generic, base.gameObject, DamageColorIndex.Default, DamageSource.Special);
                                Sanded.Apply(b);
                                b.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow60, Tuning.FieldSlow.Value);
                                Hits++;
                                // only bodies that are neither heavy nor coffined get carried
                                if (!heavy && !coffined) carry[b] = Now;
                                LastInfo = b.name.Replace("(Clone)", "") + " z=" + l.z.ToString("0.0") + " x=" + l.x.ToString("0.0") + " front=" + front.ToString("0.0") + " up=" + up.ToString("0.0");
                                Combat.Trace?.Invoke("WAVE_HIT " + LastInfo);
                            }
                            // carried bodies are pulled toward the wave's flow for 0.6 s after the hit
                            if (carry.TryGetValue(b, out float lastContact) && Now - lastContact < 0.6f)
                            {
                                // With speed 20 the flow moves 14 units per second forward plus 2
                                // up. Each tick closes 35% of the gap between the current velocity
                                // and the flow.
                                Vector3 flow = dir * speed * Settle + Vector3.up * 2f;
                                if (b.characterMotor)
                                {
                                    b.characterMotor.velocity = Vector3.Lerp(b.characterMotor.velocity, flow, 0.35f);
                                    Carried++;
                                }
                                else if (b.rigidbody)
                                {
                                    b.rigidbody.velocity = Vector3.Lerp(b.rigidbody.velocity, flow, 0.35f);
                                    Carried++;
                                }
                            }
                        }
                    }
                }
            }

            // the low field behind the wave slows grounded targets standing in it
            if (a > Rise && a < End && Now >= nextField)
            {
                // The field pass runs at most every 0.5 s, and its 0.8 s slow outlasts that gap,
                // so a target standing in the field stays slowed.
                nextField = Now + 0.5f;
                // The field spans local z from 7 up to 2 units behind the face, capped at dist,
                // across the full wave width. Only grounded targets with a motor count.
                float zLo = 7f, zHi = Mathf.Min(front - 2f, dist);
                foreach (CharacterBody b in tmp)
                {
                    if (!b || !b.healthComponent || !b.healthComponent.alive || !b.characterMotor || !b.characterMotor.isGrounded) continue;
                    if (!Combat.TargetBody(b, ownerBody)) continue;
                    Vector3 l = toLocal * (b.footPosition - origin);
                    if (l.z < zLo || l.z > zHi || Mathf.Abs(l.x) > width * 0.5f) continue;
                    b.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow50, 0.8f);
                    FieldSlows++;
                }
            }
        }

        public static float Sq(float x) => x * x;
        public static float EdgeWidth(float u) => 1f;
        public static float EdgeHeight(float u)
        {
            float t = Mathf.InverseLerp(0.8f, 1f, Mathf.Abs(u));
            // The result is 1 for |u| up to 0.8 and falls by smoothstep to 0 at |u| = 1; for
            // example, u = 0.9 gives 0.5.
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Every call writes the full state and returns true. The write order must match
        /// OnDeserialize. The server-only fields crit, ownerBody, hit and carry are not sent.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial)
        {
            w.Write(origin);
            w.Write(dir);
            w.Write(startTime);
            w.Write(width);
            w.Write(height);
            w.Write(dist);
            w.Write(speed);
            w.Write(field);
            w.Write(seed);
            w.Write((int)team);
            w.Write(owner);
            return true;
        }

        public override void OnDeserialize(NetworkReader r, bool initial)
        {
            origin = r.ReadVector3();
            dir = r.ReadVector3();
            startTime = r.ReadSingle();
            width = r.ReadSingle();
            height = r.ReadSingle();
            dist = r.ReadSingle();
            speed = r.ReadSingle();
            field = r.ReadSingle();
            seed = r.ReadInt32();
            // The team travels as an int and is cast back to TeamIndex.
            team = (TeamIndex)r.ReadInt32();
            owner = r.ReadGameObject();
        }
    }
}
