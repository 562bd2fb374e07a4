using UnityEngine;
using static MELDENEX.VisualFactory;

namespace MELDENEX
{
    /// <summary>
    /// One procedural signal over the world, read in world space. Soil, Damp,
    /// OnRoad and the ruin footprints feed each crop: grass, seam grass,
    /// debris mounds, saplings, fallen wood and hedgerows. Results are
    /// deterministic per seed and position.
    /// </summary>
    public static class ScatterField
    {
        private struct Footprint
        {
            public float X0, Z0, X1, Z1, Decay;
            public CellMaterial Shell;
        }
        private static Footprint[] s_prints;
        private static int s_printSeed = int.MinValue;

        public enum GridView { Live, Baseline }

        public struct Sample
        {
            /// <summary>Tall grass; 0 not here, 1 full.</summary>
            public float Grass;
            /// <summary>Grass in the cracks; 0 not here, 1 full.</summary>
            public float Seam;
            /// <summary>Rubble mounds; 0-1.</summary>
            public float Debris;
            /// <summary>Saplings; 0-1.</summary>
            public float Sapling;
            /// <summary>Fallen wood; 0-1.</summary>
            public float Wood;
            /// <summary>Hedgerow presence here, 0-1 and continuous.</summary>
            public float Hedge;
            public float Damp, Soil, Vigour;
            public bool OnRoad;
            /// <summary>The material of a mound - the rubble cell's, else the nearest footprint's shell within 12 m, else composite.</summary>
            public CellMaterial DebrisMat;
            /// <summary>The point stands on a rubble cell.</summary>
            public bool OnRubble;
            /// <summary>Closeness to the water's edge, 0-1, on both sides of it.</summary>
            public float Shore;
        }

        /// <summary>Procedural, world-space salts.</summary>
        private const uint SaltSoil = 0x50111A, SaltDamp = 0x0DA37F, SaltCrack = 0x00C7AC, SaltBreak = 0x0B7EA4, SaltHedge = 0x04EDDE;
        public const uint SaltGrassPick = 0x064A55, SaltGrassJitter = 0x064A56, SaltGrassShape = 0x064A57,
            SaltDebrisPick = 0xDEB215, SaltDebrisShape = 0xDEB216,
            SaltWoodPick = 0x07EE00, SaltWoodJitter = 0x07EE01, SaltWoodShape = 0x07EE02,
            SaltSapPick = 0x5A9100, SaltSapJitter = 0x5A9101, SaltSapShape = 0x5A9102,
            SaltRoofPick = 0x2005E0;

        static float Hash(int seed, int x, int z, uint salt)
        {
            uint h = 2166136261u;
            // FNV-1a over seed, x, z and salt, then an xor-shift-multiply finish so neighbouring
            // cells decorrelate. A different salt gives an independent stream at the same cell.
            h = (h ^ (uint)seed) * 16777619u; h = (h ^ (uint)x) * 16777619u; h = (h ^ (uint)z) * 16777619u; h = (h ^ salt) * 16777619u;
            h ^= h >> 15; h *= 0x85EBCA77u; h ^= h >> 13;
            // Keeps the low 24 bits and divides by 2^24-1, so the result covers 0 to 1 inclusive.
            return (h & 0xFFFFFF) / 16777215f;
        }

        /// <summary>
        /// The shared per-spot roll - 0..1 from the seed, a cell and a salt.
        /// </summary>
        public static float Roll(int seed, int ix, int iz, uint salt) => Hash(seed, ix, iz, salt);

