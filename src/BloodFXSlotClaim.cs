using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The host's proof that a remote sender may broadcast a corpse claim for a player slot. A slot is owned
    /// by its real player through the exact client-to-slot mapping; a slot owned by the server is accepted
    /// as the server's own dummy claim. Pure rule kept apart from any Unity send.
    /// </summary>
    internal static class BloodFXSlotClaim
    {
        internal static bool SenderOwnsSlot(
            ulong senderClientId,
            ulong serverClientId,
            int slot,
            ulong slotActualClientId,
            ulong? slotOwnerClientId,
            IReadOnlyDictionary<ulong, int> clientPlayerList)
        {
            // A negative slot or a missing map never grants a claim.
            if (clientPlayerList == null || slot < 0)
            {
                return false;
            }

            // Both sources must agree: the slot's actual client is the sender, and the map places
            // the sender in this very slot.
            if (slotActualClientId == senderClientId
                && clientPlayerList.TryGetValue(senderClientId, out int actualSlot)
                && actualSlot == slot)
            {
                return true;
            }

            return IsServerDummyClaim(
                senderClientId, serverClientId, slot, slotActualClientId, slotOwnerClientId, clientPlayerList);
        }

        private static bool IsServerDummyClaim(
            ulong senderClientId,
            ulong serverClientId,
            int slot,
            ulong slotActualClientId,
            ulong? slotOwnerClientId,
            IReadOnlyDictionary<ulong, int> clientPlayerList)
        {
            // A null owner never equals the server id, so an unowned slot is never a dummy claim.
            if (senderClientId != serverClientId || slotOwnerClientId != serverClientId)
            {
                return false;
            }

            // A slot whose actual client the map does not name is accepted as the server's dummy.
            if (!clientPlayerList.TryGetValue(slotActualClientId, out int actualSlot))
            {
                return true;
            }

            // Example: the server, id 0, sits in slot 0. An empty slot 3 whose actual id is also 0
            // passes, because the map places 0 in a different slot.
            return slotActualClientId == serverClientId && actualSlot != slot;
        }
    }
}
