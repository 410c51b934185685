using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>One client's self-declaration, as the host received it.</summary>
internal readonly struct BloodFXPeerInfo
{
    /// <summary>
    /// A client's self-declaration, keyed by the id the host received it from.
    /// </summary>
    internal readonly ulong ClientId;
    internal readonly byte Protocol;
    internal readonly BloodFXCapabilities Capabilities;
    internal readonly string PluginVersion;

    internal BloodFXPeerInfo(ulong clientId, in BloodFXHello hello)
    {
        ClientId = clientId;
        Protocol = hello.Protocol;
        Capabilities = hello.Capabilities;
        // A null version is stored as empty, so Announce compares null and empty versions as
        // equal.
        PluginVersion = hello.PluginVersion ?? string.Empty;
    }

    /// <summary>Speaks the same protocol generation as the host.</summary>
    internal bool IsCompatible => Protocol == 1;

    /// <summary>
    /// Declared the given capabilities. False for an incompatible peer: a capability value only
    /// means what the protocol generation says it means, so a newer peer declaring the same bit
    /// for something else is not the same thing.
    /// </summary>
    internal bool Has(BloodFXCapabilities required) => IsCompatible && (Capabilities & required) == required;
}

/// <summary>
/// The host's bookkeeping for the capability handshake, kept apart from the network handler so
/// it can be exercised without one.
///
/// Two sets, deliberately not one. A connected client that has not announced yet and a client
/// that announced nothing look identical from the outside and mean opposite things: the first is
/// still loading (wait), the second is running a build that never heard of the handshake (act).
/// </summary>
internal sealed class BloodFXCapabilityRegistry
{
    /// <summary>
    /// This is a list rather than a set so connection order is kept, and the Find methods report
    /// the earliest-connected offender.
    /// </summary>
    private readonly List<ulong> _connected = new List<ulong>();
    private readonly Dictionary<ulong, BloodFXPeerInfo> _announced = new Dictionary<ulong, BloodFXPeerInfo>();
    private readonly Dictionary<ulong, BloodFXFeatures> _features = new Dictionary<ulong, BloodFXFeatures>();

    /// <summary>
    /// This stays 0 until Reset, so before then client 0 is treated as the host and ignored.
    /// </summary>
    private ulong _hostClientId;

    /// <summary>Connected clients the host decides about (the host itself is excluded).</summary>
    internal int ConnectedCount => _connected.Count;

    /// <summary>Clients known to run this plugin rather than merely be connected.</summary>
    internal int AnnouncedCount => _announced.Count;

    /// <summary>
    /// Call this per session with the host's id. It clears connections, announcements and features
    /// together.
    /// </summary>
    internal void Reset(ulong hostClientId)
    {
        _hostClientId = hostClientId;
        _connected.Clear();
        _announced.Clear();
        _features.Clear();
    }

    internal bool IsConnected(ulong clientId) => _connected.Contains(clientId);

    /// <summary>
    /// Records a connection. True when the client is newly known, which is the host's cue to
    /// answer with a settings snapshot. Repeats and the host itself are ignored.
    /// </summary>
    internal bool MarkConnected(ulong clientId)
    {
        if (clientId == _hostClientId || _connected.Contains(clientId)) return false;

        _connected.Add(clientId);
        return true;
    }

    /// <summary>
    /// Records an announcement. Idempotent apply: the same announce twice changes nothing and
    /// reports no change, because settings broadcast from it would echo between peers.
    /// </summary>
    internal BloodFXAnnounceResult Announce(ulong clientId, in BloodFXHello hello)
    {
        if (clientId == _hostClientId) return BloodFXAnnounceResult.Unchanged;

        // An announce also marks the client connected, and that call's result is dropped. A later
        // MarkConnected for this client then returns false, so Added is the only cue for a client
        // that announced first.
        MarkConnected(clientId);
        BloodFXPeerInfo info = new BloodFXPeerInfo(clientId, in hello);
        if (!_announced.TryGetValue(clientId, out BloodFXPeerInfo existing))
        {
            _announced[clientId] = info;
            return BloodFXAnnounceResult.Added;
        }

        // The entry is overwritten even when nothing differs. Only the returned result tells
        // Unchanged from Changed.
        _announced[clientId] = info;
        return existing.Protocol == info.Protocol
            && existing.Capabilities == info.Capabilities
            && string.Equals(existing.PluginVersion, info.PluginVersion, StringComparison.Ordinal)
                ? BloodFXAnnounceResult.Unchanged
                : BloodFXAnnounceResult.Changed;
    }

    /// <summary>
    /// Records the features a client declared. True when they are new or differ from what was
    /// known; the host itself is ignored.
    /// </summary>
    internal bool AnnounceFeatures(ulong clientId, BloodFXFeatures features)
    {
        if (clientId == _hostClientId) return false;

        bool known = _features.TryGetValue(clientId, out BloodFXFeatures existing);
        _features[clientId] = features;
        // A first declaration counts as a change even when it is None. That happens because !known
        // is checked rather than comparing against the default.
        return !known || existing != features;
    }

