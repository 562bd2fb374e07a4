using System;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The structural solver: support flood, bottom-up load with overload failures, stress
    /// banding, exposure integrity drain, a delayed failure cascade and falling rubble.
    /// Decides only; every resulting cell change is handed to the sink.
    /// </summary>
    public sealed partial class GridSolver
    {
        /// <summary>
        /// Support is stored in a byte, so SupportMax is the grounded value and the top of the
        /// flood's bucket range; raising it past 255 would overflow ChunkState.Support.
        /// </summary>
        public const int SupportMax = 255;

        // Outputs.
        public const byte WriteState = 0;
        public const byte WriteFail = 1;
        public const byte WriteRubble = 2;
        /// <summary>One cell change emitted to the sink.</summary>
        public struct CellWrite
        {
            /// <summary>
            /// World cell coordinates, not chunk-local ones.
            /// </summary>
            public int X, Y, Z;
            public ushort Value; // already composed
            public byte Kind;    // WriteState | WriteFail | WriteRubble
        }
        /// <summary>
        /// Load occupies the low 14 bits of each Load entry and the stress band the top two, so
        /// stored load saturates at 16383 and the band is read with a shift by 14.
        /// </summary>
        public const int LoadMask = 0x3FFF;
        /// <summary>
        /// Bands are ordered by severity; the code compares them with &gt; to decide that a cell
        /// has worsened.
        /// </summary>
        public const byte StressStable = 0, StressStressed = 1, StressUnstable = 2, StressDoomed = 3;

        /// <summary>
        /// These counters only advance on ticks that solved a region or changed something in the
        /// drain, so idle ticks do not dilute the averages.
        /// </summary>
        public int TicksActive { get; private set; }
        public double TotalMs { get; private set; }
        public double MaxTickMs { get; private set; }
        public int RegionsSolved { get; private set; }
        public int CellsFailed { get; private set; }
        public double AvgTickMs => TicksActive > 0 ? TotalMs / TicksActive : 0;

        // Execution-phase (failure + FailCell) timing, separate from the total tick.
        public int ExecTicks { get; private set; }
        public double TotalExecMs { get; private set; }
        public double MaxExecMs { get; private set; }

        /// <summary>
        /// The drain timer is not counted as work, so a solver that has no dirty chunks and no
        /// pending failures still runs the drain only when its timer comes due.
        /// </summary>
        public bool HasWork => _dirtyQueue.Count > 0 || _cascade.Count > 0;
        public int DirtyChunks => _dirtyQueue.Count;
        public int CascadePending => _cascade.Count;

        const int LinkVertical = 0, LinkLateral = 1, LinkDiagonal = 2;
        /// <summary>
        /// Fourteen link offsets: up, down, the four laterals, then the four diagonals above and
        /// the four diagonals below. Every chunk these reach has to be re-marked when a cell
        /// changes.
        /// </summary>
        static readonly int[] LinkDx = { 0, 0, 1, -1, 0, 0, 1, -1, 0, 0, 1, -1, 0, 0 };
        static readonly int[] LinkDy = { 1, -1, 0, 0, 0, 0, 1, 1, 1, 1, -1, -1, -1, -1 };
        static readonly int[] LinkDz = { 0, 0, 0, 0, 1, -1, 0, 0, 1, -1, 0, 0, 1, -1 };

        // Candidate load parents: the four lateral neighbors and the four diagonals below.
        static readonly int[] ParentDx = { 1, -1, 0, 0, 1, -1, 0, 0 };
        /// <summary>
        /// Parents are never above the child: four at the same height and four one step down, so
        /// load only moves sideways or downward.
        /// </summary>
        static readonly int[] ParentDy = { 0, 0, 0, 0, -1, -1, -1, -1 };
        static readonly int[] ParentDz = { 0, 0, 1, -1, 0, 0, 1, -1 };

        // ---------------------------------------------------- per-chunk solve state

        class ChunkState
        {
            /// <summary>
            /// A 16x16x16 chunk is indexed by IdxOfCell; the bit layout used elsewhere is x in bits
            /// 0-3, z in bits 4-7 and y in bits 8-11.
            /// </summary>
            public byte[] Support = new byte[16 * 16 * 16];
            public ushort[] Load = new ushort[16 * 16 * 16];
            /// <summary>
            /// Allocated only when the first nonzero integrity is written, so zero here means "not
            /// recorded" and never means a destroyed cell.
            /// </summary>
            public ushort[] Integrity; // lazy
            public int StressedCount;  // cells in the stressed or unstable band — drain skip
        }

        struct PendingFail
        {
            /// <summary>
            /// Packed world key from CellGrid.Key, the same form stored in _cascadeSet and
            /// _cascadeHard.
            /// </summary>
            public long Cell;
            /// <summary>
            /// Entries are enqueued with _tick + 12 while _tick only grows, so the queue stays
            /// sorted by due tick and ExecuteDueFailures can stop at the first entry that is not
            /// yet due.
            /// </summary>
            public int DueTick;
        }

        readonly Dictionary<long, ChunkState> _state = new Dictionary<long, ChunkState>();
        readonly Queue<long> _dirtyQueue = new Queue<long>();
        readonly HashSet<long> _dirtySet = new HashSet<long>();
        readonly Queue<PendingFail> _cascade = new Queue<PendingFail>();
        /// <summary>
        /// _cascadeSet is the authority on whether a failure is pending. Removing a key cancels it,
        /// and the stale queue entry is skipped when it is dequeued.
        /// </summary>
        readonly HashSet<long> _cascadeSet = new HashSet<long>();
        /// <summary>
        /// Hard failures come from damage or integrity burnout and survive a re-solve that finds
        /// the cell supported again; soft ones do not.
        /// </summary>
        readonly HashSet<long> _cascadeHard = new HashSet<long>();
        readonly List<long> _cellsScratch = new List<long>(4096);
        /// <summary>
        /// One bucket per support level, indexed 1..SupportMax, which makes the flood a bucket
        /// queue; the lists are reused across solves.
        /// </summary>
        readonly List<long>[] _buckets = new List<long>[SupportMax + 1];
        readonly List<long> _failsScratch = new List<long>(64);
        readonly List<CellWrite> _writesScratch = new List<CellWrite>(64);
        /// <summary>
        /// Snapshot of the region's support and load from before the solve, used to find border
        /// cells whose values changed.
        /// </summary>
        readonly byte[] _preSupport = new byte[16 * 16 * 16];
        readonly ushort[] _preLoad = new ushort[16 * 16 * 16];
        readonly int[] _orderScratch = new int[16 * 16 * 16];
        readonly int[] _accumScratch = new int[16 * 16 * 16];
        readonly CellGrid _grid;
        /// <summary>
        /// A passive solver only floods support and load. It never seeds or drains integrity, never
        /// fails cells and never schedules failures.
        /// </summary>
        readonly bool _passive; // no failures, integrity or drain
        Action<List<CellWrite>> _sink;
        int _tick;
        float _drainTimer;
        GridChunk _solveChunk;
        long _solveChunkKey;

        public GridSolver(CellGrid grid, bool passive)
        {
            _grid = grid;
            _passive = passive;
        }

        public void SetSink(Action<List<CellWrite>> sink) => _sink = sink;

        public void ResetStats()
        {
            TicksActive = 0;
            TotalMs = 0;
            MaxTickMs = 0;
            RegionsSolved = 0;
            CellsFailed = 0;
            ExecTicks = 0;
            TotalExecMs = 0;
            MaxExecMs = 0;
        }

        /// <summary>
        /// Drops all solver-side state and pending work without writing or marking anything.
        /// </summary>
        public void Clear()
        {
            _state.Clear();
            _dirtyQueue.Clear();
            _dirtySet.Clear();
            _cascade.Clear();
            _cascadeSet.Clear();
            _cascadeHard.Clear();
            _drainTimer = 0;
            // The memo may point at a removed ChunkState, so it must be reset along with _state.
            InvalidateMemo();
        }

        // -------------------------------------------------- world-edit invalidation

        /// <summary>Marks the chunk of (x,y,z) and the chunks of all its linked neighbors dirty.</summary>
        public void MarkCellDirty(int x, int y, int z)
        {
            long center = CellGrid.KeyOfCell(x, y, z);
            MarkChunkDirty(center);
            for (int i = 0; i < LinkDx.Length; i++)
            {
                // KeyOfCell gives the chunk key, so several offsets can land on the same chunk;
                // MarkChunkDirty removes the duplicates through _dirtySet.
                long ck = CellGrid.KeyOfCell(x + LinkDx[i], y + LinkDy[i], z + LinkDz[i]);
                MarkChunkDirty(ck);
            }
        }

        void MarkChunkDirty(long key)
        {
            // A chunk is queued when it holds structural cells, or when it still has cached state
            // that must be torn down after its last structural cell goes.
            if (!(_grid.Chunks.TryGetValue(key, out var c) && c.Structural > 0) && !_state.ContainsKey(key))
                return; // nothing there and nothing cached: regions are always structural
            if (_dirtySet.Add(key)) _dirtyQueue.Enqueue(key);
        }

        /// <summary>Re-marks every structural chunk plus every chunk with cached state.
        /// Re-solves are idempotent so over-marking is safe.</summary>
        public void MarkAllDirty()
        {
            var keys = new HashSet<long>();
            foreach (var kv in _grid.Chunks)
                if (kv.Value.Structural > 0) keys.Add(kv.Key);
            foreach (var kv in _state) keys.Add(kv.Key);
            var sorted = new List<long>(keys);
            // HashSet order is unspecified, so the keys are sorted to make the queue order, and so
            // the solve order, reproducible.
            sorted.Sort(); // deterministic tick order
            foreach (var k in sorted) MarkChunkDirty(k);
        }

        /// <summary>Cell placed: only a placement needs integrity seeding — everything else
        /// is topology and the dirty mark covers it.</summary>
        public void OnCellPlaced(int x, int y, int z, ushort v)
        {
            // Seeds full integrity so a new cell does not inherit a value left over from a
            // previous occupant of the same spot.
            if (!_passive && Cell.IsStructural(v))
                SetIntegrity(x, y, z, (ushort)MaterialDatabase.MaxIntegrity(v));
            MarkCellDirty(x, y, z);
        }

        public void OnCellRemoved(int x, int y, int z)
        {
            if (!_passive)
                SetIntegrity(x, y, z, 0);
            // Demolished mid-doom: the pending failure is void. Leaving it queued would make
            // the cascade write a spurious rubble block back over the hole.
            long gk = CellGrid.Key(x, y, z);
            // The FIFO entry is left in _cascade; ExecuteDueFailures drops it because the key is
            // no longer in _cascadeSet.
            _cascadeSet.Remove(gk);
            _cascadeHard.Remove(gk);
            MarkCellDirty(x, y, z);
        }

        public static byte StateForIntegrity(int cur, int max)
        {
            // Thirds of max: with max 90, cur 30 or less is unstable, 31..60 is stressed and 61 or
            // more is stable.
            if (cur * 3 <= max) return StressUnstable;
            if (cur * 3 <= max * 2) return StressStressed;
            return StressStable;
        }

        // Integrity with a lazy seed: a cell without a recorded value reads as its state
        // band's equivalent.
        int SeededIntegrity(int x, int y, int z, ushort v, int max)
        {
            int recorded = GetIntegrity(x, y, z);
            // A zero reading cannot tell "never recorded" from zero, which is why live cells keep
            // at least 1 while a failure is pending.
            return recorded == 0 ? IntegrityFromState(v, max) : recorded;
        }

        /// <summary>Server-side damage to a structural cell. Returns the new integrity
        /// (0 = the cell was doomed), or -1 for a no-op (passive, non-positive amount,
        /// non-structural or already doomed).</summary>
        public int ServerDamageCell(int x, int y, int z, int amount)
        {
            if (_passive || amount <= 0) return -1;
            ushort v = _grid.Get(x, y, z);
            if (!Cell.IsStructural(v)) return -1;
            if (Cell.State(v) == StressDoomed) return -1;
            int max = MaterialDatabase.MaxIntegrity(v);
            // With max 90, a stressed cell with no record seeds to 54; damage 60 takes it to -6
            // and dooms it.
            int cur = SeededIntegrity(x, y, z, v, max) - amount;
            if (cur <= 0)
            {
                // Destroyed: keep a minimal integrity while the hard failure is pending.
                SetIntegrity(x, y, z, 1);
                _failsScratch.Clear();
                _failsScratch.Add(CellGrid.Key(x, y, z));
                EnqueueFailures(_failsScratch, true);
                return 0;
            }
            SetIntegrity(x, y, z, (ushort)cur);
            byte band = StateForIntegrity(cur, max);
            // Damage only raises the band. A lower band computed from a seeded value never
            // overwrites a worse state already on the cell.
            if (band > Cell.State(v))
            {
                _writesScratch.Clear();
                _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z,
                    Value = Cell.WithState(v, band), Kind = WriteState });
                _sink?.Invoke(_writesScratch);
            }
            return cur;
        }

        /// <summary>Server-side repair of a structural cell. Integrity is capped at the
        /// material's max; returns false when nothing was repaired.</summary>
        public bool ServerRepairCell(int x, int y, int z, int amount, out int newIntegrity, out int maxIntegrity)
        {
            newIntegrity = 0;
            maxIntegrity = 0;
            if (_passive || amount <= 0) return false;
            ushort v = _grid.Get(x, y, z);
            if (!Cell.IsStructural(v)) return false;
            if (Cell.State(v) == StressDoomed) return false; // doomed cells cannot be repaired
            maxIntegrity = MaterialDatabase.MaxIntegrity(v);
            int cur = SeededIntegrity(x, y, z, v, maxIntegrity);
            // Returns false without writing, though newIntegrity still reports the current value.
            if (cur >= maxIntegrity) { newIntegrity = cur; return false; } // already at max
            cur += amount;
            if (cur > maxIntegrity) cur = maxIntegrity;
            SetIntegrity(x, y, z, (ushort)cur);
            newIntegrity = cur;
            byte band = StateForIntegrity(cur, maxIntegrity);
            // Uses != rather than >, so a repair can lower the band back toward stable.
            if (band != Cell.State(v))
            {
                _writesScratch.Clear();
                _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z,
                    Value = Cell.WithState(v, band), Kind = WriteState });
                _sink?.Invoke(_writesScratch);
            }
            return true;
        }

        // One-entry memo for _state lookups: neighboring cells mostly hit the same chunk.
        // Invalidated whenever a _state entry is added or removed.
        long _memoKey = long.MinValue;
        ChunkState _memoState;

        ChunkState StateOf(long key)
        {
            // _memoKey starts at long.MinValue as the "empty" marker; this relies on no real chunk
            // key ever having that value.
            if (key == _memoKey) return _memoState;
            _state.TryGetValue(key, out var s);
            _memoKey = key;
            _memoState = s;
            return s;
        }

        void InvalidateMemo() => _memoKey = long.MinValue;

        /// <summary>Persisted support value for a cell (0 = unsupported, SupportMax = grounded).</summary>
        public byte GetSupport(int x, int y, int z)
        {
            var s = StateOf(CellGrid.KeyOfCell(x, y, z));
            return s == null ? (byte)0 : s.Support[CellGrid.IdxOfCell(x, y, z)];
        }

        public int GetLoad(int x, int y, int z)
        {
            var s = StateOf(CellGrid.KeyOfCell(x, y, z));
            return s == null ? 0 : s.Load[CellGrid.IdxOfCell(x, y, z)] & LoadMask;
        }

        public byte GetStress(int x, int y, int z)
        {
            // Reads _state directly instead of going through the memo, so calling this never
            // disturbs the memo.
            if (!_state.TryGetValue(CellGrid.KeyOfCell(x, y, z), out var s)) return StressStable;
            // The stress band is the top two bits of the packed load.
            return (byte)(s.Load[CellGrid.IdxOfCell(x, y, z)] >> 14);
        }

        public int GetIntegrity(int x, int y, int z)
        {
            ChunkState s;
            if (!_state.TryGetValue(CellGrid.KeyOfCell(x, y, z), out s) || s.Integrity == null)
                return 0;
            return s.Integrity[CellGrid.IdxOfCell(x, y, z)];
        }

        /// <summary>Integrity (cur, max) for display: a passive solver derives cur from the
        /// cell's state band; otherwise the seeded value is read.</summary>
        public void GetIntegrityView(int x, int y, int z, out int cur, out int max)
        {
            cur = 0;
            max = 0;
            ushort v = _grid.Get(x, y, z);
            if (!Cell.IsStructural(v)) return;
            max = MaterialDatabase.MaxIntegrity(v);
            cur = _passive ? IntegrityFromState(v, max) : SeededIntegrity(x, y, z, v, max);
        }

        void SetIntegrity(int x, int y, int z, ushort v)
        {
            long key = CellGrid.KeyOfCell(x, y, z);
            if (!_state.TryGetValue(key, out var s))
            {
                // Writing zero never allocates anything; with no record, zero is already what a
                // read returns.
                if (v == 0) return;
                s = new ChunkState();
                _state[key] = s;
                InvalidateMemo();
            }
            if (s.Integrity == null)
            {
                if (v == 0) return;
                s.Integrity = new ushort[16 * 16 * 16];
            }
            s.Integrity[CellGrid.IdxOfCell(x, y, z)] = v;
        }

        // ---------------------------------------------------------------- read APIs

        /// <summary>Prospective support for a cell not yet placed.</summary>
        public int ProspectiveSupport(int x, int y, int z, CellClass cls, CellMaterial mat)
        {
            // Mirrors the flood's seeding for a cell that is not placed yet, reading the
            // neighbors' persisted support; the result can be zero or negative before it is
            // clamped.
            if (_grid.IsGrounded(x, y, z)) return SupportMax;
            int best = 0;
            int vert = MaterialDatabase.VertCost(mat);
            int glue = MaterialDatabase.Glue(cls, mat);
            int diag = MaterialDatabase.Diagonal(cls, mat);
            // The cell below is reached over a vertical link, the four laterals over glue, and the
            // four lower diagonals over the diagonal cost.
            At(x, y - 1, z, vert);
            At(x + 1, y, z, glue);
            At(x - 1, y, z, glue);
            At(x, y, z + 1, glue);
            At(x, y, z - 1, glue);
            At(x + 1, y - 1, z, diag);
            At(x - 1, y - 1, z, diag);
            At(x, y - 1, z + 1, diag);
            At(x, y - 1, z - 1, diag);
            return best;

            void At(int nx, int ny, int nz, int cost)
            {
                ushort nv = _grid.Get(nx, ny, nz);
                if (!Cell.IsStructural(nv)) return;
                int s = GetSupport(nx, ny, nz) - cost;
                if (s > best) best = s;
            }
        }
    }
}
