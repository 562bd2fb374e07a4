/*
 * Keeps each remote client's generated world and clock matching the server's. The server publishes
 * the world seed and writes day and hour into synced variables every frame. Non-host clients build
 * their world from that seed on start, and rebuild it when a reload RPC arrives or the Epoch value
 * changes; _appliedEpoch stops both paths from rebuilding for the same reload. The server can then
 * send one connection a JSON diff of taken pickups, debris uses and open doors. Later single
 * changes are relayed through observer RPCs, which the host's client ignores because it already
 * shares the server's world.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
namespace MELDENEX
{
    public class NetWorld : NetworkBehaviour
    {
        public static NetWorld Instance { get; private set; }
        public readonly SyncVar<int> Seed    = new SyncVar<int>();
        public readonly SyncVar<int> Epoch   = new SyncVar<int>(1);
        /// <summary>
        /// Day and Hour carry a one-second send-rate setting, so the per-frame writes from Update
        /// are not each sent on their own.
        /// </summary>
        public readonly SyncVar<int> Day     = new SyncVar<int>(new SyncTypeSettings(1f));
        public readonly SyncVar<float> Hour  = new SyncVar<float>(new SyncTypeSettings(1f));
        /// <summary>
        /// -1 means no epoch has been applied yet, because no real epoch has that value.
        /// </summary>
        int _appliedEpoch = -1;
        public override void OnStartNetwork() { Instance = this; }
        /// <summary>
        /// Cleared only if it still points here, so an older instance stopping cannot wipe out a
        /// newer one.
        /// </summary>
        public override void OnStopNetwork() { if (Instance == this) Instance = null; }
        public override void OnStartServer()
        {
            gameObject.name = "NetWorld";
            // Falls back to the configured default seed when no generator exists yet on the
            // server.
            Seed.Value = WorldGenerator.Instance != null ? WorldGenerator.Instance.Seed : GameConfig.DefaultSeed;
            PushClock();
        }
        public override void OnStartClient()
        {
            // The host's client shares the server's world, so rebuilding here would destroy the
            // live server world.
            if (IsServerInitialized) return;
            // Recorded before subscribing, so the initial Epoch value cannot trigger a second
            // rebuild.
            _appliedEpoch = Epoch.Value;
            BuildClientWorld();
            Epoch.OnChange += OnEpochChanged;
            Day.OnChange += OnDayChanged;
            Hour.OnChange += OnHourChanged;
        }
        public override void OnStopClient()
        {
            if (IsServerInitialized) return;
            Epoch.OnChange -= OnEpochChanged;
            Day.OnChange -= OnDayChanged;
            Hour.OnChange -= OnHourChanged;
        }
        void Update() { if (IsServerInitialized) PushClock(); }
        void PushClock()
        {
            var tm = TimeManager.Instance; if (tm == null) return;
            Day.Value = tm.Day; Hour.Value = tm.Hour;
        }
        /// <summary>Server: the host just live-loaded a save, so every client must regenerate.</summary>
        public void AnnounceWorldReloaded() => ObserversWorldReloaded(Seed.Value, Epoch.Value);
        [ObserversRpc]
        void ObserversWorldReloaded(int seed, int epoch)
        {
            if (IsServerInitialized) return;
            // If the backstop already rebuilt epoch 3 with seed 42, an RPC carrying epoch 3 and
            // seed 42 is skipped. The same epoch with a different seed still rebuilds.
            if (epoch == _appliedEpoch && WorldGenerator.Instance != null && WorldGenerator.Instance.Seed == seed) return;
            _appliedEpoch = epoch;
            Debug.Log($"[NetWorld] Live load announced (epoch {epoch}, seed {seed}): rebuilding client world.");
            BuildClientWorld(seed);
        }
        /// <summary>The Epoch SyncVar is a backstop behind the reload RPC: if that RPC is ever delayed
        /// or dropped, observer state sync still delivers this change eventually.</summary>
        void OnEpochChanged(int prev, int next, bool asServer)
        {
            if (asServer || next == _appliedEpoch) return;
            _appliedEpoch = next;
            Debug.Log($"[NetWorld] Epoch {prev} -> {next} (SyncVar backstop): rebuilding client world (seed {Seed.Value}).");
            BuildClientWorld();
        }
        void BuildClientWorld(int? seedOverride = null)
        {
            // Old generator, pickups, structures, placement list and noise are all cleared before
            // a fresh generator runs. The grid is reset and the synced clock reapplied only after
            // generation.
            int seed = seedOverride ?? Seed.Value;
            if (WorldGenerator.Instance != null) { Destroy(WorldGenerator.Instance.WorldRoot); Destroy(WorldGenerator.Instance.gameObject); }
            foreach (var p in Object.FindObjectsByType<ItemPickup>(FindObjectsSortMode.None)) Destroy(p.gameObject);
            foreach (var s in Object.FindObjectsByType<BuiltStructure>(FindObjectsSortMode.None)) Destroy(s.gameObject);
            if (BuildingSystem.Instance != null) BuildingSystem.Instance.Placed.Clear();
            NoiseSystem.Clear();
            var gen = new GameObject("WorldGenerator").AddComponent<WorldGenerator>();
            gen.Generate(seed);
            GridSystem.Instance?.ClientReset();
            TimeManager.Instance?.SetTime(Day.Value, Hour.Value);
        }
        /// <summary>
        /// Changes the time only when the day actually differs, keeping the synced hour.
        /// </summary>
        void OnDayChanged(int prev, int next, bool asServer) { if (asServer) return; var tm = TimeManager.Instance; if (tm != null && tm.Day != next) tm.SetTime(next, Hour.Value); }
        void OnHourChanged(float prev, float next, bool asServer)
        {
            if (asServer) return;
            var tm = TimeManager.Instance; if (tm == null) return;
            // At 15 degrees per hour, DeltaAngle takes the short way across midnight. A local 23.5
            // against a server 0.25 gives 11.25 degrees, which is 0.75 hours rather than 23.25,
            // and time resyncs only above the tolerance.
            if (Mathf.Abs(Mathf.DeltaAngle(tm.Hour * 15f, next * 15f)) / 15f > GameConfig.TimeSyncTolerance) tm.SetTime(Day.Value, next);
        }
        [TargetRpc]
        void TargetApplyWorldDiff(NetworkConnection conn, string json)
        {
            var wg = WorldGenerator.Instance; if (wg == null) return;
            var d = JsonUtility.FromJson<WorldDiff>(json); if (d == null) return;
            // Destroys each taken pickup, then restores the whole id list so the generator's taken
            // set matches the server's.
            foreach (var id in d.takenPickups) wg.DestroyPickup(id);
            wg.RestoreTakenIds(d.takenPickups);
            foreach (var save in d.debris)
            {
                var pile = wg.FindDebris(save.id);
                if (pile != null) pile.SetUsesFromSave(save.usesLeft);
            }
            // Door ids are list indices, matching the order SendWorldDiffTo uses when it walks
            // WorldDoors.
            foreach (int id in d.openWorldDoors) wg.ApplyWorldDoor(id, true, quiet: true);
            Debug.Log($"[NetWorld] World diff applied: {d.takenPickups.Count} pickups taken, {d.debris.Count} debris records.");
        }
        /// <summary>
        /// Serialized with JsonUtility, which reads public fields of a Serializable class.
        /// </summary>
        [System.Serializable] class WorldDiff { public List<string> takenPickups = new List<string>(); public List<DebrisSave> debris = new List<DebrisSave>(); public List<int> openWorldDoors = new List<int>(); }
        public void SendWorldDiffTo(NetworkConnection conn)
        {
            var wg = WorldGenerator.Instance;
            if (wg == null || conn == null) return;
            // The host's own client shares the server's world.
            if (conn.IsLocalClient) return;
            var d = new WorldDiff { takenPickups = new List<string>(wg.TakenPickupIds) };
            // The cast compares the raw reference, so a pile whose Unity object was destroyed
            // still gets a record. Unity's overloaded == then reports it as null, and its uses are
            // sent as 0.
            foreach (var pile in wg.Debris) if ((object)pile != null) d.debris.Add(new DebrisSave { id = pile.Id, usesLeft = pile == null ? 0 : pile.UsesLeft });
            for (int i = 0; i < wg.WorldDoors.Count; i++) if (wg.WorldDoors[i] != null && wg.WorldDoors[i].IsOpen) d.openWorldDoors.Add(i);
            TargetApplyWorldDiff(conn, JsonUtility.ToJson(d));
        }
        public void SendWorldDiffToAll()
        {
            // Skips entries without an owner; the host's own connection is filtered out inside
            // SendWorldDiffTo.
            foreach (var p in NetPlayer.All) if (p != null && p.Owner != null) SendWorldDiffTo(p.Owner);
        }
        public void ServerBroadcastPickupTaken(string id) { ObserversPickupTaken(id); }
        [ObserversRpc]
        void ObserversPickupTaken(string id)
        {
            // The host already holds the server's state, so only remote clients apply it.
            if (IsServerInitialized)return;
            var wg=WorldGenerator.Instance;if(wg==null)return;
            wg.DestroyPickup(id);
            // Also records the id as taken, in the same form that a later diff would restore.
            wg.MarkPickupTaken(id);
        }
        public void ServerBroadcastPickupCount(string id,int count){ObserversPickupCount(id,count);}
        [ObserversRpc]
        void ObserversPickupCount(string id,int count)
        {
            if(IsServerInitialized)return;
            var p=WorldGenerator.Instance!=null?WorldGenerator.Instance.FindPickup(id):null;
            // A pickup the client cannot find is ignored.
            if(p!=null)p.SetCount(count);
        }
        public void ServerBroadcastDebris(string id, int usesLeft) { ObserversDebris(id, usesLeft); }
        [ObserversRpc]
        void ObserversDebris(string id, int usesLeft)
        {
            if (IsServerInitialized) return;
            var pile = WorldGenerator.Instance != null ? WorldGenerator.Instance.FindDebris(id) : null;
            if (pile != null) pile.SetUsesFromSave(usesLeft);
        }
        public void ServerBroadcastWorldDoor(int id, bool open) { ObserversWorldDoor(id, open); }
        [ObserversRpc]
        void ObserversWorldDoor(int id, bool open)
        {
            if (IsServerInitialized) return;
            WorldGenerator.Instance?.ApplyWorldDoor(id, open);
        }
        public void ServerBroadcastExplosion(Vector3 center) { ObserversExplosion(center); }
        [ObserversRpc]
        void ObserversExplosion(Vector3 center)
        {
            if (IsServerInitialized) return;
            VisualFactory.ExplosionFx(center);
        }
        public void ServerBroadcastMolotov(Vector3 center) { ObserversMolotov(center); }
        [ObserversRpc]
        void ObserversMolotov(Vector3 center)
        {
            if (IsServerInitialized) return;
            VisualFactory.MolotovFx(center);
        }
    }
}
