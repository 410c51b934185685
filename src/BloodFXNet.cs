/*
 * Runs the BloodFX side of a Unity Netcode session: it registers one named message per wire kind,
 * lets clients announce what they can show, and has the host compose a gib and footprint policy
 * that it publishes back. Incoming messages flow Receive → AcceptsFrom and a size check → a copy
 * into the shared receive buffer → Dispatch. Dispatch checks the schema, then routes to the Hello,
 * HelloFeatures or Policy readers, or to a feature handler registered by name. Outgoing feature
 * sends pass TryGetSendableKind and RefusesWriter before Send or SendMany. Tick must be called
 * repeatedly: it keeps the registration alive, republishes a policy marked dirty on the host, and
 * drives Hello retries on a client. All state is static and is cleared whenever the registration
 * comes or goes.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The server-coordinated network half of BloodFX: named-message
    /// registration, the wire protocol of Experience-built BloodVFX clients, and the
    /// host-authored gib and footprint policy. Nothing here changes the host's data or vanilla
    /// behavior; it only gates what Experience-built BloodVFX clients exchange.
    /// </summary>
    internal static class BloodFXNet
    {
        private const string LogPrefix = "[TelviVia.BloodFX.Net] ";
        /// <summary>
        /// Lower bound of the clamp ReadHostInputs applies to the configured gib piece lifetime; a
        /// configured 5 seconds is issued as 10.
        /// </summary>
        private const float MinGibPieceLifetimeSeconds = 10f;
        /// <summary>
        /// Upper bound of that clamp; a configured 400 seconds is issued as 300.
        /// </summary>
        private const float MaxGibPieceLifetimeSeconds = 300f;
        private const string TracePrefix = "Net: ";
        /// <summary>
        /// Compared with each Hello's protocol: a different value adds a note to the announce log,
        /// and ClientReady is never raised for that client.
        /// </summary>
        private const byte ProtocolVersion = 1;
        /// <summary>
        /// Used only in log text here; when the retries stop is decided by HelloSchedule.
        /// </summary>
        private const int MaxHelloAttempts = 15;
        /// <summary>
        /// Passed as the version string of every outgoing Hello; the host logs the received value
        /// as the client's plugin version.
        /// </summary>
        private const string GoreSupportVersion = "1.1.10";

        /// <summary>
        /// One slot per wire kind, indexed by kind.Index. RegisterHandler never fills control
        /// kinds, and Dispatch routes those kinds before it reads this table.
        /// </summary>
        private static readonly BloodFXMessageHandler[] FeatureHandlers = new BloodFXMessageHandler[BloodFXWire.All.Length];
        /// <summary>
        /// Per kind, whether a receive drop has already been logged as a warning; ResetSession
        /// clears it, so each session warns once per kind.
        /// </summary>
        private static readonly bool[] ReceiveDropWarned = new bool[BloodFXWire.All.Length];
        /// <summary>
        /// Per kind, whether a send refusal has already been warned about; ResetSession leaves it
        /// alone, so each kind warns once for the life of the process.
        /// </summary>
        private static readonly bool[] SendRefusalWarned = new bool[BloodFXWire.All.Length];
        /// <summary>
        /// Host-side record of connected clients and what each one announced; policy decisions,
        /// recipient lists and gap reports all read it.
        /// </summary>
        private static readonly BloodFXCapabilityRegistry Peers = new BloodFXCapabilityRegistry();
        /// <summary>
        /// Host-side holder of the current issued policy and its epoch; Apply reports whether a
        /// newly composed policy replaced it.
        /// </summary>
        private static readonly BloodFXPolicyAuthority Authority = new BloodFXPolicyAuthority();
        /// <summary>
        /// Client-side copy of the newest policy accepted from the host; Policy returns it when
        /// this machine is not the server.
        /// </summary>
        private static readonly BloodFXClientPolicy ReceivedPolicy = new BloodFXClientPolicy();
        private static readonly BloodFXHelloSchedule HelloSchedule = new BloodFXHelloSchedule();
        /// <summary>
        /// Sized to the largest of the Hello, HelloFeatures and eight Policy payload ceilings, so
        /// any control message fits. It is shared and rewritten for every control message, so each
        /// Write must be sent before the next Write.
        /// </summary>
        private static readonly BloodFXWireWriter ControlWriter = new BloodFXWireWriter(
            Math.Max(BloodFXWire.Hello.MaxPayloadBytes,
                Math.Max(BloodFXWire.HelloFeatures.MaxPayloadBytes,
                    Math.Max(BloodFXWire.Policy.MaxPayloadBytes,
                        Math.Max(BloodFXWire.PolicyV2.MaxPayloadBytes,
                            Math.Max(BloodFXWire.PolicyV3.MaxPayloadBytes,
                                Math.Max(BloodFXWire.PolicyV4.MaxPayloadBytes,
                                    Math.Max(Math.Max(
                                        BloodFXWire.PolicyV5.MaxPayloadBytes,
                                        BloodFXWire.PolicyV6.MaxPayloadBytes),
                                        Math.Max(
                                            BloodFXWire.PolicyV7.MaxPayloadBytes,
                                            BloodFXWire.PolicyV8.MaxPayloadBytes)))))))));
        /// <summary>
        /// Reused recipient lists, cleared before each fill, so a publish does not allocate new
        /// lists.
        /// </summary>
        private static readonly List<ulong> PolicyRecipients = new List<ulong>();
        private static readonly List<ulong> GibRulesRecipients = new List<ulong>();
        private static readonly List<ulong> FeatureRecipients = new List<ulong>();
        /// <summary>
        /// Scratch lists filled by the config parsers with names they could not use; they are
        /// cleared before each parse.
        /// </summary>
        private static readonly List<string> IgnoredCauses = new List<string>();
        private static readonly List<string> IgnoredPartialCauses = new List<string>();
        private static readonly List<string> IgnoredLimbs = new List<string>();
        private static readonly System.Random SaltSource = new System.Random();

        /// <summary>
        /// Static initialization runs CreateRegistration, which builds the handlers and subscribes
        /// OnRegistered and OnUnregistering; the fields it touches through those paths are declared
        /// above it.
        /// </summary>
        private static readonly BloodFXNamedMessageRegistration Registration = CreateRegistration();

        /// <summary>
        /// Sized to the largest payload of any kind and reused by every receive. A handler's reader
        /// points into it, so the data is only valid during that dispatch.
        /// </summary>
        private static byte[] _receiveBuffer = new byte[BloodFXWire.LargestMaxPayloadBytes];
        /// <summary>
        /// Mixed into the gore and gib rule inputs. The host draws a new value each time a round is
        /// cleared and each time the session resets, which changes what gets composed.
        /// </summary>
        private static uint _roundSalt = NextSalt();
        /// <summary>
        /// The NetworkManager that currently holds the connect and disconnect callbacks, or null;
        /// this lets Attach and Detach avoid double subscription.
        /// </summary>
        private static NetworkManager _callbacksOn;
        private static bool _initialized;
        /// <summary>
        /// Set by config changes and round clears; the host's Tick consumes it by recomputing and
        /// publishing.
        /// </summary>
        private static bool _policyDirty;
        /// <summary>
        /// The last cause text already warned about; a warning is logged once per distinct text
        /// instead of on every recompute. The next two fields work the same way for their settings.
        /// </summary>
        private static string _causesWarnedFor;
        private static string _partialCausesWarnedFor;
        private static string _limbsWarnedFor;
        private static bool _unknownNameWarned;

        internal static event Action<ulong, BloodFXCapabilities> ClientReady;
        internal static event Action<ulong> ClientLeft;
        internal static event Action RoundCleared;
        internal static event Action SessionReset;

        internal static bool IsHost
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                return network != null && network.IsListening && network.IsServer;
            }
        }

        internal static bool IsClientConnected
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                return network != null && network.IsListening && network.IsConnectedClient;
            }
        }

        /// <summary>
        /// Not listening gives NotAllowed; a client returns the host's policy it received; the host
        /// returns its own issued one.
        /// </summary>
        internal static BloodFXPolicy Policy
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsListening)
                {
                    return BloodFXPolicy.NotAllowed;
                }

                if (!network.IsServer)
                {
                    return ReceivedPolicy.Current;
                }

                return Authority.Current;
            }
        }

        /// <summary>
        /// Only the host keeps a record of issued epochs, so a client always gets false and a
        /// default policy.
        /// </summary>
        internal static bool TryGetIssuedPolicy(uint epoch, out BloodFXPolicy policy)
        {
            if (IsHost)
            {
                return Authority.TryGetIssued(epoch, out policy);
            }

            policy = default;
            return false;
        }

        /// <summary>
        /// GibRules is always claimed. Gib assets add Gib plus one bit per registered gib kind.
        /// Footprint assets add Footprint, and HeadBody needs both gib assets and a registered
        /// prefab. Example: gib assets without footprint assets gives GibRules, Gib and the kind
        /// bits.
        /// </summary>
        internal static BloodFXCapabilities LocalCapabilities
        {
            get
            {
                BloodFXCapabilities capabilities = BloodFXCapabilities.GibRules;
                bool hasGibAssets = BloodFXAssets.HasGibAssets;
                if (hasGibAssets)
                {
                    capabilities |= BloodFXCapabilities.Gib |
                        BloodFXKindCapabilities.ForKindMask(BloodFXGibKindRegistry.RegisteredMask);
                }

                if (BloodFXAssets.HasFootprintAssets)
                {
                    capabilities |= BloodFXCapabilities.Footprint;
                }

                if (hasGibAssets && BloodFXHeadBodyPrefab.IsRegistered)
                {
                    capabilities |= BloodFXCapabilities.HeadBody;
                }

                return capabilities;
            }
        }

        internal static BloodFXFeatures LocalFeatures
        {
            get
            {
                // The tear and corpse flags are set only when gib assets exist and some handler is
                // registered for that wire kind, so unregistering a handler withdraws the feature
                // from the next Hello.
                return BloodFXHelloFeatures.ForLocal(
                    LocalCapabilities,
                    BloodFXAssets.HasGibAssets && FeatureHandlers[BloodFXWire.GibTear.Index] != null,
                    BloodFXAssets.HasGibAssets && FeatureHandlers[BloodFXWire.GibCorpse.Index] != null);
            }
        }

        /// <summary>
        /// Runs once. Setting handlers only mark the policy dirty, so a burst of setting changes
        /// leads to a single recompute on the next Tick.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            BloodFXBootstrap.Enabled.SettingChanged += OnPolicySettingChanged;
            BloodFXBootstrap.GoreDeaths.SettingChanged += OnPolicySettingChanged;
            BloodFXBootstrap.GibDeathCauses.SettingChanged += OnPolicySettingChanged;
            BloodFXBootstrap.GibPieceLifetimeSeconds.SettingChanged += OnPolicySettingChanged;
            BloodFXBootstrap.BloodyFootprintsEnabled.SettingChanged += OnPolicySettingChanged;
            BloodFXBootstrap.GibRuleConfig.SubscribeSettingChanged(OnPolicySettingChanged);
            BloodFXBootstrap.GibImpactConfig.SubscribeSettingChanged(OnPolicySettingChanged);
        }

        /// <summary>
        /// Order matters: registration is ensured first, and nothing else runs until it holds. The
        /// host then publishes a dirty policy, and only a client drives Hellos.
        /// </summary>
        internal static void Tick()
        {
            EnsureRegistered();
            if (!Registration.IsRegistered)
            {
                return;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null)
            {
                return;
            }

            if (network.IsServer)
            {
                if (_policyDirty)
                {
                    RecomputeAndPublish(network);
                }

                return;
            }

            TickHello(network);
        }

        /// <summary>
        /// Reports whether Netcode is shutting down or the game is disconnecting, so the
        /// registration can take the ending session into account.
        /// </summary>
        internal static void EnsureRegistered()
        {
            NetworkManager network = NetworkManager.Singleton;
            GameNetworkManager game = GameNetworkManager.Instance;
            bool endingSession = network != null &&
                (network.ShutdownInProgress || (game != null && game.isDisconnecting));
            Registration.EnsureRegistered(endingSession);
        }

        internal static void OnLocalDisconnect()
        {
            Registration.Detach();
        }

        /// <summary>
        /// On the host a fresh salt changes the composed inputs, and the dirty flag makes the next
        /// Tick recompute and publish. Subscribers run afterward on every machine.
        /// </summary>
        internal static void RaiseRoundCleared()
        {
            if (IsHost)
            {
                _roundSalt = NextSalt();
                _policyDirty = true;
            }

            RaiseAll(RoundCleared, "RoundCleared");
        }

        /// <summary>
        /// Unknown names and control kinds are refused with false. A later registration for the
        /// same name replaces the earlier handler.
        /// </summary>
        internal static bool RegisterHandler(string wireName, BloodFXMessageHandler handler)
        {
            if (!TryGetFeatureKind(wireName, out BloodFXWireKind kind))
            {
                return false;
            }

            FeatureHandlers[kind.Index] = handler;
            return true;
        }

        /// <summary>
        /// Clears the slot only when it still holds an equal delegate, so a stale unregister cannot
        /// remove a handler registered after it.
        /// </summary>
        internal static void UnregisterHandler(string wireName, BloodFXMessageHandler handler)
        {
            if (BloodFXWire.TryGetKind(wireName, out BloodFXWireKind kind) &&
                FeatureHandlers[kind.Index] == handler)
            {
                FeatureHandlers[kind.Index] = null;
            }
        }

        internal static bool SendToServer(string wireName, byte[] payload, int length)
        {
            if (!TryGetSendableKind(wireName, BloodFXWireDirection.ToServer, payload, length, out BloodFXWireKind kind))
            {
                return false;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                return false;
            }

            // On the host the payload does not go on the wire. It is dispatched in place with the
            // host's own client id as sender, and true is returned even if the handler then fails.
            if (network.IsServer)
            {
                Dispatch(in kind, network.LocalClientId, payload, length);
                return true;
            }

            return network.IsConnectedClient &&
                   Send(network, in kind, NetworkManager.ServerClientId, payload, length);
        }

        /// <summary>
        /// A missing or overflowed writer is refused before its buffer is read.
        /// </summary>
        internal static bool SendToServer(string wireName, BloodFXWireWriter writer)
        {
            return !RefusesWriter(wireName, writer) && SendToServer(wireName, writer.Buffer, writer.Length);
        }

        /// <summary>
        /// Host only. The payload goes in one send to every peer the registry reports as holding
        /// the required capabilities, except exceptClientId; false when nobody qualifies or the
        /// send fails.
        /// </summary>
        internal static bool SendToClients(string wireName, byte[] payload, int length, BloodFXCapabilities required, ulong? exceptClientId = null)
        {
            if (!TryGetSendableKind(wireName, BloodFXWireDirection.ToClients, payload, length, out BloodFXWireKind kind))
            {
                return false;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return false;
            }

            FeatureRecipients.Clear();
            Peers.CollectCapable(required, exceptClientId, FeatureRecipients);
            return FeatureRecipients.Count > 0 &&
                   SendMany(network, in kind, FeatureRecipients, payload, length);
        }

        internal static bool SendToClients(string wireName, BloodFXWireWriter writer, BloodFXCapabilities required, ulong? exceptClientId = null)
        {
            return !RefusesWriter(wireName, writer) &&
                   SendToClients(wireName, writer.Buffer, writer.Length, required, exceptClientId);
        }

        /// <summary>
        /// Same as above, but recipients must also hold the given features, and no client is
        /// excluded.
        /// </summary>
        internal static bool SendToClients(string wireName, BloodFXWireWriter writer, BloodFXCapabilities required, BloodFXFeatures features)
        {
            if (RefusesWriter(wireName, writer) ||
                !TryGetSendableKind(wireName, BloodFXWireDirection.ToClients, writer.Buffer, writer.Length, out BloodFXWireKind kind))
            {
                return false;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return false;
            }

            FeatureRecipients.Clear();
            Peers.CollectCapable(required, features, null, FeatureRecipients);
            return FeatureRecipients.Count > 0 &&
                   SendMany(network, in kind, FeatureRecipients, writer.Buffer, writer.Length);
        }

        internal static BloodFXFeatures FeaturesOf(ulong clientId)
        {
            return Peers.FeaturesOf(clientId);
        }

        /// <summary>
        /// Off the host, this answers true, so callers treat an unknown network as lacking the
        /// features.
        /// </summary>
        internal static bool HasFeatureGap(BloodFXFeatures required)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return true;
            }

            return Peers.FindFeatureGap(required, network.ConnectedClientsIds, NetworkManager.ServerClientId, out _);
        }

        /// <summary>
        /// Refuses the host's own id, since the host does not message itself over the wire;
        /// loopback goes through SendToServer instead.
        /// </summary>
        internal static bool SendToClient(ulong clientId, string wireName, byte[] payload, int length)
        {
            if (!TryGetSendableKind(wireName, BloodFXWireDirection.ToClients, payload, length, out BloodFXWireKind kind))
            {
                return false;
            }

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer || clientId == network.LocalClientId)
            {
                return false;
            }

            return Send(network, in kind, clientId, payload, length);
        }

        internal static bool SendToClient(ulong clientId, string wireName, BloodFXWireWriter writer)
        {
            return !RefusesWriter(wireName, writer) &&
                   SendToClient(clientId, wireName, writer.Buffer, writer.Length);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, and does nothing off the host or when
        /// into is null.
        /// </summary>
        internal static void CollectRecipients(BloodFXCapabilities required, ulong? exceptClientId, List<ulong> into)
        {
            if (into != null && IsHost)
            {
                Peers.CollectCapable(required, exceptClientId, into);
            }
        }

        internal static bool TryGetPeer(ulong clientId, out BloodFXPeerInfo info)
        {
            if (IsHost)
            {
                return Peers.TryGet(clientId, out info);
            }

            info = default;
            return false;
        }

        /// <summary>
        /// The host's own id answers with the locally registered gib kinds. A peer answers with the
        /// kind bits of its announced capabilities, and an unknown peer or a non-host machine
        /// answers 0.
        /// </summary>
        internal static byte VictimKindMask(ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return 0;
            }

            if (clientId == network.LocalClientId)
            {
                return BloodFXGibKindRegistry.RegisteredMask;
            }

            if (!Peers.TryGet(clientId, out BloodFXPeerInfo peer))
            {
                return 0;
            }

            return BloodFXKindCapabilities.KindMaskOf(peer.Capabilities);
        }

        internal static BloodFXFeatures VictimFeatures(ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer)
            {
                return BloodFXFeatures.None;
            }

            if (clientId != network.LocalClientId)
            {
                return Peers.FeaturesOf(clientId);
            }

            return LocalFeatures;
        }

        /// <summary>
        /// Checks the slot against allPlayerScripts and reads the slot object's NetworkObject owner
        /// when there is one. BloodFXSlotClaim then decides from the sender, the player's client
        /// id, that owner and the client list.
        /// </summary>
        internal static bool SenderOwnsSlot(ulong senderClientId, int slot)
        {
            var scene = StartOfRound.Instance;
            if (scene == null || scene.allPlayerScripts == null || scene.ClientPlayerList == null ||
                slot < 0 || slot >= scene.allPlayerScripts.Length)
            {
                return false;
            }

            PlayerControllerB player = scene.allPlayerScripts[slot];
            if (player == null)
            {
                return false;
            }

            ulong? objectOwner = null;
            if (scene.allPlayerObjects != null && slot < scene.allPlayerObjects.Length &&
                scene.allPlayerObjects[slot] != null)
            {
                NetworkObject networkObject = scene.allPlayerObjects[slot].GetComponent<NetworkObject>();
                if (networkObject != null)
                {
                    objectOwner = networkObject.OwnerClientId;
                }
            }

            return BloodFXSlotClaim.SenderOwnsSlot(
                senderClientId, NetworkManager.ServerClientId, slot, player.actualClientId, objectOwner, scene.ClientPlayerList);
        }

        internal static BloodFXPeerGap HeadBodySpawnGap(out ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Off the host there are no peer records, so it reports Silent against the server id.
            if (network == null || !network.IsListening || !network.IsServer)
            {
                clientId = NetworkManager.ServerClientId;
                return BloodFXPeerGap.Silent;
            }

            return BloodFXHeadBodyRules.SpawnGap(Peers, network.ConnectedClientsIds, NetworkManager.ServerClientId, out clientId);
        }

        internal static bool IsHeadBodyVisibleTo(ulong clientId, bool noPickup)
        {
            return BloodFXHeadBodyRules.IsVisibleTo(clientId, NetworkManager.ServerClientId, Peers, noPickup);
        }

        private static BloodFXNamedMessageRegistration CreateRegistration()
        {
            var handlers = new BloodFXNamedMessageHandler[BloodFXWire.All.Length];
            for (int i = 0; i < handlers.Length; i++)
            {
                // A for-loop variable is shared by every closure made in the loop, so each handler
                // needs its own copy to route to its own kind instead of to handlers.Length.
                int index = i;
                handlers[i] = new BloodFXNamedMessageHandler(
                    BloodFXWire.All[i].Name,
                    (sender, reader) => Receive(index, sender, reader));
            }

            var registration = new BloodFXNamedMessageRegistration("BloodFX network", handlers);
            registration.Registered += OnRegistered;
            registration.Unregistering += OnUnregistering;
            return registration;
        }

        /// <summary>
        /// Session state is cleared first. On a host, the clients already connected are recorded
        /// and a policy is published at once, since their connect callbacks may have fired before
        /// the callbacks were attached.
        /// </summary>
        private static void OnRegistered(NetworkManager network)
        {
            ResetSession();
            if (network.IsServer)
            {
                AttachHostCallbacks(network);
                IReadOnlyList<ulong> connected = network.ConnectedClientsIds;
                for (int i = 0; i < connected.Count; i++)
                {
                    Peers.MarkConnected(connected[i]);
                }

                RecomputeAndPublish(network);
            }

            BloodFXBootstrap.Trace(TracePrefix + "Handlers registered as " + (network.IsServer ? "host." : "client."));
        }

        /// <summary>
        /// Callbacks are detached before the reset, so no connect event can touch the registry
        /// while it is being cleared.
        /// </summary>
        private static void OnUnregistering(NetworkManager network)
        {
            DetachHostCallbacks();
            ResetSession();
            BloodFXBootstrap.Trace(TracePrefix + "Handlers unregistered; session state cleared.");
        }

        /// <summary>
        /// Clears everything one session owns and draws a new salt. Send-refusal flags, the
        /// unknown-name flag and the warned-for texts survive into the next session.
        /// </summary>
        private static void ResetSession()
        {
            Peers.Reset(NetworkManager.ServerClientId);
            Authority.Reset();
            ReceivedPolicy.Reset();
            HelloSchedule.Reset();
            _policyDirty = false;
            _roundSalt = NextSalt();
            Array.Clear(ReceiveDropWarned, 0, ReceiveDropWarned.Length);
            RaiseAll(SessionReset, "SessionReset");
        }

        // The only host-side connection signals, taken only while Registration is registered on
        // a host. Detached the instant the registration unregisters.
        private static void AttachHostCallbacks(NetworkManager network)
        {
            // The same manager is left alone so callbacks are never added twice; another manager
            // first loses its subscriptions.
            if (ReferenceEquals(_callbacksOn, network))
            {
                return;
            }

            DetachHostCallbacks();
            network.OnClientConnectedCallback += OnClientConnected;
            network.OnClientDisconnectCallback += OnClientDisconnected;
            _callbacksOn = network;
        }

        private static void DetachHostCallbacks()
        {
            // The field is cleared before unsubscribing, so a repeat call finds nothing.
            // Exceptions from a torn-down manager are swallowed.
            NetworkManager network = _callbacksOn;
            _callbacksOn = null;
            if (network == null)
            {
                return;
            }

            try
            {
                network.OnClientConnectedCallback -= OnClientConnected;
                network.OnClientDisconnectCallback -= OnClientDisconnected;
            }
            catch
            {
            }
        }

        private static void OnClientConnected(ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            // The host's own id is ignored because the host is never a peer in the registry.
            if (network == null || !network.IsServer || clientId == NetworkManager.ServerClientId)
            {
                return;
            }

            // An arriving capable peer can complete the network while a round is open, so the
            // verdict is recomputed now; the newcomer is starting its scene and sends its Hello
            // later, and a policy that arrived first would just be dropped there.
            if (!Peers.MarkConnected(clientId))
            {
                return;
            }

            BloodFXBootstrap.Trace($"{TracePrefix}Client {clientId} connected; policy re-evaluated before its Hello.");
            RecomputeAndPublish(network);
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || clientId == NetworkManager.ServerClientId)
            {
                return;
            }

            // An id that was never recorded is skipped. Otherwise the policy is recomputed before
            // ClientLeft subscribers run, so they see the verdict without this client.
            if (!Peers.Remove(clientId))
            {
                return;
            }

            BloodFXBootstrap.Trace($"{TracePrefix}Client {clientId} left; policy re-evaluated.");
            RecomputeAndPublish(network);
            RaiseClientLeft(clientId);
        }

        private static void OnHello(ulong sender, ref BloodFXWireReader reader)
        {
            // A malformed Hello is dropped without touching the registry.
            if (!BloodFXHello.TryRead(ref reader, out BloodFXHello hello))
            {
                WarnReceiveDrop(BloodFXWire.Hello, sender, "malformed Hello");
                return;
            }

            NetworkManager network = NetworkManager.Singleton;
            // Announce compares this Hello with the stored one. Retries of the same Hello give
            // Unchanged, which keeps the info log and ClientReady from repeating.
            BloodFXAnnounceResult result = Peers.Announce(sender, hello);
            if (result != BloodFXAnnounceResult.Unchanged)
            {
                string note = hello.Protocol == ProtocolVersion
                    ? string.Empty
                    : $" It speaks protocol {hello.Protocol}, this host " +
                      $"{ProtocolVersion}: gib deaths stay off " +
                      $"while it is connected.";
                BloodFXBootstrap.Log?.LogInfo(
                    $"{LogPrefix}Client {sender} announced BloodVFX '{hello.PluginVersion}' " +
                    $"(protocol {hello.Protocol}, capabilities {hello.Capabilities}).{note}");
            }

            // A changed verdict already re-published; otherwise only the welcome for the
            // announcing client is owed here.
            if (!RecomputeAndPublish(network))
            {
                SendPolicyTo(network, sender);
            }

            // ClientReady fires only for a new or changed announcement at this host's protocol; a
            // mismatched client is logged but never reported ready.
            if (result != BloodFXAnnounceResult.Unchanged &&
                hello.Protocol == ProtocolVersion)
            {
                RaiseClientReady(sender, hello.Capabilities);
            }
        }

        private static void OnHelloFeatures(ulong sender, ref BloodFXWireReader reader)
        {
            if (!BloodFXHelloFeatures.TryRead(ref reader, out BloodFXHelloFeatures hello))
            {
                WarnReceiveDrop(BloodFXWire.HelloFeatures, sender, "malformed HelloFeatures");
                return;
            }

            // Returns quietly when the registry reports no change, so repeated HelloFeatures cost
            // nothing.
            if (!Peers.AnnounceFeatures(sender, hello.Features))
            {
                return;
            }

            BloodFXBootstrap.Log?.LogInfo(
                $"{LogPrefix}Client {sender} announced features {hello.Features}.");
            RecomputeAndPublish(NetworkManager.Singleton);
        }

        // Recomputes the verdict, rewrites the authority, and publishes when it changed.
        // Returns whether it published.
        private static bool RecomputeAndPublish(NetworkManager network)
        {
            // Cleared first because this call consumes any pending setting change, whatever the
            // outcome.
            _policyDirty = false;

            BloodFXPolicyInputs inputs = ReadHostInputs();
            BloodFXGibVerdict verdict;
            BloodFXPolicy composed = BloodFXPolicyDecision.Decide(in inputs, Peers, out verdict);
            // False means the composed policy matches the current one, so nothing is logged or
            // sent.
            if (!Authority.Apply(in composed))
            {
                return false;
            }

            BloodFXPolicy issued = Authority.Current;
            BloodFXBootstrap.Log?.LogInfo(
                $"{LogPrefix}Policy epoch {issued.Epoch}: gib deaths " +
                $"{(issued.GibAllowed ? "allowed" : "off")} ({ExplainVerdict(verdict)}), " +
                $"causes {BloodFXGibCauses.Describe(issued.CauseMask)}, " +
                $"{DescribeRules(in issued, ExplainImpact(in inputs, issued))}" +
                $"gib piece lifetime {issued.GibPieceLifetimeSeconds:0.#}s, " +
                $"footprint relay {(issued.HostRelaysFootprints ? "on" : "off")}.");

            PolicyRecipients.Clear();
            GibRulesRecipients.Clear();
            // Announced peers without GibRules go into the first list and get only the legacy
            // Policy; peers with GibRules get the V2 to V8 set, matching how SendPolicyTo splits
            // one client.
            Peers.PartitionAnnounced(BloodFXCapabilities.GibRules, PolicyRecipients, GibRulesRecipients);

            // Each recipient keeps only the newest payload it can decode; an older BloodFX
            // ignores every newer-capability name and may accept the compatibility Policy.
            if (PolicyRecipients.Count > 0)
            {
                issued.Write(ControlWriter);
                SendMany(network, BloodFXWire.Policy, PolicyRecipients, ControlWriter.Buffer, ControlWriter.Length);
            }

            if (GibRulesRecipients.Count > 0)
            {
                // Each version is written into the shared ControlWriter and sent before the next
                // overwrites it, going from V8 down to V2. The result stays true even if a send
                // failed.
                issued.WriteV8(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV8, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV7(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV7, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV6(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV6, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV5(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV5, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV4(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV4, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV3(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV3, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);

                issued.WriteV2(ControlWriter);
                SendMany(network, BloodFXWire.PolicyV2, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);
            }

            return true;
        }

        private static void SendPolicyTo(NetworkManager network, ulong clientId)
        {
            // A client not found in the registry gets the legacy Policy, like one that lacks
            // GibRules.
            BloodFXPolicy policy = Authority.Current;
            if (Peers.TryGet(clientId, out BloodFXPeerInfo peer) &&
                peer.Has(BloodFXCapabilities.GibRules))
            {
                policy.WriteV8(ControlWriter);
                Send(network, BloodFXWire.PolicyV8, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV7(ControlWriter);
                Send(network, BloodFXWire.PolicyV7, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV6(ControlWriter);
                Send(network, BloodFXWire.PolicyV6, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV5(ControlWriter);
                Send(network, BloodFXWire.PolicyV5, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV4(ControlWriter);
                Send(network, BloodFXWire.PolicyV4, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV3(ControlWriter);
                Send(network, BloodFXWire.PolicyV3, clientId, ControlWriter.Buffer, ControlWriter.Length);
                policy.WriteV2(ControlWriter);
                Send(network, BloodFXWire.PolicyV2, clientId, ControlWriter.Buffer, ControlWriter.Length);
            }
            else
            {
                policy.Write(ControlWriter);
                Send(network, BloodFXWire.Policy, clientId, ControlWriter.Buffer, ControlWriter.Length);
            }
        }

        // The gib side of the composition.
        private static BloodFXPolicyInputs ReadHostInputs()
        {
            // Only Custom mode reads the detailed gore settings; other modes pass default and
            // leave the inputs to BloodFXGoreDeaths.ForHost.
            BloodFXGoreDeathsMode mode = BloodFXGoreDeaths.Parse(BloodFXBootstrap.GoreDeaths.Value);
            bool serverEnabled = BloodFXBootstrap.Enabled.Value;
            // Impact tears count only when the host itself has the feature, which needs gib assets
            // and a registered tear handler.
            bool hostImpactTears =
                (LocalFeatures & BloodFXFeatures.GibImpactTear) != 0;

            BloodFXGoreInputs gore = BloodFXGoreDeaths.ForHost(
                mode,
                serverEnabled,
                mode == BloodFXGoreDeathsMode.Custom
                    ? ReadCustomGore(serverEnabled, hostImpactTears)
                    : default,
                _roundSalt,
                BloodFXGibKindRegistry.RegisteredMask,
                hostImpactTears,
                BloodFXGibCauses.SupportedByName);

            return new BloodFXPolicyInputs(
                gore.GibDeathsEnabled,
                BloodFXAssets.HasGibAssets,
                BloodFXBootstrap.BloodyFootprintsEnabled.Value,
                gore.CauseMask,
                Mathf.Clamp(BloodFXBootstrap.GibPieceLifetimeSeconds.Value,
                    MinGibPieceLifetimeSeconds,
                    MaxGibPieceLifetimeSeconds),
                in gore.Rules,
                in gore.Impact,
                in gore.Allowances);
        }

        private static BloodFXGoreInputs ReadCustomGore(bool enabled, bool impactTears)
        {
            // A null setting is treated as empty text. Unsupported names are collected in
            // IgnoredCauses, and the warning repeats only after the text changes.
            string causesText = BloodFXBootstrap.GibDeathCauses.Value ?? string.Empty;
            IgnoredCauses.Clear();
            uint causeMask = BloodFXCauseMask.Parse(
                causesText, BloodFXGibCauses.SupportedByName, IgnoredCauses);
            if (IgnoredCauses.Count > 0 &&
                !string.Equals(causesText, _causesWarnedFor, StringComparison.Ordinal))
            {
                _causesWarnedFor = causesText;
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}'Deaths That Burst The Body' lists " +
                    $"{BloodFXGibCauses.ExplainIgnored(IgnoredCauses)}, which cannot burst a body; " +
                    $"ignored. Supported: {BloodFXGibCauses.SupportedNames}.");
            }

            BloodFXGibRuleConfig rulesConfig = BloodFXBootstrap.GibRuleConfig;
            IgnoredPartialCauses.Clear();
            IgnoredLimbs.Clear();
            // Reads the rules with the current round salt and registered kinds, and collects
            // unusable partial causes and limb names for the two warnings below.
            BloodFXGibRules rules = rulesConfig.Read(
                _roundSalt,
                BloodFXGibKindRegistry.RegisteredMask,
                BloodFXGibCauses.SupportedByName,
                IgnoredPartialCauses,
                IgnoredLimbs);

            string partialCausesText =
                rulesConfig.PartialCauses.Value ?? string.Empty;
            if (IgnoredPartialCauses.Count > 0 &&
                !string.Equals(partialCausesText, _partialCausesWarnedFor, StringComparison.Ordinal))
            {
                _partialCausesWarnedFor = partialCausesText;
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}'Limb Loss Deaths' lists " +
                    $"{BloodFXGibCauses.ExplainIgnored(IgnoredPartialCauses)}, which gore deaths do not " +
                    $"support; ignored. Supported: {BloodFXGibCauses.SupportedNames}.");
            }

            string limbsText = rulesConfig.PartialLimbs.Value ?? string.Empty;
            if (IgnoredLimbs.Count > 0 &&
                !string.Equals(limbsText, _limbsWarnedFor, StringComparison.Ordinal))
            {
                _limbsWarnedFor = limbsText;
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}'Limbs That Can Come Off' lists " +
                    $"{string.Join(", ", IgnoredLimbs)}, which are not limbs; ignored. " +
                    $"Limbs: head, arm, leg.");
            }

            return new BloodFXGoreInputs(
                enabled,
                causeMask,
                in rules,
                impactTears ? BloodFXBootstrap.GibImpactConfig.Read() : BloodFXGibImpactRules.Off,
                rulesConfig.ReadAllowances());
        }

        private static string DescribeRules(in BloodFXPolicy policy, string impactNote = "")
        {
            // A policy without rules gets a fixed note. Every branch ends in ", " because callers
            // append the next fragment.
            if (!policy.HasRules)
            {
                return "no gib rules (an older host: no gib deaths), ";
            }

            BloodFXGibRules rules = policy.Rules;
            return $"gib rules (death chance {rules.DeathChance}%, partial causes " +
                $"{BloodFXGibCauses.Describe(rules.PartialCauseMask)} " +
                $"at {rules.PartialChance}% on {BloodFXGibLimbList.Describe(rules.PartialLimbs)}, " +
                $"sources {rules.DescribeSources()}, velocity {rules.DescribeVelocity()}), " +
                $"impact tears {(policy.HasImpactRules ? policy.Impact.Describe() : "none (Policy.v3)")}" +
                $"{impactNote}, source allowances " +
                $"{(policy.HasAllowances ? policy.Allowances.Describe() : "none (Policy.v4 or older)")}, ";
        }

        // Names the one reason the host's locally enabled impact tears did not reach the issued
        // policy, so "impact tears off" is not a wire failure to chase.
        private static string ExplainImpact(in BloodFXPolicyInputs inputs, in BloodFXPolicy issued)
        {
            // Returns nothing when the host has impact tears off locally or they made it into the
            // issued policy; otherwise it gives the first reason found.
            if (!inputs.Impact.IsOn || issued.Impact.IsOn)
            {
                return string.Empty;
            }

            if (!issued.GibAllowed)
            {
                return " (they follow gib deaths)";
            }

            // No gap found means no client accounts for the loss, so nothing is added.
            if (!Peers.FindFeatureGap(BloodFXFeatures.GibImpactTear, out ulong gappedClient))
            {
                return string.Empty;
            }

            return $" (client {gappedClient} runs a BloodVFX without them)";
        }

        private static uint NextSalt()
        {
            // Random.Next gives a 31-bit value. Shifting it left fills bits 1 to 31, and XOR with
            // a second draw fills bit 0. Example: first 3, second 5 gives (3 << 1) ^ 5 = 3.
            return unchecked((uint)((SaltSource.Next() << 1) ^ SaltSource.Next()));
        }

        private static string ExplainVerdict(BloodFXGibVerdict verdict)
        {
            // The peer verdicts name the client the registry reports as the first gap. The default
            // branch covers silent, protocol-mismatch and missing-kit peers, and any other verdict
            // falls to "no gib kit".
            switch (verdict)
            {
                case BloodFXGibVerdict.Allowed:
                    return "every client can show them";
                case BloodFXGibVerdict.HostConfigOff:
                    return "'Blood Effects Enabled' is off or 'Gore Deaths' is Off on the host";
                case BloodFXGibVerdict.HostMissingAssets:
                    return "the host has no complete gib kit";
                case BloodFXGibVerdict.PeerMissingGibRules:
                    Peers.FindGap(BloodFXCapabilities.GibRules, out ulong ruleless);
                    return $"client {ruleless} runs an older BloodFX without gib rules";
                default:
                    Peers.FindGap(BloodFXCapabilities.Gib, out ulong gappedClient);
                    if (verdict == BloodFXGibVerdict.PeerSilent)
                    {
                        return $"client {gappedClient} has not announced a compatible BloodVFX";
                    }

                    if (verdict == BloodFXGibVerdict.PeerProtocolMismatch)
                    {
                        return $"client {gappedClient} speaks another BloodVFX protocol";
                    }

                    return $"client {gappedClient} has no gib kit";
            }
        }

        private static void OnPolicySettingChanged(object sender, EventArgs e)
        {
            // Only marks the policy dirty; the host's next Tick does the recompute, so a setting
            // changed on a client has no effect here.
            _policyDirty = true;
        }

        private static void TickHello(NetworkManager network)
        {
            // Nothing meaningful is owed before the local scene exists; waiting keeps the
            // attempt budget for a real answer window.
            if (!network.IsConnectedClient)
            {
                return;
            }

            var scene = StartOfRound.Instance;
            if (scene == null || scene.localPlayerController == null)
            {
                return;
            }

            // Unscaled time keeps retries on wall-clock pacing even when the game's time scale
            // changes.
            double now = Time.unscaledTime;
            if (HelloSchedule.ShouldSend(now))
            {
                SendHello(network);
                HelloSchedule.OnSent(now);
            }
            else if (HelloSchedule.TryTakeExhausted(now))
            {
                BloodFXBootstrap.Log?.LogInfo(
                    $"{LogPrefix}The host did not answer {MaxHelloAttempts} Hellos (vanilla, an older " +
                    $"BloodVFX, or BloodFX disabled there); gib deaths and footprint relay stay off.");
            }
        }

        private static void SendHello(NetworkManager network)
        {
            // HelloFeatures is written and sent first, then ControlWriter is reused for the Hello.
            new BloodFXHelloFeatures(LocalFeatures).Write(ControlWriter);
            Send(network, BloodFXWire.HelloFeatures, NetworkManager.ServerClientId,
                 ControlWriter.Buffer, ControlWriter.Length);

            var hello = new BloodFXHello(
                ProtocolVersion, LocalCapabilities, GoreSupportVersion);
            hello.Write(ControlWriter);
            // The trace appears only when the Hello send succeeds and shows Attempts + 1 because
            // OnSent has not counted it yet; OnSent runs whether or not the send worked.
            if (Send(network, BloodFXWire.Hello, NetworkManager.ServerClientId,
                     ControlWriter.Buffer, ControlWriter.Length))
            {
                BloodFXBootstrap.Trace(
                    $"{TracePrefix}Hello sent (attempt {HelloSchedule.Attempts + 1}/" +
                    $"{MaxHelloAttempts}, " +
                    $"capabilities {hello.Capabilities}, features {LocalFeatures}).");
            }
        }

        private static void OnPolicy(ulong sender, ref BloodFXWireReader reader, in BloodFXWireKind kind)
        {
            BloodFXPolicy policy;
            bool read;
            string failure;
            // Each Policy kind has its own reader. Any other kind that reaches here is read as the
            // legacy Policy.
            if (kind.Index == BloodFXWire.PolicyV8.Index)
            {
                read = BloodFXPolicy.TryReadV8(ref reader, out policy);
                failure = "malformed Policy.v8";
            }
            else if (kind.Index == BloodFXWire.PolicyV7.Index)
            {
                read = BloodFXPolicy.TryReadV7(ref reader, out policy);
                failure = "malformed Policy.v7";
            }
            else if (kind.Index == BloodFXWire.PolicyV6.Index)
            {
                read = BloodFXPolicy.TryReadV6(ref reader, out policy);
                failure = "malformed Policy.v6";
            }
            else if (kind.Index == BloodFXWire.PolicyV5.Index)
            {
                read = BloodFXPolicy.TryReadV5(ref reader, out policy);
                failure = "malformed Policy.v5";
            }
            else if (kind.Index == BloodFXWire.PolicyV4.Index)
            {
                read = BloodFXPolicy.TryReadV4(ref reader, out policy);
                failure = "malformed Policy.v4";
            }
            else if (kind.Index == BloodFXWire.PolicyV3.Index)
            {
                read = BloodFXPolicy.TryReadV3(ref reader, out policy);
                failure = "malformed Policy.v3";
            }
            else if (kind.Index == BloodFXWire.PolicyV2.Index)
            {
                read = BloodFXPolicy.TryReadV2(ref reader, out policy);
                failure = "malformed Policy.v2";
            }
            else
            {
                read = BloodFXPolicy.TryRead(ref reader, out policy);
                failure = "malformed Policy";
            }

            if (!read)
            {
                WarnReceiveDrop(kind, sender, failure);
                return;
            }

            // Answered, whether or not this Policy replaces the held one: a host that is up
            // does not need any more Hellos.
            HelloSchedule.OnAnswered();
            // Received is true when a policy was already held. Logging happens when none was held
            // before or when the content differs, so repeats of the same content stay quiet.
            bool firstPolicy = ReceivedPolicy.Received;
            BloodFXPolicy previous = ReceivedPolicy.Current;
            // TryApply can refuse the incoming policy against the held epoch and version; the
            // trace shows both.
            if (!ReceivedPolicy.TryApply(in policy))
            {
                BloodFXBootstrap.Trace(
                    $"{TracePrefix}Ignored policy epoch {policy.Epoch} v{policy.Version} (holding epoch " +
                    $"{previous.Epoch} v{previous.Version}).");
                return;
            }

            if (!firstPolicy || !previous.SameContentAs(in policy))
            {
                BloodFXBootstrap.Log?.LogInfo(
                    $"{LogPrefix}Host policy epoch {policy.Epoch}: gib deaths " +
                    $"{(policy.GibAllowed ? "allowed" : "off")}, causes " +
                    $"{BloodFXGibCauses.Describe(policy.CauseMask)}, " +
                    $"{DescribeRules(in policy)}" +
                    $"gib piece lifetime {policy.GibPieceLifetimeSeconds:0.#}s, " +
                    $"footprint relay {(policy.HostRelaysFootprints ? "on" : "off")}.");
            }
        }

        private static void Receive(int index, ulong sender, FastBufferReader reader)
        {
            // The index comes from the closure built in CreateRegistration, so it always names
            // this message's kind.
            BloodFXWireKind kind = BloodFXWire.All[index];

            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                return;
            }

            // The role check runs before any bytes are read, so a misdirected message costs only a
            // warning.
            if (!AcceptsFrom(in kind, network, sender))
            {
                WarnReceiveDrop(kind, sender, "wrong direction for this machine's role");
                return;
            }

            int bytes = reader.Length - reader.Position;
            // Empty payloads are dropped too. Example: a kind with a 64-byte ceiling accepts 1 to
            // 64 bytes and drops 0 or 65.
            if (bytes < 1 || bytes > kind.MaxPayloadBytes)
            {
                // A message over the ceiling is dropped before its payload is ever copied out.
                WarnReceiveDrop(kind, sender, $"payload of {bytes} bytes (ceiling {kind.MaxPayloadBytes})");
                return;
            }

            try
            {
                // ReadBytesSafe takes the buffer by ref. The payload then sits at the start of the
                // shared buffer, and only bytes is passed on.
                reader.ReadBytesSafe(ref _receiveBuffer, bytes);
            }
            catch (Exception ex)
            {
                WarnReceiveDrop(kind, sender, $"unreadable payload ({ex.GetType().Name})");
                return;
            }

            Dispatch(in kind, sender, _receiveBuffer, bytes);
        }

        private static bool AcceptsFrom(in BloodFXWireKind kind, NetworkManager network, ulong sender)
        {
            if (network.IsServer)
            {
                // The host takes to-server kinds only from remote clients; a message claiming the
                // server or its own id is rejected, and loopback goes through SendToServer
                // instead.
                return kind.Allows(BloodFXWireDirection.ToServer) &&
                       sender != NetworkManager.ServerClientId && sender != network.LocalClientId;
            }

            // A peer-to-peer edge would not even arrive addressed here, but a host-relayed one
            // could, and the sender id is what keeps the host authoritative.
            return kind.Allows(BloodFXWireDirection.ToClients) && sender == NetworkManager.ServerClientId;
        }

        // The trust boundary in one place: every payload passes its own kind's schema and exact
        // size rule before a byte of it reaches a message body.
        private static void Dispatch(in BloodFXWireKind kind, ulong sender, byte[] payload, int length)
        {
            BloodFXWireReader reader;
            // TryOpen checks the schema byte and size against this kind before any reader is
            // handed out; host loopback sends come through here too.
            if (!BloodFXWireReader.TryOpen(payload, length, kind.MaxPayloadBytes, kind.Schema, out reader))
            {
                WarnReceiveDrop(kind, sender, "wrong schema byte or size");
                return;
            }

            // Control kinds are handled here and never reach FeatureHandlers.
            if (kind.Index == BloodFXWire.Hello.Index)
            {
                OnHello(sender, ref reader);
                return;
            }

            if (kind.Index == BloodFXWire.HelloFeatures.Index)
            {
                OnHelloFeatures(sender, ref reader);
                return;
            }

            if (kind.Index == BloodFXWire.Policy.Index ||
                kind.Index == BloodFXWire.PolicyV2.Index ||
                kind.Index == BloodFXWire.PolicyV3.Index ||
                kind.Index == BloodFXWire.PolicyV4.Index ||
                kind.Index == BloodFXWire.PolicyV5.Index ||
                kind.Index == BloodFXWire.PolicyV6.Index ||
                kind.Index == BloodFXWire.PolicyV7.Index ||
                kind.Index == BloodFXWire.PolicyV8.Index)
            {
                OnPolicy(sender, ref reader, in kind);
                return;
            }

            // A kind with no registered handler is dropped with only a trace, since a feature may
            // simply be disabled locally.
            BloodFXMessageHandler handler = FeatureHandlers[kind.Index];
            if (handler == null)
            {
                BloodFXBootstrap.Trace($"{TracePrefix}No handler for {kind.Name}; dropped a message from client {sender}.");
                return;
            }

            // A throwing handler is logged and contained, so it cannot break the receive path or
            // later messages.
            try
            {
                handler(sender, ref reader);
            }
            catch (Exception ex)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}Handler for {kind.Name} failed on a message from client {sender}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void WarnReceiveDrop(in BloodFXWireKind kind, ulong sender, string reason)
        {
            string message = $"Dropped {kind.Name} from client {sender}: {reason}.";
            // The first drop of each kind per session is a warning; later drops go to the trace
            // log only.
            if (ReceiveDropWarned[kind.Index])
            {
                BloodFXBootstrap.Trace(TracePrefix + message);
                return;
            }

            ReceiveDropWarned[kind.Index] = true;
            BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}{message} Further drops of this kind are logged only with Debug Logging.");
        }

        private static bool Send(NetworkManager network, in BloodFXWireKind kind, ulong clientId, byte[] payload, int length)
        {
            CustomMessagingManager messaging = network.CustomMessagingManager;
            // A manager that is shutting down or has no messaging manager gets nothing, and the
            // call answers false.
            if (messaging == null || network.ShutdownInProgress)
            {
                return false;
            }

            // A temporary native writer of exactly length bytes, disposed in finally. True means
            // Netcode accepted the message, not that it was delivered.
            var buffer = new FastBufferWriter(length, Allocator.Temp);
            try
            {
                buffer.WriteBytesSafe(payload, length);
                messaging.SendNamedMessage(kind.Name, clientId, buffer, DeliveryFor(in kind));
                return true;
            }
            catch (Exception ex)
            {
                // The other side may already be gone; the next handshake heals it.
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}Sending {kind.Name} to client {clientId} failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private static bool SendMany(NetworkManager network, in BloodFXWireKind kind, List<ulong> clientIds, byte[] payload, int length)
        {
            CustomMessagingManager messaging = network.CustomMessagingManager;
            // Unlike Send, a list send also requires the server, since only the host addresses
            // several clients.
            if (messaging == null || network.ShutdownInProgress || !network.IsServer)
            {
                return false;
            }

            var buffer = new FastBufferWriter(length, Allocator.Temp);
            try
            {
                buffer.WriteBytesSafe(payload, length);
                messaging.SendNamedMessage(kind.Name, clientIds, buffer, DeliveryFor(in kind));
                return true;
            }
            catch (Exception ex)
            {
                BloodFXBootstrap.Log?.LogWarning(
                    $"{LogPrefix}Sending {kind.Name} to {clientIds.Count} client(s) failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private static NetworkDelivery DeliveryFor(in BloodFXWireKind kind)
        {
            // Fragmented kinds use fragmented delivery so payloads larger than one packet can
            // travel; the rest are reliable and sequenced.
            return kind.Fragmented ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced;
        }

        private static bool TryGetFeatureKind(string wireName, out BloodFXWireKind kind)
        {
            // The unknown-name warning fires once per process, whatever name comes next.
            if (!BloodFXWire.TryGetKind(wireName, out kind))
            {
                if (!_unknownNameWarned)
                {
                    _unknownNameWarned = true;
                    BloodFXBootstrap.Log?.LogWarning(
                        $"{LogPrefix}'{wireName}' is not a BloodFX wire name; ignored.");
                }
                return false;
            }

            // Control kinds are reserved for this class's handshake, so feature code can neither
            // send them nor register for them.
            if (BloodFXWire.IsControl(in kind))
            {
                WarnSendRefusal(kind, "it is reserved for the handshake");
                return false;
            }

            return true;
        }

        // Every send entry point passes the same direction and shape gates, so a caller bug cannot
        // put a misdirected or malformed payload on the wire.
        private static bool TryGetSendableKind(string wireName, BloodFXWireDirection direction, byte[] payload, int length, out BloodFXWireKind kind)
        {
            if (!TryGetFeatureKind(wireName, out kind))
            {
                return false;
            }

            // Example: a to-clients kind passed to SendToServer is refused here with a warning.
            if (!kind.Allows(direction))
            {
                WarnSendRefusal(kind, $"it does not travel {direction}");
                return false;
            }

            // IsSendable checks the leading schema byte and the kind's ceiling against the given
            // length.
            if (!BloodFXWire.IsSendable(in kind, payload, length))
            {
                WarnSendRefusal(
                    kind,
                    $"the payload ({length} bytes) must start with schema byte {kind.Schema} " +
                    $"and stay within {kind.MaxPayloadBytes} bytes");
                return false;
            }

            return true;
        }

        // A feature entry point that lost its capability gate may have overflowed its writer; the
        // Send overload that does not check that would transmit the clamped, corrupt buffer.
        private static bool RefusesWriter(string wireName, BloodFXWireWriter writer)
        {
            // A writer is passed only when it exists and has not overflowed.
            if (writer != null && !writer.Overflowed)
            {
                return false;
            }

            // An unknown name still counts as refused, but without a warning, because the caller
            // stops before TryGetFeatureKind runs.
            if (BloodFXWire.TryGetKind(wireName, out BloodFXWireKind kind))
            {
                WarnSendRefusal(kind, writer == null ? "no writer was given" : "its writer overflowed");
            }

            return true;
        }

        private static void WarnSendRefusal(in BloodFXWireKind kind, string reason)
        {
            // Like receive drops, the first refusal per kind is a warning and later ones are
            // traced; these flags are never reset.
            if (SendRefusalWarned[kind.Index])
            {
                BloodFXBootstrap.Trace($"{TracePrefix}Refused to send {kind.Name}: {reason}.");
                return;
            }

            SendRefusalWarned[kind.Index] = true;
            BloodFXBootstrap.Log?.LogWarning($"{LogPrefix}Refused to send {kind.Name}: {reason}.");
        }

        // A subscriber that throws must not take down the round, the connection callbacks, or the
        // other subscribers.
        private static void RaiseAll(Action handlers, string channel)
        {
            if (handlers == null)
            {
                return;
            }

            // Each subscriber is called on its own, so one failure still lets the rest run.
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception ex)
                {
                    LogHandlerFailure(channel, handler, ex);
                }
            }
        }

        private static void RaiseClientReady(ulong clientId, BloodFXCapabilities capabilities)
        {
            // The event is copied to a local first, so subscribers added or removed during the
            // loop do not change this raise.
            Action<ulong, BloodFXCapabilities> handlers = ClientReady;
            if (handlers == null)
            {
                return;
            }

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<ulong, BloodFXCapabilities>)handler)(clientId, capabilities);
                }
                catch (Exception ex)
                {
                    LogHandlerFailure("ClientReady", handler, ex);
                }
            }
        }

        private static void RaiseClientLeft(ulong clientId)
        {
            Action<ulong> handlers = ClientLeft;
            if (handlers == null)
            {
                return;
            }

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<ulong>)handler)(clientId);
                }
                catch (Exception ex)
                {
                    LogHandlerFailure("ClientLeft", handler, ex);
                }
            }
        }

        private static void LogHandlerFailure(string channel, Delegate handler, Exception ex)
        {
            // The handler's method name identifies which subscriber threw.
            BloodFXBootstrap.Log?.LogWarning(
                $"{LogPrefix}{channel} handler '{handler.Method.Name}' failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
