// Stand-in for the Unity engine (UnityEngine.dll): Application, Time, Debug, Screen, QualitySettings.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static string[] s_Args = new string[0];
        static string s_Persistent;

        /// <summary>The player's start: ZombieGame.exe's Main hands its command line here; the process ends with the Quit code.</summary>
        public static int RunPlayer(Assembly game, string[] args) => EngineLoop.Run(game, args);

        public static int targetFrameRate { get; set; } = -1;
        public static bool isEditor => false;
        public static bool isBatchMode => Array.Exists(s_Args, a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A fixed string in this stub; Unity returns the version from the project's player
        /// settings.
        /// </summary>
        public static string version => "0.1.1";
        /// <summary>
        /// The executable's folder here; Unity's Windows player returns the _Data folder next to
        /// the executable.
        /// </summary>
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath
        {
            get
            {
                if (s_Persistent != null) return s_Persistent;
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                string p = Path.Combine(root, "MELDENEX", "ZombieGame");
                Directory.CreateDirectory(p);
                return s_Persistent = p;
            }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { EngineLoop.s_ExitCode = exitCode; EngineLoop.s_Quit = true; }

        [ThreadStatic] static bool s_InLog;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h == null || s_InLog) return;
            s_InLog = true;
            try { h(condition, stackTrace, type); } catch (Exception e) { Console.Error.WriteLine(e); }
            finally { s_InLog = false; }
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static float s_Time, s_Delta, s_Unscaled, s_UnscaledDelta, s_FixedTime;
        internal static bool s_InFixed;
        static double s_Last = -1;
        static float s_Scale = 1f;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get => s_Scale; set => s_Scale = Math.Max(0f, value); }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(float nominal)
        {
            s_InFixed = false;
            double now = realtimeSinceStartupAsDouble;
            float raw = s_Last < 0 ? nominal : (float)(now - s_Last);
            s_Last = now;
            frameCount++;
            s_UnscaledDelta = raw; s_Unscaled += raw;
            s_Delta = Math.Min(raw, maximumDeltaTime) * s_Scale;
            s_Time += s_Delta;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception);

        static void Write(LogType type, object message, Exception e)
        {
            string s = message is string str ? str : message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : "[Error] ";
            Console.Out.WriteLine(prefix + s);
            string stack = e != null ? e.StackTrace ?? "" : type == LogType.Error ? new StackTrace(2, false).ToString() : "";
            if (e != null) Console.Error.WriteLine(e);
            Application.RaiseLog(s, stack, type);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed starting values that only SetResolution changes, and no window is resized or made
        /// fullscreen; Unity reports the current screen size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
