// Stand-in for the Unity engine (UnityEngine.dll): Shader (any name answers a shader) and Material (keeps its properties and keywords).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string>();
        static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();
        Shader() { }
        public static Shader Find(string name)
        {
            lock (Known) { if (!Known.TryGetValue(name ?? "", out var s)) Known[name ?? ""] = s = new Shader { name = name }; return s; }
        }
        public bool isSupported => true;
        public int maximumLOD = -1;
        public static int PropertyToID(string name) { lock (Ids) { if (!Ids.TryGetValue(name, out int id)) { id = Names.Count; Names.Add(name); Ids[name] = id; } return id; } }
        internal static string NameOf(int id) { lock (Ids) return id >= 0 && id < Names.Count ? Names[id] : "#" + id; }
        public static void SetGlobalFloat(string name, float v) => Globals[name] = v;
        public static void SetGlobalFloat(int id, float v) => Globals[NameOf(id)] = v;
        public static void SetGlobalInt(string name, int v) => Globals[name] = (float)v;
        public static void SetGlobalVector(string name, Vector4 v) => Globals[name] = v;
        public static void SetGlobalVector(int id, Vector4 v) => Globals[NameOf(id)] = v;
        public static void SetGlobalColor(string name, Color v) => Globals[name] = v;
        public static void SetGlobalColor(int id, Color v) => Globals[NameOf(id)] = v;
        public static void SetGlobalTexture(string name, Texture v) => Globals[name] = v;
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public static Vector4 GetGlobalVector(string name) => Globals.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public static Color GetGlobalColor(string name) => Globals.TryGetValue(name, out var v) && v is Color f ? f : default;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> _v = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Color> _c = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _t = new Dictionary<string, Texture>();
        readonly HashSet<string> _kw = new HashSet<string>();
        int _queue = -1;
        internal Renderer owner;
        public Shader shader;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; _queue = source._queue; enableInstancing = source.enableInstancing;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m._f) _f[kv.Key] = kv.Value;
            foreach (var kv in m._v) _v[kv.Key] = kv.Value;
            foreach (var kv in m._c) _c[kv.Key] = kv.Value;
            foreach (var kv in m._t) _t[kv.Key] = kv.Value;
            _kw.Clear(); _kw.UnionWith(m._kw);
        }

        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get { var a = new string[_kw.Count]; _kw.CopyTo(a); return a; } set { _kw.Clear(); if (value != null) _kw.UnionWith(value); } }

        // The shaders are not shipped, so every property a script asks for is taken as present.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string name, float v) => _f[name] = v;
        public void SetFloat(int id, float v) => _f[Shader.NameOf(id)] = v;
        public float GetFloat(string name) => _f.TryGetValue(name, out var v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int v) => _f[name] = v;
        public void SetInt(int id, int v) => _f[Shader.NameOf(id)] = v;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int v) => _f[name] = v;
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color v) => _c[name] = v;
        public void SetColor(int id, Color v) => _c[Shader.NameOf(id)] = v;
        public Color GetColor(string name) => _c.TryGetValue(name, out var v) ? v : _v.TryGetValue(name, out var w) ? (Color)w : default;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetVector(string name, Vector4 v) => _v[name] = v;
        public void SetVector(int id, Vector4 v) => _v[Shader.NameOf(id)] = v;
        public Vector4 GetVector(string name) => _v.TryGetValue(name, out var v) ? v : _c.TryGetValue(name, out var c) ? (Vector4)c : default;
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetTexture(string name, Texture t) => _t[name] = t;
        public void SetTexture(int id, Texture t) => _t[Shader.NameOf(id)] = t;
        public Texture GetTexture(string name) => _t.TryGetValue(name, out var t) ? t : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
        public void SetOverrideTag(string tag, string value) { }
        public void SetShaderPassEnabled(string pass, bool on) { }
    }

    [System.Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        public void SetColor(string name, Color v) => _p[name] = v;
        public void SetFloat(string name, float v) => _p[name] = v;
        public void SetVector(string name, Vector4 v) => _p[name] = v;
        public void Clear() => _p.Clear();
        public bool isEmpty => _p.Count == 0;
    }
}
