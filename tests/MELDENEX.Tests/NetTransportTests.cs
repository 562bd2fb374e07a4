/*
 * Drives two hub prefabs by hand in one process. The static constructor registers the generated
 * serializers once, before any hub is made. Join sets the claimed protocol, builds a server hub
 * and a client hub on one port, starts both and calls Run until the client has loaded its start
 * scenes or was refused. It then hands both managers to the test body and destroys the hubs in
 * finally. Each test dials its own port, and all of them read ProtocolAuthenticator's static
 * results after Join.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using FishNet.Managing;
using FishNet.Transporting.Tugboat;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MELDENEX.Tests
{
    // Two hubs of the game's prefab in this process, a server and a client that dials it on 127.0.0.1 through
    // Tugboat's port: the handshake, a spawn with its SyncVars and an RPC cross the socket as between two processes.
    // The hub tests share the authenticator's counters and find their objects by type: they run alone.
    [CollectionDefinition("Net hub", DisableParallelization = true)]
    public class NetHubCollection { }

    [Collection("Net hub")]
    public class NetTransportTests
    {
        /// <summary>
        /// Calls the non-public InitializeOnce of both generated serializer types by reflection,
        /// once per test class, before the first hub is instantiated.
        /// </summary>
        static NetTransportTests()
        {
            foreach (string n in new[] { "GeneratedWriters___Internal", "GeneratedReaders___Internal" })
                typeof(ProtocolHello).Assembly.GetType("FishNet.Serializing.Generated." + n)
                    .GetMethod("InitializeOnce", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }

        static NetworkManager Hub(ushort port)
        {
            GameObject hub = Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetworkHub"));
            hub.GetComponent<Tugboat>().SetPort(port);
            hub.GetComponent<Tugboat>().SetClientAddress("127.0.0.1");
            return hub.GetComponent<NetworkManager>();
        }

        // Frames of both hubs until done holds (at most 10 s).
        static void Run(Func<bool> done, NetworkManager server, NetworkManager client)
        {
            // Checks done before each pass and sleeps 2 ms between passes. At the time limit it
            // returns without failing, so the assertions that follow report a stalled exchange.
            for (var until = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < until; Thread.Sleep(2))
                foreach (var nm in new[] { server, client })
                {
                    // Update then LateUpdate are sent by hand to each hub, server first, so one
                    // pass moves both sides a frame.
                    nm.gameObject.SendMessage("Update", null, SendMessageOptions.DontRequireReceiver);
                    nm.gameObject.SendMessage("LateUpdate", null, SendMessageOptions.DontRequireReceiver);
                }
        }

        /// <summary>
        /// Clears the override right after Run, before the test body, so the assertions in then see
        /// it already cleared.
        /// </summary>
        static void Join(ushort port, int claimedProtocol, Action<NetworkManager, NetworkManager> then)
        {
            // The override is set before the hubs exist, so the client's hello carries the claimed
            // protocol; 0 keeps the build's own.
            typeof(Net).GetProperty(nameof(Net.ProtocolOverride)).SetValue(null, claimedProtocol);
            ProtocolAuthenticator.ClearSession();
            NetworkManager server = Hub(port), client = Hub(port);
            try
            {
                // Done when the server hears the client has its scenes (it then sees the spawned objects), or the client is out.
                bool loaded = false;
                // The |= keeps the flag once it is set, and asServer limits it to the server-side
                // raising of the event.
                server.SceneManager.OnClientLoadedStartScenes += (conn, asServer) => loaded |= asServer;
                server.ServerManager.StartConnection();
                client.ClientManager.StartConnection();
                // && binds tighter than ||. The loop ends on a loaded client, or on a failed
                // handshake once the client has stopped. A refused client never loads, so without
                // the second clause Run would wait the full 10 s.
                Run(() => loaded || ProtocolAuthenticator.LastResult?.passed == false && !client.ClientManager.Started, server, client);
                Net.ClearProtocolOverride();
                // The body runs inside try, so both hubs are destroyed even when one of its
                // assertions throws.
                then(server, client);
            }
            finally
            {
                Object.DestroyImmediate(client.gameObject);
                Object.DestroyImmediate(server.gameObject);
            }
        }

        [Fact]
        public void ClientOfAnotherHubIsLetInAndGetsSpawnsAndSyncVarChanges()
        {
            // Each test uses a distinct port: 7871, 7872, 7873.
            Join(7871, 0, (server, client) =>
            {
                Assert.Equal("online world p1 v0.1.1", ProtocolAuthenticator.LastResultText);
                var conn = Assert.Single(server.ServerManager.Clients.Values);
                // The server's only connection is not a local client, so the spawn below has to
                // cross the socket.
                Assert.False(conn.IsLocalClient);
                Assert.Equal(conn.ClientId, client.ClientManager.Connection.ClientId);

                // A loot drop as NetPickup.ServerSpawn makes one: its values travel with the spawn, a change after it.
                var go = Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetPickup"), new Vector3(3f, 0f, 4f), Quaternion.identity);
                var pickup = go.GetComponent<NetPickup>();
                // Values set before Spawn go out with the spawn; the client copy shows x3 as soon
                // as it exists.
                pickup.ItemId.Value = "wood_plank";
                pickup.Count.Value = 3;
                server.ServerManager.Spawn(go);
                NetPickup copy = null;
                // Both objects live in one scene, so the client's copy is told apart by its
                // NetworkManager.
                Run(() => (copy = Object.FindObjectsByType<NetPickup>(FindObjectsSortMode.None).FirstOrDefault(p => p.NetworkManager == client)) != null, server, client);
                Assert.Equal(new Vector3(3f, 0f, 4f), copy.transform.position);
                Assert.Equal("Take Salvaged Plank x3", copy.GetPrompt(null));

                string change = null;
                // The handler is attached only after the copy exists, so it records just the later
                // change: 3 to 5, raised on the client side.
                copy.Count.OnChange += (prev, next, asServer) => change = $"{prev}->{next} asServer={asServer}";
                pickup.Count.Value = 5;
                Run(() => change != null, server, client);
                Assert.Equal("3->5 asServer=False", change);
                Assert.Equal("Take Salvaged Plank x5", copy.GetPrompt(null));

                // Both objects are destroyed by hand afterwards, because despawning alone does not
                // remove them from the scene.
                server.ServerManager.Despawn(pickup.NetworkObject);
                Run(() => !copy.IsSpawned, server, client);
                Assert.False(copy.IsSpawned);
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(copy.gameObject);
            });
        }

        [Fact]
        public void GridSnapshotReachesTheClientAsTargetRpcs()
        {
            Join(7872, 0, (server, client) =>
            {
                // The GridSystem sits outside both hubs. One stone block placed with no player
                // gives the snapshot something to carry.
                var grid = new GameObject("GridSystem").AddComponent<GridSystem>();
                // A cell no other test builds on: their effects keep colliders until a frame (none here) removes them.
                Assert.True(grid.ServerTryPlace(70, 0, 30, CellClass.Block, CellMaterial.Stone, 0, null, null, out string reason), reason);
                var conn = server.ServerManager.Clients.Values.Single();
                server.ServerManager.Spawn(Object.Instantiate(Resources.Load<GameObject>("Net/ZG_NetGrid")));
                NetGrid serverGrid = null, clientGrid = null;
                Run(() => (clientGrid = Object.FindObjectsByType<NetGrid>(FindObjectsSortMode.None).FirstOrDefault(g => g.NetworkManager == client)) != null, server, client);
                serverGrid = Object.FindObjectsByType<NetGrid>(FindObjectsSortMode.None).First(g => g.NetworkManager == server);

                // The snapshot goes as target RPCs to the one connection. Nothing has arrived
                // right after the call, because no frame has run yet.
                serverGrid.ServerSendSnapshotTo(conn);
                Assert.False(clientGrid.SnapshotComplete);
                Run(() => clientGrid.SnapshotComplete, server, client);
                Assert.True(clientGrid.SnapshotComplete);
                foreach (var o in new Component[] { grid, serverGrid, clientGrid }) Object.DestroyImmediate(o.gameObject);
            });
        }

        [Fact]
        public void AnotherProtocolIsRefusedWithItsReasonAndTheSocketDropped()
        {
            // Claims protocol 2 against the build's 1. Join's Run stops on the refusal clause, and
            // the body checks that the server kept no client.
            Join(7873, 2, (server, client) =>
            {
                Assert.Equal("The online world runs p1; this build is p2. Update to play online.", ProtocolAuthenticator.LastResultText);
                Assert.False(client.ClientManager.Started);
                Assert.Empty(server.ServerManager.Clients);
            });
        }
    }
}
