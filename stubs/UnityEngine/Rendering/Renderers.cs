// Stand-in for the Unity engine (UnityEngine.dll): Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter (data holders; sharedMesh/sharedMaterial shared, mesh/material copied per component as Unity does).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        public bool enabled = true;
        Material[] _mats = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        public int sortingOrder;

        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get { var m = sharedMaterial; if (m == null || m.owner == this) return m; return sharedMaterial = Own(m); } set => sharedMaterial = value; }
        public Material[] materials
        {
            get { var a = (Material[])_mats.Clone(); for (int i = 0; i < a.Length; i++) if (a[i] != null && a[i].owner != this) a[i] = Own(a[i]); _mats = a; return (Material[])a.Clone(); }
            set => sharedMaterials = value;
        }
        Material Own(Material m) => new Material(m) { name = m.name + " (Instance)", owner = this };
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh; bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }
        public Mesh mesh
        {
            get { if (_mesh != null && !_own) { _mesh = Instantiate(_mesh); _own = true; } return _mesh; }
            set => sharedMesh = value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
