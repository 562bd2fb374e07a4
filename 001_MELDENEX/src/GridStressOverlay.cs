using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MELDENEX
{
    // Development-time stress overlay (F8). Surveys the structural blocks around
    // the local player and tints every block by solver state:
    //
    //   green      : calm
    //   amber      : compressed
    //   orange-red : loaded, or hanging on partial support
    //   dark red   : burst
    //
    // Built as one mesh with a submesh per colour band, rebuilt on a 0.4 s
    // cadence around the local player. There is no collision; this is a pure
    // on-screen aid for judging where a pile is taut.
    public class GridStressOverlay : MonoBehaviour
    {
        public const KeyCode ToggleKey = KeyCode.F8;

        const float Radius = 14f;
        const float Cadence = 0.4f;
        const int MaxCells = 2200;

        bool _on;
        float _timer;

        GameObject _view;
        Mesh _mesh;

        static readonly List<Vector3> Verts = new List<Vector3>(4096);
        static readonly List<int>[] Tris =
        {
            new List<int>(2048), new List<int>(2048), new List<int>(2048), new List<int>(2048)
        };

        void Update()
        {
            if (Input.GetKeyDown(ToggleKey))
            {
                _on = !_on;
                if (!_on) Teardown();
            }
            if (!_on) return;

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // _timer is not reset on toggle, so re-enabling can wait out up to 0.4 s before the
            // first build.
            _timer = Cadence;
            Rebuild();
        }

        void OnDestroy() => Teardown();

        void Teardown()
        {
            if (_view != null) Destroy(_view);
            if (_mesh != null) Destroy(_mesh);
            _view = null;
            _mesh = null;
        }

        void Rebuild()
        {
            Player local = Player.Local;
            GridSystem gs = GridSystem.Instance;
            if (local == null || gs == null) { Teardown(); return; }

            Vector3 c = local.transform.position;
            // FloorToInt keeps negative positions on the right cell: -0.5 gives -1, where an int
            // cast would give 0.
            int cx = Mathf.FloorToInt(c.x), cy = Mathf.FloorToInt(c.y), cz = Mathf.FloorToInt(c.z);
            int r = (int)Radius;

            Verts.Clear();
            for (int b = 0; b < Tris.Length; b++) Tris[b].Clear();

            int cells = 0;
            // The cap stops all three loops, and y starts at the bottom, so at 2200 boxes the
            // lower rows are kept. The radius 14 cube spans 29 cells a side, which is up to 24389
            // cells scanned.
            for (int y = Mathf.Max(0, cy - r); y <= cy + r && cells < MaxCells; y++)
                for (int z = cz - r; z <= cz + r && cells < MaxCells; z++)
                    for (int x = cx - r; x <= cx + r && cells < MaxCells; x++)
                    {
                        ushort v = gs.Grid.Get(x, y, z);
                        if (!Cell.IsStructural(v)) continue;

                        int bucket = BucketOf(gs, x, y, z, v);
                        EmitBox(x, y, z, bucket);
                        cells++;
                    }

            // With nothing to show, the old boxes are dropped rather than left stale.
            if (cells == 0) { Teardown(); return; }

            if (_view == null)
            {
                _view = new GameObject("GridStressOverlay");
                _view.AddComponent<MeshFilter>();
                MeshRenderer mr = _view.AddComponent<MeshRenderer>();
                // Do not cast shadows: a translucent hull floating over the pile
                // would cast a rectangle onto the terrain and read as a stray artefact.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // Material order must match the bucket numbers from BucketOf, since submesh b is
                // drawn with material b: calm, compressed, loaded, burst.
                mr.sharedMaterials = new[]
                {
                    VisualFactory.GhostMat(new Color(0.25f, 0.95f, 0.35f, 0.30f)),
                    VisualFactory.GhostMat(new Color(0.95f, 0.85f, 0.20f, 0.38f)),
                    VisualFactory.GhostMat(new Color(0.95f, 0.30f, 0.15f, 0.45f)),
                    VisualFactory.GhostMat(new Color(0.55f, 0.05f, 0.05f, 0.55f)),
                };
            }
            if (_mesh == null)
            {
                _mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
                _view.GetComponent<MeshFilter>().sharedMesh = _mesh;
            }

            // Clear first, so old triangles never index past the new, shorter vertex list.
            _mesh.Clear();
            _mesh.SetVertices(Verts);
            _mesh.subMeshCount = Tris.Length;
            for (int b = 0; b < Tris.Length; b++) _mesh.SetTriangles(Tris[b], b);
            // Each box shares its 8 corners across three faces, so these normals are averaged at
            // the corners.
            _mesh.RecalculateNormals();
        }

        // 0 calm, 1 compressed, 2 loaded or partly supported, 3 burst.
        static int BucketOf(GridSystem gs, int x, int y, int z, ushort v)
        {
            byte state = Cell.State(v);
            // Precedence runs from worst to best. Burst from either the cell or the solver wins,
            // then loaded or suspended, then compressed.
            if (state == Cell.StateCollapsing) return 3;

            GridSolver s = gs.Solver;
            byte stress = s.GetStress(x, y, z);
            if (stress == GridSolver.StressDoomed) return 3;

            byte support = s.GetSupport(x, y, z);
            bool loaded = state == Cell.StateCritical || stress == GridSolver.StressUnstable;
            // Zero support does not count as suspended. Only values 1 to 11 do, so 12 or more
            // reads as fully supported.
            bool suspended = support > 0 && support < GameConfig.CriticalSupport;
            if (loaded || suspended) return 2;

            if (state == Cell.StateDamaged || stress == GridSolver.StressStressed) return 1;
            return 0;
        }

        static void EmitBox(int x, int y, int z, int bucket)
        {
            // Slightly oversized so overlay quads dodge coincident-surface
            // z-fighting with the block below, above and beside.
            const float e = 0.03f;
            Vector3 a = new Vector3(x - e, y - e, z - e);
            Vector3 b = new Vector3(x + 1 + e, y + 1 + e, z + 1 + e);

            int v = Verts.Count;
            Verts.Add(new Vector3(a.x, a.y, a.z));
            Verts.Add(new Vector3(b.x, a.y, a.z));
            Verts.Add(new Vector3(b.x, b.y, a.z));
            Verts.Add(new Vector3(a.x, b.y, a.z));
            Verts.Add(new Vector3(a.x, a.y, b.z));
            Verts.Add(new Vector3(b.x, a.y, b.z));
            Verts.Add(new Vector3(b.x, b.y, b.z));
            Verts.Add(new Vector3(a.x, b.y, b.z));

            List<int> t = Tris[bucket];
            // Each quad is wound clockwise as seen from outside, so Unity treats the outer side as
            // the front face.
            AddQuad(t, v + 0, v + 3, v + 2, v + 1);
            AddQuad(t, v + 4, v + 5, v + 6, v + 7);
            AddQuad(t, v + 0, v + 4, v + 7, v + 3);
            AddQuad(t, v + 1, v + 2, v + 6, v + 5);
            AddQuad(t, v + 3, v + 7, v + 6, v + 2);
            AddQuad(t, v + 0, v + 1, v + 5, v + 4);
        }

        static void AddQuad(List<int> t, int a, int b, int c, int d)
        {
            t.Add(a); t.Add(b); t.Add(c);
            t.Add(a); t.Add(c); t.Add(d);
        }
    }
}
