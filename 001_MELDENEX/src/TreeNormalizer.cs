/*
 * Converts an imported tree mesh into a two-tier, unit-height vertex format and back again.
 * Normalize scales the near mesh so its highest vertex sits at y = 1 and sorts its triangles into
 * bark and leaf lists by submesh. It gives leaf vertices a wind weight, measures two trunk radii
 * from bark vertices, and passes them with the billboard mesh to BuildFar, which builds the far
 * tier from a six-sided trunk and up to four crown cards. Serialize and Deserialize move an Asset
 * through one flat binary layout whose field order WriteTier and ReadTier must share exactly.
 * BuildMesh turns one tier into a Unity Mesh with bark in submesh 0 and leaves in submesh 1.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    /// <summary>
    /// Normalises one imported tree into the runtime LOD format - build-time, in
    /// TreeTools.Normalize. No Unity asset references past this: the result is plain
    /// arrays, serialised to one asset file per tree.
    ///
    /// Crown cards of the far tier are taken from the tree's billboard mesh, if it has one.
    /// </summary>
    public static class TreeNormalizer
    {
        /// <summary>
        /// Deserialize checks this first Int32 to reject foreign data, so changing it makes every
        /// existing file unreadable.
        /// </summary>
        public const int Magic = 827606855; // wire value - don't renumber
        public const int Version = 1;
        public const int FarCards = 4;
        public const int FarTrunkSides = 6;

        /// <summary>
        /// Parallel per-vertex arrays that all have Pos.Length entries, plus two flat triangle
        /// index lists (three ints per triangle) into those same vertices. The empty defaults let
        /// an untouched Tier serialise as zero counts.
        /// </summary>
        public class Tier
        {
            public Vector3[] Pos = System.Array.Empty<Vector3>();
            public Vector3[] Nrm = System.Array.Empty<Vector3>();
            public Color32[] Col = System.Array.Empty<Color32>();
            public float[] Sway = System.Array.Empty<float>();     // per-vertex, drives wind
            public Vector2[] Atlas = System.Array.Empty<Vector2>(); // leaf atlas pick, per-vertex
            public int[] Bark = System.Array.Empty<int>();
            public int[] Leaf = System.Array.Empty<int>();

            public int VertexCount => Pos.Length;
            public int TriangleCount => (Bark.Length + Leaf.Length) / 3;
        }

        /// <summary>
        /// Holds both tiers in unit-height space; SourceHeight keeps the original height so a
        /// consumer can scale a tier back to source size.
        /// </summary>
        public class Asset
        {
            public float SourceHeight;
            public float TrunkRadius;   // near the base, in unit-height space
            public Tier Near = new Tier();    // dense real mesh, unit height
            public Tier Far = new Tier();     // billboard cards + decimated trunk, unit height

            public Asset() { }
        }

        /// <summary>
        /// The subset of UnityEngine.Mesh the converter needs.
        /// Build-time only.
        /// </summary>
        public class Source
        {
            public Vector3[] Pos;
            public Vector3[] Nrm;
            public Color[] Col;
            public Vector2[] Uv;
            /// <summary>
            /// One triangle index array per submesh; IsLeaf is indexed by submesh, and a submesh
            /// past its end counts as bark.
            /// </summary>
            public int[][] Submeshes;
            public bool[] IsLeaf;

            /// <summary>
            /// Copies the mesh arrays and repairs per-vertex mismatches so Normalize can index
            /// every array by vertex without length checks.
            /// </summary>
            public static Source From(Mesh mesh, bool[] isLeaf)
            {
                var s = new Source
                {
                    Pos = mesh.vertices,
                    Nrm = mesh.normals,
                    Col = mesh.colors,
                    Uv = mesh.uv,
                    Submeshes = new int[mesh.subMeshCount][],
                    IsLeaf = isLeaf,
                };
                for (int i = 0; i < mesh.subMeshCount; i++)
                    s.Submeshes[i] = mesh.GetTriangles(i);
                // Missing or wrong-length normals become straight up, not an error.
                if (s.Nrm == null || s.Nrm.Length != s.Pos.Length)
                {
                    s.Nrm = new Vector3[s.Pos.Length];
                    for (int i = 0; i < s.Nrm.Length; i++)
                        s.Nrm[i] = Vector3.up;
                }
                // A wrong-length colour or UV array is dropped; Normalize then falls back to
                // opaque white and zero UVs.
                if (s.Col != null && s.Col.Length != s.Pos.Length) s.Col = null;
                if (s.Uv != null && s.Uv.Length != s.Pos.Length) s.Uv = null;
                return s;
            }
        }

        public static Asset Normalize(Source near, Source billboard)
        {
            var a = new Asset();

            // Height is the highest y, starting from zero, so a mesh lying entirely below y = 0
            // reaches the throw below.
            float height = 0f;
            for (int i = 0; i < near.Pos.Length; i++)
                if (near.Pos[i].y > height) height = near.Pos[i].y;
            if (height <= 0.0001f)
                throw new System.InvalidOperationException("tree has no height");

            // One uniform factor for x, y and z keeps proportions: a 12-unit tree gets scale 1/12
            // and its top lands at y = 1.
            float scale = 1f / height;
            a.SourceHeight = height;

            // Leaf mask in vertex space
            var leafVert = new bool[near.Pos.Length];
            // A vertex used by both a leaf and a bark submesh is set in both masks; it still gets
            // leaf sway below.
            var barkVert = new bool[near.Pos.Length];
            for (int s = 0; s < near.Submeshes.Length; s++)
            {
                bool leaf = s < near.IsLeaf.Length && near.IsLeaf[s];
                foreach (int idx in near.Submeshes[s])
                {
                    if (leaf) leafVert[idx] = true;
                    else barkVert[idx] = true;
                }
            }

            // maxRadial and height stay in source units because SwayFor is fed unscaled positions,
            // so the ratios match.
            float maxRadial = 0f;
            for (int i = 0; i < near.Pos.Length; i++)
            {
                float r = new Vector2(near.Pos[i].x, near.Pos[i].z).magnitude;
                if (r > maxRadial) maxRadial = r;
            }
            maxRadial = Mathf.Max(maxRadial, 0.001f);

            Tier nearTier = a.Near;
            Tier farTier = a.Far;

            int vc = near.Pos.Length;
            nearTier.Pos = new Vector3[vc];
            nearTier.Nrm = new Vector3[vc];
            nearTier.Col = new Color32[vc];
            nearTier.Sway = new float[vc];
            nearTier.Atlas = new Vector2[vc];

            for (int i = 0; i < vc; i++)
            {
                var p = near.Pos[i] * scale;
                nearTier.Pos[i] = p;
                // Zero-length normals become up instead of NaN from normalising.
                nearTier.Nrm[i] = near.Nrm[i].sqrMagnitude > 1e-8f ? near.Nrm[i].normalized : Vector3.up;
                nearTier.Col[i] = near.Col != null ? (Color32)near.Col[i] : new Color32(255, 255, 255, 255);
                nearTier.Atlas[i] = near.Uv != null ? near.Uv[i] : Vector2.zero;
                // Only leaf vertices move in the wind; bark always gets weight zero.
                nearTier.Sway[i] = leafVert[i] ? SwayFor(near.Pos[i], maxRadial, height) : 0f;
            }

            // Submesh indices are copied unchanged because the near tier keeps the source vertex
            // order one to one.
            var barkTri = new List<int>();
            var leafTri = new List<int>();
            for (int s = 0; s < near.Submeshes.Length; s++)
            {
                bool leaf = s < near.IsLeaf.Length && near.IsLeaf[s];
                var dst = leaf ? leafTri : barkTri;
                dst.AddRange(near.Submeshes[s]);
            }
            nearTier.Bark = barkTri.ToArray();
            nearTier.Leaf = leafTri.ToArray();

            // Base radius is sampled from bark vertices between 5% and 15% of the height and the
            // crown radius between 55% and 65%, each in source units and then scaled; the
            // fallbacks are 2% and 1.2% of height.
            float r0 = BandRadius(near.Pos, barkVert, 0.05f * height, 0.15f * height, 0.02f * height) * scale;
            float r1 = BandRadius(near.Pos, barkVert, 0.55f * height, 0.65f * height, 0.012f * height) * scale;
            // The top ring may never be wider than the base ring, so the far trunk only tapers
            // inward.
            r1 = Mathf.Min(r1, r0);
            a.TrunkRadius = r0;

            // The far tier takes the same scale as the near tier, so the two line up when swapped.
            BuildFar(farTier, billboard, scale, height, r0, r1);
            return a;
        }

        /// <summary>Sway weight for one vertex: thin at the trunk, full at the crown.</summary>
        public static float SwayFor(Vector3 p, float maxRadial, float height)
        {
            // Worked values: a vertex on the axis at the ground gives 0.15 * 0.35 = 0.0525, and
            // one at maxRadial and full height gives 1.0.
            float radial = Mathf.Clamp01(new Vector2(p.x, p.z).magnitude / maxRadial);
            float vertical = Mathf.Clamp01(p.y / height);
            return Mathf.Clamp01((0.15f + 0.85f * radial) * (0.35f + 0.65f * vertical));
        }

        /// <summary>
        /// Returns the 20th-percentile horizontal distance of masked vertices within [y0, y1],
        /// which ignores a few stray inner points while staying below branch stubs.
        /// </summary>
        private static float BandRadius(Vector3[] pos, bool[] mask, float y0, float y1, float fallback)
        {
            var radii = new List<float>();
            for (int i = 0; i < pos.Length; i++)
            {
                if (!mask[i] || pos[i].y < y0 || pos[i].y > y1) continue;
                radii.Add(new Vector2(pos[i].x, pos[i].z).magnitude);
            }
            // With fewer than four samples a percentile is meaningless, so the caller's fixed
            // radius is used.
            if (radii.Count < 4) return fallback;
            radii.Sort();
            // With 10 radii, k = round(2.0) = 2, the third smallest; the clamp keeps k inside the
            // list for any count.
            int k = Mathf.Clamp(Mathf.RoundToInt(radii.Count * 0.2f), 0, radii.Count - 1);
            return radii[k];
        }

        // --- far tier ---

        private static void BuildFar(Tier far, Source billboard, float scale, float height, float r0, float r1)
        {
            // The far tier is built from scratch into growable lists, so its vertex indices have
            // no relation to the near mesh.
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var col = new List<Color32>();
            var sway = new List<float>();
            var atlas = new List<Vector2>();
            var barkTri = new List<int>();
            var leafTri = new List<int>();

            // Trunk: open tapered hexagonal prism, not swayed.
            float trunkHeight = 0.7f;
            // Bottom ring of FarTrunkSides vertices at y = 0 with radius r0, followed by the top
            // ring at y = 0.7 with radius r1; the outward normals are shared, and there are no
            // caps.
            int bottom = pos.Count;
            int sides = FarTrunkSides;
            for (int k = 0; k < sides; k++)
            {
                float t = k * Mathf.PI * 2f / sides;
                var n = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                pos.Add(n * r0); nrm.Add(n); col.Add(new Color32(255, 255, 255, 255)); sway.Add(0f); atlas.Add(Vector2.zero);
            }
            int top = pos.Count;
            for (int k = 0; k < sides; k++)
            {
                float t = k * Mathf.PI * 2f / sides;
                var n = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                pos.Add(n * r1 + Vector3.up * trunkHeight); nrm.Add(n); col.Add(new Color32(255, 255, 255, 255)); sway.Add(0f); atlas.Add(Vector2.zero);
            }
            // Two triangles per side join ring k to ring k1, and the modulo closes the last side
            // back onto vertex 0.
            for (int k = 0; k < sides; k++)
            {
                int k1 = (k + 1) % sides;
                barkTri.Add(bottom + k); barkTri.Add(top + k); barkTri.Add(bottom + k1);
                barkTri.Add(bottom + k1); barkTri.Add(top + k); barkTri.Add(top + k1);
            }

            // Crown cards from the tree's billboard mesh: each upright island of its triangles
            // is one card. Up to FarCards of them are picked, spread over their azimuths, and
            // copied with the same scale as everything else.
            bool hasBillboard = billboard != null && billboard.Pos.Length > 0;
            if (hasBillboard)
            {
                var islands = Islands(billboard);

                // Each island's first three indices form its first triangle, whose normal stands
                // for the whole card.
                var faces = new List<(float az, List<int> verts)>();
                foreach (var isl in islands)
                {
                    if (isl.Count < 3) continue;
                    var a = billboard.Pos[isl[0]]; var b = billboard.Pos[isl[1]]; var c = billboard.Pos[isl[2]];
                    var n = Vector3.Cross(b - a, c - a);
                    if (n.sqrMagnitude < 1e-10f) continue;
                    n.Normalize();
                    // A normal whose y exceeds 0.7 in size lies within about 45 degrees of
                    // vertical, so that island is treated as flat.
                    if (Mathf.Abs(n.y) > 0.7f) continue; // a horizontal island is not a card
                    // Atan2 gives (-pi, pi]; adding pi to negatives folds it into [0, pi], so a
                    // card and its back-facing twin sort to the same azimuth.
                    float az = Mathf.Atan2(n.z, n.x); if (az < 0) az += Mathf.PI;
                    faces.Add((az, isl));
                }
                // Sorting by azimuth lets the even stride below pick cards spread around the tree
                // instead of neighbours.
                faces.Sort((p, q) => p.az.CompareTo(q.az));

                int want = Mathf.Min(FarCards, faces.Count);
                for (int i = 0; i < want; i++)
                {
                    // If there are more cards than wanted, picks are spaced by faces.Count / want:
                    // with 7 cards and 4 wanted the stride is 1.75, giving indices 0, 2, 4 and 5.
                    int fi = faces.Count == want ? i : Mathf.RoundToInt(i * (faces.Count / (float)want));
                    fi = Mathf.Clamp(fi, 0, faces.Count - 1);
                    var verts = faces[fi].verts;
                    // Island indices are triangle triples into the billboard mesh; this map copies
                    // each source vertex once and rewrites the triangles to the new indices.
                    var map = new Dictionary<int, int>();
                    for (int k = 0; k < verts.Count; k++)
                    {
                        int srcIdx = verts[k];
                        if (!map.TryGetValue(srcIdx, out int dst))
                        {
                            dst = pos.Count;
                            map[srcIdx] = dst;
                            var p = billboard.Pos[srcIdx] * scale; // one scale for everything
                            pos.Add(p);
                            nrm.Add(billboard.Nrm[srcIdx].sqrMagnitude > 1e-8f ? billboard.Nrm[srcIdx].normalized : Vector3.up);
                            col.Add(new Color32(255, 255, 255, 255));
                            // Cards sway at most a quarter as much as near leaves, rising with
                            // source height.
                            sway.Add(0.25f * Mathf.Clamp01(billboard.Pos[srcIdx].y / height));
                            atlas.Add(billboard.Uv != null ? billboard.Uv[srcIdx] : Vector2.zero);
                        }
                        leafTri.Add(dst);
                    }
                }
            }

            // All seven arrays are replaced, so any earlier content of the far tier is discarded.
            far.Pos = pos.ToArray();
            far.Nrm = nrm.ToArray();
            far.Col = col.ToArray();
            far.Sway = sway.ToArray();
            far.Atlas = atlas.ToArray();
            far.Bark = barkTri.ToArray();
            far.Leaf = leafTri.ToArray();
        }

        /// <summary>Triangle-adjacency islands of a mesh, as lists of source vertex indices.</summary>
        public static List<List<int>> Islands(Source s)
        {
            // Union-find over vertices: any two vertices that share a triangle end up in the same
            // set, across all submeshes.
            int n = s.Pos.Length;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            int Find(int x)
            {
                // Path halving points each visited node at its grandparent, which keeps later
                // lookups short.
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }
            void Union(int a, int b)
            {
                a = Find(a); b = Find(b);
                if (a != b) parent[a] = b;
            }

            foreach (var sub in s.Submeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Union(sub[i], sub[i + 1]);
                    Union(sub[i + 1], sub[i + 2]);
                }
            }

            // Second pass groups each triangle's three indices under the root of its first vertex,
            // so each group is a ready triangle list with repeated vertex indices.
            var groups = new Dictionary<int, List<int>>();
            foreach (var sub in s.Submeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int r = Find(sub[i]);
                    if (!groups.TryGetValue(r, out var tris))
                        groups[r] = tris = new List<int>();
                    tris.Add(sub[i]); tris.Add(sub[i + 1]); tris.Add(sub[i + 2]);
                }
            }
            // Group order follows dictionary enumeration, not mesh order; BuildFar sorts by
            // azimuth afterwards.
            return new List<List<int>>(groups.Values);
        }

        // --- serialisation ---

        public static byte[] Serialize(Asset a)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: magic, version, height, trunk radius, near tier, far tier; any change
                // here needs the same change in Deserialize and a new Version.
                w.Write(Magic);
                w.Write(Version);
                w.Write(a.SourceHeight);
                w.Write(a.TrunkRadius);
                WriteTier(w, a.Near);
                WriteTier(w, a.Far);
                // ToArray is taken while the writer is still open; BinaryWriter writes straight to
                // the stream, so all bytes are already there.
                return ms.ToArray();
            }
        }

        public static Asset Deserialize(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            using (var r = new BinaryReader(ms))
            {
                // The version must match exactly, with no migration path; older data must be
                // rebuilt.
                if (r.ReadInt32() != Magic) throw new InvalidDataException("not a zgtree blob");
                int v = r.ReadInt32();
                if (v != Version) throw new InvalidDataException($"zgtree version {v}, expected {Version} - re-run TreeTools.Normalize");

                var a = new Asset
                {
                    SourceHeight = r.ReadSingle(),
                    TrunkRadius = r.ReadSingle(),
                    Near = ReadTier(r),
                    Far = ReadTier(r),
                };
                return a;
            }
        }

        /// <summary>
        /// Struct-of-arrays layout: vertex count, then every position, every normal, colours as
        /// four bytes, sway, and atlas UVs, followed by each index list with its own length prefix.
        /// </summary>
        private static void WriteTier(BinaryWriter w, Tier t)
        {
            int n = t.Pos.Length;
            w.Write(n);
            for (int i = 0; i < n; i++) { w.Write(t.Pos[i].x); w.Write(t.Pos[i].y); w.Write(t.Pos[i].z); }
            for (int i = 0; i < n; i++) { w.Write(t.Nrm[i].x); w.Write(t.Nrm[i].y); w.Write(t.Nrm[i].z); }
            for (int i = 0; i < n; i++) { w.Write(t.Col[i].r); w.Write(t.Col[i].g); w.Write(t.Col[i].b); w.Write(t.Col[i].a); }
            for (int i = 0; i < n; i++) w.Write(t.Sway[i]);
            for (int i = 0; i < n; i++) { w.Write(t.Atlas[i].x); w.Write(t.Atlas[i].y); }
            // Index lists carry their own counts because their length is unrelated to the vertex
            // count.
            w.Write(t.Bark.Length); foreach (int i in t.Bark) w.Write(i);
            w.Write(t.Leaf.Length); foreach (int i in t.Leaf) w.Write(i);
        }

        private static Tier ReadTier(BinaryReader r)
        {
            int n = r.ReadInt32();
            // Caps the vertex count before allocating, so a corrupt count cannot request huge
            // arrays.
            if (n < 0 || n > 4_000_000) throw new InvalidDataException("zgtree vertex count out of range");
            var t = new Tier
            {
                Pos = new Vector3[n],
                Nrm = new Vector3[n],
                Col = new Color32[n],
                Sway = new float[n],
                Atlas = new Vector2[n],
            };
            for (int i = 0; i < n; i++) t.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++) t.Nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++) t.Col[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
            for (int i = 0; i < n; i++) t.Sway[i] = r.ReadSingle();
            for (int i = 0; i < n; i++) t.Atlas[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            int nb = r.ReadInt32(); t.Bark = new int[nb];
            for (int i = 0; i < nb; i++) t.Bark[i] = r.ReadInt32();
            int nl = r.ReadInt32(); t.Leaf = new int[nl];
            for (int i = 0; i < nl; i++) t.Leaf[i] = r.ReadInt32();
            return t;
        }

        // --- runtime materialisation ---

        public static Mesh BuildMesh(Tier t, string name)
        {
            var mesh = new Mesh { name = name };
            // Above 65000 vertices the indices would leave the 16-bit range, so 32-bit indices are
            // used.
            if (t.Pos.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(t.Pos);
            mesh.SetNormals(t.Nrm);
            mesh.SetColors(t.Col);
            // Sway goes in the y component of a Vector4 UV with w = 1; the other components stay
            // zero.
            var sway = new Vector4[t.Pos.Length];
            for (int i = 0; i < sway.Length; i++) sway[i] = new Vector4(0f, t.Sway[i], 0f, 1f);
            mesh.SetUVs(0, sway);      // uv0.y = wind weight: one mesh serves every wind state
            mesh.SetUVs(1, t.Atlas);   // uv1 = leaf atlas pick, per-vertex constant
            // The submesh order matches the Tier layout, so bark material slot 0 and leaf slot 1
            // must follow it.
            mesh.subMeshCount = 2;
            // Bounds are skipped per submesh and computed once below over all vertices.
            mesh.SetTriangles(t.Bark, 0, false);
            mesh.SetTriangles(t.Leaf, 1, false);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
