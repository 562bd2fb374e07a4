/*
 * Runs the local player's build mode and the server-side placement of build pieces. Each frame a
 * camera ray positions a ghost, either snapped by the piece's snap kind or to the structural grid
 * lattice. Validate or the grid checks then tint the ghost by validity and prospective support,
 * and a left click sends the stored pose through the local player's network object. ServerPlace
 * repeats the cost and geometry checks, spends the cost, creates and registers the structure and
 * marks the nav mesh dirty. Update rebakes the nav mesh after a debounce, but only once
 * InitNavMesh has baked. The Placed list is the registry shared by placement, removal, saving and
 * doorway search; removed entries become null holes, and saved ordinals count only non-null
 * entries.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using FishNet;
using Unity.AI.Navigation;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Local build mode: ghost preview, snapping, NavMesh rebake, and server-authoritative placement.
    /// Also owns the placed-structure registry used for saving and the respawn bed.
    /// </summary>
    public class BuildingSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points here, so destroying a stale
        /// instance does not null a newer one.
        /// </summary>
        public static BuildingSystem Instance { get; private set; }

        /// <summary>
        /// True from StartPlacement or StartGridPlacement until ExitBuildMode; Update ignores all
        /// build input while false.
        /// </summary>
        public bool InBuildMode { get; private set; }
        public BuildPieceDef CurrentPiece { get; private set; }
        public string HudHint { get; private set; } = "";

        /// <summary>
        /// Slot i holds the structure whose Index is i (set by Register). Unregister writes null
        /// instead of removing, so other structures keep their Index; every reader skips nulls, and
        /// only ClearAllForLoad empties the list.
        /// </summary>
        public readonly List<BuiltStructure> Placed = new List<BuiltStructure>();

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // --- NavMesh ---
        public static double LastNavBakeMs { get; private set; }

        /// <summary>
        /// UpdateNavRebake needs both the surface and _navBaked, so dirty marks made before
        /// InitNavMesh never trigger a rebake.
        /// </summary>
        private NavMeshSurface _surface;
        private bool _navBaked;

        /// <summary>
        /// Bake the nav mesh over the world root's physics colliders, leaving out the player layer.
        /// </summary>
        public void InitNavMesh(GameObject worldRoot)
        {
            // Adds a NavMeshSurface to the world root and does a full synchronous bake from
            // physics colliders on every layer except characters, recording the time in
            // LastNavBakeMs.
            var sw = Stopwatch.StartNew();
            _surface = worldRoot.AddComponent<NavMeshSurface>();
            _surface.collectObjects = CollectObjects.All;
            _surface.useGeometry = UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders;
            _surface.layerMask = ~(1 << GameConfig.LayerCharacters); // everything but Player
            _surface.BuildNavMesh();
            LastNavBakeMs = sw.Elapsed.TotalMilliseconds;
            _navBaked = true;
        }

        /// <summary>
        /// Every call restamps the time, so a burst of placements restarts the debounce window and
        /// leads to a single rebake once placements stop for NavRebakeDebounce seconds.
        /// </summary>
        public void MarkNavDirty() => _navDirtyAt = Time.time;

        private void UpdateNavRebake()
        {
            // A negative stamp is the "clean" sentinel; -1 is the initial value and is restored
            // after each rebake.
            if (_navDirtyAt < 0f || !_navBaked || _surface == null) return;
            if (Time.time - _navDirtyAt < GameConfig.NavRebakeDebounce) return; // settle multi-part placements
            // Cleared before the update so the rebake runs once per dirty period; a mark arriving
            // later starts a new period.
            _navDirtyAt = -1f;
            _surface.UpdateNavMesh(_surface.navMeshData);
        }

        // --- Build mode ---
        private GameObject _ghost;
        /// <summary>
        /// One material is shared by every ghost renderer, so changing its colour tints the whole
        /// ghost at once; each rebuild creates a fresh one.
        /// </summary>
        private Material _ghostMat;
        /// <summary>
        /// Player-chosen rotation in degrees, changed by Q/E; snap kinds GroundGrid, TopGrid and
        /// Edge override it, and StartPlacement resets it to 0.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Set by Validate or the grid checks on each frame; left click places only while it is
        /// true.
        /// </summary>
        private bool _valid;
        private readonly List<Renderer> _ghostRenderers = new List<Renderer>();
        public bool InGridMode { get; private set; }
        /// <summary>
        /// The grid class, material and sheet orientation are not reset by StartGridPlacement, so a
        /// new grid session reuses the last choices.
        /// </summary>
        private CellClass _gridClass;
        /// <summary>
        /// Cycled by R through values 1 to 7.
        /// </summary>
        private CellMaterial _gridMat = CellMaterial.WoodSoft;
        private byte _gridOrient = 1;              // Sheet: 0 floor / 1 wall X / 2 wall Z
        private Transform _gridGhostBox;
        private string _invalidReason = "";
        /// <summary>
        /// Time of the last MarkNavDirty call, or -1 when no rebake is pending.
        /// </summary>
        private float _navDirtyAt = -1f;
        // The validated pose; a stamp kit's ghost root stays at the origin, so Place sends this.
        private Vector3 _placePos;
        private float _placeYaw;

        // Stamp kits ghost up to six grid cells.
        private readonly List<KitStamps.StampCell> _stampCells = new List<KitStamps.StampCell>(8);
        /// <summary>
        /// The six tile boxes RebuildGhost creates for stamp kits, repositioned by
        /// UpdateStampGhost.
        /// </summary>
        private readonly List<Transform> _stampTiles = new List<Transform>();
        // Separate scratch list so the support preview does not overwrite _stampCells.
        private readonly List<KitStamps.StampCell> _stampGhostCells = new List<KitStamps.StampCell>(8);

        /// <summary>Piece placement mode; validated through <see cref="ValidateGeometry"/>.</summary>
        public void StartPlacement(string pieceId)
        {
            // An unknown id returns with the mode state untouched.
            CurrentPiece = BuildPieceDatabase.Get(pieceId);
            if (CurrentPiece == null) return;
            InBuildMode = true;
            InGridMode = false;
            _yaw = 0f;
            RebuildGhost();
        }

        /// <summary>Structural-grid mode armed from a block or sheet item; ghost snaps to the world lattice.</summary>
        public void StartGridPlacement(CellClass cls)
        {
            // CurrentPiece is null in grid mode; Update takes the grid branch before any code that
            // reads it.
            CurrentPiece = null;
            _gridClass = cls;
            InBuildMode = true;
            InGridMode = true;
            RebuildGridGhost();
        }

        /// <summary>
        /// _gridGhostBox was a child of the ghost, so it is dropped together with it.
        /// </summary>
        public void ExitBuildMode()
        {
            InBuildMode = false;
            InGridMode = false;
            CurrentPiece = null;
            HudHint = "";
            if (_ghost != null) Destroy(_ghost);
            _ghost = null;
            _gridGhostBox = null;
        }

        /// <summary>
        /// Replaces any previous ghost with a root at the origin. Stamp kits get collider-less tile
        /// boxes; other pieces get their ghost visual with every renderer switched to the shared
        /// material.
        /// </summary>
        private void RebuildGhost()
        {
            if (_ghost != null) Destroy(_ghost);
            _ghost = new GameObject("BuildGhost");
            _ghostMat = VisualFactory.GhostMat(Color.green);
            _stampTiles.Clear();
            if (KitStamps.IsStamp(CurrentPiece.Id))
            {
                // Six tiles cover the largest kit; unused tiles are hidden each frame.
                for (int i = 0; i < 6; i++)
                {
                    var tile = VisualFactory.Box(_ghost.transform, Vector3.zero, Vector3.one,
                        Color.white, "StampCell", collider: false);
                    tile.GetComponent<Renderer>().sharedMaterial = _ghostMat;
                    _stampTiles.Add(tile.transform);
                }
            }
            else
            {
                // For an ordinary piece the ghost is the piece's own visual, built in ghost form.
                BuiltStructure.BuildVisual(_ghost.transform, CurrentPiece, ghost: true);
                _ghostRenderers.Clear();
                foreach (var r in _ghost.GetComponentsInChildren<Renderer>())
                {
                    r.sharedMaterial = _ghostMat;
                    _ghostRenderers.Add(r);
                }

                // Removing colliders keeps the camera ray and overlap checks from hitting the
                // preview; ValidateGeometry also skips any collider under the ghost root.
                foreach (var c in _ghost.GetComponentsInChildren<Collider>()) Destroy(c);
            }
        }

        /// <summary>
        /// Fills _stampCells for the pose and shows one tile per cell, in order; tiles past the
        /// cell count are hidden. The ghost root sits at the origin with no rotation, so the world
        /// box of each grid element can be assigned directly.
        /// </summary>
        private void UpdateStampGhost(Vector3 pos, float yaw)
        {
            KitStamps.CellsFor(CurrentPiece.Id, pos, yaw, _stampCells);
            for (int i = 0; i < _stampTiles.Count; i++)
            {
                bool on = i < _stampCells.Count;
                _stampTiles[i].gameObject.SetActive(on);
                if (!on) continue;
                var c = _stampCells[i];
                GridSystem.GetElementBox(c.X, c.Y, c.Z, Cell.Cls(c.Value), Cell.Orient(c.Value),
                    out Vector3 min, out Vector3 max);
                _stampTiles[i].position = (min + max) * 0.5f;
                // Scaled to 99.8% of the element box so tile faces sit just inside the cell
                // bounds.
                _stampTiles[i].localScale = (max - min) * 0.998f;
            }
        }

        /// <summary>
        /// The nav rebake check runs every frame, even outside build mode. Build input then stops
        /// for a missing or dead local player, hides the ghost while UI blocks input, and exits on
        /// Escape or right click. Grid mode takes its own path before piece rotation and placement.
        /// </summary>
        private void Update()
        {
            UpdateNavRebake();
            if (!InBuildMode || Player.Local == null || Player.Local.IsDead) return;

            if (UIManager.InputBlocked)
            {
                if (_ghost != null) _ghost.SetActive(false);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                ExitBuildMode();
                return;
            }

            if (InGridMode)
            {
                UpdateGridMode();
                return;
            }

            // Free-surface pieces turn in 45° steps and snapped pieces in 90° steps; snap kinds
            // that force yaw to 0 ignore this.
            if (Input.GetKeyDown(KeyCode.Q)) _yaw -= CurrentPiece.Snap == SnapKind.FreeSurface ? 45f : 90f;
            if (Input.GetKeyDown(KeyCode.E)) _yaw += CurrentPiece.Snap == SnapKind.FreeSurface ? 45f : 90f;

            UpdateGhost();
            // _valid reflects the validation UpdateGhost has just run for this frame's pose.
            if (_valid && Input.GetMouseButtonDown(0)) Place();
        }

        /// <summary>
        /// Handles material and orientation keys, aims at a cell, validates it against the grid and
        /// inventory, and sends place (left click) or remove (X) commands.
        /// </summary>
        private void UpdateGridMode()
        {
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Cycles materials 1 to 7 and wraps: 3 becomes 4, and 7 becomes 7 % 7 + 1 = 1.
                _gridMat = (CellMaterial)((byte)_gridMat % 7 + 1);
                RebuildGridGhost();
            }
            if (_gridClass == CellClass.Sheet)
            {
                // Adding 2 mod 3 steps the orientation back by one (1→0, 0→2); E below steps it
                // forward (0→1, 2→0).
                if (Input.GetKeyDown(KeyCode.Q)) { _gridOrient = (byte)((_gridOrient + 2) % 3); ApplyGridGhostShape(); }
                if (Input.GetKeyDown(KeyCode.E)) { _gridOrient = (byte)((_gridOrient + 1) % 3); ApplyGridGhostShape(); }
            }

            var cam = Player.Local.Cam.transform;
            int mask = ~(1 << GameConfig.LayerCharacters);
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, GameConfig.BuildPlaceRange, mask, QueryTriggerInteraction.Ignore))
            {
                _ghost.SetActive(false); _valid = false;
                HudHint = GridHint("aim at a surface");
                return;
            }

            // Place one cell outward so the target seats against the struck face.
            var place = CellOf(hit.point + hit.normal * 1.0e-3f);
            // Nudging against the normal picks the cell that was hit. With cells floored to
            // integers, a hit at x = 3.0 with normal +X gives place x = 3 and extract x = 2.
            var extract = CellOf(hit.point - hit.normal * 1.0e-3f);

            _ghost.SetActive(true);
            // The ghost root sits on the cell's minimum corner; ApplyGridGhostShape offsets the
            // box from there.
            _ghost.transform.position = place;
            var grid = GridSystem.Instance;
            // Blocks always use orientation 0; only sheets use the chosen one.
            byte orient = _gridClass == CellClass.Sheet ? _gridOrient : (byte)0;
            _valid = grid != null && grid.ValidatePlace(place.x, place.y, place.z,
                                                        _gridClass, _gridMat, orient, out _invalidReason);
            // The material check runs only after the grid accepts the cell, so a grid refusal
            // keeps the grid's own reason text.
            if (_valid && !Player.Local.Inventory.Has(MaterialDatabase.CostOf(_gridClass, _gridMat)))
            {
                _valid = false; _invalidReason = "missing materials";
            }
            // A valid cell is tinted by how much support it would receive (thresholds in
            // GhostColorFor); red means invalid. Because _valid needs a non-null grid, grid is
            // never null in the support branch.
            _ghostMat.color = _valid
                ? BuildingSystem.GhostColorFor(grid.Solver.ProspectiveSupport(place.x, place.y, place.z,
                                                                              _gridClass, _gridMat))
                : new Color(1f, 0.25f, 0.2f, 0.45f);
            HudHint = GridHint(_valid ? "LMB place" : _invalidReason);

            if (_valid && Input.GetMouseButtonDown(0))
            {
                // The place sound plays only when the command was sent and this process has the
                // server role.
                if (Player.Local.Net.CmdPlaceCell(place.x, place.y, place.z,
                        (byte)_gridClass, (byte)_gridMat, orient) && Net.ServerRole)
                    ProceduralAudio.Play(Sfx.Place, place + Vector3.one * 0.5f);
            }
            else if (Input.GetKeyDown(KeyCode.X) && grid != null &&
                     grid.ValidateRemove(extract.x, extract.y, extract.z, out _))
            {
                if (Player.Local.Net.CmdRemoveCell(extract.x, extract.y, extract.z) && Net.ServerRole)
                    ProceduralAudio.Play(Sfx.Place, extract + Vector3.one * 0.5f, 0.7f);
            }
        }

        /// <summary>
        /// Flooring, unlike casting, keeps negative coordinates in the right cell: -0.5 maps to -1,
        /// not 0.
        /// </summary>
        private static Vector3Int CellOf(Vector3 p) =>
            new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));

        /// <summary>
        /// A grid ghost is a single collider-less box whose shape ApplyGridGhostShape derives from
        /// the class and orientation.
        /// </summary>
        private void RebuildGridGhost()
        {
            if (_ghost != null) Destroy(_ghost);
            _ghost = new GameObject("BuildGhost");
            _ghostMat = VisualFactory.GhostMat(Color.green);
            var box = VisualFactory.Box(_ghost.transform, Vector3.zero, Vector3.one,
                                        Color.white, "Cell", collider: false);
            box.GetComponent<Renderer>().sharedMaterial = _ghostMat;
            _gridGhostBox = box.transform;
            ApplyGridGhostShape();
        }

        /// <summary>
        /// Blocks fill a unit cube; sheets take the extent GridMesher.SheetBox reports at the
        /// origin for the current orientation. The box is centred at half its size, so its minimum
        /// corner sits on the ghost root.
        /// </summary>
        private void ApplyGridGhostShape()
        {
            Vector3 size = Vector3.one;
            if (_gridClass == CellClass.Sheet)
            {
                GridMesher.SheetBox(0, 0, 0, _gridOrient, out var min, out var max);
                size = max - min;
            }
            _gridGhostBox.localScale = size * 0.998f;
            _gridGhostBox.localPosition = size * 0.5f;
        }

        /// <summary>
        /// Builds two HUD lines: the class, material, orientation and cost, then the key help with
        /// the current status. The Q/E hint appears only for sheets.
        /// </summary>
        private string GridHint(string status)
        {
            string cls = _gridClass == CellClass.Block ? "Structural Block" : "Structural Sheet";
            string orient = _gridClass == CellClass.Sheet
                ? (_gridOrient == 0 ? " · floor plate" : _gridOrient == 1 ? " · wall X" : " · wall Z")
                : "";
            return $"{cls} — {Cell.MatName(_gridMat)}{orient} · {MaterialDatabase.CostText(_gridClass, _gridMat)}\n" +
                   (_gridClass == CellClass.Sheet ? "Q/E orient · " : "") +
                   $"R material · X dismantle · RMB cancel · {status}";
        }

        /// <summary>
        /// Raycasts from the camera, snaps the hit point by the piece's snap kind, poses the ghost,
        /// validates the pose and stores it for Place, then sets the tint and the HUD hint.
        /// </summary>
        private void UpdateGhost()
        {
            var cam = Player.Local.Cam.transform;
            int mask = ~(1 << GameConfig.LayerCharacters);
            bool hit = Physics.Raycast(cam.position, cam.forward, out var rh, GameConfig.BuildPlaceRange, mask,
                                       QueryTriggerInteraction.Ignore);
            if (!hit)
            {
                _ghost.SetActive(false);
                _valid = false;
                HudHint = BuildHint("aim at a surface");
                return;
            }

            _ghost.SetActive(true);
            Vector3 pos = rh.point;
            float yaw = _yaw;

            switch (CurrentPiece.Snap)
            {
                case SnapKind.GroundGrid:
                    // GroundGrid rounds x and z to the nearest grid line; with a grid cell of 2, x
                    // = 3.1 gives round(1.55) × 2 = 4. Yaw is forced to 0.
                    float g = GameConfig.BuildGridCell;
                    pos = new Vector3(Mathf.Round(pos.x / g) * g, 0f, Mathf.Round(pos.z / g) * g);
                    // pos.y is still 0 here, so SampleGroundHeight's ray spans heights 3 to -3;
                    // otherwise the raw hit height is used.
                    pos.y = SampleGroundHeight(pos, rh.point.y);
                    yaw = 0f;
                    break;
                case SnapKind.Edge:
                    (pos, yaw) = SnapToCellEdge(rh.point);
                    break;
                case SnapKind.TopGrid:
                    float tg = GameConfig.BuildGridCell;
                    // Rounds the hit height to a whole number of wall heights, with a minimum of
                    // one level, so the piece never sits at ground level. With a wall height of 3,
                    // a hit at y 4.2 gives level 1 (y 3), and so does a hit at y 0.5.
                    float level = Mathf.Max(1f, Mathf.Round(rh.point.y / GameConfig.BuildWallHeight));
                    pos = new Vector3(Mathf.Round(pos.x / tg) * tg, level * GameConfig.BuildWallHeight,
                                       Mathf.Round(pos.z / tg) * tg);
                    yaw = 0f;
                    break;
                default: // FreeSurface
                    // On steep surfaces turn the piece to face along the surface normal.
                    if (rh.normal.y < 0.6f)
                        yaw = Quaternion.LookRotation(new Vector3(rh.normal.x, 0f, rh.normal.z)).eulerAngles.y;
                    // Doors within 1.6 of a grid doorway snap to that opening's pose instead of
                    // the free surface.
                    if (CurrentPiece.Special == PieceSpecial.Door &&
                        TryFindGridDoorwayPose(rh.point, 1.6f, out var doorPos, out var doorYaw))
                    {
                        pos = doorPos;
                        yaw = doorYaw;
                    }
                    break;
            }

            if (KitStamps.IsStamp(CurrentPiece.Id))
            {
                // Stamp tiles carry world positions, so the root is reset to the origin rather
                // than moved to the pose.
                _ghost.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                UpdateStampGhost(pos, yaw);
            }
            else _ghost.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            Validate(pos, yaw, rh);
            // The pose is stored even when invalid; Place only reads it after a valid frame.
            _placePos = pos;
            _placeYaw = yaw;

            // Stamp kits are tinted by the best support any of their cells would receive.
            if (_valid && KitStamps.IsStamp(CurrentPiece.Id))
                _ghostMat.color = GhostColorFor(BestStampAnchorSupport(pos, yaw));
            else
                _ghostMat.color = _valid ? new Color(0.3f, 1f, 0.4f, 0.45f)
                                         : new Color(1f, 0.25f, 0.2f, 0.45f);

            HudHint = BuildHint(_valid ? "LMB to place" : _invalidReason);
        }

        /// <summary>
        /// Support of 24 or more is green, 12 to 23 is yellow and anything lower is orange. Grid
        /// mode uses the same scale.
        /// </summary>
        public static Color GhostColorFor(int support) => support >= 24
            ? new Color(0.3f, 1f, 0.4f, 0.45f)
            : support >= 12
                ? new Color(0.95f, 0.88f, 0.25f, 0.45f)
                : new Color(1f, 0.58f, 0.15f, 0.5f);

        /// <summary>
        /// Returns the highest ProspectiveSupport among the kit's cells at this pose, or 0 when
        /// there is no grid.
        /// </summary>
        private int BestStampAnchorSupport(Vector3 pos, float yaw)
        {
            var g = GridSystem.Instance;
            if (g == null) return 0;
            KitStamps.CellsFor(CurrentPiece.Id, pos, yaw, _stampGhostCells);
            int best = 0;
            foreach (var p in _stampGhostCells)
            {
                int s = g.Solver.ProspectiveSupport(p.X, p.Y, p.Z, Cell.Cls(p.Value), Cell.Mat(p.Value));
                if (s > best) best = s;
            }
            return best;
        }

        /// <summary>
        /// Snaps a point to the nearest cell boundary, either a line of constant x (candidate 0) or
        /// of constant z (candidate 1), at the nearest wall-height level.
        /// </summary>
        private (Vector3 pos, float yaw) SnapToCellEdge(Vector3 p)
        {
            float cell = GameConfig.BuildGridCell;
            var candidates = new Vector3[4];
            // The 0.2 bias keeps a hit just above a floor on that level. With a wall height of 3,
            // y 3.1 rounds to level 1 (y 3) and y 1.3 to level 0, and the level is never negative.
            float levelY = Mathf.Max(0f, Mathf.Round((p.y - 0.2f) / GameConfig.BuildWallHeight)) * GameConfig.BuildWallHeight;
            // wall tangent along X, on a boundary line between cells
            candidates[0] = new Vector3(Mathf.Round((p.x - cell * 0.5f) / cell) * cell + cell * 0.5f, 0, Mathf.Round(p.z / cell) * cell);
            // wall tangent along Z, on a boundary line
            candidates[1] = new Vector3(Mathf.Round(p.x / cell) * cell, 0, Mathf.Round((p.z - cell * 0.5f) / cell) * cell + cell * 0.5f);
            for (int i = 0; i < 4; i++) candidates[i].y = levelY;

            float bestD = float.MaxValue;
            Vector3 best = candidates[0];
            float bestYaw = 0f;
            for (int i = 0; i < 2; i++)
            {
                // Example with a cell size of 2 and p at x 3.4, z 5.1: candidate 0 is (3, 6) at
                // squared distance 0.97, candidate 1 is (4, 5) at 0.37. Candidate 1 wins with yaw
                // 0.
                float d = (new Vector3(p.x, levelY, p.z) - candidates[i]).sqrMagnitude;
                // Strict less-than, so a tie keeps the first candidate. Foundations are centred on
                // even lines, so the first (x odd) lies on an edge running along Z: yaw 90.
                if (d < bestD) { bestD = d; best = candidates[i]; bestYaw = (i == 0) ? 90f : 0f; }
            }
            return (best, bestYaw);
        }

        /// <summary>
        /// Casts down 6 units from 3 above the point, ignoring characters and triggers, and returns
        /// the hit height, or the fallback when nothing is hit.
        /// </summary>
        private float SampleGroundHeight(Vector3 cellCenter, float fallback)
        {
            if (Physics.Raycast(cellCenter + Vector3.up * 3f, Vector3.down, out var h, 6f, ~(1 << GameConfig.LayerCharacters),
                QueryTriggerInteraction.Ignore))
                return h.point.y;
            return fallback;
        }

        /// <summary>
        /// Client preview check that sets _valid and _invalidReason. _valid is cleared first, so
        /// every early return leaves the pose invalid.
        /// </summary>
        private void Validate(Vector3 pos, float yaw, RaycastHit surfaceHit)
        {
            _valid = false;

            // Server re-validates; this is client-side preview feedback only.
            if (!Player.Local.Inventory.Has(CurrentPiece.Cost))
            {
                _invalidReason = "missing materials";
                return;
            }

            // Stamp kits: every cell must be placeable and at least one must have support.
            if (KitStamps.IsStamp(CurrentPiece.Id))
            {
                var g = GridSystem.Instance;
                if (g == null) { _invalidReason = "no grid"; return; }
                KitStamps.CellsFor(CurrentPiece.Id, pos, yaw, _stampCells);
                bool anyAnchor = false;
                foreach (var c in _stampCells)
                {
                    // The first cell the grid refuses ends validation, with the grid's reason.
                    if (!g.ValidateStampCell(c.X, c.Y, c.Z, c.Value, c.MayReplacePlate, out _invalidReason))
                        return;
                    if (!anyAnchor && g.Solver.ProspectiveSupport(c.X, c.Y, c.Z,
                            Cell.Cls(c.Value), Cell.Mat(c.Value)) > 0) anyAnchor = true;
                }
                if (!anyAnchor)
                {
                    // Doorway kits get a specific message because their support comes from the
                    // walls beside them.
                    _invalidReason = CurrentPiece.Id == "doorway"
                        ? "needs flanking walls" : "needs support";
                    return;
                }
                _valid = true;
                return;
            }

            // Non-stamp pieces go through the same geometry check the server runs, here with the
            // hit normal and with the ghost's own colliders ignored.
            if (!ValidateGeometry(CurrentPiece, pos, yaw, surfaceHit.normal, _ghost.transform, out _invalidReason))
                return;
            // A door is refused only when no grid doorway lies within 0.9 of the pose and the
            // surface is flatter than the 0.6 normal threshold; doors on steep surfaces pass this
            // check.
            if (CurrentPiece.Special == PieceSpecial.Door &&
                !TryFindGridDoorwayPose(pos, 0.9f, out _, out _) && surfaceHit.normal.y > 0.6f)
            {
                _invalidReason = "aim at a doorway opening";
                return;
            }
            _valid = true;
        }

        /// <summary>Pure geometry validation usable by both the preview and the server.</summary>
        public static bool ValidateGeometry(BuildPieceDef def, Vector3 pos, float yaw,
            Vector3? surfaceNormal, Transform ignoreRoot, out string reason)
        {
            // Free-surface pieces other than barricades and doors need near-flat ground.
            if (def.Snap == SnapKind.FreeSurface && def.Special != PieceSpecial.Barricade)
            {
                // Without a supplied normal (the server path), the normal is probed by a 2-unit
                // downward ray from 0.5 above. A miss yields a zero vector, which fails the 0.6
                // test.
                Vector3 n = surfaceNormal ??
                    (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var gh, 2f, ~(1 << GameConfig.LayerCharacters), QueryTriggerInteraction.Ignore)
                        ? gh.normal : Vector3.zero);
                // Doors are exempt from the flatness rule, while barricades skip the whole block
                // above.
                if (n.y < 0.6f && def.Special != PieceSpecial.Door)
                {
                    reason = "needs flat ground";
                    return false;
                }
            }

            // snap pieces must be near something to attach to
            if (def.Snap is SnapKind.GroundGrid or SnapKind.Edge or SnapKind.TopGrid)
            {
                // The downward ray runs from 0.25 above the pose to 0.55 below it, so snapped
                // pieces need some collider close underneath.
                bool below = Physics.Raycast(pos + Vector3.up * 0.25f, Vector3.down, 0.8f, ~(1 << GameConfig.LayerCharacters),
                    QueryTriggerInteraction.Ignore);
                if (!below)
                {
                    reason = "no support below";
                    return false;
                }
            }

            // footprint overlap check against terrain / structures
            var size = def.Size;
            float margin = def.Snap == SnapKind.Edge ? 0.35f : 0.12f;
            // The overlap box is 80% of the footprint and lifted clear of the base. For a height
            // of 3 and margin 0.12 it spans about 0.28 to 2.88 above the pose; the larger edge
            // margin of 0.35 raises the bottom to about 0.50.
            var center = pos + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, (size.y + margin) * 0.5f + 0.02f, 0f);
            var half = new Vector3(size.x * 0.5f * 0.8f, (size.y - margin) * 0.5f * 0.9f, size.z * 0.5f * 0.8f);
            var hits = Physics.OverlapBox(center, half, Quaternion.Euler(0f, yaw, 0f), ~(1 << GameConfig.LayerCharacters), QueryTriggerInteraction.Ignore);
            foreach (var c in hits)
            {
                // Only colliders under the ignore root are skipped; terrain and every other
                // collider block. The server passes null, so every hit counts there.
                if (ignoreRoot != null && c.transform.root == ignoreRoot) continue;
                reason = "blocked";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Builds the HUD text: piece name, each ingredient as held/needed from the local
        /// inventory, then the key help and the status.
        /// </summary>
        private string BuildHint(string status)
        {
            var sb = new StringBuilder();
            sb.Append(CurrentPiece.Name).Append("  —  ");
            foreach (var ing in CurrentPiece.Cost)
            {
                int have = Player.Local.Inventory.CountOf(ing.itemId);
                sb.Append(ItemDatabase.Get(ing.itemId).Name).Append(' ').Append(have).Append('/').Append(ing.count).Append("   ");
            }
            sb.Append("\nQ/E rotate · RMB cancel · ").Append(status);
            return sb.ToString();
        }

        private void Place()
        {
            // Unknown pieces and a missing network object send nothing. The command carries the
            // validated pose stored by UpdateGhost, not the ghost transform.
            int idx = BuildPieceDatabase.IndexOf(CurrentPiece);
            if (idx < 0 || Player.Local.Net == null) return;
            bool sent = Player.Local.Net.CmdPlace(idx, _placePos, _placeYaw);
            if (!sent) return;

            // The sound plays locally only when the command went out and this process has the
            // server role.
            if (Net.ServerRole) ProceduralAudio.Play(Sfx.Place, _placePos);

            // Stay in build mode while materials last; leave once the last piece is used up.
            if (!Player.Local.Inventory.Has(CurrentPiece.Cost))
            {
                HUDController.Instance?.PushMessage("Out of materials for that piece.");
                ExitBuildMode();
            }
        }

        // ---------------------------------------------------------- server side

        /// <summary>Server path shared by the RPC and save/load replay.</summary>
        public bool ServerPlace(BuildPieceDef def, Vector3 pos, float yaw, ServerCharacter who,
            string ownerId, out string reason)
        {
            if (who == null || who.Inv == null)
            {
                reason = "no player";
                return false;
            }
            if (KitStamps.IsStamp(def.Id))
            {
                if (!GridSystem.Instance.ServerTryPlaceStamp(def.Id, pos, yaw, who, ownerId, out reason))
                    return false;
                MarkNavDirty();
                return true;
            }
            if (!who.Inv.Has(def.Cost))
            {
                reason = "missing materials";
                return false;
            }
            if (!ValidateGeometry(def, pos, yaw, null, null, out reason))
                return false;

            who.Inv.ConsumeAll(def.Cost);
            // ownerId is passed on only for stamp kits; ordinary structures are created from the
            // piece, position and yaw alone.
            var s = BuiltStructure.Create(def, pos, yaw);
            Register(s);
            NoiseSystem.Emit(s.transform.position, GameConfig.NoiseBuildPlace);
            MarkNavDirty();
            reason = null;
            return true;
        }

        public void Register(BuiltStructure s)
        {
            // Index is the count before the add, which is the slot the structure takes.
            s.Index = Placed.Count;
            Placed.Add(s);
            if (Net.ServerRole) NetStructureSync.OnStructureRegistered(s);
        }

        /// <summary>
        /// Nulls the slot rather than shrinking the list, so other Index values stay valid. An
        /// out-of-range Index leaves the list untouched, and the GameObject is not destroyed here.
        /// </summary>
        public void Unregister(BuiltStructure s)
        {
            if (s.Index >= 0 && s.Index < Placed.Count) Placed[s.Index] = null;
            if (Net.ServerRole)
            {
                NetPlayer.ServerOnStructureRemoved(s);
                NetStructureSync.OnStructureRemoved(s);
            }
        }

        /// <summary>Server: destroy all placed structures before applying a save.</summary>
        public void ClearAllForLoad()
        {
            for (int i = 0; i < Placed.Count; i++)
            {
                var s = Placed[i];
                if (s == null) continue;
                if (Net.ServerRole) NetStructureSync.OnStructureRemoved(s);
                // DestroyImmediate removes the objects at once rather than at frame end, so a
                // rebuild in the same frame does not meet them.
                DestroyImmediate(s.gameObject);
            }

            // After clearing, Register numbers new structures from 0 again.
            Placed.Clear();
        }

        /// <summary>
        /// Nearest two-cell opening in the structural grid near a point, flanked by solid cells,
        /// closed above by a lintel and not yet holding a door.
        /// </summary>
        public bool TryFindGridDoorwayPose(Vector3 near, float radius,
            out Vector3 pos, out float yaw)
        {
            // Scans a square of columns around the point for a two-cell gap along X or Z. Each gap
            // needs solid cells on both sides and a solid cell two rows up over either gap cell.
            // It returns the closest gap that has no door within 1 unit.
            pos = default;
            yaw = 0f;
            var g = GridSystem.Instance;
            if (g == null) return false;
            var grid = g.Grid;
            // Each wall-height level maps to three grid rows, so level 1 starts at row 3.
            int y = Mathf.Max(0, Mathf.RoundToInt(near.y / GameConfig.BuildWallHeight)) * 3;
            int cx = Mathf.FloorToInt(near.x);
            int cz = Mathf.FloorToInt(near.z);
            // The radius only sets the scan size; candidates are not filtered by distance. A
            // radius of 1.6 gives r = 3, a 7 × 7 scan.
            int r = Mathf.CeilToInt(radius) + 1;
            float bestSq = float.MaxValue;
            for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
            {
                int gx = cx + dx, gz = cz + dz;
                // An X-running gap is posed between its two cells at x = gx + 1, nudged 0.05 in z,
                // with yaw 0; the Z-running case below mirrors this with yaw 90.
                if (GapColumnOpen(grid, gx, y, gz) && GapColumnOpen(grid, gx + 1, y, gz) &&
                    Cell.IsSolid(grid.Get(gx - 1, y, gz)) && Cell.IsSolid(grid.Get(gx + 2, y, gz)) &&
                    (Cell.IsSolid(grid.Get(gx, y + 2, gz)) || Cell.IsSolid(grid.Get(gx + 1, y + 2, gz))))
                    ConsiderGap(new Vector3(gx + 1f, y, gz + 0.05f), 0f, near, ref bestSq, ref pos, ref yaw);
                if (GapColumnOpen(grid, gx, y, gz) && GapColumnOpen(grid, gx, y, gz + 1) &&
                    Cell.IsSolid(grid.Get(gx, y, gz - 1)) && Cell.IsSolid(grid.Get(gx, y, gz + 2)) &&
                    (Cell.IsSolid(grid.Get(gx, y + 2, gz)) || Cell.IsSolid(grid.Get(gx, y + 2, gz + 1))))
                    ConsiderGap(new Vector3(gx + 0.05f, y, gz + 1f), 90f, near, ref bestSq, ref pos, ref yaw);
            }
            return bestSq < float.MaxValue;
        }

        // A gap column is open when its two lowest sub-levels are empty.
        private static bool GapColumnOpen(CellGrid g, int x, int y, int z) =>
            !Cell.IsSolid(g.Get(x, y, z)) &&
            !Cell.IsSolid(g.Get(x, y + 1, z));

        /// <summary>
        /// The distance test comes before the door scan, so the costlier scan runs only for closer
        /// candidates; on ties the earlier candidate stays.
        /// </summary>
        private void ConsiderGap(Vector3 candidate, float candidateYaw, Vector3 near,
            ref float bestSq, ref Vector3 pos, ref float yaw)
        {
            float d = (near - candidate).sqrMagnitude;
            if (d >= bestSq) return;
            if (DoorLeafNear(candidate)) return;
            bestSq = d;
            pos = candidate;
            yaw = candidateYaw;
        }

        /// <summary>
        /// Reports a door within 1 unit, looking through locally placed doors, networked structures
        /// that are doors and world-generated doors.
        /// </summary>
        private bool DoorLeafNear(Vector3 p)
        {
            foreach (var s in Placed)
                if (s != null && s.Def.Special == PieceSpecial.Door &&
                    (s.transform.position - p).sqrMagnitude < 1.0f)
                    return true;
            foreach (var ns in NetStructure.All)
                if (ns != null && ns.Def != null && ns.Def.Special == PieceSpecial.Door &&
                    (ns.transform.position - p).sqrMagnitude < 1.0f)
                    return true;
            if (WorldGenerator.Instance != null)
                foreach (var d in WorldGenerator.Instance.WorldDoors)
                    if (d != null && (d.transform.position - p).sqrMagnitude < 1.0f)
                        return true;
            return false;
        }

        // --- persistence ---
        private List<int> _legacySavedIndexRemap;

        /// <summary>
        /// Skips null holes, so each row's position equals the ordinal SavedIndexOf reports for
        /// that structure.
        /// </summary>
        public List<StructureSave> ToSave()
        {
            var list = new List<StructureSave>();
            foreach (var s in Placed)
                if (s != null) list.Add(s.ToSave());
            return list;
        }

        /// <summary>
        /// Rebuild placed structures from save data. Stamp-kit rows are returned (null if none)
        /// and a remap of saved ordinals is kept for <see cref="StructureAtSavedIndex"/>.
        /// </summary>
        public List<StructureSave> RebuildFromSave(List<StructureSave> saves, int respawnBedIndex)
        {
            var stampRows = new List<StructureSave>();
            _legacySavedIndexRemap = null;
            var remap = new List<int>(saves.Count);
            int valid = 0;
            for (int i = 0; i < saves.Count; i++)
            {
                var def = BuildPieceDatabase.Get(saves[i].pieceId);
                if (def == null) { remap.Add(-1); continue; }
                if (KitStamps.IsStamp(def.Id))
                {
                    // Stamps live in the structural grid; hand them back without
                    // registering a visual component.
                    stampRows.Add(saves[i]);
                    remap.Add(-1);
                    continue;
                }
                var s = BuiltStructure.Create(def, saves[i].position, saves[i].yaw);
                Register(s);
                s.ApplySave(saves[i]);
                remap.Add(valid++);
                if (i == respawnBedIndex)
                {
                    var bed = s.GetComponent<BedBehaviour>();
                    if (bed != null) BedBehaviour.RespawnBed = bed;
                }
            }
            // The remap is kept only when some row was dropped (a stamp row handed back or an
            // unknown piece id); otherwise StructureAtSavedIndex counts live structures directly.
            if (valid < saves.Count) _legacySavedIndexRemap = remap;
            return stampRows.Count > 0 ? stampRows : null;
        }

        /// <summary>
        /// Returns the bed's ordinal among the live structures, or -1 when there is no bed or it is
        /// not a registered structure.
        /// </summary>
        public int GetRespawnBedIndex()
        {
            if (BedBehaviour.RespawnBed == null) return -1;
            return SavedIndexOf(BedBehaviour.RespawnBed.GetComponent<BuiltStructure>());
        }

        /// <summary>
        /// Counts only non-null entries, so the result matches the structure's row in ToSave.
        /// </summary>
        public int SavedIndexOf(BuiltStructure s)
        {
            if (s == null) return -1;
            int idx = 0;
            foreach (var b in Placed)
            {
                if (b == null) continue;
                if (b == s) return idx;
                idx++;
            }
            return -1;
        }

        /// <summary>Inverse of <see cref="SavedIndexOf"/>.</summary>
        public BuiltStructure StructureAtSavedIndex(int savedIndex)
        {
            if (savedIndex < 0) return null;
            // Saves that held stamp rows counted them in their ordinals; map through the remap.
            if (_legacySavedIndexRemap != null)
            {
                if (savedIndex >= _legacySavedIndexRemap.Count) return null;
                savedIndex = _legacySavedIndexRemap[savedIndex];
                if (savedIndex < 0) return null;
            }
            int idx = 0;
            foreach (var s in Placed)
            {
                if (s == null) continue;
                if (idx == savedIndex) return s;
                idx++;
            }
            return null;
        }
    }
}
