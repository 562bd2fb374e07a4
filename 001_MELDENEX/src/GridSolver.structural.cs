/*
 * Computes each structural cell's load and stress band from the flooded support, turns failures
 * into a delayed cascade that removes cells and drops rubble, and slowly drains the integrity of
 * stressed cells. LoadPass walks a region's cells in ascending support so each cell's load is
 * complete before it is pushed to higher-support parents; border cells first inherit load from
 * neighbors outside the region through OutsideChildLoad. Failures go through EnqueueFailures into
 * a FIFO queue. CancelUnconfirmedDooms voids soft failures that a re-solve no longer confirms, and
 * ExecuteDueFailures fires due ones through FailCell and DropRubble. Every phase clears the shared
 * _writesScratch and hands it to the sink.
 */
using System;
using System.Collections.Generic;

namespace MELDENEX
{
    /// <summary>
    /// Load pass, border re-marking, the failure cascade with falling rubble, and the
    /// exposure integrity drain.
    /// </summary>
    public sealed partial class GridSolver
    {
        // -------------------------------------------------------------- load pass

        void LoadPass(long regionKey, ChunkState st, List<long> cells, List<long> fails)
        {
            // n counts the region's structural cells; with none there is nothing to load or fail.
            int n = cells.Count;
            if (n == 0) return;

            // Pack key = support<<12 | idx: one integer sort orders cells by ascending
            // support; idx is unique per cell so the order is fully deterministic.
            var keyed = _orderScratch;
            // Support is at most SupportMax (255) and idx is below 4096, so shifting support by 12
            // keeps the two fields apart; e.g. support 3 at idx 40 packs to 12328.
            for (int i = 0; i < n; i++)
            {
                CellGrid.UnKey(cells[i], out int qx, out int qy, out int qz);
                int idx = CellGrid.IdxOfCell(qx, qy, qz);
                keyed[i] = (st.Support[idx] << 12) | idx;
            }
            Array.Sort(keyed, 0, n);

            CellGrid.UnKey(regionKey, out int cx, out int cy, out int cz);
            int ox = cx * 16, oy = cy * 16, oz = cz * 16;
            var accum = _accumScratch;
            // accum holds the load pushed into each cell so far; it is cleared per solve because
            // the scratch array is shared by every region.
            Array.Clear(accum, 0, 4096);
            foreach (long key in cells)
            {
                CellGrid.UnKey(key, out int x, out int y, out int z);
                int idx = CellGrid.IdxOfCell(x, y, z);
                int lx = x & 15, lz = z & 15, ly = y & 15;
                // Only border cells can have outside children (same gate as FloodSupport).
                if (lx != 0 && lx != 15 && ly != 0 && ly != 15 && lz != 0 && lz != 15)
                { accum[idx] = 0; continue; }
                // Border cells inherit load from outside cells resting on them: the cell
                // above passes its full load, lateral/diagonal children split theirs
                // across their parents.
                int inheritedLoad = 0;
                // The cell above passes its whole load only when it rests on this cell; the other
                // eight positions are lateral children and diagonal children above, which split
                // their load across their parents.
                inheritedLoad += OutsideChildLoad(regionKey, x, y + 1, z, x, y, z, aboveChild: true);
                inheritedLoad += OutsideChildLoad(regionKey, x + 1, y, z, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x - 1, y, z, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x, y, z + 1, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x, y, z - 1, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x + 1, y + 1, z, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x - 1, y + 1, z, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x, y + 1, z + 1, x, y, z, aboveChild: false);
                inheritedLoad += OutsideChildLoad(regionKey, x, y + 1, z - 1, x, y, z, aboveChild: false);
                accum[idx] = inheritedLoad;
            }

            // Cells are visited in ascending support, and split load only moves to parents with
            // strictly higher support, so every child that adds to a parent's accum runs before
            // that parent reads it.
            for (int i = 0; i < n; i++)
            {
                // The low 12 bits give back idx, decoded as x in bits 0-3, z in bits 4-7 and y in
                // bits 8-11, the same layout used when SolveRegion collects cells.
                int idx = keyed[i] & 0xFFF;
                int x = ox + (idx & 15), z = oz + ((idx >> 4) & 15), y = oy + ((idx >> 8) & 15);
                ushort v = _solveChunk.Get(idx);
                // A cell's load is its own weight plus everything its children, inside or outside
                // the region, have pushed into accum.
                int load = MaterialDatabase.Weight(v) + accum[idx];
                int cap = MaterialDatabase.Capacity(v);
                int support = st.Support[idx];
                // Only 14 bits are stored (LoadMask 16383), leaving the top two for the band;
                // larger loads saturate in storage, while the full value still decides the band
                // and what is passed on.
                int packedLoad = load > LoadMask ? LoadMask : load;
                byte band = 0;
                // Bands are tested worst first: no support or load above capacity dooms, then the
                // unstable load ratio or low support, then the stressed ratio.
                if (support == 0) band = StressDoomed;
                else if (load > cap) band = StressDoomed;
                else if (load * GameConfig.UnstableLoadDen > cap * GameConfig.UnstableLoadNum || support < GameConfig.CriticalSupport) band = StressUnstable;
                else if (load * GameConfig.StressLoadDen > cap * GameConfig.StressLoadNum) band = StressStressed;
                st.Load[idx] = (ushort)(packedLoad | (band << 14));

                // An overloaded but supported cell becomes a failure and passes nothing down, so
                // cells beneath it do not carry its weight in this solve; unsupported cells were
                // already listed by SolveRegion and keep distributing.
                if (load > cap && support != 0) { fails.Add(CellGrid.Key(x, y, z)); continue; }

                // Grounded cells absorb their load; it goes no further.
                if (_grid.IsGrounded(x, y, z)) continue;
                if (Cell.IsStructural(RegionGet(x, y - 1, z)))
                {
                    // Resting on the cell below: it takes the whole load (tracked only
                    // when it is inside the region).
                    if (CellGrid.KeyOfCell(x, y - 1, z) == regionKey)
                        accum[CellGrid.IdxOfCell(x, y - 1, z)] += load;
                    continue;
                }
                // Distribute across parents: structural neighbors with strictly higher
                // support. A cell with none passes no load on.
                int count = 0, firstParent = -1;
                // First pass counts the qualifying parents and remembers the first in ParentDx
                // order, which takes the remainder in the second pass.
                for (int k = 0; k < 8; k++)
                {
                    int px = x + ParentDx[k], py = y + ParentDy[k], pz = z + ParentDz[k];
                    if (!Cell.IsStructural(RegionGet(px, py, pz))) continue;
                    if (SupportOfAny(regionKey, st, px, py, pz) <= support) continue;
                    if (firstParent < 0) firstParent = k;
                    count++;
                }
                if (count == 0) continue;
                // Example: load 10 over 3 parents gives share 3 and rem 1, so the first parent
                // gets 4 and the others 3, preserving the total.
                int share = load / count, rem = load % count;
                for (int k = 0; k < 8; k++)
                {
                    int px = x + ParentDx[k], py = y + ParentDy[k], pz = z + ParentDz[k];
                    if (!Cell.IsStructural(RegionGet(px, py, pz))) continue;
                    if (SupportOfAny(regionKey, st, px, py, pz) <= support) continue;
                    // Outside parents count toward the split but receive nothing here; their own
                    // chunk picks up this share through OutsideChildLoad when it re-solves.
                    if (CellGrid.KeyOfCell(px, py, pz) != regionKey) continue; // outside
                    accum[CellGrid.IdxOfCell(px, py, pz)] += share + (k == firstParent ? rem : 0);
                }
            }
        }

