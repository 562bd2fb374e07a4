/*
 * Saves a host-run game to one JSON file under Unity's persistent data path and loads it back. The
 * serializable record classes describe players, containers, structures, NPCs and debris; Save
 * gathers them from live singletons into a SaveData and writes it with JsonUtility. Player records
 * live in a session-wide dictionary keyed by player id, which is refreshed from connected
 * characters on save and seeded from the file on load, so records of offline players carry into
 * the next save. RequestLoad rebuilds the running world in place, while TryRead, PrepareBootLoad
 * and ApplyToWorld serve a boot-time load, with the host's record parked until
 * TryApplyPendingPlayer gets a player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Connection;
using UnityEngine;

namespace MELDENEX
{
    [Serializable]
    public class PlayerSave
    {
        /// <summary>
        /// Empty by default; CacheRecord overwrites it with its dictionary key, and
        /// SeedKnownRecords skips entries whose id is still empty.
        /// </summary>
        public string id = "";
        public Vector3 position;
        public float yaw;
        public float pitch;
        public float health;
        public float hunger;
        public float thirst;
        public float stamina;
        public List<ItemStack> items = new List<ItemStack>();
        public int magAmmo;
        public int equippedSlot;
        /// <summary>
        /// Index into the saved structure list, resolved through StructureAtSavedIndex on apply;
        /// capture writes -1 when no BuildingSystem exists.
        /// </summary>
        public int bedIndex = -1;

        /// <summary>
        /// Capture writes -1 when the player has no Net component.
        /// </summary>
        public int bodyIndex = -1;
    }

    [Serializable]
    public class ContainerSave
    {
        public string id;
        /// <summary>
        /// Save writes only containers whose Rolled flag is set.
        /// </summary>
        public bool rolled;
        public List<ItemStack> contents = new List<ItemStack>();
    }

    [Serializable]
    public class StructureSave
    {
        public string pieceId;
        public Vector3 position;
        public float yaw;
        public float hp;
        public List<ItemStack> contents = new List<ItemStack>();
    }

    [Serializable]
    public class NpcSave
    {
        public string id;
        /// <summary>
        /// Save sets this for known ids with no live NPC, and ApplyToWorld then destroys the scene
        /// NPC with that id.
        /// </summary>
        public bool dead;
        public bool hostileToPlayer;
        public bool recruited;
        public int mode;
        public Vector3 position;
        public float hp;

        public string ownerId = "";
    }

    [Serializable]
    public class DebrisSave
    {
        public string id;
        public int usesLeft;
    }

    [Serializable]
    public class SaveData
    {
        public int version = GameConfig.SaveVersion;
        public int seed;
        public int day;
        public float hour;

        // Used when a save carries no `players` list; new saves also carry the
        // host record inside `players` like every other player.
        public PlayerSave player = new PlayerSave();
        public List<PlayerSave> players = new List<PlayerSave>();

        public List<ContainerSave> containers = new List<ContainerSave>();
        public List<string> takenPickups = new List<string>();
        public List<StructureSave> structures = new List<StructureSave>();
        public List<NpcSave> npcs = new List<NpcSave>();
        public List<DebrisSave> debris = new List<DebrisSave>();

        public List<int> factionReps = new List<int>();
        public int respawnStructureIndex = -1;
        public string gridDiffB64 = "";

        public string gridOwnersB64 = "";

        public List<string> gridOwnerIds = new List<string>();
    }

    public static class SaveManager
    {
        /// <summary>
        /// Recomputed on every access, so setting FileNameOverride redirects HasSave, TryRead and
        /// Save at once.
        /// </summary>
        static string SavePath =>
            Path.Combine(Application.persistentDataPath, FileNameOverride ?? GameConfig.SaveFileName);

        public static bool HasSave => File.Exists(SavePath);

        public static void ClearKnownRecords() => KnownRecords.Clear();

        /// <summary>
        /// Stamps the key onto the record so record.id and the dictionary key always agree; a later
        /// call for the same id replaces the earlier record, and an empty id or null record is
        /// ignored.
        /// </summary>
        public static void CacheRecord(string playerId, PlayerSave record)
        {
            if (string.IsNullOrEmpty(playerId) || record == null) return;
            record.id = playerId;
            KnownRecords[playerId] = record;
        }

        public static bool TryGetKnownRecord(string playerId, out PlayerSave record)
        {
            record = null;
            // An empty id yields false with record left null.
            return !string.IsNullOrEmpty(playerId) && KnownRecords.TryGetValue(playerId, out record);
        }

        /// <summary>
        /// Replaces the whole dictionary; with duplicate ids in the file, the later entry wins.
        /// </summary>
        static void SeedKnownRecords(SaveData data)
        {
            KnownRecords.Clear();
            foreach (var p in data.players)
                if (p != null && !string.IsNullOrEmpty(p.id)) KnownRecords[p.id] = p;
            // A file with no players list falls back to its single player record, which is cached
            // under the local host's id (and has its id rewritten to match).
            if (data.players.Count == 0 && data.player != null)
                CacheRecord(Net.PlayerId, data.player);
        }

        // Host's record on load.
        static PlayerSave ResolveHostRecord(SaveData data) =>
            TryGetKnownRecord(Net.PlayerId, out var r) ? r :
            data.players.Count > 0 ? null :
            data.player;

        /// <summary>
        /// Returns null when there is no local player.
        /// </summary>
        public static PlayerSave BuildRecordFromLocalRig()
        {
            var player = Player.Local;
            if (player == null) return null;
            var record = new PlayerSave
            {
                id = Net.PlayerId,
                position = player.transform.position,
                yaw = player.Controller.Yaw,
                pitch = player.Controller.Pitch,
                items = player.Inventory.ToSave(),
                magAmmo = player.Combat.MagAmmo,
                equippedSlot = player.Combat.EquippedSlot,
                bedIndex = BuildingSystem.Instance != null
                    ? BuildingSystem.Instance.GetRespawnBedIndex() : -1,
                bodyIndex = player.Net != null ? player.Net.BodyCatalogIndex : -1,
            };
            // Health, hunger, thirst and stamina are filled by the stats component after the
            // initializer sets the rest.
            player.Stats.WriteSave(record);
            return record;
        }

        public static void ApplyRecordToLocal(PlayerSave p, Player player)
        {
            if (p == null || player == null) return;
            player.Teleport(p.position);
            player.Controller.Yaw = p.yaw;
            player.Controller.Pitch = p.pitch;
            player.Controller.ApplyLook();
            player.Stats.FromSave(p);
            player.Inventory.FromSave(p.items);
            player.Combat.ApplyLoadout(p.equippedSlot, p.magAmmo);
            // Bed links are only resolved where this process has the server role; clients get
            // position, look, stats, inventory and loadout only.
            if (Net.ServerRole && BuildingSystem.Instance != null)
            {
                var bed = BuildingSystem.Instance.StructureAtSavedIndex(p.bedIndex);
                if (bed != null)
                    BedBehaviour.RespawnBed = bed.GetComponent<BedBehaviour>();
                var character = player.Net != null ? player.Net.Character : null;
                // If the record's index finds no structure, the character falls back to the global
                // respawn bed's structure, else to null.
                if (character != null)
                    character.Bed = bed != null ? bed :
                        BedBehaviour.RespawnBed != null ? BedBehaviour.RespawnBed.GetComponent<BuiltStructure>() :
                        null;
            }
        }

        /// <summary>
        /// Overwrites any earlier pending record.
        /// </summary>
        public static void SetPendingPlayerApply(PlayerSave record) => _pendingPlayerApply = record;

        /// <summary>
        /// One-shot: with a null player the pending record is kept and false is returned; otherwise
        /// it is cleared before applying, so a second call returns false.
        /// </summary>
        public static bool TryApplyPendingPlayer(Player player)
        {
            var p = _pendingPlayerApply;
            if (p == null || player == null) return false;
            _pendingPlayerApply = null;
            ApplyRecordToLocal(p, player);
            return true;
        }

        // Host/listen save: the world snapshot plus every known player's record —
        // the live one of each connected player, and the stored records
        // of players currently offline.
        public static void Save()
        {
            // A client call, a missing world, or a dead local player writes nothing, so the
            // previous file stays.
            if (!Net.ServerRole) return;
            var world = WorldGenerator.Instance;
            if (world == null) return;
            if (Player.Local != null && Player.Local.IsDead) return;

            // Refreshes the cache from each live character; sessions without a character or id
            // keep whatever record was cached before.
            foreach (var np in NetPlayer.All)
            {
                if (np == null || np.Character == null || string.IsNullOrEmpty(np.PlayerId)) continue;
                var record = new PlayerSave { id = np.PlayerId };
                np.Character.WriteRecord(record);
                CacheRecord(np.PlayerId, record);
            }

            var data = new SaveData
            {
                seed = world.Seed,
                day = TimeManager.Instance.Day,
                hour = TimeManager.Instance.Hour,
                factionReps = FactionManager.ToSave(),
                takenPickups = new List<string>(world.TakenPickupIds),
            };

            // Includes offline players' cached records; the host's record is also copied into the
            // legacy single-player field.
            foreach (var p in KnownRecords.Values) data.players.Add(p);
            if (TryGetKnownRecord(Net.PlayerId, out var host))
                data.player = host;

            foreach (var c in world.Containers)
                if (c != null && c.Rolled) data.containers.Add(c.ToSave());

            // ReferenceEquals skips only true nulls: a destroyed Unity object still passes, then
            // compares equal to null under Unity's operator and is saved with 0 uses left.
            foreach (var d in world.Debris)
                if (!ReferenceEquals(d, null))
                    data.debris.Add(new DebrisSave { id = d.Id, usesLeft = d == null ? 0 : d.UsesLeft });

            data.structures = BuildingSystem.Instance.ToSave();
            data.respawnStructureIndex = BuildingSystem.Instance.GetRespawnBedIndex();
            GridSystem.Instance?.WriteSave(data, world.Seed);

            // Persist the living roster (from the live scene) and any known ids
            // that are currently gone — a dead creature reloads as not-present.
            foreach (var id in world.KnownNpcIds)
            {
                // A known id with no live NPC is written as dead rather than dropped, so
                // ApplyToWorld removes it after reload.
                var npc = NPCBase.FindById(id);
                if (npc != null)
                    data.npcs.Add(npc.ToSave());
                else
                    data.npcs.Add(new NpcSave { id = id, dead = true });
            }

            // Replaces the whole file in one write, pretty-printed.
            File.WriteAllText(SavePath, JsonUtility.ToJson(data, true));
            Debug.Log($"[SaveManager] Saved to {SavePath} ({data.players.Count} player record(s)).");
        }

        // In-game load: tear the current run down and boot the world snapshot
        // fresh, then put this player back where their record says. Other players
        // are disconnected so everyone rejoins cleanly against the new world.
        public static void RequestLoad()
        {
            // Aborts without side effects when not the server, when no file exists, or when it
            // fails to parse.
            if (!Net.ServerRole) return;
            if (!HasSave) return;
            var data = TryRead();
            if (data == null) return;
            var gb = GameBootstrap.Instance;
            if (gb == null) return;

            // All remote sessions are closed before the world is torn down; they are expected to
            // rejoin against the rebuilt world.
            NetPlayer.ServerCloseAllSessions();
            // Seeding must precede ResolveHostRecord and the per-session loop below, both of which
            // read the cache.
            SeedKnownRecords(data);

            gb.RebuildWorldForLoad(data);

            if (Player.Local != null)
            {
                // Null when a players list exists but holds no host entry; the host then starts at
                // the world spawn.
                var hostRecord = ResolveHostRecord(data);
                if (hostRecord != null) ApplyRecordToLocal(hostRecord, Player.Local);
                else Player.Local.Teleport(WorldGenerator.Instance.PlayerSpawn);
            }
            if (NetWorld.Instance != null)
            {
                NetWorld.Instance.Seed.Value = data.seed;
                // Bumping the epoch before the announcement and diff broadcast tags everything
                // sent afterwards as belonging to the reloaded world.
                NetWorld.Instance.Epoch.Value++;
                NetWorld.Instance.AnnounceWorldReloaded();
                NetWorld.Instance.SendWorldDiffToAll();
                NetGrid.Instance?.ServerSendSnapshotToAll();
            }

            // The host's own rig was handled above; give every other session
            // its record.
            foreach (var np in NetPlayer.All)
            {
                // Skips the host's own session, already handled above, and sessions without an
                // owner.
                if (np == null || np.Owner == null || np.Owner.IsLocalClient) continue;
                // rec stays null for players with no cached record; the spawn point is passed
                // alongside either way.
                TryGetKnownRecord(np.PlayerId, out var rec);
                np.ServerApplyRecord(rec, WorldGenerator.Instance.PlayerSpawn);
            }

            if (GameManager.Instance != null && GameManager.Instance.IsPaused)
                GameManager.Instance.SetPaused(false);
            UIManager.Instance?.CloseAll();
            HUDController.Instance?.PushMessage("Save loaded.");
        }

        // --- Read / apply halves ----------

        public static SaveData TryRead()
        {
            // Returns null when no file exists or parsing throws; the exception message is logged,
            // not rethrown.
            if (!HasSave) return null;
            try
            {
                return JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
            }
            catch (Exception e)
            {
                Debug.LogError($"[SaveManager] Failed to read save: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Seeds the cache and parks the host's record until a local player exists to receive it.
        /// </summary>
        public static void PrepareBootLoad(SaveData data)
        {
            SeedKnownRecords(data);
            SetPendingPlayerApply(ResolveHostRecord(data));
        }

        /// <summary>
        /// Applies everything except players and structures onto an already generated world,
        /// matching entries by id.
        /// </summary>
        public static void ApplyToWorld(SaveData data)
        {
            var world = WorldGenerator.Instance;

            FactionManager.FromSave(data.factionReps);
            TimeManager.Instance.SetTime(data.day, data.hour);

            foreach (var cs in data.containers)
            {
                var cont = world.FindContainer(cs.id);
                // Saved containers not present in the scene are skipped silently.
                if (cont != null) cont.FromSave(cs);
            }

            // Each listed pickup is destroyed, then the full id list is restored so a later save
            // writes it again.
            foreach (var id in data.takenPickups) world.DestroyPickup(id);
            world.RestoreTakenIds(data.takenPickups);

            foreach (var ds in data.debris)
            {
                var d = world.FindDebris(ds.id);
                if (d != null) d.SetUsesFromSave(ds.usesLeft);
            }

            foreach (var ns in data.npcs)
            {
                var npc = NPCBase.FindById(ns.id);
                // NPC records with no matching scene NPC are ignored.
                if (npc == null) continue;
                if (ns.dead)
                    UnityEngine.Object.Destroy(npc.gameObject);
                else
                    npc.ApplySave(ns);
            }
        }

        // Remembers each known player's last record for the session. On disk it
        // rides inside the world save.
        static readonly Dictionary<string, PlayerSave> KnownRecords =
            new Dictionary<string, PlayerSave>();

        // Record waiting to be applied to the local player.
        static PlayerSave _pendingPlayerApply;

        /// <summary>
        /// Null means the default name from GameConfig is used.
        /// </summary>
        public static string FileNameOverride;
    }
}
