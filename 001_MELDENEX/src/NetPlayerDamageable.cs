using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Attached to a remote player proxy. Forwards hits on the proxy to the
    /// networked player's character and reports its death state.
    /// </summary>
    public class NetPlayerDamageable : MonoBehaviour, IDamageable
    {
        public NetPlayer Net;

        /// <summary>
        /// A proxy with no network player or character counts as dead, so it stops being a valid
        /// target.
        /// </summary>
        public bool IsDead => Net == null || Net.Character == null || Net.Character.IsDead;

        public void TakeDamage(float amount, Transform source)
        {
            // Does nothing when Net or Character is null; the hit is dropped rather than failing.
            Net?.Character?.Damage(amount, source, false);
        }
    }
}
