// Stand-in for Netcode for GameObjects' NetworkBehaviour (netcode stand-in): a component of a
// NetworkObject, with its network state and the RPC execution stage that NGO's generated RPC code keeps
// in __rpc_exec_stage. The generated code is replaced by two stand-in calls at the top of an RPC body:
//     if (!RunClientRpc(nameof(FooClientRpc), a, b)) return;   (likewise RunServerRpc)
// They return true when the call is the execution of a received RPC (stage Execute) and otherwise send
// it and return false. Sending a ClientRpc on the server reaches every observing client once, the
// host's own client by invoking the method right away; a ServerRpc reaches the server, or runs right
// away on the host. RPC message: object id, behaviour index, ServerRpc flag, method name, argument count,
// then each argument serialized by its declared parameter type.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage
        {
            None = 0,
            Send = 1,
            Execute = 2,
        }

        // Execute only while a received (or host-local) RPC is being invoked; the RPC's body sets it back
        // to Send on entry, so an RPC it calls in turn is sent rather than run in place.
        [NonSerialized]
        public __RpcExecStage __rpc_exec_stage;

        private static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public bool IsOwner
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null && networkObject.IsOwner;
            }
        }

        public ulong NetworkObjectId
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.NetworkObjectId : 0;
            }
        }

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        // Writes on the server, reads on a client, when the object is spawned to that client.
        public virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter
        {
        }

        public virtual void OnDestroy()
        {
        }

        // Stand-in for NGO's generated ClientRpc code; see the top of this file.
        public bool RunClientRpc(string methodName, params object[] args)
        {
            if (TakeExecuteStage())
            {
                return true;
            }

            NetworkManager manager = RequireListening();
            if (manager == null || !manager.IsServer)
            {
                return false;
            }

            MethodInfo method = FindRpc(methodName, ref args);
            NetworkObject networkObject = RequireSpawned(methodName);
            if (method == null || networkObject == null)
            {
                return false;
            }

            byte[] body = EncodeRpc(networkObject, method, false, args);
            foreach (ulong clientId in networkObject.State.Observers)
            {
                if (clientId != NetworkManager.ServerClientId && manager.IsRemoteClient(clientId))
                {
                    manager.SendFrame(clientId, body);
                }
            }

            if (manager.IsClient)
            {
                InvokeRpc(method, args);
            }

            return false;
        }

        // Stand-in for NGO's generated ServerRpc code; see the top of this file.
        public bool RunServerRpc(string methodName, params object[] args)
        {
            if (TakeExecuteStage())
            {
                return true;
            }

            NetworkManager manager = RequireListening();
            MethodInfo method = manager != null ? FindRpc(methodName, ref args) : null;
            if (method == null)
            {
                return false;
            }

            if (manager.IsServer)
            {
                InvokeRpc(method, args);
                return false;
            }

            NetworkObject networkObject = RequireSpawned(methodName);
            if (networkObject == null)
            {
                return false;
            }

            manager.SendFrame(NetworkManager.ServerClientId, EncodeRpc(networkObject, method, true, args));
            return false;
        }

        private bool TakeExecuteStage()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                return false;
            }

            __rpc_exec_stage = __RpcExecStage.Send;
            return true;
        }

        private NetworkManager RequireListening()
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening)
            {
                Debug.LogError("[Netcode] Rpc methods can only be invoked after starting the NetworkManager!");
                return null;
            }

            return manager;
        }

        private NetworkObject RequireSpawned(string methodName)
        {
            NetworkObject networkObject = NetworkObject;
            if (networkObject == null || !networkObject.IsSpawned)
            {
                Debug.LogError($"[Netcode] {methodName} was called on {name}, which is not a spawned NetworkObject.");
                return null;
            }

            return networkObject;
        }

        private void InvokeRpc(MethodInfo method, object[] args)
        {
            __RpcExecStage previous = __rpc_exec_stage;
            __rpc_exec_stage = __RpcExecStage.Execute;
            try
            {
                method.Invoke(this, args);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
            finally
            {
                __rpc_exec_stage = previous;
            }
        }

        // The RPC method of that name and argument count on this behaviour's class or its bases. A typed
        // array passed as the whole params list (a string[] for one string[] parameter) is one argument.
        private MethodInfo FindRpc(string methodName, ref object[] args)
        {
            if (args == null || args.GetType() != typeof(object[]))
            {
                args = new object[] { args };
            }

            MethodInfo method = FindMethod(GetType(), methodName, args.Length);
            if (method == null)
            {
                Debug.LogError($"[Netcode] {GetType().Name} has no RPC {methodName} taking {args.Length} argument(s).");
            }

            return method;
        }

        private static MethodInfo FindMethod(Type type, string methodName, int argumentCount)
        {
            if (s_Methods.TryGetValue((type, methodName, argumentCount), out MethodInfo found))
            {
                return found;
            }

            for (Type t = type; found == null && t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name == methodName && candidate.GetParameters().Length == argumentCount)
                    {
                        found = candidate;
                        break;
                    }
                }
            }

            s_Methods[(type, methodName, argumentCount)] = found;
            return found;
        }

        private byte[] EncodeRpc(NetworkObject networkObject, MethodInfo method, bool serverRpc, object[] args)
        {
            var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe((byte)MessageType.Rpc);
            writer.WriteValueSafe(networkObject.NetworkObjectId);
            writer.WriteValueSafe((ushort)networkObject.ChildNetworkBehaviours.IndexOf(this));
            writer.WriteValueSafe(serverRpc);
            writer.WriteValueSafe(method.Name);
            writer.WriteValueSafe((byte)args.Length);
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                RpcArguments.Write(writer, parameters[i].ParameterType, args[i]);
            }

            byte[] body = writer.ToArray();
            writer.Dispose();
            return body;
        }

        internal static void ReceiveRpc(NetworkManager manager, ulong senderClientId, ref FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong objectId);
            reader.ReadValueSafe(out ushort behaviourIndex);
            reader.ReadValueSafe(out bool serverRpc);
            reader.ReadValueSafe(out string methodName);
            reader.ReadValueSafe(out byte argumentCount);
            if (serverRpc != manager.IsServer)
            {
                Debug.LogWarning($"[Netcode] Dropped {methodName} from client {senderClientId}: wrong direction.");
                return;
            }

            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject networkObject))
            {
                Debug.LogWarning($"[Netcode] Dropped {methodName}: object {objectId} is not spawned here.");
                return;
            }

            var behaviours = networkObject.ChildNetworkBehaviours;
            NetworkBehaviour behaviour = behaviourIndex < behaviours.Count ? behaviours[behaviourIndex] : null;
            MethodInfo method = behaviour != null ? FindMethod(behaviour.GetType(), methodName, argumentCount) : null;
            if (method == null)
            {
                Debug.LogWarning($"[Netcode] Dropped {methodName}: no such RPC on behaviour {behaviourIndex} of object {objectId}.");
                return;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[argumentCount];
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = RpcArguments.Read(ref reader, parameters[i].ParameterType);
            }

            behaviour.InvokeRpc(method, args);
        }
    }
}
