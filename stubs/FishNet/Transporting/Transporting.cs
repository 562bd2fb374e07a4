// Stand-in for FishNet (FishNet.dll): channels, connection states and the state-event arguments.
namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }

    public enum RemoteConnectionState : byte { Stopped, Started }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState state, int transportIndex) { ConnectionState = state; TransportIndex = transportIndex; }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState state, int transportIndex) { ConnectionState = state; TransportIndex = transportIndex; }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState state, int connectionId, int transportIndex) { ConnectionState = state; ConnectionId = connectionId; TransportIndex = transportIndex; }
    }

    /// <summary>First byte of every packet the managers exchange.</summary>
    internal enum PacketId : byte { Broadcast = 1, Authenticated, ScenesLoaded, Disconnect, Welcome, Spawn, Despawn, SyncVar, Rpc, Transform }
}
