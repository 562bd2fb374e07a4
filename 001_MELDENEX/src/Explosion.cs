/*
 * Resolves a blast on the server and does nothing on other roles. It first damages grid cells
 * within cellRadius. It then walks zombies, NPCs, placed structures and players, scaling each
 * effect by a linear falloff that reaches zero at 1.4 times cellRadius. Zombies take knockback and
 * damage, NPCs and structures take damage, and players take knockback only. Last, it emits noise,
 * plays the effect locally unless headless, and broadcasts the explosion so clients show it.
 */
using System.Linq;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Explosion resolution — server truth. Damages grid cells and
    /// structures, hurls enemies back, and tells EVERYONE to spawn the
    /// fireball.
    /// </summary>
    public static class Explosion
    {
        /// <summary>
        /// Server: damages the grid cells around the blast, then hurts and
        /// knocks back everything within 1.4× the cell radius, falling off
        /// linearly with distance.
        /// </summary>
        public static void ServerDetonate(Vector3 center, float cellRadius, int cellBaseDamage, float splashDamage, float knockback)
        {
            Blast blast = default;
            blast.center = center;
            if (!Net.ServerRole)
            {
                return;
            }

            GridSystem grid = GridSystem.Instance;
            if (grid != null)
            {
                GridExplosion.DamageCells(grid.Grid, grid.Solver, blast.center, cellRadius, cellBaseDamage);
            }

            // Reach has to be set before the loops, because Falloff divides by it; for example,
            // cellRadius 5 gives reach 7.
            blast.reach = cellRadius * 1.4f;

            // Each list is copied with ToArray, so the loop still works if a hit changes the list
            // while it runs.
            foreach (PaleZombie z in PaleZombie.All.ToArray())
            {
                if (z == null || z.IsDead)
                {
                    continue;
                }

                float falloff = Falloff(z.transform.position, ref blast);
                // Targets at or beyond reach get a falloff of 0 and are skipped entirely.
                if (falloff <= 0f)
                {
                    continue;
                }

                z.AddKnockback(KnockbackVector(z.transform.position, blast.center, knockback * falloff));
                z.TakeDamage(splashDamage * falloff, null);
            }

            foreach (NPCBase npc in NPCBase.All.ToArray())
            {
                if (npc == null || npc.IsDead)
                {
                    continue;
                }

                float falloff = Falloff(npc.transform.position, ref blast);
                if (falloff > 0f)
                {
                    npc.TakeDamage(splashDamage * falloff, null);
                }
            }

            if (BuildingSystem.Instance != null)
            {
                foreach (BuiltStructure st in BuildingSystem.Instance.Placed.ToArray())
                {
                    if (st == null || st.IsDead)
                    {
                        continue;
                    }
                    float falloff = Falloff(st.transform.position, ref blast);
                    if (falloff > 0f)
                    {
                        st.TakeDamage(splashDamage * falloff, null);
                    }
                }
            }

            foreach (NetPlayer np in NetPlayer.All.ToArray())
            {
                if (np == null || np.Character == null || np.Character.IsDead)
                {
                    continue;
                }

                float falloff = Falloff(np.transform.position, ref blast);
                if (falloff > 0f)
                {
                    np.ServerApplyKnockback(KnockbackVector(np.transform.position, blast.center, knockback * falloff));
                }
            }

            // The noise is a THING that happens, so the world hears one even
            // if every client were headless.
            NoiseSystem.Emit(blast.center, GameConfig.ExplosionNoiseRadius, null);

            if (!Net.Headless)
            {
                VisualFactory.ExplosionFx(blast.center);
            }

            NetWorld.Instance?.ServerBroadcastExplosion(blast.center);
        }

        private static Vector3 KnockbackVector(Vector3 target, Vector3 center, float power)
        {
            // The push is aimed at a point 0.5 m above the target, and its vertical part is
            // flattened to 35%. A target sitting almost on the centre (less than 0.1 m off) is
            // pushed straight up instead.
            Vector3 away = target + (Vector3.up * 0.5f) - center;
            away.y *= 0.35f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.up;
            }

            // An extra upward 35% of the power is added on top. For example, a target 2 m away at
            // the same height with power 10 gets about (9.96, 4.37, 0).
            return (away.normalized * power) + (Vector3.up * (power * 0.35f));
        }

        private static float Falloff(Vector3 pos, ref Blast blast)
        {
            float distance = Vector3.Distance(pos, blast.center);
            // Linear falloff: with reach 7, distance 0 gives 1, distance 3.5 gives 0.5, and 7 or
            // more gives 0.
            return distance >= blast.reach ? 0f : (blast.reach - distance) / blast.reach;
        }

        private struct Blast
        {
            public Vector3 center;
            public float reach;
        }
    }
}
