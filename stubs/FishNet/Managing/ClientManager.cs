// Stand-in for FishNet (FishNet.dll): ClientManager — the local client's connection, its state events and client broadcasts.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        readonly NetworkManager _nm;
        readonly Dictionary<ushort, List<Action<Reader, Channel>>> _handlers = new Dictionary<ushort, List<Action<Reader, Channel>>>();
        bool _starting;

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
            // Across processes the transport dials here; until something answers, the client stays Starting.
            if (!_nm.ServerManager.Started) return true;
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
            if (conn != null) { conn.IsAuthenticated = false; if (conn.IsLocalClient) _nm.ServerManager.RemoveConnection(conn); }
            Raise(LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Stops without raising state events (the hub is being destroyed).</summary>
        internal void Shutdown()
        {
            if (!Started && !_starting) return;
            StopObjects();
            Started = false; _starting = false;
        }

        void StopObjects()
        {
            foreach (var nob in _nm.SpawnedInOrder.Reverse()) nob.StopClientSide();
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
            }
        }
    }
}
