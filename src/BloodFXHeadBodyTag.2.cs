/*
 * Carries the identity of a head (player slot, death id, variant, suit and placement flags) and
 * packs it into a fixed-length wire payload or reads it back. Write and TryRead use the same field
 * order and both reject tags that fail IsValid. An out-of-range tag is never written, and a
 * malformed payload never yields a tag.
 */
namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXHeadBodyTag
    {
        internal const byte Schema = 1;
        /// <summary>
        /// The fields after Begin total 12 bytes: slot 2, death id 4, variant 1, suit 4 and
        /// placement 1.
        /// </summary>
        internal const int PayloadBytes = 13;
        private const BloodFXHeadBodyPlacement KnownPlacement = BloodFXHeadBodyPlacement.InElevator | BloodFXHeadBodyPlacement.InShipRoom | BloodFXHeadBodyPlacement.InFactory;

        internal readonly int Slot;
        internal readonly uint DeathId;
        internal readonly int Variant;
        internal readonly int SuitId;
        internal readonly BloodFXHeadBodyPlacement Placement;

        internal BloodFXHeadBodyTag(int slot, uint deathId, int variant, int suitId, BloodFXHeadBodyPlacement placement)
        {
            Slot = slot;
            DeathId = deathId;
            Variant = variant;
            SuitId = suitId;
            Placement = placement;
        }

        internal bool IsValid
        {
            get
            {
                // The limits match the wire widths: slot fits a ushort and variant a byte. A death
                // id of 0, or any placement bit outside the three known flags, fails.
                return Slot >= 0 && Slot <= ushort.MaxValue
                    && DeathId != 0
                    && Variant >= 0 && Variant <= byte.MaxValue
                    && (Placement & ~KnownPlacement) == 0;
            }
        }

        internal bool InElevator { get { return (Placement & BloodFXHeadBodyPlacement.InElevator) != 0; } }
        internal bool InShipRoom { get { return (Placement & BloodFXHeadBodyPlacement.InShipRoom) != 0; } }
        internal bool InFactory { get { return (Placement & BloodFXHeadBodyPlacement.InFactory) != 0; } }

        internal BloodFXHeadBodyTag WithPlacement(BloodFXHeadBodyPlacement placement)
        {
            return new BloodFXHeadBodyTag(Slot, DeathId, Variant, SuitId, placement);
        }

        internal static BloodFXHeadBodyPlacement PlacementOf(bool inElevator, bool inShipRoom, bool inFactory)
        {
            return (inElevator ? BloodFXHeadBodyPlacement.InElevator : BloodFXHeadBodyPlacement.None)
                 | (inShipRoom ? BloodFXHeadBodyPlacement.InShipRoom : BloodFXHeadBodyPlacement.None)
                 | (inFactory ? BloodFXHeadBodyPlacement.InFactory : BloodFXHeadBodyPlacement.None);
        }

        // A negative variant or an empty local set resolves to -1.
        internal static int ResolveVariant(int variant, int localCount)
        {
            // For example, variant 7 with 3 local variants gives 1.
            return localCount <= 0 || variant < 0 ? -1 : variant % localCount;
        }

        internal bool Write(BloodFXWireWriter writer)
        {
            if (writer == null || !IsValid)
            {
                return false;
            }

            // The casts cannot lose data because IsValid has already bounded slot and variant.
            writer.Begin(Schema);
            writer.WriteUInt16((ushort)Slot);
            writer.WriteUInt32(DeathId);
            writer.WriteByte((byte)Variant);
            writer.WriteInt32(SuitId);
            writer.WriteByte((byte)Placement);
            // Overflow on any write turns into false even though every field was attempted.
            return !writer.Overflowed;
        }

        internal static bool TryRead(byte[] buffer, int length, out BloodFXHeadBodyTag tag)
        {
            tag = default(BloodFXHeadBodyTag);

            BloodFXWireReader reader;
            if (!BloodFXWireReader.TryOpen(buffer, length, PayloadBytes, Schema, out reader))
            {
                return false;
            }

            ushort slot;
            uint deathId;
            byte variant;
            int suitId;
            byte placement;
            // IsAtEnd rejects a payload with trailing bytes.
            if (!reader.TryReadUInt16(out slot)
                || !reader.TryReadUInt32(out deathId)
                || !reader.TryReadByte(out variant)
                || !reader.TryReadInt32(out suitId)
                || !reader.TryReadByte(out placement)
                || !reader.IsAtEnd)
            {
                return false;
            }

            BloodFXHeadBodyTag candidate = new BloodFXHeadBodyTag(slot, deathId, variant, suitId, (BloodFXHeadBodyPlacement)placement);
            // Death id 0 or unknown placement bits are rejected just as they are on write.
            if (!candidate.IsValid)
            {
                return false;
            }
            tag = candidate;
            return true;
        }
    }
}
