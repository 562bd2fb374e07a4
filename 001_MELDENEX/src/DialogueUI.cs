/*
 * Shows dialogue at the bottom centre of the canvas, filled from DialogueSystem.Instance: speaker
 * name, the current node's text, and one numbered button per visible option. Clicking a button
 * passes that option to the system's Choose. The panel does not watch for node changes, so callers
 * must call Refresh when the node changes; Show triggers one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>
    /// Dialogue panel: speaker header, the current node's line, and the option list. Option
    /// rows are created per node (destroyed and rebuilt on each Refresh).
    /// </summary>
    public class DialogueUI
    {
        readonly GameObject _root;
        readonly Text _speaker;
        readonly Text _body;
        readonly Transform _optionsHost;
        readonly List<GameObject> _optionButtons = new List<GameObject>();

        public DialogueUI(Transform canvas)
        {
            Image panel = UIFactory.Panel("DialoguePanel", canvas,
                new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(980, 340), UIFactory.PanelBg);
            _root = panel.gameObject;

            _speaker = UIFactory.Label("Speaker", panel.transform, "", 22, UIFactory.Accent,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, -14), new Vector2(500, 30));
            _body = UIFactory.Label("Body", panel.transform, "", 18, UIFactory.TextMain,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, -50), new Vector2(930, 120));

            _optionsHost = UIFactory.Rect("Options", panel.transform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(26, 16), new Vector2(930, 150));
            _root.SetActive(false);
        }

        public void Show() { _root.SetActive(true); Refresh(); }
        public void Hide() => _root.SetActive(false);

        /// <summary>Re-render from DialogueSystem state.</summary>
        public void Refresh()
        {
            var sys = DialogueSystem.Instance;
            // With no active dialogue the method returns before touching anything, so the previous
            // text and buttons stay as they were.
            if (sys == null || !sys.Active || sys.CurrentNode == null) { return; }

            _speaker.text = sys.SpeakerName;
            _body.text = sys.CurrentNode.Text;

            // The old buttons are removed before new ones are built, so a node never shows stale
            // options.
            foreach (var go in _optionButtons) Object.Destroy(go);
            _optionButtons.Clear();

            var options = sys.GetVisibleOptions();
            for (int i = 0; i < options.Count; i++)
            {
                var opt = options[i];
                // Rows are 34 high and 38 apart, which leaves a 4-unit gap; for example, the third
                // option (i = 2) sits at y = -76 and is labelled "3.".
                Button b = UIFactory.Button($"Opt{i}", _optionsHost, $"{i + 1}.  {opt.Label}",
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -i * 38f), new Vector2(930, 34),
                    () => sys.Choose(opt), 16);
                var txt = b.GetComponentInChildren<Text>();
                if (txt != null) txt.alignment = TextAnchor.MiddleLeft;
                _optionButtons.Add(b.gameObject);
            }
        }
    }
}
