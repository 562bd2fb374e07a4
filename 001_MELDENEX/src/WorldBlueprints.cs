using System.Collections.Generic;

namespace MELDENEX
{
    /// <summary>
    /// Map blueprints. This is the one authority for (a) every blueprint building's
    /// outline, materials and windows, (b) the seed-varied derelict fillers, and
    /// (c) the authored baseline grid built from them.
    ///
    /// Damage is baked into the cell state bits. Every blueprint wall, roof and floor
    /// cell is written with a deterministic weather state.
    /// </summary>
    public static class WorldBlueprints
    {
        #region Hearth house (10×8 stone box, door on the south wall, divider with a pantry gap)

        public const int HearthX = 9;
        public const int HearthZ = -20;
        public const int HearthW = 10;
        public const int HearthD = 8;
        public const int HearthDoorX0 = 13;    // door = the two center cells of the south wall
        public const int HearthDoorX1 = 14;
        public const int HearthDividerX = 15;  // interior divider column…
        // …with the pantry gap in it (cells Z=-17,-16 open in rows Y 0..1).

        #endregion

        #region Hold

        public const int HoldX = 56;
        public const int HoldZ = -78;
        public const int HoldW = 8;
        public const int HoldD = 6;
        public const int HoldDoorX0 = 59;
        public const int HoldDoorX1 = 60;

        #endregion

        #region Waystation (stone-base kiosk under a metal lean-to)

        public const int WayKioskX0 = 66;
        public const int WayKioskX1 = 73;
        public const int WayKioskZBack = 64;        // back wall…
        public const int WayKioskZSide0 = 62;       // …and the side walls
        public const int WayKioskZSide1 = 63;
        // lean-to: metal posts at four corners, sheet roof
        public const int WayCanopyX0 = 64;
        public const int WayCanopyX1 = 76;
        public const int WayCanopyZ0 = 56;
        public const int WayCanopyZ1 = 64;
        public const int WayCanopyY = 5;
        public const int WayPostH = 5;              // posts Y 0..4; roof Y5
        public const int WayBackWallH = 5;          // kiosk back wall Y 0..4

        #endregion

        public const int WallH = 3;
        public const int RoofSpanCells = 4;

        private const int FillerCount = 14;
        private const float FillerPoiClearance = 30f;
        private const float FillerSpacing = 22f;
        private const float FillerEdgeMargin = 10f;
        private const float TestFieldX0 = 28f;
        private const float TestFieldX1 = 45f;
        private const float TestFieldZ0 = -53f;
        private const float TestFieldZ1 = -34f;

        private const int PoiLightDam = 80;
        private const int PoiLightCrit = 15;
        private const int PoiModDam = 150;
        private const int PoiModCrit = 40;
        private const int WayStoneDam = 120;
        private const int WayStoneCrit = 25;
        private const int WayMetalDam = 180;
        private const int WayMetalCrit = 30;
        private const int WornDam = 220;
        private const int WornCrit = 60;
        private const int BreachedDam = 300;
        private const int BreachedCrit = 100;
        private const int CollapsedDam = 320;
        private const int CollapsedCrit = 120;
        private const int NearGapDamBonus = 250;
        private const int NearGapCritBonus = 300;
        private const int StubDam = 300;
        private const int StubCrit = 500;
        private const int RubbleSpillPerMille = 400;
        private const int RoofFallRubblePerMille = 300;

        private const uint SaltSprinkle = 5744613u;
        private const uint SaltSpill = 5968158u;
        private const uint SaltRoofFall = 4195482129u;

        #region Fillers (destroyable derelict shells)

        /// <summary>Raid condition of a filler shell.</summary>
        public enum RuinCondition : byte { Worn, Breached, Collapsed }

        public class FillerRuin
        {
            public int X;   // footprint min corner
            public int Z;
            public int W;   // footprint size along X (always even)
            public int D;   // footprint size along Z (always even)
            public int DoorSide;   // 0=S(−Z) 1=E(+X) 2=N(+Z) 3=W
            public CellMaterial Shell;
            public RuinCondition Condition;
            public int PropSeed;
            public int WeatherSeed;

