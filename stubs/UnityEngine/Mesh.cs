// Stand-in for Unity's Mesh, BoneWeight and MeshFilter: the arrays are kept; bounds and normals are computed from them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[][] uvs = new Vector2[8][];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isDynamic { get; private set; }
        public void MarkDynamic() => isDynamic = true;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }
        public Vector2[] uv { get => GetUV(0); set => uvs[0] = (Vector2[])value?.Clone(); }
        Vector2[] GetUV(int ch) => (Vector2[])(uvs[ch] ?? new Vector2[0]).Clone();
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        /// <summary>All submeshes' indices in order; setting it makes one submesh and recomputes the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            set { subMeshes = new List<int[]> { Check(value) }; RecalculateBounds(); }
        }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            // A submesh index past the end grows the submesh count here; Unity logs a submesh
            // index out of bounds error and sets nothing.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = Check(tris);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        int[] Check(int[] tris)
        {
            tris = (int[])(tris ?? new int[0]).Clone();
            // An index count that is not a multiple of three, or an index outside the vertices,
            // throws here; Unity logs an error instead of throwing.
            if (tris.Length % 3 != 0) throw new ArgumentException("Mesh: the number of indices must be a multiple of 3");
            if (tris.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Mesh: triangles refer to out of bounds vertices");
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535) throw new ArgumentException("Mesh: 16-bit indices cannot address " + verts.Length + " vertices");
            return tris;
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uvs[channel] = u.ToArray();

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
        /// <summary>Each vertex gets the normalised sum of the area-weighted normals of the triangles using it (clockwise winding faces front).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    [Serializable]
    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial class MeshFilter : Component
    {
        [SerializeField] Mesh meshRef;
        public Mesh sharedMesh { get => meshRef; set => meshRef = value; }
    }
}
