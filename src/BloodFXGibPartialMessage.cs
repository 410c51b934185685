/*
 * Carries one partial, split or tear death between players, in two wire forms: v1, which carries
 * only the replay flag, and v2, which adds the crush flag. Write and TryRead must keep the same
 * field order. TryRead rejects trailing bytes, unknown flag bits, a zero DeathId, a limb set that
 * does not fit the kind, a crush on anything but a live Partial of the Head, and a negative or
 * non-finite lifetime. WithReplay and WithLimbs return changed copies.
 */
namespace TelviVia.Experience.BloodFX
{
    /// <summary>The wire message for one partial gib death.</summary>
    internal readonly struct BloodFXGibPartialMessage
    {
        internal const byte ReplayFlag = 1 << 0;

        /// <summary>Payload size in bytes.</summary>
        internal const int PayloadBytes = 34;

        /// <summary>v2 only.</summary>
        internal const byte CrushFlag = 1 << 1;

        internal readonly uint DeathId;
        internal readonly int Slot;
        internal readonly BloodFXGibKind Kind;
        internal readonly BloodFXGibPartialLimb Limbs;
        internal readonly bool Replay;
        internal readonly bool Crush;
        internal readonly uint Seed;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly int SuitId;
        internal readonly float LifetimeSeconds;

        internal BloodFXGibPartialMessage(uint deathId, int slot, BloodFXGibKind kind, BloodFXGibPartialLimb limbs, bool replay, uint seed, BloodFXGibVec3 velocity, int suitId, float lifetimeSeconds, bool crush = false)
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
            Crush = crush;
        }

        internal BloodFXGibPartialMessage WithReplay() =>
            new BloodFXGibPartialMessage(DeathId, Slot, Kind, Limbs, true, Seed, Velocity, SuitId, LifetimeSeconds, false);

        internal BloodFXGibPartialMessage WithLimbs(BloodFXGibPartialLimb limbs) =>
            new BloodFXGibPartialMessage(DeathId, Slot, Kind, limbs, Replay, Seed, Velocity, SuitId, LifetimeSeconds, Crush);

        // A crush ships on the v2 name; everything else stays on v1.
        internal string LiveWireName(out BloodFXFeatures feature)
        {
            if (Crush)
            {
                feature = BloodFXFeatures.GibHeadCrush;
                return "ZENRIRIX.BloodFX.GibPartial.v2";
            }
            feature = BloodFXFeatures.None;
            return "ZENRIRIX.BloodFX.GibPartial.v1";
        }

        /// <summary>
        /// Partial needs exactly one limb, Tear one or two, and Split none; unknown kinds fail. For
        /// example, Tear with ArmLeft and ArmRight passes, but three limbs fail.
        /// </summary>
        internal static bool IsValidShape(BloodFXGibKind kind, BloodFXGibPartialLimb limbs)
        {
            if (!BloodFXGibPartialLimbs.IsValidMask((byte)limbs)) return false;
            int count = BloodFXGibPartialLimbs.Count(limbs);
            switch (kind)
            {
                case BloodFXGibKind.Partial: return count == 1;
                case BloodFXGibKind.Tear: return count == 1 || count == 2;
                case BloodFXGibKind.Split: return count == 0;
                default: return false;
            }
        }

        /// <summary>
        /// A Partial or Tear replay may carry any non-empty valid limb set.
        /// </summary>
        internal static bool IsValidShape(BloodFXGibKind kind, BloodFXGibPartialLimb limbs, bool replay)
        {
            // Partial and Tear replays skip the count rule, so a Tear replay with three limbs
            // passes; Split replays still need an empty set.
            if (replay && (kind == BloodFXGibKind.Partial || kind == BloodFXGibKind.Tear))
                return BloodFXGibPartialLimbs.IsValidMask((byte)limbs) && limbs != BloodFXGibPartialLimb.None;
            return IsValidShape(kind, limbs);
        }

        // v1 wire: the crush flag is never written here; WriteV2 carries it.
        internal void Write(BloodFXWireWriter writer) => Write(writer, Replay ? ReplayFlag : (byte)0);

        /// <summary>
        /// v2 sets bit 0 for replay and bit 1 for crush, so a live crush writes flags 0b10.
        /// </summary>
        internal void WriteV2(BloodFXWireWriter writer) => Write(writer, (byte)((Replay ? ReplayFlag : 0) | (Crush ? CrushFlag : 0)));

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibPartialMessage message) => TryRead(ref reader, ReplayFlag, out message);

        internal static bool TryReadV2(ref BloodFXWireReader reader, out BloodFXGibPartialMessage message) => TryRead(ref reader, ReplayFlag | CrushFlag, out message);

        private void Write(BloodFXWireWriter writer, byte flags)
        {
            writer.Begin(1);
            writer.WriteUInt32(DeathId);
            // Slot travels as 16 bits, and Kind, Limbs and flags as one byte each.
            writer.WriteUInt16((ushort)Slot);
            writer.WriteByte((byte)Kind);
            writer.WriteByte((byte)Limbs);
            writer.WriteByte(flags);
            writer.WriteUInt32(Seed);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteSingle(LifetimeSeconds);
        }

        /// <summary>
        /// knownFlags sets which flag bits a version accepts; v1 passes only ReplayFlag, so a crush
        /// bit in a v1 payload is rejected.
        /// </summary>
        private static bool TryRead(ref BloodFXWireReader reader, int knownFlags, out BloodFXGibPartialMessage message)
        {
            message = default;

            // Any short field, or bytes left over after the lifetime, fails the whole read.
            if (!reader.TryReadUInt32(out uint deathId) || !reader.TryReadUInt16(out ushort slot)
                || !reader.TryReadByte(out byte kind) || !reader.TryReadByte(out byte limbs)
                || !reader.TryReadByte(out byte flags)
                || !reader.TryReadUInt32(out uint seed)
                || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity)
                || !reader.TryReadInt32(out int suitId)
                || !reader.TryReadSingle(out float lifetime) || !reader.IsAtEnd)
            {
                return false;
            }

            bool replay = (flags & ReplayFlag) != 0;
            bool crush = (flags & CrushFlag) != 0;
            // Unknown kind bytes are caught by IsValidShape, whose default case returns false.
            if (deathId == 0 || (flags & ~knownFlags) != 0 || !IsValidShape((BloodFXGibKind)kind, (BloodFXGibPartialLimb)limbs, replay)
                || (crush && (replay || kind != (byte)BloodFXGibKind.Partial || limbs != (byte)BloodFXGibPartialLimb.Head))
                || !BloodFXGibVec3.IsFiniteValue(lifetime) || lifetime < 0)
            {
                return false;
            }

            message = new BloodFXGibPartialMessage(deathId, slot, (BloodFXGibKind)kind, (BloodFXGibPartialLimb)limbs, replay, seed, velocity, suitId, lifetime, crush);
            return true;
        }
    }
}