            public float CenterX => X + W * 0.5f;
            public float CenterZ => Z + D * 0.5f;
        }

        public class Plan
        {
            public readonly List<FillerRuin> Ruins = new List<FillerRuin>();
        }

        private class Shell
        {
            public int X0;
            public int Z0;
            public int W;
            public int D;
            public CellMaterial Wall;
            public byte[,] H;
            public bool[,] Door;
            public bool[,] Win;
            public bool[,] RubbleAt;
            public bool[,] SpillAt;
            public int Dam;
            public int Crit;
            public int Seed;
            public CellMaterial Roof = CellMaterial.WoodSoft;
            public CellMaterial Floor = CellMaterial.WoodSoft;
        }

        private static Plan s_plan;
        private static int s_planSeed = int.MinValue;

        /// <summary>
        /// Derelict fillers: up to 14 seed-varied one-room shells with a condition each.
        /// The set is a pure function of the seed; placement rejection only thins the
        /// set, it never reshuffles it. The plan for the last seed is cached.
        /// </summary>
        public static Plan PlanFor(int seed)
        {
            if (s_planSeed == seed && s_plan != null) return s_plan;
            Plan plan = new Plan();

            // Fixed derivation from the seed, so the same seed always yields the same sequence of
            // rolls and the same fillers.
            System.Random fieldRng = new System.Random(seed * 31 + 17);

            // Guard caps the loop at 300 candidates, so a crowded field ends with fewer than 14
            // ruins instead of looping forever.
            int placed = 0, guard = 0;
            while (placed < FillerCount && guard++ < 300)
            {
                bool alongZ = fieldRng.NextDouble() < 0.5;
                float along = (float)(fieldRng.NextDouble() * 2.0 - 1.0) * 150f;
                float across = (12f + (float)fieldRng.NextDouble() * 30f)
                               * (fieldRng.NextDouble() < 0.5 ? -1f : 1f);
                // even footprint (min 6, max 10) so DoorColumns(W/2-1..W/2) is always
                // exactly two center cells.
                int fpE = 6 + fieldRng.Next(0, 3) * 2;               // 6/8/10
                int fpN = 6 + fieldRng.Next(0, 2) * 2;               // 6/8
                // Every roll is drawn before the spot test, so a rejected candidate uses the same
                // number of draws as an accepted one and later candidates are not shifted.
                int doorSide = fieldRng.Next(4);
                int shellRoll = fieldRng.Next(100);
                int condRoll = fieldRng.Next(100);
                int propSeed = fieldRng.Next();
                int weatherSeed = fieldRng.Next();
                // On east or west doors the two sizes swap, so the door wall still gets an even
                // length and a two-cell center door.
                if ((doorSide & 1) == 1) { (fpE, fpN) = (fpN, fpE); }
                float cx = alongZ ? across : along;
                float cz = alongZ ? along : across;

                // A rejected spot is skipped without retrying it, so rejection only removes ruins
                // from the sequence.
                if (!SpotFree(plan, cx, cz)) continue;

                // The corner is rounded from the center. With cx = 20.3 and fpE = 8, X =
                // round(16.3) = 16.
                plan.Ruins.Add(new FillerRuin
                {
                    X = (int)System.Math.Round(cx - fpE * 0.5),
                    Z = (int)System.Math.Round(cz - fpN * 0.5),
                    W = fpE,
                    D = fpN,
                    DoorSide = doorSide,
                    Shell = shellRoll < 50 ? CellMaterial.Stone
                          : shellRoll < 80 ? CellMaterial.WoodHard
                          : CellMaterial.Concrete,
                    Condition = condRoll < 25 ? RuinCondition.Worn
                              : condRoll < 70 ? RuinCondition.Breached
                              : RuinCondition.Collapsed,
                    PropSeed = propSeed,
                    WeatherSeed = weatherSeed,
                });
                placed++;
            }

            // Only the most recent seed is cached, so alternating between two seeds rebuilds the
            // plan on every call.
            s_plan = plan;
            s_planSeed = seed;
            return plan;
        }

