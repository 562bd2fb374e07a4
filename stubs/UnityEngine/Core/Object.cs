// Stand-in for the Unity engine (UnityEngine.dll): Object (identity, fake null, Instantiate, Destroy, Find*), ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_NextId;
        [NonSerialized] internal bool m_Destroyed, m_PendingDestroy;
        [NonSerialized] string m_Name = "";
        [NonSerialized] int m_Id = ++s_NextId;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) => m_Name = v ?? "";
        [field: NonSerialized] public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_Id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_Id;
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_Destroyed, bn = b is null || b.m_Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o == null);

        // ---- Destroy ------------------------------------------------------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null || obj.m_PendingDestroy) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            obj.m_PendingDestroy = true;
            EngineLoop.s_PendingDestroy.Add(obj);
        }
        /// <summary>
        /// This stub destroys any object at once, asset or not. Unity refuses to destroy an asset
        /// through DestroyImmediate unless allowing asset destruction is requested.
        /// </summary>
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.DestroyNow(); }
        /// <summary>
        /// Empty in this stub, so nothing is kept across a scene load. Unity moves the object's
        /// root into a scene that survives loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => m_Destroyed = true;

        // ---- Find ---------------------------------------------------------------
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var r = new List<T>();
            foreach (Object o in Scan(typeof(T), false)) r.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) r.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
            return r.ToArray();
        }

        internal static IEnumerable<Object> Scan(Type t, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(t))
            {
                foreach (var s in ScriptableObject.s_All.ToArray()) if (t.IsInstanceOfType(s) && s != null) yield return s;
                yield break;
            }
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go == null || !includeInactive && !go.activeInHierarchy) continue;
                if (t.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray()) if (t.IsInstanceOfType(c) && c != null) yield return c;
            }
        }

        // ---- Instantiate --------------------------------------------------------
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Clone(original, null, false, null, default);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)Cloner.Shallow(original);
                copy.m_Destroyed = copy.m_PendingDestroy = false; copy.m_Id = ++s_NextId;
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) ScriptableObject.s_All.Add(so);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Cloner.Build(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            Cloner.Finish(map);
            var rt = root.transform;
            if (parent != null) rt.SetParent(parent, worldStays && pos == null);
            if (pos != null) rt.SetPositionAndRotation(pos.Value, rot);
            bool active = srcGo.m_IsAsset || srcGo.m_ActiveSelf;
            if (active) root.SetActive(true);
            return map[original];
        }
    }

    /// <summary>Copies components the way Unity's serializer clones them; references into the clone are remapped.</summary>
    internal static class Cloner
    {
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static object Shallow(object o)
        {
            var m = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            object c = m.Invoke(o, null);
            foreach (var f in Fields(o.GetType()))
                if (f.FieldType.IsArray || IsList(f.FieldType) || typeof(IDictionary).IsAssignableFrom(f.FieldType))
                {
                    object v = f.GetValue(o);
                    if (v != null) f.SetValue(c, v is Array a ? a.Clone() : Activator.CreateInstance(v.GetType(), v));
                }
            return c;
        }

        internal static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { m_ActiveSelf = false };
            go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
            map[src] = go;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            map[src.transform] = go.transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform) continue;
                var k = (Component)Activator.CreateInstance(c.GetType(), true);
                k.m_GameObject = go; go.m_Components.Add(k);
                map[c] = k;
            }
            foreach (Transform ch in src.transform.m_Children.ToArray())
            {
                var cg = Build(ch.gameObject, map);
                cg.m_ActiveSelf = ch.gameObject.m_ActiveSelf;
                cg.transform.SetParent(go.transform, false);
            }
            return go;
        }

        internal static void Finish(Dictionary<Object, Object> map)
        {
            var comps = new List<Component>();
            foreach (var kv in map)
                if (kv.Key is Component s) { CopyFields(s, kv.Value, map); comps.Add((Component)kv.Value); }
            foreach (var k in comps)
            {
                if (k is Transform t) t.MarkDirty();
                else k.OnEngineAttach();
                if (k is MonoBehaviour mb) MonoBehaviour.Register(mb);
            }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                object v = f.GetValue(src);
                if (Convert(v, f.FieldType, map, 0, out object nv)) f.SetValue(dst, nv);
            }
        }

        // Gives the clone's value of one field; false keeps the clone's own (constructor) value.
        static bool Convert(object v, Type t, Dictionary<Object, Object> map, int depth, out object r)
        {
            r = v;
            if (v == null) return !IsKeptFresh(t);
            if (v is Object o) { if (map.TryGetValue(o, out var m)) r = m; return true; }
            Type vt = v.GetType();
            if (vt.IsValueType || v is string) return true;
            if (depth > 7) return false;
            if (v is Array a)
            {
                Type et = vt.GetElementType();
                var na = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) { Convert(a.GetValue(i), et, map, depth + 1, out object e); na.SetValue(e, i); }
                r = na; return true;
            }
            if (IsList(vt))
            {
                Type et = vt.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(vt);
                foreach (var x in (IList)v) { Convert(x, et, map, depth + 1, out object e); nl.Add(e); }
                r = nl; return true;
            }
            if (vt.IsSerializable && !typeof(Delegate).IsAssignableFrom(vt) && !typeof(IEnumerable).IsAssignableFrom(vt) && vt.GetConstructor(Type.EmptyTypes) != null)
            {
                object n = Activator.CreateInstance(vt);
                foreach (var f in Fields(vt))
                    if (!f.IsNotSerialized && Convert(f.GetValue(v), f.FieldType, map, depth + 1, out object e)) f.SetValue(n, e);
                r = n; return true;
            }
            return false;
        }

        static bool IsKeptFresh(Type t) => !t.IsValueType && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !t.IsArray && !IsList(t) && !t.IsSerializable;
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static FieldInfo[] Fields(Type t)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(t, out var r)) return r;
                var l = new List<FieldInfo>();
                for (Type c = t; c != null && c != typeof(Object) && c != typeof(object); c = c.BaseType) l.AddRange(c.GetFields(F));
                return s_Fields[t] = l.ToArray();
            }
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();
        public ScriptableObject() { s_All.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only the constructor runs here, which adds the instance to s_All. Unity's CreateInstance
        /// also calls Awake and OnEnable on the new object.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) => (ScriptableObject)Activator.CreateInstance(t, true);
        internal override void DestroyNow() { base.DestroyNow(); s_All.Remove(this); }
    }
}
