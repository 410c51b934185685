// Stand-in for Netcode for GameObjects' NetworkManager (netcode stand-in): one host process and its
// client processes over TCP on 127.0.0.1. StartHost(port)/StartClient(port) open the session; the
// transport is pumped from Update (the engine's frame loop) or from Pump(), on the main thread.
// Client ids: the host is 0, clients get 1, 2, ... in the order they connect.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // The first byte of every frame body.
    internal enum MessageType : byte
    {
        ConnectionRequest = 1,
        ConnectionApproved = 2,
        SyncComplete = 3,
        Named = 4,
        Spawn = 5,
        Despawn = 6,
        Rpc = 7,
        Ownership = 8,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // How long StartClient keeps retrying while the host is not listening yet.
        private const float ConnectTimeoutSeconds = 5f;

        private readonly List<ulong> m_ConnectedClientsIds = new List<ulong>();
        private readonly Dictionary<ulong, LoopbackConnection> m_Clients = new Dictionary<ulong, LoopbackConnection>();
        private readonly List<(ulong Sender, byte[] Body)> m_LocalInbox = new List<(ulong, byte[])>();
        private readonly List<byte[]> m_Frames = new List<byte[]>();
        private NetworkPrefabHandler m_PrefabHandler;
        private LoopbackListener m_Listener;
        private LoopbackConnection m_Server;
        private ulong m_NextClientId;
        private bool m_Pumping;

        public static NetworkManager Singleton { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;

        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }

        /// <summary>
        /// IsClient is internal in this stub. In Netcode for GameObjects, NetworkManager.IsClient
        /// is public.
        /// </summary>
        internal bool IsClient { get; private set; }

        public bool IsListening { get; private set; }

        public bool IsConnectedClient { get; private set; }

        public bool ShutdownInProgress { get; private set; }

        public ulong LocalClientId { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => m_ConnectedClientsIds;

        public NetworkSpawnManager SpawnManager { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkPrefabHandler PrefabHandler => m_PrefabHandler ??= new NetworkPrefabHandler();

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        private void OnEnable()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(Singleton, this))
            {
                Singleton = null;
            }
        }

        private void Update()
        {
            Pump();
        }

        // Listens on 127.0.0.1:port, spawns the scene's NetworkObjects and connects the host's own
        // client (id 0).
        public bool StartHost(int port)
        {
            // This stub takes the port as an argument and always listens on 127.0.0.1. Netcode for
            // GameObjects' StartHost() takes no argument and uses the address and port set on the
            // configured transport.
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start host while an instance is already running");
                return false;
            }

            try
            {
                m_Listener = new LoopbackListener(port);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Netcode] Cannot listen on 127.0.0.1:{port}: {exception.Message}");
                return false;
            }

            Singleton = this;
            BeginSession();
            IsServer = true;
            IsClient = true;
            IsConnectedClient = true;
            LocalClientId = ServerClientId;
            m_NextClientId = ServerClientId + 1;
            m_ConnectedClientsIds.Add(ServerClientId);
            SpawnManager.SpawnSceneObjects(true);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // Connects to a host on 127.0.0.1:port. The client counts as connected (IsConnectedClient, its
        // connect callback) once the host has sent it every spawned object, on a later Pump.
        public bool StartClient(int port)
        {
            // StartClient also takes the port here, and it waits for the host for up to
            // ConnectTimeoutSeconds. Netcode for GameObjects' StartClient() takes no argument and
            // uses the transport's settings.
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start client while an instance is already running");
                return false;
            }

            LoopbackConnection server = LoopbackListener.Connect(port, ConnectTimeoutSeconds);
            if (server == null)
            {
                Debug.LogError($"[Netcode] No host answered on 127.0.0.1:{port}");
                return false;
            }

            Singleton = this;
            m_Server = server;
            BeginSession();
            IsClient = true;
            var request = new FastBufferWriter(1, Allocator.Temp);
            request.WriteValueSafe((byte)MessageType.ConnectionRequest);
            m_Server.Send(request.ToArray(), request.Length);
            return true;
        }

        private void BeginSession()
        {
            IsListening = true;
            SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            // Shutdown takes no argument in this stub. Netcode for GameObjects' Shutdown has an
            // optional discardMessageQueue parameter.
            if (!IsListening || ShutdownInProgress)
            {
                return;
            }

            ShutdownInProgress = true;
            try
            {
                SpawnManager.DespawnAll();
                foreach (LoopbackConnection client in m_Clients.Values)
                {
                    client.Close();
                }

                m_Server?.Close();
                m_Listener?.Stop();
            }
            finally
            {
                m_Clients.Clear();
                m_ConnectedClientsIds.Clear();
                m_LocalInbox.Clear();
                m_Server = null;
                m_Listener = null;
                SpawnManager = null;
                CustomMessagingManager = null;
                IsServer = false;
                IsClient = false;
                IsConnectedClient = false;
                IsListening = false;
                LocalClientId = 0;
                ShutdownInProgress = false;
            }
        }

        // Stand-in: accepts connections and handles every message that has arrived, on this thread.
        public void Pump()
        {
            if (!IsListening || m_Pumping)
            {
                return;
            }

            m_Pumping = true;
            try
            {
                if (IsServer)
                {
                    PumpServer();
                }
                else
                {
                    PumpClient();
                }
            }
            finally
            {
                m_Pumping = false;
            }
        }

        private void PumpServer()
        {
            LoopbackConnection accepted;
            while (m_Listener != null && (accepted = m_Listener.Accept()) != null)
            {
                accepted.ClientId = m_NextClientId++;
                m_Clients.Add(accepted.ClientId, accepted);
            }

            if (m_LocalInbox.Count > 0)
            {
                var local = m_LocalInbox.ToArray();
                m_LocalInbox.Clear();
                foreach ((ulong sender, byte[] body) in local)
                {
                    Handle(sender, body);
                }
            }

            foreach (LoopbackConnection client in new List<LoopbackConnection>(m_Clients.Values))
            {
                m_Frames.Clear();
                client.Receive(m_Frames);
                for (int i = 0; i < m_Frames.Count && IsListening; i++)
                {
                    Handle(client.ClientId, m_Frames[i]);
                }

                if (client.Closed && IsListening)
                {
                    DropClient(client.ClientId);
                }
            }
        }

        private void PumpClient()
        {
            m_Frames.Clear();
            m_Server.Receive(m_Frames);
            for (int i = 0; i < m_Frames.Count && IsListening; i++)
            {
                Handle(ServerClientId, m_Frames[i]);
            }

            if (IsListening && m_Server.Closed)
            {
                // The host is gone or sent this client away: the session ends here too.
                ShutdownInProgress = true;
                try
                {
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                }
                finally
                {
                    ShutdownInProgress = false;
                    Shutdown();
                }
            }
        }

        private void Handle(ulong sender, byte[] body)
        {
            var reader = new FastBufferReader(body, Allocator.Temp);
            try
            {
                reader.ReadValueSafe(out byte type);
                switch ((MessageType)type)
                {
                    case MessageType.ConnectionRequest:
                        ApproveClient(sender);
                        break;
                    case MessageType.ConnectionApproved:
                        reader.ReadValueSafe(out ulong clientId);
                        reader.ReadValueSafe(out int sceneObjects);
                        LocalClientId = clientId;
                        m_ConnectedClientsIds.Clear();
                        m_ConnectedClientsIds.Add(ServerClientId);
                        m_ConnectedClientsIds.Add(clientId);
                        SpawnManager.SpawnSceneObjects(false);
                        if (SpawnManager.SceneObjectCount != sceneObjects)
                        {
                            Debug.LogWarning($"[Netcode] The host has {sceneObjects} scene NetworkObjects, this client {SpawnManager.SceneObjectCount}.");
                        }

                        break;
                    case MessageType.SyncComplete:
                        IsConnectedClient = true;
                        OnClientConnectedCallback?.Invoke(LocalClientId);
                        break;
                    case MessageType.Named:
                        CustomMessagingManager.Receive(sender, ref reader);
                        break;
                    case MessageType.Spawn:
                        SpawnManager.ReceiveSpawn(ref reader);
                        break;
                    case MessageType.Despawn:
                        SpawnManager.ReceiveDespawn(ref reader);
                        break;
                    case MessageType.Rpc:
                        NetworkBehaviour.ReceiveRpc(this, sender, ref reader);
                        break;
                    case MessageType.Ownership:
                        SpawnManager.ReceiveOwnership(ref reader);
                        break;
                    default:
                        Debug.LogWarning($"[Netcode] Unknown message type {type} from client {sender}.");
                        break;
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                reader.Dispose();
            }
        }

        // Server: a new client gets its id, then every object it may see, then the end of the sync.
        private void ApproveClient(ulong clientId)
        {
            // The server approves every connection request in this stub. Netcode for GameObjects
            // runs ConnectionApprovalCallback first when NetworkConfig.ConnectionApproval is
            // enabled.
            if (!IsServer || m_ConnectedClientsIds.Contains(clientId))
            {
                return;
            }

            m_ConnectedClientsIds.Add(clientId);
            var approved = new FastBufferWriter(32, Allocator.Temp);
            approved.WriteValueSafe((byte)MessageType.ConnectionApproved);
            approved.WriteValueSafe(clientId);
            approved.WriteValueSafe(SpawnManager.SceneObjectCount);
            SendBody(clientId, approved);

            SpawnManager.SynchronizeClient(clientId);

            var complete = new FastBufferWriter(1, Allocator.Temp);
            complete.WriteValueSafe((byte)MessageType.SyncComplete);
            SendBody(clientId, complete);

            OnClientConnectedCallback?.Invoke(clientId);
        }

        private void DropClient(ulong clientId)
        {
            m_Clients.Remove(clientId);
            if (!m_ConnectedClientsIds.Remove(clientId))
            {
                return;
            }

            SpawnManager.OnClientLeft(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        internal bool IsRemoteClient(ulong clientId)
        {
            return IsServer && clientId != ServerClientId && m_ConnectedClientsIds.Contains(clientId);
        }

        internal void SendBody(ulong clientId, FastBufferWriter body)
        {
            SendFrame(clientId, body.ToArray());
            body.Dispose();
        }

        // Server: to a client, or to its own queue for its own id. Client: to the server only.
        internal void SendFrame(ulong clientId, byte[] body)
        {
            if (!IsListening)
            {
                return;
            }

            if (IsServer)
            {
                if (clientId == LocalClientId)
                {
                    m_LocalInbox.Add((LocalClientId, body));
                }
                else if (m_ConnectedClientsIds.Contains(clientId) && m_Clients.TryGetValue(clientId, out LoopbackConnection client))
                {
                    client.Send(body, body.Length);
                }
                else
                {
                    Debug.LogWarning($"[Netcode] Trying to send a message to client {clientId} which is not connected.");
                }

                return;
            }

            if (clientId != ServerClientId)
            {
                Debug.LogWarning($"[Netcode] A client can only send to the server, not to client {clientId}.");
                return;
            }

            m_Server.Send(body, body.Length);
        }
    }
}