        private static bool SpotFree(Plan plan, float cx, float cz)
        {
            float field = 175f;
            // Centers must fall within ±175 on both axes. Rolls reach 150 along and 42 across, so
            // only centers beyond 175 are rejected.
            if (System.Math.Abs(cx) > field || System.Math.Abs(cz) > field) return false;

            // ≥30 m from every POI clearing.
            (float px, float pz)[] pois =
            {
                (14f, -16f), (70f, 60f), (-80f, -70f), (60f, -75f),
                (-50f, 40f), (0f, -26f), (4.5f, 84f),
            };
            foreach (var p in pois)
            {
                float dx = cx - p.px, dz = cz - p.pz;
                // Squared distances are compared, which avoids a square root. 30 m of clearance
                // means dx²+dz² < 900.
                if (dx * dx + dz * dz < FillerPoiClearance * FillerPoiClearance) return false;
            }

            // Field-test area exclusion, padded by 6 m on every side.
            if (cx > TestFieldX0 - 6f && cx < TestFieldX1 + 6f && cz > TestFieldZ0 - 6f && cz < TestFieldZ1 + 6f) return false;

            // Keep shells apart from each other.
            foreach (var other in plan.Ruins)
            {
                float dx = cx - other.CenterX, dz = cz - other.CenterZ;
                // Spacing is measured against the centers of ruins already placed, so the order of
                // placement decides which of two close candidates survives.
                if (dx * dx + dz * dz < FillerSpacing * FillerSpacing) return false;
            }
            return true;
        }

        /// <summary>
        /// True when the world point lies within <paramref name="clearance"/> of the hearth
        /// house, the hold, the waystation canopy or any filler footprint for this seed.
        /// </summary>
        public static bool OverlapsBuilding(int seed, float wx, float wz, float clearance)
        {
            // house + hold footprints
            if (RectNear(wx, wz, HearthX, HearthZ, HearthW, HearthD, clearance)) return true;
            if (RectNear(wx, wz, HoldX, HoldZ, HoldW, HoldD, clearance)) return true;
            // The canopy constants are inclusive cell bounds, so its width is X1 - X0 + 1 = 13
            // cells.
            if (RectNear(wx, wz, WayCanopyX0, WayCanopyZ0, WayCanopyX1 - WayCanopyX0 + 1, WayCanopyZ1 - WayCanopyZ0 + 1, clearance)) return true;

            // fillers
            Plan plan = PlanFor(seed);
            foreach (FillerRuin r in plan.Ruins)
                if (RectNear(wx, wz, r.X, r.Z, r.W, r.D, clearance)) return true;
            return false;
        }

        private static bool RectNear(float px, float pz, int x0, int z0, int w, int d, float clearance)
        {
            // Distance from the point to the rectangle edge, and 0 inside it. The far edge is x0 +
            // w, so the rectangle covers whole cells.
            float dx = System.Math.Max(System.Math.Max(x0 - px, 0f), px - (x0 + w));
            float dz = System.Math.Max(System.Math.Max(z0 - pz, 0f), pz - (z0 + d));
            return dx * dx + dz * dz < clearance * clearance;
        }

        #endregion

        #region Static geometry author (the exact authored world)

        /// <summary>
        /// Posts sit one cell in from the canopy X ends, and the far Z posts sit one cell in from
        /// Z1.
        /// </summary>
        private static readonly int[] WayPostX = { WayCanopyX0 + 1, WayCanopyX1 - 1, WayCanopyX0 + 1, WayCanopyX1 - 1 };  // (65,75,65,75)
        private static readonly int[] WayPostZ = { WayCanopyZ0, WayCanopyZ0, WayCanopyZ1 - 1, WayCanopyZ1 - 1 };            // (56,56,63,63)

        private static CellGrid s_baseline;
        private static int s_baselineSeed = int.MinValue;