        /// <summary>
        /// In-region reads come from the freshly flooded st, so parents solved in this pass are
        /// compared with their new support; outside cells use their chunk's persisted value.
        /// </summary>
        int SupportOfAny(long regionKey, ChunkState st, int x, int y, int z)
        {
            return CellGrid.KeyOfCell(x, y, z) == regionKey
                ? st.Support[CellGrid.IdxOfCell(x, y, z)] : GetSupport(x, y, z);
        }

        // Load an OUTSIDE structural cell at (cx,cy,cz) passes to the region cell at
        // (tx,ty,tz), using its persisted load and support. Grounded, unloaded or
        // non-structural cells pass nothing.
        int OutsideChildLoad(long regionKey, int cx, int cy, int cz, int tx, int ty, int tz, bool aboveChild)
        {
            if (CellGrid.KeyOfCell(cx, cy, cz) == regionKey) return 0; // inside: the pass handles it
            ushort cv = _grid.Get(cx, cy, cz);
            if (!Cell.IsStructural(cv)) return 0;
            // Grounded outside cells absorb their own load, matching the grounded rule in
            // LoadPass.
            if (_grid.IsGrounded(cx, cy, cz)) return 0;
            // childLoad is the persisted, possibly saturated load from the child chunk's last
            // solve, so a change there reaches this region only after that chunk re-solves and its
            // border change re-marks this one.
            int childLoad = GetLoad(cx, cy, cz);
            if (childLoad == 0) return 0;
            // A child resting on the cell below gives it its full load and nothing to
            // other parents; otherwise the load is split across its parents.
            bool restsOnBelow = Cell.IsStructural(_grid.Get(cx, cy - 1, cz));
            // For the child above, the cell below it is the target itself, so it passes everything
            // when resting on it and nothing otherwise; a non-vertical child that rests on its own
            // below cell gives this target nothing.
            if (aboveChild) return restsOnBelow ? childLoad : 0;
            if (restsOnBelow) return 0;
            int childSupport = GetSupport(cx, cy, cz);
            // Same parent rule as LoadPass: structural cells at the eight parent offsets with
            // strictly higher support, the first found taking the remainder.
            int parentCount = 0, firstParent = -1;
            for (int k = 0; k < 8; k++)
            {
                int px = cx + ParentDx[k], py = cy + ParentDy[k], pz = cz + ParentDz[k];
                if (!Cell.IsStructural(_grid.Get(px, py, pz))) continue;
                if (GetSupport(px, py, pz) <= childSupport) continue;
                if (firstParent < 0) firstParent = k;
                parentCount++;
            }
            if (parentCount == 0) return 0;
            // Finds which parent slot the target occupies relative to the child; a target at none
            // of the eight parent offsets receives nothing.
            int targetSlot = -1;
            for (int k = 0; k < 8; k++)
                if (cx + ParentDx[k] == tx && cy + ParentDy[k] == ty && cz + ParentDz[k] == tz)
                { targetSlot = k; break; }
            if (targetSlot < 0) return 0;
            if (!Cell.IsStructural(_grid.Get(tx, ty, tz))) return 0;
            // The target must itself qualify as a parent, so it gets nothing unless its support is
            // strictly above the child's.
            if (GetSupport(tx, ty, tz) <= childSupport) return 0;
            // Example: load 7 over 2 parents gives 3 each, and the first parent slot gets the
            // extra 1.
            int share = childLoad / parentCount;
            if (targetSlot == firstParent) share += childLoad % parentCount;
            return share;
        }

