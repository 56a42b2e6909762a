using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod {
    // True Sand Bastion: a network-synced wall that rises from the ground, stands, crumbles and
    // sinks away. Its own team passes through it; enemies get pushed out to the side they're on. Enemy
    // projectiles are deleted on contact; friendly projectiles pass through. Ends when its time is up,
    // or collapses early (dealing damage) when its owner presses the skill again.
    public sealed class BastionActor : NetworkBehaviour {
        public static GameObject Prefab;
        public static readonly List<BastionActor> Active = new List<BastionActor>();
        public static float CollapseDamage = 7f;
        public static float CollapseAhead = 9f; // extra length behind the wall when it topples
        public static int Spawned, Deleted, PushedOut, Collapses, CollapseHits;
        public static float QaWidth = -1f, QaHeight = -1f; // shape-matrix override; <0 = config

        // Timing (seconds of the wall's life).
        public const float Rise = 0.6f, Crumble = 0.8f, Sink = 3f;
        /// <summary>
        /// CollapseT is the time from collapse start to EndAge. The strike lands CollapseHitAt into
        /// it.
        /// </summary>
        public const float CollapseT = 0.95f, CollapseHitAt = 0.32f, FallT = 0.32f;

        public Vector3 center;
        public Quaternion rot;
        public float startTime;
        public float width, height, life;
        public TeamIndex team;
        public GameObject owner;
        bool ending;
        CharacterBody ownerBody;
        float endAt = -1f; // set by EndNow; <0 = natural end
        // Hits the wall has taken so far: local position (x, y, z side sign) + time; drives
        // the per-segment dent.
        public readonly List<Vector4> Hits = new List<Vector4>();
        public float collapseAt = -1f; // >=0: the wall is being knocked down (synced)
        bool collapseHit;
        /// <summary>
        /// Thickness scales with height and is clamped: h=10 gives 2.2, h=5 gives 1.8, h=30 gives
        /// 5.5.
        /// </summary>
        public static float ThickFor(float h) => Mathf.Clamp(h * 0.22f, 1.8f, 5.5f);

        public float Thick => ThickFor(height);

        static readonly Collider[] buf = new Collider[64];
        static readonly Dictionary<HealthComponent, HurtBox> hitBuf = new Dictionary<HealthComponent, HurtBox>();
        static readonly List<CharacterBody> tmp = new List<CharacterBody>();

        public bool Ending => ending || collapseAt >= 0f || Age >= life;
        /// <summary>
        /// This is the same clock startTime was taken from at Spawn, falling back to Time.fixedTime
        /// outside a run.
        /// </summary>
        float Now => Run.instance ? Run.instance.fixedTime : Time.fixedTime;
        public float Age => Now - startTime;
        public float LookEnd => EndAge;
        // Age at which the wall starts going away: collapse finished, ended early, or the natural
        // end of its life.
        public float EndAge => collapseAt >= 0f ? collapseAt + CollapseT : (ending ? endAt : life);

        // While the wall stands, the owner's extra skill keeps a stock and its recharge is held;
        // the cooldown starts once the wall ends.
        BoxCollider box;
        float nextScan;
        bool granted, released;
        RoR2.GenericSkill XSkill => ownerBody ? ownerBody.GetComponent<ExtraSkillSlots.ExtraSkillLocator>()?.extraFirst : null;
        void HoldSkill() {
            // Stock and recharge are touched only on the owner's authority, and never again after
            // release.
            if (!ownerBody || !ownerBody.hasEffectiveAuthority || released) return;
            var x = XSkill;
            if (!x) return;
            if (!Ending) {
                // One stock is granted, once. The recharge stopwatch is held at zero every tick
                // while the wall stands.
                if (!granted) { granted = true; if (x.stock < 1) x.stock = 1; }
                x.rechargeStopwatch = 0f;
            } else ReleaseSkill();
        }
        void ReleaseSkill() {
            // Runs at most once, and only if a stock was granted.
            if (!granted || released) return;
            released = true;
            var x = XSkill;
            if (!x || !ownerBody || !ownerBody.hasEffectiveAuthority) return;
            // Takes back the granted stock, never going below zero, and starts the recharge from
            // zero.
            x.stock = Mathf.Max(0, x.stock - 1);
            x.rechargeStopwatch = 0f;
            Combat.Trace?.Invoke("BASTION cooldown starts (wall ended) stock=" + x.stock);
        }

        public static void Build() {
            var raw = new GameObject("GaaraSandBastion");
            raw.AddComponent<NetworkIdentity>();
            raw.AddComponent<BastionActor>();
            // Registered as a network prefab so NetworkServer.Spawn can create it on clients; the
            // template is then destroyed.
            Prefab = PrefabAPI.InstantiateClone(raw, "GaaraSandBastion", true);
            Object.DestroyImmediate(raw);
            Plugin.NetworkPrefabs.Add(Prefab);
            // The wall's own team passes through it.
            On.RoR2.CharacterMotor.IsColliderValidForCollisions += (orig, self, coll) => {
                // Only hull-only-layer colliders under a BastionActor are ignored, and only for
                // bodies on the wall's team. Everything else goes through the original check.
                if (coll && coll.gameObject.layer == LayerIndex.collideWithCharacterHullOnly.intVal) {
                    var a = coll.GetComponentInParent<BastionActor>();
                    if (a && self && self.body && self.body.teamComponent && self.body.teamComponent.teamIndex == a.team)
                        return false;
                }
                return orig(self, coll);
            };
        }

        public static void Spawn(CharacterBody owner, Vector3 point, Vector3 facing) {
            if (!NetworkServer.active || !owner) return;
            // One wall per caster at a time — a new one replaces the old instead of stacking.
            foreach (var a in Active.ToArray()) if (a && a.owner == owner.gameObject) a.EndNow();
            // The cast point is at the wall's heart height; the foundation always goes on the ground
            // underneath it (raise actually starts IN the ground).
            var center = Combat.Ground(point + Vector3.up * 3f, 30f);
            var go = Object.Instantiate(Prefab, center, Quaternion.LookRotation(-facing));
            var ba = go.GetComponent<BastionActor>();
            ba.center = center;
            ba.rot = Quaternion.LookRotation(-facing); // wall normal faces the caster
            ba.team = owner.teamComponent.teamIndex;
            ba.owner = owner.gameObject;
            ba.ownerBody = owner;
            // Initialize every synced field explicitly before NetworkServer.Spawn.
            ba.startTime = Run.instance ? Run.instance.fixedTime : Time.fixedTime;
            ba.width = QaWidth > 0 ? QaWidth : Tuning.BastionWidth.Value;
            ba.height = QaHeight > 0 ? QaHeight : Tuning.BastionHeight.Value;
            ba.life = Tuning.BastionDuration.Value;
            // Fields set above go out in the initial payload; anything changed after Spawn needs a
            // dirty bit.
            NetworkServer.Spawn(go);
            Spawned++; Combat.Trace?.Invoke("BASTION spawn at=" + center + " dist=" + (center - owner.footPosition).magnitude.ToString("0.0") + " size=" + ba.width.ToString("0") + "x" + ba.height.ToString("0") + " thick=" + ba.Thick.ToString("0.0"));
        }

        public void EndNow() {
            if (ending) return;
            // endAt becomes the current age, so EndAge is now and the crumble starts this tick.
            // The dirty bit resends the whole state.
            ending = true; endAt = Age; SetDirtyBit(1);
        }

        public void Collapse() {
            // Server only. A wall that is already ending can't collapse.
            if (!NetworkServer.active || Ending) return;
            collapseAt = Age; Collapses++; SetDirtyBit(1);
            Combat.Trace?.Invoke("RAMPART_COLLAPSE start age=" + Age.ToString("0.00"));
        }

        void OnEnable() => Active.Add(this);
        /// <summary>
        /// Releasing here covers destruction too, so the stock comes back however the wall goes.
        /// </summary>
        void OnDisable() { Active.Remove(this); ReleaseSkill(); }

        void Start() {
            // Applies the synced pose on clients as well.
            transform.position = center;
            transform.rotation = rot;
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
            var cg = new GameObject("BastionCollider");
            cg.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
            cg.transform.SetParent(transform, false);
            box = cg.AddComponent<BoxCollider>();
            // A size of height + 3 with center (height - 3)/2 spans y from -3 to height, so the
            // collider reaches 3 below the ground.
            box.size = new Vector3(width, height + 3f, Thick);
            box.center = new Vector3(0f, (height - 3f) * 0.5f, 0f);
            gameObject.AddComponent<BastionLook>().actor = this;
        }

        void FixedUpdate() {
            float age = Age;
            float rise = Mathf.Clamp01(age / Rise);
            // Both ramp from 0 to 1: rise over 0.6 s from spawn, sink over Crumble after EndAge.
            float sink = Mathf.Clamp01((age - EndAge) / Crumble);

            // Runs on every peer; HoldSkill itself acts only on the owner's authority.
            HoldSkill();
            // The collider drops 0.192 s into a collapse, before the strike at 0.32 s.
            bool fallen = collapseAt >= 0f && age >= collapseAt + 0.192f;
            // Solid from half-risen (0.3 s) until 40% crumbled (0.32 s after EndAge).
            if (box) box.enabled = rise > 0.5f && sink < 0.4f && !fallen; // gone means gone

            if (!NetworkServer.active) return;
            if (collapseAt >= 0f && !collapseHit && age >= collapseAt + CollapseHitAt) { collapseHit = true; CollapseStrike(); }
            // A collapsed wall is destroyed 1.35 s after the collapse starts (0.95 + 0.4);
            // otherwise 0.9 s after EndAge. A lost owner ends it at once.
            if (age >= EndAge + (collapseAt >= 0f ? 0.4f : Crumble + 0.10f) || !owner) {
                NetworkServer.Destroy(gameObject); return;
            }
            // Pushing and projectile blocking stop once the wall ends or starts collapsing.
            if (age < EndAge && collapseAt < 0f) {
                PushOutEnemies();
                // The projectile sweep runs every 0.08 s, not every tick.
                if (Time.fixedTime >= nextScan) { nextScan = Time.fixedTime + 0.08f; DeleteProjectiles(); }
            }
        }

        void CollapseStrike() {
            if (!ownerBody) return;
            // The box starts at the caster-side face and reaches CollapseAhead past the far face.
            // E.g. thickness 4.4 gives len 13.4, spanning from 2.2 behind center to 11.2 ahead.
            float len = Thick + CollapseAhead;
            Vector3 heading = -(rot * Vector3.forward);
            Vector3 cen = center + heading * (len * 0.5f - Thick * 0.5f) + Vector3.up * 3f;
            // A half-height of 9 centered 3 up covers -6 to 12 around the base.
            var he = new Vector3(width * 0.5f + 1f, 9f, len * 0.5f);
            Combat.Box(ownerBody, cen, he, Quaternion.LookRotation(heading), hitBuf);
            // One crit roll is shared by every victim.
            bool crit = ownerBody.RollCrit();
            int hit = 0;
            Combat.Source = "X.RampartCollapse";
            foreach (var kv in hitBuf) {
                var hb = kv.Value;
                if (Combat.Deal(ownerBody, hb, hb.transform.position, CollapseDamage, 1f, crit,
                    heading * 1500f + Vector3.down * 600f, 0, gameObject, DamageColorIndex.Default, DamageSource.Special)) {
                    hit++;
                    var b = hb.healthComponent ? hb.healthComponent.body : null;
                    // Sanded only lands on victims still alive after the hit.
                    if (b && hb.healthComponent.alive) Sanded.Apply(b);
                }
            }
            CollapseHits += hit;
            Combat.Trace?.Invoke("RAMPART_COLLAPSE hit victims=" + hit + " candidates=" + hitBuf.Count + " box=" + (he * 2f).ToString("F0") + " t=" + Time.time.ToString("0.000"));
        }

        public bool InBox(Vector3 p, float pad) {
            Vector3 l = Quaternion.Inverse(rot) * (p - center);
            return Mathf.Abs(l.x) < width * 0.5f + pad && l.y > -1f - pad && l.y < height + pad && Mathf.Abs(l.z) < Thick * 0.5f + pad;
        }

        // Escape: enemies near the wall get snapped to the side they're on (just outside the
        // collider column) and their walk/fall push toward the wall is cancelled for the frame —
        // back through the wall stops, sideways and away-from-wall stay free.
        void PushOutEnemies() {
            tmp.Clear();
            tmp.AddRange(CharacterBody.readOnlyInstancesList);
            foreach (var b in tmp) {
                if (!b || !b.teamComponent || b.teamComponent.teamIndex == team || !b.characterMotor || !b.healthComponent || !b.healthComponent.alive) continue;
                var l = Quaternion.Inverse(rot) * (b.footPosition - center);
                float halfZ = Thick * 0.5f + 0.5f; // body radius
                if (Mathf.Abs(l.x) > width * 0.5f + 0.3f || l.y < -2f || l.y > height || Mathf.Abs(l.z) >= halfZ) continue;
                // Local +z points back toward the caster, since rot faces -facing. A body exactly
                // on the center plane goes to the caster's side.
                float side = l.z >= 0f ? 1f : -1f;
                var set = center + rot * new Vector3(l.x, l.y, side * (halfZ + 0.05f));
                var m = b.characterMotor;
                var outward = rot * Vector3.forward * side;
                var v = m.velocity;
                // outward points away from the wall on the body's side. A negative dot means moving
                // toward the wall, and only that part is removed.
                float into = Vector3.Dot(v, outward);
                if (into < 0f) m.velocity = v - outward * into;
                // Keeps the offset between transform and feet, so the feet land on set.
                m.Motor.SetPosition(set + (b.transform.position - b.footPosition));
                PushedOut++;
            }
        }

        void DeleteProjectiles() {
            // Tight around the visible panel.
            int n = Physics.OverlapBoxNonAlloc(transform.position + rot * (Vector3.up * height * 0.5f),
                new Vector3(width * 0.5f + 0.4f, height * 0.5f + 0.4f, Thick * 0.5f + 0.7f),
                buf, rot, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++) {
                var pc = buf[i] ? buf[i].GetComponentInParent<RoR2.Projectile.ProjectileController>() : null;
                if (!pc) continue;
                var tf = pc.teamFilter;
                // A projectile with no team filter is deleted like an enemy one.
                if (tf && tf.teamIndex == team) continue; // friendly blasts pass through
                Fx.Emit(SandFx.WallHit, pc.transform.position, 1f, center, 0f, null);
                NetworkServer.Destroy(pc.gameObject);
                Deleted++;
            }
        }

        /// <summary>
        /// Writes the full state every time; the order must match OnDeserialize.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) {
            w.Write(center); w.Write(rot); w.Write(startTime);
            w.Write(width); w.Write(height); w.Write(life); w.Write((int)team);
            w.Write(owner);
            w.Write(ending); w.Write(endAt); w.Write(collapseAt);
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initial) {
            center = r.ReadVector3(); rot = r.ReadQuaternion(); startTime = r.ReadSingle();
            width = r.ReadSingle(); height = r.ReadSingle(); life = r.ReadSingle(); team = (TeamIndex)r.ReadInt32();
            owner = r.ReadGameObject();
            ending = r.ReadBoolean(); endAt = r.ReadSingle(); collapseAt = r.ReadSingle();
        }
    }

    // Short puff where a volley hits the wall.
    public sealed class BastionHitFx : FxBase {
        protected override void Begin() {
            life = 0.2f;
            BastionActor host = null; float best = 1e9f; // the wall nearest the shot's start records the dent
            foreach (var a in BastionActor.Active) if (a) { float d = (a.center - data.start).sqrMagnitude; if (d < best) { best = d; host = a; } }
            // Only the latest 12 hits are kept.
            if (host) { Vector3 l = Quaternion.Inverse(host.rot) * (data.origin - host.center); host.Hits.Add(new Vector4(l.x, l.y, l.z >= 0f ? 1f : -1f, Time.time)); if (host.Hits.Count > 12) host.Hits.RemoveAt(0); }
            SandVfx.Puff(data.origin, 0.9f, Vector3.up, 2, 10, 1.2f);
            for (int k = 0; k < 14; k++) Grains.Emit(data.origin, Random.onUnitSphere * Random.Range(3f, 7f) + Vector3.up * 2f, Random.Range(0.12f, 0.3f), 0.7f);
            SandVfx.SfxAt("S_SandHit", data.origin);
        }
    }
}
