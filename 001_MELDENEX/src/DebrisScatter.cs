using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Wreckage on the ground, laid out from the world seed and ScatterField
    /// and streamed in 20 m chunks around the camera.
    /// </summary>
    ///
    /// <remarks>
    /// Each piece is addressed by (seed, gx, gz) and nothing else, so nothing
    /// is stored but the chunk meshes. Chunks inside a 120 m disc are built
    /// nearest-first under a per-frame time budget and dropped past 155 m.
    /// </remarks>
    public class DebrisScatter : MonoBehaviour
    {
        private const int MatCount = 8;
        private const uint SaltJitter = 14594720u;
        private const float ChunkSide = GameConfig.DebrisChunkSize;

        private static readonly int[,] Faces =
        {
            { 1, 3, 7, 5 },
            { 0, 4, 6, 2 },
            { 2, 6, 7, 3 },
            { 0, 1, 5, 4 },
            { 4, 5, 7, 6 },
            { 0, 2, 3, 1 },
        };

        private readonly Dictionary<long, Chunk> _chunks = new Dictionary<long, Chunk>();
        private readonly List<long> _drop = new List<long>();
        private readonly List<Vector3> _pos = new List<Vector3>(8192);
        private readonly List<Vector3> _nrm = new List<Vector3>(8192);
        private readonly List<int>[] _idx = NewIndexBuckets();
        private readonly Vector3[] _corner = new Vector3[8];

        private int _seed;

        public static DebrisScatter Instance { get; private set; }

        public int ChunkCount => this._chunks.Count;

        public int PieceCount { get; private set; }

        public int TriangleCount { get; private set; }

        public double BuildMs { get; private set; }

        public double WorstBuildMs { get; private set; }

        public int Builds { get; private set; }

        public static DebrisScatter Create(Transform parent, int seed)
        {
            // No debris is built without rendering, so callers must handle a null scatter.
            if (Net.Headless)
            {
                return null;
            }

            // A null here means the debris materials are not available, and the scatter is not
            // created at all.
            if (VisualFactory.DebrisMat(CellMaterial.Stone) == null)
            {
                return null;
            }

            GameObject go = new GameObject("DebrisScatter");
            go.transform.SetParent(parent, false);
            DebrisScatter scatter = go.AddComponent<DebrisScatter>();
            scatter._seed = seed;
            return scatter;
        }

        /// <summary>
        /// The last created scatter becomes Instance; OnDestroy only clears Instance if it still
        /// points at this one.
        /// </summary>
        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            foreach (Chunk chunk in this._chunks.Values)
            {
                this.Release(chunk);
            }

            this._chunks.Clear();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            this.Stream(cam.transform.position, GameConfig.DebrisStreamBudgetMs);
        }

        /// <summary>Loads every chunk around <paramref name="position"/> without a time budget.</summary>
        public void Warm(Vector3 position)
        {
            // Each call builds everything in reach at once; the cap of 64 calls stops the loop
            // even if a call keeps reporting new builds.
            for (int i = 0; i < 64; i++)
            {
                if (this.Stream(position, float.MaxValue) == 0)
                {
                    return;
                }
            }
        }

        public int Pump(Vector3 position, float budgetMs) => this.Stream(position, budgetMs);

        /// <summary>How much debris is loaded right now.</summary>
        public string StatsLine() =>
            $"chunks {this.ChunkCount} | pieces {this.PieceCount} | tris {this.TriangleCount} | " +
            $"{this.Builds} builds, {this.BuildMs / Mathf.Max(1, this.Builds):0.0} ms avg, {this.WorstBuildMs:0.0} ms worst";

        /// <summary>
        /// Show or hide every chunk's renderer without touching its contents.
        /// </summary>
        public void SetVisible(bool on)
        {
            foreach (Chunk chunk in this._chunks.Values)
            {
                if (chunk.Root == null)
                {
                    continue;
                }

                foreach (MeshRenderer mr in chunk.Root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.enabled = on;
                }
            }
        }

        /// <summary>Prune out-of-disc chunks, then spend <paramref name="budgetMs"/> filling what's in.</summary>
        private int Stream(Vector3 position, float budgetMs)
        {
            // Chunks load inside the keep disc and unload only past the wider
            // drop disc, so a chunk never flickers in and out as the player turns.
            const float reach = GameConfig.DebrisBuildRadius;
            // The window spans the whole 120 m keep disc in chunk coordinates; at x = 5,
            // (5-120)/20 floors to -6 and (5+120)/20 floors to 6, so 13 columns are scanned.
            int min_x = Mathf.FloorToInt((position.x - reach) / ChunkSide);
            int max_x = Mathf.FloorToInt((position.x + reach) / ChunkSide);
            int min_z = Mathf.FloorToInt((position.z - reach) / ChunkSide);
            int max_z = Mathf.FloorToInt((position.z + reach) / ChunkSide);
            // Chunk centres beyond 205 m from the origin on either axis are skipped, which caps
            // the debris field to a square around the world origin whatever the camera does.
            float fieldEdge = GameConfig.PlayableRadius + ChunkSide;
            float keep_r2 = reach * reach;
            // The drop radius is wider than the keep radius, so a chunk built at up to 120 m stays
            // loaded until it passes 155 m and is not rebuilt every time the camera moves back and
            // forth.
            float drop_r2 = GameConfig.DebrisEvictRadius * GameConfig.DebrisEvictRadius;

            // 1. Unload what's fallen out of reach; this is not budgeted.
            this._drop.Clear();
            foreach (KeyValuePair<long, Chunk> kv in this._chunks)
            {
                Chunk c = kv.Value;
                float dx = c.Center.x - position.x;
                float dz = c.Center.z - position.z;
                if ((dx * dx) + (dz * dz) > drop_r2)
                {
                    this._drop.Add(kv.Key);
                }
            }

            foreach (long key in this._drop)
            {
                this.Release(this._chunks[key]);
                this._chunks.Remove(key);
            }

            // 2. Build the nearest missing one(s) until the budget is spent.
            //    Always build at least one, or a slower machine would never
            //    finish the chunk it's standing on.
            int built = 0;
            Stopwatch budgetClock = Stopwatch.StartNew();
            // With a budget of float.MaxValue this loop runs until the disc is full; with a finite
            // budget at least one chunk is built before the clock is checked.
            while (built == 0 || budgetClock.Elapsed.TotalMilliseconds < budgetMs)
            {
                float best = float.MaxValue;
                long key = 0;
                int cx = 0, cz = 0;
                for (int z = min_z; z <= max_z; z++)
                {
                    for (int x = min_x; x <= max_x; x++)
                    {
                        // Chunk centres more than 205 m off the origin on
                        // either axis are never built.
                        float cx_cell = (x + 0.5f) * ChunkSide;
                        float cz_cell = (z + 0.5f) * ChunkSide;
                        if (Mathf.Abs(cx_cell) > fieldEdge || Mathf.Abs(cz_cell) > fieldEdge)
                        {
                            continue;
                        }

                        float dx = cx_cell - position.x;
                        float dz = cz_cell - position.z;
                        float d2 = (dx * dx) + (dz * dz);
                        // Only the nearest missing chunk is picked on each pass, so a full scan of
                        // the window repeats for every chunk built. Each frame therefore fills the
                        // ground nearest the camera first.
                        if (d2 > keep_r2 || d2 >= best)
                        {
                            continue;
                        }

                        // Packs x into the high 32 bits and z, as unsigned, into the low 32, so
                        // negative z does not sign-extend over x and every (x, z) pair gets its
                        // own key.
                        long k = ((long)x << 32) ^ (uint)z;
                        if (this._chunks.ContainsKey(k))
                        {
                            continue;
                        }

                        best = d2;
                        key = k;
                        cx = x;
                        cz = z;
                    }
                }

                // best only stays at float.MaxValue when no chunk inside the disc is missing, so
                // this is the normal way out once everything nearby is loaded.
                if (best == float.MaxValue)
                {
                    break;   // the whole disc around here is loaded
                }

                this._chunks[key] = this.Build(cx, cz);
                built++;
            }

            // The totals are only recomputed when something was added or removed, so a frame with
            // nothing to do costs a single scan.
            if ((this._drop.Count > 0) || (built > 0))
            {
                this.Recount();
            }

            return built;
        }

        /// <summary>Destroys both objects the chunk owns — the mesh's storage leaks otherwise.</summary>
        private void Release(Chunk c)
        {
            if (c == null)
            {
                return;
            }

            if (c.Mesh != null)
            {
                Destroy(c.Mesh);
            }

            if (c.Root != null)
            {
                Destroy(c.Root);
            }
        }

        private void Recount()
        {
            this.PieceCount = 0;
            this.TriangleCount = 0;
            foreach (Chunk c in this._chunks.Values)
            {
                this.PieceCount += c.Pieces;
                this.TriangleCount += c.Tris;
            }
        }

        private static List<int>[] NewIndexBuckets()
        {
            List<int>[] b = new List<int>[MatCount];
            for (int i = 0; i < MatCount; i++)
            {
                b[i] = new List<int>(2048);
            }

            return b;
        }

        /// <summary>
        /// Every piece in one chunk, as one mesh per material.
        ///
        /// Positions are local to the chunk root, so the float range inside
        /// the mesh is bounded by the chunk size no matter where in the world
        /// it sits. The roll salts are still addressed in world cells.
        /// </summary>
        private Chunk Build(int cx, int cz)
        {
            Stopwatch buildClock = Stopwatch.StartNew();

            float origin_x = cx * ChunkSide;
            float origin_z = cz * ChunkSide;
            Vector3 root = new Vector3(origin_x, 0f, origin_z);

            // Cell size starts near 0.674 m, then subdiv is rounded (20 / 0.674 is about 29.7,
            // giving 30) and cellSize is recomputed as 20 / 30, about 0.667 m, so a whole number of
            // cells fits each chunk exactly.
            float cellSize = 1f / Mathf.Sqrt(GameConfig.DebrisPeakDensity);
            int subdiv = Mathf.RoundToInt(ChunkSide / cellSize);
            cellSize = ChunkSide / subdiv;
            // Global cell indices make the (gx, gz) used for rolls the same no matter which chunk
            // builds the cell, so neighbouring chunks line up seamlessly.
            int abs_ox = cx * subdiv;
            int abs_oz = cz * subdiv;

            this._pos.Clear();
            this._nrm.Clear();
            for (int i = 0; i < MatCount; i++)
            {
                this._idx[i].Clear();
            }

            int pieces = 0;
            for (int sz = 0; sz < subdiv; sz++)
            {
                for (int sx = 0; sx < subdiv; sx++)
                {
                    int gx = abs_ox + sx;
                    int gz = abs_oz + sz;

                    // The jitter keeps each piece between 12% and 88% of its cell, so pieces never
                    // share a cell edge.
                    float x = root.x + ((sx + 0.12f + (0.76f * ScatterField.Roll(this._seed, gx, gz, SaltJitter))) * cellSize);
                    float z = root.z + ((sz + 0.12f + (0.76f * ScatterField.Roll(this._seed, gx, gz, SaltJitter + 1U))) * cellSize);
                    ScatterField.Sample s = ScatterField.At(this._seed, x, z, ScatterField.GridView.Live);
                    // Very thin debris density is skipped outright before the roll, so near-zero
                    // areas stay empty.
                    if (s.Debris <= 0.03f)
                    {
                        continue;
                    }

                    // Keeps a cell with probability equal to its debris density, e.g. 0.4 keeps
                    // about four cells in ten.
                    if (ScatterField.Roll(this._seed, gx, gz, 14594581u) > s.Debris)
                    {
                        continue;
                    }

                    float y = GroundMesh.SurfaceY(this._seed, x, z);
                    // Horizontal position is made chunk-local here; height stays absolute because
                    // the chunk root sits at y = 0.
                    Vector3 at = new Vector3(x - origin_x, y, z - origin_z);
                    if (s.OnRubble)
                    {
                        pieces += this.EmitPile(gx, gz, at, s);
                    }
                    else
                    {
                        pieces += this.EmitPiece(gx, gz, at, s, 0);
                    }
                }
            }

            GameObject go = new GameObject(string.Format("DebrisChunk_{0}_{1}", cx, cz));
            go.transform.SetParent(this.transform, false);
            go.transform.localPosition = root;

            Chunk chunk = new Chunk
            {
                Root = go,
                Center = new Vector3((cx + 0.5f) * ChunkSide, 0f, (cz + 0.5f) * ChunkSide),
                Pieces = pieces,
            };
            // Commit reads the shared buffers filled above, so it must run before the next Build
            // clears them. Mesh is null for a chunk with no pieces.
            chunk.Mesh = this.Commit(go.transform, out int tris);
            chunk.Tris = tris;

            double ms = buildClock.Elapsed.TotalMilliseconds;
            this.BuildMs += ms;
            if (ms > this.WorstBuildMs)
            {
                this.WorstBuildMs = ms;
            }

            this.Builds++;

            return chunk;
        }

        /// <summary>Everything accumulated so far as one mesh, one submesh per material.</summary>
        private Mesh Commit(Transform parent, out int tris)
        {
            tris = 0;
            int used = 0;
            for (int i = 0; i < MatCount; i++)
            {
                if (this._idx[i].Count > 0)
                {
                    used++;
                }
            }

            // An empty chunk gets no mesh or renderer object; its root is still kept so it counts
            // as loaded and is not rebuilt.
            if (used == 0)
            {
                return null;
            }

            Mesh mesh = new Mesh { name = "ZG_DebrisChunk" };
            // Dense rubble can pass the 16-bit index range.
            if (this._pos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(this._pos);
            mesh.SetNormals(this._nrm);
            mesh.subMeshCount = used;

            // Submeshes and materials must agree in count and in order.
            Material[] mats = new Material[used];
            int sub = 0;
            for (int i = 0; i < MatCount; i++)
            {
                if (this._idx[i].Count == 0)
                {
                    continue;
                }

                mesh.SetIndices(this._idx[i], MeshTopology.Triangles, sub, false);
                // The material index is the CellMaterial value, so only the first MatCount
                // material values can have debris.
                mats[sub] = VisualFactory.DebrisMat((CellMaterial)i);
                tris += this._idx[i].Count / 3;
                sub++;
            }

            // Bounds are local to this chunk, padded for pieces that sit a
            // little past its edge, so the renderer's frustum test is right.
            float pad = ChunkSide + 3f;
            mesh.bounds = new Bounds(
                new Vector3(ChunkSide * 0.5f, 0.5f, ChunkSide * 0.5f),
                new Vector3(pad, 4f, pad));
            // Passing true discards the CPU copy of the mesh after upload, so this mesh cannot be
            // read or edited afterwards.
            mesh.UploadMeshData(true);

            GameObject go = new GameObject("Mesh");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;

            return mesh;
        }

        /// <summary>
        /// A small heap of three to six pieces scattered around one point on rubble.
        /// </summary>
        private int EmitPile(int gx, int gz, Vector3 at, ScatterField.Sample s)
        {
            // Rounds a roll in [0, 3] and adds 3, giving 3 to 6 pieces.
            int pieces = 3 + Mathf.RoundToInt(ScatterField.Roll(this._seed, gx, gz, 14594622u) * 3f);
            for (int j = 0; j < pieces; j++)
            {
                // Each heap piece uses three salts of its own, so piece j never reuses the rolls
                // of piece j - 1.
                uint salt = (uint)(14594632 + (j * 3));
                float a = ScatterField.Roll(this._seed, gx, gz, salt) * Mathf.PI * 2f;
                float r = 0.1f + (0.42f * ScatterField.Roll(this._seed, gx, gz, salt + 1));
                // Pieces nearer the pile centre can rise higher, up to 0.16 m at the centre and
                // nothing at the 0.52 m outer edge.
                float lift = (1f - (r / 0.52f)) * 0.16f * ScatterField.Roll(this._seed, gx, gz, salt + 2);
                Vector3 c = at + new Vector3(Mathf.Cos(a) * r, lift, Mathf.Sin(a) * r);

                // Variant j + 1 keeps pile pieces off the salts used for a lone piece, which uses
                // variant 0.
                this.EmitPiece(gx, gz, c, s, j + 1);
            }

            return pieces;
        }

        private int EmitPiece(int gx, int gz, Vector3 at, ScatterField.Sample s, int variant)
        {
            // Each variant is 11 apart, and EmitLump uses salt + 16 onward, so lump rolls stay
            // clear of this piece's own five rolls.
            uint salt = (uint)(14594582 + (variant * 11));
            float shape = ScatterField.Roll(this._seed, gx, gz, salt);
            float a = ScatterField.Roll(this._seed, gx, gz, salt + 1);
            float b = ScatterField.Roll(this._seed, gx, gz, salt + 2);
            float c = ScatterField.Roll(this._seed, gx, gz, salt + 3);
            float yaw = ScatterField.Roll(this._seed, gx, gz, salt + 4);

            Vector3 half;
            float corner;
            float tilt;

            switch (s.DebrisMat)
            {
                case CellMaterial.WoodHard:
                case CellMaterial.MetalLight:
                    // Two readings at a distance: a long strut, or a short
                    // stubby offcut.
                    if (shape < 0.72f)
                    {
                        half = new Vector3(
                            0.055f + (0.045f * a),
                            0.022f + (0.018f * b),
                            0.34f + (0.42f * c));
                        corner = 0.10f;
                        tilt = 5f;
                    }
                    else
                    {
                        half = new Vector3(
                            0.060f + (0.050f * a),
                            0.050f + (0.050f * b),
                            0.100f + (0.120f * c));
                        corner = 0.34f;
                        tilt = 22f;
                    }

                    break;

                case CellMaterial.Composite:
                case CellMaterial.WoodSoft:
                    // Thin flat slivers lying almost flat.
                    half = new Vector3(
                        0.220f + (0.260f * a),
                        0.012f,
                        0.200f + (0.280f * c));
                    corner = 0.95f;
                    tilt = 9f;

                    break;

                default:
                    // Stone: rubble, mostly, with the odd squared block.
                    if (shape < 0.24f)
                    {
                        half = new Vector3(0.105f, 0.048f, 0.052f);
                        corner = 0.10f;
                        tilt = 14f;
                    }
                    else
                    {
                        float side = 0.070f + (0.165f * a);
                        half = new Vector3(
                            side,
                            side * (0.55f + (0.45f * b)),
                            side * (0.70f + (0.55f * c)));
                        corner = 0.42f;
                        tilt = 30f;
                    }

                    break;
            }

            // Caps half height at 0.19 m, so no piece stands more than about 0.38 m tall before
            // tilt and jitter.
            if (half.y > 0.19f)
            {
                half.y = 0.19f;
            }

            Quaternion rot = Quaternion.Euler(
                (b - 0.5f) * 2f * tilt,
                yaw * 360f,
                (c - 0.5f) * 2f * tilt);

            // Lifts the centre by 55% to 80% of the half height, leaving the lower part of the
            // piece sunk into the ground.
            Vector3 centre = at + (Vector3.up * (half.y * (0.55f + (0.25f * a))));

            this.EmitLump(this._idx[(byte)s.DebrisMat], centre, half, rot, corner, gx, gz, salt + 16);

            return 1;
        }

        /// <summary>
        /// One box with randomly jittered corners and an outward normal on
        /// every face.
        /// </summary>
        private void EmitLump(List<int> idx, Vector3 centre, Vector3 half, Quaternion rot, float jitter, int gx, int gz, uint salt)
        {
            // Corner index bits 0, 1 and 2 pick the x, y and z sign, which the Faces table depends
            // on.
            for (int i = 0; i < 8; i++)
            {
                // Signs from the bit pattern, so the 8 corners are the same
                // 8 for every lump and only their amounts vary.
                Vector3 offset = new Vector3(
                    (i & 1) != 0 ? half.x : -half.x,
                    (i & 2) != 0 ? half.y : -half.y,
                    (i & 4) != 0 ? half.z : -half.z);

                // Each corner moves by up to jitter times the half extent along each axis, so a
                // jitter of 0.95 can almost fold a face flat.
                offset.x += (ScatterField.Roll(this._seed, gx, gz, salt + (uint)(i * 3)) - 0.5f) * 2f * jitter * half.x;
                offset.y += (ScatterField.Roll(this._seed, gx, gz, salt + (uint)(i * 3) + 1) - 0.5f) * 2f * jitter * half.y;
                offset.z += (ScatterField.Roll(this._seed, gx, gz, salt + (uint)(i * 3) + 2) - 0.5f) * 2f * jitter * half.z;

                this._corner[i] = centre + (rot * offset);
            }

            // Six quads, wound per face, normal derived from the winding so
            // they can't disagree.
            for (int f = 0; f < 6; f++)
            {
                Vector3 v0 = this._corner[Faces[f, 0]];
                Vector3 v1 = this._corner[Faces[f, 1]];
                Vector3 v2 = this._corner[Faces[f, 2]];
                Vector3 v3 = this._corner[Faces[f, 3]];

                Vector3 mid = (v0 + v1 + v2 + v3) * 0.25f;
                Vector3 nrm = Vector3.Cross(v1 - v0, v2 - v0);

                // Jitter can reverse a face's winding; swapping v1 and v3 turns it back outward,
                // judged from the lump centre.
                if (Vector3.Dot(nrm, mid - centre) < 0f)
                {
                    Vector3 tmp = v1;
                    v1 = v3;
                    v3 = tmp;
                    nrm = Vector3.Cross(v1 - v0, v2 - v0);
                }

                // A face the jitter left degenerate (rare) is just dropped.
                if (nrm.sqrMagnitude < 1e-12f)
                {
                    continue;
                }

                nrm.Normalize();

                // Each face gets its own four vertices so its flat normal is not shared with the
                // neighbouring faces.
                int b = this._pos.Count;
                this._pos.Add(v0);
                this._pos.Add(v1);
                this._pos.Add(v2);
                this._pos.Add(v3);
                this._nrm.Add(nrm);
                this._nrm.Add(nrm);
                this._nrm.Add(nrm);
                this._nrm.Add(nrm);
                idx.Add(b);
                idx.Add(b + 1);
                idx.Add(b + 2);
                idx.Add(b);
                idx.Add(b + 2);
                idx.Add(b + 3);
            }
        }

        private class Chunk
        {
            public GameObject Root;
            public Mesh Mesh;
            public Vector3 Center;
            public int Pieces;
            public int Tris;
        }
    }
}
