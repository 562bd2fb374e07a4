// Stand-in for the Unity engine (UnityEngine.dll): Box, Sphere, Capsule and Mesh colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        public Vector3 center { get => m_Center; set { m_Center = value; m_BoundsOk = false; } }
        float m_Radius = 0.5f;
        public float radius { get => m_Radius; set { m_Radius = value; m_BoundsOk = false; } }

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            Pose(out var p, out var q, out var s);
            a = b = p + q * Geo.Mul(s, center);
            r = radius * Geo.MaxAbs(s);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        public Vector3 center { get => m_Center; set { m_Center = value; m_BoundsOk = false; } }
        float m_Radius = 0.5f;
        public float radius { get => m_Radius; set { m_Radius = value; m_BoundsOk = false; } }
        float m_Height = 2f;
        public float height { get => m_Height; set { m_Height = value; m_BoundsOk = false; } }
        int m_Direction = 1;
        /// <summary>Axis: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get => m_Direction; set { m_Direction = value; m_BoundsOk = false; } }

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            Pose(out var p, out var q, out var s);
            Vector3 c = p + q * Geo.Mul(s, center), abs = Geo.Abs(s);
            int i = direction;
            r = radius * Math.Max(Geo.Get(abs, (i + 1) % 3), Geo.Get(abs, (i + 2) % 3));
            Vector3 half = q * Geo.Axis(i) * Math.Max(0f, height * Geo.Get(abs, i) * 0.5f - r);
            a = c - half; b = c + half;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        public Vector3 center { get => m_Center; set { m_Center = value; m_BoundsOk = false; } }
        Vector3 m_Size = Vector3.one;
        public Vector3 size { get => m_Size; set { m_Size = value; m_BoundsOk = false; } }

        internal override bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = default; r = 0f; return false; }
        internal void World(out Vector3 c, out Vector3 h, out Quaternion q)
        {
            Pose(out var p, out q, out var s);
            c = p + q * Geo.Mul(s, center);
            h = Geo.Abs(Geo.Mul(s, size)) * 0.5f;
        }
        internal override void Aabb(out Vector3 min, out Vector3 max)
        {
            World(out var c, out var h, out var q);
            Vector3 e = Geo.Abs(q * new Vector3(h.x, 0, 0)) + Geo.Abs(q * new Vector3(0, h.y, 0)) + Geo.Abs(q * new Vector3(0, 0, h.z));
            min = c - e; max = c + e;
        }
        internal override Vector3 Closest(Vector3 p) { World(out var c, out var h, out var q); return Geo.OnBox(c, h, q, p); }
        internal override float SegDist(Vector3 a, Vector3 b, float cap, out Vector3 ps, out Vector3 pc)
        {
            World(out var c, out var h, out var q);
            return Geo.SegShape(a, b, p => Geo.OnBox(c, h, q, p), out ps, out pc);
        }
        internal override bool BoxOverlap(Vector3 c, Vector3 h, Quaternion q)
        {
            World(out var c2, out var h2, out var q2);
            return Geo.BoxBox(c, h, q, c2, h2, q2);
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit hit)
        {
            World(out var c, out var h, out var q);
            Vector3 lo = Geo.Inv(q, o - c), ld = Geo.Inv(q, d);
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            int axis = -1; float sign = 0f; bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float oi = Geo.Get(lo, i), di = Geo.Get(ld, i), hi = Geo.Get(h, i);
                if (Math.Abs(oi) > hi) inside = false;
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > hi) return false; continue; }
                float ta = (-hi - oi) / di, tb = (hi - oi) / di, sa = -1f;
                if (ta > tb) { float x = ta; ta = tb; tb = x; sa = 1f; }
                if (ta > t0) { t0 = ta; axis = i; sign = sa; }
                if (tb < t1) t1 = tb;
                if (t0 > t1) return false;
            }
            if (inside || axis < 0 || t0 < 0f || t0 > max) return false;
            hit = MakeHit(this, o + d * t0, q * (Geo.Axis(axis) * sign), t0);
            return true;
        }
        internal override bool Penetrate(Vector3 a, Vector3 b, float r, out Vector3 n, out float depth)
        {
            World(out var c, out var h, out var q);
            float d = Geo.SegShape(a, b, p => Geo.OnBox(c, h, q, p), out var ps, out var pc);
            n = Vector3.up; depth = 0f;
            if (d >= r) return false;
            if (d > 1e-5f) { n = (ps - pc) / d; depth = r - d; return depth > 1e-5f; }
            // The core segment entered the box: leave through the nearest face.
            Vector3 l = Geo.Inv(q, ps - c);
            depth = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float pen = Geo.Get(h, i) - Math.Abs(Geo.Get(l, i));
                if (pen < depth) { depth = pen; n = q * (Geo.Axis(i) * (Geo.Get(l, i) < 0f ? -1f : 1f)); }
            }
            depth += r;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; _owner = null; m_BoundsOk = false; } }

        // World-space copy of the triangles, rebuilt when the mesh or the pose changes, with a
        // coarse XZ grid of triangle indices.
        private MeshCollider _owner; private Vector3 _cp, _cs; private Quaternion _cq;
        private Vector3[] _wv; private int[] _tri, _mark; private int _stamp;
        private Vector3 _mn, _mx; private float _cell; private int _nx, _nz; private List<int>[] _grid;

        internal override bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = default; r = 0f; return false; }
        private bool Ready()
        {
            if (m_Mesh == null) return false;
            Pose(out var p, out var q, out var s);
            if (_owner == this && p == _cp && q == _cq && s == _cs) return _tri.Length > 0;
            _owner = this; _cp = p; _cq = q; _cs = s;
            Vector3[] v = m_Mesh.vertices;
            _tri = m_Mesh.triangles ?? new int[0];
            _wv = new Vector3[v.Length];
            _mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); _mx = -_mn;
            for (int i = 0; i < v.Length; i++) { _wv[i] = p + q * Geo.Mul(s, v[i]); _mn = Geo.Min(_mn, _wv[i]); _mx = Geo.Max(_mx, _wv[i]); }
            int n = _tri.Length / 3;
            _mark = new int[n];
            _cell = Math.Max(2f, (float)Math.Sqrt((_mx.x - _mn.x) * (_mx.z - _mn.z) / Math.Max(1, n / 4)));
            _nx = Math.Min(256, (int)((_mx.x - _mn.x) / _cell) + 1); _nz = Math.Min(256, (int)((_mx.z - _mn.z) / _cell) + 1);
            _grid = new List<int>[_nx * _nz];
            for (int t = 0; t < n; t++)
            {
                TriBounds(t, out var a, out var b);
                Cells(a, b, out int x0, out int z0, out int x1, out int z1);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++) (_grid[x * _nz + z] ??= new List<int>()).Add(t);
            }
            return n > 0;
        }
        private void TriBounds(int t, out Vector3 a, out Vector3 b)
        {
            Vector3 v0 = _wv[_tri[t * 3]], v1 = _wv[_tri[t * 3 + 1]], v2 = _wv[_tri[t * 3 + 2]];
            a = Geo.Min(v0, Geo.Min(v1, v2)); b = Geo.Max(v0, Geo.Max(v1, v2));
        }
        private void Cells(Vector3 a, Vector3 b, out int x0, out int z0, out int x1, out int z1)
        {
            x0 = Mathf.Clamp((int)Math.Floor((a.x - _mn.x) / _cell), 0, _nx - 1); x1 = Mathf.Clamp((int)Math.Floor((b.x - _mn.x) / _cell), 0, _nx - 1);
            z0 = Mathf.Clamp((int)Math.Floor((a.z - _mn.z) / _cell), 0, _nz - 1); z1 = Mathf.Clamp((int)Math.Floor((b.z - _mn.z) / _cell), 0, _nz - 1);
        }
        /// <summary>Triangles whose bounds meet the box min..max.</summary>
        private List<int> Near(Vector3 min, Vector3 max)
        {
            var res = new List<int>();
            if (!Geo.Overlap(min, max, _mn, _mx)) return res;
            _stamp++;
            Cells(min, max, out int x0, out int z0, out int x1, out int z1);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    var l = _grid[x * _nz + z];
                    if (l == null) continue;
                    foreach (int t in l)
                    {
                        if (_mark[t] == _stamp) continue;
                        _mark[t] = _stamp;
                        TriBounds(t, out var a, out var b);
                        if (Geo.Overlap(min, max, a, b)) res.Add(t);
                    }
                }
            return res;
        }
        private void Tri(int t, out Vector3 a, out Vector3 b, out Vector3 c) { a = _wv[_tri[t * 3]]; b = _wv[_tri[t * 3 + 1]]; c = _wv[_tri[t * 3 + 2]]; }

        internal override void Aabb(out Vector3 min, out Vector3 max)
        {
            if (Ready()) { min = _mn; max = _mx; } else min = max = transform.position;
        }
        /// <summary>
        /// Unity documents ClosestPoint for convex mesh colliders only. This stub answers for any
        /// mesh by taking the nearest point over every triangle, so a point inside a closed mesh is
        /// moved onto its surface instead of being returned as is. With no mesh assigned, it gives
        /// the transform's position.
        /// </summary>
        internal override Vector3 Closest(Vector3 p)
        {
            if (!Ready()) return transform.position;
            Vector3 best = p; float bd = float.MaxValue;
            for (int t = 0; t < _tri.Length / 3; t++)
            {
                Tri(t, out var a, out var b, out var c);
                Vector3 x = Geo.OnTri(p, a, b, c);
                float d = (x - p).sqrMagnitude;
                if (d < bd) { bd = d; best = x; }
            }
            return best;
        }
        internal override bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit h)
        {
            if (!Ready()) return false;
            // An infinite range is cut to 1e5 units for the triangle search, so in this stub a
            // mesh farther along the ray than that gives no hit. An infinite Unity raycast has no
            // such limit.
            float len = float.IsInfinity(max) ? 1e5f : max;
            Vector3 e = o + d * len;
            float bt = float.MaxValue; int bi = -1;
            foreach (int t in Near(Geo.Min(o, e), Geo.Max(o, e)))
            {
                Tri(t, out var a, out var b, out var c);
                if (Geo.RayTri(o, d, a, b, c, out float tt) && tt <= max && tt < bt) { bt = tt; bi = t; }
            }
            if (bi < 0) return false;
            Tri(bi, out var v0, out var v1, out var v2);
            h = MakeHit(this, o + d * bt, Vector3.Cross(v1 - v0, v2 - v0).normalized, bt);
            return true;
        }
        internal override float SegDist(Vector3 a, Vector3 b, float cap, out Vector3 ps, out Vector3 pc)
        {
            ps = a; pc = a + Vector3.up * 1e6f;
            if (!Ready()) return float.MaxValue;
            Vector3 e = new Vector3(cap, cap, cap);
            float best = cap;
            pc = a + Vector3.up * cap;
            foreach (int t in Near(Geo.Min(a, b) - e, Geo.Max(a, b) + e))
            {
                Tri(t, out var v0, out var v1, out var v2);
                float d = Geo.SegShape(a, b, p => Geo.OnTri(p, v0, v1, v2), out var s, out var c);
                if (d < best) { best = d; ps = s; pc = c; }
            }
            return best;
        }
        internal override bool BoxOverlap(Vector3 c, Vector3 h, Quaternion q)
        {
            if (!Ready()) return false;
            Vector3 e = Geo.Abs(q * new Vector3(h.x, 0, 0)) + Geo.Abs(q * new Vector3(0, h.y, 0)) + Geo.Abs(q * new Vector3(0, 0, h.z));
            foreach (int t in Near(c - e, c + e))
            {
                Tri(t, out var a, out var b, out var d);
                if (Geo.TriBox(Geo.Inv(q, a - c), Geo.Inv(q, b - c), Geo.Inv(q, d - c), h)) return true;
            }
            return false;
        }
        internal override bool Penetrate(Vector3 a, Vector3 b, float r, out Vector3 n, out float depth)
        {
            n = Vector3.up; depth = 0f;
            if (!Ready()) return false;
            Vector3 e = new Vector3(r, r, r), mid = (a + b) * 0.5f;
            foreach (int t in Near(Geo.Min(a, b) - e, Geo.Max(a, b) + e))
            {
                Tri(t, out var v0, out var v1, out var v2);
                float d = Geo.SegShape(a, b, p => Geo.OnTri(p, v0, v1, v2), out var ps, out var pc);
                if (d >= r) continue;
                Vector3 tn; float dep;
                if (d > 1e-5f) { tn = (ps - pc) / d; dep = r - d; }
                else
                {
                    // The core segment crosses the triangle: push it back to the side its middle is on.
                    tn = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                    if (Vector3.Dot(mid - v0, tn) < 0f) tn = -tn;
                    dep = r + Math.Max(0f, -Math.Min(Vector3.Dot(a - v0, tn), Vector3.Dot(b - v0, tn)));
                }
                if (dep > depth) { depth = dep; n = tn; }
            }
            return depth > 1e-5f;
        }
    }
}
