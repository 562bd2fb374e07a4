using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using System.Runtime.InteropServices;

namespace MELDENEX {

/// <summary>
/// The structural grid: one voxel grid under the whole world. The server owns it, ticks the
/// solver for damage/decay/collapse, and applies builds and repairs. Clients mirror it from
/// diffs and render each chunk with <see cref="GridMesher"/>.
/// </summary>
public class GridSystem : MonoBehaviour
{
    public const int MaxBuildHeight = 64;

    public static GridSystem Instance { get; private set; }
    /// <summary>The steady-load/collapse solver (<see cref="GridSolver"/>).</summary>
    public GridSolver Solver { get; private set; }

    public readonly CellGrid Grid = new CellGrid();
    public readonly List<GridDiff.Change> PendingNetEvents = new List<GridDiff.Change>();

    private readonly Dictionary<long, ChunkView> _views = new Dictionary<long, ChunkView>();
    private readonly HashSet<long> _dirty = new HashSet<long>();
    private readonly List<long> _flushScratch = new List<long>();
    private readonly Dictionary<string, int> _salvageCounts = new Dictionary<string, int>();

    private class ChunkView
    {
        public GameObject Go;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public MeshCollider Collider;
        public Mesh Mesh;
    }

    private Transform _root;

    private void Awake()
    {
        Instance = this;
        _root = new GameObject("StructuralGrid").transform;
        // The flag is true on any peer without the server role.
        Solver = new GridSolver(Grid, !Net.ServerRole);
        // Solver writes go through ApplySolverWrites, so they are broadcast like any other cell
        // write.
        Solver.SetSink(ApplySolverWrites);
        if (Net.ClientRole)
        {
            gameObject.AddComponent<GridStressOverlay>();
            gameObject.AddComponent<EnvironmentAudio>();
        }
    }

    private void Start()
    {
        if (Net.ServerRole && TimeManager.Instance != null)
        {
            _lastWeatherDay = TimeManager.Instance.Day;
            // Only the server subscribes. The marker starts at the current day, so that day is not
            // weathered at once.
            TimeManager.Instance.OnNewDay += OnNewDayWeather;
        }
    }

    private void OnDestroy()
    {
        if (TimeManager.Instance != null) TimeManager.Instance.OnNewDay -= OnNewDayWeather;
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // The server/host runs the solver and the fire tick; everyone else
        // solves the local grid view.
        if (Net.ServerRole)
        {
            // A frozen world skips the solver, fire and stats, unless the perf probe is active.
            if (Net.WorldFrozen && !GridPerfProbe.Active) return;   // frozen world, unless the perf probe runs
            Solver.Tick(GameConfig.GridSolverBudgetMs, Time.deltaTime);
            ServerFireTick(Time.deltaTime);
            // Once the solver is idle, the collapse salvage cap resets.
            if (!Solver.HasWork) _collapseYielded = 0;   // quiet — the next collapse may drop fresh materials
            if (Solver.TicksActive > 0)
            {
                _statsLogTimer += Time.deltaTime;
                if (_statsLogTimer >= 5f)
                {
                    _statsLogTimer = 0f;
                    Debug.Log($"[GridSolver] solve avg {Solver.AvgTickMs:0.00} / max {Solver.MaxTickMs:0.00} ms over {Solver.TicksActive} ticks; exec max {Solver.MaxExecMs:0.00} ms over {Solver.ExecTicks}; regions {Solver.RegionsSolved}, failed {Solver.CellsFailed}, queued {Solver.CascadePending}.");
                }
            }
        }
        else
        {
            // Single player and clients: the local grid view solves loose blocks.
            Solver.Tick(GameConfig.GridSolverBudgetMs, Time.deltaTime);
        }
    }

    private void LateUpdate() => FlushDirtyViews(false);

    // --- Baseline ---------------------------------------------------------------

    public static void WriteBaselineCells(CellGrid grid, int seed)
    {
        WorldBlueprints.WriteBaseline(grid, seed);
    }

    // --- Placement --------------------------------------------------------------

    public bool ValidatePlace(int x, int y, int z, CellClass cls, CellMaterial mat, byte orient, out string reason)
    {
        if (cls != CellClass.Block && cls != CellClass.Sheet) { reason = "bad element"; return false; }
        // Only material values 1 to 7 are accepted. Value 0 is rejected.
        if ((byte)mat == 0 || (byte)mat > 7) { reason = "bad material"; return false; }
        // Sheets take orientations 0 to 2 only.
        if (cls == CellClass.Sheet && orient >= 3) { reason = "bad orientation"; return false; }
        if (y < 0 || y >= MaxBuildHeight) { reason = "out of range"; return false; }
        // No building outside the playable area.
        if (Mathf.Abs(x + 0.5f) > GameConfig.PlayableRadius || Mathf.Abs(z + 0.5f) > GameConfig.PlayableRadius) { reason = "outside the playable area"; return false; }
        // Any non-air value blocks placement, including ground and rubble.
        if (Grid.Get(x, y, z) != 0) { reason = "occupied"; return false; }
        // The solver must see prospective support for the new cell.
        if (Solver.ProspectiveSupport(x, y, z, cls, mat) <= 0)
        {
            // Chooses the message. A solid neighbour means support exists but is too weak at this
            // spot.
            reason = Grid.HasSolidNeighbor(x, y, z) ? "too far from support" : "needs support";
            return false;
        }
        // Claimed ground has no new building.
        if (WorldGenerator.Instance != null && WorldGenerator.Instance.IsInSafeZone(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)))
        { reason = "this ground is claimed"; return false; }

        GetElementBox(x, y, z, cls, orient, out Vector3 min, out Vector3 max);
        if (OverlapsCharacter(min, max)) { reason = "someone is in the way"; return false; }
        if (OverlapsWorldGeometry(min, max)) { reason = "blocked"; return false; }
        reason = null;
        return true;
    }

