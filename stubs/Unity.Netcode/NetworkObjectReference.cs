// Stand-in for Netcode for GameObjects' NetworkObjectReference (netcode stand-in): a spawned
// NetworkObject named by its id, so it can travel in an RPC and be found again on the other side.
using System;

namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        private ulong m_NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }

            if (!networkObject.IsSpawned)
            {
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            }

            m_NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager != null
                && networkManager.SpawnManager.SpawnedObjects.TryGetValue(m_NetworkObjectId, out networkObject)
                && networkObject != null;
        }
    }
}
