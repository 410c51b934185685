using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The shared rules for the gib <c>HeadBody</c> feature - one source, so the hash every
/// machine derives independently cannot drift.
/// </summary>
internal static class BloodFXHeadBodyRules
{
    /// <summary>The mod's dedicated NGO prefab.</summary>
    internal const string PrefabName = "BloodFX_HeadBody";

    /// <summary>Everything a machine needs to recognise gib-head snapshots.</summary>
    internal const BloodFXCapabilities Required = BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody;

    /// <summary>
    /// Stable across builds: MD5 over the plugin id and the NGO prefab name, first four
    /// little-endian bytes. Never zero.
    /// </summary>
    internal static uint StableHash(string pluginGuid, string prefabName)
    {
        byte[] md5;
        // Every machine must derive the same value. Changing the plugin id, the prefab name or the
        // "." separator changes the hash everywhere at once.
        using (MD5 hash = MD5.Create()) { md5 = hash.ComputeHash(Encoding.UTF8.GetBytes(pluginGuid + "." + prefabName)); }
        // Little-endian: bytes 01 02 03 04 give 0x04030201.
        uint value = (uint)(md5[0] | (md5[1] << 8) | (md5[2] << 16) | (md5[3] << 24));
        // Zero is mapped to 1, so the result is never 0; a digest of 0 and a digest of 1 collide.
        return value == 0u ? 1u : value;
    }

    /// <summary>
    /// Which peer, if any, keeps gib heads from being spawned.
    /// </summary>
    /// <remarks>
    /// After the registry's own check, every connected non-host client is checked: one
    /// with no registry entry is <see cref="BloodFXPeerGap.Silent"/>, an incompatible one
    /// a protocol mismatch, and one lacking the capability a missing capability.
    /// </remarks>
    internal static BloodFXPeerGap SpawnGap(
        BloodFXCapabilityRegistry peers,
        IReadOnlyList<ulong> ngoConnectedClientIds,
        ulong hostClientId,
        out ulong clientId)
    {
        // A gap the registry finds on its own wins, together with its client id.
        BloodFXPeerGap gap = peers.FindGap(Required, out clientId);
        // With no connection list, the registry's answer stands alone.
        if (gap != BloodFXPeerGap.None || ngoConnectedClientIds == null) { return gap; }

        // Any connected non-host client still unknown counts as silent, never as gap-free.
        for (int i = 0; i < ngoConnectedClientIds.Count; i++)
        {
            ulong id = ngoConnectedClientIds[i];
            if (id == hostClientId) { continue; }
            // Set before the checks, so any early return names this client.
            clientId = id;

            BloodFXPeerInfo snapshot;
            if (!peers.TryGet(id, out snapshot)) { return BloodFXPeerGap.Silent; }

            if (!snapshot.IsCompatible) { return BloodFXPeerGap.ProtocolMismatch; }
            if (!snapshot.Has(Required)) { return BloodFXPeerGap.MissingCapability; }
        }

        // Reset so None never carries the last checked client's id.
        clientId = 0ul;
        return BloodFXPeerGap.None;
    }

    /// <summary>
    /// Whether the peer's client can resolve the gib-head snapshot into spawned content.
    /// </summary>
    internal static bool IsVisibleTo(ulong clientId, ulong hostClientId, BloodFXCapabilityRegistry peers, bool noPickup)
    {
        // The host always sees its own heads, whatever the registry holds.
        if (clientId == hostClientId) { return true; }
        BloodFXPeerInfo info;
        return peers != null
            && peers.TryGet(clientId, out info)
            && info.Has(Required)
            && HonoursPickup(peers.FeaturesOf(clientId), noPickup);
    }

    /// <summary>
    /// Whether, at the moment a peer's features become known, the bodies already counted
    /// should be replayed to that peer because of what it has just announced.
    /// </summary>
    internal static bool ShouldShowOnReady(BloodFXCapabilities announced, BloodFXFeatures features, bool noPickup, bool alreadyVisible)
    {
        return !alreadyVisible
            && (announced & Required) == Required
            && HonoursPickup(features, noPickup);
    }

    private static bool HonoursPickup(BloodFXFeatures features, bool noPickup)
    {
        // When noPickup is set, the peer must announce HeadBodyNoPickup; when it is not set, any
        // feature set passes.
        return !noPickup || (features & BloodFXFeatures.HeadBodyNoPickup) != 0;
    }
}