        /// <summary>Authored default grid for this seed: blueprint geometry + fillers.</summary>
        public static CellGrid BaselineFor(int seed)
        {
            // As with the plan, one grid is cached for the last seed. Callers share that instance,
            // so writing to it changes the baseline.
            if (s_baselineSeed != seed || s_baseline == null)
            {
                s_baseline = new CellGrid();
                WriteBaseline(s_baseline, seed);
                s_baselineSeed = seed;
            }
            return s_baseline;
        }

        /// <summary>
        /// Writes blueprint geometry + fillers into an (assumed empty) grid.
        /// Weather damage rides the state bits of the written cells.
        /// </summary>
        public static void WriteBaseline(CellGrid grid, int seed)
        {
            // Stamps write cells with Set and later ones overwrite earlier ones, so overlapping
            // footprints resolve in favour of the ruins.
            StampHearthHouse(grid, seed);
            StampWaystation(grid, seed);
            StampHoldout(grid, seed);
            foreach (FillerRuin r in PlanFor(seed).Ruins) StampRuin(grid, seed, r);
        }

        private static void StampHearthHouse(CellGrid g, int seed)
        {
            int x0 = HearthX, z0 = HearthZ, w = HearthW, d = HearthD;
            Shell s = NewShell(x0, z0, w, d, CellMaterial.Stone, PoiLightDam, PoiLightCrit, seed);

            // south door
            SetDoor(s, HearthDoorX0 - x0, 0);
            SetDoor(s, HearthDoorX1 - x0, 0);

            // single-cell windows on the north and east walls
            s.Win[4, 7] = true;
            s.Win[9, 4] = true;

            EmitShell(g, s);

            // pantry divider + gap (cells Z=-17,-16 open in rows Y 0..1).
            for (int z = z0 + 1; z <= z0 + 6; z++)
            {
                bool gap = z == z0 + 3 || z == z0 + 4;
                for (int y = 0; y < 3; y++)
                {
                    // Gap is local j 3..4, which is Z = -17 and -16 with HearthZ = -20. It stays
                    // open in rows 0..1 and is walled at row 2.
                    if (gap && y <= 1) continue;
                    g.Set(HearthDividerX, y, z, Weathered(
                        Cell.Make(CellClass.Block, CellMaterial.Stone, 0, 0), seed, HearthDividerX, y, z, PoiLightDam, PoiLightCrit));
                }
            }
        }
        
        private static void StampHoldout(CellGrid g, int seed)
        {
            int x0 = HoldX, z0 = HoldZ, w = HoldW, d = HoldD;
            Shell s = NewShell(x0, z0, w, d, CellMaterial.Stone, PoiModDam, PoiModCrit, seed);
            SetDoor(s, HoldDoorX0 - x0, 0);
            SetDoor(s, HoldDoorX1 - x0, 0);
            s.Win[4, 5] = true;
            s.Win[7, 3] = true;
            EmitShell(g, s);
        }

        private static void StampWaystation(CellGrid g, int seed)
        {
            // Stone base + open metal roof over the kiosk.
            ushort stone = Cell.Make(CellClass.Block, CellMaterial.Stone, 0, 0);
            ushort metalLight = Cell.Make(CellClass.Block, CellMaterial.MetalLight, 0, 0);
            ushort metalSheet = Cell.Make(CellClass.Sheet, CellMaterial.MetalLight, 0, 0);

            // Stone base: back wall (Y 0..4) + side walls for Z 62..63 (Y 0..2).
            for (int x = WayKioskX0; x <= WayKioskX1; x++)
                for (int y = 0; y < WayBackWallH; y++)
                    g.Set(x, y, WayKioskZBack, Weathered(stone, seed, x, y, WayKioskZBack, WayStoneDam, WayStoneCrit));
            // Side walls are three cells high, lower than the five-cell back wall.
            foreach (int x in new[] { WayKioskX0, WayKioskX1 })
                for (int z = WayKioskZSide0; z <= WayKioskZSide1; z++)
                    for (int y = 0; y < 3; y++)
                        g.Set(x, y, z, Weathered(stone, seed, x, y, z, WayStoneDam, WayStoneCrit));

            // Metal lean-to: corner posts + sheet roof.
            for (int p = 0; p < WayPostX.Length; p++)
                for (int y = 0; y < WayPostH; y++)
                    g.Set(WayPostX[p], y, WayPostZ[p], Weathered(metalLight, seed, WayPostX[p], y, WayPostZ[p], WayMetalDam, WayMetalCrit));
            // Roof covers the whole canopy rectangle at Y 5, right above the five-cell posts (Y
            // 0..4).
            for (int x = WayCanopyX0; x <= WayCanopyX1; x++)
                for (int z = WayCanopyZ0; z <= WayCanopyZ1; z++)
                    g.Set(x, WayCanopyY, z, Weathered(metalSheet, seed, x, WayCanopyY, z, WayMetalDam, WayMetalCrit));
        }

