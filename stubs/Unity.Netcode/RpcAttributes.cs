// Stand-in for Netcode for GameObjects' RPC attributes (netcode stand-in). They mark RPC methods;
// RunServerRpc and the receiving server honour ServerRpc's RequireOwnership.
using System;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }
}
