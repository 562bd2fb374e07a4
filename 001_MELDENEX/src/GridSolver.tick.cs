/*
 * Drives the solver over time: each working Tick advances the cascade clock, fires due failures,
 * solves dirty regions under a time budget and runs the integrity drain when its timer is due.
 * SolveRegion snapshots a chunk's old support and load, rebuilds support with a bucketed max-flood
 * seeded from grounded cells and from neighbors' persisted support, then, unless passive, runs the
 * load pass, recounts stressed cells and updates pending failures. It finishes by comparing border
 * cells against the snapshot and re-marking linked chunks, so a change spreads chunk by chunk
 * until no border value changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MELDENEX
{
    /// <summary>
    /// Tick scheduling and the region solve: the time-budget loop over dirty regions, the
    /// timed stress drain, the failure execution phase, and the bucketed support flood.
    /// </summary>
    public sealed partial class GridSolver
    {
        /// <summary>Executes due failures, solves dirty regions within budget and runs the
        /// stress drain when its timer is due.</summary>
        public void Tick(double budgetMs, float deltaSeconds)
        {
            // Idle: nothing queued and the drain is not due — only advance the drain timer.
            if (!HasWork && (_passive || _drainTimer + deltaSeconds < GameConfig.StressDrainSeconds))
            {
                // Passive solvers never drain, so their timer is left untouched.
                if (!_passive) _drainTimer += deltaSeconds;
                return;
            }
            // _tick is the cascade clock: it advances only on ticks that do work, so due ticks
            // count working ticks, not elapsed time.
            _tick++;
            if (!_passive && _cascade.Count > 0)
            {
                // Execution measured separately on its own clock.
                var execSw = Stopwatch.StartNew();
                // Failures fire before region solves, so their removals are already written and
                // re-marked when this tick's solves read the grid; exec stats count only ticks
                // that wrote something.
                if (ExecuteDueFailures())
                {
                    double ms = execSw.Elapsed.TotalMilliseconds;
                    ExecTicks++;
                    TotalExecMs += ms;
                    if (ms > MaxExecMs) MaxExecMs = ms;
                }
            }
            // This stopwatch starts after the execution phase, so TotalMs and MaxTickMs exclude
            // it.
            var sw = Stopwatch.StartNew();
            bool did = false;
            // After the first region, continue only while elapsed + the last region's cost
            // still fits the budget.
            double lastRegionMs = 0;
            while (_dirtyQueue.Count > 0)
            {
                double now = sw.Elapsed.TotalMilliseconds;
                // Example: budget 2 ms, 1.5 ms elapsed and the last region took 0.7 ms gives 2.2 >
                // 2, so the loop stops; the first region runs unless the budget is already spent.
                if (did && now + lastRegionMs > budgetMs) break;
                if (now >= budgetMs) break; // keep the rest for the next tick
                // Leaving _dirtySet before solving lets later marks, such as from neighbors solved
                // after it, queue this chunk again.
                long key = _dirtyQueue.Dequeue();
                _dirtySet.Remove(key);
                SolveRegion(key);
                RegionsSolved++;
                lastRegionMs = sw.Elapsed.TotalMilliseconds - now;
                did = true;
            }
            if (!_passive)
            {
                // The timer resets to 0 when due, so any overshoot past StressDrainSeconds is
                // discarded.
                _drainTimer += deltaSeconds;
                if (_drainTimer >= GameConfig.StressDrainSeconds)
                {
                    _drainTimer = 0;
                    did |= StressDrainPass();
                }
            }
            if (did)
            {
                // Stats cover ticks where a region was solved or the drain did something.
                double ms = sw.Elapsed.TotalMilliseconds;
                TicksActive++;
                TotalMs += ms;
                if (ms > MaxTickMs) MaxTickMs = ms;
            }
        }

        /// <summary>Ticks until no work remains, capped.</summary>
        public void SolveToQuiescence(int maxTicks = 10000)
        {
            // Unlimited budget and zero delta: every queued region is solved each tick but the
            // drain timer never moves; repeated ticks still advance _tick until pending cascades
            // come due.
            for (int i = 0; i < maxTicks && HasWork; i++)
                Tick(double.MaxValue, 0f);
        }

        /// <summary>Force-solve one chunk region now.</summary>
        public void SolveChunkNow(long chunkKey)
        {
            // Solves without touching the dirty queue, so a queued copy of this key is still
            // solved later.
            SolveRegion(chunkKey);
            RegionsSolved++;
        }

        /// <summary>Runs the dirty queue until drained, capped. Returns regions done.</summary>
        public int SolveAllNow(int maxRegions = 200000)
        {
            // Unlike Tick, this ignores time and runs neither failure execution nor the drain.
            int n = 0;
            while (_dirtyQueue.Count > 0 && n < maxRegions)
            {
                long key = _dirtyQueue.Dequeue();
                _dirtySet.Remove(key);
                SolveRegion(key);
                RegionsSolved++;
                n++;
            }
            return n;
        }

        /// <summary>One immediate stress drain pass, bypassing the timer. Returns whether
        /// anything was written or failed.</summary>
        public bool ForceStressDrain() => !_passive && StressDrainPass();

        // ------------------------------------------------------ region extraction + redo

        void SolveRegion(long centerKey)
        {
            // A region exists only while its chunk holds structural cells; state for a chunk that
            // lost them is discarded.
            bool hasCenter = _grid.Chunks.TryGetValue(centerKey, out var centerChunk) && centerChunk.Structural > 0;
            _state.TryGetValue(centerKey, out var st);
            if (!hasCenter)
            {
                if (st == null) return;
                // Region vanished: drop the cache and wake touching regions so they
                // re-solve without it.
                Array.Copy(st.Support, _preSupport, st.Support.Length);
                Array.Copy(st.Load, _preLoad, st.Load.Length);
                Array.Clear(st.Support, 0, st.Support.Length);
                Array.Clear(st.Load, 0, st.Load.Length);
                DirtyChangedBorders(centerKey, st);
                // Removing the entry also discards its recorded integrity; neighbors then read
                // this chunk's support and load as 0.
                _state.Remove(centerKey);
                InvalidateMemo();
                return;
            }
            if (st == null)
            {
                st = new ChunkState();
                _state[centerKey] = st;
                InvalidateMemo();
                // A new region's snapshot is zero, so any nonzero border result wakes neighbors.
                Array.Clear(_preSupport, 0, _preSupport.Length);
                Array.Clear(_preLoad, 0, _preLoad.Length);
            }
            else
            {
                // Existing region: the old values are kept for the border comparison at the end.
                Array.Copy(st.Support, _preSupport, st.Support.Length);
                Array.Copy(st.Load, _preLoad, st.Load.Length);
            }

            // Collect the structural cells of the center chunk.
            CellGrid.UnKey(centerKey, out int ccx, out int ccy, out int ccz);
            int ox = ccx * 16, oy = ccy * 16, oz = ccz * 16;
            _solveChunk = centerChunk;
            _solveChunkKey = centerKey;
            var cells = _cellsScratch;
            cells.Clear();
            // Cell keys are built from idx with x in the low 4 bits, then z, then y, matching the
            // decoding in LoadPass and StressDrainPass.
            for (int i = 0; i < 4096; i++)
            {
                ushort v = centerChunk.Get(i);
                if (!Cell.IsStructural(v)) continue;
                int lx = i & 15, lz = (i >> 4) & 15, ly = (i >> 8) & 15;
                cells.Add(CellGrid.Key(ox + lx, oy + ly, oz + lz));
            }

            // Push only raises support, so old values must be cleared first; in-region GetSupport
            // reads during the solve then see only the new values.
            Array.Clear(st.Support, 0, st.Support.Length);
            Array.Clear(st.Load, 0, st.Load.Length);

            FloodSupport(centerKey, st, cells);

            // Passive solvers stop after support: loads stay zero, so every band reads Stable and
            // no failures are produced.
            if (!_passive)
            {
                var fails = _failsScratch;
                fails.Clear();
                // Unsupported cells are failures before the load pass, which appends the
                // overloaded ones.
                foreach (long key in cells)
                {
                    CellGrid.UnKey(key, out int x, out int y, out int z);
                    if (st.Support[CellGrid.IdxOfCell(x, y, z)] == 0) fails.Add(key);
                }
                LoadPass(centerKey, st, cells, fails);
                // StressedCount is recounted over the whole chunk so StressDrainPass can skip
                // quiet regions.
                st.StressedCount = 0;
                for (int i = 0; i < 4096; i++)
                {
                    int ls = st.Load[i] >> 14;
                    if (ls == StressStressed || ls == StressUnstable) st.StressedCount++;
                }
                // Cancel runs before enqueue and skips cells in fails, so confirmed failures keep
                // their original due tick while unconfirmed soft ones are voided.
                CancelUnconfirmedDooms(cells, fails);
                if (fails.Count > 0) EnqueueFailures(fails);
            }

            // Runs in passive mode too, so support changes still spread across chunks.
            DirtyChangedBorders(centerKey, st);
        }

        void FloodSupport(long centerKey, ChunkState st, List<long> cells)
        {
            // Seeds: grounded cells at SupportMax, and border cells from the best outside
            // structural neighbor's persisted support minus the link cost.
            for (int s = 0; s < _buckets.Length; s++) _buckets[s]?.Clear();

            // Push ignores non-positive support, clamps to SupportMax and only raises a cell; each
            // raise adds the cell to the bucket of its new level, leaving older bucket entries
            // stale.
            void Push(int x, int y, int z, int s)
            {
                if (s <= 0) return;
                if (s > SupportMax) s = SupportMax;
                int idx = CellGrid.IdxOfCell(x, y, z);
                if (st.Support[idx] >= s) return;
                st.Support[idx] = (byte)s;
                var lst = _buckets[s];
                if (lst == null) _buckets[s] = lst = new List<long>();
                lst.Add(CellGrid.Key(x, y, z));
            }

            foreach (long key in cells)
            {
                CellGrid.UnKey(key, out int x, out int y, out int z);
                ushort v = _grid.Get(x, y, z);
                // Grounded cells seed at SupportMax and need no outside check.
                if (_grid.IsGrounded(x, y, z)) { Push(x, y, z, SupportMax); continue; }
                int lx = x & 15, lz = z & 15, ly = y & 15;
                if (lx != 0 && lx != 15 && ly != 0 && ly != 15 && lz != 0 && lz != 15) continue; // interior: no outside neighbors
                // Link costs come from the receiving cell's material, as in SpreadTo: e.g. outside
                // support 200 below a cell with vertical cost 10 seeds it at 190.
                int vert = MaterialDatabase.VertCost(v);
                int glue = MaterialDatabase.Glue(v);
                int diag = MaterialDatabase.Diagonal(v);
                int inflow;
                // Inflow is taken from below, the four laterals and the four diagonals below;
                // SpreadTo mirrors this by pushing up, sideways and diagonally up.
                if ((inflow = OutsideInflow(centerKey, x, y - 1, z, vert)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x + 1, y, z, glue)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x - 1, y, z, glue)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x, y, z + 1, glue)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x, y, z - 1, glue)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x + 1, y - 1, z, diag)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x - 1, y - 1, z, diag)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x, y - 1, z + 1, diag)) > 0) Push(x, y, z, inflow);
                if ((inflow = OutsideInflow(centerKey, x, y - 1, z - 1, diag)) > 0) Push(x, y, z, inflow);
            }

            // Multi-source flood in strictly decreasing support order from a bucket queue.
            for (int level = SupportMax; level >= 1; level--)
            {
                // Descending levels make this a bucketed max-flood: with positive link costs a
                // cell is first processed at its highest reachable support.
                var bucket = _buckets[level];
                if (bucket == null) continue;
                // Count is reread on each iteration, so a push at the current level during the
                // scan is still visited.
                for (int i = 0; i < bucket.Count; i++)
                {
                    long key = bucket[i];
                    CellGrid.UnKey(key, out int x, out int y, out int z);
                    if (st.Support[CellGrid.IdxOfCell(x, y, z)] != level) continue; // superseded
                    // Each spread charges the target's own link cost, so support falls with
                    // distance from the seeds.
                    SpreadTo(centerKey, x, y + 1, z, level, LinkVertical, Push);
                    SpreadTo(centerKey, x + 1, y, z, level, LinkLateral, Push);
                    SpreadTo(centerKey, x - 1, y, z, level, LinkLateral, Push);
                    SpreadTo(centerKey, x, y, z + 1, level, LinkLateral, Push);
                    SpreadTo(centerKey, x, y, z - 1, level, LinkLateral, Push);
                    SpreadTo(centerKey, x + 1, y + 1, z, level, LinkDiagonal, Push);
                    SpreadTo(centerKey, x - 1, y + 1, z, level, LinkDiagonal, Push);
                    SpreadTo(centerKey, x, y + 1, z + 1, level, LinkDiagonal, Push);
                    SpreadTo(centerKey, x, y + 1, z - 1, level, LinkDiagonal, Push);
                }
            }
        }

        /// <summary>
        /// Reads the chunk stored by the most recent SolveRegion for in-region cells and the grid
        /// elsewhere.
        /// </summary>
        ushort RegionGet(int x, int y, int z)
        {
            return CellGrid.KeyOfCell(x, y, z) == _solveChunkKey
                ? _solveChunk.Get(CellGrid.IdxOfCell(x, y, z))
                : _grid.Get(x, y, z);
        }

        void SpreadTo(long regionKey, int x, int y, int z, int fromLevel, int link, Action<int, int, int, int> push)
        {
            // The flood never leaves the region; outside chunks learn of changes through
            // DirtyChangedBorders and re-solve.
            if (CellGrid.KeyOfCell(x, y, z) != regionKey) return;
            ushort v = _solveChunk.Get(CellGrid.IdxOfCell(x, y, z));
            if (!Cell.IsStructural(v)) return;
            // Vertical links use VertCost, lateral ones Glue and diagonal ones Diagonal, each from
            // the receiving cell.
            int cost = link == LinkVertical ? MaterialDatabase.VertCost(v)
                : link == LinkLateral ? MaterialDatabase.Glue(v) : MaterialDatabase.Diagonal(v);
            push(x, y, z, fromLevel - cost);
        }

        /// <summary>
        /// Result may be zero or negative, which FloodSupport ignores.
        /// </summary>
        int OutsideInflow(long regionKey, int ox, int oy, int oz, int cost)
        {
            if (CellGrid.KeyOfCell(ox, oy, oz) == regionKey) return 0; // inside: the flood covers it
            if (!Cell.IsStructural(_grid.Get(ox, oy, oz))) return 0;   // not structural
            return GetSupport(ox, oy, oz) - cost;                      // outside the region: persisted read
        }
    }
}
