// Stand-in for Unity's rendering assets and components (meshes, materials, shaders, textures, renderers, lights, cameras): plain holders, no drawing.
using System;

namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Sprite : Object { }
    public partial class Shader : Object { }
    public partial class Material : Object { }
    public partial class MaterialPropertyBlock { }
    public partial class Mesh : Object { }
    public partial struct BoneWeight { }
    public partial class MeshFilter : Component { }
    public partial class Renderer : Component { }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class Light : Behaviour { }
    public partial class Camera : Behaviour { }
    public partial class Gradient { }
    public partial struct GradientColorKey { }
    public partial struct GradientAlphaKey { }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
