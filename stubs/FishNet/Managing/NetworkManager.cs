// Stand-in for FishNet (FishNet.dll): NetworkManager, the hub that owns the server and client sides, the spawned objects and the packet routing (in process or over Tugboat's sockets).
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Authenticating;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        [NonSerialized] ServerManager _server;
        [NonSerialized] ClientManager _client;
        [NonSerialized] SceneManager _scenes;
        [NonSerialized] Dictionary<int, NetworkObject> _spawned;
        [NonSerialized] Queue<(bool toServer, NetworkConnection conn, byte[] data, Channel channel)> _local;
        [NonSerialized] bool _initialized;

        public ServerManager ServerManager => _server ??= new ServerManager(this);
        public ClientManager ClientManager => _client ??= new ClientManager(this);
        public SceneManager SceneManager => _scenes ??= new SceneManager();

        /// <summary>Objects spawned in this process by id; on a host the server and its client share them.</summary>
        internal Dictionary<int, NetworkObject> Spawned => _spawned ??= new Dictionary<int, NetworkObject>();
        Queue<(bool, NetworkConnection, byte[], Channel)> Local => _local ??= new Queue<(bool, NetworkConnection, byte[], Channel)>();

        internal IEnumerable<NetworkObject> SpawnedInOrder => Spawned.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();

        /// <summary>Hands the Authenticator on this object its manager once, before either side starts.</summary>
        internal void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;
            var auth = GetComponent<Authenticator>();
            if (auth == null) return;
            auth.InitializeOnce(this);
            auth.OnAuthenticationResult += ServerManager.OnAuthenticationResult;
        }

        internal bool HasAuthenticator => GetComponent<Authenticator>() != null;

        // A host's own client talks to the server through this queue, drained each frame like a transport;
        // a client in another process through its connection's socket.
        internal void SendToServer(NetworkConnection conn, byte[] data, Channel channel)
        {
            if (conn?.Link != null) conn.Link.Send(data);
            else Local.Enqueue((true, conn, data, channel));
        }

        internal void SendToClient(NetworkConnection conn, byte[] data, Channel channel)
        {
            if (conn?.Link != null) conn.Link.Send(data);
            else Local.Enqueue((false, conn, data, channel));
        }

        /// <summary>Sockets of dropped clients that still send what was queued for them.</summary>
        [NonSerialized] internal List<Link> Closing = new List<Link>();

        void Update()
        {
            ServerManager.Poll();
            ClientManager.Poll();
            Closing.RemoveAll(link => { link.Poll(new List<byte[]>()); return !link.Alive; });
            while (Local.Count > 0)
            {
                var (toServer, conn, data, channel) = Local.Dequeue();
                try
                {
                    if (toServer) ServerManager.Receive(conn, data, channel);
                    else ClientManager.Receive(conn, data, channel);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Changed SyncVars go to the remote clients once the frame's scripts have run.
        void LateUpdate() => ServerManager.SendDirty();

        void OnDestroy()
        {
            // Tearing the hub down stops both sides without raising their state events.
            ClientManager.Shutdown();
            ServerManager.StopConnection(false, quiet: true);
            Local.Clear();
            foreach (var link in Closing) link.Close(false);
        }
    }
}
