/*
 * Mirrors each server-side BuiltStructure to clients through a networked shell object. On the
 * server, NetStructureSync instantiates one shell per structure and copies the piece index, hit
 * points, door and satchel state into SyncVars. It spawns the shell without an owner and keeps
 * those values current through its On* hooks, despawning the shell when the structure is removed.
 * On a pure client, the shell rebuilds the piece as a child Twin from the piece index. It then
 * attaches door, campfire, workbench or interactable components, and those interactions send
 * NetPlayer commands. The host builds no twin.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Networked SHELL for a BuiltStructure. Server-spawned; every client
    /// builds the Twin visual by instantiating the piece def from
    /// {PieceIndex} LOCALLY without colliders.
    /// Sync surface: Hp + DoorOpen + HasDoor + SatchelArmed, mirrored from the
    /// server's structure by NetStructureSync.
    /// </summary>
    public class NetStructure : NetworkBehaviour
    {
        /// <summary>
        /// Every shell started on this process, added in OnStartNetwork and removed in
        /// OnStopNetwork; the Contains check prevents a shell appearing twice.
        /// </summary>
        public static readonly List<NetStructure> All = new List<NetStructure>();

        /// <summary>
        /// Index into BuildPieceDatabase.All. Being a byte, it can only express the first 256
        /// entries.
        /// </summary>
        public readonly SyncVar<byte>  PieceIndex  = new SyncVar<byte>();
        public readonly SyncVar<float> Hp          = new SyncVar<float>();
        public readonly SyncVar<bool>  DoorOpen    = new SyncVar<bool>();
        public readonly SyncVar<bool>  HasDoor     = new SyncVar<bool>();
        public readonly SyncVar<bool>  SatchelArmed = new SyncVar<bool>();

        /// <summary>Client-built visual. Null on the host (vanilla piece is real).</summary>
        public GameObject Twin { get; private set; }
        /// <summary>Server: the vanilla instance this shell mirrors.</summary>
        public BuiltStructure ServerStructure { get; set; }

        /// <summary>Client twin-local container behind a networked crate placement.</summary>
        public Inventory TwinStorage { get; private set; }

        /// <summary>
        /// Resolves PieceIndex against the local database and gives null past its end. Client and
        /// server must therefore list pieces in the same order.
        /// </summary>
        public BuildPieceDef Def => PieceIndex.Value < BuildPieceDatabase.All.Count
            ? BuildPieceDatabase.All[PieceIndex.Value] : null;

        /// <summary>
        /// True only for a "doorway" piece with no door linked to it.
        /// </summary>
        public bool IsOpenDoorway => Def != null && Def.Id == "doorway" && !HasDoor.Value;

        public override void OnStartNetwork()
        {
            if (!All.Contains(this)) All.Add(this);
        }
        public override void OnStopNetwork() { All.Remove(this); }

        public override void OnStartClient()
        {
            if (IsServerInitialized) return;                          // host: vanilla piece is real
            BuildPieceDef def = Def;
            // A null Def means this client's database has no such index, so no twin or affordances
            // are built.
            if (def == null) { Debug.LogError($"[NetStructure] PieceIndex {PieceIndex.Value} out of range ({BuildPieceDatabase.All.Count} pieces) — build mismatch?"); return; }

            Twin = new GameObject($"Twin_{def.Id}");
            // worldPositionStays false makes the twin sit exactly at the shell's position and
            // rotation.
            Twin.transform.SetParent(transform, false);
            BuiltStructure.BuildVisual(Twin.transform, def, ghost: false);
            AttachTwinAffordances(def);
        }
        public override void OnStopClient()
        {
            // The host never built a twin, so there is no door handler to remove.
            if (IsServerInitialized) return;
            DoorOpen.OnChange -= OnDoorOpenChanged;
        }

        private void AttachTwinAffordances(BuildPieceDef def)
        {
            // Campfire and workbench behaviours go on the twin, while storage, bed and satchel
            // interactables go on the shell itself. Other specials add nothing.
            switch (def.Special)
            {
                case PieceSpecial.Door:
                    // Door frame sits at -size.x/2.
                    _twinDoor = Door.Create(Twin.transform,
                        new Vector3(-def.Size.x * 0.5f, def.Size.y * 0.5f, 0f),
                        Quaternion.identity, def.Size.x, def.Size.y, def.Tint);
                    _twinDoor.CommandShell = this;
                    // The state already synced at spawn is applied before subscribing, so a late
                    // joiner sees an already open door as open; later flips arrive through
                    // OnDoorOpenChanged.
                    if (DoorOpen.Value) _twinDoor.SetOpen(true, fromSync: true, quiet: true);
                    DoorOpen.OnChange += OnDoorOpenChanged;
                    break;
                case PieceSpecial.Campfire:  Twin.AddComponent<CampfireBehaviour>();  break;
                case PieceSpecial.Workbench: Twin.AddComponent<WorkbenchBehaviour>(); break;
                case PieceSpecial.Storage:   gameObject.AddComponent<TwinStorageInteractable>(); break;
                case PieceSpecial.Bed:       gameObject.AddComponent<TwinBedInteractable>();     break;
                case PieceSpecial.Satchel:   gameObject.AddComponent<TwinSatchelInteractable>(); break;
            }
        }

        private Door _twinDoor;

        private void OnDoorOpenChanged(bool prev, bool next, bool asServer)
        {
            // Only client-side callbacks move the twin door; on the host _twinDoor is never
            // assigned.
            if (!asServer) _twinDoor?.SetOpen(next, fromSync: true);
        }

        public Inventory EnsureTwinStorage()
        {
            // Created on the first call and reused afterwards; this container belongs to the local
            // twin and is not a SyncVar.
            if (TwinStorage == null) TwinStorage = new Inventory(16);
            return TwinStorage;
        }
    }

    // ---- Twin affordances: the prompt lives on the shell (the collider host);
    // interaction fires the matching Cmd* calls. ----------

    public class TwinStorageInteractable : MonoBehaviour, IInteractable
    {
        private NetStructure _shell;
        private void Awake() { _shell = GetComponent<NetStructure>(); }
        public string GetPrompt(Player player) => "Open storage crate";
        public void Interact(Player player) { player.Net?.CmdOpenCrate(_shell); }
    }

    public class TwinBedInteractable : MonoBehaviour, IInteractable
    {
        private NetStructure _shell;
        private void Awake() { _shell = GetComponent<NetStructure>(); }
        /// <summary>
        /// The bed counts as mine only when the local NetPlayer's claimed bed is this exact shell.
        /// </summary>
        private bool IsMine => Player.Local != null && Player.Local.Net != null
                               && Player.Local.Net.LocalClaimedBed == _shell;

        public string GetPrompt(Player player)
        {
            // A bed not claimed by the local player offers claiming first. Sleeping is offered
            // only on your own bed at night.
            if (!IsMine) return "Claim bed (set respawn)";
            if (TimeManager.Instance != null && TimeManager.Instance.IsNight) return "Sleep until dawn";
            return "Your bed";
        }
        public void Interact(Player player)
        {
            // Both branches only send a command; nothing changes locally until the server responds
            // through synced state.
            if (!IsMine) { player.Net?.CmdClaimBed(_shell); return; }
            player.Net?.CmdSleep(_shell);
        }
    }

    public class TwinSatchelInteractable : MonoBehaviour, IInteractable
    {
        private NetStructure _shell;
        private void Awake() { _shell = GetComponent<NetStructure>(); }
        /// <summary>
        /// An armed charge shows no prompt, and Interact re-checks the flag so this client does not
        /// send a second arm command.
        /// </summary>
        public string GetPrompt(Player player) => _shell.SatchelArmed.Value ? null : "Arm the satchel charge";
        public void Interact(Player player) { if (!_shell.SatchelArmed.Value) player.Net?.CmdArmSatchel(_shell); }
    }

    /// <summary>
    /// Server-side mirror: one NetStructure shell per BuiltStructure.
    /// Spawned without an owner so late joiners receive it with the spawn
    /// snapshot. No-op unless the server is running.
    /// </summary>
    public static class NetStructureSync
    {
        static UnityEngine.GameObject _prefab;

        /// <summary>
        /// Requires the server role, a NetBoot manager and a started ServerManager. Registration is
        /// the only hook gated on this; the others depend on an existing spawned shell.
        /// </summary>
        static bool ServerReady => Net.ServerRole && NetBoot.Manager != null && NetBoot.Manager.ServerManager.Started;

        /// <summary>
        /// Only empties the dictionary; shells already spawned are not despawned by this call.
        /// </summary>
        public static void Clear() => Map.Clear();

        public static void OnStructureRegistered(BuiltStructure s)
        {
            // Skips structures already in Map, so the boot sweep and a later registration never
            // create two shells for one structure.
            if (!ServerReady || s == null || Map.ContainsKey(s)) return;
            if (_prefab == null) _prefab = UnityEngine.Resources.Load<UnityEngine.GameObject>("Net/ZG_NetStructure");
            if (_prefab == null) { UnityEngine.Debug.LogError("[NetStructureSync] ZG_NetStructure prefab missing."); return; }
            // Matched by reference, so s.Def must be the very instance held in
            // BuildPieceDatabase.All.
            int idx = IndexOf(s.Def);
            if (idx < 0) { UnityEngine.Debug.LogError($"[NetStructureSync] Piece '{s.Def.Id}' not in BuildPieceDatabase?"); return; }

            UnityEngine.GameObject go = UnityEngine.Object.Instantiate(_prefab, s.transform.position, s.transform.rotation);
            NetStructure ns = go.GetComponent<NetStructure>();
            // Values are set before Spawn so the initial spawn snapshot already carries them to
            // every client.
            ns.PieceIndex.Value = (byte)idx;
            ns.Hp.Value = s.Hp;
            ns.HasDoor.Value = s.HasDoor;
            Door d = s.GetComponentInChildren<Door>();
            if (d != null) ns.DoorOpen.Value = d.IsOpen;
            ns.ServerStructure = s;
            NetBoot.Manager.ServerManager.Spawn(go);   // spawn snapshot → late joiners build twins
            Map[s] = ns;
        }

        public static void OnStructureRemoved(BuiltStructure s)
        {
            if (s == null || !Map.TryGetValue(s, out NetStructure ns)) return;
            // Removed from Map first, so any later hook for this structure finds nothing, even
            // when the shell is already gone.
            Map.Remove(s);
            if (ns != null && ns.IsSpawned) ns.Despawn();   // clients delete twin
        }

        public static void OnHpChanged(BuiltStructure s)
        {
            // Each update hook does nothing for a structure without a spawned shell, such as one
            // that registered before the server was ready.
            if (s != null && Map.TryGetValue(s, out NetStructure ns) && ns != null && ns.IsSpawned)
                ns.Hp.Value = s.Hp;
        }
        public static void OnDoorStateChanged(BuiltStructure s, bool open)
        {
            if (s != null && Map.TryGetValue(s, out NetStructure ns) && ns != null && ns.IsSpawned)
                ns.DoorOpen.Value = open;
        }
        public static void OnDoorwayLinkChanged(BuiltStructure doorway)
        {
            if (doorway != null && Map.TryGetValue(doorway, out NetStructure ns) && ns != null && ns.IsSpawned)
                ns.HasDoor.Value = doorway.HasDoor;
        }
        public static void OnSatchelArmed(BuiltStructure satchel)
        {
            // Only ever sets true; no hook in this class clears SatchelArmed.
            if (satchel != null && Map.TryGetValue(satchel, out NetStructure ns) && ns != null && ns.IsSpawned)
                ns.SatchelArmed.Value = true;
        }

        /// <summary>Shell mirroring the given structure, or null.</summary>
        public static NetStructure ShellOf(BuiltStructure s)
            => s != null && Map.TryGetValue(s, out NetStructure ns) ? ns : null;

        /// <summary>One shell per structure already standing when the
        /// server starts; without it only future placements get shells.</summary>
        public static void SpawnAllExisting()
        {
            if (BuildingSystem.Instance == null) { UnityEngine.Debug.Log("[NetStructureSync] Boot sweep skipped: no BuildingSystem."); return; }
            // Counting before and after shows how many shells this sweep actually added.
            // Structures already mapped, or a server that is not ready, add none.
            int before = Map.Count;
            foreach (BuiltStructure s in BuildingSystem.Instance.Placed)
                if (s != null) OnStructureRegistered(s);
            UnityEngine.Debug.Log($"[NetStructureSync] Boot sweep: +{Map.Count - before} shells for {BuildingSystem.Instance.Placed.Count} structures (serverReady={ServerReady}).");
        }

        static int IndexOf(BuildPieceDef def)
        {
            IReadOnlyList<BuildPieceDef> all = BuildPieceDatabase.All;
            // Linear scan by reference; the position found becomes the shell's PieceIndex.
            for (int i = 0; i < all.Count; i++) if (ReferenceEquals(all[i], def)) return i;
            return -1;
        }

        /// <summary>
        /// Keyed by server structure; this dictionary is the only record of which shell mirrors
        /// which structure, and is used by every hook and by ShellOf.
        /// </summary>
        static readonly Dictionary<BuiltStructure, NetStructure> Map = new Dictionary<BuiltStructure, NetStructure>();
    }
}
