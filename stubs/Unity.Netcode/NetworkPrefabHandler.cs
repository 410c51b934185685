// Stand-in for Netcode for GameObjects' NetworkPrefabHandler and INetworkPrefabInstanceHandler
// (netcode stand-in): custom creation and destruction of the objects spawned from one prefab hash.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkPrefabInstanceHandler
    {
        NetworkObject Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation);

        void Destroy(NetworkObject networkObject);
    }

    public class NetworkPrefabHandler
    {
        private readonly Dictionary<uint, INetworkPrefabInstanceHandler> m_Handlers = new Dictionary<uint, INetworkPrefabInstanceHandler>();

        // False when the hash already has a handler.
        public bool AddHandler(uint globalObjectIdHash, INetworkPrefabInstanceHandler instanceHandler)
        {
            return m_Handlers.TryAdd(globalObjectIdHash, instanceHandler);
        }

        internal INetworkPrefabInstanceHandler GetHandler(uint globalObjectIdHash)
        {
            return m_Handlers.TryGetValue(globalObjectIdHash, out INetworkPrefabInstanceHandler handler) ? handler : null;
        }
    }
}
