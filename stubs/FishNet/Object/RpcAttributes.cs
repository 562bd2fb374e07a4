// Stand-in for FishNet (FishNet.dll): the RPC attributes. In one process an RPC is a plain method call.
using System;

namespace FishNet.Object
{
    /// <summary>Client → server; by default only the owner may call it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    /// <summary>Server → every observing client.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner;
    }

    /// <summary>Server → the one client passed as the first argument.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute { }
}
