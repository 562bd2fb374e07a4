// Stand-in for FishNet (FishNet.dll): the scene manager's start-scene event (the game has one scene, loaded once a client is let in).
using System;
using FishNet.Connection;

namespace FishNet.Managing.Scened
{
    public class SceneManager
    {
        /// <summary>A client has loaded its start scenes: (connection, asServer).</summary>
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        internal void InvokeClientLoadedStartScenes(NetworkConnection conn, bool asServer) => OnClientLoadedStartScenes?.Invoke(conn, asServer);
    }
}