        /// <summary>
        /// Wakes neighboring chunks linked to any border cell whose support or load differs from
        /// the snapshot taken in SolveRegion; unchanged borders wake nothing, which is what lets
        /// cross-chunk re-solves settle.
        /// </summary>
        void DirtyChangedBorders(long centerKey, ChunkState st)
        {
            CellGrid.UnKey(centerKey, out int cx, out int cy, out int cz);
            int ox = cx * 16, oy = cy * 16, oz = cz * 16;
            for (int ly = 0; ly < 16; ly++)
                for (int lz = 0; lz < 16; lz++)
                    for (int lx = 0; lx < 16; lx++)
                    {
                        bool border = lx == 0 || lx == 15 || ly == 0 || ly == 15 || lz == 0 || lz == 15;
                        // When ly and lz are both interior, only lx 0 and 15 are border cells:
                        // after lx 0, setting lx to 14 lets the loop increment land on 15.
                        if (!border) { lx = 14; continue; } // jump to the far x face
                        int idx = GridChunk.Idx(lx, ly, lz);
                        // The load comparison includes the band bits, so a band change alone also
                        // wakes neighbors.
                        if (st.Support[idx] == _preSupport[idx] && st.Load[idx] == _preLoad[idx]) continue;
                        int x = ox + lx, y = oy + ly, z = oz + lz;
                        for (int i = 0; i < LinkDx.Length; i++)
                        {
                            long nk = CellGrid.KeyOfCell(x + LinkDx[i], y + LinkDy[i], z + LinkDz[i]);
                            // MarkChunkDirty then drops chunks with no structural cells and no
                            // cached state.
                            if (nk != centerKey) MarkChunkDirty(nk);
                        }
                    }
        }

