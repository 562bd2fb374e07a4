// Stand-in for the Unity engine (UnityEngine.dll): Mesh, keeping its vertex data and submesh indices for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector4[] _t = new Vector4[0];
        Vector4[][] _uvs = new Vector4[8][];
        Color[] _c = new Color[0];
        List<int[]> _sub = new List<int[]> { new int[0] };
        Bounds _b;
        Matrix4x4[] _bind = new Matrix4x4[0];
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        internal MeshFilter owner;

        public Mesh() { }
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = value == null ? new Vector3[0] : (Vector3[])value.Clone(); } }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_t.Clone(); set => _t = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        Vector2[] UV2(int ch) => (_uvs[ch] ?? new Vector4[0]).Select(v => new Vector2(v.x, v.y)).ToArray();
        public Color[] colors { get => (Color[])_c.Clone(); set => _c = value == null ? new Color[0] : (Color[])value.Clone(); }
        /// <summary>
        /// Neither this setter nor SetSub checks that the count is a multiple of three or that each
        /// index is below vertexCount, whereas Unity logs an error and rejects such triangles.
        /// </summary>
        public int[] triangles { get => _sub.SelectMany(s => s).ToArray(); set { _sub = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() }; RecalculateBounds(); } }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bind.Clone(); set => _bind = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        public Bounds bounds { get => _b; set => _b = value; }
        public int subMeshCount
        {
            get => _sub.Count;
            set { _sub = new List<int[]>(_sub); while (_sub.Count < value) _sub.Add(new int[0]); if (value >= 0 && _sub.Count > value) _sub.RemoveRange(value, _sub.Count - value); }
        }

        public int[] GetTriangles(int submesh) => (int[])_sub[submesh].Clone();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds, int baseVertex = 0) => SetSub(tris, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds, int baseVertex = 0) => SetSub(tris, submesh, calculateBounds, baseVertex);
        /// <summary>
        /// The topology argument is ignored, so every submesh is later read as triangles, as
        /// RecalculateNormals does; Unity stores the topology with the submesh.
        /// </summary>
        public void SetIndices(List<int> idx, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetSub(idx, submesh, calculateBounds, baseVertex);
        void SetSub(IEnumerable<int> idx, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh >= _sub.Count) throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be less than subMeshCount (" + _sub.Count + ").");
            var set = idx == null ? new int[0] : idx.Select(i => i + baseVertex).ToArray();
            // A 16-bit mesh cannot take an index past 65535: the engine refuses the whole set.
            if (indexFormat == IndexFormat.UInt16 && set.Any(i => i > 65535)) { Debug.LogError("Mesh.SetIndices: index out of range for the 16-bit index format."); return; }
            _sub = new List<int[]>(_sub);
            _sub[submesh] = set;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> v) => _v = v.ToArray();
        public void SetVertices(Vector3[] v) => _v = (Vector3[])v.Clone();
        public void SetNormals(List<Vector3> n) => _n = n.ToArray();
        public void SetNormals(Vector3[] n) => _n = (Vector3[])n.Clone();
        public void SetColors(List<Color> c) => _c = c.ToArray();
        public void SetColors(Color32[] c) => _c = c.Select(x => (Color)x).ToArray();
        // UV channels hold up to four components, as the engine keeps them.
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) { _uvs = (Vector4[][])_uvs.Clone(); _uvs[channel] = uvs?.Select(v => (Vector4)v).ToArray(); }
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) { _uvs = (Vector4[][])_uvs.Clone(); _uvs[channel] = (Vector4[])uvs?.Clone(); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(UV2(channel)); }
        public void GetUVs(int channel, List<Vector4> into) { into.Clear(); if (_uvs[channel] != null) into.AddRange(_uvs[channel]); }

        public void Clear()
        {
            _v = new Vector3[0]; _n = new Vector3[0]; _t = new Vector4[0]; _uvs = new Vector4[8][]; _c = new Color[0];
            _sub = new List<int[]> { new int[0] }; _b = default;
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { _b = default; return; }
            Vector3 mn = _v[0], mx = _v[0];
            foreach (var p in _v) { mn = new Vector3(Mathf.Min(mn.x, p.x), Mathf.Min(mn.y, p.y), Mathf.Min(mn.z, p.z)); mx = new Vector3(Mathf.Max(mx.x, p.x), Mathf.Max(mx.y, p.y), Mathf.Max(mx.z, p.z)); }
            _b = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        /// <summary>
        /// Empty here; in Unity it only hints that the mesh will change often, with no effect on
        /// its data.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Unity also drops the CPU copy, so later script reads of the data fail; here only
        /// isReadable changes and the getters still return the data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
