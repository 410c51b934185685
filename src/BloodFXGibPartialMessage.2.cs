/*
 * Carries one gib outcome for a slot and encodes it to and from the wire. The outcome holds the
 * death id, kind, limb bits, replay flag, seed, velocity, suit and lifetime. Write emits the
 * fields in a fixed order and TryRead reads them back in the same order. TryRead rejects a short
 * or over-long payload, a zero death id, unknown flag bits, a limb set that does not fit the kind,
 * and a non-finite or negative lifetime. WithReplay and WithLimbs return changed copies of the
 * read-only struct.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibPartialMessage
    {
        internal const int PayloadBytes = 34;
        internal const byte ReplayFlag = 1 << 0;

        internal readonly uint DeathId;
        internal readonly int Slot;
        internal readonly BloodFXGibKind Kind;
        internal readonly BloodFXGibPartialLimb Limbs;
        internal readonly bool Replay;
        internal readonly uint Seed;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly int SuitId;
        internal readonly float LifetimeSeconds;

        internal BloodFXGibPartialMessage(uint deathId, int slot, BloodFXGibKind kind, BloodFXGibPartialLimb limbs,
                                          bool replay, uint seed, BloodFXGibVec3 velocity, int suitId,
                                          float lifetimeSeconds)
        {
            DeathId = deathId;
            Slot = slot;
            Kind = kind;
            Limbs = limbs;
            Replay = replay;
            Seed = seed;
            Velocity = velocity;
            SuitId = suitId;
            LifetimeSeconds = lifetimeSeconds;
        }

        /// <summary>
        /// With the replay flag set, IsValidShape accepts any non-empty limb set for Partial and
        /// Tear.
        /// </summary>
        internal BloodFXGibPartialMessage WithReplay()
            => new BloodFXGibPartialMessage(DeathId, Slot, Kind, Limbs, true, Seed, Velocity, SuitId,
                LifetimeSeconds);

        internal BloodFXGibPartialMessage WithLimbs(BloodFXGibPartialLimb limbs)
            => new BloodFXGibPartialMessage(DeathId, Slot, Kind, limbs, Replay, Seed, Velocity, SuitId,
                LifetimeSeconds);

        /// <summary>
        /// Rules for a non-replayed message: Partial names one limb, Tear one or two, Split none,
        /// and any other kind is invalid.
        /// </summary>
        internal static bool IsValidShape(BloodFXGibKind kind, BloodFXGibPartialLimb limbs)
        {
            if (!BloodFXGibPartialLimbs.IsValidMask((byte)limbs))
                return false;
            int count = BloodFXGibPartialLimbs.Count(limbs);
            switch (kind)
            {
                case BloodFXGibKind.Partial:
                    return count == 1;
                case BloodFXGibKind.Tear:
                    return count == 1 || count == 2;
                case BloodFXGibKind.Split:
                    // Split carries no limb bits.
                    return count == 0;
                default:
                    return false;
            }
        }

        // A replayed Partial or Tear may carry any non-empty set of limbs.
        internal static bool IsValidShape(BloodFXGibKind kind, BloodFXGibPartialLimb limbs, bool replay)
        {
            // Replay only widens the limb count: bits above the five limbs and an empty set are
            // still rejected, and Split keeps its no-limb rule.
            if (replay && (kind == BloodFXGibKind.Partial || kind == BloodFXGibKind.Tear))
                return BloodFXGibPartialLimbs.IsValidMask((byte)limbs) && limbs != BloodFXGibPartialLimb.None;
            return IsValidShape(kind, limbs);
        }

        internal void Write(BloodFXWireWriter writer)
        {
            // Write and TryRead must agree on field order and widths, so adding a field means
            // changing both.
            writer.Begin(1);
            writer.WriteUInt32(DeathId);
            // Slot is narrowed to 16 bits; unchecked makes a negative or large slot wrap instead
            // of throwing.
            writer.WriteUInt16(unchecked((ushort)Slot));
            writer.WriteByte((byte)Kind);
            writer.WriteByte((byte)Limbs);
            // Only bit 0 is ever written; TryRead rejects any other flag bit.
            writer.WriteByte((byte)(Replay ? ReplayFlag : 0));
            writer.WriteUInt32(Seed);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteSingle(LifetimeSeconds);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibPartialMessage message)
        {
            message = default;
            // The reads short-circuit, so the first missing field fails the whole message, and
            // IsAtEnd rejects trailing bytes.
            if (!reader.TryReadUInt32(out uint deathId) || !reader.TryReadUInt16(out ushort rawSlot) ||
                !reader.TryReadByte(out byte rawKind) || !reader.TryReadByte(out byte rawLimbs) ||
                !reader.TryReadByte(out byte flags) || !reader.TryReadUInt32(out uint seed) ||
                !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity) ||
                !reader.TryReadInt32(out int suitId) || !reader.TryReadSingle(out float lifetime) ||
                !reader.IsAtEnd)
            {
                return false;
            }
            // The kind byte is checked only through IsValidShape, whose default branch rejects
            // unknown kinds.
            if (deathId == 0 || (flags & ~ReplayFlag) != 0 ||
                !IsValidShape((BloodFXGibKind)rawKind, (BloodFXGibPartialLimb)rawLimbs,
                              (flags & ReplayFlag) != 0) ||
                !BloodFXGibVec3.IsFiniteValue(lifetime) || lifetime < 0.0f)
            {
                return false;
            }

            // rawSlot widens back to int, so a slot read here is never negative.
            message = new BloodFXGibPartialMessage(
                deathId, rawSlot, (BloodFXGibKind)rawKind, (BloodFXGibPartialLimb)rawLimbs,
                (flags & ReplayFlag) != 0, seed, velocity, suitId, lifetime);
            return true;
        }
    }
}
