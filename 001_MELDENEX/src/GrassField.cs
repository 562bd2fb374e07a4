/*
 * Each frame Update passes the main camera's position to Stream. Stream first evicts chunks that
 * are beyond the evict radius or whose distance tier has changed. It then keeps choosing the
 * nearest unbuilt chunk in range and building it until the time budget runs out. Build walks a
 * jittered lattice, asks ScatterField whether grass grows at each point, and has EmitTuft append
 * blades to reusable list buffers; Commit then turns those buffers into a mesh on a child object.
 * The buffers are cleared at the start of each Build, so builds must not overlap. Recount
 * refreshes the totals after any eviction or build.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    /// <summary>
    /// Visual-only grass: never created on a headless build.
    ///
    /// The ground around the camera is cut into 10 m chunks; each chunk bakes its clumps into
    /// one mesh, thinning out with its distance ring. Clumps follow the same ScatterField
    /// weights the ground is sampled from. Chunks build nearest-first within a per-frame time
    /// budget and are destroyed when they leave range or change ring.
    /// </summary>
    public class GrassField : MonoBehaviour
    {
        // ---- streaming rings: nested radii, coarser downrange ----------------------------
        private static readonly float[] TierRadius = { 24f, 46f, 72f, 100f };
        // clump keep-fraction per tier -> density falls with range
        private static readonly float[] TierFraction = { 1.0f, 0.55f, 0.24f, 0.10f };
        /// <summary>
        /// Example: a tier-0 chunk at distance 27 stays tier 0 because 27 &lt; 24 + 6, but a new
        /// chunk built at that distance gets tier 1.
        /// </summary>
        private const float TierHysteresis = 6f; // a chunk keeps its tier this far past the ring radius
        /// <summary>
        /// Used only as the starting capacity of the reusable build buffers; a chunk with more
        /// vertices simply grows the lists.
        /// </summary>
        private const int VertBudget = 110000;
        /// <summary>
        /// Feeds every ScatterField roll and GroundMesh.SurfaceY call, so the same seed and chunk
        /// always rebuild the same clumps.
        /// </summary>
        private int _seed;
        private Material _mat;

        /// <summary>
        /// Center is the chunk's XZ middle at y 0, used for eviction distance; the counts are
        /// captured at build time so Recount can sum them without touching meshes.
        /// </summary>
        private class Chunk
        {
            public GameObject Root;
            public Mesh Mesh;
            public Vector3 Center;
            public int Tier;
            public int Tufts;
            public int Tris;
            public int Verts;
        }

        private readonly Dictionary<long, Chunk> _chunks = new();
        /// <summary>
        /// Keys to evict are collected first and removed after the loop, because removing from
        /// _chunks while enumerating it would throw.
        /// </summary>
        private readonly List<long> _drop = new();
        /// <summary>
        /// Shared vertex and index buffers for the chunk being built; Build clears them, EmitTuft
        /// fills them, Commit copies them into the mesh.
        /// </summary>
        private readonly List<Vector3> _pos = new(VertBudget);
        private readonly List<Vector3> _nrm = new(VertBudget);
        private readonly List<Color> _col = new(VertBudget);
        private readonly List<Vector4> _uv = new(VertBudget);
        private readonly List<int> _tri = new(VertBudget);

        /// <summary>
        /// Set in Awake; OnDestroy clears it only when it still points at this object, so a newer
        /// field is not unregistered.
        /// </summary>
        public static GrassField Instance { get; private set; }
        public int ChunkCount => _chunks.Count;
        public int TuftCount { get; private set; }
        public int TriangleCount { get; private set; }
        public int VertexCount { get; private set; }
        public double BuildMs { get; private set; }
        public double WorstBuildMs { get; private set; }
        public int Builds { get; private set; }

        // ---- blade shape: baked in world UP ------------------------------------------------
        private static readonly float[] BladeT = { 0f, 0.4f, 0.74f, 1f };   // stations up the blade
        /// <summary>
        /// An apex width of 0 is why the last station emits one vertex instead of a left/right
        /// pair.
        /// </summary>
        private static readonly float[] BladeW = { 1f, 0.82f, 0.5f, 0f };   // width per station, apex 0
        /// <summary>
        /// Salt for the per-lattice-point rank roll that Build compares against the ring's keep
        /// fraction.
        /// </summary>
        private const uint SaltRank = 6596048u;

        // ---- lifecycle ---------------------------------------------------------------------
        private void Awake()
        {
            Instance = this;
            Shader.SetGlobalVector("_ZGGrassFade", new Vector4(GameConfig.GrassFadeStart, GameConfig.GrassBuildRadius, 0f, 0f));
            Shader.SetGlobalVector("_ZGWind", new Vector4(0.82f, 0.57f, 0f, 1f));
            Shader.SetGlobalFloat("_ZGWindPhase", 0f);
            // The previous-frame wind values start equal to the current ones.
            Shader.SetGlobalVector("_ZGWindPrev", new Vector4(0.82f, 0.57f, 0f, 1f));
            Shader.SetGlobalFloat("_ZGWindPhasePrev", 0f);
        }

        private void OnDestroy()
        {
            foreach (Chunk c in _chunks.Values) Release(c);
            _chunks.Clear();
            if (Instance == this) Instance = null;
        }

        public static GrassField Create(Transform parent, int seed)
        {
            // Returns null on a headless build or when no grass material exists, so callers must
            // handle a null field.
            if (Net.Headless) return null;
            Material mat = VisualFactory.GrassMat();
            if (mat == null) return null;
            var go = new GameObject("GrassField");
            go.transform.SetParent(parent, false);
            GrassField field = go.AddComponent<GrassField>();
            field._seed = seed;
            field._mat = mat;
            return field;
        }

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Stream(cam.transform.position, GameConfig.GrassStreamBudgetMs);
        }

        /// <summary>Builds everything in range around a position at once (no time budget).</summary>
        public void Warm(Vector3 position)
        {
            // With an unlimited budget a single Stream call builds every missing chunk in range,
            // so the second pass normally returns 0; 64 is only an upper bound on passes.
            for (int pass = 0; pass < 64; pass++)
                if (Stream(position, float.MaxValue) == 0) return;
        }

        public int Pump(Vector3 position, float budgetMs) => Stream(position, budgetMs);

        // ---- streaming ---------------------------------------------------------------------
        private int Stream(Vector3 position, float budgetMs)
        {
            float size = GameConfig.GrassChunkSize;
            // Index range of every chunk that could touch the build circle. For example, with 10 m
            // chunks, x = -3 and a radius of 100, minX = floor(-10.3) = -11.
            int minX = Mathf.FloorToInt((position.x - GameConfig.GrassBuildRadius) / size);
            int maxX = Mathf.FloorToInt((position.x + GameConfig.GrassBuildRadius) / size);
            int minZ = Mathf.FloorToInt((position.z - GameConfig.GrassBuildRadius) / size);
            int maxZ = Mathf.FloorToInt((position.z + GameConfig.GrassBuildRadius) / size);
            // The half-width of the square inside which chunk centres may lie; it is checked per
            // axis, not as a circle.
            float extent = GameConfig.PlayableRadius + size;       // chunk centres beyond this are never built
            float buildSq = GameConfig.GrassBuildRadius * GameConfig.GrassBuildRadius;
            float keepSq = GameConfig.GrassEvictRadius * GameConfig.GrassEvictRadius;

            // evict chunks out of range or in the wrong ring
            _drop.Clear();
            foreach (KeyValuePair<long, Chunk> kv in _chunks)
            {
                Chunk c = kv.Value;
                float dx = c.Center.x - position.x;
                float dz = c.Center.z - position.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // The distance is compared squared against the evict radius, then reused unsquared
                // to test whether the chunk's tier has changed.
                if (dist * dist > keepSq) _drop.Add(kv.Key);
                else if (TierFor(dist, c.Tier) != c.Tier) _drop.Add(kv.Key);
            }
            foreach (long key in _drop)
            {
                Release(_chunks[key]);
                _chunks.Remove(key);
            }

            // build the nearest missing chunk until the budget runs out (at least one per call)
            int built = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // The built == 0 test guarantees one build per call even with a zero or already spent
            // budget, as long as a missing chunk exists.
            while (built == 0 || sw.Elapsed.TotalMilliseconds < budgetMs)
            {
                float best = float.MaxValue;
                long bestKey = 0;
                int bestX = 0, bestZ = 0;
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        float wx = (x + 0.5f) * size;
                        float wz = (z + 0.5f) * size;
                        if (Mathf.Abs(wx) > extent || Mathf.Abs(wz) > extent) continue;
                        float dx = wx - position.x;
                        float dz = wz - position.z;
                        float d2 = dx * dx + dz * dz;
                        // The strict >= keeps the first candidate found on ties, so equally near
                        // chunks build in scan order (lower z first, then lower x).
                        if (d2 > buildSq || d2 >= best) continue;
                        long key = Key(x, z);
                        if (_chunks.ContainsKey(key)) continue;
                        best = d2;
                        bestKey = key;
                        bestX = x;
                        bestZ = z;
                    }
                // best is never lowered when no missing chunk lies in range, which ends the loop.
                if (best == float.MaxValue) break;
                // A current tier of -1 matches no ring, so a new chunk gets its tier without
                // hysteresis.
                _chunks[bestKey] = Build(bestX, bestZ, TierFor(Mathf.Sqrt(best), -1));
                built++;
            }
            if (_drop.Count > 0 || built > 0) Recount();
            return built;
        }

        /// <summary>
        /// Returns the first ring whose radius exceeds dist; only the chunk's current ring is
        /// widened by the hysteresis. Example: dist 50 fails 24 and 46 and passes 72, giving tier
        /// 2. Anything at 100 or more falls back to the last tier.
        /// </summary>
        private static int TierFor(float dist, int current)
        {
            for (int i = 0; i < TierRadius.Length; i++)
            {
                float radius = TierRadius[i];
                if (current == i) radius += TierHysteresis;
                if (dist < radius) return i;
            }
            return TierRadius.Length - 1;
        }

        /// <summary>
        /// The cast to uint zero-extends cz into the low 32 bits, and the shift leaves those bits
        /// empty, so the XOR acts as an OR: cx sits in the high half and cz in the low half.
        /// </summary>
        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        private void Release(Chunk c)
        {
            // The Mesh is null for a chunk that emitted no triangles, so each object is checked on
            // its own.
            if (c == null) return;
            if (c.Mesh != null) Destroy(c.Mesh);
            if (c.Root != null) Destroy(c.Root);
        }

        private void Recount()
        {
            TuftCount = TriangleCount = VertexCount = 0;
            foreach (Chunk c in _chunks.Values)
            {
                TuftCount += c.Tufts;
                TriangleCount += c.Tris;
                VertexCount += c.Verts;
            }
        }

        /// <summary>
        /// Adds one clump at a lattice point. It emits n blades of 7 vertices and 5 triangles each.
        /// Every random value comes from ScatterField.Roll on seed, gx, gz and a salt, so a rebuilt
        /// chunk reproduces the same clump exactly.
        /// </summary>
        private void EmitTuft(int gx, int gz, Vector3 root, ScatterField.Sample s, float vigour, VisualFactory.GrassProfile look)
        {
            float heightU = ScatterField.Roll(_seed, gx, gz, 412251); // height u: vigour
            float sizeU = ScatterField.Roll(_seed, gx, gz, 412248); // clump size u
            float spreadU = ScatterField.Roll(_seed, gx, gz, 412249); // radial spread u
            float windU = ScatterField.Roll(_seed, gx, gz, 412250); // per-PATCH wind u
            // vigour drives height; the 0.42 floor keeps weak clumps short but present
            float h = Mathf.Lerp(look.MinHeight, look.MaxHeight, Mathf.Pow(vigour, 0.75f)
                * (0.42f + 0.70f * heightU));
            // Example: vigour 0.5 and sizeU 0.5 give 4 + round(1.75 + 1.1) = 7 blades before the
            // shore bonus; the clamp keeps the count within 4–9.
            int n = Mathf.Clamp(4 + Mathf.RoundToInt(vigour * 3.5f + sizeU * 2.2f), 4, 9);
            float rad = look.ClumpRadius * (0.55f + 0.85f * spreadU);
            // shore land grows taller clumps with more blades, packed tighter;
            // inland (shore 0) is unchanged
            float sh = s.Shore;
            // At full shore (sh = 1) the height is ×2.1, three blades are added (still capped at
            // 9) and the radius is ×0.65.
            h *= 1f + 1.1f * sh;
            n = Mathf.Min(9, n + Mathf.RoundToInt(sh * 3f));
            rad *= 1f - 0.35f * sh;
            Color tint = Color.Lerp(look.DryTint, look.DampTint, s.Damp);
            for (int k = 0; k < n; k++)
            {
                // Each blade draws five salts from a to a + 4, so k steps the base by 5 and blades
                // do not share rolls at the same offset.
                uint a = (uint)(412255 + k * 5);
                // Blade k starts at k/n of a turn, plus a random offset of up to 0.55 of a full
                // turn.
                float ang = (k / (float)n + ScatterField.Roll(_seed, gx, gz, a) * 0.55f) * Mathf.PI * 2f;
                float blH = h * (0.55f + 0.6f * ScatterField.Roll(_seed, gx, gz, a + 1));
                // per-blade lean; shore blades stand more upright
                float bend = (look.MinBend + (look.MaxBend - look.MinBend) * ScatterField.Roll(_seed, gx, gz, a + 2)) * (1f - 0.75f * sh);
                float w = look.BladeWidth * (0.7f + 0.7f * ScatterField.Roll(_seed, gx, gz, a + 3));
                Vector3 T = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));                    // lean (clump frame)
                Vector3 B = new Vector3(T.z, 0f, -T.x);                                         // roots' row axis
                Vector3 baseP = root + T * (rad * ScatterField.Roll(_seed, gx, gz, a + 4) * 0.9f);

                float cv = ScatterField.Roll(_seed, gx, gz, a + 1) * 0.3f - 0.15f;              // living tint
                // cv lies in -0.15..0.15. A positive cv raises red the most and green slightly,
                // and lowers blue.
                Color col = new Color(tint.r * (1f + cv * 0.9f), tint.g * (1f + cv * 0.25f), tint.b * (1f - cv * 0.7f), 1f);

                int q0 = _pos.Count;
                for (int si = 0; si < BladeT.Length; si++)                                       // 4 stations
                {
                    float t = BladeT[si];
                    // quadratic lean in the clump frame; the normal is taken from its slope
                    Vector3 p = baseP + Vector3.up * (blH * t * (1f - 0.42f * bend * t))
                                + T * (blH * bend * t * t);
                    // This is the derivative of p with respect to t, i.e. the blade's tangent;
                    // crossing it with B gives the face normal stored at that station.
                    Vector3 nv = (Vector3.up * (blH * (1f - 0.84f * bend * t))
                                + T * (2f * blH * bend * t)).normalized;
                    Vector3 side = Vector3.Cross(nv, B).normalized;
                    float half = (w * BladeW[si]) * 0.5f;
                    Vector4 uv = new Vector4(windU, t, root.y, vigour); // .x = patch wind u, .z = clump root height, .w = clump vigour
                    // Vertex order per blade: left/right pairs for stations 0–2 at q0..q0+5, then
                    // the apex at q0+6.
                    if (si == BladeT.Length - 1)
                    {
                        _pos.Add(p); _nrm.Add(side); _col.Add(col); _uv.Add(uv); // apex: breadth 0
                    }
                    else
                    {
                        _pos.Add(p - B * half); _nrm.Add(side); _col.Add(col); _uv.Add(uv);
                        _pos.Add(p + B * half); _nrm.Add(side); _col.Add(col); _uv.Add(uv);
                    }
                }
                // two quads up the blade, then the tip triangle
                for (int f = 0; f < 2; f++)
                {
                    // Quad f joins station f's pair (v0, v0+1) to station f+1's pair (v0+2, v0+3)
                    // as two triangles with the same winding.
                    int v0 = q0 + f * 2;
                    _tri.Add(v0); _tri.Add(v0 + 2); _tri.Add(v0 + 1);
                    _tri.Add(v0 + 1); _tri.Add(v0 + 2); _tri.Add(v0 + 3);
                }
                // The last pair (q0+4, q0+5) and the apex q0+6 close the blade with one triangle.
                int t0 = q0 + 4; _tri.Add(t0); _tri.Add(t0 + 2); _tri.Add(t0 + 1);
            }
        }

        // ---- build / upload ------------------------------------------------------------------
        private Chunk Build(int cx, int cz, int tier)
        {
            Stopwatch sw = Stopwatch.StartNew();
            float size = GameConfig.GrassChunkSize;
            Vector3 o = new Vector3(cx * size, 0f, cz * size);   // world origin of the chunk
            float frac = TierFraction[tier];
            // With a 10 m chunk: 1/√8 ≈ 0.354, n = round(28.28) = 28, step = 10/28 ≈ 0.357, which
            // gives 784 lattice points per chunk and fits exactly across its width.
            float step = 1f / Mathf.Sqrt(8f);                     // lattice pitch, snapped to fit the chunk
            int n = Mathf.RoundToInt(size / step);
            step = size / n;
            // Lattice indices are global, so a point keeps the same rolls whichever chunk holds
            // it, and the lattice runs on across chunk borders.
            int gx0 = cx * n, gz0 = cz * n;
            _pos.Clear(); _nrm.Clear(); _col.Clear(); _uv.Clear(); _tri.Clear();
            VisualFactory.GrassProfile look = VisualFactory.GrassLook();
            int tufts = 0;
            for (int iz = 0; iz < n; iz++)
                for (int ix = 0; ix < n; ix++)
                {
                    int gx = gx0 + ix, gz = gz0 + iz;
                    float rank = ScatterField.Roll(_seed, gx, gz, SaltRank);
                    // The later keep test is rank < frac·(0.7 + 0.6·vigour), and with vigour in
                    // 0..1 that limit is at most frac·1.3. Any point rejected here would fail
                    // anyway, and skipping it avoids the ScatterField.At call.
                    if (rank >= frac * 1.3f) continue;   // cheap hash earns the probes
                    // The jitter keeps each point within the middle 70 % of its lattice cell.
                    float px = o.x + (ix + 0.15f + 0.7f * ScatterField.Roll(_seed, gx, gz, 412246u)) * step;
                    float pz = o.z + (iz + 0.15f + 0.7f * ScatterField.Roll(_seed, gx, gz, 412247u)) * step;
                    var s = ScatterField.At(_seed, px, pz, ScatterField.GridView.Live);
                    // Where the seam weight beats the grass weight, the point counts as track: it
                    // still grows grass, but with its vigour scaled by 0.55.
                    bool track = s.Seam * 0.9f > s.Grass;
                    float g = Mathf.Max(s.Grass, s.Seam * 0.9f);
                    if (g <= 0.02f) continue;
                    float vigour = Mathf.Clamp01(s.Vigour * (track ? 0.55f : 1f));
                    // Example: at frac 0.55 and vigour 1, a point survives only if rank < 0.715;
                    // at vigour 0, only if rank < 0.385.
                    if (rank >= frac * (0.7f + 0.6f * vigour)) continue;        // ring keep-rate
                    if (ScatterField.Roll(_seed, gx, gz, ScatterField.SaltGrassPick) > g) continue;
                    float y = GroundMesh.SurfaceY(_seed, px, pz);
                    // The root is relative to the chunk origin in x and z; y is the surface height
                    // itself, since the origin sits at y 0.
                    EmitTuft(gx, gz, new Vector3(px - o.x, y, pz - o.z), s, vigour, look);
                    tufts++;
                }
            var go = new GameObject($"GrassChunk_{cx}_{cz}_L{tier}");
            go.transform.SetParent(transform, false);
            // position = chunk origin; the mesh is in local space
            go.transform.localPosition = o;
            var c = new Chunk { Root = go, Center = new Vector3((cx + 0.5f) * size, 0f, (cz + 0.5f) * size), Tier = tier, Tufts = tufts, Verts = _pos.Count, Tris = _tri.Count / 3 };
            // Commit returns null when nothing was emitted. The chunk is still stored, so that
            // empty chunk is not searched for again.
            c.Mesh = Commit(go.transform, tier);
            double ms = sw.Elapsed.TotalMilliseconds;
            BuildMs += ms; if (ms > WorstBuildMs) WorstBuildMs = ms; Builds++;
            // Builds slower than 15 ms are logged with their size and build number.
            if (ms > 15) UnityEngine.Debug.Log($"[GrassField] slow chunk {cx},{cz} L{tier}: {ms:0.0} ms, {tufts} tufts "
                + $"/ {c.Verts} verts (build #{Builds})");
            return c;
        }

        private Mesh Commit(Transform parent, int tier)
        {
            if (_tri.Count == 0) return null;
            Mesh m = new Mesh { name = "ZG_GrassChunk" };
            // a chunk can exceed 65k vertices: 32-bit indices
            m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(_pos); m.SetNormals(_nrm); m.SetColors(_col); m.SetUVs(0, _uv);
            m.SetIndices(_tri, MeshTopology.Triangles, 0, false);
            // bounds pad the chunk edge and cover the blade height
            float size = GameConfig.GrassChunkSize;
            // Bounds are in the chunk's local space: 1 m of padding past each edge, and y from
            // -1.4 to 2.6.
            m.bounds = new Bounds(new Vector3(size * 0.5f, 0.6f, size * 0.5f),
                                  new Vector3(size + 2f, 4f, size + 2f));
            // After upload the mesh can no longer be edited, so a chunk that needs a new tier is
            // destroyed and rebuilt, not patched.
            m.UploadMeshData(markNoLongerReadable: true);    // never read back -> free the CPU copy
            var go = new GameObject("Mesh");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // near tiers emit per-object motion vectors, far tiers camera motion only
            mr.motionVectorGenerationMode = tier <= 1 ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
            return m;
        }

        public string StatsLine() =>
            $"chunks {ChunkCount} | tufts {TuftCount} | tris {TriangleCount} | verts {VertexCount} | "
            + $"{Builds} builds, {BuildMs / Mathf.Max(1, Builds):0.0} ms avg, {WorstBuildMs:0.0} ms worst (= the streaming hitch)";

        /// <summary>Debug surface — visibility of the GRASS field only.</summary>
        public void SetVisible(bool on)
        {
            foreach (Chunk c in _chunks.Values)
            {
                if (c.Root == null) continue;
                // Only chunks that exist now are affected; chunks built later start with their
                // renderers enabled.
                foreach (var r in c.Root.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = on;
            }
        }
    }
}
