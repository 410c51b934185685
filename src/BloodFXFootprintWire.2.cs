using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // Codecs for the footprint wire messages. A reader rejects bytes the
    // stamper and pool logic could never have produced: anything outside the
    // record bounds is forged or corrupt, rejected whole, never clamped into
    // a different but plausible contact.
    internal static class BloodFXFootprintWire
    {
        // A snapshot carries at most this many prints and pools.
        internal const int MaxSnapshotPrints = 256;
        /// <summary>
        /// Pool records carry no variable-length field, so this cap and PoolRecordBytes fix the
        /// pool share of the budget: at most 16 × 21 = 336 bytes.
        /// </summary>
        internal const int MaxSnapshotPools = 16;
        /// <summary>
        /// One byte of pool count plus two bytes of print count; the remaining framing byte is left
        /// unused.
        /// </summary>
        private const int SnapshotFramingBytes = 4;

        // 1B parent + 3×4B position + 4B radius + 4B age.
        private const int PoolRecordBytes = 1 + 5 * sizeof(float);

        // 1B slot + 4B serial + 1B foot + 1B parent + 3×4B position + 4×4B rotation + 1B intensity + 4B age.
        private const int PrintRecordBytes = sizeof(byte) + sizeof(uint) + sizeof(byte) + sizeof(byte)
                                      + 3 * sizeof(float) + 4 * sizeof(float) + sizeof(byte) + sizeof(float);

        // The extra id a NetworkObject-parented record carries.
        private const int NetworkObjectIdBytes = sizeof(ulong);

        // Bounds a well-formed origin is drawn from. Generous rather than
        // exact, so a real edge of the playable volume can never trip it.
        internal const float MaxCoordinate = 100000f;

        // A footprint never legitimately outlives the round.
        internal const float MaxAgeSeconds = 86400f;

        internal const float MaxPoolRadius = 10f;

        // A unit rotation has length 1; the tolerance absorbs lossy senders'
        // renormalisation without admitting an arbitrary quaternion.
        private const float MinRotationLengthSquared = 0.81f;
        private const float MaxRotationLengthSquared = 1.21f;

        /// <summary>
        /// A single contact is one body with no age field, and a reader rejects any trailing bytes
        /// after it.
        /// </summary>
        internal static void WriteContact(BloodFXWireWriter writer, in BloodFXFootprintContact contact)
        {
            writer.Begin(BloodFXWire.Footprint.Schema);
            WriteContactBody(writer, contact);
        }

        internal static bool TryReadContact(ref BloodFXWireReader reader, out BloodFXFootprintContact contact)
        {
            // IsAtEnd rejects a message that parsed correctly but carries extra bytes, so a padded
            // or concatenated payload is never accepted as one contact.
            return TryReadContactBody(ref reader, out contact) && reader.IsAtEnd;
        }

        // Writes the registry a client adopts on joining: pools oldest to
        // newest, then the newest prints that fit the payload budget. Prints
        // are cut on whole records against what remains after the pools,
        // walking toward the oldest.
        internal static void WriteSnapshot(BloodFXWireWriter writer, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            // When pools overflow the cap, the oldest are dropped; the write loop starts at Count
            // - poolCount so the newest 16 are kept.
            int poolCount = Math.Min(pools.Count, MaxSnapshotPools);

            // Worked case: with 16 pools, 16 × 21 = 336 bytes are spent before prints, and a
            // world-parented print is 39 bytes (47 with a NetworkObjectId).
            int remaining = BloodFXWire.FootprintSnapshot.MaxPayloadBytes
                          - SnapshotFramingBytes - poolCount * PoolRecordBytes;

            int printCount = 0;
            // This sizing pass only counts. It walks newest first so a cut drops the oldest
            // prints, and the write loop below then emits the same tail in oldest-to-newest order.
            for (int i = prints.Count - 1; i >= 0 && printCount < MaxSnapshotPrints; i--, printCount++)
            {
                int recordBytes = PrintBytes(prints[i].Contact.Parent);
                // Stops at the first print that does not fit, without trying smaller ones further
                // back, so the sent prints stay one contiguous newest run.
                if (recordBytes > remaining)
                {
                    break;
                }

                remaining -= recordBytes;
            }

            writer.Begin(BloodFXWire.FootprintSnapshot.Schema);
            // poolCount is at most 16, so the byte cast cannot truncate.
            writer.WriteByte((byte)poolCount);
            for (int i = pools.Count - poolCount; i < pools.Count; i++)
            {
                BloodFXPoolRecord record = pools[i];
                writer.WriteByte((byte)record.Parent);
                writer.WriteSingle(record.X);
                writer.WriteSingle(record.Y);
                writer.WriteSingle(record.Z);
                writer.WriteSingle(record.Radius);
                writer.WriteSingle(record.AgeSeconds);
            }

            // printCount is at most 256, which exceeds a byte, hence the 16-bit count.
            writer.WriteUInt16((ushort)printCount);
            for (int i = prints.Count - printCount; i < prints.Count; i++)
            {
                BloodFXAgedFootprint entry = prints[i];
                WriteContactBody(writer, entry.Contact);
                writer.WriteSingle(entry.AgeSeconds);
            }
        }

        // A print's encoded record size: the body plus, for an object-parented
        // one, the NetworkObjectId field.
        private static int PrintBytes(BloodFXFootprintParent parent)
        {
            return PrintRecordBytes
                 + (parent == BloodFXFootprintParent.NetworkObject ? NetworkObjectIdBytes : 0);
        }

        // A malformed record rejects the whole snapshot: a host never sends
        // one, so a bad record means the sender is broken.
        internal static bool TryReadSnapshot(ref BloodFXWireReader reader, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            // Clearing up front and again on failure means a caller never sees a partially filled
            // list.
            pools.Clear();
            prints.Clear();
            if (ReadSnapshotEntries(ref reader, pools, prints) && reader.IsAtEnd)
            {
                return true;
            }

            pools.Clear();
            prints.Clear();
            return false;
        }

        private static bool ReadSnapshotEntries(ref BloodFXWireReader reader, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            if (!reader.TryReadByte(out byte poolCount) || poolCount > MaxSnapshotPools)
            {
                return false;
            }

            for (int i = 0; i < poolCount; i++)
            {
                // Position and age are range-checked. Radius must be positive and at most
                // MaxPoolRadius, and the negated comparison also rejects NaN.
                if (!reader.TryReadByte(out byte parent)
                    || parent > (byte)BloodFXPoolParent.NetworkObject
                    || !TryReadCoordinate(ref reader, out float x)
                    || !TryReadCoordinate(ref reader, out float y)
                    || !TryReadCoordinate(ref reader, out float z)
                    || !reader.TryReadSingle(out float radius)
                    || !(radius > 0f) || radius > MaxPoolRadius
                    || !TryReadAge(ref reader, out float age))
                {
                    return false;
                }

                pools.Add(new BloodFXPoolRecord((BloodFXPoolParent)parent, x, y, z, radius, age));
            }

            if (!reader.TryReadUInt16(out ushort printCount) || printCount > MaxSnapshotPrints)
            {
                return false;
            }

            for (int i = 0; i < printCount; i++)
            {
                if (!TryReadContactBody(ref reader, out BloodFXFootprintContact contact)
                    || !TryReadAge(ref reader, out float age))
                {
                    return false;
                }

                prints.Add(new BloodFXAgedFootprint(contact, age));
            }

            return true;
        }

        private static void WriteContactBody(BloodFXWireWriter writer, in BloodFXFootprintContact contact)
        {
            writer.WriteByte(contact.Slot);
            writer.WriteUInt32(contact.Serial);
            writer.WriteByte((byte)contact.Foot);
            writer.WriteByte((byte)contact.Parent);
            if (contact.Parent == BloodFXFootprintParent.NetworkObject)
            {
                writer.WriteUInt64(contact.NetworkObjectId);
            }

            writer.WriteSingle(contact.PositionX);
            writer.WriteSingle(contact.PositionY);
            writer.WriteSingle(contact.PositionZ);
            writer.WriteSingle(contact.RotationX);
            writer.WriteSingle(contact.RotationY);
            writer.WriteSingle(contact.RotationZ);
            writer.WriteSingle(contact.RotationW);
            writer.WriteByte(contact.Intensity);
        }

        private static bool TryReadContactBody(ref BloodFXWireReader reader, out BloodFXFootprintContact contact)
        {
            contact = default;

            // Slot and serial accept any value. Only the enum bytes are bounded, against the last
            // member of each enum.
            if (!reader.TryReadByte(out byte slot)
                || !reader.TryReadUInt32(out uint serial)
                || !reader.TryReadByte(out byte foot) || foot > (byte)BloodFXFoot.Right
                || !reader.TryReadByte(out byte parent) || parent > (byte)BloodFXFootprintParent.NetworkObject)
            {
                return false;
            }

            ulong networkObjectId = 0;
            // The id field exists on the wire only for object-parented prints; any other parent
            // reads as 0.
            if (parent == (byte)BloodFXFootprintParent.NetworkObject && !reader.TryReadUInt64(out networkObjectId))
            {
                return false;
            }

            if (!TryReadCoordinate(ref reader, out float positionX)
                || !TryReadCoordinate(ref reader, out float positionY)
                || !TryReadCoordinate(ref reader, out float positionZ)
                || !reader.TryReadSingle(out float rotationX)
                || !reader.TryReadSingle(out float rotationY)
                || !reader.TryReadSingle(out float rotationZ)
                || !reader.TryReadSingle(out float rotationW)
                || !reader.TryReadByte(out byte intensity) || intensity == 0)
            {
                return false;
            }

            float rotationLengthSquared = rotationX * rotationX + rotationY * rotationY
                                        + rotationZ * rotationZ + rotationW * rotationW;
            // The negated comparisons make a NaN or infinite component fail here as well, since
            // every comparison with NaN is false.
            if (!(rotationLengthSquared >= MinRotationLengthSquared)
                || !(rotationLengthSquared <= MaxRotationLengthSquared))
            {
                return false;
            }

            contact = new BloodFXFootprintContact(slot, serial, (BloodFXFoot)foot,
                                                  (BloodFXFootprintParent)parent, networkObjectId,
                                                  positionX, positionY, positionZ,
                                                  rotationX, rotationY, rotationZ, rotationW, intensity);
            return true;
        }

        private static bool TryReadCoordinate(ref BloodFXWireReader reader, out float value)
        {
            // NaN fails both comparisons and is rejected. Infinities fall outside ±MaxCoordinate.
            return reader.TryReadSingle(out value) && value >= -MaxCoordinate && value <= MaxCoordinate;
        }

        private static bool TryReadAge(ref BloodFXWireReader reader, out float value)
        {
            // Negative ages, NaN, and anything longer than a day are rejected.
            return reader.TryReadSingle(out value) && value >= 0f && value <= MaxAgeSeconds;
        }
    }
}
