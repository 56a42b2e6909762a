/*
 * Runs a two-mode special skill. On the authority, SandCoffinCast looks through the aim cone and
 * picks a mode. It either encloses a target in sand or crushes the caster's existing coffins, and
 * it replicates that mode and the victim so every peer plays the same animation, voice and sand
 * tube. On the server a cast spawns a networked CoffinActor, which pins or slows the victim, deals
 * a damage tick each second, and later expires or crushes. Burial gives every holding coffin of
 * the owner one shared crush time. The static Active list is the shared registry that every coffin
 * query reads, and Build has to run before Spawn so that Prefab exists.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using ExtraSkillSlots;

namespace GaaraMod
{
    // Sand Coffin: casting on a target in the aim cone encloses it in sand.
    // Burial: casting on a held target, or with any coffin still out and no new target, crushes every coffin of this owner.
    public sealed class SandCoffinCast : BaseSkillState
    {
        /// <summary>
        /// Mode is a byte so OnSerialize can write it directly. MODE_NONE stays until Decide runs
        /// on the authority or deserialization overwrites it.
        /// </summary>
        const byte MODE_COFFIN = 0, MODE_BURIAL = 1, MODE_NONE = 2;
        /// <summary>
        /// Static and keyed by the caster body's instance ID, so the alternation and cooldown carry
        /// over from one cast to the next.
        /// </summary>
        static readonly Dictionary<int, CoffinVoiceState> coffinVoice = new Dictionary<int, CoffinVoiceState>();
        /// <summary>
        /// An even count selects the CoffinSabaku line. last starts at -99 so the first call is
        /// never inside the cooldown.
        /// </summary>
        sealed class CoffinVoiceState { public int count; public float last = -99f; }
        public static float Range { get { return Tuning.CoffinRange.Value; } }
        // Targeting cone around the aim ray.
        public static float ConeDeg = 8f;
        public static float ConePad = 1.3f; // Extra lateral allowance around the ray.
        /// <summary>
        /// Set by Decide on the authority, then carried to other peers by OnSerialize and
        /// OnDeserialize.
        /// </summary>
        public byte mode = MODE_NONE;
        public GameObject victim;
        float duration;
        /// <summary>
        /// Kept so OnExit can end the same action that OnEnter started. It stays null when the clip
        /// is missing.
        /// </summary>
        ActionPlay act;

        public static float CoffinVoiceCd = 6f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority chooses a mode. Other peers use the serialized mode and victim.
            if (isAuthority) Decide();
            CharVisual cv = CharVisual.Find(characterBody);
            bool kid = cv && CharVisual.IsKid(cv.ShownSkin);
            // The action animation plays only when the body is grounded and not flying, but the
            // state's duration applies either way.
            bool feet = !GaaraFlight.IsFlying(characterBody) && characterMotor && characterMotor.isGrounded;

            if (mode == MODE_COFFIN)
            {
                duration = 0.3f;
                if (cv && cv.Anim && cv.Anim["skl2_s"])
                {
                    // Plays frames 10 to 24 of the clip, stretched over the 0.3 s state.
                    act = new ActionPlay { clip = "skl2_s", startF = 10f, endF = 24f, duration = duration };
                    if (feet) cv.PlayAction(act);
                }
                CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
                if (cv && cv.GourdMouth && victimBody)
                {
                    Transform gm = cv.GourdMouth;
                    // Each tube endpoint is a lambda, so the tube follows the gourd and the victim
                    // as they move. Either end falls back to the other one's position if its
                    // object is gone.
                    SandTube.Make(SandTube.Arc(
                        () => gm ? gm.position : victimBody.corePosition,
                        () => victimBody ? victimBody.corePosition : gm.position, 1.2f,
                        default(Vector3)), 0.22f, 0.12f, 0f, 0.7f, 0.04f, 0.14f);
                }
                CoffinVoice(characterBody, kid);
                // Only the server spawns the coffin, and Spawn refuses a body that any owner
                // already holds.
                if (NetworkServer.active && victimBody) CoffinActor.Spawn(characterBody, victimBody);
            }
            else if (mode == MODE_BURIAL)
            {
                duration = 0.5f;
                if (cv && cv.Anim && cv.Anim["skl1_s"])
                {
                    act = new ActionPlay { clip = "skl1_s", startF = 14f, endF = 33f, duration = duration };
                    if (feet) cv.PlayAction(act);
                }
                Snd.Voice(characterBody, kid ? "BurialKid" : "Burial", 2.5f, false, -1, false);
                if (NetworkServer.active) CoffinActor.Bury(characterBody);
                // Burial takes one stock from the activating slot on the authority. The coffin
                // path deducts nothing here.
                if (isAuthority && activatorSkillSlot) activatorSkillSlot.DeductStock(1);
            }
            else duration = 0.05f;

            // Turns the body toward the flattened aim, but only when something was actually cast.
            if (characterDirection && mode != MODE_NONE) characterDirection.forward = Aim.Flat(GetAimRay().direction);
            Combat.Trace?.Invoke("COFFIN_CAST mode=" + (mode == MODE_COFFIN ? "coffin" : mode == MODE_BURIAL ? "burial" : "none") + " victim=" + (victim ? victim.name : "-") +
                " active=" + CoffinActor.CountFor(gameObject));
        }
        // Alternates between two coffin lines, with a cooldown so successive casts don't overlap voices.
        static void CoffinVoice(CharacterBody body, bool kid)
        {
            if (!body) return;
            int id = body.GetInstanceID();
            CoffinVoiceState st;
            if (!coffinVoice.TryGetValue(id, out st)) coffinVoice[id] = st = new CoffinVoiceState();
            // The cooldown counts from the last voice line that played. Example: a line plays at
            // t=10, so a cast at t=14 falls within the 6 s window and stays silent.
            if (Time.time - st.last <= CoffinVoiceCd)
            {
                Plugin.Log.LogInfo("GAARA_VOICE coffin cooldown age=" + (Time.time - st.last).ToString("0.0") + " next=" + (st.count % 2 == 0 ? "CoffinSabaku" : "Coffin"));
                return;
            }
            bool sabaku = st.count % 2 == 0;
            string key = sabaku ? "CoffinSabaku" : "Coffin";
            // count and last advance only when Snd.Voice reports success, so a failed line is
            // tried again on the next cast. Example: count 0 plays CoffinSabaku, count becomes 1,
            // and the next line is Coffin.
            if (Snd.Voice(body, key, sabaku ? 2.5f : 1.2f, false, 2, true)) { st.last = Time.time; st.count++;
                Combat.Trace?.Invoke("COFFIN_VOICE " + (sabaku ? "CoffinSabaku (v_spl 144 trimmed: Sand Coffin!)" : "Coffin (2gar_pl 21: You can't escape!)") + " n=" + st.count + " kid=" + kid + " t=" + Time.time.ToString("0.00")); }
        }
        void Decide()
        {
            Ray aim = GetAimRay();
            Vector3 o = characterBody.corePosition;
            // The allowed lateral offset grows with distance along the ray: ConePad plus half the
            // body's bestFitRadius plus t times tan 8°. Example: t=20 and radius 1 give 1.3 + 0.5
            // + 2.81 ≈ 4.61.
            float tanC = Mathf.Tan(ConeDeg * Mathf.Deg2Rad);
            // bound is a body sitting almost on the ray. best is the free body with the smallest
            // angle off the ray.
            CharacterBody best = null, bound = null;
            float boundScore = float.MaxValue, bestKey = float.MaxValue;
            bool boundMine = false;
            foreach (CharacterBody cb in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(cb, characterBody)) continue;
                Vector3 p = cb.corePosition;
                Vector3 d = p - aim.origin;
                float t = Vector3.Dot(d, aim.direction);
                // Drops bodies behind the aim origin or less than one unit ahead of it along the
                // ray.
                if (t < 1f) continue;
                // Range is measured from the caster's core position, not from the aim origin.
                if ((p - o).magnitude > Range) continue;
                float lat = (d - aim.direction * t).magnitude;
                if (lat > ConePad + cb.bestFitRadius * 0.5f + t * tanC) continue;
                // Visible from either the aim origin or the caster's body.
                if (!Combat.Visible(aim.origin, p) && !Combat.Visible(o, p)) continue;
                // A body in another caster's coffin is neither mine nor free.
                bool mine = CoffinActor.IsCoffined(cb.gameObject, gameObject);
                // Free means no holding coffin contains the body and Sanded.Has is true for it.
                bool free = !CoffinActor.IsCoffined(cb.gameObject) && Sanded.Has(cb);
                if (mine || free)
                {
                    // A tight inner radius of at least 0.6, used to test whether the ray passes
                    // through the body itself.
                    float orb = Mathf.Max(0.6f, cb.bestFitRadius * 0.7f);
                    if (lat <= orb)
                    {
                        // Offset is normalized by the inner radius, and free bodies get a 0.05
                        // edge. Example: with orb 1, a coffined body at lat 0.5 scores 0.5 and a
                        // free one at lat 0.53 scores 0.48, so the free body wins and the mode
                        // becomes coffin.
                        float k = lat / orb - (free ? 0.05f : 0f);
                        if (k < boundScore) { boundScore = k; bound = cb; boundMine = mine; }
                    }
                    // lat/t approximates the tangent of the angle off the ray, so among free
                    // bodies the one closest in angle wins, not the nearest.
                    if (free) { float key = lat / t; if (key < bestKey) { bestKey = key; best = cb; } }
                }
            }
            // A bound hit takes priority over best. A bound body in the caster's own coffin means
            // Burial, and a free bound body means a new coffin.
            if (bound)
            {
                mode = boundMine ? MODE_BURIAL : MODE_COFFIN;
                victim = bound.gameObject;
                return;
            }
            if (best) { mode = MODE_COFFIN; victim = best.gameObject; return; }
            // Nothing to coffin: any coffin still out lets Gaara bury it.
            if (CoffinActor.CountFor(gameObject) > 0) { mode = MODE_BURIAL; victim = null; return; }
            // No target and no holding coffin: the cast does nothing and ends after 0.05 s.
            mode = MODE_NONE; victim = null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, once the mode's duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            CharVisual cv = CharVisual.Find(characterBody);
            // Ends the action started in OnEnter, whether or not it was played.
            if (cv && act != null) cv.EndAction(act);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
        /// <summary>
        /// Writes mode and then victim. OnDeserialize reads them back in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(mode); w.Write(victim); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); mode = r.ReadByte(); victim = r.ReadGameObject(); }
    }
    // Victim state while the coffin holds: returns to main once the coffin no longer binds it, or after a timeout.
    public sealed class CoffinHeld : EntityStates.EntityState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // After 0.1 s, the state returns to main as soon as no active coffin binds this
            // object. Bound turns false after a crush or a release.
            if (isAuthority && fixedAge > 0.1f && !CoffinActor.IsBound(gameObject)) { outer.SetNextStateToMain(); return; }
            // Backstop: leaves after CoffinDuration plus 5 s even if a coffin still reports it
            // bound.
            if (fixedAge > Tuning.CoffinDuration.Value + 5f && isAuthority) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Death priority means only death-level interrupts can replace this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }

    // Sand coffin: a block of sand holds one victim for CoffinDuration. A light enemy is put into CoffinHeld and pinned
    // at the point it was caught, lifted if grounded. A heavy enemy is slowed every half second instead.
    public sealed class CoffinActor : NetworkBehaviour
    {
        /// <summary>
        /// Kept up to date by OnEnable and OnDisable, and read by every static query below.
        /// </summary>
        public static readonly List<CoffinActor> Active = new List<CoffinActor>();
        public const float Contract = 0.45f;       // seconds between Burial pressed and the sand closing
        public static GameObject Prefab;
        /// <summary>
        /// Counters that Spawn, Crush and the expiry paths increment.
        /// </summary>
        public static int Spawned, Crushed, Expired, BurstFrame = -1, BurstCount;

        public GameObject owner;
        public GameObject victim;
        public float startTime;
        public float crushAt = -1f; // -1 holding, -2 released, >=0 the crush moment (Burial)
        /// <summary>
        /// A positive value means teardown is scheduled. FixedUpdate then only lowers the victim
        /// and destroys the object.
        /// </summary>
        float doneAt = -1f;
        public float life;
        public bool heavy;
        /// <summary>
        /// Lift height in world units. It is zero for heavy or airborne victims.
        /// </summary>
        public float lift;
        public static float ExpireLower = 0.4f;
        public static float LiftStart = 0.3f;
        public static float LiftDur = 0.5f;
        /// <summary>
        /// The victim's transform position at capture, used as the base for pinning.
        /// </summary>
        Vector3 hold;
        bool crushed;
        float nextTick, nextStun;
        CharacterBody ownerBody, victimBody;
        // Vertical lift: eases up over LiftDur after LiftStart, then eases back down over ExpireLower once life ends.
        // Zero when heavy or airborne.
        public float LiftAt(float age)
        {
            if (lift <= 0f) return 0f;
            float t = Mathf.Clamp01((age - LiftStart) / LiftDur), d = Mathf.Clamp01((age - life) / ExpireLower);
            // Smoothstep up multiplied by one minus smoothstep down. Example: lift 4 at age 0.55
            // gives t=0.5 and 2 units; from age 0.8 it holds 4 until life, and it is 0 after
            // life+0.4.
            return lift * t * t * (3f - 2f * t) * (1f - d * d * (3f - 2f * d));
        }
        /// <summary>
        /// startTime and crushAt are compared against this clock: run fixed time during a run,
        /// otherwise Unity's fixedTime.
        /// </summary>
        static float Now { get { return Run.instance ? Run.instance.fixedTime : Time.fixedTime; } }
        public float Age { get { return Now - startTime; } }

        public static void Build()
        {
            GameObject go = new GameObject("GaaraSandCoffin");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<CoffinActor>();
            // The networked clone becomes Prefab and the temporary source object is destroyed.
            Prefab = PrefabAPI.InstantiateClone(go, "GaaraSandCoffin", true);
            UnityEngine.Object.DestroyImmediate(go);
            Plugin.NetworkPrefabs.Add(Prefab);
        }
        /// <summary>
        /// True only while crushAt is -1, meaning no Burial is scheduled and the coffin is not
        /// released.
        /// </summary>
        public bool Holding { get { return crushAt < 0f && crushAt > -1.5f; } }
        /// <summary>
        /// Unlike Holding, this stays true during the Contract window after Burial, until the crush
        /// happens.
        /// </summary>
        public bool Bound { get { return !crushed && crushAt > -1.5f; } }
        public static bool IsBound(GameObject v) { foreach (CoffinActor a in Active) if (a && a.victim == v && a.Bound) return true; return false; }
        /// <summary>
        /// A null owner matches coffins of any owner.
        /// </summary>
        public static bool IsCoffined(GameObject v, GameObject owner = null)
        {
            foreach (CoffinActor a in Active) if (a && a.victim == v && a.Holding && (!owner || a.owner == owner)) return true;
            return false;
        }
        public static int CountFor(GameObject owner)
        {
            int n = 0;
            foreach (CoffinActor a in Active) if (a && a.owner == owner && a.Holding) n++;
            return n;
        }
        public static bool IsHeavy(CharacterBody b) { return b && (b.isBoss || b.isChampion || Combat.IsHeavy(b) || b.hullClassification == HullClassification.BeetleQueen); }

        public static void Spawn(CharacterBody owner, CharacterBody victim)
        {
            // Server only, and at most one holding coffin per victim.
            if (!NetworkServer.active || !owner || !victim || IsCoffined(victim.gameObject)) return;
            bool heavy = IsHeavy(victim);
            // Placed at the victim's feet.
            GameObject g = UnityEngine.Object.Instantiate(Prefab, victim.footPosition, UnityEngine.Quaternion.identity);
            CoffinActor a = g.GetComponent<CoffinActor>();
            a.owner = owner.gameObject;
            a.victim = victim.gameObject;
            a.startTime = Now;
            a.life = Tuning.CoffinDuration.Value;
            a.heavy = heavy;
            a.hold = victim.transform.position;
            a.ownerBody = owner;
            a.victimBody = victim;
            bool grounded = victim.characterMotor && victim.characterMotor.isGrounded;
            // Lift height scales with the victim's height.
            float extent = victim.bestFitRadius * 2f;
            HurtBoxGroup hg = victim.hurtBoxGroup;
            if (hg)
            {
                Bounds b = default(Bounds); bool any = false;
                foreach (HurtBox h in hg.hurtBoxes) if (h && h.collider)
                {
                    if (!any) { b = h.collider.bounds; any = true; } else b.Encapsulate(h.collider.bounds);
                }
                if (any) extent = b.size.y; // Actual silhouette height.
            }
            // Example: extent 2 gives 1.5·2 + 1.7 = 4.7, which is inside [3.2, 8.5]. Extent 0.5
            // gives 2.45, which is clamped to 3.2.
            a.lift = (!heavy && grounded) ? Mathf.Clamp(1.5f * extent + 1.7f, 3.2f, 8.5f) : 0f;
            // Fields are set before NetworkServer.Spawn so the initial serialization carries them.
            // hold and the body references are not serialized and stay server-side.
            NetworkServer.Spawn(g);
            Spawned++;
            Combat.Trace?.Invoke("COFFIN spawn victim=" + victim.name + " heavy=" + heavy + " lift=" + a.lift.ToString("0.00") + " life=" + a.life.ToString("0") + " dist=" + Vector3.Distance(owner.corePosition, victim.corePosition).ToString("0.0") + " dy=" + (victim.corePosition.y - owner.corePosition.y).ToString("0.0") + " active=" + CountFor(owner.gameObject));
        }

        // Burial: every sand of this owner still holding a victim closes together after Contract seconds.
        public static void Bury(CharacterBody owner)
        {
            if (!NetworkServer.active || !owner) return;
            // One shared time, so all of the owner's coffins close together Contract seconds from
            // now.
            float at = Now + Contract;
            int n = 0;
            foreach (CoffinActor a in Active.ToArray()) if (a && a.owner == owner.gameObject && a.Holding)
                { a.crushAt = at; a.SetDirtyBit(1); n++; a.EndStun(); }
            Combat.Trace?.Invoke("BURIAL coffins=" + n + " crushAt=" + at.ToString("0.000"));
        }
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }
        void Start()
        {
            // Runs on every peer. Clients resolve the body references from the replicated
            // GameObjects.
            gameObject.AddComponent<CoffinLook>().actor = this;
            if (!victimBody && victim) victimBody = victim.GetComponent<CharacterBody>();
            if (!ownerBody && owner) ownerBody = owner.GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            // All holding, damage and teardown logic runs on the server.
            if (!NetworkServer.active) return;
            if (doneAt > 0f)
            {
                // Keeps lowering until age reaches life + ExpireLower, with a small 0.02 slack,
                // then destroys the object at doneAt.
                if (lowering && Age < life + ExpireLower + 0.02f) Lower();
                if (Now >= doneAt) NetworkServer.Destroy(gameObject);
                return;
            }
            bool victimAlive = victimBody && victimBody.healthComponent && victimBody.healthComponent.alive;
            // If the owner is gone or the victim died before a crush, the coffin is released:
            // crushAt becomes -2 unless a crush was already scheduled, and teardown follows after
            // 0.25 s.
            if (!owner || (!victimAlive && !crushed)) { doneAt = Now + 0.25f; crushAt = crushAt < 0f ? -2f : crushAt; SetDirtyBit(1); Expired++; return; }
            // Crushes once, at the scheduled Burial time.
            if (crushAt >= 0f && Now >= crushAt && !crushed) { Crush(); return; }
            // Only a coffin that is still holding can expire. A coffin with Burial scheduled waits
            // for its crush instead.
            if (Holding && Age >= life)
            {
                // With the default ExpireLower of 0.4, teardown comes after 0.5 s, which leaves
                // time for the descent.
                doneAt = Now + Mathf.Max(0.5f, ExpireLower + 0.1f);
                crushAt = -2f; lowering = lift > 0f && !heavy;
                SetDirtyBit(1); Expired++;
                Combat.Trace?.Invoke("COFFIN expired victim=" + (victim ? victim.name : "-") + " age=" + Age.ToString("0.00") + " lowering=" + lowering);
                if (lowering) Lower();
                return;
            }
            HoldVictim();
            // nextTick starts at zero, so the first tick lands just after age 0.4 and later ticks
            // come one second apart.
            if (Now >= nextTick && Age > 0.4f)
            {
                nextTick = Now + 1f;
                Combat.Source = "C.CoffinHold";
                Combat.Deal(ownerBody, victimBody.mainHurtBox, victimBody.corePosition, Tuning.CoffinTick.Value,
                    0.2f, false, Vector3.zero, DamageType.Generic, gameObject, DamageColorIndex.Default, DamageSource.Special);
            }
        }

        void HoldVictim()
        {
            CharacterBody b = victimBody;
            if (!b) return;
            // A heavy body stays in its own locomotion and is only slowed.
            if (heavy) { if (Now >= nextStun) { nextStun = Now + 0.5f; b.AddTimedBuff(RoR2Content.Buffs.Slow80, 0.7f); } return; }
            // Every 0.25 s, forces CoffinHeld again if the target state machine has left it, and
            // idles the other listed machines. This requires canBeStunned.
            if (Now >= nextStun)
            {
                nextStun = Now + 0.25f;
                SetStateOnHurt s = b.GetComponent<SetStateOnHurt>();
                if (s && s.canBeStunned && s.targetStateMachine && !(s.targetStateMachine.state is CoffinHeld))
                {
                    s.targetStateMachine.SetInterruptState(new CoffinHeld(), InterruptPriority.Death);
                    if (s.idleStateMachine != null) foreach (EntityStateMachine m in s.idleStateMachine) if (m) m.SetNextState(new EntityStates.Idle());
                }
            }
            // The target point is the capture position raised by the current lift.
            Vector3 dest = hold + Vector3.up * LiftAt(Age);
            if (b.characterMotor)
            {
                // Unground the motor while lifted so it doesn't snap back to the ground.
                if (lift > 0f && Age > LiftStart - 0.05f && b.characterMotor.Motor) b.characterMotor.Motor.ForceUnground(0.1f);
                b.characterMotor.velocity = Vector3.zero;
                // Adds exactly the offset needed to reach the target point this step, with
                // velocity cleared so nothing drifts.
                b.characterMotor.rootMotion += dest - b.transform.position;
            }
            else if (b.rigidbody) { b.rigidbody.velocity = Vector3.zero; b.rigidbody.position = dest; }
        }
        // Lifted victims descend to the original height before the sand is removed.
        bool lowering;
        void Lower()
        {
            CharacterBody b = victimBody;
            // Stops lowering if the victim died.
            if (!b || !b.healthComponent || !b.healthComponent.alive) { lowering = false; return; }
            Vector3 dest = hold + Vector3.up * LiftAt(Age);
            if (b.characterMotor) { b.characterMotor.velocity = Vector3.zero; b.characterMotor.rootMotion += dest - b.transform.position; }
            else if (b.rigidbody) { b.rigidbody.velocity = Vector3.zero; b.rigidbody.position = dest; }
            // Finishes once age passes life + ExpireLower, where LiftAt has returned to zero.
            if (Age >= life + ExpireLower) { lowering = false; Combat.Trace?.Invoke("COFFIN released victim=" + b.name + " y=" + (b.transform.position.y - hold.y).ToString("0.00")); }
        }
        void EndStun()
        {
            SetStateOnHurt s = victimBody ? victimBody.GetComponent<SetStateOnHurt>() : null;
            // Ends only a StunState. A victim in CoffinHeld stays there until IsBound turns false.
            if (s && s.targetStateMachine && s.targetStateMachine.state is EntityStates.StunState) s.targetStateMachine.SetNextStateToMain();
        }
        void Crush()
        {
            crushed = true;
            Crushed++;
            // Teardown comes 0.9 s after the crush.
            doneAt = Now + 0.9f;
            SetDirtyBit(1);
            Combat.Trace?.Invoke("BURIAL_CRUSH_SERVER victim=" + (victim ? victim.name : "-") + " frame=" + Time.frameCount + " fixedTime=" + Now.ToString("0.000"));
            if (!ownerBody || !victimBody) return;
            bool crit = ownerBody.RollCrit();
            Combat.Source = "C.Burial";
            Vector3 at = victimBody.corePosition;
            // Heavy victims take Generic damage, and others take Stun1s.
            Combat.Deal(ownerBody, victimBody.mainHurtBox, at, Tuning.BurialDamage.Value, 1f, crit, Vector3.zero, heavy ? DamageType.Generic : DamageType.Stun1s, gameObject, DamageColorIndex.Default, DamageSource.Special);
            // The set starts with the victim, who has already taken the direct hit above.
            var hit = new HashSet<HealthComponent> { victimBody.healthComponent };
            // Blast radius is at least 3, or bestFitRadius + 2.5 for larger bodies.
            Combat.Blast(ownerBody, at, Mathf.Max(3f, victimBody.bestFitRadius + 2.5f), Tuning.BurialBlast.Value, 0.5f, 150f, DamageType.Generic, hit, gameObject, 0.4f, DamageSource.Special);
        }

        /// <summary>
        /// Writes the full state every time, regardless of dirty bits. OnDeserialize must read the
        /// fields in this exact order.
        /// </summary>
        public override bool OnSerialize(NetworkWriter w, bool initial) { w.Write(owner); w.Write(victim); w.Write(startTime); w.Write(crushAt); w.Write(life); w.Write(heavy); w.Write(lift); return true; }
        public override void OnDeserialize(NetworkReader r, bool initial) { owner = r.ReadGameObject(); victim = r.ReadGameObject(); startTime = r.ReadSingle(); crushAt = r.ReadSingle(); life = r.ReadSingle(); heavy = r.ReadBoolean(); lift = r.ReadSingle(); }
    }
}
