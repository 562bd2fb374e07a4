// Stand-in for the Unity engine (UnityEngine.dll): RectTransform, Canvas, CanvasGroup (UI layout data; setting the layout places the transform as uGUI does, so position.y orders UI top to bottom).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class RectTransform : Transform
    {
        Vector2 _aMin = new Vector2(0.5f, 0.5f), _aMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _pos, _size = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _aMin; set { _aMin = value; Sync(); } }
        public Vector2 anchorMax { get => _aMax; set { _aMax = value; Sync(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Sync(); } }
        public Vector2 anchoredPosition { get => _pos; set { _pos = value; Sync(); } }
        public Vector2 sizeDelta { get => _size; set { _size = value; Sync(); } }

        // The parent's rect; a screen-space canvas root spans the screen.
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        public Rect rect
        {
            get
            {
                Vector2 s;
                var c = parent is RectTransform ? null : GetComponent<Canvas>();
                if (c != null && c.renderMode != RenderMode.WorldSpace) s = new Vector2(Screen.width, Screen.height);
                else { Rect pr = ParentRect; s = new Vector2(pr.width * (_aMax.x - _aMin.x) + _size.x, pr.height * (_aMax.y - _aMin.y) + _size.y); }
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }

        // The pivot sits at the anchor reference point plus anchoredPosition, in the parent's space.
        void Sync()
        {
            if (!(parent is RectTransform)) return;
            Rect pr = ParentRect;
            float rx = _aMin.x + (_aMax.x - _aMin.x) * _pivot.x, ry = _aMin.y + (_aMax.y - _aMin.y) * _pivot.y;
            Vector3 lp = localPosition;
            localPosition = new Vector3(pr.x + pr.width * rx + _pos.x, pr.y + pr.height * ry + _pos.y, lp.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public bool overrideSorting, pixelPerfect;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}
