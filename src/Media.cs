/*
 * Loads character model data and image assets from an Assets folder beside the plugin file. Load
 * reads the model pack and, if one exists, a sand pack whose entries replace same-named ones;
 * Model and HasModel then look up roles in that dictionary. Texture and Icon load PNG files on
 * first request and cache the result per name. Textures are looked for in Assets and then
 * Assets/VFX, and icons fall back to a generated placeholder. The serializable classes hold bones,
 * meshes and clips as flat arrays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using UnityEngine;

namespace GaaraMod
{
    [Serializable] public class PoseData { public float[] p, q, s; }
    [Serializable] public class BoneData { public string name; public int parent; public PoseData rest; }
    [Serializable] public class MeshData
    {
        public string name; public string texture;
        public float[] color, v, n, uv, bw;
        public int[] bi, tri;
    }
    [Serializable] public class FrameData { public PoseData[] bones; }
    [Serializable] public class ClipData { public string name; public float duration; public bool loop; public FrameData[] frames; }
    [Serializable] public class ModelData { public BoneData[] bones; public MeshData[] meshes; public ClipData[] clips; }

    public static class Media
    {
        /// <summary>
        /// Recomputed from the plugin's location on every read.
        /// </summary>
        public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets");
        /// <summary>
        /// Null until Load runs; HasModel reports false in that state.
        /// </summary>
        static Dictionary<string, ModelData> models;
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        public static T Read<T>(string path)
        {
            // Reads one JSON document of type T. The stream is closed even if deserializing
            // throws.
            using (var stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Load()
        {
            var clock = Stopwatch.StartNew();
            models = GaaraPack.Load(Path.Combine(Assets, "GaaraModels.bin"));
            var sand = Path.Combine(Assets, "GaaraSand.bin");
            // Sand pack entries are merged after the main pack, so on a shared key the sand entry
            // wins.
            if (File.Exists(sand)) foreach (var e in GaaraPack.Load(sand)) models[e.Key] = e.Value;
            Plugin.Log.LogInfo("GAARA_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + clock.ElapsedMilliseconds);
        }

        public static bool HasModel(string role) => models != null && models.ContainsKey(role);
        public static ModelData Model(string role)
        {
            // A missing role throws instead of returning null, so callers that can do without a
            // model should call HasModel first.
            if (!models.TryGetValue(role, out var result)) throw new InvalidDataException("Gaara model missing: " + role);
            return result;
        }

        public static Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // Cached hits include null for files found in neither folder, so a missing file is
            // probed only once.
            if (textures.TryGetValue(file, out var hit)) return hit;
            var path = Path.Combine(Assets, file);
            if (!File.Exists(path)) path = Path.Combine(Assets, "VFX", file);
            if (!File.Exists(path)) return textures[file] = null;
            // LoadImage replaces the 2x2 starting size with the image's own size.
            var t = new Texture2D(2, 2);
            t.LoadImage(File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(t, path);
            return textures[file] = t;
        }

        static void LoadAuthoredMips(Texture2D t, string path)
        {
            // Hand-made mip levels (name.mipN.png) replace the generated ones where present.
            if (t.mipmapCount < 2) return;
            // Drops the last four characters, the extension, so "sand.png" leads to
            // "sand.mip1.png", "sand.mip2.png" and so on.
            string prefix = path.Substring(0, path.Length - 4);
            int installed = 0;
            for (int level = 1; level < t.mipmapCount; level++)
            {
                string p = prefix + ".mip" + level + ".png";
                // Levels are read in order, and the first missing file ends the search.
                if (!File.Exists(p)) break;
                var mip = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                mip.LoadImage(File.ReadAllBytes(p));
                // Each level must match the size halved per level, floored at 1. For a 256x128
                // texture, level 2 must be 64x32.
                int w = Math.Max(1, t.width >> level), h = Math.Max(1, t.height >> level);
                if (mip.width == w && mip.height == h) { t.SetPixels32(mip.GetPixels32(), level); installed++; }
                else Plugin.Log?.LogWarning("GAARA_MIPS size mismatch " + p);
                // The temporary texture is destroyed whether or not its pixels were used.
                UnityEngine.Object.Destroy(mip);
            }
            if (installed > 0)
            {
                // With updateMipmaps false the levels are uploaded as set, so the hand-made levels
                // are not regenerated from level 0.
                t.Apply(updateMipmaps: false);
                Plugin.Log?.LogInfo("GAARA_MIPS " + Path.GetFileName(path) + " levels=" + installed + " of "
                    + (t.mipmapCount - 1) + " fmt=" + t.format);
            }
        }

        public static Sprite Icon(string role)
        {
            if (icons.TryGetValue(role, out var hit)) return hit;
            var path = Path.Combine(Assets, "Icons", role + ".png");
            var t = File.Exists(path) ? new Texture2D(2, 2) : PlaceholderIcons.Make(role);
            if (File.Exists(path)) t.LoadImage(File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Clamp;
            // Cuts the largest centered square. A 256x128 image gives a 128-pixel square starting
            // at x 64, y 0, with the pivot in its middle.
            int edge = Math.Min(t.width, t.height);
            return icons[role] = Sprite.Create(t, new Rect((t.width - edge) / 2, (t.height - edge) / 2, edge, edge), Vector2.one * 0.5f);
        }
    }

    public static class PlaceholderIcons
    {
        public static Texture2D Make(string role)
        {
            // A red disc on a dark background stands in for a missing icon.
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var bg = new Color(0.12f, 0.05f, 0.05f); var disc = new Color(0.9f, 0.15f, 0.12f);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int i = 0; i < 128; i++)
            {
                // a and b map pixel columns and rows to -1..1 around the center. The disc where
                // a*a+b*b is below 0.3 has a radius of about 0.55 of half the width, roughly 35
                // pixels.
                float a = (i - 63.5f) / 63.5f, b = (y - 63.5f) / 63.5f;
                bool on = (a * a + b * b) < 0.3f;
                px[y * 128 + i] = on ? disc : bg;
            }
            t.SetPixels(px); t.Apply();
            // Icon caches its result per role, so this warning appears once per role.
            Plugin.Log.LogWarning("GAARA_ICON missing " + role + " (placeholder used)");
            return t;
        }
    }
}
