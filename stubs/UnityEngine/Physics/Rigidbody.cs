// Stand-in for the Unity engine (UnityEngine.dll): Rigidbody. Kinematic bodies go where they are put;
// others fall under gravity each fixed step and stop on what lies below (no solver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> Live = new List<Rigidbody>();
        public bool isKinematic { get; set; }
        private Vector3 m_Velocity;

        internal override void OnEngineAttach() { Live.Add(this); Physics.Hook(); }
        internal override void OnEngineDetach() => Live.Remove(this);

        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            Vector3 v = m_Velocity + Physics.gravity * dt, delta = v * dt;
            if (delta.y < 0f && Bottom(out var foot)
                && Physics.Cast(foot + Vector3.up * 0.05f, Vector3.down, 0.05f - delta.y, Physics.AllLayers, QueryTriggerInteraction.Ignore, transform, out var h))
            { delta.y = Math.Min(0f, 0.05f - h.distance); v.y = 0f; }
            m_Velocity = v;
            transform.position += delta;
        }

        /// <summary>Middle of the lowest face of the body's colliders.</summary>
        private bool Bottom(out Vector3 foot)
        {
            bool any = false; Vector3 mn = default, mx = default;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled || c.attachedRigidbody != this) continue;
                c.CachedAabb(out var a, out var b);
                if (any) { mn = Geo.Min(mn, a); mx = Geo.Max(mx, b); } else { mn = a; mx = b; any = true; }
            }
            foot = new Vector3((mn.x + mx.x) * 0.5f, mn.y, (mn.z + mx.z) * 0.5f);
            return any;
        }
    }
}
