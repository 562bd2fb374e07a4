// Stand-in for the Unity engine (UnityEngine.dll): Shader (any name answers a shader) and Material (keeps its properties and keywords).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();
        Shader() { }
        public static Shader Find(string name)
        {
            lock (Known) { if (!Known.TryGetValue(name ?? "", out var s)) Known[name ?? ""] = s = new Shader { name = name }; return s; }
        }
        public static void SetGlobalFloat(string name, float v) => Globals[name] = v;
        public static void SetGlobalVector(string name, Vector4 v) => Globals[name] = v;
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

        public Material(Shader shader) { this.shader = shader; }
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

        /// <summary>
        /// With no queue set this gives 2000 whatever the shader, whereas Unity gives the shader's
        /// own queue then.
        /// </summary>
        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // The shaders are not shipped, so every property a script asks for is taken as present.
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float v) => _f[name] = v;
        public float GetFloat(string name) => _f.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int v) => _f[name] = v;
        public void SetColor(string name, Color v) => _c[name] = v;
        /// <summary>
        /// Colours and vectors are kept apart here, each read falling back to the other; Unity
        /// writes both to one slot, so after SetVector then SetColor on a name, GetVector returns
        /// the colour there but the older vector here.
        /// </summary>
        public Color GetColor(string name) => _c.TryGetValue(name, out var v) ? v : _v.TryGetValue(name, out var w) ? (Color)w : default;
        public void SetVector(string name, Vector4 v) => _v[name] = v;
        public Vector4 GetVector(string name) => _v.TryGetValue(name, out var v) ? v : _c.TryGetValue(name, out var c) ? (Vector4)c : default;
        public void SetTexture(string name, Texture t) => _t[name] = t;
        public Texture GetTexture(string name) => _t.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
    }
}
