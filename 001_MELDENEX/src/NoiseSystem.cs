using System;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Server-side noise events: anything loud announces where it happened and how far it carries.
    /// Only the authoritative side emits.
    /// </summary>
    public static class NoiseSystem
    {
        public static event Action<Vector3, float, Transform> OnNoise;

        public static void Emit(Vector3 position, float radius, Transform source = null)
        {
            // On a client this does nothing, so listeners only ever hear noise from the
            // authoritative side.
            if (!Net.ServerRole) return;
            // A zero or negative radius carries nowhere and is dropped.
            if (radius <= 0f) return;
            OnNoise?.Invoke(position, radius, source);
        }

        /// <summary>
        /// Drops every subscriber at once; anything still listening must subscribe again.
        /// </summary>
        public static void Clear() => OnNoise = null;
    }
}
