// Stand-in for FishNet (FishNet.dll): ServerManager — server start/stop, connected clients, spawning and server broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        readonly NetworkManager _nm;
        readonly Dictionary<ushort, List<(bool requireAuth, Action<NetworkConnection, Reader, Channel> handler)>> _handlers
            = new Dictionary<ushort, List<(bool, Action<NetworkConnection, Reader, Channel>)>>();
        int _nextClientId, _nextObjectId;

        internal ServerManager(NetworkManager networkManager) { _nm = networkManager; }

        public bool Started { get; private set; }
        /// <summary>Connected clients by ClientId; a departed client is removed at once.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        public bool StartConnection()
        {
            if (Started) return false;
            _nm.EnsureInitialized();
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Starting, 0));
            Started = true;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Started, 0));
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage) => StopConnection(sendDisconnectMessage, false);

        internal bool StopConnection(bool sendDisconnectMessage, bool quiet)
        {
            if (!Started) return false;
            if (!quiet) OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopping, 0));
            foreach (var conn in Clients.Values.ToList())
            {
                if (conn.IsLocalClient) { if (!quiet) _nm.ClientManager.StopConnection(); else _nm.ClientManager.Shutdown(); }
                if (quiet) { Clients.Remove(conn.ClientId); conn.IsActive = false; }
                else conn.Disconnect(!sendDisconnectMessage);
            }
            foreach (var nob in _nm.SpawnedInOrder.Reverse()) Despawn(nob);
            _nm.Spawned.Clear();
            Started = false;
            if (!quiet) OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        /// <summary>Caps the frame rate while this process runs a server.</summary>
        public void SetFrameRate(ushort frameRate) => Application.targetFrameRate = frameRate;

        /// <summary>Spawns go on the network: activates it, gives it an id and an owner, runs the start callbacks
        /// (OnStartNetwork, OnStartServer, then OnStartClient for a local client that observes).</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (go == null) return;
            if (!Started) { Debug.LogWarning($"[FishNet] Cannot spawn {go.name}: the server is not active."); return; }
            var nob = go.GetComponent<NetworkObject>();
            if (nob == null) nob = go.AddComponent<NetworkObject>();
            if (nob.IsSpawned) return;
            if (!go.activeSelf) go.SetActive(true);
            int id = _nextObjectId++;
            nob.Prepare(_nm, id, ownerConnection);
            _nm.Spawned[id] = nob;
            nob.StartServerSide();
            var local = _nm.ClientManager.Connection;
            if (local != null && local.IsLocalClient && Observes(local) && _nm.Spawned.ContainsKey(id)) nob.StartClientSide();
        }

        /// <summary>Runs the stop callbacks (client, server, network) and destroys the object.</summary>
        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned || nob.IsDeinitializing) return;
            nob.IsDeinitializing = true;
            nob.StopClientSide();
            nob.StopServerSide();
            _nm.Spawned.Remove(nob.ObjectId);
            UnityEngine.Object.Destroy(nob.gameObject);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            ushort key = BroadcastKeys.Of<T>();
            if (!_handlers.TryGetValue(key, out var list)) _handlers[key] = list = new List<(bool, Action<NetworkConnection, Reader, Channel>)>();
            list.Add((requireAuthentication, (c, r, ch) => handler(c, r.Read<T>(), ch)));
        }

        /// <summary>Sends message to one client (written with the registered writer, read back by its reader).</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !connection.IsActive) return;
            if (requireAuthenticated && !connection.IsAuthenticated) return;
            _nm.SendToClient(connection, BroadcastKeys.Pack(message), channel);
        }

        /// <summary>A client's link is up: it is listed in Clients; without an Authenticator it is let in at once.</summary>
        internal NetworkConnection AddConnection(bool isLocalClient)
        {
            var conn = new NetworkConnection(_nm, _nextClientId++, isLocalClient);
            Clients[conn.ClientId] = conn;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
            if (!_nm.HasAuthenticator) OnAuthenticationResult(conn, true);
            return conn;
        }

        /// <summary>A client is gone: unlisted, its state event raised, the objects it owned despawned.</summary>
        internal void RemoveConnection(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.IsActive = false;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
            foreach (var nob in _nm.SpawnedInOrder.Where(n => n.Owner == conn).Reverse()) Despawn(nob);
        }

        internal void OnAuthenticationResult(NetworkConnection conn, bool passed)
        {
            if (!conn.IsActive) return;
            if (!passed) { conn.Disconnect(false); return; }
            conn.IsAuthenticated = true;
            _nm.SendToClient(conn, new[] { (byte)PacketId.Authenticated }, Channel.Reliable);
        }

        /// <summary>True when conn sees the spawned objects (authenticated and its start scenes loaded).</summary>
        internal bool Observes(NetworkConnection conn) => conn.IsActive && conn.IsAuthenticated && conn.LoadedStartScenes;

        internal void Receive(NetworkConnection conn, byte[] data, Channel channel)
        {
            if (!Started || conn == null || !conn.IsActive) return;
            var reader = new Reader(data, _nm);
            switch ((PacketId)reader.ReadByte())
            {
                case PacketId.Broadcast:
                    if (!_handlers.TryGetValue(reader.ReadUInt16(), out var list)) return;
                    int start = reader.Position;
                    foreach (var (requireAuth, handler) in list.ToList())
                    {
                        if (requireAuth && !conn.IsAuthenticated) continue;
                        reader.Position = start;
                        handler(conn, reader, channel);
                    }
                    break;
                case PacketId.ScenesLoaded:
                    if (!conn.IsAuthenticated || conn.LoadedStartScenes) return;
                    conn.LoadedStartScenes = true;
                    // The newcomer observes what is already spawned, then the game hears it is in.
                    if (conn.IsLocalClient)
                        foreach (var nob in _nm.SpawnedInOrder) if (!nob.IsClientInitialized) nob.StartClientSide();
                    _nm.SceneManager.InvokeClientLoadedStartScenes(conn, true);
                    break;
            }
        }
    }
}
