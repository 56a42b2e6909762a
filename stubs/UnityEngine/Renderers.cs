// Stand-in for Unity's renderer components, lights, cameras and gradients: they keep what is set on them; nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [SerializeField] bool on = true;
        [SerializeField] Material[] mats = new Material[0];
        [SerializeField] ShadowCastingMode castMode = ShadowCastingMode.On;
        [SerializeField] Bounds? boundsOverride;
        MaterialPropertyBlock block;
        public bool enabled { get => on; set => on = value; }
        public ShadowCastingMode shadowCastingMode { get => castMode; set => castMode = value; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            if (b == null) { block = null; return; }
            block = block ?? new MaterialPropertyBlock();
            block.props.CopyFrom(b.props);
        }

        /// <summary>The bounds in the space of <see cref="BoundsSpace"/>: set explicitly, or what the renderer holds.</summary>
        public Bounds localBounds { get => boundsOverride ?? OwnBounds(); set => boundsOverride = value; }
        internal virtual Bounds OwnBounds() => new Bounds();
        internal virtual Transform BoundsSpace => transform;
        /// <summary>World-space box around <see cref="localBounds"/> transformed by its space.</summary>
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = BoundsSpace.localToWorldMatrix;
                var w = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return w;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds OwnBounds() { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds(); }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh meshRef;
        [SerializeField] Transform[] boneRefs = new Transform[0];
        [SerializeField] Transform root;
        public Mesh sharedMesh { get => meshRef; set => meshRef = value; }
        public Transform[] bones { get => (Transform[])boneRefs.Clone(); set => boneRefs = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Transform rootBone { get => root; set => root = value; }
        /// <summary>
        /// updateWhenOffscreen is only stored in this stub; bounds always come from the mesh or
        /// localBounds. In Unity it makes the renderer recompute its bounds from the current
        /// skinned pose.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds OwnBounds() => meshRef ? meshRef.bounds : new Bounds();
        internal override Transform BoundsSpace => root ? root : transform;
    }

    public partial class TrailRenderer : Renderer
    {
        [SerializeField] public float time = 5f, startWidth = 1f, endWidth = 1f, minVertexDistance = 0.1f;
        [SerializeField] public Color startColor = Color.white, endColor = Color.white;
        [SerializeField] public bool emitting = true;
        /// <summary>
        /// Clear does nothing in this stub, which records no trail points; in Unity it removes the
        /// trail's existing points.
        /// </summary>
        public void Clear() { }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public partial class Light : Behaviour
    {
        [SerializeField] public LightType type = LightType.Point;
        [SerializeField] public Color color = Color.white;
        [SerializeField] public float intensity = 1f, range = 10f;
        [SerializeField] public LightShadows shadows;
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas)
        {
            colorKeys = colors.OrderBy(k => k.time).ToArray();
            alphaKeys = alphas.OrderBy(k => k.time).ToArray();
        }
    }
}
