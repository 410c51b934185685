// Stand-in for Netcode for GameObjects' NetworkSpawnManager (netcode stand-in): the spawned objects by
// id, and the spawn, despawn, visibility and ownership messages between the host and its clients.
// Scene objects (the NetworkObjects in the scene when a session starts) get ids 1..N in
// GlobalObjectIdHash order on the host and on every client; dynamic objects get the ids after them.
// Spawn message: id, hash, owner, scene flag, position, rotation, then per NetworkBehaviour the length
// and bytes of what its OnSynchronize wrote.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<ulong, NetworkObject> m_WaitingSceneObjects = new Dictionary<ulong, NetworkObject>();
        private ulong m_NextObjectId = 1;

        internal NetworkSpawnManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        internal int SceneObjectCount { get; private set; }

        // Numbers the scene's NetworkObjects; the host spawns them at once, a client when the host's
        // spawn message for each id arrives.
        internal void SpawnSceneObjects(bool spawnNow)
        {
            List<NetworkObject> found = Object.FindObjectsOfType<NetworkObject>()
                .Where(o => !o.IsSpawned)
                .OrderBy(o => o.GlobalObjectIdHash)
                .ToList();
            SceneObjectCount = found.Count;
            m_NextObjectId = (ulong)found.Count + 1;
            for (int i = 0; i < found.Count; i++)
            {
                ulong id = (ulong)i + 1;
                if (!spawnNow)
                {
                    m_WaitingSceneObjects[id] = found[i];
                    continue;
                }

                SpawnLocally(found[i], id, NetworkManager.ServerClientId, true);
                found[i].State.Observers.Add(NetworkManager.ServerClientId);
                InvokeNetworkSpawn(found[i]);
            }
        }

        internal void SpawnDynamic(NetworkObject networkObject, ulong ownerClientId)
        {
            if (!m_NetworkManager.IsServer)
            {
                // This stub throws InvalidOperationException here. Netcode for GameObjects throws
                // NotServerException with this message when a non-server spawns, and
                // SpawnStateException when the object is already spawned. Code that catches those
                // types will not catch these.
                throw new InvalidOperationException("Only server can spawn NetworkObjects");
            }

            if (networkObject.IsSpawned)
            {
                throw new InvalidOperationException("Object is already spawned");
            }

            SpawnLocally(networkObject, m_NextObjectId++, ownerClientId, false);
            HashSet<ulong> observers = networkObject.State.Observers;
            observers.Add(NetworkManager.ServerClientId);
            if (networkObject.SpawnWithObservers)
            {
                foreach (ulong clientId in m_NetworkManager.ConnectedClientsIds)
                {
                    if (m_NetworkManager.IsRemoteClient(clientId) && PassesVisibility(networkObject, clientId))
                    {
                        observers.Add(clientId);
                    }
                }
            }

            InvokeNetworkSpawn(networkObject);
            foreach (ulong clientId in observers.ToArray())
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    SendSpawn(networkObject, clientId);
                }
            }
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            if (!m_NetworkManager.IsServer)
            {
                // As in SpawnDynamic, the library throws NotServerException and
                // SpawnStateException for these two cases, not InvalidOperationException.
                throw new InvalidOperationException("Only server can despawn objects");
            }

            if (!networkObject.IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }

            SendDespawnToObservers(networkObject, destroy);
            DespawnLocally(networkObject, destroy);
        }

        internal void ChangeOwnership(NetworkObject networkObject, ulong ownerClientId)
        {
            if (!m_NetworkManager.IsServer)
            {
                throw new InvalidOperationException("Only the server can change ownership");
            }

            if (!networkObject.IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }

            // This stub only changes the owner id and sends the new owner to the observers.
            // Netcode for GameObjects also calls OnLostOwnership and OnGainedOwnership on the
            // object's NetworkBehaviours, and those callbacks never run here.
            networkObject.State.OwnerClientId = ownerClientId;
            var writer = new FastBufferWriter(24, Allocator.Temp);
            writer.WriteValueSafe((byte)MessageType.Ownership);
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe(ownerClientId);
            byte[] body = writer.ToArray();
            foreach (ulong clientId in networkObject.State.Observers.ToArray())
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    m_NetworkManager.SendFrame(clientId, body);
                }
            }
        }

        internal void Show(NetworkObject networkObject, ulong clientId)
        {
            RequireSpawnedOnServer(networkObject);
            if (networkObject.IsNetworkVisibleTo(clientId))
            {
                // Netcode for GameObjects' NetworkShow throws VisibilityChangeException with this
                // message, not InvalidOperationException.
                throw new InvalidOperationException("The object is already visible");
            }

            if (!m_NetworkManager.IsRemoteClient(clientId))
            {
                throw new InvalidOperationException($"Client {clientId} is not connected");
            }

            networkObject.State.Observers.Add(clientId);
            SendSpawn(networkObject, clientId);
        }

        private void RequireSpawnedOnServer(NetworkObject networkObject)
        {
            if (!m_NetworkManager.IsServer)
            {
                throw new InvalidOperationException("Only server can change visibility");
            }

            if (!networkObject.IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }
        }

        // Server: a late joiner gets every spawned object it may see, in id order.
        internal void SynchronizeClient(ulong clientId)
        {
            foreach (NetworkObject networkObject in SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToList())
            {
                if (networkObject.SpawnWithObservers && PassesVisibility(networkObject, clientId))
                {
                    networkObject.State.Observers.Add(clientId);
                    SendSpawn(networkObject, clientId);
                }
            }
        }

        // Server: what a leaving client owned is despawned, or returns to the server when it is a
        // scene object or asked to outlive its owner.
        internal void OnClientLeft(ulong clientId)
        {
            foreach (NetworkObject networkObject in SpawnedObjects.Values.ToList())
            {
                networkObject.State.Observers.Remove(clientId);
                if (networkObject.OwnerClientId != clientId)
                {
                    continue;
                }

                if (networkObject.State.IsSceneObject || networkObject.DontDestroyWithOwner)
                {
                    ChangeOwnership(networkObject, NetworkManager.ServerClientId);
                }
                else
                {
                    Despawn(networkObject, true);
                }
            }
        }

        // A spawned object destroyed by Object.Destroy: despawned here and, on the server, everywhere.
        internal void OnDestroyed(NetworkObject networkObject)
        {
            if (m_NetworkManager.IsServer)
            {
                SendDespawnToObservers(networkObject, true);
            }

            DespawnLocally(networkObject, false);
        }

        // Session end: everything leaves the network; dynamic objects are destroyed, scene objects stay.
        internal void DespawnAll()
        {
            foreach (NetworkObject networkObject in SpawnedObjects.Values.ToList())
            {
                DespawnLocally(networkObject, !networkObject.State.IsSceneObject);
            }

            m_WaitingSceneObjects.Clear();
        }

        internal void ReceiveSpawn(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out uint hash);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out bool sceneObject);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out Quaternion rotation);
            reader.ReadValueSafe(out int behaviourCount);
            if (SpawnedObjects.ContainsKey(id))
            {
                Debug.LogWarning($"[Netcode] Object {id} is already spawned here.");
                return;
            }

            NetworkObject networkObject = sceneObject ? TakeSceneObject(id, hash) : Instantiate(hash, owner, position, rotation);
            if (networkObject == null)
            {
                return;
            }

            SpawnLocally(networkObject, id, owner, sceneObject);
            List<NetworkBehaviour> behaviours = networkObject.ChildNetworkBehaviours;
            for (int i = 0; i < behaviourCount; i++)
            {
                reader.ReadValueSafe(out int length);
                byte[] data = null;
                reader.ReadBytesSafe(ref data, length);
                if (length > 0 && i < behaviours.Count)
                {
                    var dataReader = new FastBufferReader(data, Allocator.Temp);
                    var serializer = new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(dataReader));
                    try
                    {
                        behaviours[i].OnSynchronize(ref serializer);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }

            InvokeNetworkSpawn(networkObject);
        }

        internal void ReceiveDespawn(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out bool destroy);
            if (SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
            {
                DespawnLocally(networkObject, destroy);
            }
        }

        internal void ReceiveOwnership(ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong owner);
            if (SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
            {
                // A client only stores the new owner here. No ownership callbacks on the
                // behaviours run, unlike in Netcode for GameObjects.
                networkObject.State.OwnerClientId = owner;
            }
        }

        private NetworkObject TakeSceneObject(ulong id, uint hash)
        {
            if (!m_WaitingSceneObjects.Remove(id, out NetworkObject networkObject) || networkObject == null)
            {
                Debug.LogWarning($"[Netcode] No scene object {id} (hash {hash}) here to spawn.");
                return null;
            }

            if (networkObject.GlobalObjectIdHash != hash)
            {
                Debug.LogWarning($"[Netcode] Scene object {id} has hash {networkObject.GlobalObjectIdHash} here, {hash} on the host.");
            }

            return networkObject;
        }

        // Dynamic objects are made by the prefab handler registered for their hash.
        private NetworkObject Instantiate(uint hash, ulong owner, Vector3 position, Quaternion rotation)
        {
            // Only a handler registered for the hash can make the object in this stub. Netcode for
            // GameObjects falls back to instantiating the prefab registered in its NetworkPrefabs
            // list when no handler is registered, while this stub leaves the object unspawned.
            INetworkPrefabInstanceHandler handler = m_NetworkManager.PrefabHandler.GetHandler(hash);
            NetworkObject made = handler != null ? handler.Instantiate(owner, position, rotation) : null;
            if (made == null)
            {
                Debug.LogWarning($"[Netcode] No prefab handler made an object for hash {hash}; it is not spawned here.");
            }

            return made;
        }

        private void SpawnLocally(NetworkObject networkObject, ulong id, ulong owner, bool sceneObject)
        {
            NetworkObject.SpawnState state = networkObject.State;
            state.NetworkObjectId = id;
            state.OwnerClientId = owner;
            state.IsSceneObject = sceneObject;
            state.IsSpawned = true;
            state.Behaviours = null;
            state.Behaviours = networkObject.ChildNetworkBehaviours;
            SpawnedObjects[id] = networkObject;
        }

        private void DespawnLocally(NetworkObject networkObject, bool destroy)
        {
            NetworkObject.SpawnState state = networkObject.State;
            foreach (NetworkBehaviour behaviour in networkObject.ChildNetworkBehaviours)
            {
                try
                {
                    behaviour.OnNetworkDespawn();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            SpawnedObjects.Remove(state.NetworkObjectId);
            state.IsSpawned = false;
            state.Observers.Clear();
            state.Behaviours = null;
            if (!destroy || networkObject == null)
            {
                return;
            }

            INetworkPrefabInstanceHandler handler = state.IsSceneObject ? null : m_NetworkManager.PrefabHandler.GetHandler(networkObject.GlobalObjectIdHash);
            if (handler != null)
            {
                handler.Destroy(networkObject);
            }
            else
            {
                Object.Destroy(networkObject.gameObject);
            }
        }

        private static void InvokeNetworkSpawn(NetworkObject networkObject)
        {
            foreach (NetworkBehaviour behaviour in networkObject.ChildNetworkBehaviours)
            {
                try
                {
                    behaviour.OnNetworkSpawn();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        private static bool PassesVisibility(NetworkObject networkObject, ulong clientId)
        {
            NetworkObject.VisibilityDelegate check = networkObject.CheckObjectVisibility;
            if (check == null)
            {
                return true;
            }

            try
            {
                return check(clientId);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        private void SendSpawn(NetworkObject networkObject, ulong clientId)
        {
            var writer = new FastBufferWriter(128, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe((byte)MessageType.Spawn);
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe(networkObject.GlobalObjectIdHash);
            writer.WriteValueSafe(networkObject.OwnerClientId);
            writer.WriteValueSafe(networkObject.State.IsSceneObject);
            writer.WriteValueSafe(networkObject.transform.position);
            writer.WriteValueSafe(networkObject.transform.rotation);
            List<NetworkBehaviour> behaviours = networkObject.ChildNetworkBehaviours;
            writer.WriteValueSafe(behaviours.Count);
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                var data = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
                var serializer = new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(data));
                try
                {
                    behaviour.OnSynchronize(ref serializer);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    data = new FastBufferWriter(0, Allocator.Temp);
                }

                writer.WriteValueSafe(data.Length);
                writer.WriteBytesSafe(data.ToArray());
            }

            m_NetworkManager.SendBody(clientId, writer);
        }

        private void SendDespawnToObservers(NetworkObject networkObject, bool destroy)
        {
            byte[] body = DespawnBody(networkObject, destroy);
            foreach (ulong clientId in networkObject.State.Observers.ToArray())
            {
                if (clientId != NetworkManager.ServerClientId)
                {
                    m_NetworkManager.SendFrame(clientId, body);
                }
            }
        }

        private static byte[] DespawnBody(NetworkObject networkObject, bool destroy)
        {
            var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe((byte)MessageType.Despawn);
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe(destroy);
            return writer.ToArray();
        }
    }
}
