/*
 * Builds uGUI objects in code: every helper creates a GameObject with a RectTransform under a
 * parent, and Panel, Label and Button all layer on Rect, so each element follows the same anchor
 * and pivot rule. Button combines Panel and Label, giving an Image with a child Text stretched
 * over it. The colours the panels share live here as static fields, and the font is loaded once on
 * first use and then cached.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>
    /// Builds the uGUI pieces every panel is made of. Where a call gives equal anchors the pivot
    /// sits on them too, so a (0,1) anchor places the element by its top-left corner.
    /// </summary>
    public static class UIFactory
    {
        public static readonly Color PanelBg = new Color(0.06f, 0.055f, 0.05f, 0.94f);
        public static readonly Color PanelBg2 = new Color(0.16f, 0.15f, 0.13f, 0.95f);
        public static readonly Color Accent = new Color(0.92f, 0.62f, 0.28f, 1f);
        public static readonly Color AccentCold = new Color(0.55f, 0.75f, 0.90f, 1f);
        public static readonly Color TextMain = new Color(0.88f, 0.85f, 0.80f, 1f);
        public static readonly Color TextDim = new Color(0.55f, 0.53f, 0.49f, 1f);

        static Font _font;
        /// <summary>
        /// The built-in font is fetched on the first Label and kept in _font; the != null test uses
        /// Unity's overloaded equality, so a destroyed font would be fetched again.
        /// </summary>
        static Font UiFont => _font != null ? _font : (_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));

        /// <summary>A screen-space canvas scaled from 1920x1080; higher sort orders draw on top.</summary>
        public static Canvas CreateCanvas(string name, int sortOrder)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match of 0.5 blends the width and height ratios logarithmically; on a 3840x1080
            // screen the ratios 2 and 1 give a scale of about 1.41.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster the buttons on this canvas would receive no clicks.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>A plain rect; equal anchors also become the pivot.</summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            // Passing false keeps local values, so the anchors and position set next are relative
            // to the parent.
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            // With anchors (0,1)/(0,1) the pivot becomes (0,1), so pos (24,-60) puts the top-left
            // corner 24 right of and 60 below the parent's top-left. Stretched anchors keep a
            // centre pivot, and then pos and size act as offsets from the stretched area.
            rt.pivot = anchorMin == anchorMax ? anchorMin : new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>A full-parent coloured backdrop.</summary>
        public static Image Stretch(string name, Transform parent, Color color)
            => Panel(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, color);

        /// <summary>
        /// An Image tinted with the colour on a Rect; Stretch passes anchors (0,0)-(1,1) and a zero
        /// size, so its result exactly fills the parent.
        /// </summary>
        public static Image Panel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size, Color color)
        {
            var img = Rect(name, parent, anchorMin, anchorMax, pos, size).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        public static Text Label(string name, Transform parent, string text, int fontSize, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size, TextAnchor align = TextAnchor.UpperLeft)
        {
            var t = Rect(name, parent, anchorMin, anchorMax, pos, size).gameObject.AddComponent<Text>();
            t.font = UiFont;
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = align;
            // Labels let clicks pass through, so a button's caption does not take the clicks meant
            // for the button beneath it.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A panel-coloured button with a centred caption; the caption is the button's only Text.</summary>
        public static Button Button(string name, Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pos, Vector2 size, UnityAction onClick, int fontSize)
        {
            var bg = Panel(name, parent, anchorMin, anchorMax, pos, size, PanelBg2);
            var b = bg.gameObject.AddComponent<Button>();
            // The panel image becomes the graphic the button tints on hover and press.
            b.targetGraphic = bg;
            Label("Text", bg.transform, label, fontSize, TextMain, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, TextAnchor.MiddleCenter);
            // With a null onClick the button is still created but does nothing.
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }
    }
}