        private static void StampRuin(CellGrid g, int seed, FillerRuin r)
        {
            (int wallDam, int wallCrit) = r.Condition switch
            {
                RuinCondition.Breached => (BreachedDam, BreachedCrit),
                RuinCondition.Collapsed => (CollapsedDam, CollapsedCrit),
                _ => (WornDam, WornCrit)
            };

            Shell s = NewShell(r.X, r.Z, r.W, r.D, r.Shell, wallDam, wallCrit, seed);
            // Per-ruin stream, so window and damage rolls depend only on WeatherSeed and not on
            // the other ruins.
            System.Random rng = new System.Random(r.WeatherSeed);

            // every shell gets its designed door
            foreach ((int dx0, int dz0) in DoorColumns(r)) SetDoor(s, dx0, dz0);

            // one window on each non-door side long enough for it
            for (int side = 0; side < 4; side++)
            {
                if (side == r.DoorSide) continue;
                int sideLen = SideLength(s, side);
                // Windows never go in a corner cell. ci falls in 1..sideLen-2, so a side of length
                // 6 puts its window at index 1..4.
                if (sideLen < 4) continue;
                // Window positions are random only along the wall, so a window can land in the
                // same cell on different ruins sharing a seed.
                int ci = 1 + rng.Next(sideLen - 2);
                (int wx, int wz) = SideCell(s, side, ci);
                s.Win[wx, wz] = true;
            }

            switch (r.Condition)
            {
                case RuinCondition.Breached:
                    {
                        // one or two 2–3 cell wall spans knocked down to the floor
                        int openings = 1 + (rng.Next(100) < 40 ? 1 : 0);
                        for (int o = 0; o < openings; o++)
                        {
                            int side = PickNonDoorSide(r, rng);
                            int sideLen = SideLength(s, side);
                            int spanLen = 2 + rng.Next(2);
                            // The span shrinks to 2 when three cells won't fit between the
                            // corners. On side length 6, span 3 leaves 6-2-3 = 1, so it stays 3.
                            if (sideLen - 2 - spanLen < 1) spanLen = 2;
                            // start falls in 1..sideLen-1-spanLen. The t < sideLen-1 bound also
                            // keeps the far corner standing.
                            int start = 1 + rng.Next(System.Math.Max(1, sideLen - 1 - spanLen));
                            for (int t = start; t < start + spanLen && t < sideLen - 1; t++)
                            {
                                (int bx, int bz) = SideCell(s, side, t);
                                // Height 0 removes the wall column entirely, and RubbleAt marks it
                                // for floor rubble in EmitShell.
                                s.H[bx, bz] = 0;
                                s.RubbleAt[bx, bz] = true;
                            }
                        }
                        break;
                    }
                case RuinCondition.Collapsed:
                    {
                        // One corner knocked down to stubs: every perimeter cell within
                        // 2–3 cells (Manhattan) of the picked corner, with a spill inward.
                        int notch = rng.Next(4);
                        int reach = 2 + rng.Next(2);
                        // Corner indices run 0 = (0,0), 1 = (W-1,0), 2 = (W-1,D-1) and 3 =
                        // (0,D-1).
                        int cornerI = notch == 1 || notch == 2 ? s.W - 1 : 0;
                        int cornerJ = notch >= 2 ? s.D - 1 : 0;
                        for (int ci = 0; ci < s.W; ci++)
                            for (int cj = 0; cj < s.D; cj++)
                            {
                                if (!IsPerimeter(s, ci, cj)) continue;
                                if (System.Math.Abs(ci - cornerI) + System.Math.Abs(cj - cornerJ) > reach) continue;
                                if (s.Door[ci, cj]) continue;   // never demolish a blueprint door
                                // Height 1 makes a stub. EmitShell then gives it StubDam and
                                // StubCrit instead of the condition's weathering.
                                s.H[ci, cj] = 1;
                                s.Win[ci, cj] = false;
                                // Spill target is one cell inward from the edge. Corner cells move
                                // diagonally, and non-perimeter targets are marked for a seeded
                                // spill roll.
                                int spillI = ci == 0 ? 1 : (ci == s.W - 1 ? s.W - 2 : ci);
                                int spillJ = cj == 0 ? 1 : (cj == s.D - 1 ? s.D - 2 : cj);
                                if (!IsPerimeter(s, spillI, spillJ)) s.SpillAt[spillI, spillJ] = true;
                            }
                        break;
                    }
            }


            EmitShell(g, s);
        }