    /// <summary>
    /// Like <see cref="ValidatePlace"/> for one stamp cell, without the support check (stamp
    /// placement resolves support cell by cell). With mayReplacePlate, a sheet with plate
    /// orientation (0) in the spot may be replaced.
    /// </summary>
    public bool ValidateStampCell(int x, int y, int z, ushort value, bool mayReplacePlate, out string reason)
    {
        CellClass cls = Cell.Cls(value);
        CellMaterial mat = Cell.Mat(value);
        byte orient = Cell.Orient(value);
        if (y < 0 || y >= MaxBuildHeight) { reason = "out of range"; return false; }
        if (Mathf.Abs(x + 0.5f) > GameConfig.PlayableRadius || Mathf.Abs(z + 0.5f) > GameConfig.PlayableRadius) { reason = "outside the playable area"; return false; }
        ushort occupying = Grid.Get(x, y, z);
        if (occupying != 0)
        {
            bool replaceable = mayReplacePlate && Cell.IsSheet(occupying) && Cell.Orient(occupying) == 0;
            if (!replaceable) { reason = "occupied"; return false; }
        }
        if (WorldGenerator.Instance != null && WorldGenerator.Instance.IsInSafeZone(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)))
        { reason = "this ground is claimed"; return false; }
        GetElementBox(x, y, z, cls, orient, out Vector3 min, out Vector3 max);
        if (OverlapsCharacter(min, max)) { reason = "someone is in the way"; return false; }
        if (OverlapsWorldGeometry(min, max)) { reason = "blocked"; return false; }
        reason = null;
        return true;
    }

    /// <summary>Authority: one declarative stamp, all cells or none.</summary>
    private readonly List<KitStamps.StampCell> _stampScratch = new List<KitStamps.StampCell>(8);
    /// <summary>Stamp cells still waiting for support during a placement.</summary>
    private readonly List<KitStamps.StampCell> _stampPending = new List<KitStamps.StampCell>(8);
    /// <summary>What each entry of a failed attempt overwrote, for restoring.</summary>
    private readonly List<(KitStamps.StampCell, ushort, byte)> _stampPlaced = new List<(KitStamps.StampCell, ushort, byte)>(8);

    public bool ServerTryPlaceStamp(string pieceId, Vector3 pos, float yaw, ServerCharacter who, string ownerId, out string reason)
    {
        KitStamps.CellsFor(pieceId, pos, yaw, _stampScratch);
        if (_stampScratch.Count == 0) { reason = "bad piece"; return false; }
        foreach (KitStamps.StampCell cell in _stampScratch)
            if (!ValidateStampCell(cell.X, cell.Y, cell.Z, cell.Value, cell.MayReplacePlate, out reason)) return false;
        Ingredient[] cost = KitStamps.CostFor(pieceId);
        if (who != null && cost != null && cost.Length > 0)
        {
            if (who.Inv == null || !who.Inv.Has(cost)) { reason = "missing materials"; return false; }
            // Materials are taken before any cell goes in. The failure path below refunds the same
            // list.
            who.Inv.ConsumeAll(cost);
        }
        byte owner = Grid.OwnerIndexFor(ownerId);
        // Place cells as they become supported; cells that lean on a
        // neighbour wait until it is in. If some never get support, every
        // placed cell is restored and the cost refunded. Never half a
        // structure.
        _stampPlaced.Clear();
        _stampPending.Clear();
        _stampPending.AddRange(_stampScratch);
        bool grew = true;
        // Fixed-point passes: each pass places every cell that now has prospective support. The
        // loop stops when all cells are in or a whole pass places nothing. That takes at most one
        // pass per stamp cell.
        while (_stampPending.Count > 0 && grew)
        {
            grew = false;
            for (int i = 0; i < _stampPending.Count; i++)
            {
                KitStamps.StampCell cell = _stampPending[i];
                // A cell without support yet is skipped, not failed. A neighbour placed later in
                // this pass or the next may give it support.
                if (Solver.ProspectiveSupport(cell.X, cell.Y, cell.Z,
                        Cell.Cls(cell.Value), Cell.Mat(cell.Value)) <= 0)
                    continue;                          // a neighbour may go in later this pass
                ushort prior = Grid.Get(cell.X, cell.Y, cell.Z);
                byte priorOwner = Grid.GetOwner(cell.X, cell.Y, cell.Z);
                ServerApplyCell(cell.X, cell.Y, cell.Z, cell.Value, owner, navDirty: true);
                Solver.OnCellPlaced(cell.X, cell.Y, cell.Z, cell.Value);
                Solver.SolveChunkNow(CellGrid.KeyOfCell(cell.X, cell.Y, cell.Z));
                // Records the prior value and owner, so a failed stamp can put back a plate it
                // replaced.
                _stampPlaced.Add((cell, prior, priorOwner));
                _stampPending.RemoveAt(i);
                i--;
                grew = true;
            }
        }
        if (_stampPending.Count > 0)
        {
            // Undoes placements newest first, so each cell gets back the value and owner it had
            // before this attempt.
            for (int i = _stampPlaced.Count - 1; i >= 0; i--)
            {
                var (cell, prior, priorOwner) = _stampPlaced[i];
                ServerApplyCell(cell.X, cell.Y, cell.Z, prior, priorOwner, navDirty: true);
                if (Cell.IsStructural(prior))
                {
                    Solver.OnCellPlaced(cell.X, cell.Y, cell.Z, prior);
                    int max = MaterialDatabase.MaxIntegrity(prior);
                    // Rebuilds the prior cell's damage from its state alone. State 1 restores to
                    // 3/5 of max and state 2 to 3/10. With max 100, that damages it by 40 or 70.
                    // Any exact integrity below the state's band is not kept.
                    int want = Cell.State(prior) == Cell.StateDamaged ? max * 3 / 5
                            : Cell.State(prior) == Cell.StateCritical ? max * 3 / 10 : max;
                    if (want < max) Solver.ServerDamageCell(cell.X, cell.Y, cell.Z, max - want);
                }
                else Solver.OnCellRemoved(cell.X, cell.Y, cell.Z);
                Solver.SolveChunkNow(CellGrid.KeyOfCell(cell.X, cell.Y, cell.Z));
            }
            // The refund mirrors the consume above: only when there is a character, a cost and an
            // inventory.
            if (who != null && cost != null && who.Inv != null)
                foreach (Ingredient ing in cost) who.Inv.Add(ing.itemId, ing.count);
            // The first cell still waiting decides the message shown to the player.
            KitStamps.StampCell blame = _stampPending[0];
            reason = Grid.HasSolidNeighbor(blame.X, blame.Y, blame.Z) ? "too far from support" : "needs support";
            return false;
        }
        NoiseSystem.Emit(KitStamps.CenterOf(_stampScratch), GameConfig.NoiseBuildPlace);
        reason = null;
        return true;
    }

    /// <summary>An element's collision box in world space (world-unit cells). Sheets use the
    /// plate box, so a placed ramp/gable blocks the same as it looks and aims with.</summary>
    public static void GetElementBox(int x, int y, int z, CellClass cls, byte orient, out Vector3 min, out Vector3 max)
    {
        if (cls == CellClass.Sheet) GridMesher.SheetBox(x, y, z, orient, out min, out max);
        else
        {
            min = new Vector3(x, y, z);
            max = new Vector3(x + 1, y + 1, z + 1);
        }
    }

    // Characters are tested as upright cylinders: radius 0.45 around the feet,
    // 2 units tall, against the element box.
    private static readonly Collider[] OverlapScratch = new Collider[16];

    [StructLayout(LayoutKind.Auto)]
    private struct Box { public Vector3 min, max; }

    private static bool FeetOverlap(Vector3 feet, ref Box box)
    {
        // The character spans feet.y to feet.y + 2. A box entirely above or below that span never
        // overlaps.
        if (feet.y >= box.max.y || feet.y + 2f <= box.min.y) return false;
        float dx = Mathf.Max(box.min.x - feet.x, 0f, feet.x - box.max.x);
        float dz = Mathf.Max(box.min.z - feet.z, 0f, feet.z - box.max.z);
        // Horizontal distance from the feet point to the box, zero inside it, compared against the
        // 0.45 radius. For example, feet 0.3 units outside one face in x and inside in z overlap.
        // At 0.5 units they do not.
        return dx * dx + dz * dz < 0.45f * 0.45f;
    }

    private static bool OverlapsCharacter(Vector3 min, Vector3 max)
    {
        // Shrinks the box by 0.05 on every side, so a character standing against a face or on top
        // of the cell does not count as in the way.
        Box box; box.min = min + Vector3.one * 0.05f; box.max = max - Vector3.one * 0.05f;
        foreach (NetPlayer pl in NetPlayer.All)
            if (pl != null && FeetOverlap(pl.transform.position, ref box)) return true;
        foreach (PaleZombie pz in PaleZombie.All)
            if (pz != null && !pz.IsDead && FeetOverlap(pz.transform.position, ref box)) return true;
        foreach (NPCBase np in NPCBase.All)
            if (np != null && !np.IsDead && FeetOverlap(np.transform.position, ref box)) return true;
        foreach (NetPale op in NetPale.All)
            if (op != null && FeetOverlap(op.transform.position, ref box)) return true;
        foreach (NetNPC nn in NetNPC.All)
            if (nn != null && FeetOverlap(nn.transform.position, ref box)) return true;
        return false;
    }

    private static bool OverlapsWorldGeometry(Vector3 min, Vector3 max)
    {
        Vector3 center = (min + max) * 0.5f;
        // Inset a hair so cells flush against the ground/walls don't trigger it.
        Vector3 half = (max - min) * 0.5f - Vector3.one * 0.06f;
        // Keeps each half extent at least 0.01. A thin sheet box minus the 0.06 inset would
        // otherwise go negative.
        half = Vector3.Max(half, Vector3.one * 0.01f);
        int count = Physics.OverlapBoxNonAlloc(center, half, OverlapScratch, Quaternion.identity,
            ~(1 << GameConfig.LayerCharacters), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider c = OverlapScratch[i];
            // Grid chunk colliders are skipped because occupancy is already checked against the
            // grid itself.
            if (c == null || c.GetComponentInParent<GridChunkTag>() != null) continue;   // our own cubes aren't "in the way"
            return true;
        }
        return false;
    }

    // --- Server mutation --------------------------------------------------------

    public bool ServerTryPlace(int x, int y, int z, CellClass cls, CellMaterial mat, byte orient, ServerCharacter who, string ownerId, out string reason)
    {
        if (!ValidatePlace(x, y, z, cls, mat, orient, out reason)) return false;
        Ingredient[] cost = MaterialDatabase.CostOf(cls, mat);
        if (who != null && cost != null)
        {
            if (who.Inv == null || !who.Inv.Has(cost)) { reason = "missing materials"; return false; }
            who.Inv.ConsumeAll(cost);
        }
        // Blocks always store orientation 0. Only sheets keep the requested orientation.
        ushort value = Cell.Make(cls, mat, cls == CellClass.Sheet ? orient : (byte)0);
        ServerApplyCell(x, y, z, value, Grid.OwnerIndexFor(ownerId), navDirty: true);
        Solver.OnCellPlaced(x, y, z, value);
        // Solves the placed cell's chunk at once, so the result does not wait for the next Update
        // tick.
        Solver.SolveChunkNow(CellGrid.KeyOfCell(x, y, z));   // immediate local result
        NoiseSystem.Emit(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), GameConfig.NoiseBuildPlace);
        return true;
    }

    /// <summary>Structural cells and rubble can be removed; any other non-air cell
    /// (bedrock, world ground) stays.</summary>
    public bool ValidateRemove(int x, int y, int z, out string reason)
    {
        ushort value = Grid.Get(x, y, z);
        if (value == 0) { reason = "nothing there"; return false; }
        if (!Cell.IsStructural(value) && !Cell.IsRubble(value)) { reason = "bedrock doesn't budge"; return false; }
        reason = null;
        return true;
    }

    /// <summary>Environmental/engine damage scaled by material resistance. Returns the damage
    /// dealt, 0 if none, or -1 if there is no structural cell.</summary>
    public int ServerDamageCell(int x, int y, int z, float baseDamage, DamageType type)
    {
        ushort value = Grid.Get(x, y, z);
        if (!Cell.IsStructural(value)) return -1;
        int dmg = MaterialDatabase.ScaledDamage(baseDamage, type, Cell.Mat(value));
        if (dmg <= 0) return 0;
        // A negative result from the solver is passed on as -1, the same as no structural cell.
        return Solver.ServerDamageCell(x, y, z, dmg) < 0 ? -1 : dmg;
    }

    public enum CellRepairResult : byte { Repaired, AlreadyFull, NoMaterials, Invalid }

    public CellRepairResult ServerTryRepairCell(int x, int y, int z, ServerCharacter who, out string message)
    {
        ushort value = Grid.Get(x, y, z);
        if (!Cell.IsStructural(value)) { message = "nothing there to repair"; return CellRepairResult.Invalid; }
        // State 3 cells cannot be repaired, and no materials are taken.
        if (Cell.State(value) == Cell.StateCollapsing)
        { message = "Too far gone — clear of it!"; return CellRepairResult.Invalid; }
        CellMaterial mat = Cell.Mat(value);
        Solver.GetIntegrityView(x, y, z, out int integrity, out int max);
        if (integrity >= max) { message = $"{Cell.MatName(mat)} doesn't need repairs."; return CellRepairResult.AlreadyFull; }
        Ingredient? mend = MaterialDatabase.RepairCostOf(mat);
        if (who != null && mend.HasValue)
        {
            if (who.Inv == null || who.Inv.CountOf(mend.Value.itemId) < mend.Value.count)
            {
                ItemDef md = ItemDatabase.Get(mend.Value.itemId);
                message = "Repairs need " + (md != null ? md.Name : mend.Value.itemId) + ".";
                return CellRepairResult.NoMaterials;
            }
            // The repair material is taken only when a character is given and the material has a
            // repair cost.
            who.Inv.Remove(mend.Value.itemId, mend.Value.count);
        }
        Solver.ServerRepairCell(x, y, z, MaterialDatabase.RepairAmount(value), out int after, out int afterMax);
        ushort repaired = Grid.Get(x, y, z);
        // A repair also clears the charred mark. It does not add a nav update.
        if (Cell.IsCharred(repaired)) ServerApplyCell(x, y, z, Cell.WithCharred(repaired, false), Grid.GetOwner(x, y, z), navDirty: false);
        NoiseSystem.Emit(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), 22f);
        string condition = ConditionWord(GridSolver.StateForIntegrity(after, afterMax), 0);
        message = $"Patched {Cell.MatName(mat)} — {condition}.";
        return CellRepairResult.Repaired;
    }

    /// <summary>Server: reinforce a structural cell to the next material tier — same
    /// shape, new grade (and new integrity ceiling).</summary>
    public bool ServerTryUpgradeCell(int x, int y, int z, ServerCharacter who, out string reason)
    {
        ushort value = Grid.Get(x, y, z);
        if (!Cell.IsStructural(value)) { reason = "nothing there to reinforce"; return false; }
        if (Cell.State(value) == Cell.StateCollapsing) { reason = "too far gone"; return false; }
        CellMaterial mat = Cell.Mat(value);
        CellMaterial? next = MaterialDatabase.UpgradeTargetOf(mat);
        if (!next.HasValue) { reason = $"{Cell.MatName(mat)} is as strong as it gets"; return false; }
        CellClass cls = Cell.Cls(value);
        Ingredient[] cost = MaterialDatabase.UpgradeCost(cls, mat, next.Value);
        if (cost == null) { reason = "can't reinforce that"; return false; }
        if (who != null && (who.Inv == null || !who.Inv.Has(cost)))
        { reason = "missing materials"; return false; }
        // The cost is consumed only when a character is given. Calls without one upgrade for free.
        who?.Inv?.ConsumeAll(cost);
        // Same shape, owner and orientation; the material changes, and the
        // integrity ceiling with it. The cell then settles again.
        ushort upgraded = Cell.Make(cls, next.Value, Cell.Orient(value));
        ServerApplyCell(x, y, z, upgraded, Grid.GetOwner(x, y, z), navDirty: true);
        // Re-registers the cell with the solver, so the new material's integrity ceiling applies.
        Solver.OnCellPlaced(x, y, z, upgraded);
        Solver.SolveChunkNow(CellGrid.KeyOfCell(x, y, z));
        NoiseSystem.Emit(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), 22f);
        reason = null;
        return true;
    }

    public bool ServerTryRemove(int x, int y, int z, ServerCharacter who, out string reason, out string salvageText)
    {
        salvageText = null;
        if (!ValidateRemove(x, y, z, out reason)) return false;
        // The value is read before the write below, so salvage uses the removed material.
        ushort value = Grid.Get(x, y, z);
        // Writing air also clears the owner, in ServerApplyCell.
        ServerApplyCell(x, y, z, 0, 0, navDirty: true);
        Solver.OnCellRemoved(x, y, z);
        Solver.SolveChunkNow(CellGrid.KeyOfCell(x, y, z));
        NoiseSystem.Emit(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), 22f);
        CellMaterial mat = Cell.Mat(value);
        string salv = MaterialDatabase.SalvageOf(mat);
        int salvN = MaterialDatabase.SalvageCountOf(mat);
        if (salv != null && salvN > 0)
        {
            // Inventory takes what fits; the rest drops as a pickup.
            int added = who?.Inv != null ? who.Inv.Add(salv, salvN) : 0;
            int dropped = salvN - added;
            if (dropped > 0)
                NetPickup.ServerSpawn(new Vector3(x + 0.5f, y + 0.6f, z + 0.5f), salv, dropped);
            ItemDef d = ItemDatabase.Get(salv);
            salvageText = $"{salvN} {(d != null ? d.Name : salv)}";
        }
        return true;
    }

    // --- Fire -------------------------------------------------------------------

    /// <summary>Per burning cell: fuel remaining (ticks), age in ticks, beat-out hits
    /// landed. The burning state rides the cell's own Burning bit; these exist server-side.</summary>
    private readonly Dictionary<long, FireCell> _fire = new Dictionary<long, FireCell>();
    private readonly List<long> _fireScratch = new List<long>(128);
    private struct FireCell { public int Fuel, Age, DouseHits; }
    /// <summary>Burning cells right now.</summary>
    public int BurningCount => _fire.Count;

    /// <summary>Authority (server/host): set a flammable, unburnt structural cell on fire,
    /// up to the burning-cell cap.</summary>
    public bool ServerTryIgniteCell(int x, int y, int z)
    {
        if (!Net.ServerRole) return false;
        ushort value = Grid.Get(x, y, z);
        if (!Cell.IsStructural(value) || Cell.IsBurning(value)) return false;
        // Charred cells are spent fuel — they do not burn again.
        if (Cell.IsCharred(value)) return false;
        if (!MaterialDatabase.Flammable(value)) return false;
        // Caps the number of burning cells at 96. New ignitions fail once it is reached, which
        // also bounds spread.
        if (_fire.Count >= GameConfig.FireMaxBurningCells) return false;
        ServerApplyCell(x, y, z, Cell.WithBurning(value, true), Grid.GetOwner(x, y, z), navDirty: false);
        // Fuel comes from the material. Age and beat-out hits start at zero.
        _fire[CellGrid.Key(x, y, z)] = new FireCell { Fuel = MaterialDatabase.BurnFuelTicks(value), Age = 0, DouseHits = 0 };
        return true;
    }

    /// <summary>Put the fire out. charred=true leaves a charred cell (a burn-down);
    /// false leaves it plain (a beaten-out flame or a storm).</summary>
    public void ServerExtinguishCell(int x, int y, int z, bool charred = false)
    {
        long key = CellGrid.Key(x, y, z);
        // Only cells tracked in the fire table are changed. A cell with a stray burning bit but no
        // entry is left as it is.
        if (!_fire.Remove(key)) return;
        ushort value = Grid.Get(x, y, z);
        if (Cell.IsBurning(value))
        {
            ushort settled = Cell.WithBurning(value, false);
            if (charred) settled = Cell.WithCharred(settled, true);
            ServerApplyCell(x, y, z, settled, Grid.GetOwner(x, y, z), navDirty: false);
        }
    }

    /// <summary>Player extinguish: each hit beats at the flames; the second hit puts
    /// the fire out. Neither hit damages the cell.</summary>
    public bool ServerTryDouseCell(int x, int y, int z, out string message)
    {
        long key = CellGrid.Key(x, y, z);
        ushort value = Grid.Get(x, y, z);
        if (!Cell.IsBurning(value) || !_fire.TryGetValue(key, out FireCell fc))
        { message = "nothing burning there"; return false; }
        fc.DouseHits++;
        // Two beat-out hits put the fire out. The first only records the hit, since FireCell is a
        // struct copy that must be written back.
        if (fc.DouseHits >= GameConfig.FireDouseHits)
        {
            ServerExtinguishCell(x, y, z);
            message = "Flames beaten out.";
        }
        else
        {
            _fire[key] = fc;
            message = "You beat at the flames.";
        }
        NoiseSystem.Emit(new Vector3(x + 0.5f, y + 0.5f, z + 0.5f), GameConfig.NoiseInteract);
        return true;
    }

    /// <summary>Molotov impact: damage every structural cell within the blast radius
    /// and try to set each on fire. Returns how many cells caught.</summary>
    public int ServerMolotovStrike(Vector3 center)
    {
        if (!Net.ServerRole) return 0;
        float r = GameConfig.MolotovRadius;
        int minX = Mathf.FloorToInt(center.x - r), maxX = Mathf.FloorToInt(center.x + r);
        // Only y is clamped at 0. x and z range freely around the blast.
        int minY = Mathf.Max(0, Mathf.FloorToInt(center.y - r)), maxY = Mathf.FloorToInt(center.y + r);
        int minZ = Mathf.FloorToInt(center.z - r), maxZ = Mathf.FloorToInt(center.z + r);
        int caught = 0;
        for (int y = minY; y <= maxY; y++)
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
        {
            Vector3 cell = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
            // Cells count when their centre lies inside the 2.1 sphere, not merely inside the
            // bounding box.
            if ((cell - center).sqrMagnitude > r * r) continue;
            ushort value = Grid.Get(x, y, z);
            if (!Cell.IsStructural(value)) continue;
            // Damage goes in before the ignition attempt, so a cell destroyed by the blast is not
            // set alight.
            ServerDamageCell(x, y, z, GameConfig.MolotovBaseDamage, DamageType.Fire);
            if (ServerTryIgniteCell(x, y, z)) caught++;
        }
        return caught;
    }

    private void ServerFireTick(float dt)
    {
        // With no fire, the timer resets. The first fire after a quiet spell waits a full 2 s
        // before its first tick.
        if (_fire.Count == 0) { _fireTimer = 0f; return; }
        _fireTimer += dt;
        if (_fireTimer < GameConfig.FireTickSeconds) return;
        _fireTimer = 0f;
        RunFireTickNow();
    }

    /// <summary>Run one fire tick regardless of the timer. Blaze-probe use.</summary>
    public void ForceFireTick()
    {
        if (Net.ServerRole) RunFireTickNow();
    }

    private static readonly int[] FireDx = { 0, 0, 1, -1, 0, 0, 1, -1, 0, 0 };
    private static readonly int[] FireDy = { 1, -1, 0, 0, 0, 0, 1, 1, 1, 1 };
    private static readonly int[] FireDz = { 0, 0, 0, 0, 1, -1, 0, 0, 1, -1 };

    private void RunFireTickNow()
    {
            bool stormy = TimeManager.Instance != null && TimeManager.Instance.StormActive;
            _fireScratch.Clear();
            _fireScratch.AddRange(_fire.Keys);
            // Iterates a sorted copy of the keys for a fixed order. The copy also allows cells to
            // be added by spread and removed by extinguishing during the loop. Cells ignited this
            // tick are first processed next tick.
            _fireScratch.Sort();
            float cx = 0f, cy = 0f, cz = 0f; int burning = 0;
            foreach (long key in _fireScratch)
            {
                CellGrid.UnKey(key, out int x, out int y, out int z);
                ushort value = Grid.Get(x, y, z);
                // Drops entries whose cell is no longer structural and burning, for example after
                // it collapsed or was replaced.
                if (!Cell.IsStructural(value) || !Cell.IsBurning(value)) { _fire.Remove(key); continue; }
                // A storm puts out an open-sky flame without charring. It does not damage the cell
                // or spread that tick.
                if (stormy && IsExposedToSky(x, y, z)) { ServerExtinguishCell(x, y, z); continue; }   // a storm puts out an open flame
                // FireCell is a struct. Changes stay local until it is written back in the else
                // branch below.
                FireCell fc = _fire[key];
                fc.Age++;
                // The burn itself: integrity chips away every tick.
                ServerDamageCell(x, y, z, GameConfig.FireBaseDamagePerTick, DamageType.Fire);
                // From its second tick on, a burning cell spreads to its neighbours.
                if (fc.Age >= GameConfig.FireSpreadDelayTicks)
                    for (int n = 0; n < 10; n++)
                        ServerTryIgniteCell(x + FireDx[n], y + FireDy[n], z + FireDz[n]);
                fc.Fuel--;
                // Fuel counts ticks. For example, 5 fuel burns for five ticks of 2 s, about 10 s,
                // then leaves the cell charred. Only cells still burning join the noise centroid.
                if (fc.Fuel <= 0) ServerExtinguishCell(x, y, z, charred: true);   // burnt out — left charred
                else { _fire[key] = fc; cx += x + 0.5f; cy += y + 0.5f; cz += z + 0.5f; burning++; }
            }
            // One noise is emitted at the mean position of the cells still burning, not one per
            // cell.
            if (burning > 0)
                NoiseSystem.Emit(new Vector3(cx / burning, cy / burning, cz / burning), GameConfig.FireNoiseRadius);
    }

    /// <summary>True if no solid anywhere above (x,y,z) up to the world top — the
    /// open-sky test storm weathering uses.</summary>
    public bool IsExposedToSky(int x, int y, int z) => ExposedToSky(Grid, x, y, z);

    /// <summary>Grid-parameterised for the headless GridWorldTest.</summary>
    public static bool ExposedToSky(CellGrid grid, int x, int y, int z)
    {
        // Scans every cell above up to MaxBuildHeight. Any solid, sheets included, shelters the
        // cell.
        for (int yy = y + 1; yy < MaxBuildHeight; yy++)
            if (Cell.IsSolid(grid.Get(x, yy, z))) return false;
        return true;
    }

    /// <summary>A loaded/migrated save's burning bits become server fire state again.</summary>
    public void ServerReseedFireFromBits()
    {
        _fire.Clear();
        _fireTimer = 0f;
        // The fire table is cleared on every peer, but only the server rebuilds it.
        if (!Net.ServerRole) return;
        foreach (var kvp in Grid.Chunks)
        {
            GridChunk chunk = kvp.Value;
            if (chunk.NonAir == 0) continue;
            CellGrid.UnKey(kvp.Key, out int cx, out int cy, out int cz);
            int baseX = cx * 16, baseY = cy * 16, baseZ = cz * 16;
            for (int idx = 0; idx < 4096; idx++)
            {
                ushort v = chunk.Get(idx);
                if (!Cell.IsBurning(v) || !Cell.IsStructural(v)) continue;
                // Chunk cells are indexed as lx + lz*16 + ly*256, so x is the low four bits, z the
                // middle four and y the high four. For example, idx 300 gives lx 12, lz 2 and ly
                // 1.
                int lx = idx & 15, ly = (idx >> 8) & 15, lz = (idx >> 4) & 15;
                // Reseeded fires restart with full fuel and age 0, so burn progress before the
                // save is not kept.
                _fire[CellGrid.Key(baseX + lx, baseY + ly, baseZ + lz)] = new FireCell { Fuel = MaterialDatabase.BurnFuelTicks(v), Age = 0, DouseHits = 0 };
            }
        }
    }

    /// <summary>Each new day, the server weathers the exposed cells for the day that
    /// just ended. A day that doesn't directly follow the last one seen (a restart or
    /// a skip) is not weathered.</summary>
    private void OnNewDayWeather()
    {
        if (!Net.ServerRole || TimeManager.Instance == null) return;
        int elapsed = TimeManager.Instance.Day;
        // Only a day exactly one after the last one seen is weathered. For example, day 6 after
        // day 5 weathers day 5, while day 9 after day 5 weathers nothing.
        bool consecutive = elapsed == _lastWeatherDay + 1;
        // The day is recorded before the check, so after a skip the next consecutive day weathers
        // normally.
        _lastWeatherDay = elapsed;
        if (!consecutive) return;
        ServerRunDailyWeather(elapsed - 1);   // the day that just ended
    }

    /// <summary>One day of weather on the server, given the elapsed day that just
    /// wore on (0-based). Public for the headless probe.</summary>
    public int ServerRunDailyWeather(int elapsedDay)
    {
        if (!Net.ServerRole) return 0;
        // Seed 1337 stands in when there is no world generator, so storm days stay deterministic.
        int seed = WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed : GameConfig.DefaultSeed;
        int result = RunWeatherDayOn(Grid, Solver, seed, elapsedDay, _weatherTops, _weatherCols);
        if (result > 0) Debug.Log($"[Weather] Day {elapsedDay} wore on {result} exposed cells{(Weather.StormOnDay(seed, elapsedDay) ? " (storm ×4)" : "")}.");
        return result;
    }

    private readonly Dictionary<long, int> _weatherTops = new Dictionary<long, int>(512);
    private readonly List<long> _weatherCols = new List<long>(512);

    /// <summary>The weathering core, grid-parameterised for the headless WeatherTest.</summary>
    public static int RunWeatherDayOn(CellGrid grid, GridSolver solver, int seed, int elapsedDay,
        Dictionary<long, int> topsScratch = null, List<long> colsScratch = null)
    {
        int mult = Weather.StormOnDay(seed, elapsedDay) ? GameConfig.StormWeatherMult : 1;
        // The top solid of every occupied (x,z) column, in one pass over the
        // grid: only that cell is open to the sky.
        var tops = topsScratch ?? new Dictionary<long, int>(256);
        tops.Clear();
        foreach (var kvp in grid.Chunks)
        {
            GridChunk chunk = kvp.Value;
            if (chunk.NonAir == 0) continue;
            CellGrid.UnKey(kvp.Key, out int cx, out int cy, out int cz);
            int baseX = cx * 16, baseY = cy * 16, baseZ = cz * 16;
            for (int i = 0; i < 4096; i++)
            {
                if (!Cell.IsSolid(chunk.Get(i))) continue;
                int lx = i & 15, ly = (i >> 8) & 15, lz = (i >> 4) & 15;
                // Packs the column as x in the high 32 bits and z in the low 32. The cast to uint
                // stops a negative z from sign-extending over x. For example, x = -3 and z = 5
                // keep both halves apart, and the key still sorts by x and then by z.
                long col = ((long)(baseX + lx) << 32) | (uint)(baseZ + lz);
                int top = baseY + ly;
                // Keeps the highest solid per column. Only that cell weathers, and only if it is
                // structural.
                if (!tops.TryGetValue(col, out int prev) || top > prev) tops[col] = top;
            }
        }
        var colOrder = colsScratch ?? new List<long>(256);
        colOrder.Clear();
        colOrder.AddRange(tops.Keys);
        // Sorted column order makes the damage order the same on every run.
        colOrder.Sort();   // deterministic per column
        int changed = 0;
        foreach (long col in colOrder)
        {
            // Unpacks the column key written above. The arithmetic shift returns a signed x, and
            // the uint cast of the low half restores a negative z.
            int x = (int)(col >> 32);
            int z = (int)(uint)(col & 0xFFFFFFFFL);
            int y = tops[col];
            ushort value = grid.Get(x, y, z);
            if (!Cell.IsStructural(value)) continue;
            int pct = MaterialDatabase.WeatherDailyPercent(Cell.Mat(value));
            if (pct <= 0) continue;   // materials that don't weather
            // Daily wear is a percentage of full integrity, times 4 on a storm day, and never less
            // than 1. For example, max 200 at 2% in a storm gives 200*2*4/100 = 16. A small max
            // that rounds to 0 still loses 1.
            int dmg = Mathf.Max(1, MaterialDatabase.MaxIntegrity(value) * pct * mult / 100);
            // A negative solver result means no damage took place, so the cell does not count
            // toward the return value.
            if (solver.ServerDamageCell(x, y, z, dmg) >= 0) changed++;
        }
        return changed;
    }

    /// <summary>Player-facing condition word for a cell; a burning cell reports that first.</summary>
    public string DescribeCondition(int x, int y, int z)
    {
        ushort value = Grid.Get(x, y, z);
        if (Cell.IsBurning(value)) return "ON FIRE";
        return ConditionWord(Cell.State(value), Solver.GetStress(x, y, z));
    }

    public int IntegrityPercentView(int x, int y, int z)
    {
        Solver.GetIntegrityView(x, y, z, out int integrity, out int max);
        // -1 means the cell has no integrity, for example air.
        if (max <= 0) return -1;
        return Mathf.Clamp(Mathf.RoundToInt(integrity * 100f / max), 0, 100);
    }

    /// <summary>Shared player wording for the cell lifecycle and the local stress overlay.</summary>
    private static string ConditionWord(byte state, byte stress)
    {
        // The worse of the state and the stress decides the word. Each ranges from 0 (sound) to 3
        // (collapsing).
        if (state == 3 || stress == 3) return "collapsing!";
        if (state == 2 || stress == 2) return "critical";
        if (state == 1 || stress == 1) return "strained";
        return "sound";
    }

    // The cell just behind a raycast hit point.
    public static bool CellFromHit(Vector3 point, Vector3 normal, out int x, out int y, out int z)
    {
        // Steps 0.05 back against the surface normal, so a hit exactly on a face floors into the
        // cell behind it, not the empty one in front.
        Vector3 inside = point - normal * 0.05f;
        x = Mathf.FloorToInt(inside.x);
        y = Mathf.FloorToInt(inside.y);
        z = Mathf.FloorToInt(inside.z);
        return true;
    }

    // True if the collider is grid geometry (every grid chunk carries GridChunkTag).
    public static bool IsGridCollider(Collider col) => col != null && col.GetComponentInParent<GridChunkTag>() != null;

    // --- Authoritative cell write ----------------------------------------------

    private void ServerApplyCell(int x, int y, int z, ushort value, byte ownerIdx, bool navDirty = true)
    {
        Grid.Set(x, y, z, value);
        // Air always carries owner 0, whatever index the caller passed.
        Grid.SetOwner(x, y, z, value == 0 ? (byte)0 : ownerIdx);
        MarkCellDirty(x, y, z);
        // Every write is queued for clients, including solver writes and the restores of a failed
        // stamp.
        PendingNetEvents.Add(new GridDiff.Change
        {
            ChunkKey = CellGrid.KeyOfCell(x, y, z),
            Index = (ushort)CellGrid.IdxOfCell(x, y, z),
            Value = value,
        });
        if (navDirty) BuildingSystem.Instance?.MarkNavDirty();
    }

    /// <summary>Server+host: apply the solver's writes. Kind 1 is a collapse (the cell falls,
    /// with FX and salvage); Kind 2 may leave rubble; Kind 0 keeps the cell's owner.</summary>
    private void ApplySolverWrites(List<GridSolver.CellWrite> writes)
    {
            int fallen = 0; float cx = 0f, cy = 0f, cz = 0f;
            _salvageCounts.Clear();
            int cues = 0;
            for (int i = 0; i < writes.Count; i++)
            {
                GridSolver.CellWrite w = writes[i];
                ushort oldValue = Grid.Get(w.X, w.Y, w.Z);
                // Kind 0 keeps the cell's owner. Kinds 1 and 2 clear it.
                byte owner = w.Kind == GridSolver.WriteState ? Grid.GetOwner(w.X, w.Y, w.Z) : (byte)0;
                ServerApplyCell(w.X, w.Y, w.Z, w.Value, owner, navDirty: true);   // broadcast each one immediately
                // At most three creak or groan cues per batch. Only kind-0 writes that worsen the
                // state play one.
                if (!Net.Headless && w.Kind == GridSolver.WriteState && cues < 3 && Cell.State(w.Value) > Cell.State(oldValue))
                {
                    cues++;
                    Vector3 fxp = new Vector3(w.X + 0.5f, w.Y + 0.5f, w.Z + 0.5f);
                    if (Cell.State(w.Value) == Cell.StateCollapsing) ProceduralAudio.Play(Sfx.CollapseGroan, fxp, 0.9f);
                    else ProceduralAudio.Play(Sfx.Creak, fxp, 0.7f);
                }
                // Only solid cells that fall count toward the collapse centre and salvage.
                if (w.Kind == GridSolver.WriteFail && Cell.IsSolid(oldValue))
                {
                    fallen++;
                    cx += w.X + 0.5f; cy += w.Y + 0.5f; cz += w.Z + 0.5f;
                    CellMaterial fallenMat = Cell.Mat(oldValue);
                    if (Cell.IsSheet(oldValue))
                    {
                        // Only fallen sheets count toward salvage, so the yield
                        // scales with walls down, not with hillside depth.
                        string salvage = MaterialDatabase.SalvageOf(fallenMat);
                        if (salvage != null)
                            _salvageCounts[salvage] = _salvageCounts.TryGetValue(salvage, out int c) ? c + 1 : 1;
                    }
                    if (!Net.Headless) VisualFactory.CellCollapseFx(new Vector3(w.X, w.Y, w.Z), fallenMat);
                }
                else if (w.Kind == GridSolver.WriteRubble && Cell.IsRubble(w.Value) && !Net.Headless)
                    VisualFactory.CellDustFx(new Vector3(w.X + 0.5f, w.Y + 0.5f, w.Z + 0.5f), Cell.Mat(w.Value));
            }
            if (fallen == 0) return;
            Vector3 center = new Vector3(cx / fallen, cy / fallen, cz / fallen);
            NoiseSystem.Emit(center, GameConfig.CollapseNoiseRadius);
            // One pickup bundle per distinct material, a quarter of the sheets
            // fallen (at least one), capped per collapse wave so a massive
            // collapse can't flood the item pool.
            foreach (var salv in _salvageCounts)
            {
                // At most 12 bundles per collapse wave. Update resets the count once the solver
                // has no work, so a long cascade across many batches shares one cap.
                if (_collapseYielded >= GameConfig.CollapseYieldCapPerEpisode) break;
                // A quarter of the fallen sheets per material, at least one. For example, 10
                // fallen sheets give 2 and 3 give 1.
                int n = Mathf.Max(1, salv.Value / GameConfig.CollapseYieldDiv);
                NetPickup.ServerSpawn(center + Vector3.up * 0.5f, salv.Key, n);
                _collapseYielded++;
            }
    }

    // --- Client mirror ----------------------------------------------------------

    /// <param name="cosmetics">false during the first snapshot: a stale bit-file
    /// must not fire ghost collapse/dust FX over the freshly generated world.</param>
    public int ApplyDiffBytes(byte[] data, bool cosmetics = true)
    {
        // Chunk keys that changed. Neighbours are dirtied too, because faces on a chunk border
        // depend on the adjacent chunk.
        var changedKeys = new HashSet<long>();
        _appliedScratch.Clear();
        int n = GridDiff.Apply(data, Grid, changedKeys, _appliedScratch);
        foreach (long key in changedKeys) MarkChunkAndNeighborsDirty(key);
        // Feed the local solver's dirty mask from the writes actually applied,
        // and play the transition cues from the old and new values.
        int cue = 0;
        foreach (GridDiff.AppliedCell a in _appliedScratch)
        {
            CellGrid.UnKey(a.ChunkKey, out int gcx, out int gcy, out int gcz);
            int idx = a.Index, lx = idx & 15, ly = (idx >> 8) & 15, lz = (idx >> 4) & 15;
            int wx = gcx * 16 + lx, wy = gcy * 16 + ly, wz = gcz * 16 + lz;
            Solver.MarkCellDirty(wx, wy, wz);
            // The solver is fed even when cosmetics are off. Only FX and audio are skipped.
            if (!cosmetics || Net.Headless) continue;
            if (Cell.IsSolid(a.Old) && a.New == 0)
                VisualFactory.CellCollapseFx(new Vector3(wx, wy, wz), Cell.Mat(a.Old));
            else if (!Cell.IsRubble(a.Old) && Cell.IsRubble(a.New))
                VisualFactory.CellDustFx(new Vector3(wx + 0.5f, wy + 0.5f, wz + 0.5f), Cell.Mat(a.New));
            else if (!Cell.IsBurning(a.Old) && Cell.IsBurning(a.New))
                ProceduralAudio.Play(Sfx.FireWhoosh, new Vector3(wx + 0.5f, wy + 0.5f, wz + 0.5f), 0.6f);
            else if (Cell.IsSolid(a.New) && Cell.Cls(a.Old) == Cell.Cls(a.New) && cue < 3
                     && Cell.State(a.New) > Cell.State(a.Old))
            {
                cue++;
                Vector3 p = new Vector3(wx + 0.5f, wy + 0.5f, wz + 0.5f);
                if (Cell.State(a.New) == Cell.StateCollapsing) ProceduralAudio.Play(Sfx.CollapseGroan, p, 0.9f);
                else ProceduralAudio.Play(Sfx.Creak, p, 0.7f);
            }
        }
        return n;
    }

    /// <summary>A cell changed: mark its chunk and any neighbor chunk it borders dirty.</summary>
    private void MarkCellDirty(int x, int y, int z)
    {
        _dirty.Add(CellGrid.KeyOfCell(x, y, z));
        int lx = x & 15, ly = y & 15, lz = z & 15;
        // A cell on a chunk face also dirties the chunk across that face. For example, x = 16 has
        // lx 0 and also rebuilds the chunk holding x = 15.
        if (lx == 0) _dirty.Add(CellGrid.KeyOfCell(x - 1, y, z));
        if (lx == 15) _dirty.Add(CellGrid.KeyOfCell(x + 1, y, z));
        if (ly == 0) _dirty.Add(CellGrid.KeyOfCell(x, y - 1, z));
        if (ly == 15) _dirty.Add(CellGrid.KeyOfCell(x, y + 1, z));
        if (lz == 0) _dirty.Add(CellGrid.KeyOfCell(x, y, z - 1));
        if (lz == 15) _dirty.Add(CellGrid.KeyOfCell(x, y, z + 1));
    }

    private void MarkChunkAndNeighborsDirty(long key)
    {
        CellGrid.UnKey(key, out int cx, out int cy, out int cz);
        _dirty.Add(key);
        _dirty.Add(CellGrid.Key(cx + 1, cy, cz));
        _dirty.Add(CellGrid.Key(cx - 1, cy, cz));
        _dirty.Add(CellGrid.Key(cx, cy + 1, cz));
        _dirty.Add(CellGrid.Key(cx, cy - 1, cz));
        _dirty.Add(CellGrid.Key(cx, cy, cz + 1));
        _dirty.Add(CellGrid.Key(cx, cy, cz - 1));
    }

    private void MarkAllViewsDirty()
    {
        foreach (var kvp in Grid.Chunks)
            if (kvp.Value.NonAir > 0) _dirty.Add(kvp.Key);
    }

    /// <summary>Flush dirty chunks. force=true rebuilds all (used on snapshot/load); otherwise a
    /// time-budgeted slice per frame.</summary>
    public void FlushDirtyViews(bool force)
    {
        if (_dirty.Count == 0) return;
        if (force)
        {
            // A forced flush rebuilds every dirty chunk in one frame, ignoring the time budget.
            foreach (long key in _dirty) RebuildChunkView(key);
            _dirty.Clear();
            return;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _flushScratch.Clear();
        foreach (long key in _dirty)
        {
            RebuildChunkView(key);
            _flushScratch.Add(key);
            // The budget check runs after each rebuild, so at least one chunk is rebuilt per frame
            // even when one rebuild takes more than 3 ms.
            if (sw.Elapsed.TotalMilliseconds >= GameConfig.GridRemeshBudgetMs) break;
        }
        // Keys are removed after the loop, since the set cannot be modified while it is being
        // enumerated.
        foreach (long key in _flushScratch) _dirty.Remove(key);
    }

    private readonly List<GridMesher.SubmeshKey> _matsScratch = new List<GridMesher.SubmeshKey>();
    private readonly List<GridDiff.AppliedCell> _appliedScratch = new List<GridDiff.AppliedCell>(256);

    private void RebuildChunkView(long key)
    {
            Mesh mesh = GridMesher.BuildChunkMesh(Grid, key, _matsScratch);
            _views.TryGetValue(key, out ChunkView view);
            // A null mesh means nothing to draw. Any existing view and its mesh are destroyed.
            if (mesh == null)
            {
                if (view != null) { Destroy(view.Go); Destroy(view.Mesh); _views.Remove(key); }
                return;
            }
            if (view == null)
            {
                CellGrid.UnKey(key, out int cx, out int cy, out int cz);
                view = new ChunkView { Go = new GameObject($"GridChunk_{cx}_{cy}_{cz}") };
                view.Go.transform.SetParent(_root, false);
                view.Go.transform.position = new Vector3(cx * 16, cy * 16, cz * 16);
                view.Go.AddComponent<GridChunkTag>();
                view.Collider = view.Go.AddComponent<MeshCollider>();
                // Headless peers get only the collider, with no filter or renderer.
                if (!Net.Headless)
                {
                    view.Filter = view.Go.AddComponent<MeshFilter>();
                    view.Renderer = view.Go.AddComponent<MeshRenderer>();
                }
                _views[key] = view;
            }
            Mesh oldMesh = view.Mesh;
            view.Mesh = mesh;
            view.Collider.sharedMesh = mesh;
            if (!Net.Headless)
            {
                view.Filter.sharedMesh = mesh;
                var mats = new Material[_matsScratch.Count];
                for (int i = 0; i < mats.Length; i += 1) mats[i] = VisualFactory.CellMat(_matsScratch[i]);
                view.Renderer.sharedMaterials = mats;
            }
            // The old mesh is destroyed only after the collider and filter point at the new one.
            if (oldMesh != null) Destroy(oldMesh);
    }

    // --- Reset / load -----------------------------------------------------------

    public void ResetImmediate()
    {
        foreach (ChunkView v in _views.Values)
        {
            if (v.Go != null) DestroyImmediate(v.Go);
            if (v.Mesh != null) DestroyImmediate(v.Mesh);
        }
        _views.Clear();
        _dirty.Clear();
        PendingNetEvents.Clear();
        Grid.Clear();
        Solver.Clear();
        _collapseYielded = 0;
        _fire.Clear();
        _fireTimer = 0f;
    }

    public void ClientReset()
    {
        ResetImmediate();
        // Rebuild the deterministic baseline locally so neighbor chunks beyond the replication set
        // still read correctly; the snapshot then applies over it with sparse (empty) changes.
        if (NetWorld.Instance != null)
            WriteBaselineCells(Grid, NetWorld.Instance.Seed.Value);
        // Every non-empty chunk is dirtied and rebuilt right away, so the baseline shows before
        // the snapshot arrives.
        MarkAllViewsDirty();
        FlushDirtyViews(force: true);
        Solver.MarkAllDirty();
    }

    public void WriteSave(SaveData data, int seed)
    {
        // Compacts chunks before the diff is taken against the seed's baseline.
        Grid.CompactAll();
        CellGrid baseline = WorldBlueprints.BaselineFor(seed);
        data.gridDiffB64 = System.Convert.ToBase64String(GridDiff.Serialize(GridDiff.ExtractCellDiff(Grid, baseline)));
        List<GridDiff.Change> ownerDiff = GridDiff.ExtractOwnerDiff(Grid);
        // Stores an empty string when no cell has an owner.
        data.gridOwnersB64 = ownerDiff.Count > 0 ? System.Convert.ToBase64String(GridDiff.Serialize(ownerDiff)) : "";
        data.gridOwnerIds = new List<string>(Grid.OwnerIds);
    }

    public void RestoreFromSave(SaveData data, int seed, List<StructureSave> legacyKit = null)
    {
        // The baseline is written first, since the saved diff is relative to it.
        WriteBaselineCells(Grid, seed);
        // A saved grid diff is relative to the baseline we just wrote. A list
        // of legacy kit pieces is rasterized on top (save migration).
        if (data != null && !string.IsNullOrEmpty(data.gridDiffB64))
        {
            var changed = new HashSet<long>();
            GridDiff.Apply(System.Convert.FromBase64String(data.gridDiffB64), Grid, changed);
            foreach (long key in changed) MarkChunkAndNeighborsDirty(key);
            Grid.OwnerIds.Clear();
            // Owner ids are replaced, not merged. A missing list leaves the list empty.
            if (data.gridOwnerIds != null) Grid.OwnerIds.AddRange(data.gridOwnerIds);   // empty against older saves
            if (!string.IsNullOrEmpty(data.gridOwnersB64))
                GridDiff.ApplyOwners(System.Convert.FromBase64String(data.gridOwnersB64), Grid);
        }
        if (legacyKit != null && legacyKit.Count > 0)
        {
            var stamp = new List<KitStamps.StampCell>(8);
            foreach (StructureSave s in legacyKit)
            {
                KitStamps.LegacyCells(s, stamp);
                // Legacy cells are written directly, with no owner, network event or support
                // check. The solver pass below settles them.
                foreach (KitStamps.StampCell c in stamp) Grid.Set(c.X, c.Y, c.Z, c.Value);
            }
            Debug.Log($"[GridSystem] Mapped {legacyKit.Count} legacy kit structure(s) onto the grid (save migration, D-012).");
        }
        MarkAllViewsDirty();
        FlushDirtyViews(force: true);
        Solver.MarkAllDirty();
        // Settles the whole restored grid at once, up to the given budget, before fire is
        // reseeded.
        Solver.SolveAllNow(200000);   // settle the restored grid
        // Reseeds fire after the settle, so cells that collapse in it are not tracked.
        ServerReseedFireFromBits();
        // Resets the day marker, so the first new day after a load is not weathered.
        if (TimeManager.Instance != null) _lastWeatherDay = TimeManager.Instance.Day;   // a reload forfeits the days it slept through
    }

    // --- Server stats ---
    private int _collapseYielded;   // per-wave salvage bundle cap, reset when the solver goes quiet
    private float _statsLogTimer = 0f;
    private float _fireTimer;       // toward the next fire tick
    private int _lastWeatherDay = -1;   // the last environment day the weathering hook saw
}
}
