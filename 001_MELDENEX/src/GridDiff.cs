using System.Collections.Generic;
using System.IO;

namespace MELDENEX
{
    /// <summary>Compact delta codings for persistence:
    ///  - cell diff: per modified chunk, a sorted run-length list of (rawDelta, count, value) records;
    ///  - owner diff: same per-chunk sparse encoding, applied via SetOwner so it costs no grid memory.
    /// Format (varint = 7 bits/byte):
    ///   [chunkCount]
    ///   per chunk: [int64 key][recordCount]{ [varint rawDelta][varint count][ushort value] }
    /// Record indices are monotonically increasing per chunk; rawDelta is relative
    /// to the start of the previous record in the same chunk (the first one being its 4096-index).</summary>
    public static class GridDiff
    {
        // ---- cell diff ----

        public struct Change
        {
            public long ChunkKey;
            public ushort Index;
            public ushort Value;
        }

        /// <summary>
        /// One cell that Apply actually changed, with its value before and after.
        /// </summary>
        public struct AppliedCell
        {
            public long ChunkKey;
            public ushort Index;
            public ushort Old;
            public ushort New;
        }

        /// <summary>changes need not be pre-sorted; they are sorted by (chunkKey, index).
        /// Duplicate (chunkKey, index) entries are coalesced to the LAST one — callers
        /// may emit multiple effects per cell and the order they took matters.</summary>
        public static byte[] Serialize(List<Change> changes)
        {
            // dedupe: for each (chunkKey, index), drop earlier entries
            bool hadDups = false;
            // Maps each (chunk, index) to its last position in the list, so the last write to a
            // cell wins.
            var seen = new Dictionary<(long, ushort), int>(changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                var key = (changes[i].ChunkKey, changes[i].Index);
                if (seen.ContainsKey(key)) hadDups = true;
                seen[key] = i;
            }
            // Copying is needed only when duplicates exist. The dictionary order does not matter
            // because the list is sorted next.
            if (hadDups)
            {
                var compact = new List<Change>(seen.Count);
                foreach (var kv in seen) compact.Add(changes[kv.Value]);
                changes = compact;
            }
            // After dedupe every (chunk, index) pair is unique, so the unstable sort still gives a
            // fixed order. Runs below need ascending indices within each chunk.
            changes.Sort((a, b) => a.ChunkKey != b.ChunkKey
                ? a.ChunkKey.CompareTo(b.ChunkKey)
                : a.Index.CompareTo(b.Index));

            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            int i0 = 0;
            int chunkCount = 0;
            // The chunk count goes first in the stream, so it is counted in a separate pass before
            // any chunk is written.
            for (int i = 0; i < changes.Count; i++)
                if (i == 0 || changes[i].ChunkKey != changes[i - 1].ChunkKey) chunkCount++;
            WriteVarint(w, (uint)chunkCount);

            while (i0 < changes.Count)
            {
                long chunkKey = changes[i0].ChunkKey;
                int end = i0;
                while (end < changes.Count && changes[end].ChunkKey == chunkKey) end++;
                w.Write(chunkKey);
                // count runs
                int recordCount = 0;
                // A run is a stretch of consecutive indices that all hold the first cell's value.
                // Indices 10,11,12 set to 5 and index 20 set to 7 give two records.
                for (int i = i0; i < end; )
                {
                    int runEnd = i + 1;
                    while (runEnd < end && changes[runEnd].Index == changes[runEnd - 1].Index + 1
                        && changes[runEnd].Value == changes[i].Value) runEnd++;
                    recordCount++;
                    i = runEnd;
                }
                // The record count comes before the records, so the runs are counted once here and
                // then walked again with the same rule to write them. Both loops must split runs
                // the same way.
                WriteVarint(w, (uint)recordCount);
                // prev restarts at 0 for each chunk, so the first delta equals the absolute index.
                ushort prev = 0;
                for (int i = i0; i < end; )
                {
                    int runEnd = i + 1;
                    while (runEnd < end && changes[runEnd].Index == changes[runEnd - 1].Index + 1
                        && changes[runEnd].Value == changes[i].Value) runEnd++;
                    // The delta is measured from the previous run's start, not its end. For the
                    // example above the records are (10,3,5) and (10,1,7).
                    WriteVarint(w, (uint)(changes[i].Index - prev)); // raw delta (first is absolute+0)
                    WriteVarint(w, (uint)(runEnd - i));
                    w.Write(changes[i].Value);
                    prev = changes[i].Index;
                    i = runEnd;
                }
                i0 = end;
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>Apply cell diff onto the grid. Returns the number of cells written.
        /// Optionally fills touchedChunks with the keys of chunks that changed, and appliedOut
        /// with every cell whose value actually changed (old and new value).</summary>
        public static int Apply(byte[] data, CellGrid grid, HashSet<long> touchedChunks = null, List<AppliedCell> appliedOut = null)
        {
            // Returns every cell written, including those whose value did not change. appliedOut
            // lists only the cells that really changed.
            return ApplyInternal(data, grid, touchedChunks, owners:false, appliedOut);
        }

        public static int ApplyOwners(byte[] data, CellGrid grid)
        {
            // Owner records reuse the cell-diff layout. Each value is cut to a byte and stored
            // through SetOwner, which leaves the cell values alone.
            return ApplyInternal(data, grid, null, owners:true, null);
        }

        private static int ApplyInternal(byte[] data, CellGrid grid, HashSet<long> touchedChunks, bool owners, List<AppliedCell> appliedOut)
        {
            int total = 0;
            using var ms = new MemoryStream(data);
            using var r = new BinaryReader(ms);
            uint chunkCount = ReadVarint(r);
            for (uint c = 0; c < chunkCount; c++)
            {
                long key = r.ReadInt64();
                // A missing chunk is created, even when every record in it ends up writing air.
                if (!grid.Chunks.TryGetValue(key, out var chunk))
                {
                    chunk = new GridChunk();
                    grid.Chunks[key] = chunk;
                }
                touchedChunks?.Add(key);
                uint recordCount = ReadVarint(r);
                // Deltas add onto the previous record's start and reset per chunk, mirroring
                // Serialize.
                ushort last = 0;
                for (uint i = 0; i < recordCount; i++)
                {
                    last = (ushort)(last + ReadVarint(r));
                    uint count = ReadVarint(r);
                    ushort value = r.ReadUInt16();
                    // Reject data that would write past the 4096 cells of a chunk. The count check
                    // is written as a subtraction so a huge count cannot overflow.
                    if (last >= 4096 || count > 4096u - last)
                        throw new InvalidDataException("Diff record exceeds chunk bounds.");
                    for (uint j = 0; j < count; j++)
                    {
                        if (owners) chunk.SetOwner(last + (int)j, (byte)value);
                        else
                        {
                            if (appliedOut != null)
                            {
                                // The old value is read before Set overwrites it.
                                ushort old = chunk.Get(last + (int)j);
                                if (old != value)
                                    appliedOut.Add(new AppliedCell { ChunkKey = key, Index = (ushort)(last + j), Old = old, New = value });
                            }
                            chunk.Set(last + (int)j, value);
                        }
                    }
                    total += (int)count;
                }
            }
            return total;
        }

        // ---- extraction ----

        /// <summary>Cells that differ between baseline (all air if null) and current.</summary>
        public static List<Change> ExtractCellDiff(CellGrid grid, CellGrid baseline)
        {
            var changes = new List<Change>();
            // current chunks
            foreach (var kv in grid.Chunks)
            {
                GridChunk baseChunk = null;
                if (baseline != null) baseline.Chunks.TryGetValue(kv.Key, out baseChunk);
                var curChunk = kv.Value;
                // With no baseline chunk the baseline counts as all air, so an all-air current
                // chunk has nothing to report.
                if (baseChunk == null && curChunk.NonAir == 0) continue;
                for (int i = 0; i < 4096; i++)
                {
                    ushort cur = curChunk.Get(i);
                    ushort bas = baseChunk != null ? baseChunk.Get(i) : (ushort)0;
                    if (cur != bas) changes.Add(new Change { ChunkKey = kv.Key, Index = (ushort)i, Value = cur });
                }
            }
            // chunks that vanished since baseline (e.g. all destroyed) — these need explicit air writes
            if (baseline != null)
            {
                foreach (var kv in baseline.Chunks)
                {
                    if (grid.Chunks.ContainsKey(kv.Key)) continue;
                    if (kv.Value.NonAir == 0) continue;
                    for (int i = 0; i < 4096; i++)
                        if (kv.Value.Get(i) != 0) changes.Add(new Change { ChunkKey = kv.Key, Index = (ushort)i, Value = 0 });
                }
            }
            return changes;
        }

        public static List<Change> ExtractOwnerDiff(CellGrid grid)
        {
            var changes = new List<Change>();
            foreach (var kv in grid.Chunks)
            {
                // Chunks without owners are skipped. Only non-zero owners are emitted, so applying
                // the result never clears an owner.
                if (!kv.Value.HasOwners) continue;
                for (int i = 0; i < 4096; i++)
                {
                    byte o = kv.Value.GetOwner(i);
                    if (o != 0) changes.Add(new Change { ChunkKey = kv.Key, Index = (ushort)i, Value = o });
                }
            }
            return changes;
        }

        // ---- varint ----

        private static void WriteVarint(BinaryWriter w, uint v)
        {
            // Little-endian 7-bit groups with the high bit meaning "more follows". 300 is written
            // as 0xAC 0x02.
            while (v >= 0x80) { w.Write((byte)(v | 0x80)); v >>= 7; }
            w.Write((byte)v);
        }

        private static uint ReadVarint(BinaryReader r)
        {
            uint result = 0; int shift = 0; byte b;
            do { b = r.ReadByte(); result |= (uint)(b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
            return result;
        }
    }
}