        /// <summary>
        /// Starts every perimeter cell at WallH and the interior at 0. Interior cells later become
        /// floor, not wall.
        /// </summary>
        private static Shell NewShell(int x0, int z0, int w, int d, CellMaterial wall, int dam, int crit, int seed)
        {
            Shell s = new Shell
            {
                X0 = x0,
                Z0 = z0,
                W = w,
                D = d,
                Wall = wall,
                H = new byte[w, d],
                Door = new bool[w, d],
                Win = new bool[w, d],
                RubbleAt = new bool[w, d],
                SpillAt = new bool[w, d],
                Dam = dam,
                Crit = crit,
                Seed = seed,
            };
            // default perimeter = full-height wall at every cell
            for (int i = 0; i < w; i++)
                for (int j = 0; j < d; j++)
                    if (IsPerimeter(s, i, j)) s.H[i, j] = WallH;
            return s;
        }

        private static bool IsPerimeter(Shell s, int i, int j) => i == 0 || i == s.W - 1 || j == 0 || j == s.D - 1;
        private static void SetDoor(Shell s, int i, int j) => s.Door[i, j] = true;

        public static IEnumerable<(int i, int j)> DoorColumns(FillerRuin r)
        {
            switch (r.DoorSide)
            {
                // W and D are even, so W/2-1 and W/2 are the two center cells. For W = 8 that
                // gives cells 3 and 4.
                case 0: yield return (r.W / 2 - 1, 0); yield return (r.W / 2, 0); break;
                case 1: yield return (r.W - 1, r.D / 2 - 1); yield return (r.W - 1, r.D / 2); break;
                case 2: yield return (r.W / 2 - 1, r.D - 1); yield return (r.W / 2, r.D - 1); break;
                default: yield return (0, r.D / 2 - 1); yield return (0, r.D / 2); break;
            }
        }

        private static int SideLength(Shell s, int side) => (side & 1) == 1 ? s.D : s.W;

        private static (int i, int j) SideCell(Shell s, int side, int c)
        {
            switch (side)
            {
                case 0: return (c, 0);
                case 1: return (s.W - 1, c);
                case 2: return (c, s.D - 1);
                default: return (0, c);
            }
        }

        private static int PickNonDoorSide(FillerRuin r, System.Random rng)
        {
            int pick = rng.Next(3);             // one of the three other sides
            // Skips the door side. With DoorSide = 1, picks 0,1,2 map to sides 0,2,3.
            return pick >= r.DoorSide ? pick + 1 : pick;
        }

