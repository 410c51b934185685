using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One host-side record of what a client announced about itself: its protocol,
/// capabilities and plugin version.
/// </summary>
internal readonly struct BloodFXPeerInfo
{
    /// <summary>
    /// Immutable snapshot built from a hello; a null plugin version is stored as an empty string so
    /// ordinal comparisons never see null.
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
        PluginVersion = hello.PluginVersion ?? string.Empty;
    }

    /// <summary>
    /// Protocol 1 is the only protocol accepted; any other value makes every capability check fail.
    /// </summary>
    internal bool IsCompatible => Protocol == 1;

    internal bool Has(BloodFXCapabilities required)
    {
        // Every requested flag must be present; requesting no flags (zero) passes for any
        // compatible peer.
        return IsCompatible && (Capabilities & required) == required;
    }
}

/// <summary>
/// The host's registry of connected peers and what each of them announced: its
/// hello and its client features.
/// </summary>
internal sealed class BloodFXCapabilityRegistry
{
    /// <summary>
    /// A list rather than a set keeps connection order, so FindGap and the Collect methods report
    /// and fill peers in the order they joined.
    /// </summary>
    private readonly List<ulong> _connected = new List<ulong>();
    private readonly Dictionary<ulong, BloodFXPeerInfo> _announced = new Dictionary<ulong, BloodFXPeerInfo>();
    private readonly Dictionary<ulong, BloodFXFeatures> _features = new Dictionary<ulong, BloodFXFeatures>();
    /// <summary>
    /// The host is never added to the connected list and its own hello and features are ignored, so
    /// the gap checks only ever judge remote peers.
    /// </summary>
    private ulong _hostClientId;

    internal int ConnectedCount => _connected.Count;
    internal int AnnouncedCount => _announced.Count;

    /// <summary>Session start: empties every record and names the peer that is not one.</summary>
    internal void Reset(ulong hostClientId)
    {
        _hostClientId = hostClientId;
        _connected.Clear();
        _announced.Clear();
        _features.Clear();
    }

    internal bool IsConnected(ulong clientId)
    {
        return _connected.Contains(clientId);
    }

    /// <summary>Adds a peer once; the host itself and a peer already present are both ignored.</summary>
    internal bool MarkConnected(ulong clientId)
    {
        if (clientId == _hostClientId || _connected.Contains(clientId))
        {
            return false;
        }
        _connected.Add(clientId);
        return true;
    }

    /// <summary>
    /// Records a peer's hello and marks it connected, so a hello that beats the
    /// connection callback is still counted. The host's own hello is ignored.
    /// </summary>
    internal BloodFXAnnounceResult Announce(ulong clientId, in BloodFXHello hello)
    {
        if (clientId == _hostClientId)
        {
            return BloodFXAnnounceResult.Unchanged;
        }
        // Marking connected here covers a hello that arrives before the connection callback; a
        // later MarkConnected for the same id returns false.
        MarkConnected(clientId);
        BloodFXPeerInfo updated = new BloodFXPeerInfo(clientId, in hello);
        if (!_announced.TryGetValue(clientId, out BloodFXPeerInfo previous))
        {
            _announced[clientId] = updated;
            return BloodFXAnnounceResult.Added;
        }
        // The newest hello always replaces the stored one, even when nothing differs.
        _announced[clientId] = updated;
        bool changed = previous.Protocol != updated.Protocol
                       || previous.Capabilities != updated.Capabilities
                       || !string.Equals(previous.PluginVersion, updated.PluginVersion, System.StringComparison.Ordinal);
        return changed ? BloodFXAnnounceResult.Changed : BloodFXAnnounceResult.Unchanged;
    }

    /// <summary>
    /// Records a peer's client features and reports whether they are new or differ
    /// from the stored ones. The host's own features are ignored.
    /// </summary>
    internal bool AnnounceFeatures(ulong clientId, BloodFXFeatures features)
    {
        if (clientId == _hostClientId)
        {
            return false;
        }
        bool known = _features.TryGetValue(clientId, out BloodFXFeatures previous);
        _features[clientId] = features;
        // The first report from a peer counts as a change, even when it is None.
        return !known || previous != features;
    }

    /// <summary>A peer's announced features, or <see cref="BloodFXFeatures.None"/> before it answers.</summary>
    internal BloodFXFeatures FeaturesOf(ulong clientId)
    {
        return _features.TryGetValue(clientId, out BloodFXFeatures features) ? features : BloodFXFeatures.None;
    }

