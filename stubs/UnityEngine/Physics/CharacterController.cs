// Stand-in for the Unity engine (UnityEngine.dll): CharacterController, an upright capsule moved by
// Move with move-then-push-out steps, sliding along walls and stepping up low ledges.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        Vector3 m_Center;
        public Vector3 center { get => m_Center; set { m_Center = value; m_BoundsOk = false; } }
        float m_Radius = 0.5f;
        public float radius { get => m_Radius; set { m_Radius = value; m_BoundsOk = false; } }
        float m_Height = 2f;
        public float height { get => m_Height; set { m_Height = value; m_BoundsOk = false; } }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            Pose(out var p, out var q, out var s);
            Vector3 c = p + q * Geo.Mul(s, center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - r);
            a = c - Vector3.up * half; b = c + Vector3.up * half;
            return true;
        }

        /// <summary>
        /// Contacts met during the move send no OnControllerColliderHit message here, unlike Unity,
        /// which sends one for each hit.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // An inactive or disabled controller quietly returns None here; Unity returns None too
            // but logs an error about Move on an inactive controller.
            if (!Usable) return CollisionFlags.None;
            Transform tr = transform;
            Vector3 start = tr.position;
            Round(out var a, out var b, out float r);
            Vector3 off = a - start, seg = b - a;
            float reach = r + stepOffset + motion.magnitude + 0.2f;
            Vector3 e = new Vector3(reach, reach, reach), mn = Geo.Min(a, b) - e, mx = Geo.Max(a, b) + e;
            var near = new List<Collider>();
            foreach (var c in Live)
            {
                if (c == this || c.isTrigger || !c.enabled) continue;
                c.CachedAabb(out var cmn, out var cmx);
                if (Geo.Overlap(mn, mx, cmn, cmx) && c.Usable && !Physics.Under(c, tr)) near.Add(c);
            }
            float cosSlope = (float)Math.Cos(slopeLimit * Math.PI / 180.0);
            int n = Mathf.Clamp((int)Math.Ceiling(motion.magnitude / Math.Max(0.01f, r * 0.5f)), 1, 64);
            Vector3 step = motion / n, pos = start;
            CollisionFlags flags = CollisionFlags.None;
            for (int i = 0; i < n; i++)
            {
                Vector3 prev = pos;
                pos += step;
                CollisionFlags f = Resolve(ref pos, near, off, seg, r, cosSlope, out bool blocked);
                if (blocked && stepOffset > 0f && (step.x != 0f || step.z != 0f)
                    && (isGrounded || (flags & CollisionFlags.Below) != 0))
                {
                    // Step up onto walkable ground just ahead: lift, move across, then lower in small steps
                    // until it rests on the ledge.
                    Vector3 up = prev + new Vector3(step.x, stepOffset, step.z), down = up;
                    Vector3 ahead = prev + off + new Vector3(step.x, 0f, step.z).normalized * (r + 0.05f) + Vector3.up * (stepOffset - r + 0.02f);
                    if (Ledge(ahead, near, cosSlope, stepOffset + 0.01f) && !Hits(up, near, off, seg, r))
                    {
                        // While settling, any upward-facing contact (the ledge's edge too) holds it up.
                        CollisionFlags g = CollisionFlags.None;
                        float drop = stepOffset - Math.Min(step.y, 0f);
                        for (float k = 0f; k < drop && g == CollisionFlags.None; k += 0.05f)
                        {
                            down.y -= Math.Min(0.05f, drop - k);
                            g = Resolve(ref down, near, off, seg, r, 0.2f, out _);
                        }
                        if (g != CollisionFlags.None && down.y > prev.y + 1e-3f && down.y - prev.y <= stepOffset + 1e-3f) { pos = down; f = g | CollisionFlags.Below; }
                    }
                }
                flags |= f;
            }
            if (motion.y <= 0f && (flags & CollisionFlags.Below) == 0)
            {
                Vector3 probe = pos + Vector3.down * 0.03f;
                if ((Resolve(ref probe, near, off, seg, r, cosSlope, out _) & CollisionFlags.Below) != 0) flags |= CollisionFlags.Below;
            }
            tr.position = pos;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        /// <summary>Is the first thing straight below the point walkable ground (a ledge to step onto)?</summary>
        static bool Ledge(Vector3 from, List<Collider> near, float cosSlope, float len)
        {
            RaycastHit best = default;
            foreach (var c in near)
            {
                RaycastHit h = default;
                if (c.RayHit(from, Vector3.down, len, ref h) && (best.collider == null || h.distance < best.distance)) best = h;
            }
            return best.collider != null && best.normal.y >= cosSlope;
        }

        static bool Hits(Vector3 pos, List<Collider> near, Vector3 off, Vector3 seg, float r)
        {
            foreach (var c in near) if (c.Penetrate(pos + off, pos + off + seg, r, out _, out float d) && d > 1e-3f) return true;
            return false;
        }

        /// <summary>Pushes the capsule at pos out of the nearby colliders: walkable contacts lift it straight up,
        /// ceilings push it down, others block it.</summary>
        static CollisionFlags Resolve(ref Vector3 pos, List<Collider> near, Vector3 off, Vector3 seg, float r, float cosSlope, out bool blocked)
        {
            CollisionFlags f = CollisionFlags.None;
            blocked = false;
            for (int it = 0; it < 6; it++)
            {
                bool moved = false;
                foreach (var c in near)
                {
                    if (!c.Penetrate(pos + off, pos + off + seg, r, out var n, out float depth)) continue;
                    if (n.y >= cosSlope) { pos.y += depth / n.y; f |= CollisionFlags.Below; }
                    else if (n.y < -0.3f) { pos += n * depth; f |= CollisionFlags.Above; }
                    else
                    {
                        // Walls and too-steep faces push back level, so they neither lift nor hold it up.
                        Vector3 h = new Vector3(n.x, 0f, n.z);
                        float l = h.magnitude;
                        pos += l > 1e-4f ? h * (depth / (l * l)) : n * depth;
                        blocked = true; f |= CollisionFlags.Sides;
                    }
                    moved = true;
                }
                if (!moved) break;
            }
            return f;
        }
    }
}