        // --------------------------------------------------------- failure cascade

        void CancelUnconfirmedDooms(List<long> cells, List<long> fails)
        {
            if (_cascadeSet.Count == 0) return;
            _writesScratch.Clear();
            foreach (long k in cells)
            {
                // Soft dooms only: hard pending failures survive a re-solve.
                if (!_cascadeSet.Contains(k) || _cascadeHard.Contains(k) || fails.Contains(k)) continue;
                // Removing the key from _cascadeSet is the cancellation: its queue entry stays,
                // and ExecuteDueFailures drops it when the set lookup fails.
                _cascadeSet.Remove(k); // no longer failing: cancel the pending failure
                CellGrid.UnKey(k, out int x, out int y, out int z);
                ushort v = _grid.Get(x, y, z);
                if (!Cell.IsStructural(v) || Cell.State(v) != StressDoomed) continue;
                int max = MaterialDatabase.MaxIntegrity(v);
                int recorded = GetIntegrity(x, y, z);
                // The visible band falls back to recorded integrity, or Stable when none is
                // recorded; e.g. recorded 30 of max 100 gives Unstable because 90 <= 100.
                byte band = recorded == 0 ? StressStable : StateForIntegrity(recorded, max);
                _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z,
                    Value = Cell.WithState(v, band), Kind = WriteState });
            }
            if (_writesScratch.Count > 0) _sink?.Invoke(_writesScratch);
        }

        /// <summary>
        /// Records pending failures and shows each newly queued structural cell as doomed; hard
        /// ones are not canceled by later re-solves.
        /// </summary>
        void EnqueueFailures(List<long> fails, bool hard = false)
        {
            _writesScratch.Clear();
            foreach (long key in fails)
            {
                // Hard marking happens before the duplicate check, so a failure already pending as
                // soft is upgraded to hard without a second queue entry.
                if (hard) _cascadeHard.Add(key);
                if (!_cascadeSet.Add(key)) continue; // already pending — no tick reset
                // The entry falls due CascadeStepTicks after the current _tick, and _tick advances
                // only in Tick calls that do work.
                _cascade.Enqueue(new PendingFail { Cell = key, DueTick = _tick + GameConfig.CascadeStepTicks });
                CellGrid.UnKey(key, out int x, out int y, out int z);
                ushort v = _grid.Get(x, y, z);
                // Cells already doomed or no longer structural are queued without a state write.
                if (Cell.IsStructural(v) && Cell.State(v) != StressDoomed)
                    _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z, Value = Cell.WithState(v, StressDoomed), Kind = WriteState });
            }
            if (_writesScratch.Count > 0) _sink?.Invoke(_writesScratch);
        }

        /// <summary>Fires due queued failures, at most 64 per tick. Returns whether
        /// anything was written.</summary>
        bool ExecuteDueFailures()
        {
            // The batch gathers every removal and rubble write of this call; FailCell and
            // DropRubble read it back through EffGet.
            _writesScratch.Clear();
            int done = 0;
            // The per-tick cap counts only cells that actually fail; canceled and vanished entries
            // are dequeued without using it.
            while (_cascade.Count > 0 && done < GameConfig.CascadeMaxCellsPerTick)
            {
                // The scan stops at the first entry not yet due, leaving it and all later entries
                // queued.
                if (_cascade.Peek().DueTick > _tick) break;
                long key = _cascade.Dequeue().Cell;
                if (!_cascadeSet.Remove(key)) continue; // canceled (support returned)
                // Clearing the hard mark as the entry leaves the queue keeps _cascadeHard limited
                // to pending cells.
                _cascadeHard.Remove(key);
                CellGrid.UnKey(key, out int x, out int y, out int z);
                ushort v = _grid.Get(x, y, z);
                if (!Cell.IsStructural(v)) continue; // destroyed by something else meanwhile
                done++;
                CellsFailed++;
                FailCell(x, y, z, v);
            }
            if (_writesScratch.Count > 0)
            {
                // The batch is read again after the sink returns to re-mark regions, so any change
                // the sink makes to the list changes which cells are re-marked.
                _sink?.Invoke(_writesScratch);
                // Failed and rubble cells change topology: re-mark their regions.
                for (int i = 0; i < _writesScratch.Count; i++)
                {
                    var w = _writesScratch[i];
                    if (w.Kind != WriteState) MarkCellDirty(w.X, w.Y, w.Z);
                }
                return true;
            }
            return false;
        }

        /// <summary>Writes the failed cell's removal, drops rubble for a failed block, and
        /// lets rubble resting directly above fall.</summary>
        void FailCell(int x, int y, int z, ushort v)
        {
            // The removal is appended first so rubble dropping from this cell reads it through
            // EffGet as the removed value, not the old block.
            _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z, Value = 0, Kind = WriteFail });
            // Only block-class cells leave rubble; other structural cells are just removed.
            if (Cell.IsBlock(v))
                DropRubble(x, y, z, Cell.Mat(v));

            // Only rubble in the cell directly above is moved: it is removed and re-dropped from
            // its own height through DropRubble.
            int ax = x, ay = y + 1, az = z;
            ushort above = EffGet(ax, ay, az);
            if (Cell.IsRubble(above))
            {
                _writesScratch.Add(new CellWrite { X = ax, Y = ay, Z = az, Value = 0, Kind = WriteRubble });
                DropRubble(ax, ay, az, Cell.Mat(above));
            }
        }

        void DropRubble(int x, int y, int z, CellMaterial mat)
        {
            // Descends while the cell below, as seen through pending writes, is not solid; y 0 is
            // the lowest landing.
            int ny = y;
            while (ny > 0 && !Cell.IsSolid(EffGet(x, ny - 1, z))) ny--;
            // No rubble is placed when the landing cell is rubble or solid, or when rubble lies
            // directly under it, so this drop never stacks onto rubble.
            ushort landing = EffGet(x, ny, z);
            if (Cell.IsRubble(landing)) return;
            if (Cell.IsSolid(landing)) return;
            ushort underneath = ny > 0 ? EffGet(x, ny - 1, z) : (ushort)0;
            if (Cell.IsRubble(underneath)) return;
            _writesScratch.Add(new CellWrite { X = x, Y = ny, Z = z,
                Value = Cell.Make(CellClass.Rubble, mat, 0, 0), Kind = WriteRubble });
        }

        /// <summary>
        /// Newest-first scan returns the latest pending value for the cell within the current
        /// batch, otherwise the grid value; each call costs a pass over the batch.
        /// </summary>
        ushort EffGet(int x, int y, int z)
        {
            for (int i = _writesScratch.Count - 1; i >= 0; i--)
            {
                var w = _writesScratch[i];
                if (w.X == x && w.Y == y && w.Z == z) return w.Value;
            }
            return _grid.Get(x, y, z);
        }

        // ------------------------------------------------- exposure drain

        bool StressDrainPass()
        {
            // Drains every cell that the last load pass banded Stressed or Unstable, sends band
            // worsenings to the sink and queues burned-out cells as hard failures.
            _writesScratch.Clear();
            var fails = _failsScratch;
            fails.Clear();
            // Regions with stressed or unstable cells only (StressedCount maintained by
            // SolveRegion after the load pass).
            var regionKeys = new List<long>();
            // StressedCount lets regions without stressed or unstable cells be skipped without
            // scanning their 4096 entries.
            foreach (var kv in _state)
                if (kv.Value.StressedCount > 0) regionKeys.Add(kv.Key);
            regionKeys.Sort(); // deterministic fail order
            foreach (long rk in regionKeys)
            {
                if (!_state.TryGetValue(rk, out var st)) continue;
                CellGrid.UnKey(rk, out int cx, out int cy, out int cz);
                int ox = cx * 16, oy = cy * 16, oz = cz * 16;
                for (int idx = 0; idx < 4096; idx++)
                {
                    // This is the band stored by the last LoadPass, not the visible cell state,
                    // which damage and repair change separately.
                    int band = st.Load[idx] >> 14;
                    if (band != StressStressed && band != StressUnstable) continue;
                    int lx = idx & 15, lz = (idx >> 4) & 15, ly = (idx >> 8) & 15;
                    int x = ox + lx, y = oy + ly, z = oz + lz;
                    ushort v = _grid.Get(x, y, z);
                    if (!Cell.IsStructural(v)) continue;
                    int max = MaterialDatabase.MaxIntegrity(v);
                    // Integrity storage is allocated on first drain; unrecorded cells start from
                    // their visible band's equivalent.
                    if (st.Integrity == null) st.Integrity = new ushort[4096];
                    int cur = st.Integrity[idx];
                    if (cur == 0) cur = IntegrityFromState(v, max);
                    // The drain is a fixed fraction of max per pass, never below 1: e.g. max 3
                    // with a divisor above 3 gives 0, raised to 1.
                    int drain = max / GameConfig.StressDrainFractionDen;
                    if (drain < 1) drain = 1;
                    if (band == StressUnstable) drain *= GameConfig.UnstableDrainMult; // unstable cells drain four times faster
                    cur -= drain;
                    // Integrity is stored as 1 rather than 0 so later reads do not re-seed it from
                    // the state band.
                    if (cur <= 0)
                    {
                        st.Integrity[idx] = 1; // kept minimal while the failure is pending
                        // The cell keeps its load band until re-solved, so later passes fail it
                        // again; EnqueueFailures ignores it while it is still pending.
                        fails.Add(CellGrid.Key(x, y, z));
                    }
                    else
                    {
                        st.Integrity[idx] = (ushort)cur;
                        byte newBand = StateForIntegrity(cur, max);
                        if (newBand != Cell.State(v)) // Doomed is never overwritten; bands only worsen here
                        {
                            if (Cell.State(v) != StressDoomed && newBand > Cell.State(v))
                                _writesScratch.Add(new CellWrite { X = x, Y = y, Z = z,
                                    Value = Cell.WithState(v, newBand), Kind = WriteState });
                        }
                    }
                }
            }
            // did is taken before the sink and enqueue run, and counts both band writes and new
            // failures.
            bool did = _writesScratch.Count > 0 || fails.Count > 0;
            if (_writesScratch.Count > 0) _sink?.Invoke(_writesScratch);
            // EnqueueFailures clears and reuses _writesScratch, so the band writes must reach the
            // sink first, as they do above.
            if (fails.Count > 0) EnqueueFailures(fails, hard: true); // integrity burnout
            return did;
        }

        // Integrity implied by a cell's state band when none has been recorded.
        static int IntegrityFromState(ushort v, int max)
        {
            // Each fraction lands inside its own band under StateForIntegrity: with max 100, 60
            // gives 180 <= 200 (Stressed) and 30 gives 90 <= 100 (Unstable).
            switch (Cell.State(v))
            {
                case StressStressed: return max * 3 / 5;
                case StressUnstable: return max * 3 / 10;
                case StressDoomed: return 1;
                default: return max;
            }
        }
    }
}
