/*
 * Three small visual components. LabelRange hides a label's renderer when it is beyond
 * GameConfig.LabelViewDistance from the main camera. FlickerLight jitters a light's intensity with
 * Perlin noise. FadeAndDestroy waits for a delay, shrinks the object to nothing and then destroys
 * it. Each works alone on its own GameObject and shares no state with the others.
 */
namespace MELDENEX
{
    using UnityEngine;

    // "Pipboy eyes": label only within ~35 m. Renderer toggled off (not destroyed)
    // so the DayLabel keeps the GC-free UpdateMeshInPlace path.
    public class LabelRange : MonoBehaviour
    {
        private Renderer _r;

        private void Awake() => _r = GetComponent<Renderer>();

        private void LateUpdate()
        {
            if (_r == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            const float R2 = GameConfig.LabelViewDistance * GameConfig.LabelViewDistance;
            bool near = (transform.position - cam.transform.position).sqrMagnitude <= R2;
            // Sets enabled only when the value changes, and compares squared distances so no
            // square root is needed.
            if (_r.enabled != near) _r.enabled = near;
        }
    }

    public class FlickerLight : MonoBehaviour
    {
        public float BaseIntensity = 1.6f;
        public float Amount = 0.35f;
        private Light _light;
        private float _seed;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _seed = Random.value * 100f;
        }

        private void Update()
        {
            if (_light == null) return;
            float n = Mathf.PerlinNoise(_seed, Time.time * 6f);
            // Noise in 0..1 maps to BaseIntensity plus or minus Amount, so the defaults span 1.25
            // to 1.95; the random seed keeps lights out of step.
            _light.intensity = BaseIntensity + (n - 0.5f) * 2f * Amount;
        }
    }

    // Scorch marks: shrink out over the last ~1.5 s of lifetime
    public class FadeAndDestroy : MonoBehaviour
    {
        public float Delay = 10f;
        public float ShrinkTime = 1.5f;
        private float _t;
        private Vector3 _initialScale;
        private bool _captured;

        private void Update()
        {
            // Capture runtime-spawned scale once so shrink starts from it
            if (!_captured)
            {
                _initialScale = transform.localScale;
                _captured = true;
            }

            _t += Time.deltaTime;
            if (_t < Delay) return;
            // k falls from 1 to 0 over ShrinkTime once Delay has passed; with the defaults, the
            // scale is halved at 10.75 s and the object is destroyed at 11.5 s.
            float k = 1f - Mathf.Clamp01((_t - Delay) / ShrinkTime);
            if (k <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            transform.localScale = _initialScale * k;
        }
    }
}
