using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Retitles OUR OWN windows — the visible top-level windows of the calling thread. Returns how many
    /// windows were renamed.
    /// </summary>
    public static class WindowTitle
    {
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumThreadDelegate fn, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetWindowTextW(IntPtr hWnd, string text);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        // A dedicated server owns NO window.
        public static int Apply(string title)
        {
            // Headless and batch mode return 0 without touching Win32 at all.
            if (Net.Headless || Application.isBatchMode) return 0;
            // The editor owns its own window and its own title.
            if (Application.isEditor) return 0;

            int n = 0;
            try
            {
                // The lambda captures n, so the count grows while EnumThreadWindows runs, which is
                // before Apply returns.
                EnumThreadDelegate fn = (hWnd, lParam) =>
                {
                    if (IsWindowVisible(hWnd) && SetWindowTextW(hWnd, title)) n++;
                    // Returning true keeps the enumeration going, so every visible window of the
                    // thread is renamed, not just the first.
                    return true;
                };
                // Only windows of the calling thread are enumerated, so Apply must run on the
                // thread that created the game window.
                EnumThreadWindows(GetCurrentThreadId(), fn, IntPtr.Zero);
            }
            catch (Exception e) { Debug.LogWarning("[WindowTitle] could not retitle the window: " + e.Message); }
            return n;
        }
    }
}
