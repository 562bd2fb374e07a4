/*
 * Scatters vegetation from a seed and then serves it in two forms: capsule colliders for thick
 * trunks, built at once whether or not the run is headless, and rendered meshes baked per square
 * bucket and streamed by distance. Plant runs Place, which does two grid sweeps and a roof sweep,
 * then BuildColliders, then BeginVisuals off headless runs, which groups tree indices into
 * buckets. From then on Update or Pump calls Stream, which picks the nearest bucket whose chunk is
 * absent or on the wrong LOD and has Build bake it into shared scratch lists that Commit turns
 * into one mesh. TreeSource caches each species/LOD/variant mesh statically, so a bake only
 * transforms and appends cached streams.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    /// <summary>Vegetation placed from the world's scatter fields (wetness, vigour, hedges, rubble,
    /// roads): deterministic per seed, with trunk colliders and chunked, LOD-streamed meshes.</summary>
    public class TreeScatter : MonoBehaviour
    {
        /// <summary>
        /// One placed plant, fixed once Place returns. Root is in this object's local space,
        /// because colliders use it as a localPosition and chunks subtract their bucket corner from
        /// it. Angles are in radians. Compose and RoofSweep keep Variant in 0..3, and TreeSource
        /// uses it to pick a mesh.
        /// </summary>
        public struct Tree
        {
            public Vector3 Root;
            public VisualFactory.TreeSpecies Species;
            public float Height;
            public float TrunkRadius;
            public float Yaw, LeanPitch, LeanYaw;
            public float WidthMul;
            public bool  Dead;           // bare: no foliage
            public bool  Collides;       // gets a trunk collider; never on a road
            public bool  OnRoof;         // grows on a ruin's roof
            public float Vigour, Damp;   // sway tint = health/moisture
            public byte  Variant;
        }

        /// <summary>
        /// A baked bucket. It holds its GameObject, the mesh it owns and the LOD it was baked at.
        /// Stream compares Lod with the wanted LOD to decide whether to rebuild, and Recount sums
        /// the three counters.
        /// </summary>
        private class Chunk
        {
            public GameObject Root;
            public Mesh Mesh;
            public Vector3 Center;
            public VisualFactory.TreeLod Lod;
            public int Tris;
            public int BoughtTris;          // of which, the purchased model's (0 for procedural)
            public int BoughtTrees;
        }

        public static TreeScatter Instance { get; private set; }

        // Per-tree salts for the wind phase and the tint.
        const uint PhaseSalt = 0x77112DU, TintSalt = 0x77112EU;

        public IReadOnlyList<Tree> Trees => _trees;
        public int TreeCount => _trees.Length;
        public int ColliderCount { get; private set; }
        public int ChunkCount => _chunks.Count;
        public int TriangleCount { get; private set; }
        public double BuildMs { get; private set; }
        public double WorstBuildMs { get; private set; }
        public int Builds { get; private set; }
        public double PlantMs { get; private set; }
        public int BoughtTriangleCount { get; private set; }
        public int BoughtTreeCount { get; private set; }

        int _seed;
        /// <summary>
        /// Bucket lists store indices into this array, and Build draws each tree's wind phase and
        /// tint from its index, so the order Place produced must not change.
        /// </summary>
        Tree[] _trees = System.Array.Empty<Tree>();
        /// <summary>
        /// Keyed by KeyOf. A chunk whose bake produced no vertices is still stored, with a null
        /// Mesh, so it counts as current and is not rebuilt until its wanted LOD changes.
        /// </summary>
        readonly Dictionary<long, Chunk> _chunks = new Dictionary<long, Chunk>();

        // Tree indices per bucket; they outlive the chunk meshes built from them.
        readonly Dictionary<long, List<int>> _buckets = new Dictionary<long, List<int>>();

        // Mesh-build scratch, reused across every bake.
        readonly List<Vector3> _pos = new List<Vector3>(8192), _nrm = new List<Vector3>(8192);
        readonly List<Color>   _col = new List<Color>(8192);
        readonly List<Vector4> _uv  = new List<Vector4>(8192);
        readonly List<Vector2> _uv1 = new List<Vector2>(8192);
        readonly List<Material> _subMats = new List<Material>(16);
        /// <summary>
        /// _subLists[i] holds the indices drawn with _subMats[i]. Lists past _subMats.Count stay
        /// allocated and are cleared at each bake, so their capacity carries over.
        /// </summary>
        readonly List<List<int>> _subLists = new List<List<int>>(16);

        /// <summary>
        /// Fetched in BeginVisuals; buckets are only made when both are non-null.
        /// </summary>
        private Material _barkMat, _foliageMat;

        /// <summary>Trunk radius per metre of height for a species.</summary>
        public static float TrunkRatio(VisualFactory.TreeSpecies s) =>
            s switch
            {
                VisualFactory.TreeSpecies.Birch    => 0.017f,
                VisualFactory.TreeSpecies.Poplar   => 0.014f,
                VisualFactory.TreeSpecies.Willow   => 0.038f,
                VisualFactory.TreeSpecies.Buddleia => 0.035f,
                _                                  => 0.045f,
            };

        // --------------------------------------------------------------- placement

        public static TreeScatter Plant(Transform parent, int seed)
        {
            var go = new GameObject("TreeScatter");
            go.transform.SetParent(parent, false);
            var ts = go.AddComponent<TreeScatter>();
            // Set after AddComponent, whose Awake has already registered Instance. Place takes the
            // seed directly, so _seed is first read in Build.
            ts._seed = seed;

            var sw = Stopwatch.StartNew();
            ts._trees = Place(seed);
            // Colliders come before, and independent of, visuals, so a headless run still gets
            // every trunk.
            ts.BuildColliders();
            ts.PlantMs = sw.Elapsed.TotalMilliseconds;
            UnityEngine.Debug.Log(
                $"[TreeScatter] seed {seed}: {ts._trees.Length} trees, {ts.ColliderCount} trunk colliders " +
                $"(SIM - every role, pre-bake) in {ts.PlantMs:0} ms");
            // Headless runs stop here with no materials and no buckets, so Update returns at once.
            if (!Net.Headless) ts.BeginVisuals();
            return ts;
        }

        /// <summary>
        /// Unity runs Awake inside AddComponent, so Instance already points at the new scatter
        /// before Plant returns.
        /// </summary>
        private void Awake() => Instance = this;

        /// <summary>Chunk meshes are made at runtime, so they are destroyed explicitly.</summary>
        private void OnDestroy()
        {
            foreach (var c in _chunks.Values) Release(c);
            _chunks.Clear();
            // Only clears Instance while it still refers to this scatter, so a newer one stays
            // registered.
            if (Instance == this) Instance = null;
        }

        static Tree[] Place(int seed)
        {
            var trees = new List<Tree>(4096);
            const float Radius = GameConfig.PlayableRadius;
            // The order is grown trees, then saplings, then roofs. Changing it shifts every tree's
            // index and with it the wind phase and tint Build derives from that index.
            Sweep(seed, trees, Radius, GameConfig.TreeWoodSpacing, true);
            Sweep(seed, trees, Radius, GameConfig.TreeSaplingSpacing, false);
            RoofSweep(seed, trees);
            return trees.ToArray();
        }

        /// <summary><paramref name="wood"/> takes grown trees; !<paramref name="wood"/> takes saplings. Fixed spacing with jittered
        /// positions: every candidate depends only on (seed, cell).</summary>
        static void Sweep(int seed, List<Tree> into, float radius, float spacing, bool wood)
        {
            // Cells per side. For example, radius 200 and spacing 6 give ceil(400 / 6) = 67, so
            // the grid slightly overshoots the square and the margin test below trims it.
            int n = Mathf.CeilToInt(radius * 2f / spacing);
            float x0 = -radius;

            // Each sweep has its own salt base and uses salt, salt+1, salt+2 and salt+3..salt+8 in
            // Compose. Keeping the bases far apart stops grown trees and saplings from sharing
            // draws in the same cell.
            uint salt = wood ? ScatterField.SaltWoodPick : ScatterField.SaltSapPick;
            uint jitterSalt = salt + 1;

            for (int gz = 0; gz < n; gz++)
            for (int gx = 0; gx < n; gx++)
            {
                // For a roll between 0 and 1 the jitter keeps a candidate between 0.18 and 0.82 of
                // its cell, so neighbours stay at least 0.36 spacing apart along each axis. With
                // gx 3, roll 0.5, spacing 6 and radius 200, sx = -200 + 3.5 * 6 = -179.
                float sx = x0 + (gx + 0.18f + 0.64f * ScatterField.Roll(seed, gx, gz, jitterSalt)) * spacing;
                float sz = x0 + (gz + 0.18f + 0.64f * ScatterField.Roll(seed, gx, gz, jitterSalt + 1)) * spacing;
                // Drops candidates within 2 m of the square's edge; this is a per-axis square
                // test, not a circle.
                if (Mathf.Abs(sx) > radius - 2f || Mathf.Abs(sz) > radius - 2f) continue;

                var s = ScatterField.At(seed, sx, sz, ScatterField.GridView.Baseline);
                float density = wood ? s.Wood : s.Sapling;
                if (density <= 0.04f) continue;             // nothing grows here at all
                // Density doubles as a keep probability. With density 0.3, a cell keeps its tree
                // only when its roll is at most 0.3.
                if (ScatterField.Roll(seed, gx, gz, salt) > density) continue;  // a thin field thins the crop

                // Compose gets salt + 3, so its six draws never reuse the density or jitter draws
                // of the same cell.
                var t = Compose(seed, gx, gz, sx, sz, s, wood, salt + 3);
                if (t.Height <= 0f) continue;
                into.Add(t);
            }
        }

        /// <summary>One tree, fully decided. Pure of (seed, cell): no draw is consumed against any
        /// other cell.</summary>
        static Tree Compose(int seed, int gx, int gz, float x, float z, ScatterField.Sample s, bool wood, uint salt)
        {
            // u0 picks the species and the hedge height. u1 sets the other heights, u2 decides
            // death, u3 sets width and lean direction, u4 sets yaw and variant, and u5 sets the
            // lean amount.
            float u0 = ScatterField.Roll(seed, gx, gz, salt),
                  u1 = ScatterField.Roll(seed, gx, gz, salt + 1),
                  u2 = ScatterField.Roll(seed, gx, gz, salt + 2),
                  u3 = ScatterField.Roll(seed, gx, gz, salt + 3),
                  u4 = ScatterField.Roll(seed, gx, gz, salt + 4),
                  u5 = ScatterField.Roll(seed, gx, gz, salt + 5);

            // The species follows the ground: hedges on hedge lines, willows where it is damp,
            // buddleia on rubble and roads.
            var species = wood
                ? (s.Hedge > 0.3f ? VisualFactory.TreeSpecies.Hedge
                   : (s.Damp > 0.62f && u0 < 0.7f ? VisualFactory.TreeSpecies.Willow
                      : (u0 < 0.38f ? VisualFactory.TreeSpecies.Poplar : VisualFactory.TreeSpecies.Birch)))
                : (((s.OnRubble || s.OnRoad) ? u0 < 0.72f : u0 < 0.34f)
                    ? VisualFactory.TreeSpecies.Buddleia
                    : VisualFactory.TreeSpecies.Birch);

            // Height carries the stand's vigour.
            float h = wood
                ? ((species == VisualFactory.TreeSpecies.Hedge ? 2f + 3.1f * u0
                   : (species == VisualFactory.TreeSpecies.Willow ? 6f + 5.4f * u1
                      : (species == VisualFactory.TreeSpecies.Poplar ? 10.5f + 8.5f * u1 : 5.5f + 7f * u1)))
                       * (0.72f + 0.46f * s.Vigour))
                : (species == VisualFactory.TreeSpecies.Buddleia ? 1.3f + 1.9f * u1
                   : 2.2f + 3.4f * u1 * (0.6f + 0.6f * s.Vigour));
            // Road saplings are capped at 2.6 m. As a contrast for grown trees, a birch with u1
            // 0.5 on vigour 0.5 reaches (5.5 + 3.5) * (0.72 + 0.23) = 8.55 m.
            if (!wood && s.OnRoad) h = Mathf.Min(h, 2.6f);

            // Death falls with vigour: vigour 1 gives 0.09, 0.5 gives 0.21 and 0 gives 0.33. The
            // cap of 0.36 bounds the result.
            float deadChance = 0.09f + 0.24f * (1f - s.Vigour);
            bool dead = u2 < Mathf.Min(deadChance, 0.36f);
            float widthMul = 0.86f + 0.34f * u3;
            // The 8.55 m birch with u3 0.5 gets widthMul 1.03 and trunk 0.017 * 8.55 * 1.03 ≈ 0.15
            // m.
            float trunk = TrunkRatio(species) * h * widthMul;

            // && short-circuits, so the four occupancy probes and the anchor scan run only for
            // trunks that are thick enough and off the road.
            bool collides = trunk >= GameConfig.TreeColliderMinRadius && !s.OnRoad && ClearOfStructure(seed, x, z) && ClearOfAnchors(x, z);

            // Root height follows the ground surface at (x, z). LeanPitch spans ±0.045 rad for
            // grown trees and ±0.11 for saplings. u3 feeds both width and lean direction, and u4
            // both yaw and variant, so each pair moves together.
            return new Tree
            {
                Root = new Vector3(x, GroundMesh.SurfaceY(seed, x, z), z),
                Species = species, Height = h, TrunkRadius = trunk,
                Yaw = u4 * Mathf.PI * 2f,
                LeanPitch = (u5 - 0.5f) * (wood ? 0.09f : 0.22f),
                LeanYaw = u3 * Mathf.PI * 2f,
                WidthMul = widthMul, Dead = dead, Collides = collides,
                Vigour = s.Vigour, Damp = s.Damp,
                Variant = (byte)(Mathf.FloorToInt(u4 * 4f) % 4),
            };
        }

        /// <summary>A trunk may not collide where two or more of its four neighbours are occupied.</summary>
        private static bool ClearOfStructure(int seed, float x, float z)
        {
            // Probes 1.2 m out along +x, -x, +z and -z in the baseline grid.
            int solid = 0;
            if (ScatterField.Occupied(seed, x + 1.2f, z, ScatterField.GridView.Baseline)) solid++;
            if (ScatterField.Occupied(seed, x - 1.2f, z, ScatterField.GridView.Baseline)) solid++;
            if (ScatterField.Occupied(seed, x, z + 1.2f, ScatterField.GridView.Baseline)) solid++;
            if (ScatterField.Occupied(seed, x, z - 1.2f, ScatterField.GridView.Baseline)) solid++;
            return solid < 2;   // a wall to lean on still counts
        }

        /// <summary>No trunk collider within 5 m of a points of interest or of the fixed anchor at (0, -26).</summary>
        private static bool ClearOfAnchors(float x, float z)
        {
            // Compares squared distance with 25, a 5 m radius, to avoid a square root; the point's
            // name is ignored.
            foreach (var (_, p) in WorldGenerator.DevPois)
                if ((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) < 25f) return false;
            const float mx = 0f, mz = -26f;
            return (x - mx) * (x - mx) + (z - mz) * (z - mz) >= 25f;
        }

        /// <summary>Shrubs and saplings on the roof sheets of ruins; they never collide.</summary>
        static void RoofSweep(int seed, List<Tree> into)
        {
            var baseline = WorldBlueprints.BaselineFor(seed);
            var plan     = WorldBlueprints.PlanFor(seed);
            // Roofs are read at grid layer 3, and their plants stand 0.1 above it at y 3.1 rather
            // than on the ground surface.
            const int sheetY = 3;
            const uint RoofSalt = ScatterField.SaltRoofPick;
            float roofY = sheetY + 0.1f;

            foreach (var ruin in plan.Ruins)
            {
                // Cover is the chance a sheet cell grows something: 5% when collapsed, 16% when
                // breached and 26% otherwise.
                float cover = ruin.Condition == WorldBlueprints.RuinCondition.Collapsed ? 0.05f
                    : ruin.Condition == WorldBlueprints.RuinCondition.Breached ? 0.16f : 0.26f;
                for (int z = ruin.Z; z < ruin.Z + ruin.D; z++)
                for (int x = ruin.X; x < ruin.X + ruin.W; x++)
                {
                    // Only cells holding a roof sheet at that layer can host a plant.
                    if (!Cell.IsSheet(baseline.Get(x, sheetY, z))) continue;
                    if (ScatterField.Roll(seed, x, z, RoofSalt) > cover) continue;
                    // The loop runs over integer grid cells, so the root lands 0.2 to 0.8 of the
                    // way into its cell on each axis.
                    float rx = x + 0.2f + 0.6f * ScatterField.Roll(seed, x, z, RoofSalt + 1),
                          rz = z + 0.2f + 0.6f * ScatterField.Roll(seed, x, z, RoofSalt + 2);
                    float pick = ScatterField.Roll(seed, x, z, RoofSalt + 3),
                          pickH = ScatterField.Roll(seed, x, z, RoofSalt + 4);
                    // About 76% buddleia, the rest birch.
                    var sp = pick < 0.76f ? VisualFactory.TreeSpecies.Buddleia : VisualFactory.TreeSpecies.Birch;
                    float h = sp == VisualFactory.TreeSpecies.Buddleia ? 0.9f + 1.5f * pickH : 1.4f + 2.2f * pickH;
                    // Unlike Compose, the trunk radius ignores WidthMul; it only feeds colliders
                    // and Census, and roof plants never collide.
                    float trunk = TrunkRatio(sp) * h;

                    // pickH drives height, lean, death and variant at once, so dead roof plants
                    // (pickH < 0.1) are always the shortest of their species, for example buddleia
                    // under 1.05 m.
                    into.Add(new Tree
                    {
                        Root = new Vector3(rx, roofY, rz),
                        Species = sp, Height = h, TrunkRadius = trunk,
                        Yaw = pick * Mathf.PI * 2f,
                        LeanPitch = 0.16f + 0.26f * pickH, LeanYaw = pickH * Mathf.PI * 2f,
                        WidthMul = 0.85f + 0.3f * pick,
                        Dead = pickH < 0.1f, Collides = false,
                        Vigour = 0.34f, Damp = 0.3f,
                        Variant = (byte)(Mathf.FloorToInt(pickH * 4f) % 4),
                        OnRoof = true,
                    });
                }
            }
        }

        // --------------------------------------------------------------- colliders

        private void BuildColliders()
        {
            // All trunk capsules hang under one child of this object, so they move with it.
            var holder = new GameObject("Trunks");
            holder.transform.SetParent(transform, false);
            int n = 0;
            for (int i = 0; i < _trees.Length; i++)
            {
                ref var t = ref _trees[i];
                if (!t.Collides) continue;
                var c = new GameObject("Trunk");
                c.transform.SetParent(holder.transform, false);
                // Capped so the capsule stays under the canopy. A 1.5 m sapling keeps a full 1.5 m
                // capsule.
                float height = Mathf.Min(t.Height, GameConfig.TreeColliderHeight);    // below the canopy
                // Centres the capsule so its bottom sits 0.5 m below the root. A height of 3 puts
                // the centre at Root.y + 1.0 and spans Root.y - 0.5 to Root.y + 2.5.
                c.transform.localPosition = new Vector3(t.Root.x, t.Root.y - 0.5f + height * 0.5f, t.Root.z);
                var cap = c.AddComponent<CapsuleCollider>();
                cap.radius = t.TrunkRadius;
                cap.height = height;
                // Direction 1 is the Y axis, so capsules stand upright.
                cap.direction = 1;
                n++;
            }
            ColliderCount = n;
        }

        // --------------------------------------------------------------- visuals

        private void BeginVisuals()
        {
            _barkMat = VisualFactory.TreeBarkMat();
            _foliageMat = VisualFactory.TreeFoliageMat();
            // Returns before bucketing, so _buckets stays empty and Update, Pump and Warm find
            // nothing to bake.
            if (_barkMat == null || _foliageMat == null) return;   // generated assets missing: colliders only

            // Buckets, once: 28 m squares of tree indices.
            const float S = GameConfig.TreeChunkSize;
            for (int i = 0; i < _trees.Length; i++)
            {
                // Flooring keeps negative coordinates apart from positive ones. With S = 28, x =
                // -3 falls in bucket -1, not 0.
                long key = KeyOf(Mathf.FloorToInt(_trees[i].Root.x / S), Mathf.FloorToInt(_trees[i].Root.z / S));
                if (!_buckets.TryGetValue(key, out var list)) _buckets[key] = list = new List<int>(32);
                list.Add(i);
            }
        }

        /// <summary>
        /// Packs cx into the high 32 bits and cz into the low 32 bits. Stream and Build unpack with
        /// &gt;&gt; 32, which keeps the sign, and (int)(uint). For example, cx -1 and cz 2 pack to
        /// 0xFFFFFFFF00000002 and unpack back to -1 and 2.
        /// </summary>
        private static long KeyOf(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        /// <summary>Streams chunks around the main camera within a 3 ms budget per frame.</summary>
        private void Update()
        {
            if (_buckets.Count == 0) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Only the camera's x and z matter, since Stream measures horizontal distance.
            Stream(cam.transform.position, GameConfig.TreeStreamBudgetMs);
        }

        /// <summary>Streams chunks around a given position within a budget.</summary>
        public int Pump(Vector3 position, float budgetMs) => Stream(position, budgetMs);

        /// <summary>Bakes everything around a position until nothing is left to build.</summary>
        public void Warm(Vector3 position)
        {
            CharacterLibrary.ForceLoadNow();
            // An unbounded budget makes each Stream call bake until every bucket is current. The
            // loop ends once a call bakes nothing, or after 512 calls.
            for (int i = 0; i < 512; i++) if (Stream(position, float.MaxValue) == 0) break;
        }

        /// <summary>Builds the nearest bucket whose chunk is missing or has the wrong LOD, repeating
        /// while the budget allows; always at least one.</summary>
        private int Stream(Vector3 position, float budgetMs)
        {
            // Nothing bakes until TreeLibrary is Ready. The 0 returned also ends Warm's loop
            // immediately.
            if (!TreeLibrary.Ready) return 0;
            int baked = 0;
            var sw = Stopwatch.StartNew();
            const float ChunkDist = GameConfig.TreeNearRadius, BucketSize = GameConfig.TreeChunkSize;

            // The first bake always runs whatever the budget; later ones run only while time
            // remains, so one slow bake can exceed the budget.
            while (baked == 0 || sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                float best = float.MaxValue; long bestKey = 0;
                VisualFactory.TreeLod bestLod = VisualFactory.TreeLod.Far; bool found = false;
                // Each bake rescans every bucket, so the cost per baked chunk grows with the
                // bucket count.
                foreach (var kv in _buckets)
                {
                    int cx = (int)(kv.Key >> 32), cz = (int)(uint)kv.Key;
                    // Distance runs from the bucket centre, horizontally.
                    float bx = (cx + 0.5f) * BucketSize, bz = (cz + 0.5f) * BucketSize;
                    float dx = bx - position.x, dz = bz - position.z;
                    float d2 = dx * dx + dz * dz;
                    // Skips farther buckets before the chunk lookup. The winner is the nearest
                    // bucket that still needs work.
                    if (d2 >= best) continue;
                    // Hysteresis: a near chunk stays near a little longer.
                    bool hasChunk = _chunks.TryGetValue(kv.Key, out var have);
                    // With, say, a near radius of 60 and hysteresis of 10, a Near chunk turns Far
                    // only beyond 70 m, while a Far chunk turns Near inside 60 m. This stops
                    // chunks flipping at the boundary.
                    float far = hasChunk && have.Lod == VisualFactory.TreeLod.Near ? ChunkDist + GameConfig.TreeTierHysteresis : ChunkDist;
                    var lod = d2 < far * far ? VisualFactory.TreeLod.Near : VisualFactory.TreeLod.Far;
                    if (hasChunk && have.Lod == lod) continue;   // already current
                    best = d2; bestKey = kv.Key; bestLod = lod; found = true;
                }
                // Every bucket is current, so the loop ends even when budget remains.
                if (!found) break;
                // The old chunk's mesh and objects are destroyed before the replacement is stored.
                if (_chunks.TryGetValue(bestKey, out var old)) { Release(old); _chunks.Remove(bestKey); }
                _chunks[bestKey] = Build(bestKey, bestLod);
                baked++;
            }
            // The totals are only recomputed when something changed.
            if (baked > 0) Recount();
            return baked;
        }

        private void Release(Chunk c)
        {
            if (c == null) return;
            // Runtime meshes are not freed with their GameObject, so the mesh is destroyed
            // explicitly.
            if (c.Mesh != null) Destroy(c.Mesh);
            if (c.Root != null) Destroy(c.Root);
        }

        private void Recount()
        {
            int t = 0, bt = 0, bk = 0;
            foreach (var c in _chunks.Values) { t += c.Tris; bt += c.BoughtTris; bk += c.BoughtTrees; }
            TriangleCount = t; BoughtTriangleCount = bt; BoughtTreeCount = bk;
        }

        private Chunk Build(long key, VisualFactory.TreeLod lod)
        {
            var sw = Stopwatch.StartNew();
            const float S = GameConfig.TreeChunkSize;
            int cx = (int)(key >> 32), cz = (int)(uint)key;
            var origin = new Vector3(cx * S, 0f, cz * S);
            // Always present: keys come only from _buckets.
            var ids = _buckets[key];

            // _subLists entries are cleared, not dropped, so ListFor reuses their capacity.
            _pos.Clear(); _nrm.Clear(); _col.Clear(); _uv.Clear(); _uv1.Clear();
            _subMats.Clear();
            foreach (var l in _subLists) l.Clear();

            int boughtTris = 0, boughtTrees = 0;
            // Chunk-local bounds start as an S × 8 × S box, so even a chunk of low shrubs keeps
            // that culling volume. They then grow to enclose every vertex.
            var bounds = new Bounds(new Vector3(S * 0.5f, 4f, S * 0.5f), new Vector3(S, 8f, S));

            foreach (int idx in ids)
            {
                ref var t = ref _trees[idx];
                var src = TreeSource.For(t.Species, lod, t.Variant, _barkMat, _foliageMat);
                if (src == null) continue;           // the library failed for this variant: omitted, not placeholder
                // Triangles are index count / 3, and leaves are left out on dead trees, matching
                // what is appended below.
                if (src.Bought) { boughtTrees++; boughtTris += (src.Bark.Length + (t.Dead ? 0 : src.Leaf.Length)) / 3; }

                float y = t.Root.y;
                // Vertices are baked relative to the bucket corner; y stays absolute because
                // origin.y is 0.
                var rootLocal = new Vector3(t.Root.x - origin.x, y, t.Root.z - origin.z);
                // Quaternion products apply the right factor first, so each model is leaned about
                // a horizontal axis at angle LeanYaw and then yawed.
                var rot = Quaternion.Euler(0f, t.Yaw * Mathf.Rad2Deg, 0f)
                        * Quaternion.AngleAxis(t.LeanPitch * Mathf.Rad2Deg,
                            new Vector3(Mathf.Cos(t.LeanYaw), 0f, Mathf.Sin(t.LeanYaw)));
                // Non-uniform scale: Height on Y, Height × WidthMul on X and Z.
                float w = t.Height * t.WidthMul;
                var scale = new Vector3(w, t.Height, w);
                var m = Matrix4x4.TRS(rootLocal, rot, scale);
                // The inverse transpose keeps normals perpendicular under that non-uniform scale;
                // they are renormalised per vertex.
                var nM = Matrix4x4.Transpose(m.inverse);

                // Both draws use (idx, 0) as the cell, so phase and tint depend on the tree's
                // index in _trees.
                float phase = ScatterField.Roll(_seed, idx, 0, PhaseSalt);                  // one value per tree: UV0.x
                float tint = 0.84f + 0.32f * ScatterField.Roll(_seed, idx, 0, TintSalt);    // stands differ: a little
                // The tint leans slightly toward red when dry and toward green when damp. With
                // tint 1 and Damp 0.4 the colour is (1.005, 1.0, 0.98).
                var tintColor = new Color(tint * (1f + 0.05f * (0.5f - t.Damp)), tint * (1f + 0.07f * (t.Damp - 0.4f)), tint * 0.98f, 1f);

                // Offset that moves the source's local indices into the combined vertex list.
                int baseIdx = _pos.Count;
                var sp = src.Pos; var sn = src.Nrm; var sc = src.Col; var su = src.Uv; var su1 = src.Uv1;
                for (int v = 0; v < sp.Length; v++)
                {
                    var wp = m.MultiplyPoint3x4(sp[v]);
                    _pos.Add(wp);
                    _nrm.Add(nM.MultiplyVector(sn[v]).normalized);
                    _col.Add(sc[v] * tintColor);
                    // UV0 packs the wind phase, the source v, the root height and vigour scaled to
                    // 0.35..1, so vigour 0 gives 0.35 and vigour 1 gives 1.0. The source u is
                    // dropped.
                    _uv.Add(new Vector4(phase, su[v].y, y, 0.35f + 0.65f * t.Vigour));
                    _uv1.Add(su1[v]);
                    bounds.Encapsulate(wp);
                }
                if (src.Bark.Length > 0)
                {
                    // Trees sharing a material share a submesh, so a chunk has one submesh per
                    // distinct material.
                    var dst = ListFor(src.BarkMat);
                    for (int i = 0; i < src.Bark.Length; i++) dst.Add(baseIdx + src.Bark[i]);
                }
                if (!t.Dead && src.Leaf.Length > 0)      // a dead tree keeps only its bark
                {
                    var dst = ListFor(src.Foliage);
                    for (int i = 0; i < src.Leaf.Length; i++) dst.Add(baseIdx + src.Leaf[i]);
                }
            }

            var go = new GameObject($"TreeChunk_{cx}_{cz}");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = origin;
            int tris = 0;
            // Sums index counts across all submeshes; dividing by 3 gives triangles.
            for (int i = 0; i < _subMats.Count; i++) tris += _subLists[i].Count;
            var chunk = new Chunk { Root = go, Center = new Vector3((cx + 0.5f) * S, 0f, (cz + 0.5f) * S),
                                    Lod = lod, Tris = tris / 3, BoughtTris = boughtTris, BoughtTrees = boughtTrees };
            // Null when the chunk has no vertices; the chunk is still returned and stored.
            chunk.Mesh = Commit(go.transform, bounds, lod);
            double ms = sw.Elapsed.TotalMilliseconds;
            // Cumulative and worst times feed StatsLine.
            BuildMs += ms;
            if (ms > WorstBuildMs) WorstBuildMs = ms;
            Builds++;
            return chunk;
        }

        private List<int> ListFor(Material mat)
        {
            // Linear search, since a chunk holds only a few materials.
            for (int i = 0; i < _subMats.Count; i++) if (_subMats[i] == mat) return _subLists[i];
            _subMats.Add(mat);
            // Lists are only created the first time that slot is needed and are reused afterwards.
            if (_subLists.Count < _subMats.Count) _subLists.Add(new List<int>(4096));
            return _subLists[_subMats.Count - 1];
        }

        private Mesh Commit(Transform parent, Bounds bounds, VisualFactory.TreeLod lod)
        {
            // An empty chunk gets no mesh and no renderer child.
            if (_pos.Count == 0) return null;
            var mesh = new Mesh { name = "ZG_TreeChunk" };
            // 16-bit indices cannot reach past vertex 65535, so large chunks switch to 32-bit.
            if (_pos.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(_pos); mesh.SetNormals(_nrm); mesh.SetColors(_col);
            mesh.SetUVs(0, _uv); mesh.SetUVs(1, _uv1);
            var mats = new List<Material>(_subMats.Count);
            mesh.subMeshCount = _subMats.Count;
            for (int s = 0; s < _subMats.Count; s++)
            {
                // Bounds are not recomputed per submesh because the accumulated box is set below.
                mesh.SetIndices(_subLists[s], MeshTopology.Triangles, s, calculateBounds: false);
                mats.Add(_subMats[s]);
            }
            bounds.Expand(1.5f);
            mesh.bounds = bounds;
            // Frees the CPU copy after upload, so scripts can no longer read this mesh's data.
            mesh.UploadMeshData(markNoLongerReadable: true);

            var go = new GameObject("Mesh");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats.ToArray();
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Near chunks get per-object motion vectors; Far chunks get camera motion only.
            mr.motionVectorGenerationMode = lod == VisualFactory.TreeLod.Near
                ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
            return mesh;
        }

        // --------------------------------------------------------------- probes

        public string StatsLine() =>
            $"trees {TreeCount} ({ColliderCount} with colliders) | chunks {ChunkCount} | tris {TriangleCount} | " +
            $"bought {BoughtTreeCount} trees / {BoughtTriangleCount} tris ({TreeLibrary.ModelCount} models) | " +
            $"plant {PlantMs:0.0} ms | {Builds} builds, {BuildMs / Mathf.Max(1, Builds):0.0} ms avg, {WorstBuildMs:0.0} ms worst";

        public string Census()
        {
            // Counts are indexed by the species' integer value, so they cover values 0 to 4.
            var bySpecies = new int[5]; var colliding = new int[5];
            int dead = 0, roof = 0;
            foreach (var t in _trees) { bySpecies[(int)t.Species]++; if (t.Collides) colliding[(int)t.Species]++; if (t.Dead) dead++; if (t.OnRoof) roof++; }
            var sb = new StringBuilder("trees by species (colliding):");
            for (int i = 0; i < bySpecies.Length; i++) sb.Append($" {(VisualFactory.TreeSpecies)i} {bySpecies[i]}({colliding[i]})");
            sb.Append($" | dead {dead} | on roofs {roof}");
            return sb.ToString();
        }

        public void SetVisible(bool on)
        {
            foreach (var ch in _chunks.Values)
            {
                if (ch.Root == null) continue;
                // Includes inactive children. Chunks baked after this call are created with
                // renderers enabled, whatever was last set.
                var rs = ch.Root.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < rs.Length; i++) rs[i].enabled = on;
            }
        }

        /// <summary>Mesh streams and materials of one species/LOD/variant, built once and cached.</summary>
        private class TreeSource
        {
            /// <summary>
            /// Static, so it is shared by every TreeScatter and outlives any single one.
            /// </summary>
            static readonly Dictionary<int, TreeSource> Cache = new Dictionary<int, TreeSource>();
            static readonly List<Vector4> UvScratch = new List<Vector4>(512);
            static readonly List<Vector2> Uv1Scratch = new List<Vector2>(512);

            public Vector3[] Pos, Nrm;
            public Color[] Col;
            public Vector4[] Uv;
            public Vector2[] Uv1;
            public int[] Bark, Leaf;
            public Material Foliage, BarkMat;
            public bool Bought;

            public static TreeSource For(VisualFactory.TreeSpecies species, VisualFactory.TreeLod lod, int variant,
                                         Material genericBark, Material genericFoliage)
            {
                // Species goes in bits 8 and up, LOD in bits 4 to 7, variant in the low 4 bits.
                // Species 2, LOD 1, variant 3 gives 512 + 16 + 3 = 531.
                int key = ((int)species << 8) | ((int)lod << 4) | (variant & 0xF);
                if (Cache.TryGetValue(key, out var hit)) return hit;

                var mesh = VisualFactory.TreeMesh(species, lod, variant, out string model);
                // Null is not cached, so the next call for that key asks VisualFactory again.
                if (mesh == null) return null;

                UvScratch.Clear(); Uv1Scratch.Clear();
                // Reads into shared scratch lists, which are then copied with ToArray, so cached
                // arrays never alias them.
                mesh.GetUVs(0, UvScratch); mesh.GetUVs(1, Uv1Scratch);
                // A bought model brings its own materials; procedural meshes use the generic ones.
                var foliage = model != null ? VisualFactory.TreeLeafMat(model, lod) : null;
                var barkMat = model != null ? VisualFactory.TreeBarkMat(model) : null;

                // Submesh 0 is bark and submesh 1, if present, is foliage.
                var src = new TreeSource
                {
                    Pos = mesh.vertices, Nrm = mesh.normals, Col = mesh.colors,
                    Uv = UvScratch.ToArray(), Uv1 = Uv1Scratch.ToArray(),
                    Bark = mesh.GetTriangles(0),
                    Leaf = mesh.subMeshCount > 1 ? mesh.GetTriangles(1) : System.Array.Empty<int>(),
                    Foliage = foliage != null ? foliage : genericFoliage, BarkMat = barkMat != null ? barkMat : genericBark,
                    Bought = model != null,
                };
                // Missing streams become neutral so the chunk format never branches.
                if (src.Col == null || src.Col.Length != src.Pos.Length)
                {
                    // White vertex colours leave Build's tint multiply as the only colouring.
                    src.Col = new Color[src.Pos.Length];
                    for (int i = 0; i < src.Col.Length; i++) src.Col[i] = Color.white;
                }
                if (src.Uv.Length != src.Pos.Length)
                {
                    src.Uv = new Vector4[src.Pos.Length];
                    // The default UV0 gives Build a v of 0.5 for every vertex.
                    for (int i = 0; i < src.Uv.Length; i++) src.Uv[i] = new Vector4(0f, 0.5f, 0f, 1f);
                }
                if (src.Uv1.Length != src.Pos.Length) src.Uv1 = new Vector2[src.Pos.Length];
                // Cached only after every stream matches the vertex count, so Build can index all
                // arrays with the same v.
                Cache[key] = src;
                return src;
            }
        }
    }
}
