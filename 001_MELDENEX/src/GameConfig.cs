using UnityEngine;

namespace MELDENEX
{
    /// <summary>Tuning numbers for the whole game.</summary>
    public static class GameConfig
    {
        public const int DefaultSeed = 1337;       // world seed

        // World
        public const float GroundSize = 400f;
        /// <summary>
        /// Radius of the playable area, kept well inside half the ground size (200), so streamed
        /// radii below must stay under 185.
        /// </summary>
        public const float PlayableRadius = 185f;
        /// <summary>
        /// Physics layer index for characters; HarnessFraming masks it out with ~(1 &lt;&lt; 8) so
        /// bodies never block a camera ray.
        /// </summary>
        public const int LayerCharacters = 8;
        public const float PondRadius = 14f;
        public const float PondDepth = 1.2f;
        public const float PondWaterLevel = -0.35f;

        // Day / night
        public const float DayLengthSeconds = 900f;    // one in-game day = 15 real minutes
        /// <summary>Angle step (degrees) the sun is quantized to.</summary>
        public const float SunAngleQuantumDeg = 0.1f;
        /// <summary>
        /// Start and night hours are on a 24-hour clock; night wraps past midnight, running from
        /// 21.5 to 5.5 the next day.
        /// </summary>
        public const float StartHour = 8f;
        public const float NightStartHour = 21.5f;
        public const float NightEndHour = 5.5f;

        // Player
        public const float WalkSpeed = 4.2f;
        public const float SprintSpeed = 7f;
        public const float CrouchSpeed = 2.1f;
        public const float JumpHeight = 1.05f;
        public const float Gravity = -22f;
        public const float MouseSensitivity = 2.2f;
        public const float InteractRange = 3f;
        public const float SprintFovBoost = 7f;

        // Needs & combat
        public const float MaxHealth = 100f;
        public const float MaxHunger = 100f;
        public const float MaxThirst = 100f;
        public const float MaxStamina = 100f;
        /// <summary>
        /// At 0.14 per second, a full 100 lasts about 714 s, just under 12 real minutes.
        /// </summary>
        public const float HungerPerSecond = 0.14f;   // ~12 real minutes to starve from full
        /// <summary>
        /// At 0.19 per second, 100 lasts about 526 s, close to 9 real minutes.
        /// </summary>
        public const float ThirstPerSecond = 0.19f;   // ~9 real minutes from full
        public const float StarveDamagePerSecond = 1.4f;
        /// <summary>
        /// Health regen needs both hunger and thirst at or above this value, not just one of them.
        /// </summary>
        public const float RegenNeedsThreshold = 55f;  // health regens only while both needs >= this
        public const float RegenPerSecond = 0.7f;
        public const float StaminaSprintDrain = 11f;
        public const float StaminaRegen = 15f;
        public const float StaminaJumpCost = 10f;

        // Noise radius (metres the Pale can hear you)
        public const float NoiseCrouch = 2.5f;
        public const float NoiseWalk = 7f;
        public const float NoiseSprint = 16f;
        public const float NoiseInteract = 10f;
        public const float NoiseScavenge = 15f;
        public const float NoiseBuildPlace = 22f;

