/*
 * Builds the play overlay once in Awake and publishes it through Instance. The vitals and build
 * hint are re-read every frame from Player.Local and BuildingSystem, and the prompt and death
 * panel change only when callers ask. Messages go into a short timed queue that PushMessage fills
 * and Update empties from the front, rewriting the message label each time the queue changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MELDENEX
{
    /// <summary>
    /// The in-play overlay on its own canvas: the local player's vitals, the build hint, the
    /// interaction prompt, short messages and the death screen.
    /// </summary>
    public class HUDController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at this object, so a newer
        /// HUD is never unset by an older one going away.
        /// </summary>
        public static HUDController Instance { get; private set; }

        const float MessageSeconds = 5f;
        const int MaxMessages = 4;

        Text _vitals, _hint, _prompt, _messages;
        GameObject _death;
        /// <summary>
        /// Ordered oldest first, and each entry keeps the unscaled time at which it expires.
        /// </summary>
        readonly List<(string text, float until)> _queue = new List<(string, float)>();

        void Awake()
        {
            Instance = this;
            var root = transform;
            _vitals = UIFactory.Label("Vitals", root, "", 18, UIFactory.TextMain,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(30, 24), new Vector2(900, 28), TextAnchor.LowerLeft);
            _hint = UIFactory.Label("BuildHint", root, "", 17, UIFactory.AccentCold,
                new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 70), new Vector2(1000, 28), TextAnchor.LowerCenter);
            _prompt = UIFactory.Label("Prompt", root, "", 20, UIFactory.TextMain,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(800, 30), TextAnchor.MiddleCenter);
            _messages = UIFactory.Label("Messages", root, "", 17, UIFactory.Accent,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -24), new Vector2(900, 120));

            // The death panel fills the whole canvas, so while it shows it covers the rest of the
            // HUD; its Respawn button does nothing when there is no GameManager.
            var death = UIFactory.Stretch("DeathScreen", root, new Color(0.08f, 0f, 0f, 0.82f));
            _death = death.gameObject;
            UIFactory.Label("DeathTitle", death.transform, "YOU DIED", 54, UIFactory.Accent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 80), new Vector2(900, 80), TextAnchor.MiddleCenter);
            UIFactory.Button("RespawnButton", death.transform, "Respawn", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, -20), new Vector2(260, 50), () => GameManager.Instance?.RespawnPlayer(), 20);
            _death.SetActive(false);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>A line shown for a few seconds at the top left; the newest lines stay.</summary>
        public void PushMessage(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Debug.Log("[HUD] " + text);
            // Unscaled time keeps messages expiring even when Time.timeScale is 0. A line pushed
            // at 12.0 s expires at 17.0 s.
            _queue.Add((text, Time.unscaledTime + MessageSeconds));
            // A fifth line evicts the oldest, so the label never shows more than four.
            if (_queue.Count > MaxMessages) _queue.RemoveAt(0);
            RefreshMessages();
        }

        /// <summary>The prompt of what the player looks at; null or empty hides it.</summary>
        public void SetPrompt(string text) => _prompt.text = string.IsNullOrEmpty(text) ? "" : "[E] " + text;

        public void ShowDeathScreen() => _death.SetActive(true);
        public void HideDeathScreen() => _death.SetActive(false);

        void Update()
        {
            // Only the head is checked. Every entry has the same lifetime and is appended in time
            // order, so the head always expires first. At most one entry goes per frame, so lines
            // that expire together leave on consecutive frames.
            if (_queue.Count > 0 && _queue[0].until <= Time.unscaledTime)
            {
                _queue.RemoveAt(0);
                RefreshMessages();
            }
            var p = Player.Local;
            // With no local player or no stats yet, the vitals line is blanked rather than left
            // stale.
            Set(_vitals, p != null && p.Stats != null
                ? $"HEALTH {p.Stats.Health:0}   HUNGER {p.Stats.Hunger:0}   THIRST {p.Stats.Thirst:0}   STAMINA {p.Stats.Stamina:0}"
                : "");
            var bs = BuildingSystem.Instance;
            Set(_hint, bs != null && bs.InBuildMode ? bs.HudHint : "");
        }

        void RefreshMessages()
        {
            var lines = new string[_queue.Count];
            for (int i = 0; i < lines.Length; i++) lines[i] = _queue[i].text;
            _messages.text = string.Join("\n", lines);
        }

        static void Set(Text t, string s) { if (t.text != s) t.text = s; }
    }
}
