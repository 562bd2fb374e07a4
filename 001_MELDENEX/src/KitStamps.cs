using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>Maps a kit-piece id to voxel stamp cells.</summary>
    public static class KitStamps
    {
        /// <summary>
        /// One story is 2.4 m over 3 cells, so one cell is 0.8 m tall.
        /// </summary>
        private const int StoryCells = 3;   // cells per 2.4 m story
        private static readonly Dictionary<string, Ingredient[]> s_costCache = new Dictionary<string, Ingredient[]>();
        /// <summary>
        /// Shared scratch list used only by CostFor; it is not safe to use from more than one
        /// thread.
        /// </summary>
        private static readonly List<StampCell> s_scratch = new List<StampCell>(8);

        public struct StampCell
        {
            public int X, Y, Z;
            public ushort Value;
            /// <summary>Set on the bottom row of wall stamps.</summary>
            public bool MayReplacePlate;
        }

        // ---- public api ------------------------------------------------------

        public static bool IsStamp(string pieceId) => pieceId == "foundation" || pieceId == "wall"
            || pieceId == "doorway" || pieceId == "window_wall" || pieceId == "roof";

        /// <summary>Cells one kit piece stamps. The story offset comes from pos.y in steps of 2.4.</summary>
        public static void CellsFor(string pieceId, Vector3 pos, float yaw, List<StampCell> cells)
        {
            cells.Clear();
            // Story index comes from height, clamped to 0 below ground. Example: pos.y = 2.4 gives
            // story 1, baseY = 3.
            int baseY = Mathf.Max(0, Mathf.RoundToInt(pos.y / GameConfig.BuildWallHeight)) * StoryCells;
            // Yaw is snapped to quarter turns; & 3 folds 360 back to 0. Example: yaw 270 gives q =
            // 3, so the piece runs along Z.
            int q = Mathf.RoundToInt(Mathf.Repeat(yaw, 360f) / 90f) & 3;
            bool alongX = (q & 1) == 0;  // built at 0/180: the piece runs along X

            switch (pieceId)
            {
                case "foundation":
                case "roof":
                    // Ground platform / ceiling slab: a 2 x 2 sheet of soft wood at the slab layer.
                    int px = Mathf.RoundToInt(pos.x);
                    int pz = Mathf.RoundToInt(pos.z);
                    ushort plate = Cell.Make(CellClass.Sheet, CellMaterial.WoodSoft, 0, 0);
                    // The 2 x 2 slab covers cells px-1..px and pz-1..pz on the story's bottom row.
                    for (int dz = -1; dz <= 0; dz++)
                        for (int dx = -1; dx <= 0; dx++)
                            cells.Add(new StampCell { X = px + dx, Y = baseY, Z = pz + dz, Value = plate });
                    break;

                default:
                    // Two columns of hard wood along the piece's line.
                    byte orient = alongX ? (byte)2 : (byte)1;
                    ushort woodHard = Cell.Make(CellClass.Sheet, CellMaterial.WoodHard, orient, 0);
                    int oxL, ozL, oxR, ozR;
                    if (alongX)
                    {
                        int ox = Mathf.RoundToInt(pos.x) - 1, oz = Mathf.RoundToInt(pos.z);
                        oxL = ox; ozL = oz; oxR = ox + 1; ozR = oz;
                    }
                    else
                    {
                        int ox = Mathf.RoundToInt(pos.x), oz = Mathf.RoundToInt(pos.z) - 1;
                        oxL = ox; ozL = oz; oxR = ox; ozR = oz + 1;
                    }
                    bool isDoorway = pieceId == "doorway";
                    bool isWindow = pieceId == "window_wall";
                    for (int dy = 0; dy < StoryCells; dy++)
                    {
                        // A doorway stamps only the top row (dy = 2), leaving both columns open
                        // below it.
                        if (isDoorway && dy <= 1) continue;  // open below the lintel cell -- the passage
                        bool foundationRow = dy == 0;
                        if (!(isWindow && dy == 1))  // open middle cell on the left column = the window aperture
                            cells.Add(new StampCell { X = oxL, Y = baseY + dy, Z = ozL, Value = woodHard, MayReplacePlate = foundationRow });
                        cells.Add(new StampCell { X = oxR, Y = baseY + dy, Z = ozR, Value = woodHard, MayReplacePlate = foundationRow });
                    }
                    break;
            }
        }

        /// <summary>Per-material cost of one cell set, memoised per kit id (a kit's cost never changes).</summary>
        public static Ingredient[] CostFor(string pieceId)
        {
            if (s_costCache.TryGetValue(pieceId, out Ingredient[] cached)) return cached;
            // Roof cost is measured at story 1 to match where roofs sit; the cost does not depend
            // on position, since the cell count is the same.
            Vector3 pos = pieceId == "roof" ? new Vector3(0f, GameConfig.BuildWallHeight, 0f) : Vector3.zero;
            CellsFor(pieceId, pos, 0f, s_scratch);
            var counts = new Dictionary<string, int>();
            foreach (StampCell c in s_scratch)
            {
                Ingredient[] cost = MaterialDatabase.CostOf(Cell.Cls(c.Value), Cell.Mat(c.Value));
                // Cells with no material cost add nothing; a piece where no cell has a cost gets
                // an empty array.
                if (cost == null) continue;
                foreach (Ingredient ing in cost)
                    counts[ing.itemId] = counts.TryGetValue(ing.itemId, out int n) ? n + ing.count : ing.count;
            }
            var result = new Ingredient[counts.Count];
            int i = 0;
            foreach (var kv in counts) result[i++] = new Ingredient(kv.Key, kv.Value);
            s_costCache[pieceId] = result;
            return result;
        }

        /// <summary>A legacy structure save as its cell set, with a damage state (0, 1 or 2) taken from its hp.</summary>
        public static void LegacyCells(StructureSave save, List<StampCell> cells)
        {
            CellsFor(save.pieceId, save.position, save.yaw, cells);
            BuildPieceDef def = BuildPieceDatabase.Get(save.pieceId);
            // A missing def or zero MaxHp counts as full hp, so the cells keep state 0.
            float frac = def != null && def.MaxHp > 0f ? Mathf.Clamp01(save.hp / def.MaxHp) : 1f;
            // Thirds of hp: above 2/3 is state 0, above 1/3 is state 1, and the rest is state 2.
            // Example: 50% gives state 1.
            byte state = frac > 2f / 3f ? (byte)0
                : frac > 1f / 3f ? (byte)1 : (byte)2;
            // Undamaged pieces keep the values CellsFor gave them unchanged.
            if (state == 0) return;
            for (int i = 0; i < cells.Count; i++)
            {
                StampCell c = cells[i];
                c.Value = Cell.WithState(c.Value, state);
                // StampCell is a struct, so the changed copy must be written back into the list.
                cells[i] = c;
            }
        }

        /// <summary>The center of the cell set.</summary>
        public static Vector3 CenterOf(List<StampCell> cells)
        {
            // An empty set returns the origin rather than dividing by zero.
            if (cells.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            // Each cell is measured from its centre, so 0.5 is added on every axis.
            foreach (StampCell c in cells) sum += new Vector3(c.X + .5f, c.Y + .5f, c.Z + .5f);
            return sum / cells.Count;
        }
    }
}
