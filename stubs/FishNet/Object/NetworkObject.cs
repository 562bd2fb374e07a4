// Stand-in for FishNet (FishNet.dll): NetworkObject, the spawned identity of a GameObject and the order of its behaviours' callbacks.
using System;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Resources path of the prefab this object was made from (set by the prefab file, kept by clones);
        /// a spawn crosses the wire by this path.</summary>
        public string PrefabPath;

        public int ObjectId { get; private set; } = -1;
        public NetworkConnection Owner { get; private set; }
        public NetworkManager NetworkManager { get; private set; }
        public bool IsServerInitialized { get; private set; }
        public bool IsClientInitialized { get; private set; }
        public bool IsDeinitializing { get; internal set; }
        public bool IsSpawned => IsServerInitialized || IsClientInitialized;

        internal NetworkBehaviour[] Behaviours = new NetworkBehaviour[0];

        internal void Prepare(NetworkManager networkManager, int objectId, NetworkConnection owner)
        {
            NetworkManager = networkManager; ObjectId = objectId; Owner = owner; IsDeinitializing = false;
            Behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            for (int i = 0; i < Behaviours.Length; i++) Behaviours[i].Bind(this, (byte)i);
        }

        // FishNet's order: OnStartNetwork once (first side up), OnStartServer, then OnStartClient; stops in reverse.
        internal void StartServerSide()
        {
            bool first = !IsSpawned;
            IsServerInitialized = true;
            if (first) Each(b => b.OnStartNetwork());
            Each(b => b.OnStartServer());
        }

        internal void StartClientSide()
        {
            bool first = !IsSpawned;
            IsClientInitialized = true;
            if (first) Each(b => b.OnStartNetwork());
            Each(b => b.OnStartClient());
        }

        internal void StopClientSide()
        {
            if (!IsClientInitialized) return;
            Each(b => b.OnStopClient());
            IsClientInitialized = false;
            if (!IsServerInitialized) Each(b => b.OnStopNetwork());
        }

        internal void StopServerSide()
        {
            if (!IsServerInitialized) return;
            Each(b => b.OnStopServer());
            IsServerInitialized = false;
            if (!IsClientInitialized) Each(b => b.OnStopNetwork());
        }

        void Each(Action<NetworkBehaviour> callback)
        {
            foreach (var b in Behaviours)
            {
                if (ReferenceEquals(b, null)) continue;
                try { callback(b); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Despawn() => NetworkManager?.ServerManager.Despawn(this);

        /// <summary>What a remote client needs to make this object: id, prefab path, owner, pose, then every SyncVar in order.</summary>
        internal byte[] SpawnPacket()
        {
            var w = new Writer();
            w.WriteByte((byte)PacketId.Spawn);
            w.WriteInt32(ObjectId);
            w.WriteString(PrefabPath);
            w.WriteInt32(Owner != null ? Owner.ClientId : -1);
            Boxed.Write(w, typeof(Vector3), transform.position);
            Boxed.Write(w, typeof(Quaternion), transform.rotation);
            foreach (var b in Behaviours) foreach (var sync in b.Syncs) sync.Write(w);
            return w.ToArray();
        }

        // Destroying a spawned object despawns it: its stop callbacks run and it leaves the spawned set.
        void OnDestroy()
        {
            if (!IsSpawned || IsDeinitializing) return;
            IsDeinitializing = true;
            if (IsServerInitialized && !ReferenceEquals(NetworkManager, null)) NetworkManager.ServerManager.SendDespawn(this);
            StopClientSide();
            StopServerSide();
            if (!ReferenceEquals(NetworkManager, null)) NetworkManager.Spawned.Remove(ObjectId);
        }
    }
}
