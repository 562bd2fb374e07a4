// Stand-in for the Unity engine (UnityEngine.dll): Resources (prefab data files beside the exe) and PlayerPrefs (a file under persistentDataPath).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, GameObject> s_Prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            // Only GameObject prefabs load here. Any T that a GameObject cannot be cast to, such
            // as Texture2D or TextAsset, gives null, while Unity's Resources.Load returns those
            // asset types too.
            if (!typeof(T).IsAssignableFrom(typeof(GameObject))) return null;
            if (s_Prefabs.TryGetValue(path, out var go) && go != null) return go as T;
            string file = Path.Combine(Application.dataPath, "Resources", path + ".prefab");
            if (!File.Exists(file)) return null;
            return (s_Prefabs[path] = Parse(file)) as T;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (!s_Builtin.TryGetValue(key, out var o) || o == null)
                s_Builtin[key] = o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return (T)o;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var o in Object.Scan(typeof(T), true)) l.Add((T)o);
            return l.ToArray();
        }

        // One component's full type name a line, then optional field=value pairs (a Vector3 as x,y,z); the template stays out of the scene.
        static GameObject Parse(string file)
        {
            var go = new GameObject(Path.GetFileNameWithoutExtension(file)) { m_ActiveSelf = false, m_IsAsset = true };
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                Type t = FindType(w[0]);
                if (t == null) { Debug.LogError("Resources: unknown component type " + w[0] + " in " + file); continue; }
                Component c = t == typeof(Transform) ? go.transform : go.AddComponent(t);
                for (int i = 1; i < w.Length; i++)
                {
                    int eq = w[i].IndexOf('=');
                    if (eq <= 0 || !Set(c, w[i].Substring(0, eq), w[i].Substring(eq + 1)))
                        Debug.LogError("Resources: cannot set " + w[i] + " on " + t.Name + " in " + file);
                }
            }
            return go;
        }

        static Type FindType(string name)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = a.GetType(name);
                    if (t != null && typeof(Component).IsAssignableFrom(t)) return t;
                }
                var entry = Assembly.GetEntryAssembly();
                if (entry != null) foreach (var r in entry.GetReferencedAssemblies()) try { Assembly.Load(r); } catch (Exception) { }
            }
            return null;
        }

        static bool Set(object c, string name, string value)
        {
            const BindingFlags B = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, B | BindingFlags.DeclaredOnly);
                if (f != null && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))) { f.SetValue(c, Parse(value, f.FieldType)); return true; }
                var p = t.GetProperty(name, B | BindingFlags.DeclaredOnly);
                var setter = p?.GetSetMethod(true);
                if (setter != null) { p.SetValue(c, Parse(value, p.PropertyType)); return true; }
            }
            return false;
        }

        static object Parse(string v, Type t)
        {
            if (t == typeof(string)) return v;
            if (t.IsEnum) return Enum.Parse(t, v, true);
            if (t == typeof(Vector3))
            {
                var p = Array.ConvertAll(v.Split(','), x => float.Parse(x, CultureInfo.InvariantCulture));
                return new Vector3(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Empty in this stub, while Unity's ResourceRequest exposes the loaded object through its
    /// asset property.
    /// </summary>
    public class ResourceRequest : AsyncOperation { }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Map;
        static bool s_Dirty;
        /// <summary>
        /// Prefs live in a JSON file here, while Unity uses each platform's own store, such as the
        /// registry on Windows.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, string> Map
        {
            get
            {
                if (s_Map != null) return s_Map;
                try { if (File.Exists(FilePath)) s_Map = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)); }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable file: " + e.Message); }
                return s_Map ?? (s_Map = new Dictionary<string, string>());
            }
        }

        public static string GetString(string key, string defaultValue) => Map.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) { Map[key] = value ?? ""; s_Dirty = true; }
        public static void Save()
        {
            if (!s_Dirty) return;
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_Map, Formatting.Indented));
            s_Dirty = false;
        }
    }
}
