// Stand-in for the Unity engine (UnityEngine.dll, URP): Volume, VolumeProfile, the post-processing overrides and URP camera data (data holders; nothing is post-processed).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority, weight = 1f;
        public VolumeProfile profile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            if (Has<T>()) throw new System.InvalidOperationException("Component already exists in the volume");
            var c = new T { name = typeof(T).Name };
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        protected abstract IEnumerable<VolumeParameter> Parameters { get; }
        /// <summary>
        /// Parameters come from each override's own list here, whereas Unity collects the parameter
        /// fields by reflection, so a field left out of a list is skipped by this call.
        /// </summary>
        public void SetAllOverridesTo(bool state) { foreach (var p in Parameters) p.overrideState = state; }
    }

    public abstract class VolumeParameter { public bool overrideState; }
    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    /// <summary>
    /// min is only stored here, because value is a plain field and can hold anything below min;
    /// Unity's MinFloatParameter clamps each value set to at least min.
    /// </summary>
    public class MinFloatParameter : FloatParameter { public float min; public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; } }
    /// <summary>
    /// min and max are only stored here; Unity clamps each value set into that range, so a contrast
    /// of 150 reads back as 100 there but as 150 here.
    /// </summary>
    public class ClampedFloatParameter : FloatParameter { public float min, max; public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum TemporalAAQuality { VeryLow, Low, Medium, High, VeryHigh }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f), intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { threshold, intensity, scatter };
    }
    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { mode };
    }
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f), saturation = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { postExposure, contrast, colorFilter, saturation };
    }
    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.grey), highlights = new ColorParameter(Color.grey);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { shadows, highlights, balance };
    }
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f), smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { intensity, smoothness };
    }

    public static class TemporalAA
    {
        public struct Settings { public TemporalAAQuality quality; public float baseBlendFactor, varianceClampScale, jitterScale, mipBias, contrastAdaptiveSharpening; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality = AntialiasingQuality.High;
        public TemporalAA.Settings taaSettings { get; set; } = new TemporalAA.Settings { quality = TemporalAAQuality.High, baseBlendFactor = 0.9f, varianceClampScale = 0.9f, jitterScale = 1f, contrastAdaptiveSharpening = 0f };
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public sealed class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature { }
}
