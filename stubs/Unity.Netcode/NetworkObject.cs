// Stand-in for Netcode for GameObjects' NetworkObject (netcode stand-in): the network identity of a
// GameObject. GlobalObjectIdHash (a serialized field, so Instantiate copies it) names the prefab or the
// scene object on every machine; the spawn state (id, owner, observers) is runtime state that a copy
// made by Instantiate does not get.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        internal sealed class SpawnState
        {
            internal readonly HashSet<ulong> Observers = new HashSet<ulong>();
            internal ulong NetworkObjectId;
            internal ulong OwnerClientId;
            internal bool IsSpawned;
            internal bool IsSceneObject;
            internal VisibilityDelegate CheckObjectVisibility;
            internal List<NetworkBehaviour> Behaviours;
        }

        private readonly SpawnState m_State = new SpawnState();

        public uint GlobalObjectIdHash;

        public bool SynchronizeTransform = true;

        public bool ActiveSceneSynchronization;

        public bool SceneMigrationSynchronization = true;

        public bool SpawnWithObservers = true;

        public bool DontDestroyWithOwner;

        public bool AutoObjectParentSync = true;

        internal SpawnState State => m_State;

        public VisibilityDelegate CheckObjectVisibility
        {
            get { return State.CheckObjectVisibility; }
            set { State.CheckObjectVisibility = value; }
        }

        internal NetworkManager NetworkManager => NetworkManager.Singleton;

        public ulong NetworkObjectId => State.NetworkObjectId;

        public ulong OwnerClientId => State.OwnerClientId;

        public bool IsSpawned => State.IsSpawned;

        internal bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        // The NetworkBehaviours this object carries, in hierarchy order, as found when it spawned; an RPC
        // names its behaviour by the index in this list, the same on every machine.
        internal List<NetworkBehaviour> ChildNetworkBehaviours
        {
            get
            {
                if (m_State.Behaviours != null)
                {
                    return m_State.Behaviours;
                }

                var behaviours = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                {
                    if (behaviour.NetworkObject == this)
                    {
                        behaviours.Add(behaviour);
                    }
                }

                return behaviours;
            }
        }

        public void Spawn(bool destroyWithScene = false)
        {
            RequireManager().SpawnManager.SpawnDynamic(this, NetworkManager.ServerClientId);
        }

        public void Despawn(bool destroyObject = true)
        {
            RequireManager().SpawnManager.Despawn(this, destroyObject);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            RequireManager().SpawnManager.ChangeOwnership(this, newOwnerClientId);
        }

        public void NetworkShow(ulong clientId)
        {
            RequireManager().SpawnManager.Show(this, clientId);
        }

        public bool IsNetworkVisibleTo(ulong clientId)
        {
            return State.Observers.Contains(clientId);
        }

        private NetworkManager RequireManager()
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                throw new System.InvalidOperationException("NetworkManager is not listening, start a server or host first");
            }

            return manager;
        }

        // A spawned object destroyed directly leaves the network: the server tells its observers.
        private void OnDestroy()
        {
            NetworkManager manager = NetworkManager;
            if (!m_State.IsSpawned || manager == null || !manager.IsListening)
            {
                return;
            }

            manager.SpawnManager.OnDestroyed(this);
        }
    }
}
