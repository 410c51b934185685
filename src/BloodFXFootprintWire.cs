using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>The footprint snapshot's wire format: a build is in lockstep, so one producer and this one
    /// parser answer for it.</summary>
    internal static class BloodFXFootprintWire
    {
        /// <summary>
        /// Caps the writer honours and the reader enforces. A snapshot that claims more pools or
        /// prints is refused whole. The pool cap fits the one-byte count and the print cap fits the
        /// two-byte count.
        /// </summary>
        internal const int MaxSnapshotPrints = 256;
        internal const int MaxSnapshotPools = 16;

        /// <summary>
        /// The payload bytes a snapshot spends outside its records, the one-byte pool count and the
        /// two-byte print count among them.
        /// </summary>
        private const int SnapshotFramingBytes = 4;

        /// <summary>
        /// A parent byte and five floats make 21 bytes, so all 16 pools spend 336 bytes of the
        /// budget before any print.
        /// </summary>
        private const int PoolRecordBytes = 1 + (sizeof(float) * 5);
        // A contact without its object id, then its age.
        private const int PrintRecordBytes = 1 + sizeof(uint) + 1 + 1 + (sizeof(float) * 7) + 1 + sizeof(float);
        /// <summary>
        /// Added only for a NetworkObject parent, so a print costs 40 bytes, or 48 with the id.
        /// These sizes must track WriteContactBody field for field, or the budget in WriteSnapshot
        /// either overruns the payload or wastes it.
        /// </summary>
        private const int NetworkObjectIdBytes = sizeof(ulong);

        // Bounds a well-formed record must keep: coordinates, ages and pool radii outside them are refused.
        internal const float MaxCoordinate = 100000f;
        /// <summary>
        /// One day; a negative age is refused too.
        /// </summary>
        internal const float MaxAgeSeconds = 86400f;
        internal const float MaxPoolRadius = 10f;

        // A unit quaternion's length within a loose tolerance; a rotation outside it is refused.
        private const float MinRotationLengthSquared = 0.81f; // 0.9 squared
        private const float MaxRotationLengthSquared = 1.21f; // 1.1 squared

        internal static void WriteContact(BloodFXWireWriter writer, in BloodFXFootprintContact contact)
        {
            writer.Begin(BloodFXWire.Footprint.Schema);
            WriteContactBody(writer, contact);
        }

        /// <summary>A footprint carries no variable-length field, so trailing bytes mean a misframed
        /// datagram like everything else that is refused.</summary>
        internal static bool TryReadContact(ref BloodFXWireReader reader, out BloodFXFootprintContact contact)
        {
            // IsAtEnd is tested after the body, so a short datagram fails inside the body read and
            // a long one fails here.
            return TryReadContactBody(ref reader, out contact) && reader.IsAtEnd;
        }

        /// <summary>Encodes the newest pools and the newest prints that still fit the payload; the bytes a
        /// single footprint costs depend on its parent. Both lists are in stamping order, which is age
        /// order.</summary>
        internal static void WriteSnapshot(BloodFXWireWriter writer, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            // An empty list writes a zero count and nothing else.
            int poolCount = Math.Min(pools.Count, MaxSnapshotPools);
            // The pools ride first so the newest of them survive the cap; the remaining budget then decides
            // how many prints still fit, the newest ones kept.
            int remaining = BloodFXWire.FootprintSnapshot.MaxPayloadBytes - SnapshotFramingBytes
                - (poolCount * PoolRecordBytes);
            int printCount = 0;
            // Walks from newest to oldest. The break skips the iterator, so printCount counts only
            // prints that fit. The first print that does not fit ends the walk even when an older,
            // smaller one would fit, so the written prints are always one unbroken newest run. For
            // example, 1000 budget bytes take 25 plain prints, or 20 networked ones plus one plain
            // (960 + 40).
            for (int i = prints.Count - 1; i >= 0 && printCount < MaxSnapshotPrints; printCount++, i--)
            {
                int cost = PrintBytes(prints[i].Contact.Parent);
                if (cost > remaining)
                    break;
                remaining -= cost;
            }

            writer.Begin(BloodFXWire.FootprintSnapshot.Schema);
            writer.WriteByte((byte)poolCount);
            // The last poolCount pools are the newest ones.
            for (int i = pools.Count - poolCount; i < pools.Count; i++)
            {
                BloodFXPoolRecord pool = pools[i];
                writer.WriteByte((byte)pool.Parent);
                writer.WriteSingle(pool.X);
                writer.WriteSingle(pool.Y);
                writer.WriteSingle(pool.Z);
                writer.WriteSingle(pool.Radius);
                writer.WriteSingle(pool.AgeSeconds);
            }
            writer.WriteUInt16((ushort)printCount);
            // Writes the same newest slice that was measured, oldest first, so the reader's lists
            // keep stamping order.
            for (int i = prints.Count - printCount; i < prints.Count; i++)
            {
                BloodFXAgedFootprint print = prints[i];
                WriteContactBody(writer, print.Contact);
                writer.WriteSingle(print.AgeSeconds);
            }
        }

        private static int PrintBytes(BloodFXFootprintParent parent)
        {
            return parent == BloodFXFootprintParent.NetworkObject
                ? PrintRecordBytes + NetworkObjectIdBytes : PrintRecordBytes;
        }

        /// <summary>The catch-up snapshot: fills the caller's lists in stamping order, refusing anything
        /// whole rather than keeping a prefix.</summary>
        internal static bool TryReadSnapshot(
            ref BloodFXWireReader reader, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            // Cleared first so the lists hold this snapshot alone, with nothing left from an
            // earlier one.
            pools.Clear();
            prints.Clear();
            if (ReadSnapshotEntries(ref reader, pools, prints) && reader.IsAtEnd)
                return true;
            // A refused snapshot leaves nothing of what was read before the refusal.
            pools.Clear();
            prints.Clear();
            return false;
        }

        private static bool ReadSnapshotEntries(
            ref BloodFXWireReader reader, List<BloodFXPoolRecord> pools, List<BloodFXAgedFootprint> prints)
        {
            // The same cap the writer applies; a larger count is refused before any record is
            // read.
            if (!reader.TryReadByte(out byte poolCount) || poolCount > MaxSnapshotPools)
                return false;
            for (int i = 0; i < poolCount; i++)
            {
                // A pool parent takes only 0 or 1, unlike a footprint parent. Because it is
                // written as !(r > 0f) and !(r <= max), the radius test also refuses NaN.
                if (!reader.TryReadByte(out byte parent) || parent > 1
                    || !TryReadCoordinate(ref reader, out float x)
                    || !TryReadCoordinate(ref reader, out float y)
                    || !TryReadCoordinate(ref reader, out float z)
                    || !reader.TryReadSingle(out float radius) || !(radius > 0f) || !(radius <= MaxPoolRadius)
                    || !TryReadAge(ref reader, out float age))
                {
                    return false;
                }
                pools.Add(new BloodFXPoolRecord((BloodFXPoolParent)parent, x, y, z, radius, age));
            }
            if (!reader.TryReadUInt16(out ushort printCount) || printCount > MaxSnapshotPrints)
                return false;
            for (int i = 0; i < printCount; i++)
            {
                if (!TryReadContactBody(ref reader, out BloodFXFootprintContact contact) || !TryReadAge(ref reader, out float age))
                    return false;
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
                writer.WriteUInt64(contact.NetworkObjectId);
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
            // A foot takes 0 or 1 and a parent 0 to 2; anything else refuses the record.
            if (!reader.TryReadByte(out byte slot) || !reader.TryReadUInt32(out uint serial)
                || !reader.TryReadByte(out byte foot) || foot > 1
                || !reader.TryReadByte(out byte parent) || parent > 2)
            {
                return false;
            }
            // Parents other than a network object read back with id 0.
            ulong networkObjectId = 0;
            // The literal 2 must stay equal to BloodFXFootprintParent.NetworkObject. The writer
            // adds the id by that name and the reader by this number, and a mismatch shifts every
            // field after it.
            if (parent == 2 && !reader.TryReadUInt64(out networkObjectId))
                return false;
            if (!TryReadCoordinate(ref reader, out float px) || !TryReadCoordinate(ref reader, out float py)
                || !TryReadCoordinate(ref reader, out float pz)
                || !reader.TryReadSingle(out float rx) || !reader.TryReadSingle(out float ry)
                || !reader.TryReadSingle(out float rz) || !reader.TryReadSingle(out float rw)
                || !reader.TryReadByte(out byte intensity) || intensity == 0)
            {
                return false;
            }
            // Only the length is checked; the rotation is never renormalized. (0, 0, 0, 1) gives 1
            // and passes, while (0, 0, 0, 0.8) gives 0.64 and is refused. The negated comparisons
            // also refuse NaN.
            float lengthSquared = (rx * rx) + (ry * ry) + (rz * rz) + (rw * rw);
            if (!(lengthSquared >= MinRotationLengthSquared) || !(lengthSquared <= MaxRotationLengthSquared))
                return false;
            contact = new BloodFXFootprintContact(
                slot, serial, (BloodFXFoot)foot, (BloodFXFootprintParent)parent, networkObjectId,
                px, py, pz, rx, ry, rz, rw, intensity);
            return true;
        }

        private static bool TryReadCoordinate(ref BloodFXWireReader reader, out float value)
        {
            // Any comparison with NaN is false, so a NaN coordinate is refused along with any
            // outside ±100000.
            return reader.TryReadSingle(out value) && value >= -MaxCoordinate && value <= MaxCoordinate;
        }

        private static bool TryReadAge(ref BloodFXWireReader reader, out float value)
        {
            // Ages run from 0 to 86400 seconds inclusive; a NaN age fails both comparisons.
            return reader.TryReadSingle(out value) && value >= 0f && value <= MaxAgeSeconds;
        }
    }
}
