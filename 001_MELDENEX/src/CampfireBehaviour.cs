/*
 * Keeps static lists of enabled campfires and workbenches, added in OnEnable and removed in
 * OnDisable, so AnyNear can test whether any lies within a radius of a point. Campfires also get a
 * flickering orange point light child unless headless.
 */
namespace MELDENEX
{
    public class CampfireBehaviour : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Shared by every campfire and holds only enabled instances.
        /// </summary>
        public static readonly System.Collections.Generic.List<CampfireBehaviour> All = new System.Collections.Generic.List<CampfireBehaviour>();

        private void OnEnable()
        {
            All.Add(this);
            // A re-enabled campfire keeps the light it made the first time.
            if (Net.Headless || transform.Find("FireLight") != null) return;
            var fire = new UnityEngine.GameObject("FireLight");
            fire.transform.SetParent(transform, false);
            fire.transform.localPosition = new UnityEngine.Vector3(0f, 0.7f, 0f);
            var l = fire.AddComponent<UnityEngine.Light>();
            l.type = UnityEngine.LightType.Point;
            l.color = new UnityEngine.Color(1f, 0.58f, 0.22f);
            l.range = 14f;
            var f = fire.AddComponent<FlickerLight>();
            f.BaseIntensity = 9f;
        }
        private void OnDisable() => All.Remove(this);
        public static bool AnyNear(UnityEngine.Vector3 pos, float radius = 4f)
        {
            // Squared distances avoid a square root: with the default radius 4, a fire 3 units
            // away gives 9 <= 16 and returns true. Destroyed entries are skipped.
            foreach (var c in All) if (c != null && (c.transform.position - pos).sqrMagnitude <= radius * radius) return true;
            return false;
        }
    }

    public class WorkbenchBehaviour : UnityEngine.MonoBehaviour
    {
        public static readonly System.Collections.Generic.List<WorkbenchBehaviour> All = new System.Collections.Generic.List<WorkbenchBehaviour>();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        public static bool AnyNear(UnityEngine.Vector3 pos, float radius = 4f)
        {
            // The same test as for campfires, over workbenches only.
            foreach (var c in All) if (c != null && (c.transform.position - pos).sqrMagnitude <= radius * radius) return true;
            return false;
        }
    }
}