        // The Pale
        public const int PaleCapDay = 28;
        public const int PaleCapNight = 42;
        public const float PaleSightDay = 15f;
        public const float PaleSightNight = 23f;
        public const float PaleSightAngle = 140f;      // forward cone (degrees, total)
        public const float PaleProximityAggro = 3f;
        public const float PaleHearingNightMult = 1.35f;
        public const float PaleAttackRange = 1.8f;
        public const float PaleAttackDamage = 12f;
        public const float PaleAttackCooldown = 1.15f;
        public const float PaleStructureDamage = 16f;
        public const float PaleWalkSpeed = 0.8f;
        public const float PaleInvestigateSpeed = 2.415f;
        public const float PaleApproachSpeed = 2.3f;
        public const float PaleChaseSpeedDay = 3.3f;
        public const float PaleChaseSpeedNight = 4.4f;
        public const float PaleHealth = 60f;
        public const float PaleWalkClipRefSpeed = 0.45f;
        public const float PaleRunClipRefSpeed = 2.85f;
        public const float PaleRunBlendSpeed = 2.2f;
        public const float PaleIdleClipSpeed = 0f;
        public const float PaleAttackClipSpeed = 2f;
        public const float PaleHitClipSpeed = 1.6f;
        public const float PaleClipBlendSeconds = 0.18f;
        public const float PlayerWalkClipRefSpeed = 1.26f;
        public const float PlayerJogClipRefSpeed = 2.58f;
        public const float PlayerRunClipRefSpeed = 5.05f;
        public const float PlayerClipRateMax = 1.8f;
        public const float PlayerIdleHoldTime = 0.017f;
        public const float PlayerClipBlendSeconds = 0.15f;
        public const float PlayerActionSeconds = 0.45f;
        public const float PlayerAttackClipStart = 0.25f;
        public const float PlayerAttackClipSpeed = 1.5f;
        public const float PlayerAttackClipWeight = 0.85f;
        /// <summary>First-person punch arm lift.</summary>
        public const float PlayerFpPunchLiftDeg = 45f;
        /// <summary>Third-person crouch trunk bend.</summary>
        public const float PlayerCrouchBendDeg = 28f;
        /// <summary>Body-layer blend between rest-hold and weapon loops.</summary>
        public const float PlayerGripBlendSeconds = 0.25f;
        /// <summary>Clip time of body grip poses.</summary>
        public const float PlayerGripPoseTime = 0.42f;
        public const float PlayerPistolWalkClipRefSpeed = 2.53f;
        public const float PlayerPistolRunClipRefSpeed = 2.98f;
        /// <summary>Rest→armed blend for the rifle idle/walk/run/sprint clips.</summary>
        public const float PlayerArmedBlendSeconds = 0.25f;
        public const float PlayerShootClipStart = 0f;
        public const float PlayerShootClipSpeed = 1f;
        /// <summary>NPC carry pose lingers this long after the last rifle shot before sinking back.</summary>
        public const float NpcArmedHoldSeconds = 2.5f;
        /// <summary>3P carry aims follow the camera's orbit pitch at this fraction.</summary>
        public const float PlayerAimPitchFollow = 0.8f;
        /// <summary>Clip time of the rifle blend poses.</summary>
        public const float PlayerAimPoseTime = 0.3f;
        /// <summary>Feet-to-ground offset on player body instances.</summary>
        public const float PlayerBodyGroundOffset = 0.08f;
        /// <summary>Own body hides while its head sits closer than this to where the FP camera rests.</summary>
        public const float PlayerOwnBodyBack = 0.14f;

        // "Fresh shuffler" per-state profiles
        public const float FreshSpeedMult = 1.25f;
        public const float FreshHealthMult = 0.8f;
        public const float WitheredSpeedMult = 0.7f;
        public const float WitheredHealthMult = 1.5f;

        // Pale spawning / despawning
        public const float PaleSpawnRingMin = 45f;
        public const float PaleSpawnRingMax = 85f;
        public const float PaleDespawnDistance = 130f;
        public const float PaleSafeZoneRadius = 28f;

        // Bandits
        public const float BanditWarnRadius = 26f;
        public const float BanditAttackRadius = 18f;
        public const float CompanionFollowDistance = 3.5f;
        public const float CompanionSprintDistance = 9f;
        public const float CompanionTeleportDistance = 40f;
        public const float CompanionEngageRadius = 11f;

        public const float LabelViewDistance = 35f;
        public const float BuildGridCell = 2f;
        public const float BuildWallHeight = 2.4f;
        public const float BuildPlaceRange = 5.5f;
        public const float NavRebakeDebounce = 0.9f;
        public const float RepairPerPlank = 50f;

        // Melee
        public const float FistDamage = 10f;
        public const float FistRange = 1.9f;
        public const float FistCooldown = 0.5f;
        public const float MeleeStaminaCost = 9f;

        // Save
        public const string SaveFileName = "save1.json";
        public const int SaveVersion = 5;
        public const float AutosaveSeconds = 300f;

