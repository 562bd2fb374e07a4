using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Builds every prop, character, label and effect out of Unity primitives so the whole
    /// game is playable immediately with zero hand-made art. Anything a human model later
    /// replaces is just tagged with the matching script.
    /// </summary>
    public static class VisualFactory
    {
        // Shared materials, cached so hundreds of props stay cheap to draw
        private static Shader _standard;
        private static Shader _ghost;
        private static readonly Dictionary<Color, Material> MatCache = new();
        private static readonly Dictionary<Color, Material> EmissiveCache = new();
        private static readonly Dictionary<int, Material> WeatheredCache = new();

        // ---- URP template materials -------------------------------------------------------
        // The renderer is Universal RP, where `Standard`, `Legacy Shaders/*` and
        // `Sprites/Default` do not compile. The real surfaces come from URP materials
        // committed under Resources. The Shader.Find fallbacks keep an unmigrated checkout
        // rendering something.
        private static Material _litTemplate, _emissiveTemplate, _ghostTemplate, _labelTemplate,
            _weatheredTemplate, _grassTemplate, _characterTemplate, _leafTemplate, _texturedTemplate,
            _waterTemplate;
        private static bool   _templatesLoaded;

        // One cached label material cloned from ZG_Label, so every TextMesh shares it.
        private static Material _labelMat;

        private static Material _groundMat, _roadMat, _waterMat, _grassMat;

        private static void LoadTemplates()
        {
            // Set before loading so the loads and warnings happen once per run. A template that is
            // missing stays null for the rest of the session, even if the asset appears later.
            if (_templatesLoaded) return;
            _templatesLoaded = true;

            _litTemplate        = Resources.Load<Material>("ZG_Lit");
            _emissiveTemplate   = Resources.Load<Material>("ZG_LitEmissive");
            _ghostTemplate      = Resources.Load<Material>("ZG_Ghost");
            _labelTemplate      = Resources.Load<Material>("ZG_Label");
            _weatheredTemplate  = Resources.Load<Material>("ZG_Weathered");
            _grassTemplate      = Resources.Load<Material>("ZG_Grass");
            _leafTemplate       = Resources.Load<Material>("ZG_Leaf");
            _texturedTemplate   = Resources.Load<Material>("ZG_Textured");
            _characterTemplate  = Resources.Load<Material>("ZG_Character");
            _waterTemplate      = Resources.Load<Material>("ZG_Water");
            if (_characterTemplate == null)
                Debug.LogWarning("[VisualFactory] ZG_Character template missing — bought bodies "
                               + "render through ZG_Lit WITHOUT normal maps. Re-run ZG/Tier 0 Migration.");
            if (_weatheredTemplate == null)
                Debug.LogWarning("[VisualFactory] ZG_Weathered template missing — the grid falls "
                               + "back to FLAT COLOR (pre-D-018 look). Re-run ZG/Tier 0 Migration.");
            // These feed the common Mat()/GhostMat()/LabelMaterial() path; a null here falls
            // that path back to Shader.Find / the raw font material.
            if ((_litTemplate == null || _emissiveTemplate == null || _ghostTemplate == null
                || _labelTemplate == null))
                Debug.LogWarning("[VisualFactory] URP template material(s) missing from Resources — falling "
                               + "back to Shader.Find / raw font material. Re-run Tier0Migration.");
        }

        private static Shader FindShader(params string[] candidates)
        {
            foreach (var c in candidates)
            {
                var s = Shader.Find(c);
                if (s != null) return s;
            }
            Debug.LogWarning($"[VisualFactory] None of [{string.Join(", ", candidates)}] survived the build; check Always Included Shaders.");
            // The last resort is Unity's error shader (magenta), so a material is still returned
            // rather than null.
            return Shader.Find("Hidden/InternalErrorShader");
        }

        /// <summary>Shared URP-lit material for a flat colour. Never allocate per object.</summary>
        public static Material Mat(Color c, bool emissive = false)
        {
            var cache = emissive ? EmissiveCache : MatCache;
            // Materials are keyed by exact Color value, so nearly equal floats still produce
            // separate materials. The emissive and lit caches are kept apart, so the same colour
            // can have one of each.
            if (cache.TryGetValue(c, out var existing)) return existing;

            LoadTemplates();
            var tpl = emissive ? _emissiveTemplate : _litTemplate;
            Material m;
            if (tpl != null)
            {
                // Templates get the gamma-converted colour, while the Shader.Find fallback below
                // uses the raw colour. The cache key is still the colour as passed in.
                m = new Material(tpl) { color = c.gamma };
                // Emission is 2.2 times the base colour, so emissive surfaces glow brighter than
                // their base.
                if (emissive) m.SetColor("_EmissionColor", c.gamma * 2.2f);
            }
            else
            {
                // Shader fallback kept so a project mid-migration still renders something
                if (_standard == null)
                    _standard = FindShader("Standard", "Legacy Shaders/Diffuse", "Sprites/Default");
                m = new Material(_standard) { color = c };
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.12f);
                if (emissive)
                {
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 1.6f);
                }
            }
            cache[c] = m;
            return m;
        }

        /// <summary>Transparent preview material for placement ghosts.</summary>
        public static Material GhostMat(Color c)
        {
            // Every call builds a new material and nothing caches it. Each ghost therefore owns
            // its material and can be tinted on its own.
            LoadTemplates();
            Material m;
            if (_ghostTemplate != null)
            {
                m = new Material(_ghostTemplate);
            }
            else
            {
                if (_ghost == null)
                    _ghost = FindShader("Legacy Shaders/Transparent/Diffuse", "Sprites/Default", "Standard");
                m = new Material(_ghost);
            }
            // Only the URP template path wants gamma colour. The alpha is forced to 0.45 after the
            // conversion, so the caller's alpha is always ignored.
            if (_ghostTemplate != null) c = c.gamma;
            c.a = 0.45f;
            m.color = c;
            return m;
        }

        public static Color CellColor(CellMaterial m) => m switch
        {
            CellMaterial.Terrain     => new Color(0.36f, 0.30f, 0.22f),
            CellMaterial.WoodSoft    => new Color(0.62f, 0.47f, 0.30f),
            CellMaterial.WoodHard    => new Color(0.45f, 0.32f, 0.20f),
            CellMaterial.Stone       => new Color(0.52f, 0.50f, 0.47f),
            CellMaterial.Concrete    => new Color(0.62f, 0.62f, 0.60f),
            CellMaterial.MetalLight  => new Color(0.55f, 0.58f, 0.62f),
            CellMaterial.MetalHeavy  => new Color(0.35f, 0.37f, 0.40f),
            _                        => new Color(0.48f, 0.50f, 0.38f),
        };

        public static Material CellMat(CellMaterial m) => Mat(CellColor(m));

        /// <summary>
        /// Weathered house-cell surface: the submesh key decides it — a burning cell is an
        /// emissive fire tint, a rubble cell keeps its material's colour blended toward
        /// masonry grey. Cached per (material, state, rubble).
        /// </summary>
        public static Material CellMat(GridMesher.SubmeshKey key)
        {
            var c = CellColor(key.Mat);
            // Burning cells skip the weathered cache and come from the shared emissive cache,
            // keyed by the blended colour.
            if (key.Burning)
            {
                // Emissive, so the burning cell reads as fire
                var fire = new Color(1f, 0.45f, 0.12f);
                // State 2 keeps a little more of the base colour; every other state leans 72%
                // toward the fire tint.
                var fireK = key.State == 2 ? 0.6f : 0.72f;
                return Mat(Color.Lerp(c, fire, fireK), emissive: true);
            }
            // Packs the weathered cache key: the material enum sits in the low four bits, the
            // damage state above it and the rubble flag at 64, so the enum must stay under 16 and
            // the state under 4 or two keys collide. For example, Stone in state 2 as rubble gives
            // 3 | 32 | 64 = 99.
            int id = (int)key.Mat | (key.State << 4) | (key.Rubble ? 64 : 0);
            if (WeatheredCache.TryGetValue(id, out var cached)) return cached;

            LoadTemplates();
            // No ZG_Weathered? Degrade to the flat-colour look rather than crashing.
            var m = _weatheredTemplate != null
                ? BuildWeathered(key, c)
                : LegacyFlatCellMat(key, c);
            WeatheredCache[id] = m;
            return m;
        }

        /// <summary>The original flat colouring, kept as the no-template degrade.</summary>
        private static Material LegacyFlatCellMat(GridMesher.SubmeshKey key, Color c)
        {
            // The same rubble blend as in BuildWeathered, so both paths agree on rubble colour.
            if (key.Rubble) return Mat(Color.Lerp(c, new Color(0.32f, 0.30f, 0.28f), 0.62f));
            return Mat(DamageTint(c, key.State));
        }

        /// <summary>
        /// Flat-colour damage tint (no-template degrade path only). Darken by damage,
        /// desaturate, and push a small warm shift into the worse stages.
        /// </summary>
        private static Color DamageTint(Color c, byte state)
        {
            float dark, sat, ember;
            switch (state)
            {
                // The ember factor raises red by up to 6%, leaves green almost alone and lowers
                // blue by up to 7.5%: a warm shift that grows with damage.
                case 1:  dark = 0.84f; sat = 0.20f; ember = 0.35f; break;                      // weakened
                case 2:  dark = 0.68f; sat = 0.38f; ember = 0.70f; break;                      // cracking
                case 3:  dark = 0.55f; sat = 0.50f; ember = 1.00f; break;                      // wreck
                default: return c;                                                             // intact
            }

            var cc = new Color(
                c.r * dark * (1f + ember * 0.06f),
                c.g * dark * (1f + ember * 0.005f),
                c.b * dark * (1f - ember * 0.075f));
            // Rec. 601 luma weights. The sat value then blends toward that grey, for example 50%
            // for state 3.
            float luma = 0.299f * cc.r + 0.587f * cc.g + 0.114f * cc.b;
            return Color.Lerp(cc, new Color(luma, luma, luma), sat);
        }

        /// <summary>One house cell's weathered surface: shared template + this cell's profile,
        /// adjusted for rubble or damage state.</summary>
        private static Material BuildWeathered(GridMesher.SubmeshKey key, Color c)
        {
            var p = ProfileFor(key.Mat);
            var baseCol = c;

            // Rubble ignores the damage state; only the material and the fixed rubble look decide
            // it.
            if (key.Rubble)
            {
                // Heaped masonry: no board lattice, more moss and breakage
                baseCol = Color.Lerp(c, new Color(0.32f, 0.30f, 0.28f), 0.62f);
                p.EdgeAmount   *= 0.35f;
                p.BoardAmount   = 0f;
                p.TieAmount     = 0f;
                // The multipliers are clamped at 1 so the shader amounts stay within 0..1.
                p.MacroAmount   = Mathf.Min(1f, p.MacroAmount * 1.7f);
                p.MossAmount    = Mathf.Min(1f, p.MossAmount * 1.4f);
                p.DamageLevel   = 0.8f;
                p.CrackBase     = 0.35f;
                p.CrackScale   *= 1.8f;             // finer breakage on the pile
            }
            else
            {
                // Redundant with the initial value, but it keeps both branches setting the base
                // colour explicitly.
                baseCol = c;
                // Maps states 1, 2 and 3 to 0.34, 0.66 and 0.92. Any other state, including 0,
                // counts as undamaged.
                p.DamageLevel = key.State == 1 ? 0.34f : key.State == 2 ? 0.66f
                              : key.State == 3 ? 0.92f : 0f;
            }

            return MaterialFromProfile(p, baseCol);
        }

        /// <summary>Every per-cell surface knob. Field names are the shader's
        /// <c>_Name</c> properties minus the underscore.</summary>
        public struct SurfaceProfile
        {
            public float Smoothness;
            public float MacroScale, MacroAmount, DetailScale, DetailAmount;
            public float SplashHeight, SplashAmount;
            public Color StainColor; public float StainAmount, StainScale;
            public Color MossColor; public float MossAmount;
            public float EdgeWidth, EdgeAmount;
            public float BoardPitch, BoardAmount, TiePitch, TieAmount, DamageLevel;
            public float CrackScale, CrackWidth, CrackBase, CrackMult, SpallMult;
            public Color VegColor; public float VegAmount, VegScale, VegInCrack;
            public float GravelAmount, ReliefStrength;
        }

        /// <summary>A URP-lit weathered material carrying this profile. A fresh instance
        /// per call.</summary>
        public static Material MaterialFromProfile(SurfaceProfile p, Color baseCol)
            => MaterialFromProfile(p, baseCol, false);

        public static Material MaterialFromProfile(SurfaceProfile p, Color baseCol, bool textured)
        {
            LoadTemplates();
            // Without the weathered template, the result is the shared cached flat material and
            // not a fresh instance. Callers must not modify it or destroy it.
            if (_weatheredTemplate == null)
                return Mat(baseCol);                          // degrade cleanly, never crash

            // The textured variant is a separate template with the textured keyword enabled.
            var m = new Material(textured && _texturedTemplate != null
                ? _texturedTemplate : _weatheredTemplate);
            // The keyword is only enabled when the textured template is really used. If that
            // template is missing, a textured request quietly returns the plain weathered look.
            if (textured && _texturedTemplate != null) m.EnableKeyword("_ZG_TEXTURED");
            // The shader takes gamma-space colours, so every colour property is converted with
            // .gamma.
            m.SetColor("_BaseColor", baseCol.gamma);
            m.SetFloat("_Smoothness", p.Smoothness);
            m.SetFloat("_MacroScale", p.MacroScale);
            m.SetFloat("_MacroAmount", p.MacroAmount);
            m.SetFloat("_DetailScale", p.DetailScale);
            m.SetFloat("_DetailAmount", p.DetailAmount);
            m.SetFloat("_SplashHeight", p.SplashHeight);
            m.SetFloat("_SplashAmount", p.SplashAmount);
            m.SetColor("_StainColor", p.StainColor.gamma);
            m.SetFloat("_StainAmount", p.StainAmount);
            m.SetFloat("_StainScale", p.StainScale);
            m.SetColor("_MossColor", p.MossColor.gamma);
            m.SetFloat("_MossAmount", p.MossAmount);
            m.SetFloat("_EdgeWidth", p.EdgeWidth);
            m.SetFloat("_EdgeAmount", p.EdgeAmount);
            m.SetFloat("_BoardPitch", p.BoardPitch);
            m.SetFloat("_BoardAmount", p.BoardAmount);
            m.SetFloat("_TiePitch", p.TiePitch);
            m.SetFloat("_TieAmount", p.TieAmount);
            m.SetFloat("_CrackScale", p.CrackScale);
            m.SetFloat("_CrackWidth", p.CrackWidth);
            m.SetFloat("_DamageLevel", p.DamageLevel);
            m.SetFloat("_CrackBase", p.CrackBase);
            m.SetFloat("_CrackMult", p.CrackMult);
            m.SetFloat("_SpallMult", p.SpallMult);
            m.SetColor("_VegColor", p.VegColor.gamma);
            m.SetFloat("_VegAmount", p.VegAmount);
            m.SetFloat("_VegScale", p.VegScale);
            m.SetFloat("_VegInCrack", p.VegInCrack);
            m.SetFloat("_GravelAmount", p.GravelAmount);
            m.SetFloat("_ReliefStrength", p.ReliefStrength);
            return m;
        }

        /// <summary>Authored ground look: the <c>ProfileFor(Terrain)</c> base recast as a
        /// blotchy topsoil without the board lattice.</summary>
        public static SurfaceProfile GroundProfile()
        {
            var p = ProfileFor(CellMaterial.Terrain);
            p.Smoothness   = 0.04f;
            p.MacroScale   = 0.055f;
            p.MacroAmount  = 0.48f;
            p.DetailScale  = 3.5f;
            p.DetailAmount = 0.18f;
            p.SplashAmount = 0f;
            p.StainAmount  = 0.08f;
            p.MossColor    = new Color(0.20f, 0.24f, 0.14f);
            p.MossAmount   = 0.20f;
            p.EdgeAmount   = 0f;
            p.CrackBase    = 0.1f;
            p.CrackScale   = 1.1f;
            p.CrackWidth   = 0.12f;
            p.VegColor     = new Color(0.25f, 0.27f, 0.19f);
            p.VegAmount    = 0.52f;
            p.VegScale     = 0.16f;
            p.VegInCrack   = 0.35f;
            p.GravelAmount = 0.38f;
            p.ReliefStrength = 2.4f;
            return p;
        }

        /// <summary>Roadway: built on <see cref="GroundProfile"/>, but smoother with
        /// finer detail and more cracks.</summary>
        public static SurfaceProfile RoadProfile()
        {
            var p = GroundProfile();
            p.Smoothness     = 0.1f;
            p.MacroScale     = 0.09f;
            p.MacroAmount    = 0.30f;
            p.DetailScale    = 8f;
            p.DetailAmount   = 0.12f;
            p.MossAmount     = 0.14f;
            p.EdgeAmount     = 0.06f;
            p.CrackBase      = 0.55f;
            p.CrackScale     = 1.6f;
            p.CrackWidth     = 0.13f;
            p.VegAmount      = 0.55f;
            p.VegScale       = 0.3f;
            p.VegInCrack     = 1.7f;
            p.GravelAmount   = 0.24f;
            p.ReliefStrength = 2f;
            return p;
        }

        /// <summary>Texture name prefixes of the three painted ground layers.</summary>
        public static readonly string[] GroundLayers = { "ground_grass", "ground_soil", "ground_gravel" };

        /// <summary>The floor itself, cached like every other shared material. Weathered
        /// (Terrain-based profile) so the land sits in the same visual family as buildings.</summary>
        public static Material GroundMat()
        {
            // Dedicated servers get no material at all. Callers must accept null.
            if (Net.Headless) return null;
            if (_groundMat != null) return _groundMat;
            // Flat colour is the no-paint fallback; the painted layers bind when available.
            _groundMat = MaterialFromProfile(GroundProfile(), new Color(0.35f, 0.31f, 0.23f));
            // Paint may not be imported yet. OnArtLoaded retries the binding later.
            TryBindGround();                 // no-op until the paint is available
            return _groundMat;
        }

        /// <summary>True once <see cref="_groundMat"/> carries the painted ground textures.</summary>
        public static bool GroundTextured { get; private set; }

        /// <summary>Binds the grass/soil/gravel paint layers to the ground material once all
        /// six textures resolve, and tames the procedural layers underneath.</summary>
        public static void TryBindGround()
        {
            // All six textures must resolve before anything binds. If even one is missing, the
            // ground stays fully procedural, and the call can simply be retried.
            if (Net.Headless || _groundMat == null || GroundTextured) return;
            var grass      = CharacterLibrary.FindTexture(GroundLayers[0] + "_Color");
            var grassNorm  = CharacterLibrary.FindTexture(GroundLayers[0] + "_Normal");
            var soil       = CharacterLibrary.FindTexture(GroundLayers[1] + "_Color");
            var soilNorm   = CharacterLibrary.FindTexture(GroundLayers[1] + "_Normal");
            var gravel     = CharacterLibrary.FindTexture(GroundLayers[2] + "_Color");
            var gravelNorm = CharacterLibrary.FindTexture(GroundLayers[2] + "_Normal");
            if (grass == null || grassNorm == null || soil == null || soilNorm == null
                || gravel == null || gravelNorm == null) return;
            LoadTemplates();
            if (_texturedTemplate == null)
            {
                Debug.LogWarning("[VisualFactory] ZG_Textured template missing - the ground "
                               + "stays procedural. Re-run ZG/Tier 0 Migration.");
                return;
            }

            var m = _groundMat;
            // This flips the keyword on the existing cached material, not a copy, so every
            // renderer already using GroundMat picks up the paint.
            m.EnableKeyword("_ZG_TEXTURED");
            m.SetFloat("_Textured", 1f);
            // Grass/soil/gravel blend mode
            m.SetFloat("_TexMode", 1f);
            m.SetFloat("_TexTiling", 3.5f);
            m.SetFloat("_TexGain", GameConfig.TexGainGround);
            m.SetFloat("_TexNormalStrength", GameConfig.TexNormalStrength);
            m.SetTexture("_TexA", grass);  m.SetTexture("_NrmA", grassNorm);
            m.SetTexture("_TexB", soil);   m.SetTexture("_NrmB", soilNorm);
            m.SetTexture("_TexC", gravel); m.SetTexture("_NrmC", gravelNorm);
            // Profile values stand for the no-paint fallback; over paint they are toned down.
            m.SetFloat("_MacroAmount", 0.22f);
            m.SetFloat("_DetailAmount", 0.05f);
            m.SetFloat("_GravelAmount", 0.08f);
            m.SetFloat("_VegAmount", 0.22f);
            m.SetFloat("_ReliefStrength", 1.2f);
            // Set only after a successful bind, so a missing template allows a later retry.
            GroundTextured = true;
        }

        /// <summary>Asset-pass refresh hook: paint may import after the first
        /// <see cref="GroundMat"/> call, so re-bind once the textures actually resolve.</summary>
        public static void OnArtLoaded()
        {
            if (Net.Headless) return;
            TryBindGround();                 // no-op once bound
        }

        /// <summary>Shared asphalt/concrete. One instance for the whole network so every road
        /// segment batches.</summary>
        public static Material RoadMat()
        {
            if (Net.Headless) return null;
            if (_roadMat == null)
                _roadMat = MaterialFromProfile(RoadProfile(), new Color(0.21f, 0.21f, 0.22f));
            return _roadMat;
        }

        /// <summary>The pond's shared water material. The mesh (see
        /// <see cref="WaterSurface"/>) is built per pond at its radius.</summary>
        public static Material WaterMat()
        {
            if (Net.Headless) return null;
            if (_waterMat != null) return _waterMat;

            LoadTemplates();
            if (_waterTemplate == null)
            {
                Debug.LogWarning("[VisualFactory] ZG_Water template missing - the pond has no "
                               + "surface. Re-run ZG/Tier 0 Migration.");
                return null;
            }
            var m = new Material(_waterTemplate);
            m.SetColor("_ShallowColor", new Color(0.30f, 0.32f, 0.22f).gamma);  // earth-brown shoal
            m.SetColor("_DeepColor", new Color(0.09f, 0.11f, 0.08f).gamma);     // black-brown deep
            m.SetFloat("_Murk", 2.6f);
            m.SetFloat("_ShoreFade", 0.35f);
            m.SetFloat("_RippleAmp", 0.006f);
            m.SetFloat("_RippleScale", 2.6f);
            m.SetFloat("_RippleSpeed", 0.55f);
            m.SetFloat("_SkyReflect", 0.92f);
            m.SetFloat("_SunGlint", 1.4f);
            m.SetFloat("_GlintPower", 180f);
            _waterMat = m;
            return m;
        }

        /// <summary>The pond's water sheet: a flat disc on the ground plane at the given
        /// radius. UVs are the local XZ position in metres.</summary>
        public static GameObject WaterSurface(Transform parent, float localY, float radius)
        {
            var mat = WaterMat();
            var go = new GameObject("Water");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, localY, 0f);
            // Without water the "Water" object still exists, with no renderer, so callers can rely
            // on the child being there.
            if (mat == null) return go;   // no water material: empty slot

            // Centre fan to the first ring, then concentric 64-segment rings joined by quads.
            const int segs = 64;
            const int rings = 4;
            // One centre vertex plus 4 rings of 64, giving 257 vertices. Triangle capacity is 64 ×
            // 7 × 3 = 1344 indices: one fan plus three quad bands of two triangles each.
            var v  = new Vector3[1 + rings * segs];
            var uv = new Vector2[v.Length];
            v[0] = Vector3.zero; uv[0] = Vector2.zero;
            for (int r = 0; r < rings; r++)
            {
                // Rings are evenly spaced. For a radius of 2 they sit at 0.5, 1.0, 1.5 and 2.0
                // metres.
                float rad = radius * (r + 1) / rings;
                for (int s = 0; s < segs; s++)
                {
                    float a = s * Mathf.PI * 2f / segs;
                    v[1 + r * segs + s] = new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad);
                    // UV equals local XZ in metres, so the water texture scale does not depend on
                    // pond size.
                    uv[1 + r * segs + s] = new Vector2(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad);
                }
            }
            var tris = new List<int>(segs * (rings * 2 - 1) * 3);
            for (int s = 0; s < segs; s++)               // centre fan, upward winding
            {
                int a = 1 + s, b = 1 + (s + 1) % segs;
                // The order 0, b, a winds clockwise when seen from above, which is Unity's front
                // face, so normals point up.
                tris.Add(0); tris.Add(b); tris.Add(a);
            }
            for (int r = 0; r < rings - 1; r++)          // concentric quads between rings
                for (int s = 0; s < segs; s++)
                {
                    int o = 1 + r * segs, on = 1 + (r + 1) * segs;
                    // Wraps the last segment back to index 0 to close each ring.
                    int s1 = (s + 1) % segs;
                    tris.Add(o + s);   tris.Add(o + s1);  tris.Add(on + s);
                    tris.Add(o + s1);  tris.Add(on + s1); tris.Add(on + s);
                }
            var smesh = new Mesh { name = "ZG_PondSurface" };
            smesh.vertices = v; smesh.uv = uv;
            smesh.SetTriangles(tris, 0);
            smesh.RecalculateNormals(); smesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = smesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }

        /// <summary>Grass field tuning, grouped so one struct is the whole layer's voice.</summary>
        public struct GrassProfile
        {
            public float MinHeight, MaxHeight;
            public float ClumpRadius;
            public float BladeWidth;
            public float MinBend, MaxBend;
            public Color DryTint, DampTint;
        }

        /// <summary>Grass look: 12-86 cm blades, 22 cm clumps, 17 mm blade width.</summary>
        public static GrassProfile GrassLook() => new GrassProfile
        {
            MinHeight = 0.12f, MaxHeight = 0.86f,
            ClumpRadius = 0.22f,
            BladeWidth = 0.017f,
            MinBend = 0.28f, MaxBend = 0.95f,
            DryTint  = new Color(1.06f, 0.99f, 0.88f),
            DampTint = new Color(0.90f, 1.06f, 0.93f),
        };

        /// <summary>Shared ZG_Grass material clone for the vegetation field.</summary>
        public static Material GrassMat()
        {
            if (Net.Headless) return null;
            if (_grassMat != null) return _grassMat;
            LoadTemplates();
            if (_grassTemplate == null)
            {
                Debug.LogWarning("[VisualFactory] ZG_Grass template missing — the vegetation field is OFF (pre-G2a look). Re-run ZG/Tier 0 Migration.");
                return null;
            }
            // Warm mown look: pale green, dry mid tone, yellowed tip.
            var m = new Material(_grassTemplate);
            m.SetColor("_GreenColor", new Color(0.300f, 0.345f, 0.205f).gamma);
            m.SetColor("_DryColor",   new Color(0.475f, 0.425f, 0.275f).gamma);
            m.SetColor("_TipColor",   new Color(0.530f, 0.475f, 0.345f).gamma);
            // Uses the same macro scale as the ground so the grass blotches line up with the soil
            // blotches.
            m.SetFloat("_MacroScale", GroundProfile().MacroScale);   // shared blotch scale with the ground
            m.SetFloat("_RootDarken", 0.52f);
            m.SetFloat("_Smoothness", 0.06f);
            m.SetFloat("_Translucency", 1.7f);
            m.SetFloat("_NormalUp", 0.4f);
            m.SetFloat("_WindAmplitude", 0.15f);
            m.SetFloat("_WindFrequency", 0.085f);
            m.SetFloat("_WindSpeed", 1.35f);
            _grassMat = m;
            return _grassMat;
        }

        // ---- Tree crowns --------------------------------------------------------------
        public enum TreeLod : byte
        {
            Near = 0,
            Far = 1,
        }

        public enum TreeSpecies : byte
        {
            Birch = 0,
            Poplar = 1,
            Willow = 2,
            Buddleia = 3,
            Hedge = 4,
        }

        public const int TreeVariants = 4;
        private static readonly Dictionary<int, Mesh> TreeMeshCache = new();
        private static readonly Dictionary<string, Material> BarkMatCache = new();
        private static readonly Dictionary<string, Material> LeafMatCache = new();
        private static Material _treeBarkMat, _treeFoliageMat;

        /// <summary>Shared crown mesh for a (species, lod, variant) triple.</summary>
        public static Mesh TreeMesh(TreeSpecies species, TreeLod lod, int variant)
            => TreeMesh(species, lod, variant, out _);

        /// <summary>Prefers the library's authored mesh (reporting its model name in
        /// <paramref name="model"/>), else a cached procedural crown with a null model.</summary>
        public static Mesh TreeMesh(TreeSpecies species, TreeLod lod, int variant, out string model)
        {
            model = null;
            if (Net.Headless) return null;

            // Authored mesh first (see TreeLibrary), so the procedural crown is only a fallback.
            var authored = TreeLibrary.TryMesh(species, lod, variant, out model);
            if (authored != null) return authored;
            // TryMesh may have written a model name even while returning no mesh, so clear it to
            // keep the rule that procedural crowns report a null model.
            model = null;

            // Key layout: species in bits 8 and up, LOD in bits 4 to 7, variant in the low four
            // bits. Variant is masked to 0..15, so variants 0 and 16 share a mesh; TreeVariants is
            // 4, which fits.
            int key = ((byte)species << 8) | ((byte)lod << 4) | (variant & 0x0F);
            if (TreeMeshCache.TryGetValue(key, out var m)) return m;
            m = TreeMeshFactory.Build(species, lod, variant);
            TreeMeshCache[key] = m;
            return m;
        }

        /// <summary>Shared procedural bark for the fallback crowns.</summary>
        public static Material TreeBarkMat()
        {
            if (Net.Headless) return null;
            if (_treeBarkMat == null)
                _treeBarkMat = MaterialFromProfile(
                    BarkProfile(), new Color(0.335f, 0.305f, 0.265f));
            return _treeBarkMat;
        }

        /// <summary>Textured bark for an authored tree model, cached per model (null when
        /// its albedo or the textured template is missing).</summary>
        public static Material TreeBarkMat(string model)
        {
            // A null model means a procedural crown, which uses the parameterless TreeBarkMat
            // instead.
            if (Net.Headless || model == null) return null;
            if (BarkMatCache.TryGetValue(model, out var cached)) return cached;

            var albedo = CharacterLibrary.FindTexture(TreeLibrary.BarkAlbedoName(model));
            var normal = CharacterLibrary.FindTexture(TreeLibrary.BarkNormalName(model));
            LoadTemplates();
            if (albedo == null || _texturedTemplate == null)
            {
                // A missing albedo or template is cached as null, so the texture lookups are not
                // repeated every call. Art that loads later is never picked up for this model.
                BarkMatCache[model] = null;
                return null;
            }

            // The texture carries the look; the procedural layers are toned down under it.
            var p = BarkProfile();
            p.MacroAmount    = 0.2f;
            p.DetailAmount   = 0.06f;
            p.CrackBase      = 0.12f;
            p.ReliefStrength = 1f;
            var m = MaterialFromProfile(p, Color.white, true);
            m.name = "ZG_TreeBark_" + model;
            m.SetFloat("_Textured", 1f);
            m.SetFloat("_TexMode", 0f);
            m.SetFloat("_TexGain", GameConfig.TexGainBark);
            // The normal map is optional. Its strength is zeroed when it is missing, so the empty
            // slot contributes nothing.
            m.SetFloat("_TexNormalStrength", normal != null ? GameConfig.TexNormalStrength : 0f);
            m.SetTexture("_TexA", albedo);
            if (normal != null) m.SetTexture("_NrmA", normal);
            BarkMatCache[model] = m;
            return m;
        }

        /// <summary>
        /// Bark surface: the soft-wood profile without panel framing or board lattice,
        /// retiled to organic scale with stronger cracks, moss and relief.
        /// </summary>
        private static SurfaceProfile BarkProfile()
        {
            var p = ProfileFor(CellMaterial.WoodSoft);
            p.EdgeAmount  = 0f;          // natural forms: no panel framing
            p.BoardAmount = 0f;          // the board rack reads as furniture
            p.TieAmount   = 0f;
            p.DamageLevel = 0f;
            p.MacroScale   = 0.9f;
            p.MacroAmount  = 0.42f;
            p.DetailScale  = 26f;
            p.DetailAmount = 0.30f;
            p.CrackScale   = 9f;
            p.CrackWidth   = 0.2f;
            p.CrackBase    = 0.55f;
            p.MossAmount   = 0.38f;
            p.SplashHeight = 0.9f;
            p.SplashAmount = 0.3f;
            p.ReliefStrength = 2.6f;
            return p;
        }

        /// <summary>
        /// Shared foliage material for tree canopies: the grass shader with darker, cooler
        /// tones and slower, wider wind sway.
        /// </summary>
        public static Material TreeFoliageMat()
        {
            if (Net.Headless) return null;
            if (_treeFoliageMat != null) return _treeFoliageMat;
            LoadTemplates();
            if (_grassTemplate == null)
            {
                Debug.LogWarning("[VisualFactory] ZG_Grass template missing — tree canopies are OFF. Re-run ZG/Tier 0 Migration.");
                return null;
            }
            var m = new Material(_grassTemplate) { name = "ZG_TreeFoliage" };
            m.SetColor("_GreenColor", new Color(0.205f, 0.255f, 0.150f).gamma);
            m.SetColor("_DryColor",   new Color(0.320f, 0.300f, 0.195f).gamma);
            m.SetColor("_TipColor",   new Color(0.330f, 0.315f, 0.205f).gamma);
            m.SetFloat("_MacroScale", GroundProfile().MacroScale);
            m.SetFloat("_RootDarken", 0.3f);
            m.SetFloat("_Smoothness", 0.09f);
            m.SetFloat("_Translucency", 1.35f);
            m.SetFloat("_NormalUp", 0.34f);
            m.SetFloat("_WindAmplitude", 0.28f);
            m.SetFloat("_WindFrequency", 0.052f);
            m.SetFloat("_WindSpeed", 0.85f);
            m.SetFloat("_FadeIgnore", 1f);
            _treeFoliageMat = m;
            return _treeFoliageMat;
        }

        /// <summary>Leaf-card material for one authored tree model and LOD, cached per
        /// model and LOD (null when atlas, foliage or template is missing).</summary>
        public static Material TreeLeafMat(string model, TreeLod lod)
        {
            if (Net.Headless || model == null) return null;
            // The Near and Far LODs get separate materials because the atlas and the hue differ.
            string key = lod == TreeLod.Near ? model + ":near" : model + ":far";
            if (LeafMatCache.TryGetValue(key, out var cached)) return cached;

            var leafTex = TreeLibrary.Atlas(model, lod);
            var foliage = TreeFoliageMat();
            LoadTemplates();
            if (leafTex == null || foliage == null || _leafTemplate == null)
            {
                if (_leafTemplate == null) Debug.LogWarning(
                    "[VisualFactory] ZG_Leaf template missing - bought canopies draw textureless. "
                    + "Re-run ZG/Tier 0 Migration.");
                // Failures are cached as null, the same as bark. The warning only fires for a
                // missing template.
                LeafMatCache[key] = null;
                return null;
            }

            var m = new Material(_leafTemplate) { name = "ZG_TreeLeaf_" + key };
            // Copies the foliage colours and wind onto the leaf template, so canopies sway and
            // tint like the procedural foliage. The leaf-only settings are applied afterwards so
            // they win.
            m.CopyPropertiesFromMaterial(foliage);
            m.EnableKeyword("_ZG_LEAFCARD");
            m.SetTexture("_LeafAtlas", leafTex);
            m.SetFloat("_Cutoff", GameConfig.TreeLeafCutoff);
            m.SetFloat("_AtlasGain", GameConfig.TreeLeafAtlasGain);
            m.SetFloat("_AtlasHue", lod == TreeLod.Far ? 0.55f : GameConfig.TreeLeafAtlasHue);
            LeafMatCache[key] = m;
            return m;
        }

        /// <summary>
        /// Weathered debris material per cell material: heavily mossed, edgeless and
        /// relief-strong, with the hue pulled toward a shared grey.
        /// </summary>
        private static readonly Dictionary<CellMaterial, Material> DebrisCache = new();
        public static Material DebrisMat(CellMaterial m)
        {
            if (Net.Headless) return null;
            if (DebrisCache.TryGetValue(m, out var cached)) return cached;

            var p = ProfileFor(m);
            // Post-collapse decay: heavily mossed, edgeless, relief-strong — and no tie seams,
            // so a wrecked structure reads as a shapeless heap, not a bigger grid cell.
            p.EdgeAmount    = 0f;
            p.SplashAmount  = 0f;
            p.BoardAmount   = 0f;
            p.TieAmount     = 0f;
            // Clamped to 1, like rubble. The tie and board seams are zeroed so that no grid
            // lattice shows on the heap.
            p.MacroAmount   = Mathf.Min(1f, p.MacroAmount * 1.7f);
            p.MossAmount    = Mathf.Min(1f, p.MossAmount * 1.5f);
            p.DamageLevel   = 0.45f;
            p.CrackBase     = 0.3f;
            p.CrackScale   *= 3.2f;
            // Relief only ever rises to at least 1.7, never drops; metals with 0.3 get lifted.
            p.ReliefStrength = Mathf.Max(p.ReliefStrength, 1.7f);

            // Unify the debris hue a little so scattered kits of different base colours
            // still read as one heap
            var baseCol = Color.Lerp(CellColor(m), new Color(0.44f, 0.42f, 0.39f), 0.3f);
            var mat = MaterialFromProfile(p, baseCol);
            DebrisCache[m] = mat;
            return mat;
        }

        /// <summary>
        /// Assigns a material to an object's renderer, if it has one.
        /// </summary>
        public static void ApplyMat(GameObject go, Material m)
        {
            if (go == null || m == null) return;
            var r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = m;
        }

        public static SurfaceProfile ProfileFor(CellMaterial mat)
        {
            // These are shared defaults; each case below only overrides what differs, so any field
            // not named keeps these values.
            var p = new SurfaceProfile
            {
                Smoothness = 0.09f,
                MacroScale = 0.3f, MacroAmount = 0.2f, DetailScale = 7f, DetailAmount = 0.1f,
                SplashHeight = 0.45f, SplashAmount = 0.34f,
                StainColor = new Color(0.3f, 0.24f, 0.17f), StainAmount = 0.28f, StainScale = 3.5f,
                MossColor = new Color(0.22f, 0.26f, 0.15f), MossAmount = 0.26f,
                EdgeWidth = 0.05f, EdgeAmount = 0.34f,
                BoardPitch = 0f, BoardAmount = 0f, TiePitch = 2f, TieAmount = 0f,
                DamageLevel = 0f,
                CrackScale = 2.6f, CrackWidth = 0.16f, CrackBase = 0f,
                CrackMult = 1f, SpallMult = 0.72f,
                VegColor = new Color(0.26f, 0.30f, 0.17f), VegAmount = 0f, VegScale = 0.5f, VegInCrack = 0.9f,
                GravelAmount = 0f,
                ReliefStrength = 1f
            };

            switch (mat)
            {
                case CellMaterial.Terrain:
                    p.Smoothness = 0.05f;
                    p.MacroScale = 0.11f;
                    p.MacroAmount = 0.3f;
                    p.DetailScale = 4.5f; p.DetailAmount = 0.16f;
                    p.SplashAmount = 0f;
                    p.MossAmount = 0.34f;
                    p.EdgeAmount = 0.1f;
                    p.StainAmount = 0.1f;
                    p.CrackMult = 0.25f;
                    p.ReliefStrength = 1.6f;
                    break;
                case CellMaterial.WoodSoft:
                    p.Smoothness = 0.14f; p.MacroScale = 0.55f; p.MacroAmount = 0.16f;
                    p.DetailScale = 26f; p.DetailAmount = 0.15f;
                    p.SplashHeight = 0.35f; p.SplashAmount = 0.3f;
                    p.StainColor = new Color(0.26f, 0.22f, 0.16f); p.StainAmount = 0.18f;
                    p.MossAmount = 0.16f;
                    p.EdgeWidth = 0.035f; p.EdgeAmount = 0.26f;
                    p.CrackScale = 5f; p.CrackWidth = 0.13f; p.CrackMult = 0.7f;
                    p.ReliefStrength = 1.1f;
                    break;
                case CellMaterial.WoodHard:
                    p.Smoothness = 0.05f; p.MacroScale = 0.45f; p.MacroAmount = 0.24f;
                    p.DetailScale = 20f; p.DetailAmount = 0.22f;
                    p.SplashHeight = 0.5f; p.SplashAmount = 0.42f;
                    p.StainColor = new Color(0.2f, 0.19f, 0.15f); p.StainAmount = 0.3f; p.StainScale = 5f;
                    p.MossColor = new Color(0.17f, 0.21f, 0.13f); p.MossAmount = 0.34f;
                    p.EdgeWidth = 0.04f; p.EdgeAmount = 0.42f;
                    p.CrackScale = 4.5f; p.CrackWidth = 0.15f; p.CrackMult = 0.85f;
                    p.ReliefStrength = 2.2f;
                    break;
                case CellMaterial.Stone:
                    p.Smoothness = 0.07f; p.MacroScale = 0.6f; p.MacroAmount = 0.26f;
                    p.DetailScale = 9f; p.DetailAmount = 0.13f;
                    p.SplashHeight = 0.55f; p.SplashAmount = 0.4f;
                    p.StainColor = new Color(0.28f, 0.25f, 0.19f); p.StainAmount = 0.26f;
                    p.MossAmount = 0.34f;
                    p.EdgeWidth = 0.055f; p.EdgeAmount = 0.4f;
                    p.BoardPitch = 0.25f; p.BoardAmount = 0.22f; // ashlar coursing
                    p.CrackScale = 2.2f; p.CrackWidth = 0.18f; p.CrackMult = 1f;
                    p.ReliefStrength = 1.9f;
                    break;
                case CellMaterial.Concrete:
                    p.Smoothness = 0.08f; p.MacroScale = 0.24f; p.MacroAmount = 0.2f;
                    p.DetailScale = 11f; p.DetailAmount = 0.09f;
                    p.SplashHeight = 0.6f; p.SplashAmount = 0.44f;
                    p.StainColor = new Color(0.38f, 0.22f, 0.13f); p.StainAmount = 0.36f; p.StainScale = 2.6f;
                    p.MossAmount = 0.28f;
                    p.EdgeWidth = 0.06f; p.EdgeAmount = 0.44f;
                    p.BoardPitch = 0.3f; p.BoardAmount = 0.16f; // the pour lines
                    p.TiePitch = 1.5f; p.TieAmount = 0.55f;    // tie seams
                    p.CrackScale = 2f; p.CrackWidth = 0.19f; p.CrackMult = 1.15f;
                    p.ReliefStrength = 1.5f;
                    break;
                case CellMaterial.MetalLight:
                    p.Smoothness = 0.3f; p.MacroScale = 0.4f; p.MacroAmount = 0.22f;
                    p.DetailScale = 14f; p.DetailAmount = 0.1f;
                    p.SplashHeight = 0.4f; p.SplashAmount = 0.26f;
                    p.StainColor = new Color(0.48f, 0.24f, 0.1f); p.StainAmount = 0.52f; p.StainScale = 4.5f;
                    p.MossAmount = 0.12f;
                    p.EdgeWidth = 0.05f; p.EdgeAmount = 0.55f;
                    p.CrackMult = 0.3f;
                    p.ReliefStrength = 0.35f;
                    break;
                case CellMaterial.MetalHeavy:
                    p.Smoothness = 0.4f; p.MacroScale = 0.35f; p.MacroAmount = 0.16f;
                    p.DetailScale = 16f; p.DetailAmount = 0.07f;
                    p.SplashHeight = 0.35f; p.SplashAmount = 0.22f;
                    p.StainColor = new Color(0.4f, 0.21f, 0.1f); p.StainAmount = 0.3f;
                    p.MossAmount = 0.08f;
                    p.EdgeWidth = 0.045f; p.EdgeAmount = 0.46f;
                    p.CrackMult = 0.25f;
                    p.ReliefStrength = 0.3f;
                    break;
                // Composite and any unknown material fall through to here.
                default: // Composite
                    p.Smoothness = 0.11f; p.MacroScale = 0.7f; p.MacroAmount = 0.3f;
                    p.DetailScale = 12f; p.DetailAmount = 0.14f;
                    p.StainAmount = 0.32f;
                    p.MossAmount = 0.24f;
                    p.EdgeAmount = 0.38f;
                    p.CrackScale = 4f; p.CrackMult = 0.9f;
                    p.ReliefStrength = 1.4f;
                    break;
            }
            return p;
        }


        public static void CellCollapseFx(Vector3 cellMin, CellMaterial mat)
        {
            // A few small falling chunks plus one dust puff per collapsed cell.
            if (Net.Headless || _activeFx >= MaxActiveFx) return;
            var c = CellColor(mat);

            // Random.Range with ints excludes the upper bound, so this yields 0 or 1.
            int chunks = 2 + Random.Range(0, 2);   // 2–3 chunks
            for (int i = 0; i < chunks && _activeFx < MaxActiveFx; i++)
            {
                float s = Random.Range(0.16f, 0.34f);
                // Offsets stay inside the unit cell with a 0.1 margin on the sides and 0.2 above
                // the floor.
                var go = Box(null, cellMin + new Vector3(Random.value * 0.8f + 0.1f,
                    Random.value * 0.7f + 0.2f, Random.value * 0.8f + 0.1f), Vector3.one * s, c,
                    "CollapseChunkFx", collider: false);
                go.AddComponent<FallingChunkFx>();
                // Each spawned effect raises the counter. The effect components are expected to
                // call FxDone to release their slot.
                _activeFx++;
            }

            CellDustFx(cellMin + Vector3.one * 0.5f, mat);
        }

        /// <summary>
        /// One translucent dust puff tinted from the cell's material colour.
        /// </summary>
        public static void CellDustFx(Vector3 center, CellMaterial mat)
        {
            if (Net.Headless || _activeFx >= MaxActiveFx) return;

            var dust = Color.Lerp(CellColor(mat), new Color(0.55f, 0.52f, 0.48f), 0.5f);
            dust.a = 0.4f;
            // Built white and then given its own ghost material, because dust needs alpha and the
            // shared Mat cache would make it opaque.
            var go = Box(null, center, Vector3.one * 0.6f, Color.white, "CollapseDustFx", collider: false);
            var r = go.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = GhostMat(dust);
            go.AddComponent<DustPuffFx>();
            _activeFx++;
        }

        /// <summary>Explosion: sound, a bright flash, a burst of dust and camera shake by distance.</summary>
        public static void ExplosionFx(Vector3 center)
        {
            if (Net.Headless) return;
            ProceduralAudio.Play(Sfx.Explosion, center, 1f);
            LightFlash(center + Vector3.up * 0.6f, new Color(1f, 0.75f, 0.35f), 9f, 16f, 0.14f);
            for (int i = 0; i < 5 && _activeFx < MaxActiveFx; i++)
            {
                var offset = new Vector3(Random.Range(-0.9f, 0.9f), Random.Range(0.2f, 1.4f), Random.Range(-0.9f, 0.9f));
                CellDustFx(center + offset, CellMaterial.Composite);
            }
            var cam = Camera.main;
            if (cam != null)
            {
                float dist = Vector3.Distance(cam.transform.position, center);
                // Shake falls off linearly: full strength up close, zero from about 24.2 m. At 11
                // m it is 1.1 − 0.5 = 0.6.
                CameraShake.Add(Mathf.Clamp01(1.1f - dist / 22f));
            }
        }

        /// <summary>Molotov: glass and fire sounds, an orange flash, a little smoke and a light shake.</summary>
        public static void MolotovFx(Vector3 center)
        {
            if (Net.Headless) return;
            ProceduralAudio.Play(Sfx.GlassBreak, center, 0.9f);
            ProceduralAudio.Play(Sfx.FireWhoosh, center, 1f);
            LightFlash(center + Vector3.up * 0.4f, new Color(1f, 0.55f, 0.15f), 6f, 10f, 0.25f);
            for (int i = 0; i < 3 && _activeFx < MaxActiveFx; i++)
            {
                var offset = new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(0.1f, 0.8f), Random.Range(-0.6f, 0.6f));
                CellDustFx(center + offset, CellMaterial.WoodSoft);
            }
            var cam = Camera.main;
            if (cam != null)
            {
                float dist = Vector3.Distance(cam.transform.position, center);
                // A weaker shake that reaches zero at 15 m. At 6 m it is 0.5 − 0.2 = 0.3.
                CameraShake.Add(Mathf.Clamp01(0.5f - dist / 30f));
            }
        }

        private const int MaxActiveFx = 72;
        private static int _activeFx;
        /// <summary>
        /// Clamped at zero so an extra FxDone call cannot make the budget negative.
        /// </summary>
        internal static void FxDone() => _activeFx = Mathf.Max(0, _activeFx - 1);

        // ---- Basic humanoid ---------------------------------------------------------

        private static GameObject Primitive(PrimitiveType type, Transform parent, Vector3 localPos,
            Vector3 scale, Color color, string name, bool collider, bool emissive = false)
        {
            // Headless builds get bare transforms with the same collider type and scale, so hit
            // tests behave as on clients without any renderer or material.
            if (Net.Headless)
            {
                var group = new GameObject(name);
                group.transform.SetParent(parent, false);
                group.transform.localPosition = localPos;
                group.transform.localScale = scale;
                if (collider)
                    // Same shapes GameObject.CreatePrimitive would have attached, without
                    // creating a renderer per box.
                    switch (type)
                    {
                        case PrimitiveType.Cube:     group.AddComponent<BoxCollider>(); break;
                        case PrimitiveType.Sphere:   group.AddComponent<SphereCollider>(); break;
                        // Capsule and Cylinder both map to a capsule collider here.
                        default:                     group.AddComponent<CapsuleCollider>(); break; // Capsule & Cylinder default to this
                    }
                return group;
            }

            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = Mat(color, emissive);
            // Object.Destroy is deferred to the end of the frame, so the collider still exists
            // during the current frame.
            if (!collider) Object.Destroy(go.GetComponent<Collider>());
            return go;
        }

        public static GameObject Box(Transform parent, Vector3 localPos, Vector3 size, Color color,
            string name = "Box", bool collider = true, bool emissive = false)
            => Primitive(PrimitiveType.Cube, parent, localPos, size, color, name, collider, emissive);

        public static GameObject Sphere(Transform parent, Vector3 localPos, float diameter, Color color,
            string name = "Sphere", bool collider = false, bool emissive = false)
            => Primitive(PrimitiveType.Sphere, parent, localPos, Vector3.one * diameter, color, name, collider, emissive);

        public static GameObject Cylinder(Transform parent, Vector3 localPos, float diameter, float height,
            Color color, string name = "Cylinder", bool collider = true)
            => Primitive(PrimitiveType.Cylinder, parent, localPos,
                new Vector3(diameter, height * 0.5f, diameter), color, name, collider);

        public static GameObject Capsule(Transform parent, Vector3 localPos, float diameter, float height,
            Color color, string name = "Capsule", bool collider = true)
            => Primitive(PrimitiveType.Capsule, parent, localPos,
                new Vector3(diameter, height * 0.5f, diameter), color, name, collider);

        /// <summary>Two-tone standing humanoid. Feet sit at y=0. Uses the shared cached
        /// flat-colour materials.</summary>
        public static GameObject Humanoid(Vector3 position, Color bodyColor, Color headColor,
            bool matteEyes, string name)
        {
            var root = new GameObject(name);
            root.transform.position = position;

            Capsule(root.transform, new Vector3(0f, 1.0f, 0f), 0.72f, 1.55f, bodyColor, "Body");
            var head = Sphere(root.transform, new Vector3(0f, 1.85f, 0f), 0.42f, headColor, "Head", collider: true);
            if (matteEyes)
            {
                var eye = new Color(0.34f, 0.34f, 0.32f);
                Sphere(head.transform, new Vector3(-0.2f, 0.1f, 0.4f), 0.15f, eye, "EyeL");
                Sphere(head.transform, new Vector3(0.2f, 0.1f, 0.4f), 0.15f, eye, "EyeR");
            }
            // Every humanoid part goes on layer 8. Children added later need the same call.
            SetLayerRecursive(root, GameConfig.LayerCharacters);
            return root;
        }

        private static readonly Color PlayerProxyBody = new(0.72f, 0.52f, 0.22f);
        private static readonly Color PlayerProxyHead = new(0.78f, 0.62f, 0.5f);

        // ---- Bought characters ----------------------------------------------------

        private static readonly Dictionary<string, Material> CharacterMatCache = new();
        private static readonly Dictionary<string, Material> ItemMatCache = new();

        /// <summary>
        /// The material a bought body renders through, cached per (model, variant). The
        /// variant's hue is baked in as a ratio against the Common variant, so Common
        /// multiplies by exactly 1.
        /// </summary>
        public static Material CharacterMat(CharacterBody body, PaleVariant variant)
        {
            if (Net.Headless) return null;
            string key = body.Model + "|" + variant.ToString();
            if (CharacterMatCache.TryGetValue(key, out var cached)) return cached;
            LoadTemplates();

            PaleZombie.VariantLook(variant, out var look, out _);
            PaleZombie.VariantLook(PaleVariant.Common, out var commonRef, out _);
            // Ratio against the Common look, per channel, so Common bakes to exactly 1. For
            // example, a look red of 0.6 over a Common red of 0.5 gives 1.2. A zero channel in the
            // Common look would divide by zero.
            var bake = new Color(look.r / commonRef.r, look.g / commonRef.g, look.b / commonRef.b);

            // Brightness gain applied in linear space, per body.
            var bodyCol = (bake.linear * body.ValueGain).gamma;
            var template = _characterTemplate != null ? _characterTemplate : _litTemplate;
            Material m;
            if (template != null)
            {
                // Falls back to the lit template, without normal maps, when ZG_Character is
                // missing.
                m = new Material(template) { mainTexture = body.Albedo };
                m.SetColor("_BaseColor", bodyCol);
                if (body.Normal != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", body.Normal);
                    m.EnableKeyword("_NORMALMAP");
                }
                m.SetFloat("_Smoothness", 0.16f);           // fabric
                // Guarded because the lit fallback template may lack _Metallic. _Smoothness above
                // is set without a guard.
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            else
            {
                if (_standard == null)
                    _standard = FindShader("Standard", "Legacy Shaders/Diffuse", "Sprites/Default");
                m = new Material(_standard) { mainTexture = body.Albedo, color = bodyCol };
            }
            m.name = $"Character_{body.Model}_{variant}";

            CharacterMatCache[key] = m;
            return m;
        }

        /// <summary>Item surface: a fresh lit material per model with the albedo, a
        /// brightness gain and the given smoothness/metallic, cached per model.</summary>
        public static Material ItemMat(string model, Texture2D albedo, float smoothness = 0.45f,
            float metallic = 0.55f, float valueGain = 2.4f)
        {
            if (Net.Headless) return null;
            // Cached by model only: later calls with other albedo, smoothness or gain values
            // return the first material.
            if (ItemMatCache.TryGetValue(model, out var cached)) return cached;
            LoadTemplates();
            // White gained in linear space. The default 2.4 gives a tint above 1, which brightens
            // the albedo.
            var tint = (Color.white.linear * valueGain).gamma;
            Material m;
            if (_litTemplate != null)
            {
                m = new Material(_litTemplate) { mainTexture = albedo };
                m.SetColor("_BaseColor", tint);
                m.SetFloat("_Smoothness", smoothness);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            }
            else
            {
                if (_standard == null)
                    _standard = FindShader("Standard", "Legacy Shaders/Diffuse", "Sprites/Default");
                m = new Material(_standard) { mainTexture = albedo, color = tint };
            }
            m.name = "Item_" + model;
            ItemMatCache[model] = m;
            return m;
        }

        /// <summary>A Pale Man at <paramref name="position"/>, feet on the ground: fixed
        /// hit colliders plus, on clients, a <see cref="PaleBodyHandle"/> that attaches
        /// the visuals.</summary>
        public static GameObject PaleBody(Vector3 position, PaleVariant variant, PaleSex sex,
            string name, System.Func<float> speed = null, System.Func<PaleAnimState> state = null)
        {
            var root = new GameObject(name);
            root.transform.position = position;

            // Hit volumes are fixed children of the root, never parented into the rig.
            var body = new GameObject("Hitbox");
            body.transform.SetParent(root.transform, false);
            var cap = body.AddComponent<CapsuleCollider>();
            cap.center = new Vector3(0f, 1.0f, 0f);
            cap.radius = 0.36f;
            cap.height = 1.55f;

            var head = new GameObject("HeadHit");
            head.transform.SetParent(root.transform, false);
            var hitSphere = head.AddComponent<SphereCollider>();
            // The head height follows sex, so the hit sphere lines up with the visual head from
            // PaleHeadY.
            hitSphere.center = new Vector3(0f, PaleHeadY(sex), 0f);
            hitSphere.radius = 0.21f;

            if (!Net.Headless)
            {
                var handle = root.AddComponent<PaleBodyHandle>();
                handle.Configure(variant, sex, speed, state);
                handle.TryAttach();
            }
            SetLayerRecursive(root, GameConfig.LayerCharacters);
            return root;
        }

        /// <summary>Head-centre height for <see cref="PaleBody"/>'s HeadHit child:
        /// male 1.60, female 1.607.</summary>
        public static float PaleHeadY(PaleSex sex) => sex == PaleSex.Male ? 1.6f : 1.607f;

        /// <summary>Primitive stand-in (capsule body, sphere head, eyes) under a
        /// "Primitive" child of the root.</summary>
        internal static void AttachPalePrimitive(GameObject root, PaleVariant variant, PaleSex sex)
        {
            var look = new GameObject("Primitive");
            look.transform.SetParent(root.transform, false);
            PaleZombie.VariantLook(variant, out var body, out var head);

            Capsule(look.transform, new Vector3(0f, 1.0f, 0f), 0.72f, 1.55f, body, "Body", false);
            // Colliders are off here; the hitboxes come from PaleBody.
            var h = Sphere(look.transform, new Vector3(0f, PaleHeadY(sex), 0f), 0.42f, head, "Head", false);
            var eye = new Color(0.34f, 0.34f, 0.32f);
            Sphere(h.transform, new Vector3(-0.2f, 0.1f, 0.4f), 0.15f, eye, "EyeL");
            Sphere(h.transform, new Vector3(0.2f, 0.1f, 0.4f), 0.15f, eye, "EyeR");
            SetLayerRecursive(look, GameConfig.LayerCharacters);
        }

        /// <summary>
        /// Instantiates the body's normalized rig under the root, skins it with the
        /// variant's material and adds a <see cref="PaleAnimator"/>.
        /// </summary>
        internal static PaleAnimator AttachBoughtRig(GameObject root, CharacterBody body, PaleVariant variant, PaleSex sex)
        {
            var normalized = body.EnsureRig();
            if (normalized == null) return null;

            var rig = Object.Instantiate(normalized.Template, root.transform, false);
            rig.name = "Rig";
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.identity;
            rig.transform.localScale = Vector3.one;
            rig.SetActive(true);

            var animator = rig.GetComponent<Animator>();
            if (animator == null) animator = rig.AddComponent<Animator>();
            animator.avatar = normalized.Avatar;
            animator.runtimeAnimatorController = null;
            animator.applyRootMotion = false;
            // Pale rigs skip bone updates while offscreen. Player rigs use AlwaysAnimate instead.
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            animator.updateMode = AnimatorUpdateMode.Normal;

            var mat = CharacterMat(body, variant);
            foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.sharedMaterial = mat;
                smr.rootBone = rig.transform;
                // Fixed bounds rather than recomputing from the animation
                smr.localBounds = new Bounds(new Vector3(0f, 0.95f, 0f), new Vector3(2.2f, 2.6f, 2.2f));
                smr.updateWhenOffscreen = false;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
            }

            var pa = rig.AddComponent<PaleAnimator>();
            pa.SetupClips(animator, body, variant);
            SetLayerRecursive(rig, GameConfig.LayerCharacters);
            return pa;
        }

        /// <summary>Starts loading the bought-body catalog asynchronously; nothing waits on it.</summary>
        public static void PrewarmPaleBodies()
        {
            if (Net.Headless) return;
            CharacterLibrary.EnsureLoading();
            Debug.Log("[PaleBody] async prewarm kicked - " + CharacterLibrary.Catalog.Length
                     + " bought bodies in the catalog; sim shapes never wait, visuals attach when ready");
        }

        /// <summary>
        /// The networked player's body. Root at the player's origin, pivot at the feet.
        /// Optionally builds a primitive proxy; on clients a <see cref="PlayerBodyHandle"/>
        /// attaches the bought rig.
        /// </summary>
        public static GameObject PlayerBody(Vector3 position, System.Func<int> bodyIndex, string name,
            bool proxy, System.Func<float> speed = null, System.Func<byte> state = null,
            bool owner = false, System.Func<byte> held = null)
        {
            var root = new GameObject(name);
            root.transform.position = position;

            Renderer[] proxyRenderers = null;
            if (proxy)
            {
                // Tan/brown proxy body
                var body = Capsule(root.transform, new Vector3(0f, 1.0f, 0f), 0.72f, 1.55f,
                    PlayerProxyBody, "Body", collider: true);
                var head = Sphere(root.transform, new Vector3(0f, 1.85f, 0f), 0.42f, PlayerProxyHead,
                    "Head", collider: true);
                // These renderers are handed over so the handle can hide the proxy once the bought
                // rig attaches.
                proxyRenderers = new[] { body.GetComponent<Renderer>(), head.GetComponent<Renderer>() };
            }

            if (!Net.Headless)
            {
                var handle = root.AddComponent<PlayerBodyHandle>();
                handle.Configure(bodyIndex, speed, state, owner, proxyRenderers, held);
                handle.TryAttach();
                // The local owner gets no held-prop component; only remote players show one.
                if (held != null && !owner) root.AddComponent<PlayerHeldProp>().Configure(held);
            }
            SetLayerRecursive(root, GameConfig.LayerCharacters);
            return root;
        }

        /// <summary>
        /// NPC body: a primitive humanoid that, on clients with a model key, gets the
        /// bought model attached over it.
        /// </summary>
        public static GameObject NpcBody(Vector3 position, string model, Color bodyColor, Color headColor,
            string name, System.Func<float> speed = null, System.Func<byte> state = null,
            System.Func<byte> held = null)
        {
            var root = Humanoid(position, bodyColor, headColor, false, name);
            if (!Net.Headless && !string.IsNullOrEmpty(model))
            {
                var proxyRenderers = new List<Renderer>();
                // The primitive's renderers are passed in, so the handle can hide them when the
                // model appears.
                foreach (var r in root.GetComponentsInChildren<Renderer>()) proxyRenderers.Add(r);
                var handle = root.AddComponent<PlayerBodyHandle>();
                handle.ConfigureNpc(model, speed, state, held, proxyRenderers.ToArray());
                handle.TryAttach();
                if (held != null) root.AddComponent<PlayerHeldProp>().Configure(held);
            }
            return root;
        }

        /// <summary>
        /// Instantiates the body's normalized rig for a player or NPC and adds a
        /// <see cref="PlayerAnimator"/>; the rig is destroyed if its setup fails.
        /// </summary>
        internal static PlayerAnimator AttachPlayerRig(GameObject root, CharacterBody body, bool owner,
            string clipSet = "player")
        {
            var normalized = body.EnsureRig();
            if (normalized == null) return null;

            var rig = Object.Instantiate(normalized.Template, root.transform, false);
            rig.name = "Rig";
            // Player rigs sit slightly lower; the owner's rig is pulled back a little.
            float rigY = body.Kind == CharacterKind.Player ? -0.08f : 0f;
            // Player rigs sit 8 cm lower. The owner's rig is moved 14 cm back along local Z.
            rig.transform.localPosition = new Vector3(0f, rigY, owner ? -0.14f : 0f);
            rig.transform.localRotation = Quaternion.identity;
            rig.transform.localScale = Vector3.one;
            rig.SetActive(true);

            var animator = rig.GetComponent<Animator>();
            if (animator == null) animator = rig.AddComponent<Animator>();
            animator.avatar = normalized.Avatar;
            animator.runtimeAnimatorController = null;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.updateMode = AnimatorUpdateMode.Normal;

            // Players and NPCs always use the Common variant, which bakes to a tint of exactly 1.
            var mat = CharacterMat(body, PaleVariant.Common);
            foreach (var smr in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.sharedMaterial = mat;
                smr.rootBone = rig.transform;
                // Fixed bounds rather than recomputing from the animation
                smr.localBounds = new Bounds(new Vector3(0f, 0.95f, 0f), new Vector3(2.4f, 2.6f, 2.4f));
                smr.updateWhenOffscreen = false;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
            }

            var pa = rig.AddComponent<PlayerAnimator>();
            if (!pa.Setup(animator, body, owner, clipSet))
            {
                // A failed setup removes the rig so no half-configured body is left under the
                // root.
                Object.Destroy(rig);
                return null;
            }
            SetLayerRecursive(rig, GameConfig.LayerCharacters);
            return pa;
        }

        /// <summary>World-space (billboarded) name/state label.</summary>
        public static TextMesh Label(GameObject owner, string text, Color color, float height = 2.35f)
        {
            if (Net.Headless) return null;
            var go = new GameObject("Label");
            go.transform.SetParent(owner.transform, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);

            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.characterSize = 0.14f;
            tm.fontSize = 48;
            tm.anchor = TextAnchor.LowerCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = color;
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            tm.font = font;
            go.GetComponent<MeshRenderer>().sharedMaterial = LabelMaterial(font);

            go.AddComponent<Billboard>();
            go.AddComponent<LabelRange>();
            return tm;
        }

        /// <summary>
        /// The shared label material: a clone of ZG_Label over the font's atlas, or the
        /// font's own material when the template is missing.
        /// </summary>
        private static Material LabelMaterial(Font font)
        {
            LoadTemplates();
            if (_labelTemplate == null)
                return font.material;

            if (_labelMat == null)
            {
                // Built once from the first font passed in. Every later label shares it, even if a
                // different font is given.
                _labelMat = new Material(_labelTemplate) { mainTexture = font.material.mainTexture };
                // The atlas grows as glyphs are requested, so follow the font's rebuilds.
                Font.textureRebuilt += (Font f) =>
                {
                    if (_labelMat != null && f == font && font.material != null)
                        _labelMat.mainTexture = font.material.mainTexture;
                };
            }
            return _labelMat;
        }

        // ---- Misc effects -----------------------------------------------------------

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }

        /// <summary>Quick point light that deletes itself, so hits and blasts read without
        /// needing a particle system.</summary>
        public static void LightFlash(Vector3 pos, Color color, float intensity, float range, float life)
        {
            if (Net.Headless) return;
            var go = new GameObject("Flash");
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            // Intensity is scaled by 2.5 inside, so callers pass values before scaling.
            l.intensity = intensity * 2.5f;
            l.range = range;
            // The light removes itself after life seconds, so no effect budget slot is used.
            Object.Destroy(go, life);
        }
    }
}
