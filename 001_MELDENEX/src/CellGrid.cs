using System.Collections.Generic;

namespace MELDENEX
{
    // One world: sparse chunk dictionary (absent = all air). Coordinates are
    // signed cells with no origin; chunk keys pack 21 signed bits per axis.

    public sealed class CellGrid
    {
        public readonly Dictionary<long, GridChunk> Chunks = new Dictionary<long, GridChunk>();

        // --- key packing: 21 bits signed per axis ---

        private const int KBits = 21;
        private const int KMask = (1 << KBits) - 1;
        private const int KSign = 1 << (KBits - 1);

        public static long Key(int cx, int cy, int cz)
        {
            // Each axis is masked to 21 bits, so chunk coordinates wrap outside
            // -1,048,576..1,048,575 and distant chunks would share a key.
            return (cx & KMask) | ((long)(cy & KMask) << KBits) | ((long)(cz & KMask) << (KBits * 2));
        }

        /// <summary>Recover signed chunk coords from a key.</summary>
        public static void UnKey(long k, out int cx, out int cy, out int cz)
        {
            cx = SignExt((int)(k & KMask));
            cy = SignExt((int)((k >> KBits) & KMask));
            cz = SignExt((int)((k >> (KBits * 2)) & KMask));
        }

        private static int SignExt(int v)
        {
            // With bit 20 set, every bit above 20 is set, which restores a negative value, e.g.
            // 0x1FFFFF becomes -1.
            return (v & KSign) != 0 ? v | ~KMask : v;
        }

        public static long KeyOfCell(int x, int y, int z)
        {
            // An arithmetic shift floors toward minus infinity, so cell -1 falls in chunk -1 and
            // not chunk 0.
            return Key(x >> 4, y >> 4, z >> 4);
        }

        public static int IdxOfCell(int x, int y, int z)
        {
            // The & 15 gives the local offset for negative coordinates too: -1 maps to 15 in chunk
            // -1.
            return GridChunk.Idx(x & 15, y & 15, z & 15);
        }

        // --- access ---

        public ushort Get(int x, int y, int z)
        {
            GridChunk ch;
            if (!Chunks.TryGetValue(KeyOfCell(x, y, z), out ch)) return Cell.Air;
            return ch.Get(IdxOfCell(x, y, z));
        }

        public void Set(int x, int y, int z, ushort v)
        {
            long key = KeyOfCell(x, y, z);
            GridChunk ch;
            if (!Chunks.TryGetValue(key, out ch))
            {
                // Writing air into an absent chunk is a no-op, since an absent chunk already reads
                // as all air.
                if (v == Cell.Air) return;
                ch = new GridChunk();
                Chunks[key] = ch;
            }
            ch.Set(IdxOfCell(x, y, z), v);
        }

        // --- optional per-cell owner layer ---
        // ownerIdx indexes OwnerIds (1-based), 0 = unowned. Chunks with no owned
        // cells hold no owner array at all.

        public byte GetOwner(int x, int y, int z)
        {
            GridChunk ch;
            if (!Chunks.TryGetValue(KeyOfCell(x, y, z), out ch)) return 0;
            return ch.GetOwner(IdxOfCell(x, y, z));
        }

        public void SetOwner(int x, int y, int z, byte ownerIdx)
        {
            long key = KeyOfCell(x, y, z);
            GridChunk ch;
            if (!Chunks.TryGetValue(key, out ch))
            {
                if (ownerIdx == 0) return;
                ch = new GridChunk();
                Chunks[key] = ch;
            }
            ch.SetOwner(IdxOfCell(x, y, z), ownerIdx);
        }

        /// <summary>
        /// 1-based index into OwnerIds for the stable playerId (assigns a new
        /// index on first sight); 0 = unowned.
        /// </summary>
        public readonly List<string> OwnerIds = new List<string>();

        public byte OwnerIndexFor(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return 0;
            int i = OwnerIds.IndexOf(playerId);
            if (i >= 0) return (byte)(i + 1);
            // Past 255 players new ids get 0 and their cells read as unowned.
            if (OwnerIds.Count >= 255) return 0; // byte index: at most 255 owners
            OwnerIds.Add(playerId);
            return (byte)OwnerIds.Count;
        }

        /// <summary>Fill a whole chunk region with one cell (world bake helper).</summary>
        public void FillChunk(int cx, int cy, int cz, ushort v)
        {
            long key = Key(cx, cy, cz);
            GridChunk ch;
            if (!Chunks.TryGetValue(key, out ch))
            {
                ch = new GridChunk();
                Chunks[key] = ch;
            }
            ch.FillHomogeneous(v);
        }

        public void Clear()
        {
            Chunks.Clear();
            OwnerIds.Clear();
        }

        /// <summary>Compact every chunk.</summary>
        public void CompactAll()
        {
            foreach (GridChunk ch in Chunks.Values) ch.Compact();
        }

        // --- receipts (tooling/collectors, never runtime config) ---

        public void CountCells(out long nonAir, out long structural)
        {
            nonAir = 0;
            structural = 0;
            foreach (GridChunk ch in Chunks.Values)
            {
                nonAir += ch.NonAir;
                structural += ch.Structural;
            }
        }

        /// <summary>
        /// Memory estimate: chunk payloads plus per-entry overhead.
        /// </summary>
        public long MemoryBytes()
        {
            long bytes = 3L * 16; // dictionary + list headers at their empty baseline
            foreach (GridChunk ch in Chunks.Values) bytes += ch.MemoryBytes() + 40L; // entry + per-chunk headers
            return bytes;
        }

        public bool IsGrounded(int x, int y, int z)
        {
            // Layer 0 always counts as grounded whatever lies beneath it.
            return y == 0 || Cell.IsTerrain(Get(x, y - 1, z));
        }

        public bool HasSolidNeighbor(int x, int y, int z)
        {
            return Cell.IsSolid(Get(x + 1, y, z))
                || Cell.IsSolid(Get(x - 1, y, z))
                || Cell.IsSolid(Get(x, y + 1, z))
                || Cell.IsSolid(Get(x, y - 1, z))
                || Cell.IsSolid(Get(x, y, z + 1))
                || Cell.IsSolid(Get(x, y, z - 1));
        }
    }
}
