/*
 * Holds the full result of one gib event as an immutable value that can be written to the BloodFX
 * wire format and read back from it. The fields are identifiers, seed, pose, suit, lifetime, host
 * time, count caps, kind and an optional source key. The constructor clamps the count caps and
 * replaces a null key, and WithPose copies everything except the pose. Write emits the fields in a
 * fixed order, and TryRead consumes that same order and rejects any payload that fails its checks.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibOutcome
    {
        internal const int PayloadBytes = 55;

        /// <summary>
        /// Equals PayloadBytes plus 32, the same limit that Write and TryRead pass for SourceKey.
        /// </summary>
        internal const int MaxPayloadBytesWithKey = 87;

        internal const float MinLifetimeSeconds = 10f;
        /// <summary>
        /// TryRead accepts a lifetime only when it is finite, above zero and at most this value, so
        /// 300 passes and 300.5 is rejected.
        /// </summary>
        internal const float MaxLifetimeSeconds = 300f;

        internal readonly uint DeathId;
        internal readonly uint Seed;
        internal readonly BloodFXGibVec3 Position;
        internal readonly float Yaw;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly int SuitId;
        internal readonly bool InShip;
        internal readonly float LifetimeSeconds;
        internal readonly float HostTime;
        internal readonly int SurvivorMax;
        internal readonly int ChunkMax;
        internal readonly BloodFXGibKind Kind;
        internal readonly string SourceKey;

        internal BloodFXGibOutcome(
            uint deathId,
            uint seed,
            BloodFXGibVec3 position,
            float yaw,
            BloodFXGibVec3 velocity,
            int suitId,
            bool inShip,
            float lifetimeSeconds,
            float hostTime,
            int survivorMax,
            int chunkMax,
            BloodFXGibKind kind,
            string sourceKey)
        {
            DeathId = deathId;
            Seed = seed;
            Position = position;
            Yaw = yaw;
            Velocity = velocity;
            SuitId = suitId;
            InShip = inShip;
            LifetimeSeconds = lifetimeSeconds;
            HostTime = hostTime;
            // Every construction path clamps both caps here, including TryRead and WithPose; Write
            // later casts them to single bytes.
            SurvivorMax = BloodFXGibCounts.ClampSurvivors(survivorMax);
            ChunkMax = BloodFXGibCounts.ClampChunks(chunkMax);
            Kind = kind;
            // A null key is stored as empty, so a constructed outcome always has a non-null key.
            SourceKey = sourceKey ?? string.Empty;
        }

        internal BloodFXGibOutcome WithPose(
            BloodFXGibVec3 position,
            float yaw,
            BloodFXGibVec3 velocity,
            bool inShip)
        {
            // Every field except the pose is carried over unchanged, so the repositioned outcome
            // keeps the same death id and seed.
            return new BloodFXGibOutcome(
                DeathId,
                Seed,
                position,
                yaw,
                velocity,
                SuitId,
                inShip,
                LifetimeSeconds,
                HostTime,
                SurvivorMax,
                ChunkMax,
                Kind,
                SourceKey);
        }

        /// <summary>
        /// The write order must change together with TryRead, which reads this exact sequence after
        /// the schema.
        /// </summary>
        internal void Write(BloodFXWireWriter writer)
        {
            writer.Begin(BloodFXWire.GibOutcome.Schema);
            writer.WriteUInt32(DeathId);
            writer.WriteUInt32(Seed);
            Position.Write(writer);
            writer.WriteSingle(Yaw);
            Velocity.Write(writer);
            writer.WriteInt32(SuitId);
            writer.WriteBool(InShip);
            writer.WriteSingle(LifetimeSeconds);
            writer.WriteSingle(HostTime);
            writer.WriteByte((byte)SurvivorMax);
            writer.WriteByte((byte)ChunkMax);
            writer.WriteByte((byte)Kind);
            writer.WriteString(SourceKey, 32);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibOutcome outcome)
        {
            // The out parameter is set first, so every false return leaves outcome at its default.
            outcome = default;

            // The chain stops at the first failed read. A payload that is too short fails a read,
            // and one with bytes left after the source key fails IsAtEnd.
            if (!reader.TryReadUInt32(out var deathId) ||
                !reader.TryReadUInt32(out var seed) ||
                !BloodFXGibVec3.TryRead(ref reader, out var position) ||
                !reader.TryReadSingle(out var yaw) ||
                !BloodFXGibVec3.TryRead(ref reader, out var velocity) ||
                !reader.TryReadInt32(out var suitId) ||
                !reader.TryReadBool(out var inShip) ||
                !reader.TryReadSingle(out var lifetimeSeconds) ||
                !reader.TryReadSingle(out var hostTime) ||
                !reader.TryReadByte(out var survivorMax) ||
                !reader.TryReadByte(out var chunkMax) ||
                !reader.TryReadByte(out var kind) ||
                !reader.TryReadString(32, out var sourceKey) ||
                !reader.IsAtEnd)
            {
                return false;
            }

            // A zero death id is refused, and yaw, host time and lifetime must be finite, with
            // lifetime above zero and at most MaxLifetimeSeconds. Seed, suit id and the in-ship
            // flag are taken as read.
            if (deathId == 0 ||
                !BloodFXGibVec3.IsFiniteValue(yaw) ||
                !BloodFXGibVec3.IsFiniteValue(hostTime) ||
                !BloodFXGibVec3.IsFiniteValue(lifetimeSeconds) ||
                lifetimeSeconds <= 0 ||
                lifetimeSeconds > MaxLifetimeSeconds)
            {
                return false;
            }

            // A byte that no constructor could have written is corruption, not data.
            if (!BloodFXGibKinds.IsDefined(kind))
            {
                return false;
            }

            // An empty key skips the lookup, while any other key must pass
            // BloodFXGibSourceTable.IsValidKey.
            if (sourceKey.Length != 0 && !BloodFXGibSourceTable.IsValidKey(sourceKey))
            {
                return false;
            }

            // The survivor and chunk bytes widen to int and are clamped again by the constructor.
            outcome = new BloodFXGibOutcome(
                deathId,
                seed,
                position,
                yaw,
                velocity,
                suitId,
                inShip,
                lifetimeSeconds,
                hostTime,
                survivorMax,
                chunkMax,
                (BloodFXGibKind)kind,
                sourceKey);
            return true;
        }
    }
}
