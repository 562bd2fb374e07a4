// Stand-in for the Unity engine (UnityEngine.dll): Physics queries answered geometrically, bodies
// stepped and trigger messages sent each fixed step (no dynamics solver).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        /// <summary>
        /// Unity's Physics.gravity and Physics.queriesHitTriggers are public properties that
        /// scripts can set. Here gravity is a fixed internal value and queriesHitTriggers is an
        /// internal field.
        /// </summary>
        internal static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        /// <summary>Every collider the ray meets, one hit each, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var res = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return res.ToArray();
            foreach (var c in Live)
            {
                RaycastHit h = default;
                if (Near(c, origin, d, maxDistance) && Pass(c, layerMask, queryTriggerInteraction) && c.RayHit(origin, d, maxDistance, ref h)) res.Add(h);
            }
            return res.ToArray();
        }

        /// <summary>A sphere swept along the direction; colliders it starts in give distance 0, point zero and normal -direction.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Box(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = Box(center, halfExtents, orientation, mask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // --- Implementation ---
        private static List<Collider> Live => Collider.Live;

        internal static bool Pass(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Usable || (mask & (1 << c.gameObject.layer)) == 0) return false;
            return !c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        internal static bool Under(Collider c, Transform root)
        {
            for (Transform t = c.transform; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        /// <summary>Nearest ray hit; colliders under skip (if given) are left out.</summary>
        internal static bool Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q, Transform skip, out RaycastHit best)
        {
            best = default;
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return false;
            bool any = false;
            foreach (var c in Live)
            {
                RaycastHit h = default;
                if (!Near(c, o, d, max) || !Pass(c, mask, q) || (skip != null && Under(c, skip)) || !c.RayHit(o, d, max, ref h)) continue;
                best = h; max = h.distance; any = true;
            }
            return any;
        }

        /// <summary>Does the ray's first max units pass through the collider's cached bounds?</summary>
        static bool Near(Collider c, Vector3 o, Vector3 d, float max)
        {
            if (!c.enabled) return false;
            c.CachedAabb(out var mn, out var mx);
            float t0 = 0f, t1 = max;
            for (int i = 0; i < 3; i++)
            {
                float oi = Geo.Get(o, i), di = Geo.Get(d, i), lo = Geo.Get(mn, i), hi = Geo.Get(mx, i);
                if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return false; continue; }
                float ta = (lo - oi) / di, tb = (hi - oi) / di;
                if (ta > tb) { float x = ta; ta = tb; tb = x; }
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Sphere sweep by conservative advancement: step by the gap until it closes.</summary>
        static List<RaycastHit> Sweep(Vector3 a, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var res = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return res;
            // An infinite distance is cut to 1e5 units, and each collider gets at most 96
            // advancing steps. A long sweep, or one that grazes a surface, can therefore end
            // without a hit, whereas Unity's SphereCastAll has neither limit.
            float len = float.IsInfinity(max) ? 1e5f : max;
            Vector3 e = new Vector3(r, r, r), mn = Geo.Min(a, a + d * len) - e, mx = Geo.Max(a, a + d * len) + e;
            foreach (var c in Live)
            {
                if (!c.enabled) continue;
                c.CachedAabb(out var cmn, out var cmx);
                if (!Geo.Overlap(mn, mx, cmn, cmx) || !Pass(c, mask, q)) continue;
                float t = 0f, cap = r + Math.Max(1f, r);
                for (int it = 0; it < 96 && t <= len; it++)
                {
                    Vector3 p = a + d * t;
                    float dist = c.SegDist(p, p, cap, out var ps, out var pc);
                    if (dist <= r + 1e-4f)
                    {
                        Vector3 n = ps - pc;
                        if (it == 0 && dist < r - 1e-4f) res.Add(Collider.MakeHit(c, Vector3.zero, -d, 0f));
                        else res.Add(Collider.MakeHit(c, pc, n.sqrMagnitude > 1e-12f ? n.normalized : -d, t));
                        break;
                    }
                    t += Math.Max(dist - r, 1e-4f);
                }
            }
            return res;
        }

        static List<Collider> Overlap(Vector3 a, float r, int mask, QueryTriggerInteraction q)
        {
            var res = new List<Collider>();
            Vector3 e = new Vector3(r, r, r);
            foreach (var c in Live)
            {
                if (!c.enabled) continue;
                c.CachedAabb(out var cmn, out var cmx);
                if (Geo.Overlap(a - e, a + e, cmn, cmx) && Pass(c, mask, q) && c.SegDist(a, a, r + 1f, out _, out _) <= r) res.Add(c);
            }
            return res;
        }

        static List<Collider> Box(Vector3 center, Vector3 half, Quaternion rot, int mask, QueryTriggerInteraction q)
        {
            if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) rot = Quaternion.identity;
            var res = new List<Collider>();
            Vector3 e = Geo.Abs(rot * new Vector3(half.x, 0, 0)) + Geo.Abs(rot * new Vector3(0, half.y, 0)) + Geo.Abs(rot * new Vector3(0, 0, half.z));
            foreach (var c in Live)
            {
                if (!c.enabled) continue;
                c.CachedAabb(out var cmn, out var cmx);
                if (Geo.Overlap(center - e, center + e, cmn, cmx) && Pass(c, mask, q) && c.BoxOverlap(center, half, rot)) res.Add(c);
            }
            return res;
        }

        /// <summary>Do two colliders touch? Mesh against mesh is not answered.</summary>
        internal static bool Touch(Collider x, Collider y)
        {
            x.CachedAabb(out var a0, out var a1); y.CachedAabb(out var b0, out var b1);
            if (!Geo.Overlap(a0, a1, b0, b1)) return false;
            if (y.Round(out var p, out var q, out var r)) return x.SegDist(p, q, r + 1f, out _, out _) <= r;
            if (x.Round(out p, out q, out r)) return y.SegDist(p, q, r + 1f, out _, out _) <= r;
            if (x is BoxCollider bx) { bx.World(out var c, out var h, out var rot); return y.BoxOverlap(c, h, rot); }
            if (y is BoxCollider by) { by.World(out var c, out var h, out var rot); return x.BoxOverlap(c, h, rot); }
            return false;
        }

        // --- Fixed step: bodies, then triggers ---
        static bool _hooked;
        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            EngineLoop.FixedStep += Step;
        }

        sealed class PairEq : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) a, (Collider, Collider) b) => ReferenceEquals(a.Item1, b.Item1) && ReferenceEquals(a.Item2, b.Item2);
            public int GetHashCode((Collider, Collider) p) => RuntimeHelpers.GetHashCode(p.Item1) * 31 + RuntimeHelpers.GetHashCode(p.Item2);
        }
        static HashSet<(Collider, Collider)> _pairs = new HashSet<(Collider, Collider)>(new PairEq());

        static void Step(float dt)
        {
            foreach (var rb in Rigidbody.Live.ToArray()) if (rb != null) rb.Step(dt);
            var now = new HashSet<(Collider, Collider)>(new PairEq());
            var all = Live.ToArray();
            var bodies = new List<(Collider, Rigidbody)>();
            foreach (var rb in Rigidbody.Live)
                if (rb != null && rb.gameObject.activeInHierarchy)
                    foreach (var c in rb.GetComponentsInChildren<Collider>())
                        if (c.enabled && c.attachedRigidbody == rb) bodies.Add((c, rb));
            foreach (var c in all)
                if (c is CharacterController && c.Usable && c.attachedRigidbody == null) bodies.Add((c, null));
            // Each body's bounds once per step: a trigger is tested only against bodies whose bounds it meets.
            var boxes = new (Vector3, Vector3)[bodies.Count];
            for (int i = 0; i < bodies.Count; i++) bodies[i].Item1.CachedAabb(out boxes[i].Item1, out boxes[i].Item2);
            foreach (var t in all)
            {
                if (!t.isTrigger || !t.Usable) continue;
                t.CachedAabb(out var t0, out var t1);
                Rigidbody trb = t.attachedRigidbody;
                for (int i = 0; i < bodies.Count; i++)
                {
                    var (b, brb) = bodies[i];
                    // Layers play no part in trigger pairs in this stub. In Unity, the layer
                    // collision matrix can stop two layers from raising trigger messages.
                    if (Geo.Overlap(t0, t1, boxes[i].Item1, boxes[i].Item2) && b != t && (brb == null || brb != trb)
                        && !(b.isTrigger && now.Contains((b, t))) && Touch(t, b)) now.Add((t, b));
                }
            }
            foreach (var p in now)
                Send(p.Item1, p.Item2, _pairs.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in _pairs)
                if (!now.Contains(p)) Send(p.Item1, p.Item2, "OnTriggerExit");
            _pairs = now;
        }

        static void Send(Collider t, Collider b, string msg)
        {
            if (t != null) Tell(t, b, msg);
            if (b != null) Tell(b, t, msg);
        }

        static void Tell(Collider self, Collider other, string msg)
        {
            GameObject go = self.gameObject;
            go.SendMessage(msg, other, SendMessageOptions.DontRequireReceiver);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go) rb.gameObject.SendMessage(msg, other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