        /// <summary>
        /// Writes a Shell: (1) windows next to a gap are dropped, (2) perimeter columns of
        /// H wall blocks (door cells open in rows 0..1, window cells open in row 1; stubs
        /// and gap neighbours get heavier weathering) and floor sheets inside, (3) rubble
        /// and spills, (4) the roof and roof-fall rubble. Weathering bakes damage into the
        /// cell state bits.
        /// </summary>
        private static void EmitShell(CellGrid g, Shell s)
        {
            // (1) a window beside a gap is not kept
            for (int i = 0; i < s.W; i++)
                for (int j = 0; j < s.D; j++)
                    if (s.Win[i, j] && NearGap(s, i, j)) s.Win[i, j] = false;

            // (2) write
            for (int i = 0; i < s.W; i++)
            {
                for (int j = 0; j < s.D; j++)
                {
                    int x = s.X0 + i, z = s.Z0 + j;
                    if (IsPerimeter(s, i, j))
                    {
                        int h = s.H[i, j];
                        bool stub = h == 1;
                        bool nearBreach = NearGap(s, i, j);
                        // Stubs replace the base damage chance outright. Walls next to a gap add
                        // the bonus on top, e.g. worn 220+250 = 470 and 60+300 = 360 per mille.
                        int dam = s.Dam + (stub ? (StubDam - s.Dam) : (nearBreach ? NearGapDamBonus : 0));
                        int crit = s.Crit + (stub ? (StubCrit - s.Crit) : (nearBreach ? NearGapCritBonus : 0));
                        for (int y = 0; y < h; y++)
                        {
                            // Door cells stay open in rows 0..1, so a wall of full height WallH
                            // keeps only its row-2 lintel.
                            if (s.Door[i, j] && y <= 1) continue;
                            if (s.Win[i, j] && y == 1) continue;
                            g.Set(x, y, z, Weathered(
                                Cell.Make(CellClass.Block, s.Wall, 0, 0), s.Seed, x, y, z, dam, crit));
                        }
                    }
                    else
                    {
                        // Floor sheets get half the damage chance and never a critical state.
                        g.Set(x, 0, z, Weathered(
                            Cell.Make(CellClass.Sheet, s.Floor, 0, 0), s.Seed, x, 0, z, s.Dam / 2, 0));
                    }
                }
            }

            // (3) rubble: a felled wall cell leaves rubble and may spill one cell inward
            for (int i = 0; i < s.W; i++)
                for (int j = 0; j < s.D; j++)
                {
                    int x = s.X0 + i, z = s.Z0 + j;
                    if (s.RubbleAt[i, j])
                    {
                        // Rubble overwrites the floor layer at y 0, and the column above it is
                        // already empty since H is 0.
                        g.Set(x, 0, z, Cell.Make(CellClass.Rubble, s.Wall, 0, 0));
                        int ii = i == 0 ? 1 : (i == s.W - 1 ? s.W - 2 : i);
                        int jj = j == 0 ? 1 : (j == s.D - 1 ? s.D - 2 : j);
                        // Spill happens only when the inward step actually moved into the
                        // interior, and then with a 400 per mille roll.
                        if ((ii != i || jj != j) && !IsPerimeter(s, ii, jj)
                            && CellHash(s.Seed, s.X0 + ii, 0, s.Z0 + jj, SaltSpill) % 1000 < RubbleSpillPerMille)
                            g.Set(s.X0 + ii, 0, s.Z0 + jj, Cell.Make(CellClass.Rubble, s.Wall, 0, 0));
                    }
                    else if (s.SpillAt[i, j] && CellHash(s.Seed, x, 0, z, SaltSpill) % 1000 < RubbleSpillPerMille)
                    {
                        g.Set(x, 0, z, Cell.Make(CellClass.Rubble, s.Wall, 0, 0));
                    }
                }

            // (4) roof (Y=3): weathered sheet within reach of the full-height walls; past
            // that a seeded scatter of roof-fall rubble on the floor.
            int[,] roofDist = RoofDistances(s);
            for (int i = 0; i < s.W; i++)
                for (int j = 0; j < s.D; j++)
                {
                    int x = s.X0 + i, z = s.Z0 + j;
                    // Roof covers cells within 4 steps of a standing full wall. Footprints are at
                    // most 10 wide, so a small shell is fully covered unless it lost walls.
                    if (roofDist[i, j] >= 0 && roofDist[i, j] <= RoofSpanCells)
                    {
                        g.Set(x, WallH, z, Weathered(
                            Cell.Make(CellClass.Sheet, s.Roof, 0, 0), s.Seed, x, WallH, z, s.Dam, s.Crit / 2));
                    }
                    else if (!IsPerimeter(s, i, j) && Cell.IsSheet(g.Get(x, 0, z))
                             && CellHash(s.Seed, x, 0, z, SaltRoofFall) % 1000 < RoofFallRubblePerMille)
                    {
                        // roof-fall into the room: rubble at floor level
                        g.Set(x, 0, z, Cell.Make(CellClass.Rubble, s.Roof, 0, 0));
                    }
                }
        }