    /// <summary>The features a client declared, or none when it declared nothing.</summary>
    internal BloodFXFeatures FeaturesOf(ulong clientId)
        => _features.TryGetValue(clientId, out BloodFXFeatures features) ? features : BloodFXFeatures.None;

    /// <summary>
    /// Features are recorded without MarkConnected, so a client can hold features here while being
    /// in neither set. Dropping such an entry alone returns false.
    /// </summary>
    internal bool Remove(ulong clientId)
    {
        bool wasConnected = _connected.Remove(clientId);
        bool wasAnnounced = _announced.Remove(clientId);
        _features.Remove(clientId);
        return wasConnected || wasAnnounced;
    }

    internal bool TryGet(ulong clientId, out BloodFXPeerInfo info) => _announced.TryGetValue(clientId, out info);

    /// <summary>
    /// The first blocker that applies when capabilities are handed to every connected client.
    /// <para>
    /// The two kinds are deliberately told apart: Silent means that client never announced
    /// itself, while ProtocolMismatch means it did but speaks another protocol generation.
    /// </para>
    /// </summary>
    internal BloodFXPeerGap FindGap(BloodFXCapabilities required, out ulong clientId)
    {
        // Connected clients are checked in connection order, and the first blocker wins.
        // IsCompatible is tested before Has because Has is also false for a mismatched peer, and
        // only this order reports ProtocolMismatch instead of MissingCapability.
        for (int i = 0; i < _connected.Count; i++)
        {
            ulong connectedId = _connected[i];
            clientId = connectedId;

            if (!_announced.TryGetValue(connectedId, out BloodFXPeerInfo info)) return BloodFXPeerGap.Silent;
            if (!info.IsCompatible) return BloodFXPeerGap.ProtocolMismatch;
            if (!info.Has(required)) return BloodFXPeerGap.MissingCapability;
        }

        // When None is returned, clientId is 0 and means nothing.
        clientId = 0;
        return BloodFXPeerGap.None;
    }

    /// <summary>True, with the first offender, when a connected client lacks the required features.</summary>
    internal bool FindFeatureGap(BloodFXFeatures required, out ulong clientId)
    {
        for (int i = 0; i < _connected.Count; i++)
        {
            ulong connectedId = _connected[i];
            // Undeclared clients read as None here. With required set to None, no client is ever a
            // gap.
            if ((FeaturesOf(connectedId) & required) != required)
            {
                clientId = connectedId;
                return true;
            }
        }

        clientId = 0;
        return false;
    }

    /// <summary>
    /// As above, but also checks the clients the network layer reports as connected, apart from
    /// the host, so a client not yet recorded here still counts as lacking the features.
    /// </summary>
    internal bool FindFeatureGap(BloodFXFeatures required, IReadOnlyList<ulong> ngoConnectedClientIds, ulong hostClientId, out ulong clientId)
    {
        // Recorded clients are checked first, so an offender from them wins over one found only
        // through the network list.
        if (FindFeatureGap(required, out clientId)) return true;

        if (ngoConnectedClientIds != null)
        {
            for (int i = 0; i < ngoConnectedClientIds.Count; i++)
            {
                ulong connectedId = ngoConnectedClientIds[i];
                // The host id comes from the caller here, not from _hostClientId.
                if (connectedId != hostClientId && (FeaturesOf(connectedId) & required) != required)
                {
                    clientId = connectedId;
                    return true;
                }
            }
        }

        clientId = 0;
        return false;
    }

    /// <summary>
    /// Connected clients split by whether they declared the required capabilities. Unannounced
    /// clients land in neither list, so a caller comparing the two lengths still learns that
    /// some clients are missing.
    /// </summary>
    internal void PartitionAnnounced(BloodFXCapabilities required, List<ulong> lacking, List<ulong> having)
    {
        for (int i = 0; i < _connected.Count; i++)
        {
            ulong connectedId = _connected[i];
            // Unannounced clients are skipped, not counted as lacking.
            if (!_announced.TryGetValue(connectedId, out BloodFXPeerInfo info)) continue;

            if (info.Has(required)) having.Add(connectedId);
            else lacking.Add(connectedId);
        }
    }

    /// <summary>
    /// The clients a capability-gated message should actually go to.
    /// </summary>
    internal void CollectCapable(BloodFXCapabilities required, ulong? except, List<ulong> into)
    {
        for (int i = 0; i < _connected.Count; i++)
        {
            ulong connectedId = _connected[i];
            // except leaves out one client, for example the one a message came from.
            if (except.HasValue && except.Value == connectedId) continue;

            if (_announced.TryGetValue(connectedId, out BloodFXPeerInfo info) && info.Has(required))
                into.Add(connectedId);
        }
    }

    /// <summary>
    /// The clients a message gated on both capabilities and features should go to.
    /// </summary>
    internal void CollectCapable(BloodFXCapabilities required, BloodFXFeatures features, ulong? except, List<ulong> into)
    {
        for (int i = 0; i < _connected.Count; i++)
        {
            ulong connectedId = _connected[i];
            if (except.HasValue && except.Value == connectedId) continue;

            if (_announced.TryGetValue(connectedId, out BloodFXPeerInfo info) && info.Has(required)
                && (FeaturesOf(connectedId) & features) == features)
                into.Add(connectedId);
        }
    }
}
