// Stand-in for the Unity engine (UnityEngine.dll): Component, Behaviour and MonoBehaviour (messages, lifecycle, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string v) { if (m_GameObject != null) m_GameObject.name = v; else base.SetName(v); }

        internal virtual void OnEngineAttach() { }
        internal virtual void OnEngineDetach() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed || m_GameObject == null) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            (this as MonoBehaviour)?.Deactivate();
            EngineDestroy();
            m_GameObject.m_Components.Remove(this);
        }

        // OnDestroy and the detach hook; the component counts as null afterwards.
        internal void EngineDestroy()
        {
            if (m_Destroyed) return;
            if (this is MonoBehaviour mb) { MonoBehaviour.s_AnyDestroyed = true; if (mb.m_Awoken) mb.Message(mb.M.onDestroy); }
            try { OnEngineDetach(); } catch (Exception e) { Debug.LogException(e); }
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; EnabledChanged(); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        // Messages found by reflection (private and inherited), cached per type.
        internal sealed class Msgs
        {
            internal MethodInfo awake, onEnable, start, update, lateUpdate, fixedUpdate, onDisable, onDestroy, onQuit;
            internal int order;
        }
        static readonly Dictionary<Type, Msgs> s_Msgs = new Dictionary<Type, Msgs>();
        internal static readonly List<MonoBehaviour> s_Live = new List<MonoBehaviour>();
        internal static bool s_LiveDirty, s_AnyDestroyed;
        static long s_Seq;

        [NonSerialized] internal Msgs M;
        [NonSerialized] internal bool m_Awoken, m_Started, m_OnEnabled, m_Registered;
        [NonSerialized] internal long m_Seq;
        [NonSerialized] internal Action m_Update, m_LateUpdate, m_FixedUpdate;

        internal static Msgs For(Type t)
        {
            lock (s_Msgs)
            {
                if (s_Msgs.TryGetValue(t, out var m)) return m;
                MethodInfo F(string n)
                {
                    for (Type c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                    {
                        var mi = c.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (mi != null) return mi;
                    }
                    return null;
                }
                var a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
                return s_Msgs[t] = new Msgs
                {
                    awake = F("Awake"), onEnable = F("OnEnable"), start = F("Start"), update = F("Update"), lateUpdate = F("LateUpdate"),
                    fixedUpdate = F("FixedUpdate"), onDisable = F("OnDisable"), onDestroy = F("OnDestroy"), onQuit = F("OnApplicationQuit"),
                    order = a?.order ?? 0
                };
            }
        }

        // Keeps the live list sorted by [DefaultExecutionOrder], then by creation.
        internal static void Register(MonoBehaviour b)
        {
            if (b.m_Registered) return;
            b.m_Registered = true;
            b.M = For(b.GetType());
            b.m_Seq = ++s_Seq;
            int i = s_Live.Count;
            while (i > 0 && s_Live[i - 1].M.order > b.M.order) i--;
            s_Live.Insert(i, b);
            s_LiveDirty = true;
        }

        internal object CallMessage(MethodInfo m, object[] args)
        {
            try { return m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
        internal void Message(MethodInfo m) { if (m != null) CallMessage(m, null); }

        internal void Activate()
        {
            if (!m_Awoken) { m_Awoken = true; Message(M.awake); }
            if (enabled && !m_OnEnabled && !m_Destroyed && m_GameObject.activeInHierarchy) { m_OnEnabled = true; Message(M.onEnable); }
        }
        internal void Deactivate()
        {
            StopAllCoroutines();
            if (m_OnEnabled) { m_OnEnabled = false; Message(M.onDisable); }
        }
        internal override void EnabledChanged()
        {
            if (!m_Awoken || m_Destroyed || !m_GameObject.activeInHierarchy) return;
            if (enabled) Activate();
            else if (m_OnEnabled) { m_OnEnabled = false; Message(M.onDisable); }
        }

        internal void RunStart()
        {
            m_Started = true;
            if (M.start != null && CallMessage(M.start, null) is IEnumerator e) StartCoroutine(e);
        }

        internal static void Call(MonoBehaviour b, ref Action a, MethodInfo m)
        {
            if (a == null) a = (Action)Delegate.CreateDelegate(typeof(Action), b, m);
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- Coroutines ---------------------------------------------------------
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Coroutine.s_All.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in Coroutine.s_All) if (c.m_Owner == this) c.Stop(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Wait;
        float m_Until = -1f;
        public WaitForSecondsRealtime(float time) { m_Wait = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + m_Wait;
                bool w = Time.realtimeSinceStartup < m_Until;
                if (!w) m_Until = -1f;
                return w;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_P;
        public WaitUntil(Func<bool> predicate) { m_P = predicate; }
        public override bool keepWaiting => !m_P();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_P;
        public WaitWhile(Func<bool> predicate) { m_P = predicate; }
        public override bool keepWaiting => m_P();
    }

    // The stand-in loads synchronously, so an operation is done from the start unless a subclass clears m_Done and calls Complete().
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done = true;
        internal float m_Progress;
        Action<AsyncOperation> m_Completed;
        public virtual bool isDone => m_Done;
        public virtual float progress => m_Done ? 1f : m_Progress;
        public event Action<AsyncOperation> completed { add { if (isDone) value(this); else m_Completed += value; } remove => m_Completed -= value; }
        internal void Complete() { m_Done = true; m_Progress = 1f; var c = m_Completed; m_Completed = null; c?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_All = new List<Coroutine>();
        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeAt;
        internal int m_Frame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
        internal void Stop() { m_Done = true; m_Stack.Clear(); }

        internal void Advance()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { m_Done = true; return; }
                var e = m_Stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator n && !(y is CustomYieldInstruction)) { m_Stack.Push(n); continue; }
                m_Wait = y; m_Frame = Time.frameCount;
                if (y is WaitForSeconds w) m_ResumeAt = Time.time + w.m_Seconds;
                return;
            }
        }

        // True when the coroutine may resume in the after-Update pass.
        internal bool Ready()
        {
            if (m_Frame >= Time.frameCount) return false;
            switch (m_Wait)
            {
                case WaitForEndOfFrame _: case WaitForFixedUpdate _: return false;
                case WaitForSeconds _: return Time.time >= m_ResumeAt;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine c: return c.m_Done;
                case AsyncOperation o: return o.isDone;
                default: return true;
            }
        }

        // Resumes the coroutines that wait for the given kind (null: the after-Update pass).
        internal static void Pump(Type waitKind)
        {
            var snap = s_All.ToArray();
            foreach (var c in snap)
            {
                if (c.m_Done) continue;
                if (c.m_Owner == null || !c.m_Owner.m_GameObject.activeInHierarchy) { c.Stop(); continue; }
                if (waitKind == null ? c.Ready() : waitKind.IsInstanceOfType(c.m_Wait)) c.Advance();
            }
            s_All.RemoveAll(c => c.m_Done);
        }
    }
}
