// Stand-in for Unity's rendering assets and components (meshes, materials, shaders, textures, renderers, lights, cameras): plain holders, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A small serialisable name/value store (lists, so Instantiate copies it like any serialised field).</summary>
    [Serializable]
    internal partial class Bag
    {
        public List<string> keys = new List<string>();
        public List<object> values = new List<object>();
        public T Get<T>(string k, T def = default) { int i = keys.IndexOf(k); return i >= 0 && values[i] is T v ? v : def; }
        public void Set(string k, object v) { int i = keys.IndexOf(k); if (i >= 0) values[i] = v; else { keys.Add(k); values.Add(v); } }
        public void CopyFrom(Bag b) { keys = new List<string>(b.keys); values = new List<object>(b.values); }
    }

    public partial class Texture : Object
    {
        [SerializeField] internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        bool mipChain;
        Color[][] levels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat; this.mipChain = mipChain;
            Resize(width, height);
        }
        void Resize(int width, int height)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            levels = new Color[mipChain ? (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) + 1 : 1][];
            for (int i = 0; i < levels.Length; i++) levels[i] = new Color[Math.Max(1, w >> i) * Math.Max(1, h >> i)];
        }
        public int mipmapCount => levels.Length;
        public Color32[] GetPixels32(int miplevel = 0) => levels[miplevel].Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors.Length != levels[miplevel].Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            levels[miplevel] = (Color[])colors.Clone();
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0) => SetPixels(colors.Select(c => (Color)c).ToArray(), miplevel);
        /// <summary>With updateMipmaps each level is rebuilt from the one above by 2x2 averaging.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // makeNoLongerReadable is ignored in this stub, so the pixels stay readable. Unity
            // frees the CPU copy after upload, and later pixel reads fail.
            if (!updateMipmaps) return;
            for (int l = 1; l < levels.Length; l++)
            {
                int pw = Math.Max(1, w >> (l - 1)), ph = Math.Max(1, h >> (l - 1)), lw = Math.Max(1, w >> l), lh = Math.Max(1, h >> l);
                var up = levels[l - 1];
                for (int y = 0; y < lh; y++)
                    for (int x = 0; x < lw; x++)
                    {
                        int x0 = Math.Min(2 * x, pw - 1), x1 = Math.Min(2 * x + 1, pw - 1), y0 = Math.Min(2 * y, ph - 1), y1 = Math.Min(2 * y + 1, ph - 1);
                        levels[l][y * lw + x] = (up[y0 * pw + x0] + up[y0 * pw + x1] + up[y1 * pw + x0] + up[y1 * pw + x1]) * 0.25f;
                    }
            }
        }
        /// <summary>Takes the size from a PNG header; the pixels are not decoded and stay clear.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted in this stub, while Unity's LoadImage also reads JPG. The
            // width and height are the big-endian words at offsets 16 and 20 of the PNG header.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            Resize(Be(16), Be(20));
            return true;
        }
        static Texture2D Solid(Color c, string name)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }
        static Texture2D black;
        public static Texture2D blackTexture => black ? black : black = Solid(Color.black, "UnityBlack");
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>The pivot is given normalised, as the caller passes it; the sprite keeps it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }

    public partial class Shader : Object
    {
        /// <summary>The shaders the engine and the game ship, with the properties each declares.</summary>
        static readonly Dictionary<string, (string, ShaderPropertyType)[]> known = new Dictionary<string, (string, ShaderPropertyType)[]>
        {
            ["Standard"] = Props("_Color:C _MainTex:T _Cutoff:R _Glossiness:R _Metallic:R _BumpMap:T _EmissionColor:C _EmissionMap:T"),
            ["Hopoo Games/Deferred/Standard"] = Props("_Color:C _MainTex:T _Cull:F _SpecularStrength:R _RampInfo:F _DitherOn:F _Fade:R _FresnelPower:R"),
            ["Legacy Shaders/Particles/Alpha Blended"] = Props("_TintColor:C _MainTex:T _InvFade:R"),
            ["Legacy Shaders/Particles/Additive"] = Props("_TintColor:C _MainTex:T _InvFade:R"),
        };
        static (string, ShaderPropertyType)[] Props(string spec) => spec.Split(' ').Select(p => (p.Substring(0, p.Length - 2),
            p.EndsWith("C") ? ShaderPropertyType.Color : p.EndsWith("T") ? ShaderPropertyType.Texture : p.EndsWith("R") ? ShaderPropertyType.Range : ShaderPropertyType.Float)).ToArray();
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();

        (string name, ShaderPropertyType type)[] properties = new (string, ShaderPropertyType)[0];
        public int renderQueue { get; private set; } = 2000;
        public static Shader Find(string name)
        {
            // Only names in the table above are found, and any other gives null. Unity finds any
            // shader included in the build.
            if (name == null || !known.TryGetValue(name, out var props)) return null;
            if (!loaded.TryGetValue(name, out var s) || !s)
                loaded[name] = s = new Shader { name = name, properties = props, renderQueue = name.Contains("Particles") || name.Contains("FX") ? 3000 : 2000 };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
            return id;
        }
        internal static string IdName(int id) => id > 0 && id <= idNames.Count ? idNames[id - 1] : "";
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int i) => properties[i].name;
        public ShaderPropertyType GetPropertyType(int i) => properties[i].type;
        public int FindPropertyIndex(string name) => Array.FindIndex(properties, p => p.name == name);
    }

    public partial class Material : Object
    {
        [SerializeField] Bag props = new Bag();
        [SerializeField] List<string> keywords = new List<string>();
        [SerializeField] Shader shaderRef;
        [SerializeField] int queue = -1;
        public Material(Shader shader) { shaderRef = shader; }
        public Material(Material source)
        {
            shaderRef = source.shaderRef; props.CopyFrom(source.props); keywords.AddRange(source.keywords); queue = source.queue;
            name = source.name;
        }
        public Shader shader { get => shaderRef; set => shaderRef = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderRef ? shaderRef.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shaderRef && shaderRef.FindPropertyIndex(name) >= 0;
        public void SetColor(string name, Color c) => props.Set(name, c);
        public Color GetColor(string name) => props.Get(name, Color.white);
        public void SetFloat(string name, float v) => props.Set(name, v);
        public void SetInt(string name, int v) => SetFloat(name, v);
        public void SetTexture(string name, Texture t) => props.Set(name, t);
        public Texture GetTexture(string name) => props.Get<Texture>(name);
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly Bag props = new Bag();
        public void SetFloat(string name, float v) => props.Set(name, v);
        public void SetFloat(int id, float v) => SetFloat(Shader.IdName(id), v);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
