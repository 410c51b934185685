using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Player-slot claim validation: decides whether the sender of a wire event
/// may act for the player slot it claims.
/// </summary>
internal static class BloodFXSlotClaim
{
    /// <summary>
    /// True when the wire event's immediate sender is acceptable as the
    /// current owner of its claimed slot.
    ///
    /// Acceptance conditions:
    /// 1. senderClientId is the slot's holder and its PlayerList entry maps
    ///    back to this slot; OR
    /// 2. the claim is the server's own dummy claim
    ///    (<see cref="IsServerDummyClaim"/>).
    /// </summary>
    /// <param name="senderClientId">The wire event's immediate sender.</param>
    /// <param name="serverClientId">Server client id, or ulong.MaxValue while unresolved.</param>
    /// <param name="slot">Registry slot index being claimed.</param>
    /// <param name="slotActualClientId">The client id currently seated in the slot, or ulong.MaxValue.</param>
    /// <param name="slotOwnerClientId">
    /// The registry slot's own ownership record, or null when it is unavailable.
    /// </param>
    /// <param name="clientPlayerList">The PlayerList, or null when it is unavailable.</param>
    internal static bool SenderOwnsSlot(
        ulong senderClientId,
        ulong serverClientId,
        int slot,
        ulong slotActualClientId,
        ulong? slotOwnerClientId,
        IReadOnlyDictionary<ulong, int> clientPlayerList)
    {
        // With no PlayerList or a negative slot, nothing can be verified, so the claim is
        // rejected.
        if (clientPlayerList == null || slot < 0)
        {
            return false;
        }

        // Condition 1, strict: the slot's seated holder, whose PlayerList
        // entry names this very slot.
        if (slotActualClientId == senderClientId
            && clientPlayerList.TryGetValue(senderClientId, out int sPending)
            && sPending == slot)
        {
            return true;
        }

        return IsServerDummyClaim(
            senderClientId,
            serverClientId,
            slot,
            slotActualClientId,
            slotOwnerClientId,
            clientPlayerList);
    }

    /// <summary>
    /// The server-sender legs of the ownership check. Only the server, while
    /// the slot's ownership record also names the server, can pass. It is then
    /// accepted when the seated id is absent from the PlayerList, or when the
    /// seated id is the server itself and its PlayerList entry names a
    /// different slot.
    /// </summary>
    private static bool IsServerDummyClaim(
        ulong senderClientId,
        ulong serverClientId,
        int slot,
        ulong slotActualClientId,
        ulong? slotOwnerClientId,
        IReadOnlyDictionary<ulong, int> clientPlayerList)
    {
        // A nullable comparison: a null ownership record never equals the server id, so an unknown
        // owner rejects the server leg too.
        if (senderClientId != serverClientId
            || slotOwnerClientId != serverClientId)
        {
            return false;
        }

        // A seated id with no PlayerList entry, including ulong.MaxValue for an empty seat, is
        // taken as an unowned seat the server may act for.
        if (!clientPlayerList.TryGetValue(slotActualClientId, out int seat))
        {
            return true;
        }

        // The server seated here but listed under another slot counts as its dummy occupant;
        // listed under this same slot, it would already have passed condition 1.
        return slotActualClientId == serverClientId && seat != slot;
    }
}
