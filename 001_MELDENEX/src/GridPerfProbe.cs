using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Headless stress launch (`-gridperf`). Re-solves the real town and tears part of it down, then builds a
    /// synthetic town of 289 houses, runs the initial full solve, removes the ground-floor walls of the central
    /// houses and records per-tick solver cost. Writes results.json under persistentDataPath/gridperf (override
    /// with -gridperfout DIR) and quits with exit code 0 on pass, 1 on fail.
    /// </summary>
    public class GridPerfProbe : MonoBehaviour
    {
        /// <summary>
        /// Checked on every read; the match on "-gridperf" ignores case.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                foreach (var a in Environment.GetCommandLineArgs())
                    if (string.Equals(a, "-gridperf", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }
        public static bool Active { get; private set; }

        static string ArgValue(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so that args[i + 1] is always in range; a flag
            // given as the last argument returns null.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        void Start()
        {
            // Stays true from Start until just before the quit, so other code can tell a probe run
            // is in progress.
            Active = true;
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            // Waits up to 30 s for the world to exist; after a timeout the run still goes on and
            // may meet a null instance.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (WorldGenerator.Instance == null && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(2f);               // let the streamers and ticks settle

            var gs = GridSystem.Instance;
            var res = new Results();
            res.build = Application.version + " " + (Net.Headless ? "headless" : "client");
            // Real-town baseline first
            res.realNavBakeMs = BuildingSystem.LastNavBakeMs;
            gs.Grid.CountCells(out _, out long realStructural);
            res.realCells = realStructural;
            gs.Solver.ResetStats();
            int realFailedBefore = gs.Solver.CellsFailed;
            var swReal = Stopwatch.StartNew();
            gs.Solver.MarkAllDirty();
            // Solves at once with a cap of 200000; the loop below then waits up to 60 s for any
            // work that is left.
            gs.Solver.SolveAllNow(200000);
            res.realSolveTotalMs = swReal.Elapsed.TotalMilliseconds;
            swReal.Restart();
            while (gs.Solver.HasWork && swReal.Elapsed.TotalSeconds < 60) yield return null;
            // Failures after re-solving the untouched town; anything above zero fails the
            // real-town check.
            res.realGenFallout = gs.Solver.CellsFailed - realFailedBefore;   // healthy town must be 0
            UnityEngine.Debug.Log($"[GridPerf] REAL town: {res.realCells} cells, navBake {res.realNavBakeMs:0} ms, re-solve {res.realSolveTotalMs:0} ms, gen-fallout {res.realGenFallout}.");
            // Real collapse: tear a wall band and a strip, settle, record the per-tick cost and the join diff size.
            gs.Solver.ResetStats();
            int realDestroyedBefore = gs.Solver.CellsFailed;
            int realRemoved = 0;
            // Removes a wall band at z=-20 for x 9..18 and a strip at x=9 for z -19..-13, so up to
            // 17 cells in total.
            for (int x = 9; x <= 18; x++) if (gs.ServerTryRemove(x, 0, -20, null, out _, out string _)) realRemoved++;
            for (int z = -19; z <= -13; z++) if (gs.ServerTryRemove(9, 0, z, null, out _, out _)) realRemoved++;
            res.realCollapseRemoved = realRemoved;
            swReal.Restart();
            while (gs.Solver.HasWork && swReal.Elapsed.TotalSeconds < 120) yield return null;
            res.realCollapseDestroyed = gs.Solver.CellsFailed - realDestroyedBefore;
            res.realCollapseAvgTickMs = gs.Solver.AvgTickMs;
            res.realCollapseMaxTickMs = gs.Solver.MaxTickMs;
            // the join diff against the world's baseline, with the collapse state live
            var joinDiff = GridDiff.ExtractCellDiff(gs.Grid, WorldBlueprints.BaselineFor(WorldGenerator.Instance.Seed));
            res.realJoinDiffCells = joinDiff.Count;
            res.realJoinDiffBytes = GridDiff.Serialize(joinDiff).Length;
            UnityEngine.Debug.Log($"[GridPerf] REAL collapse: removed {res.realCollapseRemoved}, cascaded {res.realCollapseDestroyed}; avg {res.realCollapseAvgTickMs:0.00} / max {res.realCollapseMaxTickMs:0.00} ms; join diff {res.realJoinDiffCells} cells / {res.realJoinDiffBytes} B.");
            // then the synthetic lattice (fresh grid)
            gs.ResetImmediate();
            UnityEngine.Debug.Log("[GridPerf] Real town cleared - building the synthetic lattice...");
            var sw = Stopwatch.StartNew();
            res.buildings = BuildTown(gs);
            // Compacts before timing stops and before counting memory, so gridBytes reflects the
            // compacted layout.
            gs.Grid.CompactAll();
            res.townBuildMs = sw.Elapsed.TotalMilliseconds;
            gs.Grid.CountCells(out _, out long structural);
            res.cells = (int)structural;
            res.chunks = gs.Grid.Chunks.Count;
            res.gridBytes = gs.Grid.MemoryBytes();
            UnityEngine.Debug.Log($"[GridPerf] Town: {res.buildings} buildings, {res.cells} structural cells, {res.chunks} chunks, {res.gridBytes / 1024} KB, built in {res.townBuildMs:0} ms.");

            // Initial full solve (mark everything dirty, time until settled)
            gs.Solver.ResetStats();
            gs.Solver.MarkAllDirty();
            int failedBefore = TotalFailed(gs);
            sw.Restart();
            res.initialSolveRegions = gs.Solver.SolveAllNow(200000);
            res.initialSolveTotalMs = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
            while (gs.Solver.HasWork && sw.Elapsed.TotalSeconds < 120) yield return null;
            res.genFallout = gs.Solver.CellsFailed - failedBefore;
            UnityEngine.Debug.Log($"[GridPerf] Initial solve: {res.initialSolveTotalMs:0} ms total, {res.initialSolveRegions} regions, gen-fallout {res.genFallout}.");

            // Collapse: knock out the ground-floor walls of the central houses and let the solver cascade.
            gs.Solver.ResetStats();
            int destroyedBefore = TotalFailed(gs);
            res.collapseRemoved = KnockOutWalls(gs);
            sw.Restart();
            while (gs.Solver.HasWork && sw.Elapsed.TotalSeconds < 180) yield return null;
            res.collapseWallSec = sw.Elapsed.TotalSeconds;
            res.collapseDestroyed = TotalFailed(gs) - destroyedBefore;
            res.collapseAvgTickMs = gs.Solver.AvgTickMs;
            res.collapseMaxTickMs = gs.Solver.MaxTickMs;
            res.collapseTicks = gs.Solver.TicksActive;
            res.collapseRegions = gs.Solver.RegionsSolved;
            UnityEngine.Debug.Log($"[GridPerf] Collapse: removed {res.collapseRemoved}, cascaded {res.collapseDestroyed} over {res.collapseWallSec:0.0} s; avg {res.collapseAvgTickMs:0.00} / max {res.collapseMaxTickMs:0.00} ms across {res.collapseTicks} ticks / {res.collapseRegions} regions.");

            // Release bar: cascade ticks within the per-tick budget (max within twice it), initial full-town solve <= 10 s,
            // gen-fallout 0, and on the real town: fallout 0, cascade avg within budget and at least one cascaded cell.
            double budget = GameConfig.GridSolverBudgetMs;   // per-tick budget invariant
            bool cascadeOk = res.collapseAvgTickMs <= budget && res.collapseMaxTickMs <= budget * 2;
            bool initialOk = res.initialSolveTotalMs <= 10000;
            bool falloutOk = res.genFallout == 0;
            // Needs at least one cascaded cell, so a removal that brings nothing down counts as a
            // failure.
            bool realOk = res.realGenFallout == 0 && res.realCollapseAvgTickMs <= budget && res.realCollapseDestroyed > 0;
            res.pass = cascadeOk && initialOk && falloutOk && realOk;
            res.verdict = $"cascade avg<={budget} max<={budget * 2}: {cascadeOk}, initial total<=10s: {initialOk} ({res.initialSolveTotalMs:0} ms), genFallout==0: {falloutOk}, REAL town (fallout==0, cascade avg<={budget}, cascaded>0): {realOk}";
            UnityEngine.Debug.Log("[GridPerf] " + (res.pass ? "PASS" : "FAIL") + " — " + res.verdict);

            string outDir = ArgValue("-gridperfout") ?? Path.Combine(Application.persistentDataPath, "gridperf");
            Directory.CreateDirectory(outDir);
            File.WriteAllText(Path.Combine(outDir, "results.json"), JsonUtility.ToJson(res, true));
            Active = false;
            // Waits one frame before quitting so the verdict log line gets out first.
            yield return null;          // flush the log line
            // Exit code 0 means pass and 1 means fail, for scripted runs.
            Application.Quit(res.pass ? 0 : 1);
        }

        static int TotalFailed(GridSystem gs) => gs.Solver.CellsFailed;

        /// <summary>
        /// Houses in a 17 x 17 grid at an 18 m pitch: each 9 x 9 house has three storeys of stone walls three cells
        /// high, each capped by a wood sheet ceiling; the ground floor has a two-cell door in the south wall.
        /// </summary>
        static int BuildTown(GridSystem gs)
        {
            CellGrid g = gs.Grid;
            ushort stone = Cell.Make(CellClass.Block, CellMaterial.Stone, 0, 0);
            ushort woodCeil = Cell.Make(CellClass.Sheet, CellMaterial.WoodSoft, 0, 0);
            int buildings = 0;
            // Offsets give ai*18 - 153 for x0, so with 17 houses the lattice runs from -153 to
            // 135, roughly centred on the origin.
            int half = 153;
            const int n = 17;            // 17 x 17 = 289 houses at an 18 m pitch
            for (int ai = 0; ai < n; ai++)
            {
                for (int aj = 0; aj < n; aj++)
                {
                    int x0 = ai * 18 - half, z0 = aj * 18 - half;
                    buildings++;
                    for (int lv = 0; lv < 3; lv++)
                    {
                        int yLo = lv * 3;
                        for (int y = yLo; y < yLo + 3; y++)
                        {
                            for (int i = 0; i < 9; i++)
                            {
                                // Leaves out cells 4 and 5 of the south wall in the two lowest
                                // ground courses, forming a door 2 wide and 2 high.
                                if (!(lv == 0 && y < 2 && (i == 4 || i == 5)))   // ground floor: door 4-5 in the south wall
                                    g.Set(x0 + i, y, z0, stone);
                                g.Set(x0 + i, y, z0 + 9 - 1, stone);
                                // The corners are already set by the south and north walls, so
                                // only i 1..7 is filled here.
                                if (i > 0 && i < 8) { g.Set(x0, y, z0 + i, stone); g.Set(x0 + 9 - 1, y, z0 + i, stone); }
                            }
                        }
                        // Each storey's ceiling sits one cell above its three wall courses (y 3,
                        // 6, 9), and the next storey starts on that same y.
                        int yCeil = yLo + 3;
                        for (int i = 0; i < 9; i++) for (int j = 0; j < 9; j++) g.Set(x0 + i, yCeil, z0 + j, woodCeil);
                    }
                }
            }
            return buildings;
        }

        /// <summary>
        /// Removes both ground-floor wall courses of the central 6 x 6 block of houses and returns the number of
        /// cells removed.
        /// </summary>
        static int KnockOutWalls(GridSystem gs)
        {
            int removed = 0;
            int half = 153;
            // Indices 5..10 pick the central 6 x 6 of the 17 x 17 houses, 36 houses in all.
            for (int ai = 5; ai < 11; ai++)
            {
                for (int aj = 5; aj < 11; aj++)
                {
                    int x0 = ai * 18 - half, z0 = aj * 18 - half;
                    // Only courses y 0 and 1; course 2 stays in place, hanging above the gap.
                    for (int y = 0; y < 2; y++)            // both ground-floor courses
                    {
                        for (int i = 0; i < 9; i++)
                        {
                            // Around the door, ServerTryRemove returns false for the cells that
                            // are already empty, so they are not counted.
                            if (gs.ServerTryRemove(x0 + i, y, z0, null, out _, out _)) removed++;          // south wall
                            if (gs.ServerTryRemove(x0 + i, y, z0 + 9 - 1, null, out _, out _)) removed++;  // north wall
                            if (i > 0 && i < 8)                                                           // west / east walls
                            {
                                if (gs.ServerTryRemove(x0, y, z0 + i, null, out _, out _)) removed++;
                                if (gs.ServerTryRemove(x0 + 9 - 1, y, z0 + i, null, out _, out _)) removed++;
                            }
                        }
                    }
                }
            }
            return removed;
        }

        [Serializable]
        class Results
        {
            public bool pass;
            public string build;
            public long realCells;          // the runtime structural layer of the real town
            public double realNavBakeMs;
            public double realSolveTotalMs;
            public int realGenFallout;
            public int realCollapseRemoved;
            public int realCollapseDestroyed;
            public double realCollapseAvgTickMs;
            public double realCollapseMaxTickMs;
            public long realJoinDiffCells;
            public long realJoinDiffBytes;
            public int buildings;
            public int cells;
            public int chunks;
            public long gridBytes;
            public double townBuildMs;
            public double initialSolveTotalMs;
            public int initialSolveRegions;
            public int genFallout;
            public int collapseRemoved;
            public int collapseDestroyed;
            public double collapseWallSec;
            public double collapseAvgTickMs;
            public double collapseMaxTickMs;
            public int collapseTicks;
            public int collapseRegions;
            public string verdict;
        }
    }
}
