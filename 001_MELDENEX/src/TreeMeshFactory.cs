/*
 * Builds one tree mesh from a species, a level of detail and a variant number. A per-species shape
 * table sets the proportions, and a seed made from species and variant drives a deterministic hash
 * function for every random choice. The trunk, any branches and the foliage clusters are appended
 * to shared static vertex and index lists, which are then copied into a new Mesh. Tubes go through
 * EmitLimb and write bark indices; foliage goes through EmitCluster and writes leaf indices. Build
 * calls must run one at a time, since each clears and refills the same static lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Procedurally builds one tree as a mesh.
    ///
    /// The *silhouette* is procedural — trunk taper and lean, branch pitch,
    /// canopy extents, a per-tree seed.
    /// The *surface* is left to the shaders, which read vertex colour and
    /// UV0 as channels:
    ///   COLOR.rgb  a tone seed, per ring for bark and per cluster for foliage.
    ///   UV0.y      gradient, bark from base to crown, foliage by height and sway.
    /// Submesh 0 is bark, submesh 1 is foliage.
    /// </summary>
    public static class TreeMeshFactory
    {
        /// <summary>
        /// Proportions are in units where the trunk axis runs from height 0 to 1, so CrownStart and
        /// the radii are fractions of tree height. BranchPitch and Lean are in degrees.
        /// </summary>
        struct Shape
        {
            public float TrunkRadius,
                         TrunkTaper,
                         CrownStart,
                         CrownRadius,
                         CrownSquash;
            public int   Branches;
            public float BranchPitch;
            public int   Clusters;
            public float ClusterRadius,
                         Lean;
        }

        // Trunk radius comes from TreeScatter.TrunkRatio so the visible trunk
        // matches the one the scatter uses.
        static Shape ShapeOf(VisualFactory.TreeSpecies s)
        {
            Shape k = ShapeTable(s);
            k.TrunkRadius = TreeScatter.TrunkRatio(s);
            return k;
        }

        // Deliberately no TrunkRadius: read it via ShapeOf, never from here.
        static Shape ShapeTable(VisualFactory.TreeSpecies s)
        {
            // Any species not listed gets the default shape, which has the widest crown and the
            // least taper.
            switch (s)
            {
                case VisualFactory.TreeSpecies.Birch:
                    return new Shape { TrunkTaper = .70f, CrownStart = .36f, CrownRadius = .185f, CrownSquash = 1f,
                        Branches = 6, BranchPitch = 18f, Clusters = 6, ClusterRadius = .115f, Lean = 5f };
                case VisualFactory.TreeSpecies.Poplar:
                    return new Shape { TrunkTaper = .82f, CrownStart = .20f, CrownRadius = .125f, CrownSquash = .62f,
                        Branches = 7, BranchPitch = 42f, Clusters = 8, ClusterRadius = .092f, Lean = 3f };
                case VisualFactory.TreeSpecies.Willow:
                    // A negative BranchPitch gives the direction a negative y, so willow branches
                    // start out pointing downward.
                    return new Shape { TrunkTaper = .62f, CrownStart = .32f, CrownRadius = .320f, CrownSquash = 1.30f,
                        Branches = 8, BranchPitch = -26f, Clusters = 6, ClusterRadius = .175f, Lean = 11f };
                case VisualFactory.TreeSpecies.Buddleia:
                    return new Shape { TrunkTaper = .55f, CrownStart = .18f, CrownRadius = .340f, CrownSquash = 1.10f,
                        Branches = 5, BranchPitch = 30f, Clusters = 4, ClusterRadius = .215f, Lean = 14f };
                default:
                    return new Shape { TrunkTaper = .50f, CrownStart = .14f, CrownRadius = .440f, CrownSquash = .86f,
                        Branches = 6, BranchPitch = 34f, Clusters = 5, ClusterRadius = .255f, Lean = 9f };
            }
        }

        /// <summary>
        /// Scratch buffers shared by every Build call. Pos, Nrm, Col and Uv stay parallel with one
        /// entry per vertex, while Bark and Leaf hold triangle indices into them.
        /// </summary>
        static readonly List<Vector3> Pos = new List<Vector3>(512);
        static readonly List<Vector3> Nrm = new List<Vector3>(512);
        static readonly List<Color>   Col = new List<Color>(512);
        static readonly List<Vector4> Uv  = new List<Vector4>(512);
        static readonly List<int>     Bark = new List<int>(1024);
        static readonly List<int>     Leaf = new List<int>(1024);

        public static Mesh Build(VisualFactory.TreeSpecies species, VisualFactory.TreeLod lod, int variant)
        {
            Shape sp    = ShapeOf(species);
            bool near   = lod == VisualFactory.TreeLod.Near;
            // lod is not part of the seed, so the near and far models of one variant draw the same
            // random values and lean and branch alike.
            uint  seed  = ((uint)species * 131u + (uint)variant) * 17u;

            Pos.Clear(); Nrm.Clear(); Col.Clear(); Uv.Clear(); Bark.Clear(); Leaf.Clear();

            // The factor spans -0.5 to 1.1 times Lean, so a birch leans between -2.5 and 5.5
            // degrees. A negative value tilts against the yaw.
            float leanDeg = sp.Lean * (Rand(seed, 1) * 1.6f - 0.5f);
            float leanYaw = Rand(seed, 2) * Mathf.PI * 2f;

            int sides = near ? 6 : 4;
            int rings = near ? 5 : 3;
            EmitLimb(t => Axis(leanDeg, leanYaw, t), sp.TrunkRadius, sp.TrunkTaper, 0f, 1f, sides, rings, seed * 7u + 11u, trunk: true);
            if (near)
            {
                for (int b = 0; b < sp.Branches; b++)
                {
                    uint bs = seed * 31u + (uint)(b * 7919);
                    // Each branch takes its own slot of height between CrownStart and .94 and is
                    // jittered inside it. For birch b = 0, the fraction is (0.35 to 0.75) / 6, so
                    // from lands at about .39 to .43.
                    float from = Mathf.Lerp(sp.CrownStart, .94f, (b + .35f + Rand(bs, 1) * .4f)  / sp.Branches);
                    Vector3 start = Axis(leanDeg, leanYaw, from);

                    // The fixed step of 2.3999631 radians per branch, plus up to .8 of jitter,
                    // fans successive branches around the trunk.
                    float bearing = b * 2.3999631f + Rand(bs, 2) * .8f;
                    // The jitter adds ±13 degrees around the species pitch.
                    float pitch   = (sp.BranchPitch + (Rand(bs, 3) - .5f) * 26f) * Mathf.Deg2Rad;
                    // Branches get shorter higher up: the length is scaled by 1.25 at the base and
                    // by .55 at the top.
                    float len     = sp.CrownRadius * (.75f + .55f * Rand(bs, 4)) * Mathf.Lerp(1.25f, .55f, from);
                    Vector3 dir = new Vector3(
                        Mathf.Cos(bearing) * Mathf.Cos(pitch),
                        Mathf.Sin(pitch),
                        Mathf.Sin(bearing) * Mathf.Cos(pitch));

                    // The droop grows with t², so the tip sags by 22% of the branch length.
                    float droop = 0.22f * len;
                    // The branch radius is 34–54% of the trunk radius, and it falls to half that
                    // at the top.
                    float r = sp.TrunkRadius * (.34f + .2f * Rand(bs, 5)) * (1f - from * .5f);

                    EmitLimb(
                        t => start + dir * (len * t) + Vector3.up * (-droop * t * t),
                        r, taper: .80f, t0: 0f, t1: 1f,
                        sides: 4, rings: 3,
                        seed: bs, trunk: false);
                }
            }

            // Far models keep a third of the clusters but never fewer than 2. Both 5 and 8
            // clusters become 2.
            int clusters = near ? sp.Clusters : Mathf.Max(2, sp.Clusters / 3);
            for (int c = 0; c < clusters; c++)
            {
                uint cs    = seed * 53u + (uint)(c * 6151);
                // The exponent .42 biases disc toward 1, which pushes clusters out to the crown's
                // shell. The far factor .62 pulls them inward.
                float disc = Mathf.Pow(Rand(cs, 1), .42f) * (near ? 1f : .62f);
                float az   = c * 2.3999631f + Rand(cs, 2) * 1.1f;
                // The acos of a uniform value in cos spreads the cluster directions evenly over a
                // sphere.
                float alt  = Mathf.Acos(1f - 2f * Rand(cs, 3));
                float at   = Mathf.Lerp(sp.CrownStart, 1f, Rand(cs, 4));
                // The horizontal spread is scaled by CrownSquash and the vertical spread by .75.
                Vector3 centre = Axis(leanDeg, leanYaw, at)
                               + new Vector3(Mathf.Sin(alt) * Mathf.Cos(az), 0f, Mathf.Sin(alt) * Mathf.Sin(az))
                                   * (sp.CrownRadius * disc * sp.CrownSquash)
                               + Vector3.up * (Mathf.Cos(alt) * sp.CrownRadius * disc * .75f);

                float radius = sp.ClusterRadius * (.74f + .56f * Rand(cs, 5));
                // Sway runs from .25 for a cluster on the axis up to 1 at the crown's edge.
                float sway   = Mathf.Clamp01(.25f + .75f * disc);
                EmitCluster(centre, radius, sway, cs, near);
            }

            var m = new Mesh { name = $"ZG_Tree_{species}_{lod}_{variant}" };
            m.SetVertices(Pos);
            m.SetNormals(Nrm);
            m.SetColors(Col);
            m.SetUVs(0, Uv);
            m.subMeshCount = 2;
            // Bounds are skipped per submesh and computed once after both index lists are set.
            m.SetTriangles(Bark, 0, calculateBounds: false);
            m.SetTriangles(Leaf, 1, calculateBounds: false);
            m.RecalculateBounds();
            // Passing false keeps the mesh data readable on the CPU after upload.
            m.UploadMeshData(false);
            return m;
        }

        // Trunk axis at height t: the lean grows with t² along the yaw direction.
        static Vector3 Axis(float leanDeg, float leanYaw, float t)
        {
            // For a 5 degree lean at t = 1, the offset is tan(5°) ≈ .087.
            float offset = Mathf.Tan(leanDeg * Mathf.Deg2Rad) * t * t;
            return new Vector3(Mathf.Cos(leanYaw) * offset, t, Mathf.Sin(leanYaw) * offset);
        }

        static void EmitLimb(System.Func<float, Vector3> axis, float radius, float taper, float t0, float t1,
                             int sides, int rings, uint seed, bool trunk)
        {
            // ring0 is the index of this limb's first vertex. The triangle indices below are
            // offsets from it.
            int ring0 = Pos.Count;
            // There are rings + 1 rows of sides + 1 vertices. The last column repeats angle 0, and
            // wobble is periodic in a, so the seam positions meet.
            for (int k = 0; k <= rings; k++)
            {
                float t = Mathf.Lerp(t0, t1, (float)k / rings);
                Vector3 c = axis(t);

                // Only the trunk flares at its base: the radius is 1.55 times larger at t = 0 and
                // 1.069 times larger at t = .5.
                float swell = trunk ? 1f + .55f * Mathf.Pow(1f - t, 3f) : 1f;
                // With taper .70, the radius at t = 1 is 30% of its base value.
                float rk = radius * (1f - taper * t) * swell;
                // Each ring draws one tone between .82 and 1.12, so the bark shade changes from
                // ring to ring.
                float tone = .82f + .30f * Rand(seed + (uint)(k * 13), 1);

                for (int s = 0; s <= sides; s++)
                {
                    float a = (float)s / sides * Mathf.PI * 2f;
                    Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));

                    // Low-frequency, varying from ring to ring, so the
                    // wall has planes rather than ribs.
                    float wobble = 1f + .13f * Mathf.Sin(a * 3f + (float)(seed % 17u))
                                      + .07f * Mathf.Sin(a * 5f - t * 4f);

                    Pos.Add(c + n * (rk * wobble));
                    Nrm.Add(n);
                    Col.Add(new Color(tone, tone, tone, 1f));
                    // The trunk gradient rises as t² up to .35, and the branch gradient rises
                    // linearly up to .55.
                    Uv.Add(new Vector4(0f, trunk ? t * t * .35f : t * .55f, 0f, 1f));
                }
            }

            int stride = sides + 1;
            for (int k = 0; k < rings; k++)
            for (int s = 0; s < sides; s++)
            {
                // a and b are adjacent vertices on ring k, and c and d are the matching vertices
                // on ring k + 1.
                int a = ring0 + k * stride + s, b = a + 1, c = a + stride, d = c + 1;
                // These two triangles cover one quad. Their winding makes the faces point away
                // from the axis.
                Bark.Add(a); Bark.Add(c); Bark.Add(b);
                Bark.Add(b); Bark.Add(c); Bark.Add(d);
            }
        }

        // A lumpy, squashed latitude-longitude sphere for one foliage cluster.
        static void EmitCluster(Vector3 centre, float radius, float sway, uint seed, bool near)
        {
            int ring0  = Pos.Count;
            int hUnit  = near ? 8 : 5;
            int vUnit  = near ? 6 : 4;
            // Per-cluster stretch: y stays at .66–1.0 while x and z reach 1.24, which flattens the
            // clusters.
            Vector3 scale = new Vector3(.84f + .40f * Rand(seed, 10),
                                        .66f + .34f * Rand(seed, 11),
                                        .84f + .40f * Rand(seed, 12));
            float tone  = .70f + .36f * Rand(seed, 13);

            for (int r = 0; r <= vUnit; r++)
            {
                float phi = (float)r / vUnit * Mathf.PI;
                float yc  = Mathf.Cos(phi), rc = Mathf.Sin(phi);

                for (int c = 0; c <= hUnit; c++)
                {
                    float th  = (float)c / hUnit * Mathf.PI * 2f;
                    Vector3 n = new Vector3(Mathf.Cos(th) * rc, yc, Mathf.Sin(th) * rc);

                    // Pole rows use one bump for every column so each pole stays a single point.
                    // The seam column reuses column 0's bump so the seam closes.
                    int cj = (r == 0 || r == vUnit) ? 0 : c % hUnit;
                    // The row stride of 16 exceeds hUnit, so each vertex key is distinct within a
                    // cluster.
                    float bump = .74f + .44f * Rand(seed, 40 + r * 16 + cj);

                    Vector3 p = Vector3.Scale(n, scale) * (radius * bump);
                    // Each cluster sits 16% of its radius lower than its centre.
                    p.y -= radius * .16f;

                    Pos.Add(centre + p);
                    Nrm.Add(n);
                    Col.Add(new Color(tone, tone, tone, 1f));
                    // gh runs from 0 at the bottom pole to 1 at the top. The UV mixes 55% sway
                    // with 45% height, so a top vertex with sway 1 gets 1.
                    float gh = n.y * .5f + .5f;
                    Uv.Add(new Vector4(0f, Mathf.Clamp01(sway * .55f + gh * .45f), 0f, 1f));
                }
            }

            int q = hUnit + 1;
            for (int r = 0; r < vUnit; r++)
            for (int c = 0; c < hUnit; c++)
            {
                int a = ring0 + r * q + c, b = a + 1, d = a + q, e = d + 1;
                // Rows run down from the top pole, so the winding a, b, d faces outward.
                // Row 0 collapses to the top pole, so the first triangle there would be degenerate
                // and is skipped.
                if (r != 0)        { Leaf.Add(a); Leaf.Add(b); Leaf.Add(d); }
                // The last row ends at the bottom pole, where d and e coincide, so the second
                // triangle is skipped there.
                if (r != vUnit - 1){ Leaf.Add(b); Leaf.Add(e); Leaf.Add(d); }
            }
        }

        /// <summary>
        /// Hashes the seed and key k into a value from 0 to 1 inclusive, using the low 24 bits over
        /// 16777215. The same pair always returns the same value, which makes the geometry
        /// reproducible.
        /// </summary>
        static float Rand(uint seed, int k)
        {
            uint h = 2166136261u;
            h = (h ^ seed) * 16777619u;
            h = (h ^ (uint)k) * 16777619u;
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
            return (h & 16777215u) / 16777215f;
        }
    }
}
