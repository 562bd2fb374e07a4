using UnityEngine;

namespace MELDENEX
{
    /// <summary>Shared AI queries.</summary>
    public static class AIUtil
    {
        /// <summary>
        /// True when nothing solid lies between <paramref name="from"/> and <paramref name="to"/>.
        /// Colliders of the looker and of the target are passed over; triggers never block.
        /// </summary>
        public static bool HasLineOfSight(Transform self, Vector3 from, Transform targetRoot, Vector3 to)
        {
            Vector3 d = to - from;
            float dist = d.magnitude;
            if (dist < 1e-3f) return true;
            foreach (var h in Physics.RaycastAll(from, d / dist, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var t = h.collider.transform;
                if (self != null && t.IsChildOf(self)) continue;
                if (targetRoot != null && t.IsChildOf(targetRoot)) continue;
                return false;
            }
            return true;
        }
    }
}
