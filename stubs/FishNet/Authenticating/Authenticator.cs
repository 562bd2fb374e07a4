// Stand-in for FishNet (FishNet.dll): Authenticator, the hub component that decides which connections are let in.
using System;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Authenticating
{
    public abstract class Authenticator : MonoBehaviour
    {
        /// <summary>Raised on the server with the verdict for a connection.</summary>
        public abstract event Action<NetworkConnection, bool> OnAuthenticationResult;

        public NetworkManager NetworkManager { get; private set; }

        /// <summary>Called once by the NetworkManager before either side starts.</summary>
        public virtual void InitializeOnce(NetworkManager networkManager) => NetworkManager = networkManager;
    }
}
