using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Jolts its own node (ShakeHolder, between the look pivot and the camera) with a jitter
    /// that dies away. Blasts add to it through <see cref="Add"/>.
    /// </summary>
    public class CameraShake : MonoBehaviour
    {
        static CameraShake _active;
        float _shake;

        /// <summary>Adds shake, 0..1; the total is capped at 1.</summary>
        public static void Add(float amount01)
        {
            if (_active != null) _active._shake = Mathf.Clamp01(_active._shake + Mathf.Clamp01(amount01));
        }

        void OnEnable() => _active = this;
        void OnDisable() { if (_active == this) _active = null; }

        void LateUpdate()
        {
            if (_shake <= 0f) return;
            // About 0.6 s from full shake to rest; the jitter scales with the square, so it fades
            // out softly.
            _shake = Mathf.Max(0f, _shake - 1.6f * Time.deltaTime);
            float s = _shake * _shake;
            transform.localPosition = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (0.06f * s);
            transform.localRotation = Quaternion.Euler(Random.Range(-1f, 1f) * 3f * s, Random.Range(-1f, 1f) * 3f * s, Random.Range(-1f, 1f) * 2f * s);
        }
    }
}
