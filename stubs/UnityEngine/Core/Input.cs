// Stand-in for the Unity engine (UnityEngine.dll): Input and KeyCode, fed from standard input (one command a line, one line a frame).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        static readonly Dictionary<KeyCode, KeyValuePair<float, int>> s_Held = new Dictionary<KeyCode, KeyValuePair<float, int>>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static Vector2 s_Mouse;
        static Thread s_Reader;

        internal static void StartReader()
        {
            if (s_Reader != null) return;
            s_Reader = new Thread(() =>
            {
                // The raw stream, not Console.In: in a terminal, Console.In's driver probes the cursor and can hold up the quit.
                try { string l; var input = new System.IO.StreamReader(Console.OpenStandardInput()); while ((l = input.ReadLine()) != null) s_Lines.Enqueue(l); } catch (Exception) { }
            }) { IsBackground = true, Name = "stdin" };
            s_Reader.Start();
        }

        // Once a frame, before any script: releases, then at most one command line.
        internal static void Frame()
        {
            s_Down.Clear(); s_Up.Clear(); s_Mouse = Vector2.zero;
            float now = Time.unscaledTime;
            foreach (var kv in new List<KeyValuePair<KeyCode, KeyValuePair<float, int>>>(s_Held))
                if (Time.frameCount > kv.Value.Value && now >= kv.Value.Key) { s_Held.Remove(kv.Key); s_Up.Add(kv.Key); }
            if (s_Lines.TryDequeue(out string line)) Command(line.Trim(), now);
        }

        static void Command(string line, float now)
        {
            if (line.Length == 0) return;
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w[0] == "screen") { PrintScreen(); return; }
            if (w[0] == "click") { Click(line.Substring(5).Trim()); return; }
            if (w[0] == "mouse" && w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy)) { s_Mouse = new Vector2(dx, dy); return; }
            float hold = 0f;
            if (w.Length <= 2 && Enum.TryParse(w[0], true, out KeyCode k) && !int.TryParse(w[0], out _)
                && (w.Length == 1 || float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out hold)))
            {
                if (!s_Held.ContainsKey(k)) s_Down.Add(k);
                s_Held[k] = new KeyValuePair<float, int>(now + hold, Time.frameCount);
                return;
            }
            Console.Out.WriteLine("[input] unknown command: " + line);
        }

        static void Click(string label)
        {
            // The topmost matching button on the screen takes the click.
            UnityEngine.UI.Button hit = null;
            foreach (var b in Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
            {
                if (!b.isActiveAndEnabled || !b.interactable) continue;
                var t = b.GetComponentInChildren<UnityEngine.UI.Text>();
                if (t == null || (t.text ?? "").Trim() != label) continue;
                if (hit == null || b.transform.position.y > hit.transform.position.y) hit = b;
            }
            if (hit == null) Console.Out.WriteLine("[input] no active button \"" + label + "\"");
            else EngineLoop.Safe(() => hit.onClick.Invoke());
        }

        static void PrintScreen()
        {
            var l = new List<UnityEngine.UI.Text>();
            foreach (var t in Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
                if (!string.IsNullOrEmpty(t.text)) l.Add(t);
            l.Sort((a, b) => { var pa = a.transform.position; var pb = b.transform.position; int c = pb.y.CompareTo(pa.y); return c != 0 ? c : pa.x.CompareTo(pb.x); });
            Console.Out.WriteLine("--- screen ---");
            foreach (var t in l) Console.Out.WriteLine(t.text.Replace("\r", "").Replace("\n", " / "));
            Console.Out.WriteLine("--- end ---");
        }

        public static bool GetKey(KeyCode key) => s_Held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// GetAxis here returns the same value as GetAxisRaw, so key axes jump straight between -1,
        /// 0 and 1. Unity's GetAxis smooths key axes using the axis sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                // Unlike Unity's pointer motion, the mouse axes hold the values of the last
                // "mouse" command for one frame only, because Frame resets them to zero.
                case "Mouse X": return s_Mouse.x;
                case "Mouse Y": return s_Mouse.y;
                // An axis name not handled here gives 0. Unity throws an ArgumentException for an
                // axis that is not set up in its input settings.
                default: return 0f;
            }
        }
        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;
    }
}
