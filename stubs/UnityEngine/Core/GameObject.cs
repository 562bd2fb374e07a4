// Stand-in for the Unity engine (UnityEngine.dll): GameObject (components, active state, tags, layers, messages).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true, m_IsAsset;
        int m_Index;
        string m_Tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Index = s_All.Count; s_All.Add(this);
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
            m_Transform.OnEngineAttach();
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any string is taken as the tag here, and null becomes "Untagged". Unity rejects a tag
        /// that is not defined in its tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        /// <summary>
        /// Any int is stored as the layer here. Unity allows only layers 0 to 31 and logs an error
        /// for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            ActivationChanged(was);
        }

        // Runs Awake/OnEnable or OnDisable on the subtree when its activeInHierarchy flipped.
        internal void ActivationChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (now != was) Walk(this, now);
        }
        static void Walk(GameObject g, bool on)
        {
            foreach (var c in g.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) { if (on) mb.Activate(); else mb.Deactivate(); }
            foreach (var ch in g.m_Transform.m_Children.ToArray())
                if (ch.m_GameObject.m_ActiveSelf && ch.m_Parent == g.m_Transform && on == g.activeInHierarchy) Walk(ch.m_GameObject, on);
        }

        // ---- Components ---------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t)) return m_Transform.GetType() == t ? m_Transform : Transform.Replace(this, t);
            // Unlike Unity, this stub does not add the components named by [RequireComponent] on
            // the new type. It also does not refuse a second copy of a [DisallowMultipleComponent]
            // type.
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnEngineAttach();
            if (c is MonoBehaviour mb) { MonoBehaviour.Register(mb); if (activeInHierarchy) mb.Activate(); }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T x && !c.m_Destroyed) return x; return default; }
        public Component GetComponent(Type t) { foreach (var c in m_Components) if (t.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var x = GetComponent<T>();
            if (x != null) return x;
            foreach (var ch in m_Transform.m_Children)
                if (includeInactive || ch.m_GameObject.m_ActiveSelf) { x = ch.m_GameObject.GetComponentInChildren<T>(includeInactive); if (x != null) return x; }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, l);
            return l.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> r)
        {
            foreach (var c in g.m_Components) if (c is T x && !c.m_Destroyed) r.Add(x);
            foreach (var ch in g.m_Transform.m_Children) if (inactive || ch.m_GameObject.m_ActiveSelf) Collect(ch.m_GameObject, inactive, r);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var x = t.m_GameObject.GetComponent<T>();
                if (x != null) return x;
            }
            return default;
        }

        // ---- Messages -----------------------------------------------------------
        static readonly Dictionary<(Type, string), MethodInfo[]> s_Messages = new Dictionary<(Type, string), MethodInfo[]>();
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.enabled) continue;
                foreach (var m in MessageMethods(c.GetType(), methodName))
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && value != null && !ps[0].ParameterType.IsInstanceOfType(value)) continue;
                    if (ps.Length == 1 && value == null && ps[0].ParameterType.IsValueType) continue;
                    any = true;
                    mb.CallMessage(m, ps.Length == 0 ? null : new[] { value });
                    break;
                }
            }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        static MethodInfo[] MessageMethods(Type t, string name)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((t, name), out var r)) return r;
                var l = new List<MethodInfo>();
                for (Type c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                    foreach (var m in c.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetParameters().Length <= 1 && !m.ContainsGenericParameters) l.Add(m);
                return s_Messages[(t, name)] = l.ToArray();
            }
        }

        // ---- Primitives ---------------------------------------------
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        // ---- Destruction --------------------------------------------------------
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            Gather(this, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) mb.Deactivate();
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) c.EngineDestroy();
            m_Transform.SetParentRaw(null);
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                var last = s_All[s_All.Count - 1]; s_All[g.m_Index] = last; last.m_Index = g.m_Index; s_All.RemoveAt(s_All.Count - 1);
            }
        }
        static void Gather(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (var ch in g.m_Transform.m_Children) Gather(ch.m_GameObject, all);
        }
    }
}
