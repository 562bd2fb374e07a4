/*
 * Each test builds a new GridSystem on its own GameObject, places Stone blocks through
 * ServerTryPlace, removes one through ServerTryRemove and then steps the solver a fixed number of
 * times. Cells are then read back through Grid.Get and the Cell helpers. The helpers assert on
 * each place and remove with the refusal reason as the message, so a rejected edit fails at once
 * instead of showing up later as a wrong collapse.
 */
using MELDENEX;
using UnityEngine;
using Xunit;

namespace MELDENEX.Tests
{
    // The structural grid's jobs, through GridSystem as the game places and removes cells.
    public class GridTests
    {
        static GridSystem NewGrid() => new GameObject("GridSystem").AddComponent<GridSystem>();

        static void Place(GridSystem g, int x, int y, int z)
        {
            Assert.True(g.ServerTryPlace(x, y, z, CellClass.Block, CellMaterial.Stone, 0, null, null, out string reason), reason);
        }

        static void Remove(GridSystem g, int x, int y, int z)
        {
            Assert.True(g.ServerTryRemove(x, y, z, null, out string reason, out _), reason);
        }

        static void Ticks(GridSystem g, int n)
        {
            // Advances the solver n steps, passing the same arguments to every Tick.
            for (int i = 0; i < n; i++) g.Solver.Tick(50d, 0.02f);
        }

        [Fact]
        public void CellThatLosesItsSupportFailsAndFallsAfterItsDelay()
        {
            var g = NewGrid();
            // A column three cells high at x 20 with one block hung off its top at x 21; removing
            // the column's base leaves both the column and that block without ground support.
            for (int y = 0; y < 3; y++) Place(g, 20, y, 20);
            Place(g, 21, 2, 20);
            Remove(g, 20, 0, 20);

            ushort top = g.Grid.Get(21, 2, 20);
            Assert.True(Cell.IsBlock(top));
            // The hanging block is marked doomed as soon as the base is removed, before any tick,
            // yet it stays a block until its delay runs out.
            Assert.Equal(GridSolver.StressDoomed, Cell.State(top));
            Ticks(g, 5);
            Assert.True(Cell.IsBlock(g.Grid.Get(21, 2, 20)));   // still waiting out its delay

            Ticks(g, 30);
            Assert.False(Cell.IsBlock(g.Grid.Get(21, 2, 20)));
            Assert.False(Cell.IsBlock(g.Grid.Get(20, 1, 20)));
            // Falling cells become rubble at ground level, and either column may receive it.
            Assert.True(Cell.IsRubble(g.Grid.Get(20, 0, 20)) || Cell.IsRubble(g.Grid.Get(21, 0, 20)));
        }

        [Fact]
        public void LoadPassesDownToWhatHoldsIt()
        {
            var g = NewGrid();
            for (int y = 0; y < 4; y++) Place(g, 40, y, 40);
            // A few ticks let the load propagate down the column before it is read.
            Ticks(g, 3);

            int top = g.Solver.GetLoad(40, 3, 40), mid = g.Solver.GetLoad(40, 2, 40), bottom = g.Solver.GetLoad(40, 0, 40);
            Assert.True(top > 0);
            Assert.True(mid > top);
            Assert.True(bottom > mid);
            // A ground cell has full support regardless of the load above it.
            Assert.Equal(GridSolver.SupportMax, g.Solver.GetSupport(40, 0, 40));
        }

        [Fact]
        public void WallThatKeepsASupportStands()
        {
            var g = NewGrid();
            for (int x = 60; x < 63; x++)
                for (int y = 0; y < 3; y++)
                    Place(g, x, y, 60);
            // Removing the bottom middle of a 3 by 3 wall leaves every other cell connected to
            // ground through a side column, so none may be doomed or fall.
            Remove(g, 61, 0, 60);
            Ticks(g, 40);

            for (int x = 60; x < 63; x++)
                for (int y = 0; y < 3; y++)
                    if (x != 61 || y != 0)
                    {
                        ushort v = g.Grid.Get(x, y, 60);
                        Assert.True(Cell.IsBlock(v), $"cell {x},{y} fell");
                        Assert.NotEqual(GridSolver.StressDoomed, Cell.State(v));
                    }
        }
    }
}
