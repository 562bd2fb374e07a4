// Stand-in for FishNet (FishNet.dll): ClientManager — the local client's connection (in process or dialled on Tugboat's port), its state
// events, client broadcasts and, in another process, the objects the server spawns.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        readonly NetworkManager _nm;
        readonly Dictionary<ushort, List<Action<Reader, Channel>>> _handlers = new Dictionary<ushort, List<Action<Reader, Channel>>>();
        bool _starting;
        Link _link;
        float _redialAt;
        readonly Dictionary<int, NetworkConnection> _others = new Dictionary<int, NetworkConnection>();

        internal ClientManager(NetworkManager networkManager) { _nm = networkManager; }

        public bool Started { get; private set; }
        /// <summary>This client's connection; on a host it is the same object the server lists in Clients.</summary>
        public NetworkConnection Connection { get; private set; }

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        /// <summary>The server let this client in.</summary>
        public event Action OnAuthenticated;

        /// <summary>Dials the server. With the server in this process the link is up at once and the handshake
        /// runs over the local packet queue.</summary>
        public bool StartConnection()
        {
            if (Started || _starting) return false;
            _nm.EnsureInitialized();
            _starting = true;
            Connection = null;
            Raise(LocalConnectionState.Starting);
            // Across processes Tugboat's socket dials here; until the server answers, the client stays Starting.
            if (!_nm.ServerManager.Started) { Dial(); return true; }
            Connection = _nm.ServerManager.AddConnection(true);
            _starting = false;
            Started = true;
            Raise(LocalConnectionState.Started);
            return true;
        }

        public bool StopConnection()
        {
            if (!Started && !_starting) return false;
            Raise(LocalConnectionState.Stopping);
            StopObjects();
            Started = false; _starting = false;
            var conn = Connection;
            if (conn != null) { conn.IsAuthenticated = false; if (conn.Link == null && conn.IsLocalClient) _nm.ServerManager.RemoveConnection(conn); }
            CloseLink();
            Raise(LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Stops without raising state events (the hub is being destroyed).</summary>
        internal void Shutdown()
        {
            if (!Started && !_starting) return;
            StopObjects();
            Started = false; _starting = false;
            CloseLink();
        }

        // Objects made from the server's spawn messages go with the connection.
        void StopObjects()
        {
            foreach (var nob in _nm.SpawnedInOrder.Reverse())
            {
                if (nob == null) continue;
                nob.StopClientSide();
                if (!nob.IsServerInitialized) { _nm.Spawned.Remove(nob.ObjectId); UnityEngine.Object.Destroy(nob.gameObject); }
            }
        }

        void CloseLink()
        {
            _link?.Close(true);
            if (_link != null && _link.Alive) _nm.Closing.Add(_link);
            _link = null;
            _others.Clear();
        }

        void Dial()
        {
            var tugboat = _nm.GetComponent<Tugboat>();
            if (tugboat != null) _link = Link.Dial(tugboat.GetClientAddress(), tugboat.GetPort());
        }

        /// <summary>Runs the dial (again every half second while nothing answers) and hands on what arrived.</summary>
        internal void Poll()
        {
            if (_starting && _link == null && !_nm.ServerManager.Started && Time.realtimeSinceStartup >= _redialAt) Dial();
            if (_link == null) return;
            var packets = new List<byte[]>();
            _link.Poll(packets);
            foreach (var data in packets)
            {
                if (_link == null) break;
                try
                {
                    if (Started) Receive(Connection, data, Channel.Reliable);
                    else if (data[0] == (byte)PacketId.Welcome)
                    {
                        // The server took the socket and named this client: the connection is up.
                        var reader = new Reader(data, _nm) { Position = 1 };
                        Connection = new NetworkConnection(_nm, reader.ReadInt32(), true) { Link = _link };
                        _starting = false;
                        Started = true;
                        Raise(LocalConnectionState.Started);
                    }
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (_link == null || _link.Alive) return;
            if (Started) StopConnection();
            else { _link = null; _redialAt = Time.realtimeSinceStartup + 0.5f; }
        }

        /// <summary>The client's view of a connection by its id (its own, or another client's as an owner).</summary>
        internal NetworkConnection ConnectionFor(int clientId)
        {
            if (Connection != null && Connection.ClientId == clientId) return Connection;
            if (!_others.TryGetValue(clientId, out var conn)) _others[clientId] = conn = new NetworkConnection(_nm, clientId, false);
            return conn;
        }

        void SpawnFromServer(Reader reader)
        {
            int id = reader.ReadInt32();
            string path = reader.ReadStringAllocated();
            int owner = reader.ReadInt32();
            var pos = (Vector3)Boxed.Read(reader, typeof(Vector3));
            var rot = (Quaternion)Boxed.Read(reader, typeof(Quaternion));
            var prefab = Resources.Load<GameObject>(path);
            if (prefab == null) { Debug.LogError($"[FishNet] Cannot spawn object {id}: no prefab at Resources/{path}."); return; }
            var nob = UnityEngine.Object.Instantiate(prefab, pos, rot).GetComponent<NetworkObject>();
            nob.Prepare(_nm, id, owner < 0 ? null : ConnectionFor(owner));
            foreach (var b in nob.Behaviours) foreach (var sync in b.Syncs) sync.Read(reader, false);
            _nm.Spawned[id] = nob;
            nob.StartClientSide();
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            ushort key = BroadcastKeys.Of<T>();
            if (!_handlers.TryGetValue(key, out var list)) _handlers[key] = list = new List<Action<Reader, Channel>>();
            list.Add((r, ch) => handler(r.Read<T>(), ch));
        }

        /// <summary>Sends message to the server (written with the registered writer, read back by its reader).</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || Connection == null) return;
            _nm.SendToServer(Connection, BroadcastKeys.Pack(message), channel);
        }

        void Raise(LocalConnectionState state) => OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state, 0));

        internal void Receive(NetworkConnection conn, byte[] data, Channel channel)
        {
            if (!Started || conn != Connection) return;
            var reader = new Reader(data, _nm);
            switch ((PacketId)reader.ReadByte())
            {
                case PacketId.Broadcast:
                    if (!_handlers.TryGetValue(reader.ReadUInt16(), out var list)) return;
                    int start = reader.Position;
                    foreach (var handler in list.ToList()) { reader.Position = start; handler(reader, channel); }
                    break;
                case PacketId.Authenticated:
                    Connection.IsAuthenticated = true;
                    OnAuthenticated?.Invoke();
                    // One scene: it is loaded already, so the client reports its start scenes at once.
                    _nm.SceneManager.InvokeClientLoadedStartScenes(Connection, false);
                    _nm.SendToServer(Connection, new[] { (byte)PacketId.ScenesLoaded }, Channel.Reliable);
                    break;
                case PacketId.Disconnect:
                    StopConnection();
                    break;
                case PacketId.Spawn:
                    SpawnFromServer(reader);
                    break;
                case PacketId.Despawn:
                    if (!_nm.Spawned.TryGetValue(reader.ReadInt32(), out var gone) || gone == null) return;
                    gone.IsDeinitializing = true;
                    gone.StopClientSide();
                    _nm.Spawned.Remove(gone.ObjectId);
                    UnityEngine.Object.Destroy(gone.gameObject);
                    break;
                case PacketId.SyncVar:
                    if (!_nm.Spawned.TryGetValue(reader.ReadInt32(), out var synced) || synced == null) return;
                    byte b = reader.ReadByte(), index = reader.ReadByte();
                    if (b < synced.Behaviours.Length && index < synced.Behaviours[b].Syncs.Count) synced.Behaviours[b].Syncs[index].Read(reader, true);
                    break;
                case PacketId.Rpc:
                    NetworkBehaviour.ReceiveRpc(_nm, Connection, reader, false);
                    break;
                case PacketId.Transform:
                    if (_nm.Spawned.TryGetValue(reader.ReadInt32(), out var moved) && moved != null)
                        moved.GetComponent<NetworkTransform>()?.Receive(reader, false);
                    break;
            }
        }
    }
}
