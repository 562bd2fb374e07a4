/*
 * Mirrors server-side simulation objects onto networked shell objects: each Pale zombie and each
 * NPC gets one spawned shell whose synced values carry its look and state to clients. Two
 * dictionaries tie each simulation object to its shell and make repeat spawn calls add nothing.
 * Spawn handlers create and register shells, destroy handlers unregister and despawn them, and
 * RefreshNpc pushes NPC state afterwards. Shells are created only once the server has started, and
 * SpawnAllExisting backfills objects that existed before then.
 */
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>Server → net-shell sync. Spawns one ZG_NetPale per local gameplay PaleZombie and one
    /// ZG_NetNPC per NPCBase; pushes authoritative state into SyncVars; cleans up on despawn.
    /// Only runs on a server (dedicated or listen-host).</summary>
    public static class NetAISync
    {
        /// <summary>
        /// Keyed by simulation object; an entry exists only after a successful spawn, and the
        /// destroy handlers remove it before despawning.
        /// </summary>
        static readonly Dictionary<PaleZombie, NetPale> PaleMap = new Dictionary<PaleZombie, NetPale>();
        static readonly Dictionary<NPCBase, NetNPC> NpcMap = new Dictionary<NPCBase, NetNPC>();

        /// <summary>
        /// Loaded from Resources on first need and cached; if the load fails it stays null and is
        /// tried again on the next spawn.
        /// </summary>
        static UnityEngine.GameObject _palePrefab;
        static UnityEngine.GameObject _npcPrefab;

        static bool ServerReady => Net.ServerRole && NetBoot.Manager != null && NetBoot.Manager.ServerManager.Started;

        /// <summary>
        /// Drops the mappings only; shells already spawned are not despawned here.
        /// </summary>
        public static void Clear()
        {
            PaleMap.Clear();
            NpcMap.Clear();
        }

        // ------------------------------------------------------------- Pale lifecycle ----

        public static void OnPaleSpawned(PaleZombie z)
        {
            if (!ServerReady || z == null) return;
            if (PaleMap.ContainsKey(z)) return; // already mirrored

            if (_palePrefab == null) _palePrefab = UnityEngine.Resources.Load<UnityEngine.GameObject>("Net/ZG_NetPale");
            if (_palePrefab == null)
            {
                Debug.LogError("[NetAISync] ZG_NetPale prefab missing — run MELDENEX/Generate Net Prefabs.");
                return;
            }

            var go = UnityEngine.Object.Instantiate(_palePrefab, z.transform.position, z.transform.rotation);
            var net = go.GetComponent<NetPale>();
            // Values are assigned before ServerManager.Spawn so they are already in place when the
            // shell is spawned.
            net.Variant.Value = PaleZombie.PackNetByte(z.Variant, z.Sex);
            net.AnimState.Value = (byte)z.VisState;
            net.ServerPale = z;
            NetBoot.Manager.ServerManager.Spawn(go);
            PaleMap[z] = net;
        }

        /// <summary>Server only — call before this PaleZombie is removed.</summary>
        public static void OnPaleDestroyed(PaleZombie z)
        {
            if (z == null) return;
            if (!PaleMap.TryGetValue(z, out var net)) return;
            // The entry is removed even when the shell is null or no longer spawned, so the map
            // keeps no key for a removed zombie.
            PaleMap.Remove(z);
            if (net != null && net.IsSpawned) net.Despawn();
        }

        // ------------------------------------------------------------- NPC lifecycle ----

        public static void OnNpcSpawned(NPCBase npc)
        {
            if (!ServerReady || npc == null) return;
            if (NpcMap.ContainsKey(npc)) return;

            if (_npcPrefab == null) _npcPrefab = UnityEngine.Resources.Load<UnityEngine.GameObject>("Net/ZG_NetNPC");
            if (_npcPrefab == null)
            {
                Debug.LogError("[NetAISync] ZG_NetNPC prefab missing — run MELDENEX/Generate Net Prefabs.");
                return;
            }

            var go = UnityEngine.Object.Instantiate(_npcPrefab, npc.transform.position, npc.transform.rotation);
            var net = go.GetComponent<NetNPC>();
            net.NpcId.Value = npc.NpcId;
            net.ServerNpc = npc;
            NetBoot.Manager.ServerManager.Spawn(go);
            NpcMap[npc] = net;
            // Must come after the map insertion, since RefreshNpc looks the shell up in NpcMap and
            // returns early without it.
            RefreshNpc(npc); // initial mood / owner sync
        }

        public static void OnNpcDestroyed(NPCBase npc)
        {
            if (npc == null) return;
            if (!NpcMap.TryGetValue(npc, out var net)) return;
            NpcMap.Remove(npc);
            if (net != null && net.IsSpawned) net.Despawn();
        }

        public static void RefreshNpc(NPCBase npc)
        {
            if (npc == null) return;
            // Does nothing for an unmapped NPC, a shell not yet spawned or a server that is not
            // running.
            if (!NpcMap.TryGetValue(npc, out var net) || net == null) return;
            if (!net.IsSpawned) return;
            if (!ServerReady) return;
            net.Dead.Value = npc.IsDead;
            // Mood: 0 neutral, 1 recruited companion, 2 hostile to player.
            byte mood = 0;
            string ownerId = "";
            if (npc is SurvivorNPC s && s.Recruited)
            {
                mood = 1;
                // A live owner's player id takes priority, otherwise the pending id is used;
                // either null becomes an empty string.
                ownerId = s.OwnerNet != null ? (s.OwnerNet.PlayerId ?? "") : (s.PendingOwnerId ?? "");
            }
            else if (FactionManager.IsHostileToPlayer(npc.NpcFaction))
            {
                mood = 2;
            }
            net.Mood.Value = mood;
            // NPCs that are not recruited get an empty owner, clearing any previous owner on the
            // shell.
            net.CompanionOwner.Value = ownerId;
        }

        // ------------------------------------------------------------- Boot sweep ----

        /// <summary>Server boot: backfill shells for every Pale and NPC that already exists.</summary>
        public static void SpawnAllExisting()
        {
            // Counts are taken first so the log reports only the shells this sweep added.
            int pBefore = PaleMap.Count, nBefore = NpcMap.Count;
            // Dead Pale are skipped, while NPCs are mirrored dead or alive, with RefreshNpc
            // carrying the dead flag; objects already mapped are skipped by the spawn handlers.
            foreach (var z in PaleZombie.All) if (z != null && !z.IsDead) OnPaleSpawned(z);
            foreach (var n in NPCBase.All) if (n != null) OnNpcSpawned(n);
            UnityEngine.Debug.Log($"[NetAISync] Boot sweep: +{PaleMap.Count - pBefore} Pale shells ({PaleZombie.All.Count} sims), "
                                + $"+{NpcMap.Count - nBefore} NPC shells ({NPCBase.All.Count} sims) (serverReady={ServerReady}).");
        }
    }
}
