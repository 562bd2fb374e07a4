using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    /// <summary>Greedy-meshes a CellGrid chunk into a multi-material mesh (one submesh per
    /// (material, damage state) pair). 16³ + 1-cell padding sampled once per chunk so all six
    /// directions face-cull together; block faces with the same submesh key are merged into
    /// maximal quads. Sheets and rubble are emitted as small boxes in the same per-submesh format.
    /// Submesh count matches the returned matsOut list — caller wires materials[i] = factory[matsOut[i]].</summary>
    public static class GridMesher
    {
        public struct SubmeshKey
        {
            public CellMaterial Mat;
            public byte State;
            public bool Rubble;
            public bool Burning;
        }

        public const float SheetThickness = 0.1f; // axis-aligned plank, not paper
        public const float RubbleHeight = 0.45f;

        /// <summary>
        /// Padded side is 16 plus one rim cell on each end. P2 is 18*18.
        /// </summary>
        private const int P = 18;
        private const int P2 = 324;

        // 18³ padded buffer: [x+1, y+1, z+1] = chunkGrid[x, y, z]; rim entries sampled from neighbours.
        // Shared scratch space, so meshing must stay on one thread.
        private static readonly ushort[] Pad = new ushort[18 * 18 * 18];

        // Submesh assembly — accumulated per chunk build.
        private static readonly List<Vector3> Verts = new List<Vector3>(8192);
        private static readonly List<Vector3> Norms = new List<Vector3>(8192);
        private static readonly Dictionary<int, List<int>> MatTris = new Dictionary<int, List<int>>();
        // One slice's greedy mask. 16x16 — int key = (mat+1) | (state << 4) | rubble/burning flags.
        private static readonly int[] Mask = new int[16 * 16];

        /// <summary>
        /// Key 0 is reserved for "no face", hence the +1. Rubble keeps only material and the rubble
        /// flag, so all rubble of one material shares one submesh whatever its state or burning.
        /// </summary>
        private static int KeyOf(ushort cell)
        {
            int k = 1 + (byte)Cell.Mat(cell);            // +1 so 0 means "no face"
            if (Cell.IsRubble(cell)) return k | 0x40;
            k |= (Cell.State(cell) << 4);
            if (Cell.IsBurning(cell)) k |= 0x80;
            return k;
        }

        private static SubmeshKey DecodeKey(int key)
        {
            key -= 1;
            return new SubmeshKey
            {
                Mat = (CellMaterial)(key & 0x0F),
                State = (byte)((key >> 4) & 0x03),
                Rubble = (key & 0x40) != 0,
                Burning = (key & 0x80) != 0,
            };
        }

        /// <summary>
        /// Layout is x fastest, then z, then y. Argument -1 and 16 address the rim.
        /// </summary>
        private static int PadIdx(int x, int y, int z) => x + 1 + (z + 1) * P + (y + 1) * P2;

        /// <summary>Build the chunk's mesh and fill matsOut so submesh i corresponds to matsOut[i].
        /// Returns null for a fully-air chunk and for a fully-solid chunk whose six slab-neighbours
        /// are all also solid. Anything with a surface exposed to air or a sheet/rubble companion
        /// still builds. Caller wires materials[i] = factory[matsOut[i]].</summary>
        public static Mesh BuildChunkMesh(CellGrid grid, long chunkKey, List<SubmeshKey> matsOut)
        {
            matsOut.Clear();
            if (!grid.Chunks.TryGetValue(chunkKey, out var chunk) || chunk.NonAir == 0) return null;
            CellGrid.UnKey(chunkKey, out int cx, out int cy, out int cz);
            int baseX = cx * 16, baseY = cy * 16, baseZ = cz * 16;

            // A solid homogeneous chunk enclosed by solid homogeneous chunks has no face that
            // could be exposed, so it is skipped without staging anything.
            if (chunk.IsHomogeneous && Cell.IsBlock(chunk.HomValue) && AllNeighborsSolidHom(grid, cx, cy, cz))
                return null;

            // ---- stage padded grid ----
            if (chunk.IsHomogeneous)
            {
                ushort v = chunk.HomValue;
                for (int y = 0; y < 16; y++)
                    for (int z = 0; z < 16; z++)
                        for (int x = 0; x < 16; x++)
                            Pad[PadIdx(x, y, z)] = v;
            }
            else
            {
                for (int idx = 0; idx < 4096; idx++)
                {
                    int lx = idx & 15, lz = (idx >> 4) & 15, ly = (idx >> 8) & 15;
                    Pad[PadIdx(lx, ly, lz)] = chunk.Get(idx); // note: PadIdx takes (x,y,z)
                }
            }
            // Sample the 6 outer faces of the padded cube from neighbours.
            for (int a = 0; a < 16; a++)
                for (int b = 0; b < 16; b++)
                {
                    Pad[PadIdx(a, b, -1)] = grid.Get(baseX + a, baseY + b, baseZ - 1);
                    Pad[PadIdx(a, b, 16)] = grid.Get(baseX + a, baseY + b, baseZ + 16);
                    Pad[PadIdx(-1, a, b)] = grid.Get(baseX - 1, baseY + a, baseZ + b);
                    Pad[PadIdx(16, a, b)] = grid.Get(baseX + 16, baseY + a, baseZ + b);
                    Pad[PadIdx(a, -1, b)] = grid.Get(baseX + a, baseY - 1, baseZ + b);
                    Pad[PadIdx(a, 16, b)] = grid.Get(baseX + a, baseY + 16, baseZ + b);
                }

            // The scratch lists are shared across calls and must be emptied before each build.
            Verts.Clear();
            Norms.Clear();
            MatTris.Clear();

            GreedyDirection(0, +1); // +X
            GreedyDirection(0, -1); // -X
            GreedyDirection(1, +1); // +Y
            GreedyDirection(1, -1); // -Y
            GreedyDirection(2, +1); // +Z
            GreedyDirection(2, -1); // -Z
            // Sheets and rubble are not blocks. They never get greedy faces and do not hide their
            // neighbours' faces, so they are drawn as separate boxes here.
            for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++)
                    for (int x = 0; x < 16; x++)
                    {
                        ushort cell = Pad[PadIdx(x, y, z)];
                        if (Cell.IsSheet(cell)) EmitSheet(x, y, z, cell);
                        else if (Cell.IsRubble(cell)) EmitRubble(x, y, z, cell);
                    }

            // A chunk with cells but no exposed faces and no sheets or rubble yields no mesh.
            if (Verts.Count == 0) return null;

            // 32-bit indices because one chunk can need more than 65535 vertices.
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(Verts);
            mesh.SetNormals(Norms);
            // Submesh i and matsOut[i] both come from the same MatTris enumeration, which keeps
            // materials lined up with submeshes.
            mesh.subMeshCount = MatTris.Count;
            int sub = 0;
            foreach (var kv in MatTris)
            {
                mesh.SetTriangles(kv.Value, sub++);
                matsOut.Add(DecodeKey(kv.Key));
            }
            return mesh;
        }

        /// <summary>True when every one of the chunk's six slab-neighbours is also a homogeneous
        /// solid block — meaning this chunk's outer skin is entirely hidden.</summary>
        private static bool AllNeighborsSolidHom(CellGrid g, int cx, int cy, int cz)
        {
            // Order: +X, -X, +Y, -Y, +Z, -Z. Any missing neighbour chunk counts as exposed.
            for (int i = 0; i < 6; i++)
            {
                int nx = cx + (i == 0 ? +1 : i == 1 ? -1 : 0);
                int ny = cy + (i == 2 ? +1 : i == 3 ? -1 : 0);
                int nz = cz + (i == 4 ? +1 : i == 5 ? -1 : 0);
                if (!g.Chunks.TryGetValue(CellGrid.Key(nx, ny, nz), out var n)) return false;
                if (!n.IsHomogeneous || !Cell.IsBlock(n.HomValue)) return false;
            }
            return true;
        }

        /// <summary>Emits the faces for one axis direction: a block cell at slot `slice` gets a face
        /// when its neighbour at `slice + sign` is not a block. Faces with equal keys in a slice are
        /// merged into maximal rectangles; EmitFaceRect places the plane on the matching side.</summary>
        private static void GreedyDirection(int axis, int sign)
        {
            // The plane axes are (u=z, v=y) for X, (u=x, v=z) for Y and (u=x, v=y) for Z.
            int uAxis = axis == 0 ? 2 : 0;
            int vAxis = axis == 1 ? 2 : 1;
            if (axis == 1) { uAxis = 0; vAxis = 2; }
            int[] pos = new int[3];
            for (int slice = 0; slice < 16; slice++)
            {
                int faces = 0;
                for (int v = 0; v < 16; v++)
                    for (int u = 0; u < 16; u++)
                    {
                        pos[axis] = slice; pos[uAxis] = u; pos[vAxis] = v;
                        ushort a = Pad[PadIdx(pos[0], pos[1], pos[2])];
                        int key = 0;
                        if (Cell.IsBlock(a))
                        {
                            // slice + sign can be -1 or 16, which reads the neighbour rim sampled
                            // from adjacent chunks.
                            pos[axis] = slice + sign;
                            ushort nb = Pad[PadIdx(pos[0], pos[1], pos[2])];
                            if (!Cell.IsBlock(nb)) key = KeyOf(a);
                        }
                        Mask[u + v * 16] = key;
                        if (key != 0) faces++;
                    }
                // Slices with no visible face skip the merge pass.
                if (faces == 0) continue;

                for (int v = 0; v < 16; v++)
                {
                    int u = 0;
                    while (u < 16)
                    {
                        int key = Mask[u + v * 16];
                        if (key == 0) { u++; continue; }
                        // The rectangle first widens along u, then adds rows while every cell in
                        // the row has the same key. A 3x2 patch of one key becomes one quad of two
                        // triangles instead of six quads.
                        int w = 1;
                        while (u + w < 16 && Mask[u + w + v * 16] == key) w++;
                        int h = 1;
                        while (v + h < 16)
                        {
                            bool rowMatch = true;
                            for (int k = 0; k < w; k++)
                                if (Mask[u + k + (v + h) * 16] != key) { rowMatch = false; break; }
                            if (!rowMatch) break;
                            h++;
                        }
                        // Merged cells are cleared so later scans do not emit them again.
                        for (int dh = 0; dh < h; dh++)
                            for (int dw = 0; dw < w; dw++)
                                Mask[u + dw + (v + dh) * 16] = 0;
                        EmitFaceRect(axis, sign, slice, uAxis, vAxis, u, v, w, h, key);
                        u += w;
                    }
                }
            }
        }

        private static void EmitFaceRect(int axis, int sign, int slice, int uAxis, int vAxis,
            int u, int v, int w, int h, int matKey)
        {
            Vector3 planePos = Vector3.zero;
            // For +axis the face plane is at (slice+1); for -axis it's at (slice).
            planePos[axis] = slice + (sign > 0 ? 1f : 0f);
            planePos[uAxis] = u;
            planePos[vAxis] = v;
            Vector3 du = Vector3.zero; du[uAxis] = w;
            Vector3 dv = Vector3.zero; dv[vAxis] = h;
            Vector3 normal = Vector3.zero; normal[axis] = sign;
            EmitQuad(planePos, du, dv, normal, matKey);
        }

        /// <summary>Emit one quad and append to the per-material triangle list, flipping vertex
        /// winding if the expected front-face normal (cross(du, dv)) disagrees with `normal`.</summary>
        private static void EmitQuad(Vector3 origin, Vector3 du, Vector3 dv,
            Vector3 normal, int matKey)
        {
            // Swapping du and dv reverses the winding so the front face points along normal.
            // Without it, half the faces would be culled as back faces.
            if (Vector3.Dot(Vector3.Cross(du, dv), normal) < 0f)
            { var t = du; du = dv; dv = t; }

            int baseIdx = Verts.Count;
            Verts.Add(origin);
            Verts.Add(origin + du);
            Verts.Add(origin + du + dv);
            Verts.Add(origin + dv);
            for (int i = 0; i < 4; i++) Norms.Add(normal);
            if (!MatTris.TryGetValue(matKey, out var tris))
            {
                tris = new List<int>(1024);
                MatTris[matKey] = tris;
            }
            tris.Add(baseIdx); tris.Add(baseIdx + 1); tris.Add(baseIdx + 2);
            tris.Add(baseIdx); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
        }

        /// <summary>Sheets: a thin axis-aligned box at the cell's local position. Emitted as six
        /// quads in the same submesh format as merged cube faces.</summary>
        private static void EmitSheet(int x, int y, int z, ushort cell)
        {
            // Sheets use the same submesh key as block faces of the same material and state, so
            // they share materials with those faces.
            int key = KeyOf(cell);
            byte orient = Cell.Orient(cell);
            Vector3 min, max;
            switch (orient)
            {
                case 1: min = new Vector3(x, y, z); max = new Vector3(x + SheetThickness, y + 1f, z + 1f); break;
                case 2: min = new Vector3(x, y, z); max = new Vector3(x + 1f, y + 1f, z + SheetThickness); break;
                default: min = new Vector3(x, y, z); max = new Vector3(x + 1f, y + SheetThickness, z + 1f); break;
            }
            EmitBox(min, max, key);
        }

        /// <summary>Rubble: a low box seated on the cell's floor, slightly inset from its sides.</summary>
        private static void EmitRubble(int x, int y, int z, ushort cell)
        {
            int key = KeyOf(cell);
            // The 0.03 inset keeps rubble sides off the cell boundary so they do not sit flush
            // against faces of the adjacent cell.
            Vector3 min = new Vector3(x + 0.03f, y, z + 0.03f);
            Vector3 max = new Vector3(x + 1 - 0.03f, y + RubbleHeight, z + 1 - 0.03f);
            EmitBox(min, max, key);
        }

        private static void EmitBox(Vector3 min, Vector3 max, int matKey)
        {
            // Each box face is emitted with its outward normal. EmitQuad fixes the winding, so the
            // order of the du/dv arguments here does not matter.
            Vector3 size = max - min;
            Vector3 dx = new Vector3(size.x, 0, 0);
            Vector3 dy = new Vector3(0, size.y, 0);
            Vector3 dz = new Vector3(0, 0, size.z);
            EmitQuad(min, dz, dy, Vector3.left, matKey);
            EmitQuad(min + dx, dz, dy, Vector3.right, matKey);
            EmitQuad(min, dx, dz, Vector3.down, matKey);
            EmitQuad(min + dy, dx, dz, Vector3.up, matKey);
            EmitQuad(min, dx, dy, Vector3.back, matKey);
            EmitQuad(min + dz, dx, dy, Vector3.forward, matKey);
        }

        /// <summary>Sheet AABB for a cell at local (x,y,z) with the given orient: orient 1 is thin
        /// along X, orient 2 along Z, any other value along Y.</summary>
        public static void SheetBox(int x, int y, int z, byte orient, out Vector3 min, out Vector3 max)
        {
            // Must match EmitSheet's shapes, so the box reported here lines up with what is drawn.
            switch (orient)
            {
                case 1: min = new Vector3(x, y, z); max = new Vector3(x + SheetThickness, y + 1f, z + 1f); break;
                case 2: min = new Vector3(x, y, z); max = new Vector3(x + 1f, y + 1f, z + SheetThickness); break;
                default: min = new Vector3(x, y, z); max = new Vector3(x + 1f, y + SheetThickness, z + 1f); break;
            }
        }
    }
}
