/*
 * Stores a 16³ block of cells in whichever of three forms is cheapest. Get decodes the current
 * form. Any Set that changes a value first expands the chunk to raw, so only Compact or
 * FillHomogeneous can move it back to a cheaper form. The NonAir and Structural counters are
 * updated cell by cell in Set and fully recomputed by Compact and FillHomogeneous. The owner layer
 * is separate from cell storage and is allocated on the first nonzero owner.
 */
namespace MELDENEX
{
    // Chunk storage escalates cheap -> exact as diversity grows:
    //
    //   homogeneous  a single cell value (sky above, bedrock, solid fill)
    //   palette      <=16 distinct cells, 4-bit indices packed into 2,048 bytes
    //   raw          >16 distinct cells: plain ushort[4096]

    public sealed class GridChunk
    {
        public const int Size = 16;
        public const int Vol = 16 * 16 * 16;

        enum Mode : byte
        {
            Hom,
            Pal,
            Raw
        }

        Mode _mode = Mode.Hom;
        ushort _hom = Cell.Air;

        // complete 4,096-cell array: only held in raw mode
        ushort[] _raw;

        byte[] _palIdx;     // packed 4-bit indices
        System.Collections.Generic.List<ushort> _pal;

        // owner index per cell, 0 = unowned. Lazy: null until the first owned cell.
        byte[] _owners;

        public int NonAir { get; private set; }
        public int Structural { get; private set; }

        public bool IsHomogeneous { get { return _mode == Mode.Hom; } }
        public ushort HomValue { get { return _hom; } }
        public bool HasOwners { get { return _owners != null; } }

        public static int Idx(int lx, int ly, int lz)
        {
            // x takes bits 0–3, z bits 4–7 and y bits 8–11, so every coordinate must be within
            // 0–15. Example: (1, 2, 3) gives 1 + 32 + 768 = 801.
            return lx | (lz << 4) | (ly << 8);
        }

        public ushort Get(int i)
        {
            switch (_mode)
            {
                case Mode.Hom: return _hom;
                // Two indices share each byte, with even cells in the low nibble and odd cells in
                // the high one. Example: cell 5 reads byte 2 shifted right by 4.
                case Mode.Pal: return _pal[(_palIdx[i >> 1] >> ((i & 1) << 2)) & 0xF];
                default: return _raw[i];
            }
        }

        public void Set(int i, ushort v)
        {
            ushort old = Get(i);
            // An unchanged value returns before any expansion, so rewriting the same cell keeps a
            // compact chunk compact.
            if (old == v) return;
            // Even a value already in the palette forces raw mode here.
            if (_mode != Mode.Raw) ExpandToRaw();
            _raw[i] = v;
            // The counters are adjusted by removing the old cell and adding the new one, which
            // handles every solid/structural combination.
            if (Cell.IsSolid(old))
            {
                NonAir--;
                if (Cell.IsStructural(old)) Structural--;
            }
            if (Cell.IsSolid(v))
            {
                NonAir++;
                if (Cell.IsStructural(v)) Structural++;
            }
        }

        public byte GetOwner(int i)
        {
            return _owners == null ? (byte)0 : _owners[i];
        }

        public void SetOwner(int i, byte ownerIdx)
        {
            // Clearing an owner on a chunk without an owner layer allocates nothing.
            if (ownerIdx == 0 && _owners == null) return;
            if (_owners == null) _owners = new byte[Vol];
            _owners[i] = ownerIdx;
        }

        /// <summary>
        /// The owner layer is left untouched.
        /// </summary>
        public void FillHomogeneous(ushort v)
        {
            _mode = Mode.Hom;
            _hom = v;
            _raw = null;
            _palIdx = null;
            _pal = null;
            NonAir = Cell.IsSolid(v) ? Vol : 0;
            Structural = Cell.IsStructural(v) ? Vol : 0;
        }

        void ExpandToRaw()
        {
            ushort[] raw = new ushort[Vol];
            if (_mode == Mode.Hom)
            {
                // A new ushort array is already all zero, which equals Air, so an air chunk needs
                // no fill loop.
                if (_hom != Cell.Air)
                    for (int i = 0; i < Vol; i++) raw[i] = _hom;
            }
            else
            {
                for (int i = 0; i < Vol; i++)
                    raw[i] = _pal[(_palIdx[i >> 1] >> ((i & 1) << 2)) & 0xF];
            }
            _raw = raw;
            _palIdx = null;
            _pal = null;
            _mode = Mode.Raw; // raw mode may legitimately hold any cell mix
        }

        /// <summary>
        /// Drop an all-zero owner layer, demote uniform chunks to Hom and chunks
        /// with <=16 distinct cells to the palette, then recount derived stats.
        /// </summary>
        public void Compact()
        {
            if (_owners != null)
            {
                bool any = false;
                for (int i = 0; !any && i < Vol; i++) any = _owners[i] != 0;
                if (!any) _owners = null;
            }
            if (_mode == Mode.Hom)
            {
                Recount();
                return;
            }
            System.Collections.Generic.List<ushort> uniq
                = new System.Collections.Generic.List<ushort>(Size);
            bool many = false;
            for (int i = 0; i < Vol; i++)
            {
                ushort v = Get(i);
                if (!uniq.Contains(v))
                {
                    // Meeting a 17th distinct value sets many and stops the scan early.
                    if (uniq.Count == Size)
                    {
                        many = true;
                        break;
                    }
                    uniq.Add(v);
                }
            }
            if (!many && uniq.Count == 1)
            {
                // owners survive the flip — they are independent of cell identity
                byte[] owners = _owners;
                // FillHomogeneous also recomputes both counters.
                FillHomogeneous(uniq[0]);
                _owners = owners;
                return;
            }
            if (!many)
            {
                // 4096 cells at 4 bits each fill 2048 bytes.
                byte[] palIdx = new byte[2048];
                for (int i = 0; i < Vol; i++)
                {
                    int idx = uniq.IndexOf(Get(i));
                    // The new array starts at zero, so ORing writes each nibble once; the index is
                    // below 16 and fits in 4 bits.
                    palIdx[i >> 1] |= (byte)(idx << ((i & 1) << 2));
                }
                _palIdx = palIdx;
                _pal = uniq;
                _raw = null;
                _mode = Mode.Pal;
            }
            else if (_mode != Mode.Raw)
            {
                ExpandToRaw();
            }
            Recount();
        }

        void Recount()
        {
            int nonAir = 0, structural = 0;
            if (_mode == Mode.Hom)
            {
                if (Cell.IsSolid(_hom))
                {
                    nonAir = Vol;
                    if (Cell.IsStructural(_hom)) structural = Vol;
                }
            }
            else
            {
                for (int i = 0; i < Vol; i++)
                {
                    ushort v = Get(i);
                    if (Cell.IsSolid(v))
                    {
                        nonAir++;
                        if (Cell.IsStructural(v)) structural++;
                    }
                }
            }
            NonAir = nonAir;
            Structural = structural;
        }

        /// <summary>Payload estimate in bytes.</summary>
        public long MemoryBytes()
        {
            long owners = _owners != null ? 4120 : 0; // byte[4096] + header
            switch (_mode)
            {
                case Mode.Hom: return 64 + owners;
                // _pal.Count * 2 counts two bytes per palette entry.
                case Mode.Pal: return 40 + 24 + 2048 + (_pal.Count * 2) + 24 + owners;
                default: return 40 + 24 + 2 * Vol + owners;
            }
        }
    }
}
