// Stand-in for the Unity engine (UnityEngine.dll): Light and RenderSettings (data holders; nothing is lit).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, shadowStrength = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    /// <summary>
    /// These are plain statics that keep whatever was last set, whereas Unity reads these settings
    /// from the active scene, so loading a scene replaces them.
    /// </summary>
    public static class RenderSettings
    {
        public static Light sun;
        public static Material skybox = new Material(Shader.Find("Skybox/Procedural")) { name = "Default-Skybox" };
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientSkyColor = new Color(0.212f, 0.227f, 0.259f), ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f), ambientGroundColor = new Color(0.047f, 0.043f, 0.035f);
        public static float fogDensity = 0.01f;
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f);
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}
