// Stand-in for FishNet (FishNet.dll): NetworkTransform — which side drives this object's pose, and its replication to the
// other processes (the owner sends a client-driven pose to the server, the server sends poses to the remote clients).
using System.Linq;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>True: the owning client moves the object and the server follows; false: the server moves it.</summary>
        public bool ClientAuthoritative;
        /// <summary>Whether the server also sends the pose to the owner.</summary>
        public bool SendToOwner = true;

        const float Interval = 1f / 30f;
        Vector3 _sentPosition;
        Quaternion _sentRotation = Quaternion.identity;
        float _nextSend;

        void LateUpdate()
        {
            if (!IsSpawned || Time.unscaledTime < _nextSend) return;
            bool ownerSends = ClientAuthoritative && IsOwner && !IsServerInitialized;
            if (!ownerSends && !IsServerInitialized) return;
            var t = transform;
            if (t.position == _sentPosition && t.rotation == _sentRotation) return;
            var nm = NetworkManager;
            var to = ownerSends ? null : nm.ServerManager.RemoteObservers().Where(c => c != Owner || SendToOwner).ToList();
            if (to != null && to.Count == 0) return;
            _nextSend = Time.unscaledTime + Interval;
            _sentPosition = t.position;
            _sentRotation = t.rotation;
            var w = new Writer();
            w.WriteByte((byte)PacketId.Transform);
            w.WriteInt32(NetworkObject.ObjectId);
            Boxed.Write(w, typeof(Vector3), _sentPosition);
            Boxed.Write(w, typeof(Quaternion), _sentRotation);
            byte[] data = w.ToArray();
            if (ownerSends) nm.SendToServer(nm.ClientManager.Connection, data, Channel.Unreliable);
            else foreach (var conn in to) nm.SendToClient(conn, data, Channel.Unreliable);
        }

        /// <summary>A pose from the other side; a client keeps its own pose of an object it drives.</summary>
        internal void Receive(Reader reader, bool asServer)
        {
            var position = (Vector3)Boxed.Read(reader, typeof(Vector3));
            var rotation = (Quaternion)Boxed.Read(reader, typeof(Quaternion));
            if (asServer ? !ClientAuthoritative : ClientAuthoritative && IsOwner) return;
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
