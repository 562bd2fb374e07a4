using UnityEngine;

namespace MELDENEX
{
    /// <summary>Shared capture framing.</summary>
    public static class HarnessFraming
    {
        /// <summary>
        /// Picks a camera eye around a subject with a clear line of sight: first from the side of
        /// <paramref name="from"/>, then eight compass directions; an eye is rejected if the view is
        /// blocked, the eye sits inside geometry, or a capsule collider is nearby. Falls back to a
        /// high three-quarter view.
        /// </summary>
        /// <remarks>distance/eyeHeight defaults are the player-eye convention.</remarks>
        public static Vector3 ClearEye(Vector3 subjectFeet, Vector3 from, out string how, float distance = 3.2f, float eyeHeight = 1.45f)
        {
            Vector3 target = subjectFeet + Vector3.up * 1.1f;
            Vector3 toward = from - subjectFeet;
            toward.y = 0f;
            // Bodies are left out of the mask for the ray and sphere tests, so the capsule check
            // below cannot see a body on that layer.
            int mask = ~(1 << GameConfig.LayerCharacters);   // no body can block a clear line
            // Pass -1 tries the side facing from; passes 0..7 step through directions every 45
            // degrees.
            for (int pass = -1; pass < 8; pass++)
            {
                Vector3 dir;
                if (pass < 0)
                {
                    // Skips the facing pass when from is almost straight above or on the subject
                    // (less than 0.1 m horizontally).
                    if (toward.sqrMagnitude < 0.01f) continue;
                    dir = toward.normalized;
                }
                else dir = Quaternion.Euler(0f, pass * 45f, 0f) * Vector3.forward;
                Vector3 eye = subjectFeet + dir * distance + Vector3.up * eyeHeight;
                Vector3 d = target - eye;
                // The ray stops 0.3 m short of the target so that the subject's own geometry does
                // not count as a block.
                if (Physics.Raycast(eye, d.normalized, d.magnitude - 0.3f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckSphere(eye, 0.45f, mask, QueryTriggerInteraction.Ignore)) continue;
                bool capsuleNear = false;
                foreach (var c in Physics.OverlapSphere(eye, 2.2f, mask, QueryTriggerInteraction.Ignore))
                    if (c is CapsuleCollider) { capsuleNear = true; break; }
                if (capsuleNear) continue;
                how = $"dir=({dir.x:0.00},{dir.z:0.00}) eye={eye}";
                return eye;
            }
            how = "no clear ground framing - high three-quarter";
            // Fallback position 2.2 m to the side and 3 m up from the chest target, taken with no
            // clearance checks.
            return target + new Vector3(2.2f, 3.0f, -2.2f);
        }
    }
}
