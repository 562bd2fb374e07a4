/*
 * Uses the FishNet NetworkManager on the same GameObject to spawn server-side state. When the
 * server reaches Started, it clears the structure and AI mirrors. It then spawns the world and
 * grid singletons if they are absent, and sweeps already existing structures and AI into network
 * shells. Each client that finishes loading its start scenes gets its own avatar, offset along X,
 * followed by a world diff and a grid snapshot. When a remote connection stops, a save runs one
 * frame later if the server is headless and no remote clients remain.
 */
using System.Collections;
using UnityEngine;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine.SceneManagement;

namespace MELDENEX
{
    /// <summary>
    /// Spawns the server-authoritative avatar for each client once its start
    /// scenes are loaded, and the world singletons when the server starts.
    /// On a headless server the game is saved when the last player leaves.
    /// </summary>
    public class NetPlayerSpawner : MonoBehaviour
    {
        private NetworkManager _nm;
        private GameObject _playerPrefab;
        /// <summary>
        /// Count of avatars spawned since this component woke. It is never decremented, so the
        /// third player spawns at PlayerSpawn + (3.2, 0, 0) even if earlier players left.
        /// </summary>
        private int _spawned;

        private void Awake()
        {
            _nm = GetComponent<NetworkManager>();
            _playerPrefab = Resources.Load<GameObject>("Net/ZG_NetPlayer");
            if (_playerPrefab == null)
            {
                Debug.LogError("[NetPlayerSpawner] ZG_NetPlayer prefab missing — run MELDENEX/Generate Net Prefabs.");
                // Returning here leaves all three event handlers unsubscribed, so this component
                // then spawns nothing at all.
                return;
            }
            _nm.SceneManager.OnClientLoadedStartScenes += OnClientLoaded;
            _nm.ServerManager.OnServerConnectionState += OnServerState;
            _nm.ServerManager.OnRemoteConnectionState += OnRemoteState;
        }

        private void OnDestroy()
        {
            if (_nm == null) return;
            if (_nm.SceneManager != null) _nm.SceneManager.OnClientLoadedStartScenes -= OnClientLoaded;
            if (_nm.ServerManager != null)
            {
                _nm.ServerManager.OnServerConnectionState -= OnServerState;
                _nm.ServerManager.OnRemoteConnectionState -= OnRemoteState;
            }
        }

        private void OnServerState(ServerConnectionStateArgs args)
        {
            // Only the Started transition runs setup; every other server state change is ignored.
            if (args.ConnectionState != LocalConnectionState.Started) return;
            // Clearing first drops structure-to-shell mappings left from an earlier server session
            // before the sweeps below rebuild them.
            NetStructureSync.Clear();
            NetAISync.Clear();

            if (NetWorld.Instance == null)
            {
                GameObject worldPrefab = Resources.Load<GameObject>("Net/ZG_NetWorld");
                if (worldPrefab == null) Debug.LogError("[NetPlayerSpawner] ZG_NetWorld prefab missing — run MELDENEX/Generate Net Prefabs.");
                else _nm.ServerManager.Spawn(Instantiate(worldPrefab), null, default(Scene));
            }
            if (NetGrid.Instance == null)
            {
                GameObject gridPrefab = Resources.Load<GameObject>("Net/ZG_NetGrid");
                if (gridPrefab == null) Debug.LogError("[NetPlayerSpawner] ZG_NetGrid prefab missing — run MELDENEX/Generate Net Prefabs.");
                else _nm.ServerManager.Spawn(Instantiate(gridPrefab), null, default(Scene));
            }

            // The sweeps run after the singletons, so shells exist for everything placed before
            // the server started, not only for later placements.
            NetStructureSync.SpawnAllExisting();
            NetAISync.SpawnAllExisting();
        }

        private void OnClientLoaded(NetworkConnection conn, bool asServer)
        {
            // This event fires on both sides; only the server-side call spawns an avatar.
            if (!asServer) return;
            Vector3 pos = WorldGenerator.Instance != null ? WorldGenerator.Instance.PlayerSpawn : Vector3.zero;
            pos += new Vector3(1.6f * _spawned, 0f, 0f);
            _spawned++;

            GameObject go = Instantiate(_playerPrefab, pos, Quaternion.identity);
            // Passing conn makes that client the owner of its avatar.
            _nm.ServerManager.Spawn(go, conn, default(Scene));
            Debug.Log($"[NetPlayerSpawner] Spawned player for conn {conn.ClientId} at {pos}.");

            // Both sends go to this one connection only; each is skipped if its singleton does not
            // exist.
            NetWorld.Instance?.SendWorldDiffTo(conn);
            NetGrid.Instance?.ServerSendSnapshotTo(conn);
        }

        private void OnRemoteState(NetworkConnection conn, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState != RemoteConnectionState.Stopped) return;
            StartCoroutine(SaveIfEmptied());
        }

        private IEnumerator SaveIfEmptied()
        {
            // Waiting one frame before reading RemoteClientCount lets the stopped connection drop
            // out of that count first.
            yield return null;
            if (Net.RemoteClientCount == 0 && Net.Headless)
            {
                Debug.Log("[NetPlayerSpawner] Last player left — saving (world now pauses).");
                SaveManager.Save();
            }
        }
    }
}