        static float VNoise(int seed, float x, float z, uint salt)
        {
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float fx = x - ix, fz = z - iz;
            // Smoothstep weights (3t² - 2t³) give zero slope at cell edges, so the noise shows no
            // creases along integer lines.
            fx = fx * fx * (3f - 2f * fx); fz = fz * fz * (3f - 2f * fz);
            float a = Hash(seed, ix, iz, salt), b = Hash(seed, ix + 1, iz, salt), c = Hash(seed, ix, iz + 1, salt), d = Hash(seed, ix + 1, iz + 1, salt);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
        }
        static float Fbm(int seed, float x, float z, uint salt)
        {
            float sum = 0f, amp = 0.5f;
            for (int o = 0; o < 3; o++) { sum += amp * VNoise(seed, x, z, salt); x *= 2.07f; z *= 2.07f; amp *= 0.5f; }
            // Octave amplitudes 0.5 + 0.25 + 0.125 sum to 0.875; dividing rescales the sum back to
            // 0-1.
            return sum / 0.875f;
        }
        static float Cracks(int seed, float x, float z, float density, float width, uint salt)
        {
            float n = Fbm(seed, x * density, z * density, salt);
            // Folds the noise into a ridge that is 1 where n = 0.5 and 0 at either extreme, so
            // cracks run along the mid-level contour.
            float ridge = 1f - Mathf.Abs(n * 2f - 1f);
            // Only the top `width` of the ridge counts. With width 0.2, a ridge of 0.9 maps to 0.5
            // and anything under 0.8 maps to 0. The floor on width keeps a zero width from
            // dividing by zero.
            return Mathf.Clamp01((ridge - (1f - width)) / Mathf.Max(width, 0.0001f));
        }

        static readonly float SoilScale = GroundProfile().MacroScale;

        static readonly float GroundCrackScale = GroundProfile().CrackScale, GroundCrackWidth = GroundProfile().CrackWidth, GroundCrackBase = GroundProfile().CrackBase;
        static readonly float RoadCrackScale = RoadProfile().CrackScale, RoadCrackWidth = RoadProfile().CrackWidth, RoadCrackBase = RoadProfile().CrackBase;

        static Footprint[] Prints(int seed)
        {
            // Caches one seed's footprints. A different seed rebuilds the array, so alternating
            // seeds rebuilds it every call.
            if (s_printSeed == seed && s_prints != null) return s_prints;
            var ruins = WorldBlueprints.PlanFor(seed).Ruins;
            // Three fixed footprints plus one per ruin; the extra 3 must match the hand-placed
            // Rect calls below.
            var prints = new Footprint[ruins.Count + 3];
            int n = 0;
            prints[n++] = Rect(WorldBlueprints.HearthX, WorldBlueprints.HearthZ, WorldBlueprints.HearthW, WorldBlueprints.HearthD, 0.15f, CellMaterial.Stone);
            prints[n++] = Rect(WorldBlueprints.HoldX, WorldBlueprints.HoldZ, WorldBlueprints.HoldW, WorldBlueprints.HoldD, 0.35f, CellMaterial.Stone);
            prints[n++] = Rect(WorldBlueprints.WayCanopyX0, WorldBlueprints.WayCanopyZ0, WorldBlueprints.WayCanopyX1 - WorldBlueprints.WayCanopyX0 + 1, WorldBlueprints.WayCanopyZ1 - WorldBlueprints.WayCanopyZ0 + 1, 0.4f, CellMaterial.MetalLight);
            // What a ruin sheds grows with its damage.
            foreach (var r in ruins)
                prints[n++] = Rect(r.X, r.Z, r.W, r.D, r.Condition == WorldBlueprints.RuinCondition.Collapsed ? 1f : r.Condition == WorldBlueprints.RuinCondition.Breached ? 0.7f : 0.45f, r.Shell);
            s_prints = prints;
            s_printSeed = seed;
            return s_prints;
        }

        static Footprint Rect(int x0, int z0, int w, int d, float decay, CellMaterial shell) =>
            new Footprint { X0 = x0, Z0 = z0, X1 = x0 + w, Z1 = z0 + d, Decay = decay, Shell = shell };

