using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MELDENEX
{
    /// <summary>
    /// Procedural post-processing: the entire cinematic look (filmic tonemap, desaturation,
    /// teal/amber grade, vignette, night crush) lives in a Volume profile built through the
    /// URP components' API — no .asset file has to be snapshotted into the migration (their
    /// internal references are fragile). The renderer's Post Processing flag is already on,
    /// which means every snapshotted camera renders the Volume with no camera-side wiring.
    ///
    /// The night grade is a second global Volume whose weight is driven by dusk/night — the
    /// nighttime visual identity, which is the single biggest lever of the darkness/load pillar.
    /// </summary>
    public static class PostFX
    {
        static Volume _nightVolume;

        public static void CreateGlobalVolume(GameObject host)
        {
            // Resets the cached atmosphere so this new volume setup loads a fresh material
            // instance instead of reusing a stale one.
            ResetAtmosphere();
            var go = new GameObject("PostFX");
            go.transform.SetParent(host.transform, false);
            var vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // Priority 0 is the base look; the night volume at priority 10 blends over it by its
            // weight.
            vol.priority = 0f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();

            // Slightly higher bloom threshold than before: at 4K the mountains' snow and the
            // river/spring glints crossed 0.95 and sent dark fir silhouettes into a decaying
            // flicker (recorded in the 2026-05-15 lighting handback). Pears and reflections bloom
            // a touch less — acceptable, and it is what stops the range shimmering.
            var bloom = profile.Add<Bloom>(false);
            bloom.threshold.Override(1.15f);
            bloom.intensity.Override(0.7f);
            bloom.scatter.Override(0.7f);

            var tone = profile.Add<Tonemapping>(false);
            tone.mode.Override(TonemappingMode.ACES);

            var adjust = profile.Add<ColorAdjustments>(false);
            adjust.saturation.Override(-5);
            adjust.contrast.Override(8);

            var split = profile.Add<SplitToning>(false);
            split.shadows.Override(new Color(0.43f, 0.47f, 0.56f));     // cool teal shadows
            split.highlights.Override(new Color(1f, 0.96f, 0.90f));     // warm highlights
            split.balance.Override(-6);

            var vignette = profile.Add<Vignette>(false);
            vignette.intensity.Override(0.20f);
            vignette.smoothness.Override(0.35f);
            vol.profile = profile;

            // Night Volume — weight driven by TimeManager.ApplyLighting.
            var goNight = new GameObject("PostFX_Night");
            goNight.transform.SetParent(host.transform, false);
            _nightVolume = goNight.AddComponent<Volume>();
            _nightVolume.isGlobal = true;
            _nightVolume.priority = 10f;
            // The night grade starts at weight 0, so nothing darkens until SetNightWeight raises
            // it.
            _nightVolume.weight = 0f;
            var nightProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            var cAdj = nightProfile.Add<ColorAdjustments>(false);
            cAdj.postExposure.Override(-0.10f);
            cAdj.colorFilter.Override(new Color(0.78f, 0.85f, 1.0f));
            cAdj.saturation.Override(-24f);
            _nightVolume.profile = nightProfile;
        }

        /// <summary>0 at day, 1 at deep night. Drives the moon-tinted grade.</summary>
        public static void SetNightWeight(float w)
        {
            // Before CreateGlobalVolume has run this is a no-op; weights outside 0..1 are clamped.
            if (_nightVolume != null) _nightVolume.weight = Mathf.Clamp01(w);
        }

        // ---- Procedural atmosphere: height fog + low-sun light shafts ----------------------------

        static Material _atmosphere;
        static bool _atmosphereTried;

        /// <summary>
        /// The single committed atmosphere material, loaded from Resources and instanced once —
        /// a material minted here would not survive the build. Never mutate the shared asset's
        /// instance.
        /// </summary>
        public static Material Atmosphere
        {
            get
            {
                // The load is attempted only once: a missing template keeps returning null until
                // ResetAtmosphere clears the flag.
                if (_atmosphereTried) return _atmosphere;
                _atmosphereTried = true;
                // A headless server skips the load and caches null.
                if (Net.Headless) return null;                       // no GPU — nothing samples the fog
                var template = Resources.Load<Material>("ZG_Atmosphere");
                if (template == null)
                {
                    // Say so loudly instead of shipping invisible fog.
                    Debug.LogWarning("[PostFX] ZG_Atmosphere template missing — height fog and light " +
                                     "shafts are OFF. Re-run ZG/Tier 0 Migration.");
                    return null;
                }
                _atmosphere = new Material(template);                // instance: sun/fog vectors are ours
                return _atmosphere;
            }
        }

        /// <summary>Editor recompile: the live instance holds stale property state. The
        /// Doorway.ResetCaches() discipline, applied to static engine objects.</summary>
        public static void ResetAtmosphere()
        {
            _atmosphere = null;
            _atmosphereTried = false;
        }

        static void AttachAtmosphere(Camera cam)
        {
            var mat = Atmosphere;
            if (mat == null) return;
            // Without a template no quad is built, so the camera just renders without fog.
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "AtmosphereQuad";
            // The primitive's collider is removed so the quad in front of the camera cannot be hit
            // by physics queries.
            Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(cam.transform, false);
            quad.transform.localPosition = new Vector3(0, 0, 1f);    // dead ahead of every pose
            // 8m square at unit distance, stretched wide enough to cover the phone portrait frame
            // even at the captures' 38° vFOV.
            quad.transform.localScale = Vector3.one * 8f;
            var mr = quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>Drive the backdrop from HOST state: the sun arc + haze palette by map time,
        /// the zone fog by weather/zone thickness — the shared Fog entity pattern.</summary>
        public static void ApplyAtmosphere(Vector3 sunDir, Color sunColor, Color haze,
                                           float uniformExtinction, float groundMist,
                                           float mistFalloff, float sunInscatter, float shaftStrength)
        {
            var mat = Atmosphere;
            // Without a material, for example on a headless server, the atmosphere values are
            // dropped.
            if (mat == null) return;
            mat.SetVector("_SunDir", new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
            mat.SetColor("_SunColor", sunColor);
            mat.SetColor("_FogColor", haze);
            mat.SetFloat("_FogUniform", uniformExtinction);
            mat.SetFloat("_FogGroundDensity", groundMist);
            mat.SetFloat("_FogHeightFalloff", mistFalloff);
            mat.SetFloat("_FogSunAmount", sunInscatter);
            mat.SetFloat("_ShaftStrength", shaftStrength);
        }

        /// <summary>
        /// Every gameplay camera runs URP post-processing in HDR, carries the atmosphere quad and
        /// uses high-quality TAA at the tuned settings. Called by each camera creator after it builds.
        /// </summary>
        public static void EnableCamera(Camera cam)
        {
            if (cam == null) return;
            cam.allowHDR = true;
            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            // The quad is attached on every call, so calling this twice on one camera leaves two
            // quads.
            AttachAtmosphere(cam);
            data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
            // TAA settings are applied last, after the antialiasing mode is set.
            ApplyTaa(cam);
        }

        // ---- TAA tuning -----------------------------------------------------------------------
        // Defaults keep the live perf camera and unit captures byte-identical; the
        // -focuscapture tool drives these statics per pass.

        /// <summary>−1 = use the default (0.94). Lower breaks history correlation harder.</summary>
        public static float TaaBlendOverride = -1f;
        /// <summary>−1 = default 1.0 (tight). Lower widens the variance box (ghosting).</summary>
        public static float TaaClampOverride = -1f;
        /// <summary>−1 = default 0.15 contrast-adaptive sharpening. 0 = off for A/B.</summary>
        public static float TaaSharpenOverride = -1f;
        /// <summary>−1 = default 1.0 (sub-pixel).</summary>
        public static float TaaJitterOverride = -1f;
        /// <summary>−1 = VeryHigh; 1 = VeryHigh, any other value = High.</summary>
        public static int TaaQualityOverride = -1;

        public static float TaaBlend => TaaBlendOverride >= 0 ? TaaBlendOverride : 0.94f;
        public static float TaaClamp => TaaClampOverride >= 0 ? TaaClampOverride : 1.0f;
        public static float TaaSharpen => TaaSharpenOverride >= 0 ? TaaSharpenOverride : 0.15f;
        public static float TaaJitter => TaaJitterOverride >= 0 ? TaaJitterOverride : 1.0f;
        /// <summary>
        /// With no override the quality is VeryHigh.
        /// </summary>
        public static bool TaaVeryHigh => TaaQualityOverride >= 0 ? TaaQualityOverride == 1 : true;

        /// <summary>Frames for a static scene's error to decay below ~2% at current blend
        /// (0.94^n → 0.02), clamped to 14–200.</summary>
        public static int TaaSettleFrames
        {
            get
            {
                // The blend is clamped so the log stays finite: a keep of 1 would divide by zero
                // and 0 would give log of zero.
                float keep = Mathf.Clamp(TaaBlend, 0.05f, 0.995f);
                // Frames until keep^n falls to 2%: at 0.94, ln 0.02 / ln 0.94 ≈ 63.2, which rounds
                // up to 64.
                int n = Mathf.CeilToInt(Mathf.Log(0.02f) / Mathf.Log(keep));
                // For example, a blend of 0.5 gives 6 frames and is raised to the floor of 14.
                return Mathf.Clamp(n, 14, 200);
            }
        }

        public static void ApplyTaa(Camera cam)
        {
            if (cam == null) return;
            var data = cam.GetUniversalAdditionalCameraData();
            // taaSettings is a value copy, so it has to be written back at the end or the changes
            // are lost.
            var t = data.taaSettings;
            t.quality = TaaVeryHigh ? TemporalAAQuality.VeryHigh : TemporalAAQuality.High;
            t.baseBlendFactor = TaaBlend;
            t.varianceClampScale = TaaClamp;
            t.jitterScale = TaaJitter;
            t.mipBias = 0f;
            t.contrastAdaptiveSharpening = TaaSharpen;
            data.taaSettings = t;
        }

        public static string TaaLine() =>
            $"quality {(TaaVeryHigh ? "VeryHigh" : "High")} | blend {TaaBlend:0.00} | clamp {TaaClamp:0.00} | " +
            $"CAS {TaaSharpen:0.00} | jitter {TaaJitter:0.00} | settle {TaaSettleFrames} frames";
    }
}
