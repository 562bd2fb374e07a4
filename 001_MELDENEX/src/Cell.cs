/*
 * Packs a cell into 16 bits and reads it back with shifts and masks. Make builds a value from its
 * fields, and the single-field readers mask each field back out. The With* helpers return a
 * changed copy and leave every other bit as it was. The Is* tests classify a cell by its two class
 * bits alone, so any cell whose class bits are zero counts as empty.
 */
namespace MELDENEX
{
    // 16-bit cell: [class][material][orient][state].
    // Bits: 0-1 class, 2-5 material, 6-8 orient, 9-10 state, 11-12 flags.
    // Air = 0 keeps chunk defaults and emptiness at zero cost.

    public static class Cell
    {
        public const ushort Air = 0;

        // state: 2-bit integrity
        public const byte StateIntact = 0;
        public const byte StateDamaged = 1;
        public const byte StateCritical = 2;
        public const byte StateCollapsing = 3;
        public const ushort FlagBurning = 1 << 11; // bit 11 — burning
        public const ushort FlagCharred = 1 << 12; // bit 12 — blackened by fire

        public static ushort Make(CellClass cls, CellMaterial mat,
            byte orient = 0, byte state = StateIntact)
        {
            // Nothing masks orient or state here, so orient must stay within 0–7 and state within
            // 0–3, or they reach the bits above them. Example: class 1, material 4, orient 2,
            // state 1 gives 1 | 16 | 128 | 512 = 657.
            return (ushort)((byte)cls | ((byte)mat << 2) | (orient << 6) | (state << 9));
        }

        public static CellClass Cls(ushort c)    { return (CellClass)(c & 3); }
        public static CellMaterial Mat(ushort c) { return (CellMaterial)((c >> 2) & 0xF); }
        public static byte Orient(ushort c)      { return (byte)((c >> 6) & 7); }
        public static byte State(ushort c)       { return (byte)((c >> 9) & 3); }

        public static ushort WithState(ushort c, byte state)
        {
            // Clears only bits 9–10 before ORing the new state in, so class, material, orient and
            // both flags are kept; state must fit in two bits.
            return (ushort)((c & ~(3 << 9)) | (state << 9));
        }

        public static bool IsBurning(ushort c) { return (c & FlagBurning) != 0; }
        public static ushort WithBurning(ushort c, bool on)
        {
            // Each flag is a single bit above the state field, so setting or clearing it touches
            // no other field.
            return on ? (ushort)(c | FlagBurning) : (ushort)(c & ~FlagBurning);
        }

        public static bool IsCharred(ushort c) { return (c & FlagCharred) != 0; }
        public static ushort WithCharred(ushort c, bool on)
        {
            return on ? (ushort)(c | FlagCharred) : (ushort)(c & ~FlagCharred);
        }

        public static string MatName(CellMaterial m)
        {
            switch (m)
            {
                case CellMaterial.Terrain: return "Terrain";
                case CellMaterial.WoodSoft: return "Soft Wood";
                case CellMaterial.WoodHard: return "Hard Wood";
                case CellMaterial.Stone: return "Stone";
                case CellMaterial.Concrete: return "Concrete";
                case CellMaterial.MetalLight: return "Light Metal";
                case CellMaterial.MetalHeavy: return "Heavy Metal";
                // Any material value not listed above falls through to this name.
                default: return "Composite";
            }
        }

        /// <summary>
        /// Tests only the class bits, so a value with class 0 is empty whatever its material,
        /// orient or flag bits hold.
        /// </summary>
        public static bool IsSolid(ushort c)      { return (c & 3) != 0; }
        public static bool IsBlock(ushort c)      { return (c & 3) == (ushort)CellClass.Block; }
        public static bool IsSheet(ushort c)      { return (c & 3) == (ushort)CellClass.Sheet; }
        public static bool IsRubble(ushort c)     { return (c & 3) == (ushort)CellClass.Rubble; }
        /// <summary>
        /// Terrain needs both the Block class and the Terrain material; a Sheet or Rubble cell with
        /// that material is not terrain.
        /// </summary>
        public static bool IsTerrain(ushort c)    { return IsBlock(c) && Mat(c) == CellMaterial.Terrain; }
        /// <summary>Solid wall/beam cell: excludes the terrain shell AND rubble.</summary>
        public static bool IsStructural(ushort c) { return IsSolid(c) && !IsTerrain(c) && !IsRubble(c); }
    }
}