        /// <summary>True when an orthogonal perimeter neighbour is lower than a full wall (a gap or a stub).</summary>
        private static bool NearGap(Shell s, int i, int j)
        {
            foreach ((int ni, int nj) in new[] { (i + 1, j), (i - 1, j), (i, j + 1), (i, j - 1) })
            {
                if (ni < 0 || ni >= s.W || nj < 0 || nj >= s.D) continue;
                // Only perimeter neighbours count, so interior floor cells (height 0) never make a
                // wall count as near a gap.
                if (IsPerimeter(s, ni, nj) && s.H[ni, nj] < WallH) return true;
            }
            return false;
        }

        /// <summary>BFS from the shell's full-height wall cells over the whole footprint:
        /// the distance in cells to the nearest such wall, -1 where none is reachable.</summary>
        private static int[,] RoofDistances(Shell s)
        {
            int[,] dist = new int[s.W, s.D];
            Queue<(int i, int j)> queue = new Queue<(int i, int j)>();
            for (int i = 0; i < s.W; i++)
                for (int j = 0; j < s.D; j++)
                {
                    dist[i, j] = -1;
                    // Full-height perimeter cells seed the search at 0. If a shell had none, every
                    // cell would stay -1 and get no roof.
                    if (IsPerimeter(s, i, j) && s.H[i, j] >= WallH)
                    {
                        dist[i, j] = 0;
                        queue.Enqueue((i, j));
                    }
                }
            while (queue.Count > 0)
            {
                (int i, int j) = queue.Dequeue();
                foreach ((int ni, int nj) in new[] { (i + 1, j), (i - 1, j), (i, j + 1), (i, j - 1) })
                {
                    if (ni < 0 || ni >= s.W || nj < 0 || nj >= s.D) continue;
                    if (dist[ni, nj] >= 0) continue;
                    // Multi-source BFS, so the first distance set is the shortest one to any full
                    // wall.
                    dist[ni, nj] = dist[i, j] + 1;
                    queue.Enqueue((ni, nj));
                }
            }
            return dist;
        }

        private static ushort Weathered(ushort v, int seed, int x, int y, int z, int damPerMille, int critPerMille)
        {
            // 0..999 roll. Below crit gives state 2, below crit+dam gives state 1. For 80/15:
            // rolls 0..14 give 2, 15..94 give 1.
            uint roll = CellHash(seed, x, y, z, SaltSprinkle) % 1000u;
            if (roll < (uint)critPerMille) return Cell.WithState(v, 2);
            if (roll < (uint)(critPerMille + damPerMille)) return Cell.WithState(v, 1);
            return v;
        }

        private static uint CellHash(int seed, int x, int y, int z, uint salt)
        {
            // Hash arithmetic is meant to wrap on overflow, and unchecked keeps it from throwing.
            unchecked
            {
                // FNV-1a style mixing over seed, coordinates and salt. Different salts give
                // independent rolls for the same cell.
                uint h = 2166136261u ^ (uint)seed;
                h = (h ^ (uint)x) * 16777619u;
                h = (h ^ (uint)y) * 16777619u;
                h = (h ^ (uint)z) * 16777619u;
                h = (h ^ salt) * 16777619u;
                // Final shift-multiply mixing so the low digits used by % 1000 depend on every
                // input.
                h ^= h >> 15; h *= 0x85ebca6bu; h ^= h >> 13;
                return h;
            }
        }
        #endregion
    }
}
