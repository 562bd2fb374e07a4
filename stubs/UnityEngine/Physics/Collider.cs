// Stand-in for the Unity engine (UnityEngine.dll): Collider base, RaycastHit and the physics enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Unity gives the attached Rigidbody's transform here when the hit collider has one. This
        /// stub always gives the collider's own transform, so a hit on a child collider of a body
        /// returns the child.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>Base of every shape; the geometry works in world space from the transform's pose.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> Live = new List<Collider>();
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        internal Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        // World bounds cached against the transform's matrix; shape setters clear m_BoundsOk.
        internal bool m_BoundsOk;
        Matrix4x4 m_BoundsKey;
        Vector3 m_Min, m_Max;
        internal void CachedAabb(out Vector3 min, out Vector3 max)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            if (!m_BoundsOk || m.m03 != m_BoundsKey.m03 || m.m13 != m_BoundsKey.m13 || m.m23 != m_BoundsKey.m23 || m.m00 != m_BoundsKey.m00
                || m.m10 != m_BoundsKey.m10 || m.m20 != m_BoundsKey.m20 || m.m01 != m_BoundsKey.m01 || m.m11 != m_BoundsKey.m11
                || m.m21 != m_BoundsKey.m21 || m.m02 != m_BoundsKey.m02 || m.m12 != m_BoundsKey.m12 || m.m22 != m_BoundsKey.m22)
            { Aabb(out m_Min, out m_Max); m_BoundsKey = m; m_BoundsOk = true; }
            min = m_Min; max = m_Max;
        }

        internal override void OnEngineAttach() { Live.Add(this); Physics.Hook(); }
        internal override void OnEngineDetach() => Live.Remove(this);
        internal bool Usable => m_Enabled && this != null && gameObject.activeInHierarchy;

        internal void Pose(out Vector3 p, out Quaternion q, out Vector3 s)
        {
            Transform t = transform;
            p = t.position; q = t.rotation; s = t.lossyScale;
        }

        // Shape queries, all in world space; the defaults serve the round shapes (sphere, capsule,
        // controller), which give a core segment and radius. Closest returns p itself inside a solid.
        internal virtual bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = transform.position; r = 0f; return true; }
        internal virtual void Aabb(out Vector3 min, out Vector3 max)
        {
            Round(out var a, out var b, out float r);
            Vector3 e = new Vector3(r, r, r);
            min = Geo.Min(a, b) - e; max = Geo.Max(a, b) + e;
        }
        internal virtual Vector3 Closest(Vector3 p)
        {
            Round(out var a, out var b, out float r);
            Vector3 q = Geo.OnSeg(a, b, p), d = p - q;
            float m = d.magnitude;
            return m <= r ? p : q + d * (r / m);
        }
        internal virtual bool RayHit(Vector3 o, Vector3 d, float max, ref RaycastHit h)
        {
            Round(out var a, out var b, out float r);
            if (!Geo.RayCapsule(o, d, a, b, r, out float t, out var n) || t > max) return false;
            h = MakeHit(this, o + d * t, n, t);
            return true;
        }
        /// <summary>Distance from segment ab to the shape (0 when they meet); ps on the segment, pc on the shape.</summary>
        internal virtual float SegDist(Vector3 a, Vector3 b, float cap, out Vector3 ps, out Vector3 pc)
        {
            Round(out var ra, out var rb, out float r);
            Geo.SegSeg(a, b, ra, rb, out ps, out var q);
            Vector3 d = ps - q;
            float m = d.magnitude;
            pc = m <= r ? ps : q + d * (r / m);
            return Math.Max(0f, m - r);
        }
        internal virtual bool BoxOverlap(Vector3 c, Vector3 h, Quaternion q)
        {
            Round(out var a, out var b, out float r);
            return Geo.SegShape(a, b, p => Geo.OnBox(c, h, q, p), out _, out _) <= r;
        }
        /// <summary>How deep, and along which normal, a capsule (segment ab, radius r) sinks into the shape.</summary>
        internal virtual bool Penetrate(Vector3 a, Vector3 b, float r, out Vector3 n, out float depth)
        {
            Round(out var ra, out var rb, out float rr);
            Geo.SegSeg(a, b, ra, rb, out var ps, out var q);
            float m = (ps - q).magnitude;
            n = m > 1e-6f ? (ps - q) / m : Vector3.up;
            depth = r + rr - m;
            return depth > 1e-5f;
        }

        internal static RaycastHit MakeHit(Collider c, Vector3 p, Vector3 n, float t) =>
            new RaycastHit { m_Collider = c, point = p, normal = n, distance = t };
    }

    internal static class Geo
    {
        internal static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Abs(Vector3 a) => new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Inv(Quaternion q, Vector3 v) => new Quaternion(-q.x, -q.y, -q.z, q.w) * v;
        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        internal static bool Overlap(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1) =>
            a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;

        internal static Vector3 OnBox(Vector3 c, Vector3 h, Quaternion q, Vector3 p)
        {
            Vector3 l = Inv(q, p - c);
            return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        }

        internal static Vector3 OnSeg(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>Closest points of segments p1q1 and p2q2.</summary>
        internal static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        /// <summary>Golden-section search along segment ab for the point nearest a convex shape.</summary>
        internal static float SegShape(Vector3 a, Vector3 b, Func<Vector3, Vector3> f, out Vector3 ps, out Vector3 pc)
        {
            Vector3 ab = b - a;
            if (ab.sqrMagnitude < 1e-10f) { ps = a; pc = f(a); return (ps - pc).magnitude; }
            const float g = 0.618034f;
            float lo = 0f, hi = 1f, x1 = hi - g, x2 = g;
            float D(float s) { Vector3 p = a + ab * s; return (p - f(p)).sqrMagnitude; }
            float f1 = D(x1), f2 = D(x2);
            for (int i = 0; i < 28; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = D(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = D(x2); }
            }
            ps = a + ab * ((lo + hi) * 0.5f); pc = f(ps);
            return (ps - pc).magnitude;
        }

        /// <summary>Closest point of triangle abc to p (Ericson).</summary>
        internal static Vector3 OnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        /// <summary>Ray against a triangle's front face (Moller-Trumbore).</summary>
        internal static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (det < 1e-9f) return false; // back face (Cross(e1, e2) along d) or parallel
            float inv = 1f / det;
            Vector3 tv = o - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
            if (k <= 0f || b > 0f) return false;
            float disc = b * b - k;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return true;
        }

        /// <summary>Ray against a capsule from outside; gives distance and normal.</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((o - OnSeg(a, b, o)).sqrMagnitude <= r * r) return false;
            if (RaySphere(o, d, a, r, out float ta) && ta < t) { t = ta; n = (o + d * ta - a) / r; }
            if (RaySphere(o, d, b, r, out float tb) && tb < t) { t = tb; n = (o + d * tb - b) / r; }
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = ab / len, m = o - a, md = m - u * Vector3.Dot(m, u), nd = d - u * Vector3.Dot(d, u);
                float qa = Vector3.Dot(nd, nd), qb = 2f * Vector3.Dot(md, nd), qc = Vector3.Dot(md, md) - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    Vector3 p = o + d * tc;
                    float s = Vector3.Dot(p - a, u);
                    if (tc >= 0f && s >= 0f && s <= len && tc < t) { t = tc; n = (p - (a + u * s)) / r; }
                }
            }
            return !float.IsInfinity(t);
        }

        static bool Sep(Vector3 l, Vector3 d, Vector3 ha, Vector3[] ax, Vector3 hb, Vector3[] bx)
        {
            if (l.sqrMagnitude < 1e-10f) return false;
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++) { ra += Get(ha, i) * Math.Abs(Vector3.Dot(ax[i], l)); rb += Get(hb, i) * Math.Abs(Vector3.Dot(bx[i], l)); }
            return Math.Abs(Vector3.Dot(d, l)) > ra + rb;
        }

        /// <summary>Oriented boxes (centre, half extents, rotation) overlap: separating axis test.</summary>
        internal static bool BoxBox(Vector3 ca, Vector3 ha, Quaternion qa, Vector3 cb, Vector3 hb, Quaternion qb)
        {
            var ax = new[] { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            var bx = new[] { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            Vector3 d = cb - ca;
            for (int i = 0; i < 3; i++)
            {
                if (Sep(ax[i], d, ha, ax, hb, bx) || Sep(bx[i], d, ha, ax, hb, bx)) return false;
                for (int j = 0; j < 3; j++) if (Sep(Vector3.Cross(ax[i], bx[j]), d, ha, ax, hb, bx)) return false;
            }
            return true;
        }

        /// <summary>Triangle (in the box's frame) against a box of half extents h at the origin.</summary>
        internal static bool TriBox(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
        {
            bool Out(Vector3 l)
            {
                float p0 = Vector3.Dot(v0, l), p1 = Vector3.Dot(v1, l), p2 = Vector3.Dot(v2, l);
                float r = h.x * Math.Abs(l.x) + h.y * Math.Abs(l.y) + h.z * Math.Abs(l.z);
                return Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r;
            }
            for (int i = 0; i < 3; i++) if (Out(Axis(i))) return false;
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            if (Out(Vector3.Cross(e0, e1))) return false;
            foreach (var e in new[] { e0, e1, e2 })
                for (int i = 0; i < 3; i++) if (Out(Vector3.Cross(Axis(i), e))) return false;
            return true;
        }
    }
}
