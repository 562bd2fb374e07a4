using UnityEngine;

namespace MELDENEX
{
    /// <summary>Explosions: spherical falloff damage applied directly to a CellGrid (server authority).</summary>
    public static class GridExplosion
    {
        /// <summary>Damage every cell within `radius` — damage falls off linearly from full at the
        /// center to zero at the edge, scaled by each cell's material resistance to Explosive damage.
        /// Returns number of cells actually damaged (excludes cells already at 0 / air).</summary>
        public static int DamageCells(CellGrid grid, GridSolver solver, Vector3 center, float radius, int baseDamage)
        {
            // The scan covers the cube that encloses the sphere. Cells outside the sphere are
            // dropped by the distance test.
            int ext = Mathf.CeilToInt(radius);
            int cx = Mathf.FloorToInt(center.x), cy = Mathf.FloorToInt(center.y), cz = Mathf.FloorToInt(center.z);
            int touched = 0;

            for (int y = cy - ext; y <= cy + ext; y++)
            for (int z = cz - ext; z <= cz + ext; z++)
            for (int x = cx - ext; x <= cx + ext; x++)
            {
                ushort cell = grid.Get(x, y, z);
                if (!Cell.IsStructural(cell)) continue;
                // Distance is measured to the cell's centre, so a cell counts only if its centre
                // lies strictly inside the radius.
                float dist = Vector3.Distance(center, new Vector3(x + 0.5f, y + 0.5f, z + 0.5f));
                if (dist >= radius) continue;
                // Linear falloff before material scaling: with radius 4, distance 1 and base 100,
                // the raw damage is 75. At the edge it reaches 0.
                int dmg = MaterialDatabase.ScaledDamage(baseDamage * (radius - dist) / radius, DamageType.Explosive, Cell.Mat(cell));
                if (dmg <= 0) continue;
                int after = solver.ServerDamageCell(x, y, z, dmg);
                // Counts every cell where the solver reports a non-negative result after the hit.
                if (after >= 0) touched++;
            }
            return touched;
        }
    }
}
