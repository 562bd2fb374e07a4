// Stand-in for FishNet (FishNet.dll): ServerManager — server start/stop, connected clients (remote ones on Tugboat's port), spawning and its
// replication (spawns, despawns, SyncVar changes) and server broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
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
        Link.Listener _listener;
        readonly HashSet<SyncBase> _dirty = new HashSet<SyncBase>();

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
            // Remote clients come in on Tugboat's port; without it the server still serves a host's own client.
            var tugboat = _nm.GetComponent<Tugboat>();
            if (tugboat != null)
            {
                try { _listener = new Link.Listener(tugboat.GetPort()); }
                catch (Exception e) { Debug.LogWarning($"[FishNet] Cannot listen on port {tugboat.GetPort()} ({e.Message}): only this process's own client can play."); }
            }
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
                if (quiet) { Clients.Remove(conn.ClientId); conn.IsActive = false; conn.Link?.Close(false); }
                else conn.Disconnect(!sendDisconnectMessage);
            }
            foreach (var nob in _nm.SpawnedInOrder.Reverse()) Despawn(nob);
            _nm.Spawned.Clear();
            _listener?.Stop();
            _listener = null;
            _dirty.Clear();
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
            // A null object returns silently here, while FishNet logs a warning before returning.
            if (go == null) return;
            if (!Started) { Debug.LogWarning($"[FishNet] Cannot spawn {go.name}: the server is not active."); return; }
            var nob = go.GetComponent<NetworkObject>();
            // A missing NetworkObject is added here and the spawn goes on, while FishNet logs a
            // warning and does not spawn the object.
            if (nob == null) nob = go.AddComponent<NetworkObject>();
            if (nob.IsSpawned) return;
            if (!go.activeSelf) go.SetActive(true);
            int id = _nextObjectId++;
            nob.Prepare(_nm, id, ownerConnection);
            _nm.Spawned[id] = nob;
            nob.StartServerSide();
            if (!_nm.Spawned.ContainsKey(id)) return;
            foreach (var conn in RemoteObservers()) SendSpawn(conn, nob);
            var local = _nm.ClientManager.Connection;
            if (local != null && local.IsLocalClient && Observes(local) && _nm.Spawned.ContainsKey(id)) nob.StartClientSide();
        }

        /// <summary>Runs the stop callbacks (client, server, network) and destroys the object.</summary>
        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned || nob.IsDeinitializing) return;
            nob.IsDeinitializing = true;
            SendDespawn(nob);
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
            // The message is dropped silently when the server is inactive or the target is
            // unauthenticated, while FishNet logs a warning in either case.
            if (!Started || connection == null || !connection.IsActive) return;
            if (requireAuthenticated && !connection.IsAuthenticated) return;
            _nm.SendToClient(connection, BroadcastKeys.Pack(message), channel);
        }

        /// <summary>A client's link is up: it is listed in Clients (a remote one first hears its id); without an
        /// Authenticator it is let in at once.</summary>
        internal NetworkConnection AddConnection(bool isLocalClient, Link link = null)
        {
            var conn = new NetworkConnection(_nm, _nextClientId++, isLocalClient) { Link = link };
            Clients[conn.ClientId] = conn;
            if (link != null)
            {
                var welcome = new Writer();
                welcome.WriteByte((byte)PacketId.Welcome);
                welcome.WriteInt32(conn.ClientId);
                link.Send(welcome.ToArray());
            }
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
            if (!_nm.HasAuthenticator) OnAuthenticationResult(conn, true);
            return conn;
        }

        /// <summary>A client is gone: unlisted, its state event raised, the objects it owned despawned.</summary>
        internal void RemoveConnection(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.IsActive = false;
            if (conn.Link != null) { conn.Link.Close(true); if (conn.Link.Alive) _nm.Closing.Add(conn.Link); }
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
            var reader = new Reader(data, _nm) { AsServer = true };
            switch ((PacketId)reader.ReadByte())
            {
                case PacketId.Broadcast:
                    if (!_handlers.TryGetValue(reader.ReadUInt16(), out var list)) return;
                    int start = reader.Position;
                    foreach (var (requireAuth, handler) in list.ToList())
                    {
                        // A broadcast that needs authentication is skipped for an unauthenticated
                        // sender, and the client stays connected. FishNet instead disconnects a
                        // client that sends such a broadcast before it is authenticated.
                        if (requireAuth && !conn.IsAuthenticated) continue;
                        reader.Position = start;
                        handler(conn, reader, channel);
                    }
                    break;
                case PacketId.ScenesLoaded:
                    if (!conn.IsAuthenticated || conn.LoadedStartScenes) return;
                    conn.LoadedStartScenes = true;
                    // The newcomer observes what is already spawned, then the game hears it is in.
                    foreach (var nob in _nm.SpawnedInOrder)
                        if (!conn.IsLocalClient) SendSpawn(conn, nob);
                        else if (!nob.IsClientInitialized) nob.StartClientSide();
                    _nm.SceneManager.InvokeClientLoadedStartScenes(conn, true);
                    break;
                case PacketId.Rpc:
                    NetworkBehaviour.ReceiveRpc(_nm, conn, reader, true);
                    break;
                case PacketId.Transform:
                    // Only the owner of a client-driven object moves it.
                    if (_nm.Spawned.TryGetValue(reader.ReadInt32(), out var moved) && moved != null && moved.Owner == conn)
                        moved.GetComponent<NetworkTransform>()?.Receive(reader, true);
                    break;
            }
        }

        /// <summary>Remote clients that see the spawned objects.</summary>
        internal IEnumerable<NetworkConnection> RemoteObservers() => Clients.Values.Where(c => !c.IsLocalClient && Observes(c)).ToList();

        void SendSpawn(NetworkConnection conn, NetworkObject nob)
        {
            if (string.IsNullOrEmpty(nob.PrefabPath)) { Debug.LogWarning($"[FishNet] {nob.name} has no prefab path: remote clients cannot make it."); return; }
            _nm.SendToClient(conn, nob.SpawnPacket(), Channel.Reliable);
        }

        internal void SendDespawn(NetworkObject nob)
        {
            var w = new Writer();
            w.WriteByte((byte)PacketId.Despawn);
            w.WriteInt32(nob.ObjectId);
            byte[] data = w.ToArray();
            foreach (var conn in RemoteObservers()) _nm.SendToClient(conn, data, Channel.Reliable);
        }

        internal void MarkDirty(SyncBase sync) { if (Clients.Count > 0) _dirty.Add(sync); }

        /// <summary>Sends each changed SyncVar whose send interval has passed to the remote clients.</summary>
        internal void SendDirty()
        {
            if (_dirty.Count == 0) return;
            float now = Time.unscaledTime;
            var observers = RemoteObservers().ToList();
            foreach (var sync in _dirty.ToList())
            {
                var b = sync.Behaviour;
                if (b == null || !b.IsServerInitialized) { _dirty.Remove(sync); continue; }
                if (now < sync.NextSend) continue;
                _dirty.Remove(sync);
                sync.NextSend = now + sync.Settings.SendRate;
                if (observers.Count == 0) continue;
                var w = new Writer();
                w.WriteByte((byte)PacketId.SyncVar);
                w.WriteInt32(b.NetworkObject.ObjectId);
                w.WriteByte(b.ComponentIndex);
                w.WriteByte(sync.Index);
                sync.Write(w);
                byte[] data = w.ToArray();
                foreach (var conn in observers) _nm.SendToClient(conn, data, Channel.Reliable);
            }
        }

        /// <summary>Takes in new remote clients and their packets; a closed socket drops its client.</summary>
        internal void Poll()
        {
            if (!Started) return;
            for (Link link; _listener != null && (link = _listener.Accept()) != null;) AddConnection(false, link);
            var packets = new List<byte[]>();
            foreach (var conn in Clients.Values.Where(c => c.Link != null).ToList())
            {
                packets.Clear();
                conn.Link.Poll(packets);
                foreach (var data in packets)
                {
                    if (!conn.IsActive) break;
                    try { Receive(conn, data, Channel.Reliable); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                if (!conn.Link.Alive) RemoveConnection(conn);
            }
        }
    }
}