        /// <summary>Distance to the nearest footprint, its decay, and that footprint's shell.</summary>
        static void NearestWall(int seed, float x, float z, out float dist, out float decay, out CellMaterial shell)
        {
            // With no footprints, dist stays 1e9, so proximity and footprint come out 0 and
            // DebrisMat falls to Composite.
            dist = 1e9f; decay = 0f; shell = CellMaterial.Stone;
            foreach (var p in Prints(seed))
            {
                // Distance outside an axis-aligned rectangle, taken per axis. It is 0 anywhere
                // inside.
                float dx = Mathf.Max(Mathf.Max(p.X0 - x, 0f), x - p.X1), dz = Mathf.Max(Mathf.Max(p.Z0 - z, 0f), z - p.Z1);
                float dd = dx * dx + dz * dz;
                // Compares squared distances to skip the square root for farther footprints. A tie
                // keeps the earlier footprint.
                if (dd >= dist * dist) continue;
                dist = Mathf.Sqrt(dd); decay = p.Decay; shell = p.Shell;
            }
        }

        static readonly (float x, float z, float r)[] TendedAnchors = { (70f, 60f, 17f), (-80f, -70f, 13f) };
        /// <summary>
        /// The hand-tended clear ground, 0-1 and continuous. Grass, seam grass,
        /// saplings, wood and debris all yield to it.
        /// </summary>
        static float Tended(float x, float z)
        {
            float t = 0f;
            foreach (var a in TendedAnchors)
            {
                float d = Mathf.Sqrt((x - a.x) * (x - a.x) + (z - a.z) * (z - a.z));
                // Full strength within 55% of the radius, easing to 0 at the radius. For r = 17,
                // that is full to 9.35 m and none past 17 m.
                t = Mathf.Max(t, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a.r * 0.55f, a.r, d)));
            }
            return t;
        }

        /// <summary>
        /// Whether the ground cell under the point holds a block or a sheet.
        /// </summary>
        public static bool Occupied(int seed, float x, float z, GridView view = GridView.Live)
        {
            var g = Grid(seed, view);
            ushort cell = g.Get(Mathf.FloorToInt(x), 0, Mathf.FloorToInt(z));
            return Cell.IsBlock(cell) || Cell.IsSheet(cell);
        }

        static CellGrid Grid(int seed, GridView view)
        {
            if (view == GridView.Baseline) return WorldBlueprints.BaselineFor(seed);
            var g = GridSystem.Instance;
            // An empty live grid, such as before any chunk loads, falls back to the baseline, so
            // early samples still see the ruins.
            return g != null && g.Grid.Chunks.Count > 0 ? g.Grid : WorldBlueprints.BaselineFor(seed);
        }

        /// <summary>
        /// <paramref name="view"/> picks which cell data the sample reads.
        /// <see cref="GridView.Live"/> reads the running grid when it holds
        /// chunks, else the seed's baseline; <see cref="GridView.Baseline"/>
        /// reads the seed's blueprint alone.
        /// </summary>
        public static Sample At(int seed, float x, float z, GridView view = GridView.Live)
        {
            var s = new Sample();
            s.Soil = Fbm(seed, x * SoilScale, z * SoilScale, SaltSoil);
            // Only negative undulation, the hollows, adds damp; rises add nothing.
            float hollow = Mathf.Clamp01(-GroundMesh.Undulation(seed, x, z));
            float damp = Fbm(seed, x * 0.9f, z * 0.9f, SaltDamp);
            s.Damp = Mathf.Clamp01(damp * 0.72f + hollow * 0.45f);
            float reach = Mathf.Min(Mathf.Abs(x), Mathf.Abs(z));
            s.OnRoad = GroundMesh.OnRoad(x, z);
            // A ramp peaking at 1 where the nearer axis is 5.1 m away and reaching 0 at 1.7 m and
            // 8.5 m, which greens the verges beside the axis roads.
            float roadBand = Mathf.Clamp01(1f - Mathf.Abs(reach - 5.1f) / 3.4f);
            float crackScale = s.OnRoad ? RoadCrackScale : GroundCrackScale;
            float crackWidth = s.OnRoad ? RoadCrackWidth : GroundCrackWidth;
            float crackBase = s.OnRoad ? RoadCrackBase : GroundCrackBase;
            float cracks = Cracks(seed, x, z, crackScale, crackWidth, SaltCrack);
            s.Seam = Mathf.Clamp01(cracks * (crackBase * 1.6f + 0.35f));

            // Footprints: near the ruins, the fall is theirs.
            NearestWall(seed, x, z, out float wall, out float wallDecay, out CellMaterial wallShell);
            float proximity = Mathf.Clamp01(1f - wall / 3.2f);
            // Decay widens the reach as well as scaling it. Collapsed (1) reaches 14 m at full
            // weight; 0.15 decay reaches 6.35 m at 0.15.
            float footprint = Mathf.Clamp01(1f - wall / (5f + 9f * wallDecay)) * wallDecay;

            // The cell under the point, from the chosen grid.
            var grid = Grid(seed, view);
            ushort cell = grid.Get(Mathf.FloorToInt(x), 0, Mathf.FloorToInt(z));
            bool rubble = Cell.IsRubble(cell);
            bool walled = Cell.IsBlock(cell) || Cell.IsSheet(cell);
            s.OnRubble = rubble;
            s.DebrisMat = rubble ? Cell.Mat(cell) : wall < 12f ? wallShell : CellMaterial.Composite;

            float tended = Tended(x, z);
            float bank = Pond.Shore(x, z);
            // Shore is signed: negative inside the water. Beyond 1.2 m in counts as open water.
            bool openWater = bank < -1.2f;
            // Peaks at the edge (bank 0) and falls to 0 at 1.2 m into the water and 2.2 m onto
            // land.
            s.Shore = bank < 0f ? Mathf.Clamp01(1f + bank / 1.2f) : Mathf.Clamp01(1f - bank / 2.2f);
            float shelterBank = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 3f, bank));
            float mud = Mathf.Clamp01(1f - Mathf.Max(0f, bank) / 14f);
            s.Damp = Mathf.Max(s.Damp, mud * 0.95f);
            float beachside = bank > 2f ? Mathf.Clamp01(1f - Mathf.Abs(bank - 3.8f) / 2.2f) : 0f;

            // Breaks scale the coverage, so the grass comes in patches.
            float soil = Mathf.Clamp01((s.Soil - 0.28f) * 3f);
            float raw = soil * 0.95f + roadBand * 0.75f + proximity * 0.75f + footprint * 0.35f
                + (rubble ? 0.6f : 0f) + s.Damp * 0.34f;
            float breaks = Fbm(seed, x * 0.42f, z * 0.42f, SaltBreak);
            // Breaks scale raw from 0.15 to 1.6, giving bare gaps and thick patches.
            raw *= 0.15f + 1.45f * breaks;
            // Near the edge (bank under 0.5), shelterBank is 1 and zeroes raw grass; the shore
            // term below then supplies the waterside growth instead.
            raw *= 1f - shelterBank;
            raw = Mathf.Max(raw, s.Shore * 0.95f * (0.3f + 0.9f * breaks));
            s.Grass = Mathf.Clamp01(raw) * (1f - tended);
            s.Seam = Mathf.Clamp01(s.Seam * (0.55f + 0.75f * breaks)) * (1f - tended);

            // Saplings along the cracks near the axes, round the footprints and in damp soil.
            float seamRim = Mathf.Clamp01(1f - reach / 1.6f) * cracks;
            // reach is under 1.6 only right on an axis, so seamRim puts saplings in the road
            // cracks themselves.
            s.Sapling = Mathf.Clamp01((seamRim * 0.4f + footprint * 0.38f + proximity * 0.22f + s.Damp * soil * 0.3f)
                * (0.2f + 1.35f * breaks)) * (1f - tended);

            // Hedgerow country grows denser toward the field's reaches.
            float reachField = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) / GameConfig.PlayableRadius;
            float fieldband = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.46f, 1.02f, reachField));
            s.Hedge = Hedgerow(seed, x, z);
            // Only damp above 0.52 counts, reaching full at about 0.9.
            float wetGround = Mathf.Clamp01((s.Damp - 0.52f) * 2.6f);

            // Wood keeps a band clear along the axes.
            float outskirts = Mathf.Clamp01(Mathf.InverseLerp(5f, 11f, reach));
            s.Wood = Mathf.Clamp01((fieldband * 0.86f + s.Hedge * 0.92f + wetGround * 0.4f + beachside * 0.55f + s.Soil * 0.22f)
                * (0.35f + 1.3f * breaks)) * outskirts * (1f - tended);

            float trail = Mathf.Clamp01(1f - Mathf.Abs(reach - 3.6f) / 1.5f);
            // trail peaks 3.6 m from an axis and spans 2.1 m to 5.1 m.
            s.Debris = Mathf.Clamp01(footprint * 0.9f + proximity * 0.7f + trail * 0.45f + (rubble ? 0.85f : 0f)) * (1f - tended);
            s.Vigour = Mathf.Clamp01(0.2f + s.Damp * 0.55f + s.Soil * 0.35f + proximity * 0.38f + roadBand * 0.26f);
            s.Vigour = Mathf.Max(s.Vigour, s.Shore);

            // Standing walled cells and open water hold no growing things.
            if (walled || openWater) { s.Wood = 0f; s.Sapling = 0f; s.Debris = 0f; s.Seam = 0f; s.Grass = 0f; }
            // The shoreline keeps no wood, saplings or debris.
            else if (bank < 2f) { s.Wood = 0f; s.Sapling = 0f; s.Debris = 0f; }
            // Roads run clean of grass and of fallen wood.
            else if (s.OnRoad) { s.Grass = 0f; s.Debris *= 0.35f; s.Wood = 0f; }
            return s;
        }

        /// <summary>
        /// The hedgerow: two families of lines, one along each axis, taking
        /// the stronger. Each hedge wavers, some lanes are left out and the
        /// rest are broken into stretches.
        /// </summary>
        static float Hedgerow(int seed, float x, float z) =>
            Mathf.Max(HedgeAxis(seed, x, z, 0u), HedgeAxis(seed, z, x, 1u));

        static float HedgeAxis(int seed, float across, float along, uint axis)
        {
            // Lanes sit every 46 m on the across axis; RoundToInt assigns each point to its
            // nearest lane.
            float pos = across / 46f;
            int lane = Mathf.RoundToInt(pos);
            // Each axis gets its own salt, so the x and z families are independent. The +1 to +4
            // offsets separate each lane's sub-streams.
            uint salt = SaltHedge + axis * 977u;
            // About a third of the lanes hold no hedge at all.
            if (Hash(seed, lane, 0, salt) < 0.34f) return 0f;
            // A slow 7 m wander, a faster 2.2 m wobble, and a fixed offset of up to ±4.5 m per
            // lane. The hedge can drift far enough that a point rounds to a lane other than the
            // one the hedge nears.
            float waver = (VNoise(seed, along * 0.02f, lane * 3.7f, salt + 1u) - 0.5f) * 7f
                + (VNoise(seed, along * 0.075f, lane * 3.7f, salt + 2u) - 0.5f) * 2.2f
                + (Hash(seed, lane, 0, salt + 3u) - 0.5f) * 9f;
            float dist = Mathf.Abs(across - (lane * 46f + waver));
            float broken = Fbm(seed, along * 0.045f, lane * 11f, salt + 4u);
            // The hedge tapers to 0 at 1.9 m. Broken noise under about 0.12 gives gaps, and above
            // about 0.76 it is full.
            return Mathf.Clamp01(1f - dist / 1.9f) * Mathf.Clamp01(broken * 1.55f - 0.18f);
        }

        /// <summary>
        /// Clears the footprint cache so the next sample rebuilds it from the current blueprint.
        /// </summary>
        public static void Reset() { s_prints = null; s_printSeed = int.MinValue; }
    }
}
