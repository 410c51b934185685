/*
 * Packs a gib head's identity into a fixed wire payload and reads it back. Write checks IsValid,
 * then emits the schema and the fields in a set order: slot as 16 bits, death id as 32, variant as
 * 8, suit id as 32, then a flags byte merging placement with the no-pickup bit. TryRead must
 * consume exactly that order and rejects anything that fails IsValid, so both directions keep the
 * same ranges. PlacementOf and WithPlacement rebuild the placement flags without touching the
 * other fields.
 */
namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The per-head payload: dead slot, death id, gib variant, suit and placement, plus the
/// no-pickup bit packed into the placement byte.
/// </summary>
internal readonly struct BloodFXHeadBodyTag
{
    internal const byte Schema = 1;
    internal const int PayloadBytes = 13;

    /// <summary>
    /// Any placement bit outside this set makes IsValid fail, so a tag carrying a placement flag
    /// this side does not know is rejected rather than misread.
    /// </summary>
    private const BloodFXHeadBodyPlacement KnownPlacement =
        BloodFXHeadBodyPlacement.InElevator | BloodFXHeadBodyPlacement.InShipRoom | BloodFXHeadBodyPlacement.InFactory;
    private const byte NoPickupBit = 8;

    internal readonly int Slot;
    internal readonly uint DeathId;
    internal readonly int Variant;
    internal readonly int SuitId;
    internal readonly BloodFXHeadBodyPlacement Placement;
    internal readonly bool NoPickup;

    internal BloodFXHeadBodyTag(int slot, uint deathId, int variant, int suitId, BloodFXHeadBodyPlacement placement, bool noPickup = false)
    {
        Slot = slot;
        DeathId = deathId;
        Variant = variant;
        SuitId = suitId;
        Placement = placement;
        NoPickup = noPickup;
    }

    /// <summary>Whether every field fits its wire width and the placement has no unknown bit.</summary>
    internal bool IsValid
    {
        get
        {
            // These ranges match the widths Write casts to, so those casts never truncate; SuitId
            // goes out as a full Int32 and needs no check. A zero death id is rejected, matching
            // the ledger, which also refuses zero.
            return Slot >= 0 && Slot <= 65535
                && DeathId != 0u
                && Variant >= 0 && Variant <= 255
                && (Placement & ~KnownPlacement) == 0;
        }
    }

    internal bool InElevator { get { return (Placement & BloodFXHeadBodyPlacement.InElevator) != 0; } }

    internal bool InShipRoom { get { return (Placement & BloodFXHeadBodyPlacement.InShipRoom) != 0; } }

    internal bool InFactory { get { return (Placement & BloodFXHeadBodyPlacement.InFactory) != 0; } }

    internal BloodFXHeadBodyTag WithPlacement(BloodFXHeadBodyPlacement placement)
    {
        return new BloodFXHeadBodyTag(Slot, DeathId, Variant, SuitId, placement, NoPickup);
    }

    internal static BloodFXHeadBodyPlacement PlacementOf(bool inElevator, bool inShipRoom, bool inFactory)
    {
        BloodFXHeadBodyPlacement placement = BloodFXHeadBodyPlacement.None;
        if (inElevator) { placement |= BloodFXHeadBodyPlacement.InElevator; }
        if (inShipRoom) { placement |= BloodFXHeadBodyPlacement.InShipRoom; }
        if (inFactory) { placement |= BloodFXHeadBodyPlacement.InFactory; }
        return placement;
    }

    /// <summary>The sender's variant folded into the local variant count, or -1 when there is none.</summary>
    internal static int ResolveVariant(int variant, int localCount)
    {
        // Example: variant 5 with 3 local variants gives 2; with no variants loaded, or a negative
        // variant, it gives -1.
        if (localCount <= 0 || variant < 0) { return -1; }
        return variant % localCount;
    }

    internal bool Write(BloodFXWireWriter writer)
    {
        if (writer == null || !IsValid) { return false; }
        writer.Begin(Schema);
        writer.WriteUInt16((ushort)Slot);
        writer.WriteUInt32(DeathId);
        writer.WriteByte((byte)Variant);
        writer.WriteInt32(SuitId);
        // The no-pickup bit shares the placement byte; TryRead masks it off again before casting
        // the rest back to a placement.
        writer.WriteByte((byte)((byte)Placement | (NoPickup ? NoPickupBit : 0)));
        // Each field is written without checking; overflow is checked once, here at the end.
        return !writer.Overflowed;
    }

    internal static bool TryRead(byte[] buffer, int length, out BloodFXHeadBodyTag tag)
    {
        tag = default(BloodFXHeadBodyTag);
        BloodFXWireReader reader;
        // On any failure from here on, tag stays default and false is returned.
        if (!BloodFXWireReader.TryOpen(buffer, length, PayloadBytes, Schema, out reader)) { return false; }

        ushort slot;
        uint deathId;
        byte variant;
        int suitId;
        byte flags;
        if (!reader.TryReadUInt16(out slot)
            || !reader.TryReadUInt32(out deathId)
            || !reader.TryReadByte(out variant)
            || !reader.TryReadInt32(out suitId)
            || !reader.TryReadByte(out flags)
            || !reader.IsAtEnd)
        {
            return false;
        }

        BloodFXHeadBodyTag read = new BloodFXHeadBodyTag(
            slot,
            deathId,
            variant,
            suitId,
            (BloodFXHeadBodyPlacement)(byte)(flags & ~NoPickupBit),
            (flags & NoPickupBit) != 0);
        if (!read.IsValid) { return false; }
        tag = read;
        return true;
    }
}
