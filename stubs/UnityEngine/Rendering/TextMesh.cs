// Stand-in for the Unity engine (UnityEngine.dll): TextMesh, Font and the text layout enums (data holders).
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Font : Object
    {
        public Material material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
        public Font() { }
        public static event Action<Font> textureRebuilt { add { } remove { } }  // no font atlas is ever rebuilt
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
        // A TextMesh always comes with the MeshRenderer that draws it.
        internal override void OnEngineAttach() { if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    }
}
