// Stand-in for FishNet (FishNet.dll): NetworkConnection, the server's handle on one client (on a host, the local client's too).
using FishNet.Managing;
using FishNet.Transporting;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; }
        /// <summary>True for this process's own client: on a server, a host's own client; on a client, its own connection.</summary>
        public bool IsLocalClient { get; }
        public bool IsAuthenticated { get; internal set; }
        public bool IsActive { get; internal set; }
        /// <summary>Server: the client has loaded its start scenes and observes spawned objects.</summary>
        internal bool LoadedStartScenes;
        internal readonly NetworkManager NetworkManager;
        /// <summary>The socket to the other process; null for a host's own client (its packets stay in the process).</summary>
        internal Link Link;

        internal NetworkConnection(NetworkManager networkManager, int clientId, bool isLocalClient)
        {
            NetworkManager = networkManager; ClientId = clientId; IsLocalClient = isLocalClient; IsActive = true;
        }

        /// <summary>Server: drops this client. Unless immediately, what was already sent to it arrives first.</summary>
        public void Disconnect(bool immediately)
        {
            if (!IsActive || NetworkManager == null) return;
            if (immediately && IsLocalClient) { NetworkManager.ClientManager.StopConnection(); return; }
            if (!immediately) NetworkManager.SendToClient(this, new[] { (byte)PacketId.Disconnect }, Channel.Reliable);
            NetworkManager.ServerManager.RemoveConnection(this);
        }
    }
}
