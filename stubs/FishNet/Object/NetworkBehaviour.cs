// Stand-in for FishNet (FishNet.dll): NetworkBehaviour, the base of networked scripts (state queries, ownership, start/stop callbacks).
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>());
        /// <summary>Index of this behaviour on its NetworkObject (references cross the wire as object id + index).</summary>
        public byte ComponentIndex { get; private set; }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : null;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsDeinitializing => NetworkObject != null && NetworkObject.IsDeinitializing;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : null;
        /// <summary>True on the client side of the connection that owns this object.</summary>
        public bool IsOwner => IsClientInitialized && Owner != null && Owner == NetworkManager.ClientManager.Connection;

        public virtual void OnStartNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopNetwork() { }

        public void Despawn() => NetworkObject?.Despawn();

        /// <summary>Ties this behaviour and its SyncVars to the object being spawned.</summary>
        internal void Bind(NetworkObject networkObject, byte index)
        {
            _networkObject = networkObject;
            ComponentIndex = index;
            Syncs.Clear();
            for (var t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(SyncBase).IsAssignableFrom(f.FieldType) && f.GetValue(this) is SyncBase sync) { sync.Bind(this, (byte)Syncs.Count); Syncs.Add(sync); }
        }

        /// <summary>This behaviour's SyncVars in field order (the spawn payload and changes follow it).</summary>
        [System.NonSerialized] internal readonly System.Collections.Generic.List<SyncBase> Syncs = new System.Collections.Generic.List<SyncBase>();
    }
}
