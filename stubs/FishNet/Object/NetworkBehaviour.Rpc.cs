// Stand-in for FishNet (FishNet.dll): RPCs across processes. The build step (Weaver/) turns each RPC method into a
// call of Rpc___Send and moves its body to RpcLogic___<name>: the call sends the arguments when another process must
// run it, and answers whether the logic runs here (a host runs RPCs in place).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour
    {
        sealed class RpcInfo
        {
            public Attribute Kind;
            public MethodInfo Logic;
            public Type[] Parameters;
            static readonly Dictionary<(Type, string), RpcInfo> s_Cache = new Dictionary<(Type, string), RpcInfo>();

            public static RpcInfo Of(Type type, string name)
            {
                if (s_Cache.TryGetValue((type, name), out var info)) return info;
                const BindingFlags B = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && info == null; t = t.BaseType)
                    foreach (var m in t.GetMethods(B).Where(m => m.Name == name))
                    {
                        var kind = m.GetCustomAttributes().FirstOrDefault(a => a is ServerRpcAttribute || a is ObserversRpcAttribute || a is TargetRpcAttribute);
                        if (kind == null) continue;
                        var logic = t.GetMethod("RpcLogic___" + name, B) ?? m;
                        info = new RpcInfo { Kind = kind, Logic = logic, Parameters = logic.GetParameters().Select(p => p.ParameterType).ToArray() };
                        break;
                    }
                return s_Cache[(type, name)] = info ?? throw new MissingMethodException(type.FullName, name);
            }
        }

        /// <summary>Called by a woven RPC method: sends it where it must run; true when it runs in this process too.</summary>
        protected bool Rpc___Send(string name, object[] args)
        {
            if (!IsSpawned) return true;
            var rpc = RpcInfo.Of(GetType(), name);
            var nm = NetworkManager;
            switch (rpc.Kind)
            {
                case ServerRpcAttribute server:
                    if (server.RequireOwnership && IsClientInitialized && !IsOwner)
                    {
                        Debug.LogWarning($"[FishNet] {GetType().Name}.{name}: only the owner may call this ServerRpc.");
                        return false;
                    }
                    if (IsServerInitialized) return true;
                    // When the client side is not initialized, the call returns false silently,
                    // while FishNet's generated ServerRpc code logs a warning that the client is
                    // not active.
                    if (IsClientInitialized) nm.SendToServer(nm.ClientManager.Connection, Pack(name, rpc, args), Channel.Reliable);
                    return false;
                case ObserversRpcAttribute observers:
                    // An ObserversRpc called off the server is dropped silently, while FishNet's
                    // generated code logs a warning that the server is not active.
                    if (!IsServerInitialized) return false;
                    byte[] data = null;
                    foreach (var conn in nm.ServerManager.Clients.Values.ToList())
                        if (!conn.IsLocalClient && nm.ServerManager.Observes(conn) && !(observers.ExcludeOwner && conn == Owner))
                            nm.SendToClient(conn, data ??= Pack(name, rpc, args), Channel.Reliable);
                    return IsClientInitialized && !(observers.ExcludeOwner && IsOwner);
                default:
                    // A TargetRpc called off the server is also dropped silently, while FishNet
                    // logs the same warning.
                    if (!IsServerInitialized || !(args[0] is NetworkConnection target)) return false;
                    if (target.IsLocalClient) return IsClientInitialized;
                    if (nm.ServerManager.Observes(target)) nm.SendToClient(target, Pack(name, rpc, args), Channel.Reliable);
                    return false;
            }
        }

        byte[] Pack(string name, RpcInfo rpc, object[] args)
        {
            var w = new Writer();
            w.WriteByte((byte)PacketId.Rpc);
            w.WriteInt32(NetworkObject.ObjectId);
            w.WriteByte(ComponentIndex);
            w.WriteString(name);
            for (int i = 0; i < args.Length; i++) Boxed.Write(w, rpc.Parameters[i], args[i]);
            return w.ToArray();
        }

        /// <summary>An RPC packet arrived: the server runs ServerRpcs its caller may call, a client the others.</summary>
        internal static void ReceiveRpc(NetworkManager nm, NetworkConnection from, Reader reader, bool asServer)
        {
            int id = reader.ReadInt32();
            byte index = reader.ReadByte();
            string name = reader.ReadStringAllocated();
            if (!nm.Spawned.TryGetValue(id, out var nob) || nob == null || index >= nob.Behaviours.Length) return;
            var behaviour = nob.Behaviours[index];
            var rpc = RpcInfo.Of(behaviour.GetType(), name);
            if (asServer != rpc.Kind is ServerRpcAttribute) return;
            if (rpc.Kind is ServerRpcAttribute server && server.RequireOwnership && nob.Owner != from) return;
            var args = rpc.Parameters.Select(t => Boxed.Read(reader, t)).ToArray();
            try { rpc.Logic.Invoke(behaviour, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
