// Stand-in for the Unity engine (UnityEngine.dll): Rigidbody. Kinematic bodies go where they are put;
// others move by velocity and gravity each fixed step and stop on what lies below (no solver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> Live = new List<Rigidbody>();
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        private Vector3 _accel;

        internal override void OnEngineAttach() { Live.Add(this); Physics.Hook(); }
        internal override void OnEngineDetach() => Live.Remove(this);

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: _accel += force / mass; break;
                case ForceMode.Acceleration: _accel += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }

        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { _accel = Vector3.zero; return; }
            Vector3 v = (velocity + ((useGravity ? Physics.gravity : Vector3.zero) + _accel) * dt) / (1f + drag * dt);
            _accel = Vector3.zero;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            Vector3 delta = v * dt;
            if (delta.y < 0f && Bottom(out var foot))
            {
                // Ground stop: a ray down from the middle of the body's lowest face.
                if (Physics.Cast(foot + Vector3.up * 0.05f, Vector3.down, 0.05f - delta.y, Physics.AllLayers,
                        QueryTriggerInteraction.Ignore, transform, out var h))
                { delta.y = Math.Min(0f, 0.05f - h.distance); v.y = 0f; }
            }
            velocity = v;
            transform.position += delta;
        }

        private bool Bottom(out Vector3 foot)
        {
            bool any = false; Vector3 mn = default, mx = default;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.Usable || c.attachedRigidbody != this) continue;
                c.Aabb(out var a, out var b);
                if (any) { mn = Geo.Min(mn, a); mx = Geo.Max(mx, b); } else { mn = a; mx = b; any = true; }
            }
            foot = new Vector3((mn.x + mx.x) * 0.5f, mn.y, (mn.z + mx.z) * 0.5f);
            return any;
        }
    }
}
