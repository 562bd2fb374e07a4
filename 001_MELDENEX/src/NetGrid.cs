using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Replicates the build grid.
    ///
    /// Two wire shapes:
    /// - CELL DIFF: every writer records its changes into GridSystem.PendingNetEvents;
    ///   Update() batches and broadcasts one ObserversCellEvents per frame. Clients
    ///   apply it through GridSystem.ApplyDiffBytes.
    /// - SNAPSHOT (server only): the cells that differ from the seed's baseline world,
    ///   sent to one client in pages, followed by a TargetSnapshotDone ack carrying the
    ///   total cell count.
    /// </summary>
    public class NetGrid : NetworkBehaviour
    {
        private const int SnapshotCellsPerPage = GameConfig.NetGridPageCells;

        public static NetGrid Instance { get; private set; }

        /// Cells applied from snapshot pages since the last ack.
        public int SnapshotCellsApplied { get; private set; }
        /// Cells applied by the last completed snapshot.
        public int LastSnapshotCells { get; private set; }
        public bool SnapshotComplete { get; private set; }

        public override void OnStartNetwork()
        {
            Instance = this;
        }

        public override void OnStopNetwork()
        {
            if (Instance == this) Instance = null;
        }

        public override void OnStartServer()
        {
            gameObject.name = "NetGrid";
        }

        private readonly List<GridDiff.Change> _batchScratch = new List<GridDiff.Change>(256);

        /// Broadcasts the cell changes accumulated this frame. Empty → no packet.
        private void Update()
        {
            if (!IsServerInitialized) return;
            var gs = GridSystem.Instance;
            if (gs == null || gs.PendingNetEvents.Count == 0) return;
            _batchScratch.Clear();
            // Copy then clear so writers that record during serialization land in next frame's
            // batch rather than being lost or sent twice.
            _batchScratch.AddRange(gs.PendingNetEvents);
            gs.PendingNetEvents.Clear();
            ObserversCellEvents(GridDiff.Serialize(_batchScratch));
        }

        [ObserversRpc]
        private void ObserversCellEvents(byte[] payload)
        {
            // On a host the server already changed its grid when writing, so applying the diff
            // again would double-apply.
            if (IsServerInitialized) return; // host: apply-at-write already
            GridSystem.Instance?.ApplyDiffBytes(payload, true);
        }

        // Snapshots ship all chunks; the payload is already diff-only.
        private IEnumerable<long> ChunksFor(NetworkConnection conn, CellGrid grid)
        {
            foreach (var k in grid.Chunks.Keys) yield return k;
        }

        /// Streams the server's grid diff to one client (local client: no-op, runtime is live).
        public void ServerSendSnapshotTo(NetworkConnection conn)
        {
            var gs = GridSystem.Instance;
            // The local client shares the server's runtime grid, so it needs no snapshot.
            if (gs == null || conn == null || conn.IsLocalClient) return;
            // Only cells that differ from the seed's baseline world ship.
            int seed = WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed : GameConfig.DefaultSeed;
            CellGrid baseline = WorldBlueprints.BaselineFor(seed);
            // ChunksFor currently yields every chunk, so this filter passes every change; it is a
            // per-connection hook.
            var allow = new HashSet<long>(ChunksFor(conn, gs.Grid));
            var diff = GridDiff.ExtractCellDiff(gs.Grid, baseline);
            var filtered = new List<GridDiff.Change>(diff.Count);
            foreach (var ch in diff) if (allow.Contains(ch.ChunkKey)) filtered.Add(ch);
            int totalCells = filtered.Count;
            // Ceiling division: 20000 cells at 8192 per page gives 3 pages (8192, 8192, 3616);
            // zero cells gives zero pages, but the done ack still goes out.
            int pages = (totalCells + SnapshotCellsPerPage - 1) / SnapshotCellsPerPage;
            for (int page = 0; page < pages; page++)
            {
                int start = page * SnapshotCellsPerPage;
                int count = Mathf.Min(SnapshotCellsPerPage, totalCells - start);
                TargetSnapshotPage(conn, GridDiff.Serialize(filtered.GetRange(start, count)));
            }
            // The ack always follows the pages so the client can compare the cells it applied
            // against the total; a client with no diff still gets SnapshotComplete.
            TargetSnapshotDone(conn, totalCells);
            Debug.Log($"[NetGrid] Snapshot to conn {conn.ClientId}: {totalCells} cell diff(s) in {pages} page(s).");
        }

        public void ServerSendSnapshotToAll()
        {
            foreach (var p in NetPlayer.All)
                if (p != null && p.Owner != null) ServerSendSnapshotTo(p.Owner);
        }

        [TargetRpc]
        private void TargetSnapshotPage(NetworkConnection conn, byte[] payload)
        {
            // Any page marks the snapshot in progress again, so a second snapshot resets the flag
            // until its own ack arrives.
            SnapshotComplete = false;
            if (payload != null && GridSystem.Instance != null)
                SnapshotCellsApplied += GridSystem.Instance.ApplyDiffBytes(payload, false);
        }

        [TargetRpc]
        private void TargetSnapshotDone(NetworkConnection conn, int totalCells)
        {
            // Applied count may differ from totalCells if pages fail to apply or GridSystem is
            // missing on the client.
            LastSnapshotCells = SnapshotCellsApplied;
            SnapshotCellsApplied = 0;
            SnapshotComplete = true;
            Debug.Log($"[NetGrid] Grid snapshot applied: {LastSnapshotCells}/{totalCells} cells.");
        }
    }
}
