using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    /// <summary>
    /// World clock for the day/night cycle.
    /// Drives the Sun (big rotation hand) and ambient/fog lighting.
    /// One in-game day = 15 real minutes.
    /// </summary>
    public class TimeManager : MonoBehaviour
    {
        public static TimeManager Instance { get; private set; }

        /// <summary>In singleplayer the host can open the pause menu — freeze the world clock while the game is paused.</summary>
        public static bool ClockFrozen;

        public float Hour { get; private set; } = GameConfig.StartHour;
        public int Day { get; private set; } = 1;

        /// <summary>
        /// Night runs from 21:30 up to, but not including, 05:30.
        /// </summary>
        public bool IsNight => Hour >= GameConfig.NightStartHour || Hour < GameConfig.NightEndHour;
        /// <summary>
        /// The fraction of the hour is shown as minutes: 8.75 shows as 08:45.
        /// </summary>
        public string ClockText => $"Day {Day}  ·  {(int)Hour:00}:{(int)(Hour % 1f * 60f):00}{(StormActive ? "  ·  STORM" : "")}";
        /// <summary>Deterministic stormy period — derived from the world seed + day, never replicated (identical on every client).</summary>
        public bool StormActive => Weather.StormActive(WorldSeedSafe, Day, Hour);
        /// <summary>
        /// Prefers the local generator's seed, then the networked seed, then 1337.
        /// </summary>
        public static int WorldSeedSafe => WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed
               : NetWorld.Instance != null ? NetWorld.Instance.Seed.Value : GameConfig.DefaultSeed;

        private Light _sun;
        private Material _skybox;
        private bool _zgSky;                 // true when ZG_Sky bound; false = warned procedural fallback
        private static float s_windPhasePrev;
        private static bool s_skyLogged;
        /// <summary>
        /// Night ambient floor. When set (>=0) it replaces the 1.05 floor in the ambient math.
        /// -1 = the default (1.05).
        /// </summary>
        public static float NightFloorOverride = -1f;

        public event System.Action OnNewDay;

        private void Awake()
        {
            // The last instance to wake becomes Instance. OnDestroy clears it only if it still
            // points here.
            Instance = this;
            // Headless builds create no sun and ApplyLighting returns early, so _sun is never
            // touched there.
            if (Net.Headless) return;

            var sunGo = new GameObject("Sun");
            _sun = sunGo.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.shadows = LightShadows.Soft;
            _sun.shadowStrength = 0.9f;
            RenderSettings.sun = _sun;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;

            // ZG_Sky = the procedural art sky driven by ApplySky.
            var skyTemplate = Resources.Load<Material>("ZG_Sky");
            if (skyTemplate != null)
            {
                // A copy, so runtime changes never write into the shared ZG_Sky asset.
                _skybox = new Material(skyTemplate);
                _zgSky = true;
                RenderSettings.skybox = _skybox;
            }
            else if (RenderSettings.skybox != null)
            {
                // Fall back to a copy of whatever sky is bound and drive it with the built-in procedural properties.
                Debug.LogWarning("[TimeManager] ZG_Sky template missing — falling back to the built-in procedural sky (pre-G1 look). Re-run ZG/Tier 0 Migration.");
                _skybox = new Material(RenderSettings.skybox);
                if (_skybox.HasProperty("_GroundColor")) _skybox.SetColor("_GroundColor", new Color(0.22f, 0.22f, 0.21f));
                RenderSettings.skybox = _skybox;
            }
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Both pauses also skip ApplyLighting, so the sun and sky stop along with the clock.
            if (Net.WorldFrozen) return;   // world pause — clock AND skybox/sun stop on every client
            if (ClockFrozen) return;   // singleplayer pause menu — the world pauses with you
            // 24/900 hours per real second makes one day last 900 s (15 minutes), so 60 s advances
            // the clock 1.6 hours.
            Hour += 24f / GameConfig.DayLengthSeconds * Time.deltaTime;
            if (Hour >= 24f)
            {
                Hour -= 24f;
                // Day is incremented before OnNewDay, so handlers see the new day.
                Day++;
                OnNewDay?.Invoke();
            }
            ApplyLighting();
        }

        public void SetTime(int day, float hour)
        {
            bool dayChanged = day != Day;
            Day = day;
            // Repeat wraps the hour but leaves the day alone: hour 26 becomes 02:00 and -1 becomes
            // 23:00 on the given day.
            Hour = Mathf.Repeat(hour, 24f);
            // Setting only the hour on the same day does not raise OnNewDay.
            if (dayChanged) OnNewDay?.Invoke();
            ApplyLighting();
        }

        /// <summary>Skip straight to the next morning (player slept through the night).</summary>
        public void SleepUntilMorning()
        {
            // Before 05:30 the day has already rolled over at midnight, and OnNewDay with it, so
            // only a sleep begun before midnight starts a new day here.
            bool newDay = Hour >= GameConfig.NightEndHour;
            if (newDay) Day++;
            Hour = 6f;
            if (newDay) OnNewDay?.Invoke();
            ApplyLighting();
        }

        // Day factor: 1 = midday, 0 = deep night (calculated, not replicated).
        private float DayFactor => Mathf.Clamp01(Mathf.Cos((Hour - 12f) / 12f * Mathf.PI) * 0.5f + 0.5f);

        /// <summary>Positions the sun and sets ambient light, fog, atmosphere, wind and sky for the current time.</summary>
        public void ApplyLighting()
        {
            if (Net.Headless) return;

            // The sun sits on the horizon at 06:00 (0°), overhead at 12:00 (90°) and below the
            // horizon before 06:00 (03:00 gives -45°).
            float sunPitch = (Hour - 6f) / 12f * 180f;
            float pitchStep = GameConfig.SunAngleQuantumDeg;
            // Snaps the pitch to 0.1° steps, so 37.46° becomes 37.5°.
            if (pitchStep > 0f) sunPitch = Mathf.Round(sunPitch / pitchStep) * pitchStep;
            _sun.transform.rotation = Quaternion.Euler(sunPitch, 35f, 0f);

            float df = DayFactor;
            bool night = IsNight;
            bool storm = StormActive;
            float cover = Weather.CoverAt(WorldSeedSafe, Day, Hour);
            // A storm keeps cloud cover at 0.92 or more, whatever the weather roll gives.
            if (storm) cover = Mathf.Max(cover, 0.92f);

            // 1 at noon, 0 at 06:00 and 18:00, and negative all night.
            float sunAltitude = Mathf.Sin(sunPitch * Mathf.Deg2Rad);
            // Sun intensity ramps from 0 to full as the altitude rises from 0 to 0.1, and stays 0
            // below the horizon.
            float horizonFade = Mathf.Clamp01(sunAltitude / 0.1f);
            float direct = Mathf.Pow(Mathf.Max(0f, sunAltitude), 0.55f) * horizonFade;
            // Full cover leaves 22% of direct sunlight.
            float cloudDim = Mathf.Lerp(1f, 0.22f, cover);
            _sun.intensity = GameConfig.SunPeakIntensity * direct * cloudDim;

            var lowSunColor = new Color(0.99f, 0.66f, 0.42f);
            var highSunColor = new Color(1f, 0.95f, 0.87f);
            float sunHigh = Mathf.Clamp01(sunAltitude / 0.7f);
            _sun.color = Color.Lerp(Color.Lerp(lowSunColor, highSunColor, sunHigh), new Color(0.8f, 0.84f, 0.9f), cover * 0.7f);
            _sun.shadowStrength = Mathf.Lerp(0.9f, 0.3f, cover);

            float dayLevel = Mathf.Pow(df, 0.85f);
            float ambient = GameConfig.AmbientDayScale * dayLevel * Mathf.Lerp(1.06f, 1.15f, cover);
            if (storm) ambient *= 0.55f;
            // The computed ambient peaks at 0.52 × 1.15 ≈ 0.60, so any floor above that sets the
            // ambient level on its own.
            float nightFloor = NightFloorOverride >= 0f ? NightFloorOverride : GameConfig.NightValueFloor;
            ambient = Mathf.Max(ambient, nightFloor);

            var clearSky = new Color(0.66f, 0.72f, 0.84f);
            var overcastSky = new Color(0.74f, 0.76f, 0.78f);
            var nightSky = new Color(0.46f, 0.54f, 0.74f);
            Color skyTint = Color.Lerp(nightSky, Color.Lerp(clearSky, overcastSky, cover), dayLevel);
            if (storm) skyTint = Color.Lerp(skyTint, new Color(0.62f, 0.63f, 0.64f), 0.7f);
            RenderSettings.ambientSkyColor = skyTint * ambient;
            RenderSettings.ambientEquatorColor = Color.Lerp(skyTint, new Color(0.58f, 0.55f, 0.5f), 0.68f) * (ambient * 0.78f);
            RenderSettings.ambientGroundColor = new Color(0.34f, 0.31f, 0.27f) * (ambient * 0.44f);

            // This is set on every call, so after the first ApplyLighting it replaces the
            // Exponential mode set in Awake.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = storm ? GameConfig.FogDensityStorm : night ? GameConfig.FogDensityNight : Mathf.Lerp(GameConfig.FogDensityClear, GameConfig.FogDensityOvercast, cover);
            Color dayHaze = Color.Lerp(new Color(0.72f, 0.77f, 0.85f), new Color(0.75f, 0.76f, 0.77f), cover);
            Color haze = Color.Lerp(new Color(0.1f, 0.12f, 0.17f), dayHaze, Mathf.Pow(df, 0.7f));
            // Peaks at sun altitude 0.16 and is zero below -0.01 or above 0.33. Full cover leaves
            // 15% of it.
            float goldenHour = Mathf.Clamp01(1f - Mathf.Abs(sunAltitude - 0.16f) / 0.17f) * (1f - cover * 0.85f);
            haze = Color.Lerp(haze, new Color(0.88f, 0.64f, 0.43f), goldenHour * 0.6f);
            RenderSettings.fogColor = haze;

            ApplyAtmosphere(cover, df, dayLevel, sunAltitude, direct, haze, storm, night);
            ApplyWind(cover, storm);

            if (_zgSky) ApplySky(cover, df, dayLevel, sunAltitude, haze, storm);
            else if (_skybox != null)
            {
                if (_skybox.HasProperty("_SkyTint"))
                    _skybox.SetColor("_SkyTint", Color.Lerp(new Color(0.46f, 0.54f, 0.66f), new Color(0.62f, 0.63f, 0.64f), cover));
                if (_skybox.HasProperty("_Exposure"))
                    _skybox.SetFloat("_Exposure", Mathf.Lerp(0.16f, Mathf.Lerp(1.05f, 0.62f, cover), df));
                if (_skybox.HasProperty("_AtmosphereThickness"))
                    _skybox.SetFloat("_AtmosphereThickness", Mathf.Lerp(1.35f, 1f, df) + cover * 0.55f);
            }

            // No night weight while the day factor is 0.4 or more, full weight at 0.12 or less,
            // with a smooth ramp between.
            PostFX.SetNightWeight(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.12f, df)));
        }

        /// <summary>
        /// Atmosphere haze handed to the post-processing pass. While no atmosphere pass exists the legacy fog stays on.
        /// </summary>
        private void ApplyAtmosphere(float cover, float df, float dayLevel, float sunAltitude, float direct,
                                     Color haze, bool storm, bool night)
        {
            // Without an atmosphere pass, the legacy fog configured in ApplyLighting stays on.
            if (PostFX.Atmosphere == null) { RenderSettings.fog = true; return; }   // fallback: legacy fog until set
            RenderSettings.fog = false;   // the atmosphere pass owns depth fog
            float fogDensity = storm ? 0.008f : (night ? 0.0022f : Mathf.Lerp(0.0014f, 0.0032f, cover));
            float hazeFalloff = Mathf.Lerp(0.0022f, 0.0005f, Mathf.Pow(dayLevel, 0.7f)) * (storm ? 1.6f : 1f);
            float hazeFloor = 3f;
            float hazeAmount = 0.75f * (1f - cover * 0.8f) * Mathf.Clamp01(direct * 2.2f);
            float twilight = Mathf.Clamp01(1f - Mathf.Abs(sunAltitude - 0.22f) / 0.45f);
            float sunScatter = 0.24f * direct * (0.2f + 0.8f * twilight) * (1f - cover * 0.8f);
            PostFX.ApplyAtmosphere(-_sun.transform.forward, _sun.color, haze,
                fogDensity, hazeFalloff, hazeFloor, hazeAmount, sunScatter);
        }

        /// <summary>
        /// Global wind shader state: the phase advances with the world clock, and the previous frame's
        /// phase and wind are published alongside so shaders can blend between them.
        /// </summary>
        private void ApplyWind(float cover, bool storm)
        {
            // One in-game hour is 900/24 = 37.5 real seconds. Day 2 at 06:00 gives (48 + 6) × 37.5
            // = 2025.
            float phase = (Day * 24f + Hour) * 37.5f;   // real seconds of world time, wrapped
            // 100000 s is about 111 in-game days, after which the phase starts again from zero.
            float wrapped = Mathf.Repeat(phase, 100000f);
            Vector2 dir = new Vector2(0.82f, 0.57f).normalized;
            float strength = storm ? 2.6f : Mathf.Lerp(0.75f, 1.35f, cover);
            var curr = new Vector4(dir.x, dir.y, 0f, strength);
            // ApplyLighting can run more than once in a frame (Update plus SetTime or
            // SleepUntilMorning), so the previous-frame values are published and rolled forward
            // only once per frame. Otherwise a second call would overwrite "previous" with
            // "current".
            if (Time.frameCount != s_windFrame)
            {
                s_windFrame = Time.frameCount;
                // A jump of more than one second (a time skip, or the wrap at 100000) resets the
                // previous phase to the current one, so shaders see no blend across the gap.
                if (Mathf.Abs(wrapped - s_windPhasePrev) > 1f) s_windPhasePrev = wrapped;  // time skip: snap, no smear
                Shader.SetGlobalFloat("_ZGWindPhasePrev", s_windPhasePrev);
                Shader.SetGlobalVector("_ZGWindPrev", s_windPrev);
                s_windPhasePrev = wrapped;
                s_windPrev = curr;
            }
            Shader.SetGlobalFloat("_ZGWindPhase", wrapped);
            Shader.SetGlobalVector("_ZGWind", curr);
        }

        /// <summary>
        /// Drives the ZG_Sky material (sun, zenith/horizon colours, clouds, night and storm amounts) and publishes
        /// the matching global sky state for world shaders.
        /// </summary>
        private void ApplySky(float cover, float df, float dayLevel, float sunAltitude, Color haze, bool storm)
        {
            // Rebinds the copied sky if something else has replaced RenderSettings.skybox.
            if (!ReferenceEquals(RenderSettings.skybox, _skybox)) RenderSettings.skybox = _skybox;
            Vector3 toSun = -_sun.transform.forward;
            _skybox.SetVector("_SunDir", new Vector4(toSun.x, toSun.y, toSun.z, 0f));
            _skybox.SetColor("_SunColor", _sun.color);

            // Pale daytime zenith, pulled to grey under cloud and by storms.
            var pale = new Color(0.17f, 0.36f, 0.74f);
            var overcast = new Color(0.60f, 0.63f, 0.66f);
            var night = new Color(0.055f, 0.075f, 0.135f);
            Color day = Color.Lerp(night, Color.Lerp(pale, overcast, cover), Mathf.Pow(dayLevel, 0.75f));
            if (storm) day = Color.Lerp(day, new Color(0.40f, 0.41f, 0.42f), 0.6f);
            _skybox.SetColor("_ZenithColor", day);
            _skybox.SetColor("_HorizonColor", haze);
            _skybox.SetColor("_GroundColor", new Color(0.14f, 0.13f, 0.12f) * Mathf.Lerp(0.3f, 1f, dayLevel));
            float sunHigh = Mathf.Clamp01(sunAltitude / 0.7f);
            _skybox.SetColor("_CloudLitColor", Color.Lerp(new Color(1f, 0.96f, 0.9f), Color.white, sunHigh));
            _skybox.SetColor("_CloudDarkColor", Color.Lerp(day, haze, 0.55f) * Mathf.Lerp(0.34f, 0.66f, cover));

            float horizonFade = Mathf.Clamp01(sunAltitude / 0.1f);
            float direct = Mathf.Pow(Mathf.Max(0f, sunAltitude), 0.55f) * horizonFade;
            _skybox.SetFloat("_SunDiscIntensity", 16f * direct * (1f - cover * 0.92f));
            // 0 at altitude -0.15, rising to 1 at 0.3, so the glow starts before sunrise.
            float lowSun = Mathf.Clamp01((sunAltitude + 0.15f) / 0.45f);
            _skybox.SetFloat("_SunGlow", 0.55f * lowSun * (1f - cover * 0.82f));
            // Clouds start catching sunlight from altitude -0.06, slightly below the horizon.
            float aboveMin = Mathf.Pow(Mathf.Max(0f, sunAltitude + 0.06f), 0.55f) * Mathf.Clamp01((sunAltitude + 0.06f) / 0.1f);
            _skybox.SetFloat("_CloudSunStrength", 1.35f * aboveMin * Mathf.Lerp(1f, 0.3f, cover));
            _skybox.SetFloat("_Cover", cover);
            _skybox.SetFloat("_CloudDensity", Mathf.Lerp(2.2f, 4f, cover));   // thin at clear, dense near full cover
            // Cloud drift follows world time: storms fast, clear weather slow, wrapped.
            float worldHours = Day * 24f + Hour;
            float driftRate = storm ? 330f : 150f;
            float drift = Mathf.Repeat(worldHours * driftRate, 200000f);
            _skybox.SetVector("_CloudOffset", new Vector4(drift * 0.82f, drift * 0.57f, 0f, 0f));
            // Derived only from the seed, so every client gets the same value in 0..65520.
            _skybox.SetFloat("_CloudSeed", Mathf.Abs(WorldSeedSafe) % 65521);   // same WorldSeed as every client
            // Starts at day factor 0.16 (about 20:50 and 03:10) and reaches 1 at midnight.
            _skybox.SetFloat("_NightAmount", Mathf.Clamp01((0.16f - df) / 0.16f));
            _skybox.SetFloat("_StormAmount", storm ? 1f : 0f);
            _skybox.SetFloat("_SkyExposure", Mathf.Lerp(0.75f, 1.22f, Mathf.Pow(dayLevel, 0.8f)));   // exposure rides dayLevel
            _skybox.SetFloat("_HazeBand", storm ? 3f : Mathf.Lerp(6f, 4.2f, cover));                 // horizon band, softer under cloud
            // Global sky state for world shaders, matching the skybox values above.
            float skyExposure = Mathf.Lerp(0.75f, 1.22f, Mathf.Pow(dayLevel, 0.8f));
            float nightAmount = Mathf.Clamp01((0.16f - df) / 0.16f);
            float discVis = 0.55f * lowSun * (1f - cover * 0.82f);
            // Colours are converted to linear space before they go to the global shader vectors.
            Color zenithSky = day.linear * skyExposure, horizonSky = haze.linear * skyExposure, sunSky = _sun.color.linear;
            Shader.SetGlobalVector("_ZGSkyZenith", new Vector4(zenithSky.r, zenithSky.g, zenithSky.b, 1f));
            Shader.SetGlobalVector("_ZGSkyHorizon", new Vector4(horizonSky.r, horizonSky.g, horizonSky.b, 1f));
            Shader.SetGlobalVector("_ZGSkySun", new Vector4(sunSky.r, sunSky.g, sunSky.b, discVis));
            Shader.SetGlobalVector("_ZGSkySunDir", new Vector4(toSun.x, toSun.y, toSun.z, 0f));
            Shader.SetGlobalVector("_ZGSkyState", new Vector4(cover, storm ? 1f : 0f, dayLevel, nightAmount));
            // Logs the sky binding once per process, because the flag is static.
            if (!s_skyLogged) {
                s_skyLogged = true;
                Material bound = RenderSettings.skybox;
                Debug.Log("[TimeManager] sky bound: RenderSettings.skybox='" + (bound != null ? bound.name : "null")
                    + "' shader='" + (bound != null && bound.shader != null ? bound.shader.name : "null") + "' "
                    + string.Format("same-instance={0} ", ReferenceEquals(bound, _skybox))
                    + string.Format("readback cover={0:0.000} exposure={1:0.000} ", _skybox.GetFloat("_Cover"), _skybox.GetFloat("_SkyExposure"))
                    + string.Format("density={0:0.000} disc={1:0.000} ", _skybox.GetFloat("_CloudDensity"), _skybox.GetFloat("_SunDiscIntensity"))
                    + string.Format("zenith={0} horizon={1} ", _skybox.GetColor("_ZenithColor"), _skybox.GetColor("_HorizonColor"))
                    + $"sunDir={_skybox.GetVector("_SunDir")}");
            }
        }

        // Pale tuning tied to the clock: they see further and chase faster at night.
        public float PaleSight => IsNight ? GameConfig.PaleSightNight : GameConfig.PaleSightDay;
        public float PaleChaseSpeed => IsNight ? GameConfig.PaleChaseSpeedNight : GameConfig.PaleChaseSpeedDay;
        /// <summary>How well a Pale hears: better at night, worse during a storm.</summary>
        public float PaleHearingMult => (IsNight ? GameConfig.PaleHearingNightMult : 1f) * (StormActive ? GameConfig.StormHearingMult : 1f);
        public int PaleCap => IsNight ? GameConfig.PaleCapNight : GameConfig.PaleCapDay;   // more come out after dark

        /// <summary>
        /// Starting at -1 makes sure the first frame always publishes the wind state.
        /// </summary>
        private static int s_windFrame = -1;
        /// <summary>
        /// The previous wind published on the first frame: base direction, strength 1.
        /// </summary>
        private static Vector4 s_windPrev = new Vector4(0.82f, 0.57f, 0f, 1f);
    }
}