        // Structural grid
        public const int NetGridPageCells = 8192;        // cells/page for "grid.pages"
        public const float GridSolverBudgetMs = 2f;      // per-tick supervisor budget
        public const float GridRemeshBudgetMs = 3f;      // client remesh budget per frame
        /// <summary>
        /// At 60 ticks per second, 12 ticks come to 0.2 s; changing ServerFrameRate changes this
        /// real-time gap.
        /// </summary>
        public const int CascadeStepTicks = 12;          // ≈0.2 s between cascade steps at tick 60
        public const int CascadeMaxCellsPerTick = 64;
        public const int CriticalSupport = 12;
        /// <summary>
        /// Thresholds are kept as integer fractions, 3/4 and 9/10 of load, so they can be compared
        /// without floats.
        /// </summary>
        public const int StressLoadNum = 3;  public const int StressLoadDen = 4;
        public const int UnstableLoadNum = 9; public const int UnstableLoadDen = 10;
        public const float StressDrainSeconds = 20f;
        /// <summary>
        /// With max 120, one drain grain is 120 / 12 = 10.
        /// </summary>
        public const int StressDrainFractionDen = 12;    // drain grain = max/12
        public const int UnstableDrainMult = 4;
        public const int CollapseYieldDiv = 4;
        public const int CollapseYieldCapPerEpisode = 12;
        public const int CollapseNoiseRadius = 30;
        /// <summary>
        /// When true, the solver writes a summary line about 20 times per second.
        /// </summary>
        public const bool GridSolverLogStats = true;     // ~20 Hz summary line

        // Explosives & fire
        public const float SatchelFuseSeconds = 5f;
        public const float SatchelRadius = 3.2f;
        public const int SatchelBaseDamage = 220;
        public const float SatchelSplashDamage = 90f;
        public const float SatchelKnockback = 9f;
        public const float ExplosionNoiseRadius = 70f;
        public const float PaleGridCellReach = 2.6f;
        public const float PaleFreshStructureMult = 0.75f;
        public const float PaleWitheredStructureMult = 1.5f;
        public const float FireTickSeconds = 2f;
        public const int FireBaseDamagePerTick = 16;
        public const int FireSpreadDelayTicks = 2;
        public const int FireMaxBurningCells = 96;
        public const int FireDouseHits = 2;
        public const float FireNoiseRadius = 14f;
        public const float MolotovThrowSpeed = 13f;
        public const float MolotovRadius = 2.1f;
        public const int MolotovBaseDamage = 40;
        public const float MolotovSplashDamage = 30f;
        public const float MolotovNoiseRadius = 30f;

        // Weather & networking
        public const int StormDayPercent = 25;
        public const float StormDurationHours = 3f;
        public const int StormWeatherMult = 4;
        public const float StormHearingMult = 0.6f;
        // Lighting & grading
        public const float SunPeakIntensity = 0.98f;
        public const float AmbientDayScale = 0.52f;      // × sun intensity
        public const float NightValueFloor = 1.05f;
        public const float NightGradeExposure = -0.1f;
        public const float OvercastBase = 0.06f;
        public const float OvercastFairMax = 0.5f;
        public const float StormCloudLeadHours = 2.5f;
        public const float StormCloudTailHours = 2f;
        // TAA
        public const float TaaBaseBlend = 0.94f;
        public const float TaaVarianceClamp = 1f;
        public const float TaaJitterScale = 1f;
        public const float TaaSharpening = 0.15f;
        public const bool TaaVeryHighQuality = true;
        // Distance fog
        public const float FogDensityClear = 0.0065f;
        public const float FogDensityOvercast = 0.0135f;
        public const float FogDensityNight = 0.01f;
        public const float FogDensityStorm = 0.026f;
        // Meadow grass: chunked GPU streaming
        public const float GrassChunkSize = 10f;
        /// <summary>
        /// Must stay below PlayableRadius (185); the fade start (78) sits inside this and the evict
        /// radius (128) sits beyond it.
        /// </summary>
        public const float GrassBuildRadius = 100f;      // must sit inside PlayableRadius (185)
        public const float GrassFadeStart = 78f;
        /// <summary>
        /// Kept larger than GrassBuildRadius so that chunks just past the build edge are not
        /// rebuilt and evicted over and over.
        /// </summary>
        public const float GrassEvictRadius = 128f;
        public const float GrassPeakDensity = 8f;        // blades/m²
        public const float GrassStreamBudgetMs = 4f;     // build + cull per frame
        // Debris: chunked GPU streaming, the grass pattern
        public const float DebrisChunkSize = 20f;
        /// <summary>
        /// Must stay inside PlayableRadius (185), with the evict radius (155) set beyond it.
        /// </summary>
        public const float DebrisBuildRadius = 120f;     // inside PlayableRadius 185
        public const float DebrisEvictRadius = 155f;
        public const float DebrisPeakDensity = 2.2f;
        public const float DebrisStreamBudgetMs = 2f;
        // Trees: chunked GPU streaming, the grass/debris pattern
        public const float TreeWoodSpacing = 4.6f;
        public const float TreeSaplingSpacing = 3.4f;
        /// <summary>Sapling trunk collider radius in metres.</summary>
        public const float TreeColliderMinRadius = 0.1f;
        public const float TreeColliderHeight = 3f;      // top of the trunk m
        public const float TreeChunkSize = 28f;
        public const float TreeNearRadius = 85f;         // beyond this, trunks go mesh-only
        /// <summary>
        /// A chunk switches tier only once it is 9 m past TreeNearRadius, which stops trunks
        /// flipping between tiers at the boundary.
        /// </summary>
        public const float TreeTierHysteresis = 9f;
        public const float TreeStreamBudgetMs = 3f;      // build + cull per frame, shared by both tiers
        public const float TreeLeafCutoff = 0.33f;
        public const float TreeLeafAtlasGain = 2.6f;
        /// <summary>Atlas hue-basis blend weight.</summary>
        public const float TreeLeafAtlasHue = 0.35f;
        // Texture pass
        public const float TexGainBark = 1.8f;
        public const float TexGainGround = 1.5f;
        public const float TexNormalStrength = 1f;
        public const float GroundTileMetres = 3.5f;
        // Multiplayer (server headless)
        public const ushort DefaultPort = 7777;
        public const int MaxPlayers = 4;
        /// <summary>
        /// This is the tick rate that CascadeStepTicks and the other tick counts are measured in.
        /// </summary>
        public const ushort ServerFrameRate = 60;        // FishNet TimingManager tick rate
        public const float TimeSyncTolerance = 0.05f;    // clock drift tolerated before a correction sync
        public const float PlayerStatsSyncSeconds = 1f;
        public const float CommandRangeSlack = 2.5f;
        public const string VisibleName = "Zombie Game";
        public const string GameVersion = "0.1.1";
        public const int ProtocolVersion = 1;

