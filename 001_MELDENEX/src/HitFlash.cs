using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// A brief red-white tint over a body's renderers when it is hit. Renderers are collected on
    /// add and again on Recapture, after a rig or primitive has been attached.
    /// </summary>
    public class HitFlash : MonoBehaviour
    {
        const float FlashSeconds = 0.1f;
        static Material _flashMat;

        Renderer[] _renderers = new Renderer[0];
        Material[][] _saved;
        float _left;

        void Awake() => Recapture();

        public void Recapture()
        {
            Restore();
            // Name labels are text meshes; tinting their font material would blank them.
            var all = GetComponentsInChildren<Renderer>(true);
            var keep = new System.Collections.Generic.List<Renderer>(all.Length);
            foreach (var r in all) if (r.GetComponent<TextMesh>() == null) keep.Add(r);
            _renderers = keep.ToArray();
        }

        public void Flash()
        {
            if (_renderers.Length == 0) return;
            if (_flashMat == null) _flashMat = VisualFactory.Mat(new Color(1f, 0.55f, 0.5f), true);
            if (_saved == null)
            {
                _saved = new Material[_renderers.Length][];
                for (int i = 0; i < _renderers.Length; i++)
                {
                    if (_renderers[i] == null) continue;
                    _saved[i] = _renderers[i].sharedMaterials;
                    var tint = new Material[_saved[i].Length];
                    for (int m = 0; m < tint.Length; m++) tint[m] = _flashMat;
                    _renderers[i].sharedMaterials = tint;
                }
            }
            // A hit during a flash extends it rather than stacking another.
            _left = FlashSeconds;
        }

        void Update()
        {
            if (_saved == null) return;
            _left -= Time.deltaTime;
            if (_left <= 0f) Restore();
        }

        void Restore()
        {
            if (_saved == null) return;
            for (int i = 0; i < _renderers.Length; i++)
                if (_renderers[i] != null && _saved[i] != null) _renderers[i].sharedMaterials = _saved[i];
            _saved = null;
        }
    }
}
