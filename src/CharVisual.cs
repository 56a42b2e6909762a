/*
 * Replaces a character model's stock renderers with up to three instantiated rig families under
 * one pivot, builds skin definitions that switch between those rigs and their costume nodes, and
 * drives the active rig's legacy Animation component. Build sets everything up. Start and each
 * LateUpdate call FollowSkin, which maps the ModelSkinController's index to a skin and calls
 * SelectFamily to swap rigs and rebuild the bone arrays. In a run, LateUpdate first moves and
 * turns the pivot for facing, wall running and flight lean. It then picks a clip: an ActionPlay
 * first, otherwise wall, flight, jump and fall through AirStep, or run and idle. ApplyLean,
 * ApplyGesture and TameCape then edit bones directly on top of the played clip. Display models,
 * and models with no body, only play the lobby intro, then idle, at a fixed yaw.
 */
using System.Linq;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaaraMod
{
    /// <summary>
    /// Draws the character's rig and plays its clips: locomotion, jumps, actions and gestures.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        /// <summary>One rig root per family. 0 = kazekage/war/alt, 1 = boruto, 2 = kid.</summary>
        public Transform[] RigRoots = new Transform[3];
        /// <summary>
        /// Keyed by the bone-name suffix and cleared whenever SelectFamily swaps rigs, because
        /// entries point into the previous rig. A cached miss is stored as null, fails the
        /// truthiness check in Bone, and so is searched again on every call.
        /// </summary>
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        /// <summary>
        /// Starts at -1 so the first SelectFamily call never matches it and cannot take the early
        /// return; NonSerialized keeps Unity from serializing the value.
        /// </summary>
        [NonSerialized]
        public int Family = -1;
        /// <summary>
        /// Bone prepends this to every suffix. Build's face-light lookup spells out the full head
        /// name by hand, so changing this string means changing that literal too.
        /// </summary>
        public const string Prefix = "gar00t0 ";
        /// <summary>
        /// Set by the first non-display Build and reused by later display builds, so the lobby
        /// model and the run body share the same SkinDef list and index order.
        /// </summary>
        public static SkinDef[] SharedSkins;
        /// <summary>
        /// Stays -1 until FollowSkin first runs; since a chosen skin is never negative, that first
        /// call cannot take FollowSkin's early return.
        /// </summary>
        int shownSkin = -1;

        /// <summary>Costume ids, tokens, icons, models and rig families, by skin index.</summary>
        public static readonly string[] SkinIds = { "GaaraSkinKazekage", "GaaraSkinWar", "GaaraSkinBoruto", "GaaraSkinKid", "GaaraSkinAlt" };
        /// <summary>
        /// These arrays run parallel to SkinIds and are indexed by skin index, so all of them must
        /// keep the same length. For example, skin 2 uses model "G7" and rig family 1.
        /// </summary>
        public static readonly string[] SkinTokens = { "GAARA_SKIN_KAZEKAGE", "GAARA_SKIN_WAR", "GAARA_SKIN_BORUTO", "GAARA_SKIN_KID", "GAARA_SKIN_ALT" };
        public static readonly string[] SkinIcons = { "skin_kazekage", "skin_war", "skin_boruto", "skin_kid", "skin_alt" };
        public static readonly string[] SkinModel = { "G2", "G2_3gar", "G7", "G1", "G2_ogar" };
        /// <summary>
        /// Each value indexes RigRoots and Rigs.Families, so it must lie between 0 and 2.
        /// </summary>
        public static readonly int[] SkinFamily = { 0, 0, 1, 2, 0 };
        /// <summary>Skins offered, in menu order.</summary>
        public static readonly int[] SelectableSkins = { 0, 1, 3, 2 };

        /// <summary>Skins whose costume and rig are both present, in menu order.</summary>
        public static int[] SkinOrder
        {
            get
            {
                // Recomputed on every read. If the family-2 rig is absent, skin 3 drops out and
                // the result is {0, 1, 2}. The ModelSkinController's index is a position in this
                // array, not a skin index, and skin 4 is never offered.
                return SelectableSkins.Where(s => Media.HasModel(SkinModel[s]) && Media.HasModel(Rigs.Families[SkinFamily[s]])).ToArray();
            }
        }
        /// <summary>
        /// Bounds-checked: a negative or too-large skin gives false instead of throwing.
        /// </summary>
        public static bool IsKid(int skin) { return skin >= 0 && skin < SkinFamily.Length && SkinFamily[skin] == 2; }
        /// <summary>The skin actually shown on this body.</summary>
        public int ShownSkin { get { return shownSkin >= 0 ? shownSkin : 0; } }

        /// <summary>
        /// Shows one costume's rig family and skin node and hides the rest.
        /// </summary>
        static RoR2.SkinDef.GameObjectActivation[] SkinActivations(CharVisual v, int s)
        {
            var list = new List<RoR2.SkinDef.GameObjectActivation>();
            for (int f = 0; f < 3; f++)
            {
                var root = v.RigRoots[f];
                if (!root) continue;
                // Only the root of the skin's own family is activated; every other existing root
                // is deactivated, and missing roots are skipped.
                list.Add(new RoR2.SkinDef.GameObjectActivation { gameObject = root.gameObject, shouldActivate = f == SkinFamily[s] });
                for (int i = 0; i < SkinIds.Length; i++)
                {
                    // Transform.Find with a plain name searches direct children only; costume
                    // nodes absent from a rig add no entry.
                    var sk = root.Find("Skin" + i);
                    if (sk) list.Add(new RoR2.SkinDef.GameObjectActivation { gameObject = sk.gameObject, shouldActivate = i == s });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reruns every LateUpdate. A missing controller, a negative index, or an index past the
        /// end of SkinOrder all fall back to skin 0. Example: with the full order {0, 1, 3, 2},
        /// controller index 2 gives skin 3, which is family 2.
        /// </summary>
        void FollowSkin()
        {
            var skins = GetComponent<RoR2.ModelSkinController>();
            int idx = skins ? skins.currentSkinIndex : 0;
            if (idx < 0) idx = 0;
            var order = SkinOrder;
            int s = idx >= 0 && idx < order.Length ? order[idx] : 0;
            // The Rig check forces the work to be redone when no rig is selected yet, even when
            // the skin index has not changed.
            if (s == shownSkin && Rig) return;
            shownSkin = s;
            for (int f = 0; f < 3; f++)
            {
                var root = RigRoots[f];
                if (!root) continue;
                for (int i = 0; i < SkinIds.Length; i++)
                {
                    var sk = root.Find("Skin" + i);
                    // SetActive is called only on a real change, so an unchanged costume node is
                    // left alone each frame.
                    if (sk && sk.gameObject.activeSelf != (i == s)) sk.gameObject.SetActive(i == s);
                }
            }
            SelectFamily(SkinFamily[s]);
            if (Plugin.Log != null) Plugin.Log.LogInfo("GAARA_SKIN show index=" + idx + " skin=" + SkinIds[s]
                + " rig=" + Rigs.Families[SkinFamily[s]] + " display=" + isDisplay);
        }

        void SelectFamily(int f)
        {
            // Requires RigRoots[f] to exist, because its Animation and transforms are read
            // straight away. Returns early only when the family is unchanged and the per-rig
            // arrays are already built.
            if (f == Family && Rig && bones != null && upper != null) return;
            Family = f;
            for (int i = 0; i < 3; i++)
                if (RigRoots[i] && RigRoots[i].gameObject.activeSelf != (i == f)) RigRoots[i].gameObject.SetActive(i == f);
            Rig = RigRoots[f];
            Anim = Rig.GetComponent<Animation>();
            // Includes inactive children and the rig root itself. Every per-bone array (upper,
            // legs, cachePos, cacheRot, capeIdx, snapPos) is indexed like this one, so they must
            // be rebuilt together whenever this array changes.
            bones = Rig.GetComponentsInChildren<Transform>(true);
            // Cleared before the lookups below so they resolve to bones in the new rig.
            boneCache.Clear();
            var spine = Bone("spine");
            Transform tl = Bone("l thigh"), tr = Bone("r thigh");
            // IsChildOf is true for the transform itself, so the spine and each thigh are included
            // in their own masks.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            legs = bones.Select(t => (tl && t.IsChildOf(tl)) || (tr && t.IsChildOf(tr))).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            // The previous rig was hidden, so whatever was playing on it is gone with
            // it. Forget it here so the next frame restarts a clip instead of
            // assuming the new rig is still animating.
            current = null;
            Action = null;
            air = AirSt.None;
            // Rebinds the ChildLocator names to the new rig's bones, because the old bindings
            // point at a rig that is now hidden.
            RemapChildLocator(gameObject);
            // Runs after bones and Anim are set, since it reads both.
            CacheCapeIdle();
            // Without a body, as in the lobby or during Build before Start, the intro plays when
            // the rig has that clip; otherwise the idle loop plays.
            if (isDisplay || !body)
            {
                if (Anim[LobbyIntro]) LobbyPose(LobbyIntro);
                else PlayLoop(LobbyIdle, 1f);
            }
            else PlayLoop("nut0", 1f);
        }

        /// <summary>Find a live visual on a body; null when it has none yet.</summary>
        public static CharVisual Find(CharacterBody b)
        {
            // Unity's overloaded truthiness treats destroyed objects as missing, so a body whose
            // model is gone also yields null.
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<CharVisual>();
        }

        /// <summary>A rig bone by the part of its name after Prefix, cached.</summary>
        public Transform Bone(string suffix)
        {
            Transform t;
            if (boneCache.TryGetValue(suffix, out t) && t) return t;
            // Fills the bone list lazily if Bone is called before SelectFamily has run; this
            // requires Rig to be set.
            if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
            var name = Prefix + suffix;
            t = null;
            // Matches the full name exactly, and the first match in hierarchy order wins.
            foreach (var b in bones) if (b.name == name) { t = b; break; }
            boneCache[suffix] = t;
            return t;
        }

        /// <summary>The gourd's rig bones.</summary>
        public Transform GourdMouth { get { return Bone("gourd_mouth"); } }
        public Transform GourdBody { get { return Bone("gourd_body"); } }

        /// <summary>
        /// Requires the family-0 rig to be present, because SelectFamily(0) and the Skin0 lookup
        /// below read it without a check.
        /// </summary>
        public static CharVisual Build(GameObject model, bool display)
        {
            // The stock model's renderers go, and its animators stop.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var a in model.GetComponentsInChildren<Animator>(true)) a.enabled = false;

            var v = model.AddComponent<CharVisual>();
            v.isDisplay = display;

            // LateUpdate moves and turns this pivot each frame, while the rigs under it keep their
            // local pose.
            var anchor = new GameObject("Gaara presentation pivot").transform;
            anchor.SetParent(model.transform, false);
            v.Presentation = anchor;
            for (int f = 0; f < 3; f++)
            {
                // A missing family leaves its RigRoots slot null, and the rest of the class checks
                // for that.
                if (!Media.HasModel(Rigs.Families[f])) continue;
                var root = Rigs.Instantiate(Rigs.Families[f], anchor);
                // Rigs start hidden; SelectFamily activates exactly one of them.
                root.SetActive(false);
                v.RigRoots[f] = root.transform;
                HullOutline.Add(root, "_kao_0", HullOutline.FaceWidth);
                HullOutline.Add(root, "_kao_1", HullOutline.FaceWidth);
            }
            // body is still null here, so this starts the lobby intro or idle; Start later finds
            // the body and switches to the run idle.
            v.SelectFamily(0);
            v.RigRoots[0].Find("Skin0")?.gameObject.SetActive(true);

            // A point light on the head keeps the face readable at character select.
            // Display model only; a run never gets a second light source.
            if (display)
                foreach (var rr in v.RigRoots)
                {
                    if (!rr) continue;
                    // Searches each rig root by its full name rather than through Bone, because
                    // Bone only looks inside the active Rig.
                    var hd = rr.GetComponentsInChildren<Transform>(true).FirstOrDefault(b => b.name == "gar00t0 head");
                    if (!hd) continue;
                    var lg = new GameObject("Gaara lobby face light");
                    lg.transform.SetParent(hd, false);
                    // Placed once in world space, 0.55 ahead of the model's forward and 0.08 up;
                    // as a child of the head it then follows the head.
                    lg.transform.position = hd.position + model.transform.forward * 0.55f + Vector3.up * 0.08f;
                    var lt = lg.AddComponent<Light>();
                    lt.type = LightType.Point;
                    lt.range = 1.3f;
                    lt.intensity = 1f;
                    lt.color = new Color(1f, 0.93f, 0.86f);
                    lt.shadows = LightShadows.None;
                }

            var cm = model.GetComponent<CharacterModel>();
            if (cm)
            {
                // Collects every renderer of every family, including inactive ones, and each
                // SkinDef gets its own copy of this list.
                var ri = anchor.GetComponentsInChildren<Renderer>(true)
                    .Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false }).ToList();
                cm.baseRendererInfos = ri.ToArray();
                SkinDef[] skins;
                // Reusing SharedSkins keeps the display's skin indices identical to the body's.
                if (display && SharedSkins != null) skins = SharedSkins;
                else
                {
                    var list = new List<SkinDef>();
                    // One SkinDef is made per SkinOrder entry, so SkinDef index equals position in
                    // SkinOrder; FollowSkin relies on this mapping.
                    foreach (var s in SkinOrder)
                    {
                        var sd = ScriptableObject.CreateInstance<SkinDef>();
                        sd.name = SkinIds[s]; sd.nameToken = SkinTokens[s]; sd.icon = Media.Icon(SkinIcons[s]);
                        sd.rootObject = model; sd.baseSkins = new SkinDef[0];
                        sd.rendererInfos = ri.ToArray();
                        sd.gameObjectActivations = SkinActivations(v, s);
                        sd.meshReplacements = new SkinDef.MeshReplacement[0];
                        sd.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                        sd.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                        // Fill skinDefParams through RoR2's own conversion when the game provides it.
                        var pt = typeof(RoR2.SkinDef).Assembly.GetType("RoR2.SkinDefParams");
                        // Found by reflection; if the type, method or field is absent,
                        // skinDefParams is simply left unset.
                        var fp = pt?.GetMethod("FromSkinDef", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        if (fp != null) typeof(RoR2.SkinDef).GetField("skinDefParams")?.SetValue(sd, fp.Invoke(null, new object[] { sd }));
                        list.Add(sd);
                    }
                    skins = list.ToArray();
                    // Only a body build stores its list, so a display built first does not become
                    // the shared set.
                    if (!display) SharedSkins = skins;
                }
                (model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>()).skins = skins;
            }
            v.RemapChildLocator(model);
            if (!display)
            {
                // Panel framing applies to the body model only: the focus point is 0.95 up, and
                // the camera sits at local (-1.1, 1.2, 3.8) with a distance limited to 2–6.
                var panel = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                var focus = new GameObject("GaaraPanelFocus").transform;
                focus.SetParent(model.transform, false); focus.localPosition = new Vector3(0, 0.95f, 0);
                var cam = new GameObject("GaaraPanelCamera").transform;
                cam.SetParent(model.transform, false); cam.localPosition = new Vector3(-1.1f, 1.2f, 3.8f);
                panel.focusPointTransform = focus; panel.cameraPositionTransform = cam;
                panel.minDistance = 2f; panel.maxDistance = 6f;
                panel.modelRotation = Quaternion.identity;
            }
            return v;
        }

        /// <summary>An item display rule set with empty groups, sized like Commando's, so no item displays show.</summary>
        public static RoR2.ItemDisplayRuleSet NoRules;
        /// <summary>
        /// Gives every CharacterModel under Plugin.Body and Plugin.Display a rule set whose groups
        /// are all empty but whose arrays match the lengths of Commando's. Any exception along the
        /// way, including from the load chain, is logged as a warning and leaves the models
        /// unchanged if it happens before they are assigned.
        /// </summary>
        public static void InstallRules()
        {
            try
            {
                var cb = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                var src = cb ? cb.GetComponent<RoR2.ModelLocator>().modelTransform.GetComponent<RoR2.CharacterModel>().itemDisplayRuleSet : null;
                if (!src) return;
                var t = typeof(RoR2.ItemDisplayRuleSet);
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                NoRules = ScriptableObject.CreateInstance<RoR2.ItemDisplayRuleSet>();
                NoRules.name = "idrsGaaraNone";
                foreach (var n in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    var f = t.GetField(n, flags);
                    // A missing field, or one whose value is not a DisplayRuleGroup array, is
                    // skipped, and that field on NoRules keeps its default.
                    if (f == null) continue;
                    if (!(f.GetValue(src) is RoR2.DisplayRuleGroup[] groups)) continue;
                    var g = new RoR2.DisplayRuleGroup[groups.Length];
                    // Each group gets its own empty rules array, so no slot is left null.
                    for (int i = 0; i < groups.Length; i++) g[i] = new RoR2.DisplayRuleGroup { rules = new RoR2.ItemDisplayRule[0] };
                    f.SetValue(NoRules, g);
                }
                foreach (var m in new[] { Plugin.Body, Plugin.Display })
                {
                    if (!m) continue;
                    foreach (var cm in m.GetComponentsInChildren<RoR2.CharacterModel>(true))
                        cm.itemDisplayRuleSet = NoRules;
                }
                Plugin.Log.LogInfo("GAARA_ITEMS no-display rule set installed");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("GAARA_ITEMS " + ex.Message); }
        }

        /// <summary>
        /// Points the ChildLocator's generic names at rig bones.
        /// </summary>
        void RemapChildLocator(GameObject model)
        {
            // Without a ChildLocator, or without any pairs, nothing is remapped.
            var cl = model.GetComponent<ChildLocator>();
            if (!cl) return;
            // Keys are ChildLocator names; values are bone suffixes passed to Bone. Several names
            // can share one bone.
            var map = new Dictionary<string, string>
            {
                { "Head", "head" }, { "Chest", "spine1" }, { "Pelvis", "pelvis" },
                { "HandR", "r hand" }, { "HandL", "l hand" },
                { "MuzzleRight", "r hand" }, { "MuzzleLeft", "l hand" },
                { "Stomach", "spine" }, { "FootR", "r foot" }, { "FootL", "l foot" },
                { "ThighR", "r thigh" }, { "ThighL", "l thigh" },
                { "UpperArmR", "r upperarm" }, { "UpperArmL", "l upperarm" },
                { "LowerArmR", "r forearm" }, { "LowerArmL", "l forearm" },
                { "CalfR", "r calf" }, { "CalfL", "l calf" },
                { "GunR", "r hand" }, { "GunL", "l hand" },
                { "Neck", "neck" }, { "Base", "trall" }, { "LeftJet", "spine1" }
            };
            var pairs = cl.transformPairs;
            if (pairs == null) return;
            for (int i = 0; i < pairs.Length; i++)
            {
                string rig;
                if (!map.TryGetValue(pairs[i].name, out rig)) continue;
                var t = Bone(rig);
                // Pairs whose name is not in the map, or whose bone is missing from this rig, keep
                // their current transform.
                if (t) pairs[i].transform = t;
            }
            // Add the mapped names missing from the stock pair list.
            var have = pairs.ToList();
            // Names missing from the list are appended only when the bone exists. On a later
            // family swap they are already present, so the loop above rebinds them.
            foreach (var kv in map)
                if (!have.Any(p => p.name == kv.Key))
                {
                    var t = Bone(kv.Value);
                    if (t) have.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
                }
            cl.transformPairs = have.ToArray();
        }

        /// <summary>
        /// body is taken from the CharacterModel, so a model without one keeps body null and stays
        /// on the lobby path.
        /// </summary>
        void Start()
        {
            var cm = GetComponent<CharacterModel>();
            body = cm ? cm.body : null;
            FollowSkin();
            // Forces the start clip even when FollowSkin has just started it through SelectFamily,
            // so PlayLoop's check on current decides whether anything changes.
            if (isDisplay)
            {
                if (Anim[LobbyIntro]) LobbyPose(LobbyIntro);
                else PlayLoop(LobbyIdle, 1f);
            }
            else PlayLoop("nut0", 1f);
        }

        /// <summary>Lobby clips: the intro pose, then the idle loop.</summary>
        public static string LobbyIntro = "charsel11", LobbyIdle = "nut0";
        /// <summary>
        /// Degrees of yaw applied to the pivot on each display frame.
        /// </summary>
        public static float LobbyYaw = -20f;
        /// <summary>
        /// Run clip speed is flat speed divided by RunRef, clamped to RunMin–RunMax. At 12.75 the
        /// speed is 1.5; at 3 it is about 0.35, clamped to 0.65.
        /// </summary>
        public static float RunRef = 8.5f, RunMin = 0.65f, RunMax = 1.8f;
        // -- Jump clips ----------------------------------------------------
        // jmp0 serves the jump: frames UpStartF-UpEndF play as the takeoff, and
        // a copy held at HoldF is the crest and fall pose.
        const string HoldClip = "jmp0_hold";
        /// <summary>
        /// Frame numbers assume 30 fps, so a frame's time is frame / 30; HoldF 15 is 0.5 s.
        /// </summary>
        public static float UpStartF = 1f, UpEndF = 9f, HoldF = 15f;
        /// <summary>
        /// Takeoff plays frames 1–9 in this time: speed = (8 / 30) / 0.38 ≈ 0.70.
        /// </summary>
        public static float UpTime = 0.38f;
        /// <summary>
        /// Cross-fade seconds into the hold pose: from a rising jump, or from walking off a ledge.
        /// </summary>
        public static float CrestBlend = 0.4f, WalkOffBlend = 0.18f;
        /// <summary>
        /// A takeoff needs vertical speed above CrestVy + 1 (4), and the switch to the hold needs
        /// speed below CrestVy (3), so a speed between 3 and 4 starts neither.
        /// </summary>
        public static float CrestVy = 3f;

        /// <summary>
        /// None means no jump pose has been chosen, Up is the takeoff playing on jmp0, and Crest is
        /// the frozen hold copy used for the crest and the fall.
        /// </summary>
        enum AirSt { None, Up, Crest }
        AirSt air;
        /// <summary>
        /// Starts true, so spawning in the air counts as leaving the ground on the first frame.
        /// </summary>
        bool groundedBefore = true;

        /// <summary>The current airborne phase as text.</summary>
        public string AirPhase { get { return air.ToString(); } }
        /// <summary>
        /// The lowest vertical speed reached while airborne; it resets to 0 on any grounded frame.
        /// </summary>
        float airMin = 0;
        /// <summary>
        /// The landing clip plays only when that lowest speed fell below this, for example -8.
        /// </summary>
        public static float HardLandVy = -6f;
        const string LandClip = "lan0";
        /// <summary>Grounded as the remote motion reports it, or as the character motor does
        /// when there is none.</summary>
        public bool Grounded
        {
            get
            {
                // Without remote motion, the motor decides; without a body, the result is false.
                if (!body || !Motion) return body && body.characterMotor && body.characterMotor.isGrounded;
                return Motion.Grounded;
            }
        }
        float landUntil = 0;
        /// <summary>
        /// A rise in vertical speed of more than 3 between two airborne frames restarts the takeoff
        /// from its start.
        /// </summary>
        float prevVy = 0;
        /// <summary>How many times the fall pose started.</summary>
        public int FallEntries;

        /// <summary>
        /// Returns true when it has chosen the pose (any airborne frame, or a running landing
        /// hitch); false lets LateUpdate choose run or idle. Without a jmp0 clip it always returns
        /// false and no landing clip plays.
        /// </summary>
        bool AirStep(bool ground, Vector3 vel, float flat)
        {
            float vy = vel.y;
            bool landed = ground && !groundedBefore, left = !ground && groundedBefore;
            groundedBefore = ground;
            var jump = Anim["jmp0"];
            if (!jump) return false;
            // The hold is a separate copy of jmp0, so it can stay frozen at HoldF while jmp0 runs
            // its own state; the copy is made once.
            if (!Anim[HoldClip]) Anim.AddClip(jump.clip, HoldClip);

            if (!ground)
            {
                airMin = Mathf.Min(airMin, vy);
                // If another clip has taken over, for example after an action ended, the phase
                // drops to None so it is chosen again below.
                if (air == AirSt.Up && current != "jmp0") air = AirSt.None;
                if (air == AirSt.Crest && current != HoldClip) air = AirSt.None;
                // Example: vy 5 on the frame of leaving the ground starts the takeoff from frame
                // 1.
                if (vy > CrestVy + 1f && (left || vy - prevVy > 3f)) StartUp(jump, 0f);
                else if (air == AirSt.None)
                {
                    // Already airborne and rising with no takeoff running: start 0.12 s into the
                    // takeoff rather than at its first frame.
                    if (vy > CrestVy + 1f) StartUp(jump, 0.12f);
                    else
                    {
                        // Freeze what is playing, then hold the fall pose.
                        foreach (AnimationState s in Anim) if (s.enabled) s.speed = 0f;
                        StartHold(WalkOffBlend);
                    }
                }
                else if (air == AirSt.Up)
                {
                    // Holds at frame 9 (0.3 s) until vertical speed drops below CrestVy.
                    if (jump.time >= UpEndF / 30f) jump.speed = 0f;
                    if (vy < CrestVy) { jump.speed = 0f; StartHold(CrestBlend); }
                }
                prevVy = vy;
                return true;
            }
            prevVy = vy;
            // A hard landing from a jump plays the landing clip for a short hitch.
            if (landed && air != AirSt.None && airMin < HardLandVy && Anim[LandClip])
            {
                var ls = Anim[LandClip];
                ls.wrapMode = WrapMode.ClampForever; ls.speed = 1f;
                Anim.CrossFade(LandClip, 0.08f);
                ls.time = 0;
                current = LandClip;
                // A moving touchdown gets a shorter hitch.
                landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
            }
            if (landed || ground) { air = AirSt.None; airMin = 0; }
            if (Time.time < landUntil && current == LandClip)
            {
                // Running on, the landing hitch is cut short.
                if (flat > 1.5f && landUntil - Time.time > 0.1f) landUntil = Time.time + 0.1f;
                return true;
            }
            return false;
        }

        void StartUp(AnimationState js, float t)
        {
            js.wrapMode = WrapMode.ClampForever;
            // Maps the 8-frame span onto UpTime; with the defaults the speed is about 0.70.
            js.speed = (UpEndF - UpStartF) / 30f / UpTime;
            Anim.CrossFade(js.name, 0.08f);
            // Time is set after CrossFade so the state starts at the chosen frame plus offset t,
            // given in seconds.
            js.time = UpStartF / 30f + t; current = js.name; air = AirSt.Up;
        }
        void StartHold(float blend)
        {
            var h = Anim[HoldClip];
            // Speed 0 freezes the copy at HoldF, and each entry is counted in FallEntries.
            h.wrapMode = WrapMode.ClampForever; h.speed = 0;
            h.time = HoldF / 30f;
            Anim.CrossFade(HoldClip, blend);
            current = HoldClip; air = AirSt.Crest; FallEntries++;
        }

        void PlayLoop(string clip, float speed)
        {
            // A missing clip is ignored. Speed is updated on every call, but a cross-fade happens
            // only when the clip changes, so a null current always triggers one.
            var st = Anim[clip];
            if (!st) return;
            st.speed = speed;
            if (current != clip)
            {
                Anim.CrossFade(clip, clip == "nut0" ? 0.2f : 0.12f);
                current = clip;
            }
        }

        // -- Actions -------------------------------------------------------
        public ActionPlay Action;

        /// <summary>
        /// A missing clip logs a warning and leaves the previous Action in place. Speed maps the
        /// frame span onto the duration: startF 10, endF 40, duration 0.5 gives 30 / 30 / 0.5 = 2.
        /// The Max guard caps the speed for a zero duration.
        /// </summary>
        public void PlayAction(ActionPlay a)
        {
            var st = Anim[a.clip];
            if (!st) { Plugin.Log.LogWarning("GAARA_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            st.wrapMode = WrapMode.ClampForever;
            st.time = a.startF / 30f;
            st.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            Anim.CrossFade(a.clip, 0.08f);
            current = a.clip;
            // Sets the start time again after the cross-fade so the state begins at startF.
            Anim[a.clip].time = a.startF / 30f;
        }

        public void EndAction(ActionPlay a)
        {
            // An end call for an action that has already been replaced does nothing. Clearing
            // current makes the next PlayLoop cross-fade back in.
            if (ReferenceEquals(Action, a))
            {
                Action = null;
                current = null;
            }
        }

        // -- Gestures ------------------------------------------------------
        public Gesture Gest;
        /// <summary>
        /// A snapshot of local poses taken when one gesture replaces another, indexed like bones.
        /// </summary>
        Vector3[] snapPos;
        Quaternion[] snapRot;
        /// <summary>
        /// snapLen starts at 0, which makes the snap fraction 1, so no snapshot blend runs until a
        /// replacement occurs.
        /// </summary>
        float snapFrom = -9f, snapLen;

        /// <summary>
        /// The snapshot is taken only when the previous gesture was applied last frame. The new
        /// gesture's fadeIn is then zeroed, and the passed object is modified.
        /// </summary>
        public void PlayGesture(Gesture g, float crossFade = 0.1f)
        {
            // Replacing a gesture eases out of the current pose instead of fading in from the base.
            if (Gest != null && gestApplied && bones != null)
            {
                if (snapPos == null || snapPos.Length != bones.Length)
                {
                    snapPos = new Vector3[bones.Length];
                    snapRot = new Quaternion[bones.Length];
                }
                for (int i = 0; i < bones.Length; i++) { snapPos[i] = bones[i].localPosition; snapRot[i] = bones[i].localRotation; }
                snapFrom = Time.time;
                snapLen = crossFade;
                g.fadeIn = 0f;
            }
            g.started = Time.time;
            Gest = g;
        }

        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            if (ReferenceEquals(Gest, g))
            {
                // Example: age 0.3, duration 1.0, fade 0.12 gives a duration of 0.42. A gesture
                // that is no longer current is left alone.
                g.duration = Mathf.Min(g.duration, g.Age + fade);
                g.fadeOut = fade;
            }
        }

        public void LobbyPose(string clip)
        {
            var st = Anim[clip];
            if (!st) return;
            st.wrapMode = WrapMode.ClampForever;
            st.speed = 1f;
            Anim.CrossFade(clip, 0.1f);
            st.time = 0f;
            current = clip;
            // LateUpdate freezes the intro on its last frame once this time passes.
            lobbyPoseUntil = Time.time + st.length;
        }

        void LateUpdate()
        {
            // Once Dying is set, the pose is left as it was and nothing runs again.
            if (Dying) return;
            FollowSkin();
            if (isDisplay || !body)
            {
                if (current == LobbyIntro && Time.time > lobbyPoseUntil)
                {
                    // The intro stays on its last frame.
                    var intro = Anim[LobbyIntro];
                    // The speed check makes the freeze happen only once.
                    if (intro && intro.speed != 0f) { intro.time = intro.length; intro.speed = 0f; intro.weight = 1f; }
                }
                else if (current != LobbyIntro && current != LobbyIdle && Time.time > lobbyPoseUntil) PlayLoop(LobbyIdle, 1f);
                if (isDisplay && Presentation) Presentation.localRotation = Quaternion.Euler(0f, LobbyYaw, 0f);
                return;
            }
            // Assumes healthComponent exists; death sets Dying, which stops all later frames.
            if (!body.healthComponent.alive) { Dying = true; return; }

            float targetYaw = Action != null ? Action.yaw : 0f;
            // Turns toward the action's yaw offset at 900°/s, so a 90° offset takes 0.1 s.
            yawNow = Mathf.MoveTowardsAngle(yawNow, targetYaw, Time.deltaTime * 900f);
            var facing = body.characterDirection ? Util.QuaternionSafeLookRotation(body.characterDirection.forward) : body.gameObject.transform.rotation;
            // Looked up until found, because the component may be added after this model.
            if (!wall) wall = body.GetComponent<WallRun>();
            bool onWall = wall && wall.ViewRunning;
            // Eases in or out fully over 1/8 s.
            wallBlend = Mathf.MoveTowards(wallBlend, onWall ? 1f : 0f, Time.deltaTime * 8f);
            if (onWall)
            {
                // Forward runs along the wall travel direction and up along the wall normal.
                wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
                var normal = wall.ViewNormal;
                var core = body.corePosition;
                float dist = Vector3.Dot(core - wall.ViewContact, normal);
                // The signed distance from the wall is smoothed at rate 20, which does not depend
                // on frame rate; the first wall frame snaps to the measured value.
                wallDist = wallDistKnown ? Mathf.Lerp(wallDist, dist, 1f - Mathf.Exp(-Time.deltaTime * 20f)) : dist;
                wallDistKnown = true;
                // Projects the core onto the wall plane, then lifts it 0.06 off the surface.
                wallPos = core - normal * wallDist + normal * 0.06f;
            }
            else wallDistKnown = false;

            var target = onWall ? wallRot : facing * Quaternion.AngleAxis(yawNow, Vector3.up);
            bool flying = GaaraFlight.IsFlying(body);
            if (flying)
            {
                // Lean into forward flight speed.
                var fv = Motion ? Motion.Velocity : Vector3.zero;
                var fwd = target * Vector3.forward;
                var flatFwd = new Vector3(fwd.x, 0f, fwd.z);
                float ahead = Vector3.Dot(new Vector3(fv.x, 0f, fv.z), flatFwd.normalized);
                // Forward flat speed over 12, clamped to ±1, scales FlyLean: 6 ahead gives 0.5 × 6
                // = 3°, smoothed at rate 5.
                flyLean = Mathf.Lerp(flyLean, Mathf.Clamp(ahead / 12f, -1f, 1f) * FlyLean, 1f - Mathf.Exp(-Time.deltaTime * 5f));
                target = Quaternion.AngleAxis(flyLean, target * Vector3.right) * target;
            }
            else flyLean = 0f;

            // Seeded from the pivot's own rotation on the first frame, so it does not sweep in
            // from identity.
            if (!presRotSet) { presRot = Presentation.rotation; presRotSet = true; }
            presRot = Quaternion.Slerp(presRot, target, 1f - Mathf.Exp(-Time.deltaTime * (onWall ? 18 : 20)));
            Presentation.rotation = presRot;
            var parent = body.modelLocator ? body.modelLocator.modelParentTransform : null;
            // Places the feet at the body's foot position, offset from this transform by the same
            // amount as from the model parent.
            Presentation.position = parent ? transform.position + (body.footPosition - parent.position) : body.footPosition;
            // Smoothstep on wallBlend: 0.5 gives 0.5, and 0.25 gives about 0.16.
            if (wallBlend > 0f) Presentation.position = Vector3.Lerp(Presentation.position, wallPos, wallBlend * wallBlend * (3f - 2f * wallBlend));

            var remote = Motion;
            if (remote && remote.Remote && remote.JumpSerial != seenJumpSerial) seenJumpSerial = remote.JumpSerial;

            // Actions without holdEnd expire at their duration; held ones stay until EndAction.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration) Action = null;
            if (Action != null && Action.loopPeriod > 0f && Action.Age >= Action.duration && current == Action.clip)
            {
                // A held action swings between its loop frames.
                var ls = Anim[Action.clip];
                float cycle = (Action.Age - Action.duration) / Action.loopPeriod;
                if (ls)
                {
                    ls.speed = 0f;
                    // Cosine ease between loopA and loopB: cycle 0 gives loopA, cycle 0.5 gives
                    // loopB, and cycle 1 returns to loopA.
                    ls.time = Mathf.Lerp(Action.loopA, Action.loopB, 0.5f - 0.5f * Mathf.Cos(cycle * 2f * Mathf.PI)) / 30f;
                }
            }
            if (Action == null)
            {
                // Without remote motion, velocity is zero, so ground movement always shows idle.
                var vel = Motion ? Motion.Velocity : Vector3.zero;
                float flat = new Vector2(vel.x, vel.z).magnitude;
                if (onWall)
                {
                    // Speed along the wall plane over 8.5, clamped to 0.5–1.7.
                    if (wall.ViewStanding) PlayLoop("nut0", 1f);
                    else PlayLoop("run1", Mathf.Clamp(Vector3.ProjectOnPlane(vel, wall.ViewNormal).magnitude / 8.5f, 0.5f, 1.7f));
                }
                else if (flying)
                {
                    air = AirSt.None;
                    // Resets the jump state, and groundedBefore true makes the end of a flight in
                    // the air count as leaving the ground.
                    groundedBefore = true;
                    PlayLoop("nut0", 1f);
                }
                else if (!AirStep(Grounded, vel, flat))
                {
                    if (flat > 1.2f) PlayLoop("run1", Mathf.Clamp(flat / RunRef, RunMin, RunMax));
                    else PlayLoop("nut0", 1f);
                }
            }
            // Order matters: the lean edits the clip pose, the gesture blends over that result,
            // and the cape is tamed last.
            ApplyLean(onWall, flying);
            ApplyGesture();
            if (Action != null || gestApplied) TameCape();
        }

        // Cape bones are held near their idle pose while an action or gesture plays.
        int[] capeIdx;
        Quaternion[] capeIdle;
        public static float CapeBlend = 0.7f, CapeMaxDeg = 25f;

        /// <summary>
        /// Samples frame 0 of the idle clip to read the idle cape rotations, restoring the rig root
        /// transform and the capes' authored rotations afterwards.
        /// </summary>
        void CacheCapeIdle()
        {
            var l = new List<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i].name.Contains("cape bone")) l.Add(i);
            capeIdx = l.ToArray();
            capeIdle = new Quaternion[capeIdx.Length];
            var clip = Anim ? Anim.GetClip("nut0") : null;
            var authored = capeIdx.Select(i => bones[i].localRotation).ToArray();
            if (clip)
            {
                var pos = Rig.localPosition; var rot = Rig.localRotation;
                clip.SampleAnimation(Rig.gameObject, 0f);
                Rig.localPosition = pos; Rig.localRotation = rot;
            }
            for (int k = 0; k < capeIdx.Length; k++)
            {
                capeIdle[k] = bones[capeIdx[k]].localRotation;
                bones[capeIdx[k]].localRotation = authored[k];
            }
        }

        void TameCape()
        {
            if (capeIdx == null) return;
            for (int k = 0; k < capeIdx.Length; k++)
            {
                var b = bones[capeIdx[k]];
                // Moves 70% of the way toward idle, then caps the result at 25° from idle. A cape
                // 60° off ends 18° off; one 100° off gives 30°, capped at 25°.
                var q = Quaternion.Slerp(b.localRotation, capeIdle[k], CapeBlend);
                b.localRotation = Quaternion.RotateTowards(capeIdle[k], q, CapeMaxDeg);
            }
        }
        /// <summary>
        /// Rates per second for legWeight: full weight comes in over 1/14 s and goes out over 1/7
        /// s.
        /// </summary>
        public static float LegsIn = 14f, LegsOut = 7f;
        public static float TailYield = 0.14f;
        public static float FlyLean = 6f;
        /// <summary>
        /// Spine lean degrees per family, with LeanIn as the rate per second for leanW.
        /// </summary>
        public static float LeanG2 = 22f, LeanG7 = 22f, LeanG1 = 22f, LeanIn = 8f;
        public static bool AttackSpineFix = true;
        float legWeight;
        /// <summary>
        /// Parallel to bones: true for the thighs and their descendants.
        /// </summary>
        bool[] legs;
        float flyLean;
        float leanW;

        /// <summary>Leans the spine while running on the ground; the thighs keep their world pose.</summary>
        void ApplyLean(bool onWall, bool flying)
        {
            // The lean applies only to ground running with no action, off the wall and out of
            // flight.
            bool want = !onWall && !flying && Action == null && current == "run1" && Grounded;
            leanW = Mathf.MoveTowards(leanW, want ? 1f : 0f, Time.deltaTime * LeanIn);
            if (leanW <= 0f) return;
            float deg = Family == 1 ? LeanG7 : Family == 2 ? LeanG1 : LeanG2;
            if (deg == 0f) return;
            var spine = Bone("spine");
            Transform tl = Bone("l thigh"), tr = Bone("r thigh");
            if (!spine || !tl || !tr) return;
            // Smoothstep weight: leanW 0.5 gives k 0.5, an 11° lean at 22°.
            float k = leanW * leanW * (3f - 2f * leanW);
            var axis = presRot * Vector3.forward;
            var legL = tl.position; var legR = tr.position;
            var legLR = tl.rotation; var legRR = tr.rotation;
            spine.rotation = Quaternion.AngleAxis(-deg * k, axis) * spine.rotation;
            // Writing back the thighs' world pose captured before the turn keeps the legs from
            // moving with the spine.
            tl.SetPositionAndRotation(legL, legLR);
            tr.SetPositionAndRotation(legR, legRR);
        }

        void ApplyGesture()
        {
            // Stays false on every early return; PlayGesture and the cape step read it.
            gestApplied = false;
            var g = Gest;
            // An action hides the gesture without clearing it; its age keeps running, so it can
            // reappear if still within its duration.
            if (g == null || Action != null) return;
            float t = g.Age;
            if (t >= g.duration) { Gest = null; return; }
            var clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }

            bool grounded = Grounded;
            float moveSpeedSq = body && Motion ? new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude : 0f;
            // moveSpeedSq is a squared speed, so 4 here means 2 units per second across the ground.
            // A committed gesture whose play point has passed then keeps only TailYield seconds of
            // tail and fades over that time.
            if (g.commit && t > g.Play && moveSpeedSq > 4f && g.duration - t > TailYield)
            {
                // Moving after the play point cuts the gesture's tail short.
                g.duration = t + TailYield; g.fadeOut = TailYield;
            }
            // A replacing gesture has no fade-in (the snap eases it in), so it starts at full weight.
            float w = (g.fadeIn > 0f ? Mathf.Clamp01(t / g.fadeIn) : 1f) * Mathf.Clamp01((g.duration - t) / g.fadeOut);
            // Stationary means a flat speed below about 1.1 (√1.2).
            bool stationary = grounded && moveSpeedSq < 1.2f;
            bool wantLegs = g.commit && grounded || g.fullBodyWhenStill && stationary
                || t >= g.legsFrom && t < g.legsUntil;
            legWeight = Mathf.MoveTowards(legWeight, wantLegs ? 1f : 0f, Time.deltaTime * (wantLegs ? LegsIn : LegsOut));
            var spine = Bone("spine");
            Transform tl = Bone("l thigh"), tr = Bone("r thigh");
            bool haveChain = spine && tl && tr;
            Vector3 legL = haveChain ? tl.position : new Vector3(0, 0, 0);
            Vector3 legR = haveChain ? tr.position : new Vector3(0, 0, 0);
            Quaternion legLR = haveChain ? tl.rotation : new Quaternion(0, 0, 0, 1);
            Quaternion legRR = haveChain ? tr.rotation : new Quaternion(0, 0, 0, 1);

            // Captures this frame's pose as the clip and lean left it, before the gesture clip
            // overwrites the bones.
            for (int i = 0; i < bones.Length; i++) { cachePos[i] = bones[i].localPosition; cacheRot[i] = bones[i].localRotation; }
            // The rig root stays in place while the clip is sampled.
            var savePos = Rig.localPosition; var saveRot = Rig.localRotation;
            clip.SampleAnimation(Rig.gameObject, g.Frame / 30f);
            Rig.localPosition = savePos; Rig.localRotation = saveRot;

            // The spine's rotation relative to the rig, as the clip poses it.
            var spineQ = haveChain ? Quaternion.Inverse(Rig.rotation) * spine.rotation : new Quaternion(0, 0, 0, 1);
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == Rig) continue;
                // Spine-chain bones take the gesture weight w; other bones, and leg bones when
                // AttackSpineFix is on, are scaled by legWeight. At k ≥ 0.999 the sampled pose is
                // kept as is.
                float k = upper[i] && !(AttackSpineFix && legs[i]) ? w : w * legWeight;
                if (k >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, k);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, k);
            }
            if (haveChain && AttackSpineFix)
            {
                float sa = w * (1f - legWeight);
                // When the legs are not taking the gesture, the spine is steered to the clip's
                // rig-relative rotation, and the thighs blend back to their pre-gesture world
                // pose.
                if (sa > 0.001f) spine.rotation = Quaternion.Slerp(spine.rotation, Rig.rotation * spineQ, sa);
                float la = legWeight;
                tl.SetPositionAndRotation(Vector3.Lerp(legL, tl.position, la), Quaternion.Slerp(legLR, tl.rotation, la));
                tr.SetPositionAndRotation(Vector3.Lerp(legR, tr.position, la), Quaternion.Slerp(legRR, tr.rotation, la));
            }

            // A gesture that replaced another eases out of the pose captured when it started.
            float sf = snapLen > 0 ? (Time.time - snapFrom) / snapLen : 1f;
            if (sf < 1f && snapPos != null && snapPos.Length == bones.Length)
            {
                // Inverse smoothstep: the snapshot holds fully at the start, then fades to 0; sf
                // 0.5 gives s 0.5.
                float s = 1f - sf * sf * (3f - 2f * sf);
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == Rig) continue;
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, snapPos[i], s);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], s);
                }
            }
            gestApplied = true;
        }

        public Vector3 Chest()
        {
            var spine = Bone("spine1");
            // Falls back to the body core, or to one unit above this transform when there is no
            // body.
            return spine ? spine.position : (body ? body.corePosition : transform.position + Vector3.up);
        }
        public Animation Anim;
        public bool Dying;   // LateUpdate must stop posing once the body is gone
        /// <summary>
        /// The clip this class last started; it is null after a family swap or an action end, which
        /// makes PlayLoop cross-fade again.
        /// </summary>
        string current;
        Transform[] bones;
        /// <summary>
        /// Parallel to bones: true for the spine and its descendants.
        /// </summary>
        bool[] upper;
        /// <summary>
        /// Scratch pose buffers sized by SelectFamily to match bones.
        /// </summary>
        Vector3[] cachePos;
        Quaternion[] cacheRot;
        /// <summary>
        /// True only when ApplyGesture posed the bones this frame.
        /// </summary>
        bool gestApplied;

        float yawNow;
        float lobbyPoseUntil;
        Quaternion wallRot = Quaternion.identity;
        Quaternion presRot;
        bool presRotSet;
        int seenJumpSerial;
        GaaraRemoteMotion motion;
        WallRun wall;
        /// <summary>0 off the wall, 1 running on it; eased.</summary>
        float wallBlend;
        Vector3 wallPos;
        float wallDist;
        bool wallDistKnown;
        /// <summary>
        /// Null for display models, which keeps LateUpdate on the lobby path.
        /// </summary>
        public RoR2.CharacterBody body;
        public bool isDisplay;
        /// <summary>Pivot that carries the rigs.</summary>
        public Transform Presentation;
        /// <summary>
        /// The active rig root, set only by SelectFamily.
        /// </summary>
        public Transform Rig;

        /// <summary>The body's remote motion component, looked up until found.</summary>
        GaaraRemoteMotion Motion { get { return motion ? motion : (motion = GaaraRemoteMotion.For(body)); } }

        public string Current { get { return current; } }
    }
}