    /// <summary>Drops a peer from every record; false if it was neither connected nor announced.</summary>
    internal bool Remove(ulong clientId)
    {
        bool wasConnected = _connected.Remove(clientId);
        bool wasAnnounced = _announced.Remove(clientId);
        // Features are dropped too but do not affect the result; a peer known only by its features
        // reports false.
        _features.Remove(clientId);
        return wasConnected || wasAnnounced;
    }

    internal bool TryGet(ulong clientId, out BloodFXPeerInfo info)
    {
        return _announced.TryGetValue(clientId, out info);
    }

    /// <summary>
    /// The first connected peer that cannot enact <paramref name="required"/>,
    /// classified worst-first: silence beats a protocol mismatch, which beats a
    /// missing capability. <c>clientId</c> is only meaningful when the return is
    /// not <see cref="BloodFXPeerGap.None"/>.
    /// </summary>
    internal BloodFXPeerGap FindGap(BloodFXCapabilities required, out ulong clientId)
    {
        // The first offending peer in connection order decides the result; later peers are not
        // examined, so one client id is reported even if several lack support.
        for (int index = 0; index < _connected.Count; index++)
        {
            ulong candidate = _connected[index];
            clientId = candidate;
            if (!_announced.TryGetValue(candidate, out BloodFXPeerInfo info))
            {
                return BloodFXPeerGap.Silent;
            }
            if (!info.IsCompatible)
            {
                return BloodFXPeerGap.ProtocolMismatch;
            }
            if (!info.Has(required))
            {
                return BloodFXPeerGap.MissingCapability;
            }
        }
        // With no connected peers, the result is None, so an empty lobby always counts as able to
        // enact anything.
        clientId = 0UL;
        return BloodFXPeerGap.None;
    }

    /// <summary>Whether a connected peer's announced features leave any bit of <paramref name="required"/> missing.</summary>
    internal bool FindFeatureGap(BloodFXFeatures required, out ulong clientId)
    {
        for (int index = 0; index < _connected.Count; index++)
        {
            ulong candidate = _connected[index];
            // A peer that never announced features counts as None, so it fails any non-empty
            // requirement; an empty requirement never finds a gap.
            if ((FeaturesOf(candidate) & required) != required)
            {
                clientId = candidate;
                return true;
            }
        }
        clientId = 0UL;
        return false;
    }

    /// <summary>
    /// Splits the announced peers by <paramref name="required"/>. Peers that have not
    /// announced are in neither list.
    /// </summary>
    internal void PartitionAnnounced(BloodFXCapabilities required, List<ulong> lacking, List<ulong> having)
    {
        for (int index = 0; index < _connected.Count; index++)
        {
            ulong candidate = _connected[index];
            // Only connected peers are scanned, so an announced id must also be in the connected
            // list, which Announce guarantees until Remove.
            if (!_announced.TryGetValue(candidate, out BloodFXPeerInfo info))
            {
                continue;
            }
            if (info.Has(required))
            {
                having.Add(candidate);
            }
            else
            {
                lacking.Add(candidate);
            }
        }
    }

    /// <summary>Fills <paramref name="into"/> with every announced capable peer except an optional one.</summary>
    internal void CollectCapable(BloodFXCapabilities required, ulong? except, List<ulong> into)
    {
        for (int index = 0; index < _connected.Count; index++)
        {
            ulong candidate = _connected[index];
            if (except.HasValue && except.Value == candidate)
            {
                continue;
            }
            if (_announced.TryGetValue(candidate, out BloodFXPeerInfo info) && info.Has(required))
            {
                into.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Like <see cref="CollectCapable(BloodFXCapabilities, ulong?, List{ulong})"/>, but a peer
    /// also has to announce <paramref name="features"/>.
    /// </summary>
    internal void CollectCapable(
        BloodFXCapabilities required, BloodFXFeatures features, ulong? except, List<ulong> into)
    {
        for (int index = 0; index < _connected.Count; index++)
        {
            ulong candidate = _connected[index];
            if (except.HasValue && except.Value == candidate)
            {
                continue;
            }
            if (_announced.TryGetValue(candidate, out BloodFXPeerInfo info)
                && info.Has(required)
                && (FeaturesOf(candidate) & features) == features)
            {
                into.Add(candidate);
            }
        }
    }
}
