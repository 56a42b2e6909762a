using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaaraMod {
    // Toon outline by inverted hull: a copy of the mesh pushed out along its normals with its
    // winding reversed, so back-face culling leaves only its far side, seen as a dark rim around
    // the original. It is skinned to the same bones, so it follows every clip.
    public static class HullOutline {
        /// <summary>Shell thickness for the face meshes, in rig-root units (metres at scale 1).</summary>
        public static float FaceWidth = 0.004f;
        public static Color Colour = new Color(0.06f, 0.05f, 0.05f);
        static Material mat;
        // Rig clones share the template's meshes, so each source mesh is shelled once per width.
        static readonly Dictionary<(Mesh, float), Mesh> shells = new Dictionary<(Mesh, float), Mesh>();

        public static void Add(GameObject root, string meshNameFragment, float width) {
            try {
                // The list is taken before any shell is added, so shells are never shelled again.
                foreach (var src in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    var mesh = src.sharedMesh;
                    if (!mesh || !mesh.name.Contains(meshNameFragment)) continue;
                    // Beside the source under the same skin node, so it hides with the costume.
                    var go = new GameObject(src.name + " outline");
                    go.transform.SetParent(src.transform.parent, false);
                    go.transform.localPosition = src.transform.localPosition;
                    go.transform.localRotation = src.transform.localRotation;
                    go.transform.localScale = src.transform.localScale;
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = Shell(mesh, width); smr.bones = src.bones; smr.rootBone = src.rootBone; smr.updateWhenOffscreen = true;
                    ((Renderer)smr).localBounds = ((Renderer)src).localBounds;
                    smr.sharedMaterial = Mat();
                }
            } catch (Exception e) { Plugin.Log.LogWarning("GAARA_OUTLINE " + e.Message); }
        }

        static Mesh Shell(Mesh src, float width) {
            if (shells.TryGetValue((src, width), out var cached) && cached) return cached;
            var v = src.vertices; var n = src.normals; var t = src.triangles;
            for (int i = 0; i < v.Length && i < n.Length; i++) {
                v[i] += n[i].normalized * width;
                // The visible faces are the reversed ones, so their normals turn round too.
                n[i] = -n[i];
            }
            for (int i = 0; i + 2 < t.Length; i += 3) { int a = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = a; }
            // The name leaves out the source's, so a later Add never matches a shell.
            var shell = new Mesh { name = "GaaraOutline", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            shell.vertices = v; shell.normals = n; shell.triangles = t;
            shell.boneWeights = src.boneWeights; shell.bindposes = src.bindposes;
            shell.RecalculateBounds();
            return shells[(src, width)] = shell;
        }

        static Material Mat() {
            if (mat) return mat;
            mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            mat.color = Colour;
            // 2 = cull back: with the reversed winding only the shell's far side draws.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 2);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0f);
            return mat;
        }
    }
}