        // Online presence
        public const string OnlineHost = "play.example";
        /// <summary>
        /// Same value as DefaultPort; if one changes, check the other.
        /// </summary>
        public const ushort OnlinePort = 7777;
        /// <summary>Release landing page — the connect-failure screen's link to the newest build.</summary>
        public const string ReleaseSiteUrl = "https://play.example";
        /// <summary>How long a connect may stay in flight before the client gives it
        /// up and returns to the menu.</summary>
        public const float ConnectTimeoutSeconds = 15f;
        // Loading transition
        public const float LoadingMinSeconds = 0.75f;
        public const float LoadingFadeSeconds = 0.6f;
        public const float LoadingCapSeconds = 40f;
        public const float LoadingStreamBudgetMs = 30f;
        /// <summary>Play-mode ControlsHelp (the Help panel's tab copy) — compact, so
        /// the panel shows the whole text without scrolling. Keys match the bindings.</summary>
        public const string ControlsHelp =
            "MOVE            WASD   (Shift sprint · Ctrl crouch · Space jump)\n" +
            "LOOK            Mouse\n" +
            "INTERACT        E\n" +
            "ATTACK / USE    Left Mouse    RELOAD  R\n" +
            "EQUIP           1 Fists · 2 Bat · 3 Pistol · 4 Torch · 5 Hammer · 6 Molotov\n" +
            "INVENTORY       Tab           CRAFTING  C\n" +
            "BUILD MENU      B    (Q/E rotate · LMB place · RMB cancel)\n" +
            "STRUCTURAL GRID   via Build menu: R material · Q/E turn sheets · X dismantle\n" +
            "COMPANION       T  toggle follow/wait (once recruited)\n" +
            "SAVE / LOAD     F5 / F9       PAUSE  Esc       HELP  F1\n" +
            "STRESS OVERLAY  F8  (debug: structural support/damage view)\n" +
            "DEV TOOLS       F10 (playtest: give / time / Pale / teleport)\n" +
            "\nHammer repairs damaged structures (consumes planks).\n" +
            "Sprinting, gunshots and building are LOUD. The Pale listen.\n" +
            "Fire spreads through wood — stone doesn't burn. E beats out flames.";

        /// <summary>Grip blend weights per arm group.</summary>
        public static readonly float[] PlayerGripRight = { 1f, 0.85f, 0.85f, 0.55f, 0.75f, 0.85f, 0.7f };
        /// <summary>
        /// Each array has one entry per arm group, so both arrays must stay the same length (7).
        /// </summary>
        public static readonly float[] PlayerGripLeft = { 1f, 0f, 0f, 0f, 0f, 0f, 0f };
    }
}
