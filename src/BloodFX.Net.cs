/*
 * Carries BloodFX traffic as Unity Netcode named messages, one message name per wire kind. On the
 * host, setting changes, client connects and disconnects, and client announcements all lead to
 * RecomputeAndPublish. That method derives one policy from the host's settings and the peers'
 * capabilities, then sends it to the announced clients in the wire versions each one understands.
 * On a client, Tick sends Hello on the schedule HelloSchedule keeps, and OnPolicy applies what the
 * host answers. Incoming bytes pass through Receive and then Dispatch, which sends handshake kinds
 * to OnHello, OnHelloFeatures or OnPolicy and every other kind to the handler registered for it.
 * Session state is cleared only in ResetSession, which runs each time the handlers register or
 * unregister.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// Networking for BloodFX over Netcode named messages. The host decides the
// policy (gib deaths, causes, rules, footprint relay) from its own config and
// the capabilities its clients announce in Hello; every client mirrors the
// policy it receives. Feature kinds travel through handlers registered per
// wire kind, and the host relays them to the clients able to show them.
internal static class BloodFXNet
{
    /// <summary>
    /// Starts every warning and info line this class writes; trace lines carry "Net: " instead.
    /// </summary>
    private const string LogPrefix = "[TelviVia.BloodFX.Net] ";

    // Bounds for the host's configured gib-piece lifetime.
    private const float MinGibPieceLifetimeSeconds = 10f;
    /// <summary>
    /// ReadHostInputs applies these through Mathf.Clamp: a configured 5 becomes 10, and a
    /// configured 500 becomes 300.
    /// </summary>
    private const float MaxGibPieceLifetimeSeconds = 300f;

    private const string TracePrefix = "Net: ";

    // Handler registration is keyed by stable kind index, never by name.
    private static readonly BloodFXMessageHandler[] FeatureHandlers = new BloodFXMessageHandler[BloodFXWire.All.Length];

    // Throttled warnings: the first problem of each kind warns, repeats are
    // traced only.
    private static readonly bool[] ReceiveDropWarned = new bool[BloodFXWire.All.Length];
    /// <summary>
    /// Both arrays have one slot per wire kind. ResetSession clears ReceiveDropWarned, so each
    /// session warns afresh about drops, but nothing clears SendRefusalWarned, so a refused send
    /// warns once and stays set across sessions.
    /// </summary>
    private static readonly bool[] SendRefusalWarned = new bool[BloodFXWire.All.Length];

    // Host state.
    private static readonly BloodFXCapabilityRegistry Peers = new BloodFXCapabilityRegistry();
    /// <summary>
    /// Only meaningful while hosting. Peers holds each client's announced capabilities and
    /// features, and Authority holds the issued policy and the epochs that TryGetIssuedPolicy looks
    /// up.
    /// </summary>
    private static readonly BloodFXPolicyAuthority Authority = new BloodFXPolicyAuthority();
    // Client state.
    private static readonly BloodFXClientPolicy ReceivedPolicy = new BloodFXClientPolicy();
    /// <summary>
    /// ReceivedPolicy holds the last policy a client accepted, and HelloSchedule decides when a
    /// client sends Hello again. ResetSession empties both.
    /// </summary>
    private static readonly BloodFXHelloSchedule HelloSchedule = new BloodFXHelloSchedule();

    /// <summary>
    /// One writer shared by every handshake message: Hello, HelloFeatures and all four policy
    /// wires. Its capacity is the largest of their payload ceilings, so any one of them fits. Each
    /// send reads Buffer and Length right after the matching Write, so nothing may write to the
    /// writer between those two steps.
    /// </summary>
    private static readonly BloodFXWireWriter ControlWriter = new BloodFXWireWriter(
        Math.Max(
            Math.Max(BloodFXWire.Hello.MaxPayloadBytes, BloodFXWire.HelloFeatures.MaxPayloadBytes),
            Math.Max(Math.Max(BloodFXWire.Policy.MaxPayloadBytes, BloodFXWire.PolicyV2.MaxPayloadBytes), Math.Max(BloodFXWire.PolicyV3.MaxPayloadBytes, BloodFXWire.PolicyV4.MaxPayloadBytes))));
    /// <summary>
    /// Scratch lists that are refilled on each use. PartitionAnnounced splits the announced peers
    /// into PolicyRecipients and GibRulesRecipients, and the SendToClients overloads clear and
    /// refill FeatureRecipients.
    /// </summary>
    private static readonly List<ulong> PolicyRecipients = new List<ulong>();
    private static readonly List<ulong> GibRulesRecipients = new List<ulong>();
    private static readonly List<ulong> FeatureRecipients = new List<ulong>();
    /// <summary>
    /// Cause and limb names that the config parsers rejected. Each ReadHostInputs call collects
    /// them fresh so it can warn about them.
    /// </summary>
    private static readonly List<string> IgnoredCauses = new List<string>();
    private static readonly List<string> IgnoredPartialCauses = new List<string>();
    private static readonly List<string> IgnoredLimbs = new List<string>();
    /// <summary>
    /// Must stay above _roundSalt. Static initializers run in textual order, and _roundSalt's
    /// initializer calls NextSalt, which reads this field; moved below, it would still be null at
    /// that point.
    /// </summary>
    private static readonly Random SaltSource = new Random();

    // Scratch buffer that received payloads are copied into before dispatch.
    private static byte[] _receiveBuffer = new byte[BloodFXWire.LargestMaxPayloadBytes];

    /// <summary>
    /// The manager whose client callbacks are subscribed right now, or null. It lets
    /// AttachHostCallbacks subscribe at most once and lets DetachHostCallbacks unsubscribe from the
    /// right instance.
    /// </summary>
    private static NetworkManager _callbacksOn;

    /// <summary>
    /// Guards Initialize, so repeated calls add no second subscription to the config events.
    /// </summary>
    private static bool _initialized;

    // Set on the host whenever a setting that feeds the policy changes; Tick
    // republishes once, and re-issuing an equal policy is a no-op.
    private static bool _policyDirty;

    // The last raw config values warned about, and the salt for the current round.
    private static string _causesWarnedFor;
    private static string _partialCausesWarnedFor;
    private static string _limbsWarnedFor;
    /// <summary>
    /// ReadHostInputs mixes this into the gib rules. A new value is drawn at type initialization,
    /// on every session reset, and on each round cleared while hosting.
    /// </summary>
    private static uint _roundSalt = NextSalt();

    /// <summary>
    /// Built during type initialization with one named-message handler per wire kind. It calls
    /// OnRegistered and OnUnregistering around each registration.
    /// </summary>
    private static readonly BloodFXNamedMessageRegistration Registration = CreateRegistration();

    /// <summary>
    /// Set by the first unknown wire name passed to the feature API. It is never reset, so later
    /// unknown names are refused silently.
    /// </summary>
    private static bool _unknownNameWarned;

    internal static bool IsHost
    {
        get
        {
            NetworkManager network = NetworkManager.Singleton;
            // True only while the local manager is running as the server, which includes a host
            // that also plays.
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
    /// The policy this machine currently follows: issued on the host,
    /// received anywhere else, <see cref="BloodFXPolicy.NotAllowed"/>
    /// when the network is not listening.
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

            // The server check comes first: a host is also a client, and it must follow the policy
            // it issued, not one it received.
            return network.IsServer ? Authority.Current : ReceivedPolicy.Current;
        }
    }

    /// <summary>
    /// Looks up a policy the host issued under <paramref name="epoch"/>.
    /// Clients return false.
    /// </summary>
    internal static bool TryGetIssuedPolicy(uint epoch, out BloodFXPolicy policy)
    {
        if (IsHost)
        {
            return Authority.TryGetIssued(epoch, out policy);
        }

        // Clients keep no issued history. The out value is the default policy and means nothing.
        policy = default;
        return false;
    }

    /// <summary>
    /// What this machine can draw right now: gib rules always, gibs and the
    /// registered kind bits when the gib assets loaded, footprints when the
    /// footprint assets loaded, head-body when the gib assets loaded and the
    /// head-body prefab is registered.
    /// </summary>
    internal static BloodFXCapabilities LocalCapabilities
    {
        get
        {
            // GibRules is always advertised, even with no assets. For example, a machine with gib
            // assets, no footprint assets and no head-body prefab ends with GibRules, Gib and the
            // kind bits of RegisteredMask.
            BloodFXCapabilities caps = BloodFXCapabilities.GibRules;
            bool gib = BloodFXAssets.HasGibAssets;
            if (gib)
            {
                caps |= BloodFXCapabilities.Gib | BloodFXKindCapabilities.ForKindMask(BloodFXGibKindRegistry.RegisteredMask);
            }

            if (BloodFXAssets.HasFootprintAssets)
            {
                caps |= BloodFXCapabilities.Footprint;
            }

            // Head-body needs the gib assets as well as the prefab, so a registered prefab alone
            // adds nothing.
            if (gib && BloodFXHeadBodyPrefab.IsRegistered)
            {
                caps |= BloodFXCapabilities.HeadBody;
            }

            return caps;
        }
    }

    /// <summary>
    /// The richer feature bits: the impact-tear bit, only while the gib
    /// assets loaded and a GibTear handler is registered.
    /// </summary>
    internal static BloodFXFeatures LocalFeatures
    {
        get
        {
            // The tear bit is advertised only when this machine can both draw tears and handle
            // GibTear messages. ReadHostInputs uses the same bit to decide whether it reads the
            // host's impact rules at all.
            if (!BloodFXAssets.HasGibAssets || FeatureHandlers[BloodFXWire.GibTear.Index] == null)
            {
                return BloodFXFeatures.None;
            }

            return BloodFXFeatures.GibImpactTear;
        }
    }

    /// <summary>
    /// The config events mark the policy dirty instead of republishing straight
    /// away; Tick applies the dirty flag once per frame.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Each of these settings only raises _policyDirty. The recompute waits for Tick, so
        // several changes within one frame lead to a single republish.
        BloodFXBootstrap.Enabled.SettingChanged += OnPolicySettingChanged;
        BloodFXBootstrap.GibDeathsEnabled.SettingChanged += OnPolicySettingChanged;
        BloodFXBootstrap.GibDeathCauses.SettingChanged += OnPolicySettingChanged;
        BloodFXBootstrap.GibPieceLifetimeSeconds.SettingChanged += OnPolicySettingChanged;
        BloodFXBootstrap.BloodyFootprintsEnabled.SettingChanged += OnPolicySettingChanged;

        // The gib rule and impact settings feed the policy too.
        BloodFXBootstrap.GibRuleConfig.SubscribeSettingChanged(OnPolicySettingChanged);
        BloodFXBootstrap.GibImpactConfig.SubscribeSettingChanged(OnPolicySettingChanged);
    }

    /// <summary>
    /// Cheap per-frame driver: ensures the handlers are registered, applies a
    /// deferred policy republish, and drives the client Hello schedule.
    /// </summary>
    internal static void Tick()
    {
        // Registration is checked every frame because the manager can start, stop or be replaced
        // between frames. Nothing below runs until the handlers are registered.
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

        // A host never runs the Hello schedule, and a client never republishes. A dirty flag set
        // on a client is discarded by the ResetSession at the next registration.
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

    internal static void EnsureRegistered()
    {
        NetworkManager network = NetworkManager.Singleton;
        GameNetworkManager game = GameNetworkManager.Instance;
        // Registration is told whether the manager is shutting down or the game is disconnecting.
        // A null manager counts as not disconnecting.
        bool disconnecting = network != null && (network.ShutdownInProgress || (game != null && game.isDisconnecting));
        Registration.EnsureRegistered(disconnecting);
    }

    internal static void OnLocalDisconnect()
    {
        Registration.Detach();
    }

    private static BloodFXNamedMessageRegistration CreateRegistration()
    {
        var handlers = new BloodFXNamedMessageHandler[BloodFXWire.All.Length];
        for (int i = 0; i < handlers.Length; i++)
        {
            // Each iteration needs its own local. If the lambda captured i directly, every handler
            // would see its final value, BloodFXWire.All.Length, and Receive would index past the
            // end of All.
            int index = i;
            handlers[i] = new BloodFXNamedMessageHandler(BloodFXWire.All[i].Name, (sender, reader) => Receive(index, sender, reader));
        }

        BloodFXNamedMessageRegistration registration = new BloodFXNamedMessageRegistration("BloodFX network", handlers);
        // Both events route through ResetSession, so session state is cleared on every register
        // and on every unregister.
        registration.Registered += OnRegistered;
        registration.Unregistering += OnUnregistering;
        return registration;
    }

    private static void OnRegistered(NetworkManager network)
    {
        // A session is not a mod lifetime: clear here, once per register,
        // before the first message.
        ResetSession();

        if (network.IsServer)
        {
            // The callbacks are attached before the existing clients are marked. A client that
            // joins after this point is then caught by OnClientConnected.
            AttachHostCallbacks(network);

            // Clients already connected when the handlers register are
            // marked here; later ones arrive through OnClientConnected.
            IReadOnlyList<ulong> clients = network.ConnectedClientsIds;
            for (int i = 0; i < clients.Count; i++)
            {
                Peers.MarkConnected(clients[i]);
            }

            // Issues the session's first policy, and the decision takes the newly marked peers
            // into account.
            RecomputeAndPublish(network);
        }

        BloodFXBootstrap.Trace("Net: Handlers registered as " + (network.IsServer ? "host." : "client."));
    }

    private static void OnUnregistering(NetworkManager network)
    {
        // The callbacks are detached before the reset, so no connect or disconnect event can
        // refill Peers after it has been cleared.
        DetachHostCallbacks();
        ResetSession();
        BloodFXBootstrap.Trace("Net: Handlers unregistered; session state cleared.");
    }

    /// <summary>
    /// The only place session-scoped network state is cleared.
    /// </summary>
    private static void ResetSession()
    {
        Peers.Reset(0);
        Authority.Reset();
        ReceivedPolicy.Reset();
        HelloSchedule.Reset();
        _policyDirty = false;
        // Each session gets a new salt, so a session's gib rules are not built on the previous
        // session's salt.
        _roundSalt = NextSalt();
        // Drop warnings re-arm every session; send-refusal warnings do not.
        Array.Clear(ReceiveDropWarned, 0, ReceiveDropWarned.Length);
        // Raised last, after every field above is cleared, so subscribers observe an empty network
        // state.
        RaiseAll(SessionReset, nameof(SessionReset));
    }

    private static void AttachHostCallbacks(NetworkManager network)
    {
        // The same manager is already subscribed. Subscribing again would run each connect and
        // disconnect handler twice.
        if (ReferenceEquals(_callbacksOn, network))
        {
            return;
        }

        // For a different manager, the old subscription is removed first, so no stale instance
        // keeps calling into this class.
        DetachHostCallbacks();
        network.OnClientConnectedCallback += OnClientConnected;
        network.OnClientDisconnectCallback += OnClientDisconnected;
        _callbacksOn = network;
    }

    private static void DetachHostCallbacks()
    {
        NetworkManager network = _callbacksOn;
        // Cleared before unsubscribing, so no stale reference survives even if the removal throws.
        _callbacksOn = null;
        if (ReferenceEquals(network, null))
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
            // The manager may already be torn down; nothing is left to detach.
        }
    }

    private static void OnClientConnected(ulong clientId)
    {
        NetworkManager network = NetworkManager.Singleton;
        // The server's own id is skipped because the host is not one of its peers.
        if (network == null || !network.IsServer || clientId == NetworkManager.ServerClientId)
        {
            return;
        }

        // A false result means the id is already known, for example from the loop in OnRegistered,
        // so no second recompute runs.
        if (!Peers.MarkConnected(clientId))
        {
            return;
        }

        BloodFXBootstrap.Trace(TracePrefix + "Client " + clientId + " connected; policy re-evaluated before its Hello.");
        // Recomputing on connect, before the Hello arrives, lets the decision account for a client
        // that is connected but has not announced yet.
        RecomputeAndPublish(network);
    }

    private static void OnClientDisconnected(ulong clientId)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsServer || clientId == NetworkManager.ServerClientId)
        {
            return;
        }

        // An unknown id, or one already removed, changes nothing and raises no ClientLeft.
        if (!Peers.Remove(clientId))
        {
            return;
        }

        BloodFXBootstrap.Trace(TracePrefix + "Client " + clientId + " left; policy re-evaluated.");
        RecomputeAndPublish(network);
        // ClientLeft fires after the recompute, so its handlers already see the policy without
        // this client.
        RaiseClientLeft(clientId);
    }

    /// <summary>
    /// A round was cleared. Hosts draw a fresh salt and recompute the policy
    /// on the next tick.
    /// </summary>
    internal static void RaiseRoundCleared()
    {
        if (IsHost)
        {
            // Only the host draws a new salt and marks the policy dirty; its next Tick republishes
            // with rules built on that salt. RoundCleared below is raised on every machine.
            _roundSalt = NextSalt();
            _policyDirty = true;
        }

        RaiseAll(RoundCleared, nameof(RoundCleared));
    }

    // The per-kind handler relay. Binding a handler does not advertise the
    // capability.
    internal static bool RegisterHandler(string wireName, BloodFXMessageHandler handler)
    {
        // Unknown names and control kinds are refused with a warning. Any feature kind is
        // accepted, and the new handler replaces an earlier one for the same kind.
        if (!TryGetFeatureKind(wireName, out BloodFXWireKind kind))
        {
            return false;
        }

        FeatureHandlers[kind.Index] = handler;
        return true;
    }

    internal static void UnregisterHandler(string wireName, BloodFXMessageHandler handler)
    {
        // The slot is cleared only while it still holds this exact handler, so an outdated
        // unregister cannot remove a handler registered later. TryGetKind is used, so an unknown
        // name is ignored without a warning.
        if (BloodFXWire.TryGetKind(wireName, out BloodFXWireKind kind) && FeatureHandlers[kind.Index] == handler)
        {
            FeatureHandlers[kind.Index] = null;
        }
    }

    internal static bool SendToServer(string wireName, byte[] payload, int length)
    {
        // Unknown names, control kinds, wrong-direction kinds and malformed payloads are all
        // rejected before the network is consulted, with at most one warning per kind.
        if (!TryGetSendableKind(wireName, BloodFXWireDirection.ToServer, payload, length, out BloodFXWireKind kind))
        {
            return false;
        }

        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            return false;
        }

        // The host has no server to send to. It dispatches the payload locally under its own
        // client id and reports true whatever the handler does.
        if (network.IsServer)
        {
            Dispatch(in kind, network.LocalClientId, payload, length);
            return true;
        }

        // Client id 0 is Netcode's ServerClientId, so this addresses the server.
        return network.IsConnectedClient && Send(network, in kind, 0, payload, length);
    }

    internal static bool SendToServer(string wireName, BloodFXWireWriter writer)
    {
        // A null or overflowed writer is refused before its buffer is read.
        return !RefusesWriter(wireName, writer) && SendToServer(wireName, writer.Buffer, writer.Length);
    }

    internal static bool SendToClients(
        string wireName,
        byte[] payload,
        int length,
        BloodFXCapabilities required,
        ulong? exceptClientId = null)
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
        // Only peers whose announced capabilities include required are collected. When
        // exceptClientId is set, that one client is left out.
        Peers.CollectCapable(required, exceptClientId, FeatureRecipients);
        // With no capable recipient nothing is sent, and false is returned just as for a failed
        // send.
        return FeatureRecipients.Count > 0 && SendMany(network, in kind, FeatureRecipients, payload, length);
    }

    internal static bool SendToClients(string wireName, BloodFXWireWriter writer, BloodFXCapabilities required, ulong? exceptClientId = null)
    {
        return !RefusesWriter(wireName, writer) && SendToClients(wireName, writer.Buffer, writer.Length, required, exceptClientId);
    }

    // Feature-aware recipients: only clients with both the required
    // capabilities and the required feature bits receive the message.
    internal static bool SendToClients(string wireName, BloodFXWireWriter writer, BloodFXCapabilities required, BloodFXFeatures features)
    {
        // The writer check runs first, so an overflowed writer's buffer is never inspected.
        if (RefusesWriter(wireName, writer) || !TryGetSendableKind(wireName, BloodFXWireDirection.ToClients, writer.Buffer, writer.Length, out BloodFXWireKind kind))
        {
            return false;
        }

        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening || !network.IsServer)
        {
            return false;
        }

        FeatureRecipients.Clear();
        // Null is passed for the excepted client, so only the capability and feature filter
        // narrows the recipients here.
        Peers.CollectCapable(required, features, null, FeatureRecipients);
        return FeatureRecipients.Count > 0 && SendMany(network, in kind, FeatureRecipients, writer.Buffer, writer.Length);
    }

    internal static BloodFXFeatures FeaturesOf(ulong clientId)
    {
        return Peers.FeaturesOf(clientId);
    }

    internal static bool SendToClient(ulong clientId, string wireName, byte[] payload, int length)
    {
        if (!TryGetSendableKind(wireName, BloodFXWireDirection.ToClients, payload, length, out BloodFXWireKind kind))
        {
            return false;
        }

        NetworkManager network = NetworkManager.Singleton;
        // Sending to the host's own id is refused, and the call returns false.
        if (network == null || !network.IsListening || !network.IsServer || clientId == network.LocalClientId)
        {
            return false;
        }

        return Send(network, in kind, clientId, payload, length);
    }

    internal static bool SendToClient(ulong clientId, string wireName, BloodFXWireWriter writer)
    {
        return !RefusesWriter(wireName, writer) && SendToClient(clientId, wireName, writer.Buffer, writer.Length);
    }

    internal static void CollectRecipients(BloodFXCapabilities required, ulong? exceptClientId, List<ulong> into)
    {
        // On a client, or for a null list, this does nothing and leaves the list as it was.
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
    /// The gib kind bits a peer can show: the local registered mask for the
    /// host's own id, the remote peer's advertised kind bits otherwise, 0 for
    /// an unknown peer or when not hosting.
    /// </summary>
    internal static byte VictimKindMask(ulong clientId)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening || !network.IsServer)
        {
            return 0;
        }

        // The host's own id is answered from the local kind registry, not from Peers.
        if (clientId == network.LocalClientId)
        {
            return BloodFXGibKindRegistry.RegisteredMask;
        }

        // KindMaskOf takes the kind bits out of the capabilities the peer announced. An id that
        // Peers does not know yields 0.
        return Peers.TryGet(clientId, out BloodFXPeerInfo peer)
            ? BloodFXKindCapabilities.KindMaskOf(peer.Capabilities)
            : (byte)0;
    }

    /// <summary>
    /// Is <paramref name="senderClientId"/> entitled to the player at
    /// <paramref name="slot"/>? Host-side only; the decision is made by
    /// BloodFXSlotClaim from the slot's player and its network owner.
    /// </summary>
    internal static bool SenderOwnsSlot(ulong senderClientId, int slot)
    {
        StartOfRound round = StartOfRound.Instance;
        // Every lookup is null-checked and bounds-checked. A slot outside allPlayerScripts, or any
        // missing list, means the sender does not own it.
        if (round == null || round.allPlayerScripts == null || round.ClientPlayerList == null ||
            slot < 0 || slot >= round.allPlayerScripts.Length)
        {
            return false;
        }

        PlayerControllerB player = round.allPlayerScripts[slot];
        if (player == null)
        {
            return false;
        }

        // The owner id stays null when the player object or its NetworkObject is missing, and
        // BloodFXSlotClaim then receives null.
        ulong? ownerId = null;
        if (round.allPlayerObjects != null && slot < round.allPlayerObjects.Length &&
            round.allPlayerObjects[slot] != null)
        {
            NetworkObject networkObject = round.allPlayerObjects[slot].GetComponent<NetworkObject>();
            if (networkObject != null)
            {
                ownerId = networkObject.OwnerClientId;
            }
        }

        return BloodFXSlotClaim.SenderOwnsSlot(
            senderClientId, 0, slot, player.actualClientId, ownerId, round.ClientPlayerList);
    }

    /// <summary>
    /// The host's gate for a head or body part spawn: the first connected
    /// client that could not show it. Host-side only; returns Silent for a
    /// client or a closed network.
    /// </summary>
    internal static BloodFXPeerGap HeadBodySpawnGap(out ulong clientId)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening || !network.IsServer)
        {
            clientId = 0;
            return BloodFXPeerGap.Silent;
        }

        return BloodFXHeadBodyRules.SpawnGap(Peers, network.ConnectedClientsIds, 0, out clientId);
    }

    /// <summary>
    /// Whether a spawned head or body part is visible to the given client.
    /// Host-side only.
    /// </summary>
    internal static bool IsHeadBodyVisibleTo(ulong clientId)
    {
        return BloodFXHeadBodyRules.IsVisibleTo(clientId, 0, Peers);
    }

    private static bool Send(NetworkManager network, in BloodFXWireKind kind, ulong clientId, byte[] payload, int length)
    {
        CustomMessagingManager manager = network.CustomMessagingManager;
        // Nothing is sent without a messaging manager or while shutting down; the caller gets
        // false.
        if (manager == null || network.ShutdownInProgress)
        {
            return false;
        }

        // The Temp buffer is sized to exactly length bytes, and the finally block disposes it on
        // every path, success or exception.
        var writer = new FastBufferWriter(length, Allocator.Temp);
        try
        {
            writer.WriteBytesSafe(payload, length);
            manager.SendNamedMessage(kind.Name, clientId, writer, DeliveryFor(in kind));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from writing or sending is caught here, logged as a warning and
            // reported as false.
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Sending " + kind.Name + " to client " + clientId + " failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static bool SendMany(NetworkManager network, in BloodFXWireKind kind, List<ulong> clientIds, byte[] payload, int length)
    {
        CustomMessagingManager manager = network.CustomMessagingManager;
        // Unlike Send, this also requires the server role, because only the server addresses lists
        // of clients.
        if (manager == null || network.ShutdownInProgress || !network.IsServer)
        {
            return false;
        }

        var writer = new FastBufferWriter(length, Allocator.Temp);
        try
        {
            writer.WriteBytesSafe(payload, length);
            manager.SendNamedMessage(kind.Name, clientIds, writer, DeliveryFor(in kind));
            return true;
        }
        catch (Exception ex)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Sending " + kind.Name + " to " + clientIds.Count + " client(s) failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
        finally
        {
            writer.Dispose();
        }
    }

    private static NetworkDelivery DeliveryFor(in BloodFXWireKind kind)
    {
        // Fragmented kinds use Netcode's fragmenting reliable pipeline, which lets one payload
        // span several transport packets. Every other kind uses ReliableSequenced.
        return kind.Fragmented ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.ReliableSequenced;
    }

    private static bool TryGetFeatureKind(string wireName, out BloodFXWireKind kind)
    {
        if (!BloodFXWire.TryGetKind(wireName, out kind))
        {
            if (!_unknownNameWarned)
            {
                _unknownNameWarned = true;
                BloodFXBootstrap.Log?.LogWarning(LogPrefix + "'" + wireName + "' is not a BloodFX wire name; ignored.");
            }

            return false;
        }

        // Kinds that IsControl reports are reserved for the handshake. Feature callers may neither
        // send them nor register handlers for them.
        if (BloodFXWire.IsControl(in kind))
        {
            WarnSendRefusal(in kind, "it is reserved for the handshake");
            return false;
        }

        return true;
    }

    private static bool TryGetSendableKind(
        string wireName,
        BloodFXWireDirection direction,
        byte[] payload,
        int length,
        out BloodFXWireKind kind)
    {
        if (!TryGetFeatureKind(wireName, out kind))
        {
            return false;
        }

        // For example, a kind that travels only to clients stops here when it is passed to
        // SendToServer.
        if (!kind.Allows(direction))
        {
            WarnSendRefusal(in kind, "it does not travel " + direction);
            return false;
        }

        // The warning below states the checks: the first byte must equal kind.Schema and the
        // length must stay within kind.MaxPayloadBytes.
        if (!BloodFXWire.IsSendable(in kind, payload, length))
        {
            WarnSendRefusal(in kind, "the payload (" + length + " bytes) must start with schema byte " + kind.Schema + " and stay within " + kind.MaxPayloadBytes + " bytes");
            return false;
        }

        return true;
    }

    private static bool RefusesWriter(string wireName, BloodFXWireWriter writer)
    {
        if (writer != null && !writer.Overflowed)
        {
            return false;
        }

        // The warning needs a known kind for its per-kind flag, so an unknown name is refused
        // without one.
        if (BloodFXWire.TryGetKind(wireName, out BloodFXWireKind kind))
        {
            WarnSendRefusal(in kind, writer == null ? "no writer was given" : "its writer overflowed");
        }

        return true;
    }

    private static void WarnSendRefusal(in BloodFXWireKind kind, string reason)
    {
        // After a kind has warned once, repeats go to Trace only. The flag is kept per kind, so
        // refusing one kind does not silence another.
        if (SendRefusalWarned[kind.Index])
        {
            BloodFXBootstrap.Trace(TracePrefix + "Refused to send " + kind.Name + ": " + reason + ".");
            return;
        }

        SendRefusalWarned[kind.Index] = true;
        BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Refused to send " + kind.Name + ": " + reason + ".");
    }

    private static void RaiseAll(Action handlers, string channel)
    {
        if (handlers == null)
        {
            return;
        }

        // Each subscriber runs inside its own try, so a handler that throws is logged and the
        // remaining handlers still run.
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
        // The event is read once into a local, so the null check and the invocation list refer to
        // the same delegate.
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
                LogHandlerFailure(nameof(ClientReady), handler, ex);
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
                LogHandlerFailure(nameof(ClientLeft), handler, ex);
            }
        }
    }

    private static void LogHandlerFailure(string channel, Delegate handler, Exception ex)
    {
        BloodFXBootstrap.Log?.LogWarning(LogPrefix + channel + " handler '" + handler.Method.Name + "' failed: " + ex.GetType().Name + ": " + ex.Message);
    }

    /// <summary>
    /// Raised on the host when a client speaking this protocol announces new
    /// or changed capabilities.
    /// </summary>
    internal static event Action<ulong, BloodFXCapabilities> ClientReady;

    /// <summary>
    /// Raised on the host when a client disconnects and its registry row is
    /// gone.
    /// </summary>
    internal static event Action<ulong> ClientLeft;

    /// <summary>
    /// Raised each time a round is cleared. Downstream features clear their
    /// per-round state here.
    /// </summary>
    internal static event Action RoundCleared;

    /// <summary>
    /// Raised whenever the session's network state is cleared (handlers
    /// registered or unregistered). Downstream managers clear their session
    /// state here.
    /// </summary>
    internal static event Action SessionReset;

    private static void OnPolicySettingChanged(object sender, EventArgs e)
    {
        // This only marks the policy. The host's next Tick runs the recompute, and on a client the
        // flag is never acted on.
        _policyDirty = true;
    }

    private static void TickHello(NetworkManager network)
    {
        if (!network.IsConnectedClient)
        {
            return;
        }

        StartOfRound startOfRound = StartOfRound.Instance;
        // No Hello goes out before the local player exists. Attempts are recorded through OnSent
        // only when a Hello is actually sent.
        if (startOfRound == null || startOfRound.localPlayerController == null)
        {
            return;
        }

        double now = Time.unscaledTime;
        // ShouldSend and OnSent receive the same unscaled time, so Time.timeScale does not affect
        // the schedule.
        if (HelloSchedule.ShouldSend(now))
        {
            SendHello(network);
            HelloSchedule.OnSent(now);
            return;
        }

        // Checked only in frames where no Hello is due. A true result is logged at info level.
        if (HelloSchedule.TryTakeExhausted(now))
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix + "The host did not answer 15 Hellos (vanilla, an older " + "BloodVFX, or BloodFX disabled there); gib deaths and footprint relay stay off.");
        }
    }

    private static void SendHello(NetworkManager network)
    {
        // The feature bits go first, then the Hello itself.
        new BloodFXHelloFeatures(LocalFeatures).Write(ControlWriter);
        // This send's result is not checked; only the Hello's success is traced. Sending the
        // features first lets the host hold them when the Hello triggers its recompute.
        Send(network, BloodFXWire.HelloFeatures, 0, ControlWriter.Buffer, ControlWriter.Length);

        // The protocol number 1 must match the value that OnHello compares against on the host.
        var hello = new BloodFXHello(1, LocalCapabilities, "1.1.1");
        hello.Write(ControlWriter);
        if (Send(network, BloodFXWire.Hello, 0, ControlWriter.Buffer, ControlWriter.Length))
        {
            // Attempts still holds the count from before this send, hence the + 1.
            BloodFXBootstrap.Trace(TracePrefix + "Hello sent (attempt " + (HelloSchedule.Attempts + 1) + "/15" +
                ", capabilities " + hello.Capabilities + ", features " + LocalFeatures + ").");
        }
    }

    private static void OnPolicy(ulong sender, ref BloodFXWireReader reader, in BloodFXWireKind kind)
    {
        // Each policy wire version has its own reader. Dispatch routes only policy kinds here, so
        // a kind that matches none of the three newer indexes is Policy.v1.
        bool ok = kind.Index == BloodFXWire.PolicyV4.Index ? BloodFXPolicy.TryReadV4(ref reader, out BloodFXPolicy policy)
            : kind.Index == BloodFXWire.PolicyV3.Index ? BloodFXPolicy.TryReadV3(ref reader, out policy)
            : kind.Index == BloodFXWire.PolicyV2.Index ? BloodFXPolicy.TryReadV2(ref reader, out policy)
            : BloodFXPolicy.TryRead(ref reader, out policy);
        string malformedReason = kind.Index == BloodFXWire.PolicyV4.Index ? "malformed Policy.v4"
            : kind.Index == BloodFXWire.PolicyV3.Index ? "malformed Policy.v3"
            : kind.Index == BloodFXWire.PolicyV2.Index ? "malformed Policy.v2" : "malformed Policy";
        if (!ok)
        {
            WarnReceiveDrop(in kind, sender, malformedReason);
            return;
        }

        // Any well-formed answer counts as the host being there.
        HelloSchedule.OnAnswered();

        // Captured before TryApply changes it, so the first accepted policy of a session always
        // logs, even when its content equals the held default.
        bool firstPolicy = !ReceivedPolicy.Received;
        // The previous policy, read before the apply, so the log below speaks
        // only on a real change.
        BloodFXPolicy previous = ReceivedPolicy.Current;
        // TryApply decides whether this policy replaces the held one. A policy it refuses is only
        // traced, but the Hello schedule above already counts the host as having answered.
        bool applied = ReceivedPolicy.TryApply(in policy);
        if (!applied)
        {
            BloodFXBootstrap.Trace(TracePrefix + "Ignored policy epoch " + policy.Epoch + " v" + policy.Version +
                " (holding epoch " + previous.Epoch + " v" + previous.Version + ").");
            return;
        }

        // An echo of the same content is not a change.
        if (firstPolicy || !previous.SameContentAs(in policy))
        {
            BloodFXBootstrap.Log?.LogInfo(LogPrefix + "Host policy epoch " + policy.Epoch + ": gib deaths " +
                (policy.GibAllowed ? "allowed" : "off") + ", causes " + BloodFXGibCauses.Describe(policy.CauseMask) + ", " +
                DescribeRules(in policy) +
                "gib piece lifetime " + policy.GibPieceLifetimeSeconds.ToString("0.#") + "s, " +
                "footprint relay " + (policy.HostRelaysFootprints ? "on" : "off") + ".");
        }
    }

    // Bound per kind in CreateRegistration; the closure captures `index`, never
    // `kind`, since captured `in` parameters are not allowed. The bytes are
    // copied into the receive buffer before dispatch.
    private static void Receive(int index, ulong sender, FastBufferReader reader)
    {
        // The kind comes from the captured index, so it always matches the message name this
        // closure was registered under.
        BloodFXWireKind kind = BloodFXWire.All[index];
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            return;
        }

        // Checked before any bytes are read, so a message arriving in the wrong direction is
        // dropped whatever its content.
        if (!AcceptsFrom(in kind, network, sender))
        {
            WarnReceiveDrop(in kind, sender, "wrong direction for this machine's role");
            return;
        }

        int remaining = reader.Length - reader.Position;
        // Bounds the copy before anything touches the shared buffer. A message of 0 bytes, or one
        // of MaxPayloadBytes + 1 bytes, is dropped here.
        if (remaining < 1 || remaining > kind.MaxPayloadBytes)
        {
            WarnReceiveDrop(in kind, sender, "payload of " + remaining + " bytes (ceiling " + kind.MaxPayloadBytes + ")");
            return;
        }

        try
        {
            // Fills the single shared _receiveBuffer, which the next Receive overwrites. A handler
            // must not keep the buffer beyond its call.
            reader.ReadBytesSafe(ref _receiveBuffer, remaining);
        }
        catch (Exception ex)
        {
            WarnReceiveDrop(in kind, sender, "unreadable payload (" + ex.GetType().Name + ")");
            return;
        }

        // Dispatch sees remaining, not the buffer length, because the buffer is sized for the
        // largest kind.
        Dispatch(in kind, sender, _receiveBuffer, remaining);
    }

    // The host accepts only client-to-server kinds from remote clients; a
    // client accepts only server-to-client kinds from the server.
    private static bool AcceptsFrom(in BloodFXWireKind kind, NetworkManager network, ulong sender)
    {
        if (network.IsServer)
        {
            // Besides checking direction, a host refuses anything claiming the server's id or its
            // own. Local traffic reaches Dispatch only through SendToServer's direct call.
            return kind.Allows(BloodFXWireDirection.ToServer) && sender != NetworkManager.ServerClientId
                && sender != network.LocalClientId;
        }

        // A client accepts server-to-client kinds only when they come from the server id.
        return kind.Allows(BloodFXWireDirection.ToClients) && sender == NetworkManager.ServerClientId;
    }

    private static void Dispatch(in BloodFXWireKind kind, ulong sender, byte[] payload, int length)
    {
        // The payload is remote data; treat it as hostile.
        if (!BloodFXWireReader.TryOpen(payload, length, kind.MaxPayloadBytes, kind.Schema, out BloodFXWireReader reader))
        {
            WarnReceiveDrop(in kind, sender, "wrong schema byte or size");
            return;
        }

        // Handshake and policy kinds are handled here and never reach FeatureHandlers, where
        // RegisterHandler refuses to fill their slots.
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

        if (kind.Index == BloodFXWire.Policy.Index || kind.Index == BloodFXWire.PolicyV2.Index
            || kind.Index == BloodFXWire.PolicyV3.Index || kind.Index == BloodFXWire.PolicyV4.Index)
        {
            OnPolicy(sender, ref reader, in kind);
            return;
        }

        // A feature kind with no handler bound is dropped with only a trace.
        BloodFXMessageHandler handler = FeatureHandlers[kind.Index];
        if (handler == null)
        {
            BloodFXBootstrap.Trace(TracePrefix + "No handler for " + kind.Name + "; dropped a message from client " + sender + ".");
            return;
        }

        try
        {
            // Exceptions from the handler are caught and logged as warnings, so a bad message
            // leaves the receive path running.
            handler(sender, ref reader);
        }
        catch (Exception ex)
        {
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "Handler for " + kind.Name + " failed on a message from client " + sender + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void WarnReceiveDrop(in BloodFXWireKind kind, ulong sender, string reason)
    {
        string message = "Dropped " + kind.Name + " from client " + sender + ": " + reason + ".";
        // The first drop of each kind per session warns; later drops go to Trace, as the warning
        // text says.
        if (ReceiveDropWarned[kind.Index])
        {
            BloodFXBootstrap.Trace(TracePrefix + message);
            return;
        }

        ReceiveDropWarned[kind.Index] = true;
        BloodFXBootstrap.Log?.LogWarning(LogPrefix + message + " Further drops of this kind are logged only with Debug Logging.");
    }

    private static void OnHello(ulong sender, ref BloodFXWireReader reader)
    {
        if (!BloodFXHello.TryRead(ref reader, out BloodFXHello hello))
        {
            WarnReceiveDrop(in BloodFXWire.Hello, sender, "malformed Hello");
            return;
        }

        NetworkManager network = NetworkManager.Singleton;
        // Announce runs before the recompute, so the decision sees this Hello. Its result also
        // decides whether the log line and ClientReady below run.
        BloodFXAnnounceResult announce = Peers.Announce(sender, in hello);

        if (announce != BloodFXAnnounceResult.Unchanged)
        {
            // Protocol 1 is the only one this build speaks. Any other number is logged with the
            // note that gib deaths stay off while that client is connected.
            string protocol = hello.Protocol == 1 ? string.Empty : " It speaks protocol " + hello.Protocol + ", this host 1: gib deaths stay off while it is connected.";
            BloodFXBootstrap.Log?.LogInfo(LogPrefix + "Client " + sender + " announced BloodVFX '" + hello.PluginVersion + "' " +
                "(protocol " + hello.Protocol + ", capabilities " + hello.Capabilities + ")." + protocol);
        }

        // When a new epoch is issued, it has already gone to the announced peers. When the policy
        // is unchanged nothing went out, so this sender, whose Hello still needs an answer, gets
        // the current policy directly.
        if (!RecomputeAndPublish(network))
        {
            SendPolicyTo(network, sender);
        }

        // Edge-triggered readiness: only a new or changed announcement from a
        // client speaking this protocol raises ClientReady.
        if (announce != BloodFXAnnounceResult.Unchanged && hello.Protocol == 1)
        {
            // A repeated, identical Hello gets only its policy answer. ClientReady fires after the
            // policy step.
            RaiseClientReady(sender, hello.Capabilities);
        }
    }

    /// <summary>
    /// The richer feature announcement, client-to-host only. An unchanged
    /// announcement leaves the policy untouched.
    /// </summary>
    private static void OnHelloFeatures(ulong sender, ref BloodFXWireReader reader)
    {
        if (!BloodFXHelloFeatures.TryRead(ref reader, out BloodFXHelloFeatures hello))
        {
            WarnReceiveDrop(in BloodFXWire.HelloFeatures, sender, "malformed HelloFeatures");
            return;
        }

        // A false result means nothing changed for this sender, so there is no log and no
        // recompute.
        if (!Peers.AnnounceFeatures(sender, hello.Features))
        {
            return;
        }

        BloodFXBootstrap.Log?.LogInfo(LogPrefix + "Client " + sender + " announced features " + hello.Features + ".");
        RecomputeAndPublish(NetworkManager.Singleton);
    }

    /// <summary>
    /// Recomputes the host's policy and, when it changed, publishes it to the
    /// announced clients. Must be called only while listening as the server.
    /// Returns true when a new epoch was issued.
    /// </summary>
    private static bool RecomputeAndPublish(NetworkManager network)
    {
        // Cleared first, so any caller, not only Tick, consumes a pending republish. A setting
        // that changes during the recompute marks the flag again.
        _policyDirty = false;

        BloodFXPolicyInputs inputs = ReadHostInputs();
        BloodFXPolicy policy = BloodFXPolicyDecision.Decide(in inputs, Peers, out BloodFXGibVerdict verdict);
        // A false result means the decided policy equals the current one. No epoch is issued and
        // nothing is sent.
        if (!Authority.Apply(in policy))
        {
            return false;
        }

        BloodFXPolicy applied = Authority.Current;
        BloodFXBootstrap.Log?.LogInfo(LogPrefix + "Policy epoch " + applied.Epoch + ": gib deaths " +
            (applied.GibAllowed ? "allowed" : "off") + " (" + ExplainVerdict(verdict) + "), causes " + BloodFXGibCauses.Describe(applied.CauseMask) + ", " +
            DescribeRules(in applied, ExplainImpact(in inputs, in applied)) +
            "gib piece lifetime " + applied.GibPieceLifetimeSeconds.ToString("0.#") + "s, " +
            "footprint relay " + (applied.HostRelaysFootprints ? "on" : "off") + ".");

        PolicyRecipients.Clear();
        GibRulesRecipients.Clear();
        // Splits the announced peers by GibRules: peers without it go to PolicyRecipients, and
        // peers with it go to GibRulesRecipients.
        Peers.PartitionAnnounced(BloodFXCapabilities.GibRules, PolicyRecipients, GibRulesRecipients);

        // Peers without gib rules receive Policy.v1 only; only GibRules peers
        // receive the richer wires.
        if (PolicyRecipients.Count > 0)
        {
            // Each Write fills the shared ControlWriter, and the send right after it reads that
            // content, so every write and its send must stay adjacent.
            applied.Write(ControlWriter);
            SendMany(network, BloodFXWire.Policy, PolicyRecipients, ControlWriter.Buffer, ControlWriter.Length);
        }

        // GibRules peers receive Policy.v4, v3 and v2, in that order.
        if (GibRulesRecipients.Count > 0)
        {
            applied.WriteV4(ControlWriter);
            SendMany(network, BloodFXWire.PolicyV4, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);
            applied.WriteV3(ControlWriter);
            SendMany(network, BloodFXWire.PolicyV3, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);
            applied.WriteV2(ControlWriter);
            SendMany(network, BloodFXWire.PolicyV2, GibRulesRecipients, ControlWriter.Buffer, ControlWriter.Length);
        }

        // Send results are not checked. True means a new epoch was issued, not that every client
        // received it.
        return true;
    }

    /// <summary>
    /// Sends the current policy to one client: Policy.v4, v3 and v2 for a
    /// peer announcing gib rules, Policy.v1 otherwise.
    /// </summary>
    private static void SendPolicyTo(NetworkManager network, ulong clientId)
    {
        BloodFXPolicy policy = Authority.Current;
        // A client that has not announced, or announced without GibRules, gets Policy.v1. This is
        // the same split RecomputeAndPublish uses.
        if (Peers.TryGet(clientId, out BloodFXPeerInfo info) && info.Has(BloodFXCapabilities.GibRules))
        {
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

    /// <summary>
    /// Reads every host setting that feeds the policy, warns about unsupported names, and packs
    /// everything into one inputs value for BloodFXPolicyDecision.
    /// </summary>
    private static BloodFXPolicyInputs ReadHostInputs()
    {
        string rawCauses = BloodFXBootstrap.GibDeathCauses.Value ?? string.Empty;
        IgnoredCauses.Clear();
        uint causes = BloodFXCauseMask.Parse(rawCauses, BloodFXGibCauses.SupportedByName, IgnoredCauses);
        // Warns only when the raw text differs from the text last warned about. For example, "a,
        // b" with b unsupported warns once, and it warns again only after an edit that still lists
        // something unsupported.
        if (IgnoredCauses.Count > 0 && !string.Equals(rawCauses, _causesWarnedFor, StringComparison.Ordinal))
        {
            _causesWarnedFor = rawCauses;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "'Gib Death Causes' lists " +
                BloodFXGibCauses.ExplainIgnored(IgnoredCauses) + ", which gib deaths do not support; ignored. " +
                "Supported: " + BloodFXGibCauses.SupportedNames + ".");
        }

        BloodFXGibRuleConfig ruleConfig = BloodFXBootstrap.GibRuleConfig;
        IgnoredPartialCauses.Clear();
        IgnoredLimbs.Clear();
        // The rules are built from the round salt and the locally registered kind mask. Rejected
        // partial causes and limbs are collected into the two lists for the warnings below.
        BloodFXGibRules rules = ruleConfig.Read(_roundSalt, BloodFXGibKindRegistry.RegisteredMask,
            BloodFXGibCauses.SupportedByName, IgnoredPartialCauses, IgnoredLimbs);

        string rawPartialCauses = ruleConfig.PartialCauses.Value ?? string.Empty;
        if (IgnoredPartialCauses.Count > 0 && !string.Equals(rawPartialCauses, _partialCausesWarnedFor, StringComparison.Ordinal))
        {
            _partialCausesWarnedFor = rawPartialCauses;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "'Gib Partial Causes' lists " +
                BloodFXGibCauses.ExplainIgnored(IgnoredPartialCauses) + ", which gib deaths do not support; ignored. " +
                "Supported: " + BloodFXGibCauses.SupportedNames + ".");
        }

        string rawLimbs = ruleConfig.PartialLimbs.Value ?? string.Empty;
        if (IgnoredLimbs.Count > 0 && !string.Equals(rawLimbs, _limbsWarnedFor, StringComparison.Ordinal))
        {
            _limbsWarnedFor = rawLimbs;
            BloodFXBootstrap.Log?.LogWarning(LogPrefix + "'Gib Partial Limbs' lists " +
                string.Join(", ", IgnoredLimbs) + ", which are not limbs; ignored. Limbs: head, arm, leg.");
        }

        // The impact rules are read only while this machine can draw impact
        // tears; otherwise they are off.
        BloodFXGibImpactRules impact = (LocalFeatures & BloodFXFeatures.GibImpactTear) != 0
            ? BloodFXBootstrap.GibImpactConfig.Read()
            : BloodFXGibImpactRules.Off;

        // Gib deaths need both the master switch and the gib-death switch. The lifetime is clamped
        // to the range of 10 to 300 seconds.
        return new BloodFXPolicyInputs(
            BloodFXBootstrap.Enabled.Value && BloodFXBootstrap.GibDeathsEnabled.Value,
            BloodFXAssets.HasGibAssets,
            BloodFXBootstrap.BloodyFootprintsEnabled.Value,
            causes,
            Mathf.Clamp(BloodFXBootstrap.GibPieceLifetimeSeconds.Value, MinGibPieceLifetimeSeconds, MaxGibPieceLifetimeSeconds),
            in rules,
            in impact);
    }

    private static string DescribeRules(in BloodFXPolicy policy, string impactNote = "")
    {
        // A policy read from the v1 wire carries no rules, so the text says so instead of printing
        // empty values.
        if (!policy.HasRules)
        {
            return "no gib rules (an older host: no gib deaths), ";
        }

        BloodFXGibRules rules = policy.Rules;
        // The text ends with ", " so the caller can append the next field directly.
        return "gib rules (death chance " + rules.DeathChance + "%, partial causes " + BloodFXGibCauses.Describe(rules.PartialCauseMask) +
            " at " + rules.PartialChance + "% on " + BloodFXGibLimbList.Describe(rules.PartialLimbs) + ", " +
            "sources " + rules.DescribeSources() + ", velocity " + rules.DescribeVelocity() + "), " +
            "impact tears " + (policy.HasImpactRules ? policy.Impact.Describe() : "none (Policy.v3)") + impactNote + ", ";
    }

    /// <summary>
    /// Why impact tears configured on the host did not make it into the issued
    /// policy; empty when there is nothing to explain.
    /// </summary>
    private static string ExplainImpact(in BloodFXPolicyInputs inputs, in BloodFXPolicy issued)
    {
        // A reason is needed only when the host configured impact tears and the issued policy has
        // them off; every other case returns empty.
        if (!inputs.Impact.IsOn || issued.Impact.IsOn)
        {
            return string.Empty;
        }

        // Impact tears follow gib deaths, so that reason is checked first.
        if (!issued.GibAllowed)
        {
            return " (they follow gib deaths)";
        }

        // Next, a client lacking the impact-tear feature is named. If no such client is found, the
        // reason stays empty.
        if (Peers.FindFeatureGap(BloodFXFeatures.GibImpactTear, out ulong gap))
        {
            return " (client " + gap + " runs a BloodVFX without them)";
        }

        return string.Empty;
    }

    private static uint NextSalt()
    {
        // Next returns at most 31 bits. Shifting one draw left fills bits 1 to 31, and the XOR
        // with a second draw fills bit 0, so the result can use all 32 bits. The shift is
        // unchecked by default and wraps into the sign bit, and the cast keeps the bit pattern.
        return (uint)((SaltSource.Next() << 1) ^ SaltSource.Next());
    }

    private static string ExplainVerdict(BloodFXGibVerdict verdict)
    {
        // Turns the decision's verdict into the reason shown in the policy log line.
        switch (verdict)
        {
            case BloodFXGibVerdict.Allowed:
                return "every client can show them";
            case BloodFXGibVerdict.HostConfigOff:
                return "'Enabled' or 'Gib Deaths Enabled' is off on the host";
            case BloodFXGibVerdict.HostMissingAssets:
                return "the host has no complete gib kit";
            case BloodFXGibVerdict.PeerMissingGibRules:
            {
                // FindGap supplies a client lacking GibRules to name in the text.
                Peers.FindGap(BloodFXCapabilities.GibRules, out ulong oldClientId);
                return "client " + oldClientId + " runs an older BloodFX without gib rules";
            }
            // Covers PeerSilent, PeerProtocolMismatch and every other remaining verdict, naming a
            // client that lacks the Gib capability. Any verdict not matched below is described as
            // having no gib kit.
            default:
            {
                Peers.FindGap(BloodFXCapabilities.Gib, out ulong clientId);
                if (verdict == BloodFXGibVerdict.PeerSilent)
                {
                    return "client " + clientId + " has not announced a compatible BloodVFX";
                }

                return verdict == BloodFXGibVerdict.PeerProtocolMismatch
                    ? "client " + clientId + " speaks another BloodVFX protocol"
                    : "client " + clientId + " has no gib kit";
            }
        }
    }
}
