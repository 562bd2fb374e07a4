using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The land: a flat floor at y = 0 with the pond basin cut into it, two axis roads, and a
    /// shallow seeded relief that only ever dips below the floor, so building floors and the
    /// walkable surface are never buried. Every height here is a pure function of (seed, x, z).
    /// </summary>
    public static class GroundMesh
    {
        const float Half = GameConfig.GroundSize * 0.5f;
        const float RoadHalfWidth = 4f;
        /// <summary>The road ribbon sits this far above the ground it covers.</summary>
        const float RoadLift = 0.03f;
        /// <summary>Deepest hollow of the visual relief, in metres.</summary>
        const float Relief = 0.2f;
        /// <summary>The relief fades in over this many metres past a road edge.</summary>
        const float RoadShoulder = 3f;
        const uint SaltBroad = 0x6A0D11, SaltFine = 0x6A0D12;

        /// <summary>True on the two roads, which run along x = 0 and z = 0 across the map.</summary>
        public static bool OnRoad(float x, float z) => Mathf.Abs(x) < RoadHalfWidth || Mathf.Abs(z) < RoadHalfWidth;

        /// <summary>Signed relief in -1..1: negative is a hollow, positive a crest.</summary>
        public static float Undulation(int seed, float x, float z)
        {
            float n = VNoise(seed, x / 41f, z / 41f, SaltBroad) * 0.7f + VNoise(seed, x / 13f, z / 13f, SaltFine) * 0.3f;
            return n * 2f - 1f;
        }

        /// <summary>Terrain height: the relief (0 at a crest, -Relief in the deepest hollow),
        /// flattened on the roads and around the pond, minus the pond basin.</summary>
        public static float Height(int seed, float x, float z)
        {
            float reach = Mathf.Min(Mathf.Abs(x), Mathf.Abs(z));
            float fade = Mathf.Clamp01((reach - RoadHalfWidth) / RoadShoulder) * Pond.Flat(x, z);
            return (Undulation(seed, x, z) - 1f) * 0.5f * Relief * fade - Pond.BasinDepth(x, z);
        }

        /// <summary>Height of the top surface: the road ribbon on a road, else the terrain.</summary>
        public static float SurfaceY(int seed, float x, float z) => Height(seed, x, z) + (OnRoad(x, z) ? RoadLift : 0f);

        /// <summary>The physics floor the player and the NavMesh stand on: flat at y = 0 with the
        /// pond basin cut in. Built on every role, a dedicated server too.</summary>
        public static void BuildWalkableSurface(Transform parent)
        {
            var xs = Lines(Pond.Center.x, 25f, 1.5f);
            var zs = Lines(Pond.Center.y, 25f, 1.5f);
            var mesh = GridMesh(xs, zs, (x, z) => -Pond.BasinDepth(x, z), "ZG_WalkableSurface");
            var go = new GameObject("WalkableSurface");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>The visible ground: the same floor plus the seeded relief.</summary>
        public static void BuildGround(Transform parent, int seed)
        {
            var xs = Lines(Pond.Center.x, 4f, 1f);
            var zs = Lines(Pond.Center.y, 4f, 1f);
            var mesh = GridMesh(xs, zs, (x, z) => Height(seed, x, z), "ZG_Ground");
            Show(parent, "Ground", mesh, VisualFactory.GroundMat());
        }

        /// <summary>One road ribbon: along z at x = 0 when <paramref name="alongZ"/>, else along x at z = 0.</summary>
        public static void BuildRoad(Transform parent, int seed, bool alongZ)
        {
            // The second road sits a hair higher so the crossing does not flicker.
            float bias = alongZ ? 0f : 0.004f;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (float a = -Half; a <= Half; a += 8f)
            {
                for (int s = 0; s < 2; s++)
                {
                    float across = s == 0 ? -RoadHalfWidth : RoadHalfWidth;
                    float x = alongZ ? across : a, z = alongZ ? a : across;
                    v.Add(new Vector3(x, SurfaceY(seed, x, z) + bias, z));
                    uv.Add(new Vector2(across, a) / GameConfig.GroundTileMetres);
                }
                int i = v.Count - 4;
                if (i < 0) continue;
                // Winding keeps the face up whichever axis the ribbon follows.
                if (alongZ) { tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 3); }
                else { tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 3); tris.Add(i + 2); }
            }
            var mesh = new Mesh { name = alongZ ? "ZG_RoadZ" : "ZG_RoadX" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Show(parent, alongZ ? "RoadZ" : "RoadX", mesh, VisualFactory.RoadMat());
        }

        static void Show(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = true;
        }

        /// <summary>Grid lines over the whole ground: <paramref name="step"/> apart, and
        /// <paramref name="fine"/> apart across the pond patch, where the basin needs them.</summary>
        static List<float> Lines(float centre, float step, float fine)
        {
            var lines = new List<float>();
            float lo = centre - Pond.PatchHalf, hi = centre + Pond.PatchHalf;
            for (float p = -Half; p < lo; p += step) lines.Add(p);
            for (float p = lo; p < hi; p += fine) lines.Add(p);
            for (float p = hi; p < Half; p += step) lines.Add(p);
            lines.Add(Half);
            return lines;
        }

        static Mesh GridMesh(List<float> xs, List<float> zs, System.Func<float, float, float> height, string name)
        {
            var v = new List<Vector3>(xs.Count * zs.Count);
            var uv = new List<Vector2>(v.Capacity);
            foreach (float z in zs)
                foreach (float x in xs)
                {
                    v.Add(new Vector3(x, height(x, z), z));
                    uv.Add(new Vector2(x, z) / GameConfig.GroundTileMetres);
                }
            var tris = new List<int>((xs.Count - 1) * (zs.Count - 1) * 6);
            int w = xs.Count;
            for (int j = 0; j < zs.Count - 1; j++)
                for (int i = 0; i < w - 1; i++)
                {
                    int a = j * w + i, b = a + 1, c = a + w, d = c + 1;
                    // Clockwise from above, so the faces point up.
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static float VNoise(int seed, float x, float z, uint salt)
        {
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float fx = x - ix, fz = z - iz;
            fx = fx * fx * (3f - 2f * fx); fz = fz * fz * (3f - 2f * fz);
            float a = ScatterField.Roll(seed, ix, iz, salt), b = ScatterField.Roll(seed, ix + 1, iz, salt);
            float c = ScatterField.Roll(seed, ix, iz + 1, salt), d = ScatterField.Roll(seed, ix + 1, iz + 1, salt);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
        }
    }
}
