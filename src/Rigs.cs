/*
 * Builds skinned character rigs at runtime from bone, mesh and clip data supplied by Media. One
 * inactive template is cached per family or per model and cloned for each request. Make and
 * InstantiateModel build the bone hierarchy from rest poses, attach skinned meshes through
 * BuildMesh, and turn per-frame bone poses into legacy Animation clips through BuildClips. Mat
 * creates one shared material per texture name, and the tint setters recolour those cached
 * materials in place, so every renderer using them changes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GaaraMod {
    // ===================== Gaara self-view rig =====================
    // One skinned rig per family: every skin mesh shares the family skeleton, so one legacy
    // Animation drives all of them.
    public static class Rigs {
        /// <summary>
        /// Indexed by CharVisual.SkinFamily, so a skin belongs to the rig whose family name its
        /// index selects.
        /// </summary>
        public static readonly string[] Families = { "G2", "G7", "G1" };
        /// <summary>
        /// Keys are family names for family rigs and "M:" plus the model name for single-model
        /// rigs, so both kinds share one cache without clashing.
        /// </summary>
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        // One material per texture name.
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        
        // ---- body/sand colours: Mat applies them to new materials ----
        public static Color Tint = new Color(0.97f, 0.88f, 0.76f);
        /// <summary>
        /// Read by Mat when a sand material is first created; SandPalette.SoftSand brightens it for
        /// its own copy.
        /// </summary>
        public static Color SandTint = new Color(0.90f, 0.74f, 0.52f);
        public static float PupilScale = 0.82f;          // eye UV scale around IrisCentre
        public static readonly Vector2 IrisCentre = new Vector2(0.4873047f, 0.5126953f);
        // Mined texture names -> local asset textures.
        static readonly Dictionary<string, string> TexRemap = new Dictionary<string, string> {
            { "Storm_2skkarm_0.png", "Gaara_sandarm.png" },
            { "Storm_2skkprison_0.png", "Gaara_sandspike.png" },
            { "Storm_3skkeff1_snd09_0.png", "Gaara_sandball.png" },
            { "Storm_3skkeff1_snd08_0.png", "Gaara_sandball.png" },
            { "Storm_error64x64_dds_004.png", "Gaara_sandtile.png" },
            { "Storm_d13_10snd08_0.png", "Gaara_sandtile.png" },
            { "Storm_3skkeff1_snd_wave02_0.png", "Gaara_sandball.png" },
            { "Storm_2garbody_0.png", "Gaara_2garbody.png" },
            { "Storm_3garbody_0.png", "Gaara_3garbody.png" },
            { "Storm_ogarbody_0.png", "Gaara_ogarbody.png" },
            { "Storm_1garbody_0.png", "Gaara_1garbody.png" },
        };
        /// <summary>
        /// Reads a float array as x, y, z; Q below reads x, y, z, w.
        /// </summary>
        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }
        /// <summary>
        /// Returns the cached material for a texture name, building it on the first request; a null
        /// name uses the entry for the empty key.
        /// </summary>
        public static Material Mat(string texture) {
            string key = texture ?? "";
            if (materials.TryGetValue(key, out var cached)) return cached;
            // Falls back to Unity's Standard shader when the game's deferred shader is not found.
            Material material = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            // The colour depends on the name prefix: eye textures get white, sand textures get
            // SandTint, and everything else gets Tint.
            material.color = texture != null && texture.StartsWith("Gaara_eye") ? Color.white : texture != null && texture.StartsWith("Gaara_sand") ? SandTint : Tint;
            // A _Cull value of 0 turns off face culling, so both faces render where the shader
            // exposes it.
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.08f);
            // Sand materials use the dither path at full fade.
            if (texture != null && texture.StartsWith("Gaara_sand")) {
                material.EnableKeyword("DITHER");
                if (material.HasProperty("_DitherOn")) material.SetFloat("_DitherOn", 1f);
                if (material.HasProperty("_Fade")) material.SetFloat("_Fade", 1f);
            }
            // Without a matching asset the material has no main texture, but it is still cached
            // and reused.
            var asset = Media.Texture(texture);
            if (asset) material.mainTexture = asset;
            return materials[key] = material;
        }

        /// <summary>Palette live-edit: retint every cached sand material.</summary>
        public static void ApplySandTint(Color c) {
            // Only cached keys starting with Gaara_sand change; copies made elsewhere are not in
            // the cache and keep their colour.
            SandTint = c;
            foreach (var kv in materials)
                if (kv.Value && kv.Key.StartsWith("Gaara_sand")) kv.Value.color = c;
        }
        /// <summary>Retint the cached body materials; eye and sand materials keep their colour.</summary>
        public static void ApplyTint(Color c) {
            Tint = c;
            foreach (var kv in materials)
                if (kv.Value && !kv.Key.StartsWith("Gaara_eye") && !kv.Key.StartsWith("Gaara_sand")) kv.Value.color = c;
        }
        public static GameObject Instantiate(string family, Transform parent) {
            // Build the family template once, then clone it.
            if (!templates.TryGetValue(family, out var template)) {
                template = Make(family);
                template.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template);
                templates[family] = template;
            }
            // The clone keeps the template's inactive state; unlike InstantiateModel, this method
            // does not activate it.
            var go = UnityEngine.Object.Instantiate(template, parent, false);
            go.name = "GaaraRig_" + family;
            return go;
        }
        /// <summary>
        /// Family G7 uses its own eye texture, and every other family shares one.
        /// </summary>
        static string EyeTexture(string family) { return family == "G7" ? "Gaara_eye7_pupil.png" : "Gaara_eye_pupil.png"; }

        // One rig per FAMILY: the family's selectable skin meshes + its own skeleton + clips from that family's model.
        static GameObject Make(string family) {
            var data = Media.Model(family);
            var root = new GameObject("GaaraRig_" + family);
            var anim = root.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;
            // All bone objects exist before parenting, so a parent index later in the array still
            // works; a negative parent attaches the bone to the root.
            var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++) {
                var b = data.bones[i];
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s);
            }

            // Selectable skins of this family: their meshes bind to this same skeleton.
            for (int k = 0; k < CharVisual.SkinIds.Length; k++) {
                // Takes only skins of this family that are also listed in SelectableSkins and
                // whose model Media provides.
                if (Families[CharVisual.SkinFamily[k]] != family || Array.IndexOf(CharVisual.SelectableSkins, k) < 0) continue;
                string alt = CharVisual.SkinModel[k];
                if (!Media.HasModel(alt)) continue;
                // Each skin's meshes sit under their own inactive child, so none of them render
                // until that child is enabled.
                var skin = new GameObject("Skin" + k); skin.transform.SetParent(root.transform, false); skin.SetActive(false);
                // The skin model's meshes bind to this family's bone array by index.
                foreach (var md in Media.Model(alt).meshes) BuildMesh(family, md, skin.transform, bones, root.transform);
            }
            BuildClips(data, anim, bones);
            return root;
        }

        // Clips from THIS model, bound by bone path. Every bone gets curves for all ten channels;
        // a constant channel collapses to two keys.
        static void BuildClips(ModelData data, Animation anim, Transform[] bones) {
            // Builds each bone's path from the root bone down, e.g. bone C under B under root bone
            // A becomes A/B/C, which SetCurve uses to bind curves.
            var paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) {
                string p = data.bones[i].name;
                for (int pa = data.bones[i].parent; pa >= 0; pa = data.bones[pa].parent) p = data.bones[pa].name + "/" + p;
                paths[i] = p;
            }
            foreach (var cd in data.clips) {
                var clip = new AnimationClip { legacy = true, frameRate = 30f,
                    wrapMode = cd.loop ? WrapMode.Loop : WrapMode.ClampForever };
                // Frames are spread evenly over the clip duration, e.g. 31 frames over 1 second
                // are 1/30 s apart; a single frame uses 1/30.
                float fdt = cd.frames.Length > 1 ? cd.duration / (cd.frames.Length - 1) : 1f / 30f;
                for (int pi = 0; pi < bones.Length; pi++)
                    for (int c = 0; c < 10; c++) {
                        var keys = new Keyframe[cd.frames.Length];
                        bool uniform = true; float first = 0f;
                        for (int fi = 0; fi < keys.Length; fi++) {
                            var pose = cd.frames[fi].bones[pi];
                            // Channels 0 to 2 are position, 3 to 6 are rotation x, y, z, w, and 7
                            // to 9 are scale.
                            float v = c < 3 ? pose.p[c] : c < 7 ? pose.q[c - 3] : pose.s[c - 7];
                            keys[fi] = new Keyframe(fi * fdt, v);
                            if (fi == 0) first = v; else if (v != first) uniform = false;
                        }
                        // A constant channel collapses to keys at 0 and at the duration; channels
                        // of one or two keys are kept as they are.
                        if (uniform && keys.Length > 2) keys = new[] { keys[0], new Keyframe(cd.duration, first) };
                        for (int fi = 0; fi < keys.Length; fi++) {
                            // Linear tangents make each key's slopes match the straight segments
                            // to its neighbours, zero at the ends; the time gap is floored at 1e-4
                            // to avoid dividing by zero.
                            keys[fi].inTangent = fi > 0 ? (keys[fi].value - keys[fi - 1].value) / Mathf.Max(1e-4f, keys[fi].time - keys[fi - 1].time) : 0f;
                            keys[fi].outTangent = fi + 1 < keys.Length ? (keys[fi + 1].value - keys[fi].value) / Mathf.Max(1e-4f, keys[fi + 1].time - keys[fi].time) : 0f;
                        }
                        string prop = c < 3 ? "localPosition." + "xyz"[c] : c < 7 ? "localRotation." + "xyzw"[c - 3] : "localScale." + "xyz"[c - 7];
                        clip.SetCurve(paths[pi], typeof(Transform), prop, new AnimationCurve(keys));
                    }
                // Flips quaternion key signs where needed so rotation blends take the short way
                // between keys.
                clip.EnsureQuaternionContinuity();
                anim.AddClip(clip, cd.name);
            }
        }

        /// <summary>
        /// Like Instantiate, but for a single model with its own skeleton and all its meshes; the
        /// clone is named after the model and activated.
        /// </summary>
        public static GameObject InstantiateModel(string model, Transform parent) {
            if (!templates.TryGetValue("M:" + model, out var template)) {
                var data = Media.Model(model);
                template = new GameObject("GaaraModel_" + model);
                var anim = template.AddComponent<Animation>();
                anim.cullingType = AnimationCullingType.AlwaysAnimate;
                var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
                for (int i = 0; i < bones.Length; i++) {
                    var b = data.bones[i];
                    bones[i].SetParent(b.parent < 0 ? template.transform : bones[b.parent], false);
                    bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s);
                }
                foreach (var d in data.meshes) BuildMesh(model, d, template.transform, bones, template.transform);
                BuildClips(data, anim, bones);
                template.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(template); templates["M:" + model] = template;
            }
            var go = UnityEngine.Object.Instantiate(template, parent, false); go.name = model; go.SetActive(true); return go;
        }

        /// <summary>Emit one mined mesh as a SKINNED mesh bound to the given skeleton.</summary>
        static void BuildMesh(string family, MeshData d, Transform parent, Transform[] bones, Transform root) {
            var go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            // UInt32 indices let a mesh exceed 65535 vertices.
            var mesh = new Mesh { name = "Gaara_" + d.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // Vertex data arrive as flat arrays, with three floats per position and normal, two
            // per UV, and four bone indices and weights per vertex; n comes from the position
            // count.
            int n = d.v.Length / 3;
            var v = new Vector3[n]; var nm = new Vector3[n]; var uv = new Vector2[n]; var bw = new BoneWeight[n];
            bool eye = d.name.Contains("eye_l_") || d.name.Contains("eye_r_");
            for (int i = 0; i < n; i++) {
                v[i] = new Vector3(d.v[i * 3], d.v[i * 3 + 1], d.v[i * 3 + 2]);
                nm[i] = new Vector3(d.n[i * 3], d.n[i * 3 + 1], d.n[i * 3 + 2]);
                uv[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]);
                // Eye UVs are scaled toward IrisCentre, e.g. PupilScale 0.82 moves a UV that is
                // 0.1 from the centre to 0.082, so the texture appears larger on the eye.
                if (eye) uv[i] = IrisCentre + (uv[i] - IrisCentre) * PupilScale;
                bw[i] = new BoneWeight {
                    boneIndex0 = d.bi[i * 4], boneIndex1 = d.bi[i * 4 + 1], boneIndex2 = d.bi[i * 4 + 2], boneIndex3 = d.bi[i * 4 + 3],
                    weight0 = d.bw[i * 4], weight1 = d.bw[i * 4 + 1], weight2 = d.bw[i * 4 + 2], weight3 = d.bw[i * 4 + 3],
                };
            }
            mesh.vertices = v; mesh.normals = nm; mesh.uv = uv; mesh.triangles = d.tri; mesh.boneWeights = bw;
            // Bind poses come from each bone's current transform relative to root, so the bones
            // must still be parented and at rest pose when this runs.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0]; smr.updateWhenOffscreen = true;
            ((Renderer)smr).localBounds = new Bounds(Vector3.up, Vector3.one * 6f); // never culled while animating
            // Remap mined texture names into the local asset set, then use one material per texture.
            string tex;
            // Eye meshes use the family's eye texture; other meshes map a listed texture name to
            // its local asset or use the name as is, and share Mat's cached material.
            smr.sharedMaterial = Mat(eye ? EyeTexture(family)
                : TexRemap.TryGetValue(d.texture ?? "", out tex) ? tex : d.texture);
        }
    }
}
