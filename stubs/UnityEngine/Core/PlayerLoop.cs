// Stand-in for the Unity engine (UnityEngine.dll): the player loop (initializers, frames, fixed steps, destruction, quit).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        internal static event Action EarlyUpdate;
        internal static event Action<float> FixedStep;
        internal static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> s_Delayed = new List<KeyValuePair<Object, float>>();
        static MonoBehaviour[] s_Snap = new MonoBehaviour[0];
        internal static volatile bool s_Quit;
        internal static int s_ExitCode;

        internal static void DestroyLater(Object o, float at) => s_Delayed.Add(new KeyValuePair<Object, float>(o, at));

        internal static int Run(Assembly game, string[] args)
        {
            Application.s_Args = args ?? new string[0];
            Input.StartReader();
            // Ctrl-C stands for closing the player's window: the loop ends as after Application.Quit().
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; s_Quit = true; };
            RunInitializers(game);
            double next = Time.realtimeSinceStartupAsDouble;
            while (!s_Quit)
            {
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                Safe(() => Frame(1f / fps));
                next += 1.0 / fps;
                double now = Time.realtimeSinceStartupAsDouble;
                // No vsync and no frame cap: frames run back to back, as in a desktop player.
                if (Application.targetFrameRate <= 0 && QualitySettings.vSyncCount == 0) next = now;
                else if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
                else if (now - next > 0.25) next = now;
            }
            foreach (var b in MonoBehaviour.s_Live.ToArray())
                if (b.m_Awoken && !b.m_Destroyed) b.Message(b.M.onQuit);
            foreach (var go in GameObject.s_All.ToArray())
                if (go != null && go.transform.parent == null) Safe(go.DestroyNow);
            Safe(PlayerPrefs.Save);
            Console.Out.Flush();
            Environment.Exit(s_ExitCode);
            return s_ExitCode;
        }

        // [RuntimeInitializeOnLoadMethod] statics of the game and the assemblies it uses: the early load types first.
        static void RunInitializers(Assembly game)
        {
            var asms = new List<Assembly> { game };
            foreach (var n in game.GetReferencedAssemblies())
            {
                try { var a = Assembly.Load(n); if (a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")) asms.Add(a); } catch { }
            }
            var found = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            foreach (var a in asms)
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at != null && m.GetParameters().Length == 0) found.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(m, at.loadType));
                    }
                }
            }
            // Every load type other than AfterSceneLoad runs in one early pass, in the order the
            // methods were found. Unity instead runs SubsystemRegistration, AfterAssembliesLoaded,
            // BeforeSplashScreen and BeforeSceneLoad as separate stages, in that order.
            foreach (bool early in new[] { true, false })
                foreach (var kv in found)
                    if ((kv.Value != RuntimeInitializeLoadType.AfterSceneLoad) == early)
                        Safe(() => kv.Key.Invoke(null, null));
        }

        internal static void Safe(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static MonoBehaviour[] Live()
        {
            if (MonoBehaviour.s_LiveDirty) { s_Snap = MonoBehaviour.s_Live.ToArray(); MonoBehaviour.s_LiveDirty = false; }
            return s_Snap;
        }

        static void Starts()
        {
            foreach (var b in Live())
                if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) b.RunStart();
        }

        internal static void Frame(float nominal)
        {
            Time.BeginFrame(nominal);
            Input.Frame();
            Starts();
            float fdt = Time.fixedDeltaTime;
            while (Time.s_FixedTime + fdt <= Time.s_Time)
            {
                Time.s_FixedTime += fdt;
                Time.s_InFixed = true;
                foreach (var b in Live())
                    if (b.M.fixedUpdate != null && b.m_Started && b.isActiveAndEnabled) MonoBehaviour.Call(b, ref b.m_FixedUpdate, b.M.fixedUpdate);
                if (FixedStep != null) foreach (Action<float> h in FixedStep.GetInvocationList()) Safe(() => h(fdt));
                Coroutine.Pump(typeof(WaitForFixedUpdate));
                Time.s_InFixed = false;
            }
            if (EarlyUpdate != null) foreach (Action h in EarlyUpdate.GetInvocationList()) Safe(h);
            Starts();
            foreach (var b in Live())
                if (b.M.update != null && b.m_Started && b.isActiveAndEnabled) MonoBehaviour.Call(b, ref b.m_Update, b.M.update);
            Coroutine.Pump(null);
            foreach (var b in Live())
                if (b.M.lateUpdate != null && b.m_Started && b.isActiveAndEnabled) MonoBehaviour.Call(b, ref b.m_LateUpdate, b.M.lateUpdate);
            Coroutine.Pump(typeof(WaitForEndOfFrame));
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            for (int i = s_Delayed.Count - 1; i >= 0; i--)
                if (Time.time >= s_Delayed[i].Value) { var o = s_Delayed[i].Key; s_Delayed.RemoveAt(i); Object.Destroy(o); }
            for (int pass = 0; pass < 8 && s_PendingDestroy.Count > 0; pass++)
            {
                var now = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var o in now) Safe(o.DestroyNow);
            }
            if (MonoBehaviour.s_AnyDestroyed)
            {
                MonoBehaviour.s_AnyDestroyed = false;
                MonoBehaviour.s_Live.RemoveAll(b => b.m_Destroyed);
                MonoBehaviour.s_LiveDirty = true;
            }
        }
    }
}
