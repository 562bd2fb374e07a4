using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MELDENEX
{
    /// <summary>
    /// Networked pickup: an enemy loot drop that any client can see and walk
    /// over to; one of them claims it for themselves.
    ///
    /// The server creates these on Pale death. Claims ride CmdTakeNetPickup;
    /// the server validates and claims.
    /// </summary>
    public class NetPickup : NetworkBehaviour, IInteractable
    {
        public readonly SyncVar<string> ItemId = new SyncVar<string>();
        /// short: clamped to 1..32767 on spawn.
        public readonly SyncVar<short> Count = new SyncVar<short>();

        private static GameObject _prefab;

        /// Server-side spawn. Without a running network server this falls back to
        /// a local ItemPickup.
        public static void ServerSpawn(Vector3 pos, string itemId, int count)
        {
            // Only the server role spawns; non-positive counts and unknown items are dropped.
            if (!Net.ServerRole || count <= 0 || ItemDatabase.Get(itemId) == null) return;
            var manager = NetBoot.Manager;
            // Without a started server the drop falls back to a plain local pickup so the item is
            // not lost.
            if (manager == null || !manager.ServerManager.Started)
            {
                ItemPickup.Spawn(pos, itemId, count, null);
                return;
            }
            if (_prefab == null)
                _prefab = Resources.Load<GameObject>("Net/ZG_NetPickup");
            if (_prefab == null)
            {
                Debug.LogError("[NetPickup] ZG_NetPickup prefab missing — run MELDENEX/Generate Net Prefabs.");
                return;
            }
            var go = Instantiate(_prefab, pos, Quaternion.identity);
            var np = go.GetComponent<NetPickup>();
            // Values are set before Spawn so clients receive them with the spawn.
            np.ItemId.Value = itemId;
            // Clamped to fit a short; counts above 32767 are cut to 32767.
            np.Count.Value = (short)Mathf.Clamp(count, 1, short.MaxValue);
            manager.ServerManager.Spawn(go);
        }

        public override void OnStartClient()
        {
            // If ItemId has not replicated yet, no visual is built for this pickup.
            var def = ItemDatabase.Get(ItemId.Value);
            if (def != null)
            {
                name = "NetPickup_" + def.Id;
                ItemPickup.BuildVisual(transform, def);
            }
        }

        // IInteractable — the prompt hides when GetPrompt returns null.
        public string GetPrompt(Player player)
        {
            string id = ItemId.Value;
            // Guard against the SyncVar's empty default before the item id has replicated,
            // and against despawning objects.
            if (string.IsNullOrEmpty(id) || !ItemDatabase.Has(id) || !IsSpawned || IsDeinitializing) return null;
            var def = ItemDatabase.Get(id);
            int n = Count.Value;
            return n > 1 ? $"Take {def.Name} x{n}" : $"Take {def.Name}";
        }

        public void Interact(Player player)
        {
            // The client only requests; if player.Net is null nothing happens.
            player.Net?.CmdTakeNetPickup(this); // server validates + claims
        }
    }
}
