/*
 * Decides whether the head item may spawn and who may see it, using the capability registry and
 * NGO's connected clients, and derives the prefab hash from a plugin identifier and a prefab name.
 * Spawning and visibility both require the Gib and HeadBody capabilities together.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXHeadBodyRules
    {
        internal const string PrefabName = "BloodFX_HeadBody";

        internal const BloodFXCapabilities Required = BloodFXCapabilities.Gib | BloodFXCapabilities.HeadBody;

        internal static uint StableHash(string pluginGuid, string prefabName)
        {
            byte[] raw;
            using (MD5 md5 = MD5.Create())
            {
                // Reads the first four digest bytes little-endian, so bytes 01 02 03 04 give
                // 0x04030201.
                raw = md5.ComputeHash(Encoding.UTF8.GetBytes(pluginGuid + "." + prefabName));
            }
            uint hash = (uint)(raw[0] + (raw[1] << 8) + (raw[2] << 16) + (raw[3] << 24));
            // Zero becomes 1, so the result is never 0.
            return hash == 0u ? 1u : hash;
        }

        // Two gates, in order: the capability registry first, then every connected NGO client other than the host.
        internal static BloodFXPeerGap SpawnGap(
            BloodFXCapabilityRegistry peers,
            IReadOnlyList<ulong> ngoConnectedClientIds,
            ulong hostClientId,
            out ulong clientId)
        {
            // A gap from the registry is returned as is, with the client id the registry reported;
            // with a null client list, the registry's answer stands alone.
            BloodFXPeerGap gap = peers.FindGap(Required, out clientId);
            if (gap != BloodFXPeerGap.None || ngoConnectedClientIds == null)
            {
                return gap;
            }

            for (int i = 0; i < ngoConnectedClientIds.Count; i++)
            {
                ulong connected = ngoConnectedClientIds[i];
                if (connected == hostClientId)
                {
                    continue;
                }
                // Set before the checks, so any gap returned names the client that caused it.
                clientId = connected;

                BloodFXPeerInfo info;
                if (!peers.TryGet(connected, out info))
                {
                    return BloodFXPeerGap.Silent;
                }
                if (!info.IsCompatible)
                {
                    return BloodFXPeerGap.ProtocolMismatch;
                }
                if (!info.Has(Required))
                {
                    return BloodFXPeerGap.MissingCapability;
                }
            }

            // With no gap, the out id is reset to 0.
            clientId = 0;
            return BloodFXPeerGap.None;
        }

        internal static bool IsVisibleTo(ulong clientId, ulong hostClientId, BloodFXCapabilityRegistry peers)
        {
            // The host always sees the head. Other clients need a registry entry with both
            // capabilities; compatibility is not checked here.
            if (clientId == hostClientId)
            {
                return true;
            }
            BloodFXPeerInfo info;
            return peers != null && peers.TryGet(clientId, out info) && info.Has(Required);
        }

        internal static bool ShouldShowOnReady(BloodFXCapabilities announced, bool alreadyVisible)
        {
            // An announcement carrying only Gib returns false; a head that is already visible also
            // returns false.
            return !alreadyVisible && (announced & Required) == Required;
        }
    }
}
