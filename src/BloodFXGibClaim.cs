using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// The host's gib decision for one death, as it travels on the wire.
    /// </summary>
    internal readonly struct BloodFXGibClaim
    {
        /// <summary>The claim's payload in bytes, before any source key.</summary>
        internal const int PayloadBytes = 48;

        /// <summary>The longest source key a claim carries.</summary>
        private const int MaxSourceKeyLength = 32;

        /// <summary>The most bytes a claim can put on the wire: the payload plus a source key of its own limit.</summary>
        internal const int MaxPayloadBytesWithKey = PayloadBytes + MaxSourceKeyLength;

        /// <summary>The v3 payload: the v2 payload plus one byte of death flags.</summary>
        internal const int PayloadBytesV3 = PayloadBytes + 1;

        /// <summary>The most bytes a v3 claim can put on the wire: the payload plus a source key of its own limit.</summary>
        internal const int MaxPayloadBytesWithKeyV3 = PayloadBytesV3 + MaxSourceKeyLength;

        /// <summary>The largest body speed a claim carries, in m/s.</summary>
        internal const float MaxBodySpeed = 100f;

        /// <summary>The fixed-point step the velocity travels at: 1/64 m/s.</summary>
        internal const float VelocityStep = 1f / StepsPerMetre;

        /// <summary>Quanta per m/s on the wire.</summary>
        private const int StepsPerMetre = 64;

        /// <summary>The death flags a claim may carry.</summary>
        private const byte KnownDeathFlags = 1 | 2;

        /// <summary>The host's slot for the dead player, 0-65535.</summary>
        internal readonly int Slot;
        /// <summary>The cause of death, 0-31.</summary>
        internal readonly int Cause;
        /// <summary>The host's per-slot death sequence.</summary>
        internal readonly uint Epoch;
        /// <summary>Where the body is.</summary>
        internal readonly BloodFXGibVec3 Position;
        /// <summary>Yaw about the vertical axis.</summary>
        internal readonly float Yaw;
        /// <summary>The body's velocity, bounded and quantized.</summary>
        internal readonly BloodFXGibVec3 Velocity;
        /// <summary>
        /// Suit id travels as a raw Int32 and is not range-checked on read.
        /// </summary>
        internal readonly int SuitId;
        /// <summary>Whether the player died inside the ship.</summary>
        internal readonly bool InShip;
        /// <summary>Which effect the host chose.</summary>
        internal readonly BloodFXGibKind Kind;
        /// <summary>The host's death counter at the death.</summary>
        internal readonly uint DeathCounter;

        /// <summary>Empty, or the source key of the host's decision.</summary>
        internal readonly string SourceKey;

        /// <summary>True for the v3 schema, which carries <see cref="DeathFlags"/>.</summary>
        internal readonly bool VelocityRules;

        /// <summary>The host's own facts about the death; empty on v2.</summary>
        internal readonly BloodFXGibDeathFlags DeathFlags;

        /// <summary>A v2 claim: the pre-v3 schema, with no velocity rules behind it.</summary>
        internal BloodFXGibClaim(
            int slot,
            int cause,
            uint epoch,
            BloodFXGibVec3 position,
            float yaw,
            BloodFXGibVec3 velocity,
            int suitId,
            bool inShip,
            BloodFXGibKind kind,
            uint deathCounter,
            string sourceKey)
            : this(slot, cause, epoch, position, yaw, velocity, suitId, inShip, kind, deathCounter, sourceKey, false, BloodFXGibDeathFlags.None) { }

        /// <summary>A v3 claim, with the host's own death facts behind it.</summary>
        internal BloodFXGibClaim(
            int slot,
            int cause,
            uint epoch,
            BloodFXGibVec3 position,
            float yaw,
            BloodFXGibVec3 velocity,
            int suitId,
            bool inShip,
            BloodFXGibKind kind,
            uint deathCounter,
            string sourceKey,
            BloodFXGibDeathFlags deathFlags)
            : this(slot, cause, epoch, position, yaw, velocity, suitId, inShip, kind, deathCounter, sourceKey, true, deathFlags) { }

        private BloodFXGibClaim(
            int slot,
            int cause,
            uint epoch,
            BloodFXGibVec3 position,
            float yaw,
            BloodFXGibVec3 velocity,
            int suitId,
            bool inShip,
            BloodFXGibKind kind,
            uint deathCounter,
            string sourceKey,
            bool velocityRules,
            BloodFXGibDeathFlags deathFlags)
        {
            Slot         = slot;
            Cause        = cause;
            Epoch        = epoch;
            Position     = position;
            Yaw          = yaw;
            // Every constructor path quantizes, so a claim built locally holds the same velocity a
            // receiver decodes from the wire.
            Velocity     = QuantizeVelocity(velocity);
            SuitId       = suitId;
            InShip       = inShip;
            Kind         = kind;
            DeathCounter = deathCounter;
            // Null becomes empty so Write and the key checks never see null.
            SourceKey    = sourceKey ?? string.Empty;
            VelocityRules = velocityRules;
            DeathFlags   = deathFlags;
        }

        /// <summary>
        /// The motion this claim carries, or <see cref="BloodFXGibMotion.None"/> when
        /// the schema has no velocity rules or the body was not kept.
        /// </summary>
        internal BloodFXGibMotion Motion
        {
            get
            {
                // A v2 claim carries no flags, so it never yields motion even if its velocity is
                // non-zero.
                if (!VelocityRules || (DeathFlags & BloodFXGibDeathFlags.BodyKept) == 0)
                    return BloodFXGibMotion.None;

                return new BloodFXGibMotion(Velocity, Yaw, (DeathFlags & BloodFXGibDeathFlags.Sliced) != 0);
            }
        }

        /// <summary>The same decision with the host's latest known pose of the body.</summary>
        internal BloodFXGibClaim WithPose(BloodFXGibVec3 position, float yaw, BloodFXGibVec3 velocity, bool inShip)
        {
            return new BloodFXGibClaim(Slot, Cause, Epoch, position, yaw, velocity, SuitId, inShip, Kind, DeathCounter, SourceKey, VelocityRules, DeathFlags);
        }

        /// <summary>The same death identity with the verdict and source the host actually delivered.</summary>
        internal BloodFXGibClaim WithDecision(BloodFXGibKind kind, string sourceKey)
        {
            return new BloodFXGibClaim(Slot, Cause, Epoch, Position, Yaw, Velocity, SuitId, InShip, kind, DeathCounter, sourceKey, VelocityRules, DeathFlags);
        }

        /// <summary>The wire schema this claim travels as.</summary>
        internal string WireName
        {
            get { return VelocityRules ? "ZENRIRIX.BloodFX.GibClaim.v3" : "ZENRIRIX.BloodFX.GibClaim.v2"; }
        }

        internal bool IsEncodable
        {
            get
            {
                // These bounds match the wire widths: slot is written as UInt16 and cause as one
                // byte limited to 31 for the cause mask.
                return Slot >= 0 && Slot <= ushort.MaxValue
                    && Cause >= 0 && Cause <= 31
                    && BloodFXGibKinds.IsDefined((byte)Kind)
                    && ((byte)DeathFlags & ~KnownDeathFlags) == 0
                    && (string.IsNullOrEmpty(SourceKey) || BloodFXGibSourceTable.IsValidKey(SourceKey));
            }
        }

        /// <summary>
        /// Bounds and quantizes a velocity. A non-finite vector collapses to zero;
        /// a faster one is scaled down to <see cref="MaxBodySpeed"/>.
        /// </summary>
        internal static BloodFXGibVec3 QuantizeVelocity(in BloodFXGibVec3 velocity)
        {
            if (!velocity.IsFinite)
                return default(BloodFXGibVec3);

            float speed = velocity.Magnitude;
            // The one-step allowance keeps a speed already at the limit, such as 100.01 after
            // quantizing, from being scaled again.
            BloodFXGibVec3 bounded = speed > MaxBodySpeed + VelocityStep
                ? velocity.Scale(MaxBodySpeed / speed)
                : velocity;

            return new BloodFXGibVec3(Snap(bounded.X), Snap(bounded.Y), Snap(bounded.Z));
        }

        /// <summary>Truncates a component to the 1/64 m/s step.</summary>
        private static float Snap(float value)
        {
            // Truncation rounds toward zero: 1.999 m/s becomes 127/64 = 1.984375, and -1.999
            // becomes -1.984375, so snapping never raises a speed.
            return (float)(Math.Truncate(value * (double)StepsPerMetre) / StepsPerMetre);
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(VelocityRules ? BloodFXWire.GibClaimV3.Schema : BloodFXWire.GibClaim.Schema);
            writer.WriteUInt16((ushort)Slot);
            writer.WriteByte((byte)Cause);
            writer.WriteUInt32(Epoch);
            Position.Write(writer);
            writer.WriteSingle(Yaw);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteBool(InShip);
            writer.WriteByte((byte)Kind);
            writer.WriteUInt32(DeathCounter);
            // The flag byte sits before the source key; v2 readers expect the key right after the
            // death counter.
            if (VelocityRules)
                writer.WriteByte((byte)DeathFlags);
            writer.WriteString(SourceKey, MaxSourceKeyLength);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibClaim claim)
        {
            return TryRead(ref reader, false, out claim);
        }

        internal static bool TryReadV3(ref BloodFXWireReader reader, out BloodFXGibClaim claim)
        {
            return TryRead(ref reader, true, out claim);
        }

        private static bool TryRead(ref BloodFXWireReader reader, bool v3, out BloodFXGibClaim claim)
        {
            claim = default(BloodFXGibClaim);
            byte deathFlags = 0;

            // Field order must match Write exactly; any trailing byte is rejected by the IsAtEnd
            // check.
            if (!reader.TryReadUInt16(out ushort slot)
                || !reader.TryReadByte(out byte cause)
                || !reader.TryReadUInt32(out uint epoch)
                || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 position)
                || !reader.TryReadSingle(out float yaw)
                || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity)
                || !reader.TryReadInt32(out int suitId)
                || !reader.TryReadBool(out bool inShip)
                || !reader.TryReadByte(out byte kindByte)
                || !reader.TryReadUInt32(out uint deathCounter)
                || (v3 && !reader.TryReadByte(out deathFlags))
                || !reader.TryReadString(MaxSourceKeyLength, out string sourceKey)
                || !reader.IsAtEnd)
            {
                return false;
            }

            // Position is not checked for finiteness here; velocity is, and yaw is.
            if (cause > 31
                || !BloodFXGibVec3.IsFiniteValue(yaw)
                || !velocity.IsFinite
                || !BloodFXGibKinds.IsDefined(kindByte)
                || (deathFlags & ~KnownDeathFlags) != 0
                || (sourceKey.Length > 0 && !BloodFXGibSourceTable.IsValidKey(sourceKey)))
            {
                return false;
            }

            // Velocity is quantized again by the constructor, so a sender that skipped quantizing
            // still lands on the 1/64 grid.
            claim = new BloodFXGibClaim(slot, cause, epoch, position, yaw, velocity, suitId, inShip, (BloodFXGibKind)kindByte, deathCounter, sourceKey, v3, (BloodFXGibDeathFlags)deathFlags);
            return true;
        }
    }
}
